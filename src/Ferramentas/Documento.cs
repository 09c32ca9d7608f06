/*
 * Converts PDFs to images and images to PDFs. PdfParaImagens resolves the requested page list and
 * renders each page at a clamped DPI. It encodes each page as PNG or JPEG and writes it into a ZIP
 * built at a temporary path, or as separate files in a folder. ImagensParaPdf passes suitable
 * JPEGs through untouched. It decodes, orients, shrinks and re-encodes every frame of every other
 * input, and AdicionarPagina turns each image into one page. Both methods check for cancellation
 * before each item and report progress as the share of items already finished.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;
using Talvibex.Core.Render;

namespace Talvibex.Core.Ferramentas;

/// <summary>
/// Dpi is clamped to 36–600 and QualidadeJpg to 30–100 where they are used; Senha is handed to the
/// renderer when the PDF is opened.
/// </summary>
public sealed class OpcoesPdfParaImagens {
    public int Dpi { get; set; } = 150;
    public FormatoImagem Formato { get; set; } = FormatoImagem.Png;
    public int QualidadeJpg { get; set; } = 90;
    public bool TonsDeCinza { get; set; }
    /// <summary>Intervalos de páginas; vazio = todas.</summary>
    public string? Paginas { get; set; }
    /// <summary>
    /// When true, destino is the ZIP file path; when false, destino is a folder that is created if
    /// it is missing.
    /// </summary>
    public bool Zip { get; set; } = true;
    public string? Senha { get; set; }
}

/// <summary>
/// MargemMm is clamped to 0–50 and only applies to fixed page sizes; MaxPixels caps the longer side
/// in pixels before embedding.
/// </summary>
public sealed class OpcoesImagensParaPdf {
    public ModoPaginaImagem Pagina { get; set; } = ModoPaginaImagem.TamanhoDaImagem;
    public double MargemMm { get; set; }
    public int MaxPixels { get; set; } = 2600;
    public int QualidadeJpg { get; set; } = 88;
    public bool OrientacaoAutomatica { get; set; } = true;
}

/// <summary>
/// Arquivos holds bare entry or file names, not full paths; Tamanho is the ZIP or PDF size, or the
/// summed size of the separate image files.
/// </summary>
public sealed class ResultadoConversao {
    public string Caminho { get; init; } = "";
    public long Tamanho { get; init; }
    public int Paginas { get; init; }
    public IReadOnlyList<string> Arquivos { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();
}

public static class Conversoes {
    public static readonly string[] ExtensoesImagem =
        { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".dib", ".gif", ".tif", ".tiff" };

    /// <summary>Converte cada página em uma imagem. Em modo ZIP, grava em streaming.</summary>
    public static ResultadoConversao PdfParaImagens(string entrada, string destino,
        OpcoesPdfParaImagens opc, IProgress<(double porcento, string mensagem)>? progresso = null,
        CancellationToken ct = default) {
        using var doc = DocumentoRender.Abrir(entrada, opc.Senha);
        // A blank Paginas selects every page; otherwise parsed ranges are flattened and
        // de-duplicated in first-seen order, so ranges giving 3,1,2,3 produce 3,1,2.
        var paginas = string.IsNullOrWhiteSpace(opc.Paginas)
            ? Enumerable.Range(1, doc.Paginas).ToList()
            : PdfOperacoes.InterpretarIntervalos(opc.Paginas!, doc.Paginas).SelectMany(x => x.Paginas).Distinct().ToList();
        if (paginas.Count == 0) throw new ArgumentException("Nenhuma página selecionada.");
        int dpi = Math.Clamp(opc.Dpi, 36, 600);
        string basePasta = Path.GetFileNameWithoutExtension(entrada);
        // Page numbers are zero-padded to at least three digits, or to the width of the page
        // count: in a 1200-page PDF, page 7 becomes "_pag0007".
        int digitos = Math.Max(3, doc.Paginas.ToString().Length);
        string ext = opc.Formato == FormatoImagem.Png ? "png" : "jpg";
        var avisos = new List<string>();
        var salvos = new List<string>();

        ZipArchive? zip = null;
        FileStream? fs = null;
        string pasta = destino;
        if (opc.Zip) {
            // The archive is built under destino + ".tmp" and moved over destino only after every
            // page has been written and the archive closed.
            fs = File.Create(destino + ".tmp");
            zip = new ZipArchive(fs, ZipArchiveMode.Create);
        } else Directory.CreateDirectory(pasta);

        try {
            for (int k = 0; k < paginas.Count; k++) {
                ct.ThrowIfCancellationRequested();
                int p = paginas[k];
                // Reporting before each page means the first report is 0%, and 100 arrives only
                // with "Concluído".
                progresso?.Report((100.0 * k / paginas.Count, $"Desenhando página {k + 1} de {paginas.Count}…"));
                var bmp = doc.Renderizar(p - 1, dpi, anotacoes: true, maxPixels: 140_000_000, cinza: opc.TonsDeCinza);
                // A returned DpiX more than 1 below the requested dpi means the page came back at
                // lower resolution; the 1 dpi slack absorbs rounding.
                if (bmp.DpiX < dpi - 1)
                    avisos.Add($"A página {p} é muito grande e foi gerada com resolução menor ({bmp.DpiX:0} dpi).");
                // The Huffman flag tests the unclamped QualidadeJpg; both encoders stamp the
                // bitmap's actual DpiX, not the requested one.
                byte[] bytes = opc.Formato == FormatoImagem.Png
                    ? PngEncoder.Encode(bmp, CompressionLevel.Fastest, bmp.DpiX)
                    : JpegEncoder.Encode(bmp, Math.Clamp(opc.QualidadeJpg, 30, 100), optimizarHuffman: opc.QualidadeJpg < 92, progressivo: true, dpi: bmp.DpiX);
                string nome = $"{basePasta}_pag{p.ToString().PadLeft(digitos, '0')}.{ext}";
                if (zip != null) {
                    // Entries are stored uncompressed because PNG and JPEG bytes are already
                    // compressed.
                    using var s = zip.CreateEntry(nome, CompressionLevel.NoCompression).Open();
                    s.Write(bytes);
                } else File.WriteAllBytes(Path.Combine(pasta, nome), bytes);
                salvos.Add(nome);
            }
        } finally { zip?.Dispose(); fs?.Dispose(); }
        if (opc.Zip) File.Move(destino + ".tmp", destino, true);
        progresso?.Report((100, "Concluído"));
        return new ResultadoConversao {
            Caminho = destino, Paginas = paginas.Count, Arquivos = salvos,
            Avisos = avisos.Distinct().ToList(),
            Tamanho = opc.Zip ? new FileInfo(destino).Length
                              : salvos.Sum(a => new FileInfo(Path.Combine(pasta, a)).Length)
        };
    }

    /// <summary>Junta imagens (JPG, PNG, BMP, GIF, TIFF de várias páginas) num PDF, uma página por imagem.</summary>
    public static ResultadoConversao ImagensParaPdf(IReadOnlyList<string> entradas, string saida,
        OpcoesImagensParaPdf opc, IProgress<(double porcento, string mensagem)>? progresso = null,
        CancellationToken ct = default) {
        // Unreadable individual files become warnings; only if no page at all was added does the
        // method throw, with every warning joined into the message.
        if (entradas.Count == 0) throw new ArgumentException("Nenhuma imagem selecionada.");
        var b = new PdfBuilder();
        var avisos = new List<string>();
        for (int k = 0; k < entradas.Count; k++) {
            ct.ThrowIfCancellationRequested();
            string nome = Path.GetFileName(entradas[k]);
            progresso?.Report((100.0 * k / entradas.Count, $"Convertendo imagem {k + 1} de {entradas.Count}…"));
            try {
                byte[] dados = File.ReadAllBytes(entradas[k]);
                // A JPEG with no rotation and within MaxPixels goes in as it is, without decoding.
                if (ImageLoader.Detect(dados) == ImageFormatKind.Jpeg) {
                    var info = JpegDecoder.ReadInfo(dados);
                    // Orientation 0, 1 or above 8 counts as unrotated. Arithmetic-coded and
                    // non-8-bit JPEGs are decoded instead, as is a 4000×3000 photo when MaxPixels
                    // is 2600.
                    if (info.ExifOrientation is < 2 or > 8 && !info.Arithmetic && info.BitsPerSample == 8
                        && Math.Max(info.Width, info.Height) <= opc.MaxPixels) {
                        AdicionarPagina(b, b.AddJpegImage(dados), info.Width, info.Height, info.DpiX, info.DpiY, opc);
                        continue;
                    }
                }
                // Each decoded frame, for example each page of a multi-page TIFF, becomes its own
                // page; cancellation is checked again per frame.
                foreach (var img in ImageLoader.Load(dados)) {
                    ct.ThrowIfCancellationRequested();
                    int ori = img.Orientation;
                    // Densities are those of the stored image; orientations 5-8 swap the axes.
                    double dx = img.DpiX, dy = img.DpiY;
                    if (ori is >= 5 and <= 8) (dx, dy) = (dy, dx);
                    PdfImageRef im;
                    int w, h;
                    // Bitonal images stay 1-bit through orientation, resizing and embedding.
                    if (img.Mono != null) {
                        var mono = ImageOps.ApplyOrientation(img.Mono, ori);
                        (w, h) = (mono.Width, mono.Height);
                        var (nw, nh) = Reduzido(w, h, opc.MaxPixels);
                        if ((nw, nh) != (w, h)) mono = Resampler.ResizeBitonal(mono, nw, nh);
                        im = b.AddBitonalImage(mono);
                    } else {
                        var bmp = ImageOps.ApplyOrientation(img.Image!, ori);
                        (w, h) = (bmp.Width, bmp.Height);
                        var (nw, nh) = Reduzido(w, h, opc.MaxPixels);
                        if ((nw, nh) != (w, h)) bmp = Resampler.Resize(bmp, nw, nh);
                        // Lossless Flate is chosen when an RGBA image has any non-opaque pixel or
                        // the colour sample finds at most 256 values; otherwise the image is JPEG
                        // at QualidadeJpg.
                        bool flate = (bmp.Format == PixelFormat.Rgba32 && AlfaReal(bmp)) || PoucasCores(bmp);
                        im = b.AddImage(bmp, flate ? ImageEncoding.Flate : ImageEncoding.Jpeg, opc.QualidadeJpg);
                    }
                    // The page is sized from the image before shrinking, so the physical size stays.
                    AdicionarPagina(b, im, w, h, dx, dy, opc);
                }
            } catch (Exception ex) when (ex is NotSupportedException or InvalidDataException or PdfException
                                         or IOException or UnauthorizedAccessException) {
                // Only these file, format and PDF exceptions are turned into warnings;
                // cancellation and any other exception end the whole conversion.
                avisos.Add($"{nome}: {ex.Message}");
            }
        }
        if (b.PageCount == 0)
            throw new InvalidDataException("Nenhuma imagem pôde ser convertida. " + string.Join(" ", avisos));
        b.Save(saida);
        progresso?.Report((100, "Concluído"));
        return new ResultadoConversao {
            Caminho = saida, Paginas = b.PageCount, Tamanho = new FileInfo(saida).Length,
            Avisos = avisos.Distinct().ToList()
        };
    }

    /// <summary>Size with the longer side cut to maxLado; unchanged when it already fits.</summary>
    static (int W, int H) Reduzido(int w, int h, int maxLado) {
        int maior = Math.Max(w, h);
        if (maior <= maxLado) return (w, h);
        // Example: 5000×3000 with maxLado 2600 gives r = 0.52 and 2600×1560; Math.Max keeps a very
        // thin side from rounding to 0.
        double r = (double)maxLado / maior;
        return (Math.Max(1, (int)Math.Round(w * r)), Math.Max(1, (int)Math.Round(h * r)));
    }

    /// <summary>
    /// Reads every fourth byte from offset 3 as alpha and returns at the first value other than
    /// 255; it is called only for Rgba32 bitmaps.
    /// </summary>
    static bool AlfaReal(Bitmap b) {
        var d = b.Data;
        for (int i = 3; i < d.Length; i += 4) if (d[i] != 255) return true;
        return false;
    }

    /// <summary>Heurística: poucas cores distintas (amostra esparsa).</summary>
    static bool PoucasCores(Bitmap b) {
        var set = new HashSet<int>();
        int bpp = b.BytesPerPixelValue;
        byte[] d = b.Data;
        // The stride is a whole number of pixels, so each sample starts on a pixel. For example,
        // 4000×3000 gives 12,000,000 / 200,000 = 60, so every 60th pixel is sampled.
        long passo = Math.Max(1, (long)b.Width * b.Height / 200_000) * bpp;
        for (long i = 0; i + bpp <= d.Length; i += passo) {
            // Keys are the gray byte or the packed first three bytes, with alpha ignored; the loop
            // stops as soon as a 257th distinct value appears.
            int v = bpp == 1 ? d[i] : (d[i] << 16) | (d[i + 1] << 8) | d[i + 2];
            if (set.Add(v) && set.Count > 256) return false;
        }
        return true;
    }

    /// <summary>
    /// Sizes are in PDF points (1/72 inch); (0, 0) is returned for modes not listed.
    /// </summary>
    static (double W, double H) TamanhoFixo(ModoPaginaImagem m) => m switch {
        ModoPaginaImagem.A4 => (595.28, 841.89),
        ModoPaginaImagem.Carta => (612, 792),
        ModoPaginaImagem.Oficio => (612, 1008),
        _ => (0, 0)
    };

    static void AdicionarPagina(PdfBuilder b, PdfImageRef img, int w, int h, double dpiX, double dpiY, OpcoesImagensParaPdf opc) {
        if (opc.Pagina == ModoPaginaImagem.TamanhoDaImagem) {
            // Densities outside 100–2400 fall back: X to 150, Y to the chosen X. Each side is
            // capped at 14400 pt, and 3000 px at 300 dpi gives 720 pt.
            double dx = dpiX is >= 100 and <= 2400 ? dpiX : 150;
            double dy = dpiY is >= 100 and <= 2400 ? dpiY : dx;
            double W = Math.Min(w * 72.0 / dx, 14400), H = Math.Min(h * 72.0 / dy, 14400);
            b.AddImagePage(img, W, H);
            return;
        }
        var (fw, fh) = TamanhoFixo(opc.Pagina);
        double PW = fw, PH = fh;
        // A landscape image swaps the page's width and height so that it is not shrunk onto a
        // portrait sheet.
        if (opc.OrientacaoAutomatica && w > h) (PW, PH) = (PH, PW);
        // Millimetres to points, so 10 mm is about 28.35 pt on each side.
        double m = Math.Clamp(opc.MargemMm, 0, 50) * 72.0 / 25.4;
        double areaW = PW - 2 * m, areaH = PH - 2 * m;
        // Example: an A4 portrait page with no margin and a 1000×2000 image gives esc ≈ 0.421,
        // 420.9×841.89 pt, and the image centred at x ≈ 87.2.
        double esc = Math.Min(areaW / w, areaH / h);
        double dw = w * esc, dh = h * esc, x = (PW - dw) / 2.0, y = (PH - dh) / 2.0;
        // Invariant formatting keeps '.' as the decimal separator that the content stream needs;
        // Im0 names the image in the page resources built next.
        var content = Encoding.ASCII.GetBytes(FormattableString.Invariant($"q {dw:0.###} 0 0 {dh:0.###} {x:0.###} {y:0.###} cm /Im0 Do Q\n"));
        var res = new PdfDictionary().Set("XObject", new PdfDictionary().Set("Im0", img.Reference));
        b.AddPage(PW, PH, content, res);
    }
}
