/*
 * Declares P/Invoke entry points into the native pdfium library, grouped by document, page,
 * raster, text layer and page objects, with every native handle carried as nint. Callers work down
 * a chain of handles: the library is initialised, a document is loaded, pages come from the
 * document, and bitmaps and text pages are built on a page. Each handle is released with its own
 * Close or Destroy call, children before their parent.
 */
using System.Runtime.InteropServices;

namespace Talvibex.Core.Render;

/// <summary>
/// Ponte direta para a biblioteca nativa pdfium: documento, página, raster, camada de
/// texto e objetos da página. Todo ponteiro é tratado como <c>nint</c>.
/// </summary>
internal static class PdfiumNativo
{
    /// <summary>
    /// The runtime resolves this bare name to the platform's library file, such as pdfium.dll or
    /// libpdfium.so.
    /// </summary>
    public const string Lib = "pdfium";

    /// <summary>
    /// These render flags are separate bits that are OR-ed into the flags argument of
    /// FPDF_RenderPageBitmap, so FPDF_ANNOT | FPDF_LCD_TEXT gives 0x03.
    /// </summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;
    public const int FPDF_GRAYSCALE = 0x08;
    public const int FPDF_PRINTING = 0x800;
    public const int FPDF_RENDER_NO_SMOOTHTEXT = 0x1000;

    /// <summary>
    /// These are plain codes compared with the result of FPDFPageObj_GetType, not bits.
    /// </summary>
    public const int FPDF_PAGEOBJ_TEXT = 1;
    public const int FPDF_PAGEOBJ_FORM = 5;
    /// <summary>
    /// These are bit masks tested against the flags returned by FPDFText_GetFontInfo, for example
    /// flags &amp; FPDF_FONT_ITALIC != 0.
    /// </summary>
    public const int FPDF_FONT_ITALIC = 0x40;
    public const int FPDF_FONT_FORCEBOLD = 0x40000;

    // ===== documento =====
    [DllImport(Lib)] public static extern void FPDF_InitLibrary();

    /// <summary>O documento precisa de um caminho em UTF-8, com bytes.</summary>
    [DllImport(Lib, EntryPoint = "FPDF_LoadDocument")]
    public static extern nint FPDF_LoadDocument(byte[] caminhoUtf8, byte[]? senha);

    /// <summary>
    /// The native side reads from dados while the document is open, so that memory has to stay
    /// allocated and unmoved until FPDF_CloseDocument.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument64")]
    public static extern nint FPDF_LoadMemDocument64(
        nint dados, nuint tamanho, byte[]? senha);

    /// <summary>
    /// Read this right after a load call returns a zero handle.
    /// </summary>
    [DllImport(Lib)] public static extern uint FPDF_GetLastError();
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint doc);

    [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint doc);
    /// <summary>
    /// Returns zero on failure; the sizes are in PDF points.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndex(
        nint doc, int indice, out double largura, out double altura);

    // ===== página =====
    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint doc, int indice);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint pagina);

    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(nint pagina);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint pagina);
    /// <summary>
    /// The rotation is returned as quarter turns from 0 to 3.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPage_GetRotation(nint pagina);

    // ===== raster =====
    [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(
        int largura, int altura, int formato, nint primeiraLinha, int stride);

    /// <summary>
    /// The colour is a 32-bit ARGB value, so 0xFFFFFFFF is opaque white.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(
        nint bmp, int x, int y, int l, int a, uint cor);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bmp);

    /// <summary>
    /// The rotation uses the same 0 to 3 quarter turns; l and a give the target area in pixels.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(
        nint bmp, nint pagina, int x, int y, int l, int a, int rotacao, int flags);

    // ===== texto =====
    [DllImport(Lib)] public static extern nint FPDFText_LoadPage(nint pagina);
    /// <summary>
    /// Close the text page before the page it was loaded from.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDFText_ClosePage(nint texto);
    [DllImport(Lib)] public static extern int FPDFText_CountChars(nint texto);
    [DllImport(Lib)] public static extern uint FPDFText_GetUnicode(nint texto, int i);

    [DllImport(Lib)] public static extern int FPDFText_GetCharBox(
        nint texto, int i, out double esq, out double dir, out double baixo, out double topo);
    [DllImport(Lib)] public static extern int FPDFText_GetCharOrigin(
        nint texto, int i, out double x, out double y);

    [DllImport(Lib)] public static extern double FPDFText_GetFontSize(nint texto, int i);
    [DllImport(Lib)] public static extern int FPDFText_GetFontWeight(nint texto, int i);
    /// <summary>
    /// Call once with a null buffer and size zero to get the length needed, then again with a
    /// buffer of that size.
    /// </summary>
    [DllImport(Lib)]
    public static extern unsafe nuint FPDFText_GetFontInfo(
        nint texto, int i, byte* buffer, nuint tamanho, out int flags);

    [DllImport(Lib)] public static extern int FPDFText_GetFillColor(
        nint texto, int i, out uint r, out uint g, out uint b, out uint a);

    /// <summary>
    /// Nonzero means pdfium inserted the character, such as a space or line break, rather than
    /// reading it from the content.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFText_IsGenerated(nint texto, int i);
    [DllImport(Lib)] public static extern float FPDFText_GetCharAngle(nint texto, int i);

    // ===== objetos =====
    [DllImport(Lib)] public static extern int FPDFPage_CountObjects(nint pagina);
    [DllImport(Lib)] public static extern nint FPDFPage_GetObject(nint pagina, int i);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetType(nint obj);

    /// <summary>Remove um objeto da lista da página.</summary>
    [DllImport(Lib)] public static extern int FPDFPage_RemoveObject(nint pagina, nint obj);

    /// <summary>Destrói o objeto e libera o que pertence a ele.</summary>
    [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(nint obj);
}
