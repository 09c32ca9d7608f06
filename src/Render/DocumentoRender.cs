using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Render;

/// <summary>Um PDF aberto pelo motor nativo: consulta metadados e renderiza página com
/// fidelidade (antialiasing, anotações, transparência).
/// Reutilizável enquanto estiver vivo; todas as operações são serializadas, já que
/// o PDFium não é thread-safe.</summary>
public sealed class DocumentoRender : IDisposable
{
  private nint _doc;

  public int Paginas { get; }
  public string Caminho { get; }

  private DocumentoRender(nint doc, string caminho)
  {
    _doc = doc;
    Caminho = caminho;
    // Read once when the document opens; the page count is never refreshed afterwards.
    Paginas = PdfiumNativo.FPDF_GetPageCount(doc);
  }

  /// <summary>Abre um arquivo PDF pelo caminho completo. Senha opcional.
  /// O PDFium abre direto do caminho, sem carregar o arquivo inteiro na memória.</summary>
  public static DocumentoRender Abrir(string caminho, string senha = null)
  {
    Pdfium.Garantir();
    lock (Pdfium.Trava)
    {
      // The full path is sent as zero-terminated UTF-8 bytes, so relative paths resolve against
      // the current directory.
      var p = System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(caminho) + "\0");
      var s = senha is null ? null : System.Text.Encoding.UTF8.GetBytes(senha + "\0");
      var doc = PdfiumNativo.FPDF_LoadDocument(p, s);
      if (doc == IntPtr.Zero)
      {
        var erro = PdfiumNativo.FPDF_GetLastError();
        Exception falha = erro switch
        {
          2 => new FileNotFoundException("Arquivo não encontrado ou sem permissão de leitura.", caminho),
          3 => new InvalidDataException("O arquivo não é um PDF válido ou está muito danificado."),
          4 => new Pdf.PdfPasswordException("PDF protegido por senha: informe a senha para abrir."),
          5 => new NotSupportedException("Este PDF usa um tipo de proteção não suportado."),
          _ => new InvalidDataException($"Não foi possível abrir o PDF (erro {erro}).")
        };
        // Known PDFium error codes become typed exceptions; any other code is reported by its
        // number.
        throw falha;
      }
      return new DocumentoRender(doc, caminho);
    }
  }

  /// <summary>Tamanho da página em pontos (1 pt = 1/72 pol).</summary>
  public (double Largura, double Altura) TamanhoPagina(int indice)
  {
    lock (Pdfium.Trava)
    {
      Verificar();
      if (PdfiumNativo.FPDF_GetPageSizeByIndex(_doc, indice, out var w, out var h) == 0)
        throw new ArgumentOutOfRangeException(nameof(indice), "Página inexistente.");
      return (w, h);
    }
  }

  /// <summary>Renderiza uma página para bitmap RGB24 na resolução pedida (em pontos por
  /// polegada). O teto <paramref name="maxPixels"/> evita bitmaps absurdos em PDFs de
  /// página enorme ou zoom alto demais: acima, o DPI efetivo é reduzido.</summary>
  public Bitmap Renderizar(int indice, double dpi, bool anotacoes = true, bool semTexto = false,
                           long maxPixels = 140_000_000, bool cinza = false)
  {
    lock (Pdfium.Trava)
    {
      Verificar();
      var pagina = PdfiumNativo.FPDF_LoadPage(_doc, indice);
      if (pagina == IntPtr.Zero) throw new InvalidDataException($"A página {indice + 1} não pôde ser carregada.");
      try
      {
        var wPt = PdfiumNativo.FPDF_GetPageWidthF(pagina);
        var hPt = PdfiumNativo.FPDF_GetPageHeightF(pagina);
        // A zero or negative page size falls back to 612 x 792 points so the bitmap is never
        // empty.
        if (wPt <= 0 || hPt <= 0) { wPt = 612; hPt = 792; }

        var escala = dpi / 72.0;
        // Scales both sides by the square root of the ratio so the area lands on maxPixels, e.g.
        // 4x the limit halves each side.
        if (wPt * escala * hPt * escala > maxPixels)
          escala *= Math.Sqrt(maxPixels / (wPt * escala * hPt * escala));

        // Rounding can leave the bitmap slightly above maxPixels; Math.Max keeps each side at
        // least one pixel.
        var w = Math.Max(1, (int)Math.Round(wPt * escala));
        var h = Math.Max(1, (int)Math.Round(hPt * escala));

        // Com "semTexto": remove os objetos de texto da página antes de rasterizar
        // (ficam imagens, formas e o fundo).
        if (semTexto) RemoverTexto(pagina);

        // Buffer próprio, pinado e passado ao PDFium (FPDFBitmap_CreateEx com stride
        // exato = w * 4): pinta branco (FPDFBitmap_FillRect), renderiza
        // (FPDF_RenderPageBitmap) nesse buffer e depois copia para o bitmap de SAÍDA no
        // formato certo (RGB24 normal ou Gray8 em escala de cinza).
        var stride = w * 4; // BGRx, 4 bytes/pixel, sem padding de linha
        // Cast to long so stride * h is multiplied in 64 bits and cannot overflow int.
        var bytesBrutos = new byte[(long)stride * h];
        unsafe
        {
          fixed (byte* ptr = bytesBrutos)
          {
            // Format 3 is the four-byte BGRx layout that the stride and the byte offsets below
            // assume.
            var bmp = PdfiumNativo.FPDFBitmap_CreateEx(w, h, 3, (IntPtr)ptr, stride);
            if (bmp == IntPtr.Zero) throw new OutOfMemoryException("Memória insuficiente para desenhar a página.");
            try
            {
              PdfiumNativo.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF); // Branco total, alpha 255
              var flags = (anotacoes ? PdfiumNativo.FPDF_ANNOT : 0) | (cinza ? PdfiumNativo.FPDF_GRAYSCALE : 0);
              // The buffer stays pinned by the fixed block for as long as the native bitmap refers
              // to it, and that bitmap is destroyed inside the block.
              PdfiumNativo.FPDF_RenderPageBitmap(bmp, pagina, 0, 0, w, h, 0, flags);
            }
            finally { PdfiumNativo.FPDFBitmap_Destroy(bmp); }
          }
        }

        // The real DPI after any cap, e.g. a 100 dpi request halved by the cap gives 50.
        var dpiReal = escala * 72.0;

        if (cinza)
        {
          // Com a flag de cinza o PDFium já grava B == G == R: o bitmap de saída é
          // Gray8, um byte de luminância por pixel.
          var bmpCinza = new Bitmap(w, h, PixelFormat.Gray8) { DpiX = dpiReal, DpiY = dpiReal };
          var fonte = 0;
          // Takes byte 1 (G) of every four-byte pixel; all channels are equal in grey mode, so any
          // one of them would do.
          for (var i = 0; i < bmpCinza.Data.Length; i++) { bmpCinza.Data[i] = bytesBrutos[fonte + 1]; fonte += 4; }
          return bmpCinza;
        }

        var bmpOut = new Bitmap(w, h, PixelFormat.Rgb24) { DpiX = dpiReal, DpiY = dpiReal };
        var dest = bmpOut.Data; // 3 bytes/pixel (RGB), linhas contíguas, sem padding
        // Each row writes a separate slice of the output, so rows can be filled in parallel while
        // the lock is held.
        Parallel.For(0, h, y =>
        {
          var sl = y * stride;
          var dl = y * w * 3;
          for (int x = 0; x < w; x++)
          {
            // The source is BGRx, so byte 2 is red and byte 0 is blue.
            dest[dl]     = bytesBrutos[sl + 2]; // R
            dest[dl + 1] = bytesBrutos[sl + 1]; // G
            dest[dl + 2] = bytesBrutos[sl + 0]; // B
            sl += 4;
            dl += 3;
          }
        });
        return bmpOut;
      }
      finally { PdfiumNativo.FPDF_ClosePage(pagina); }
    }
  }

  /// <summary>Remove todo objeto de texto da página (percorrendo de trás pra frente;
  /// imagens, formas e o fundo ficam). O objeto removido fica órfão: é destruído aqui mesmo
  /// (<see cref="PdfiumNativo.FPDFPageObj_Destroy"/>), antes do render, que segue limpo.</summary>
  private static void RemoverTexto(nint pagina)
  {
    // Walks backwards so that removing object i does not shift the indexes still to be visited.
    for (var i = PdfiumNativo.FPDFPage_CountObjects(pagina) - 1; i >= 0; i--)
    {
      var obj = PdfiumNativo.FPDFPage_GetObject(pagina, i);
      if (obj != IntPtr.Zero && PdfiumNativo.FPDFPageObj_GetType(obj) == PdfiumNativo.FPDF_PAGEOBJ_TEXT)
        if (PdfiumNativo.FPDFPage_RemoveObject(pagina, obj) != 0)
          PdfiumNativo.FPDFPageObj_Destroy(obj);
    }
  }

  /// <summary>Extrai, pelo próprio PDFium, cada CARACTERE da página com o código Unicode
  /// (<see cref="CaracterePdf.Codigo"/>) e a MOLDURA dele (<see cref="CaracterePdf.Esquerda"/>
  /// /<see cref="CaracterePdf.Direita"/>/<see cref="CaracterePdf.Baixo"/>/<see
  /// cref="CaracterePdf.Topo"/>), além de baseline, fonte, peso, estilo e cor. As
  /// coordenadas ficam em pontos com Y para cima (convenção do PDF). Página que não
  /// carrega devolve lista vazia com tamanho A4.</summary>
  public List<CaracterePdf> ExtrairTexto(int indice, out double larguraPt, out double alturaPt)
  {
    lock (Pdfium.Trava)
    {
      Verificar();
      var chars = new List<CaracterePdf>();
      var pagina = PdfiumNativo.FPDF_LoadPage(_doc, indice);
      // A page that fails to load yields no characters and A4 size (595 x 842 pt) instead of
      // throwing.
      if (pagina == IntPtr.Zero) { larguraPt = 595; alturaPt = 842; return chars; }
      try
      {
        larguraPt = PdfiumNativo.FPDF_GetPageWidthF(pagina);
        alturaPt = PdfiumNativo.FPDF_GetPageHeightF(pagina);
        var textPage = PdfiumNativo.FPDFText_LoadPage(pagina);
        // If the text layer fails to load, the page size is still reported and the list is empty.
        if (textPage == IntPtr.Zero) return chars;
        try
        {
          var n = PdfiumNativo.FPDFText_CountChars(textPage);
          unsafe
          {
            byte* nome = stackalloc byte[256];
            // PDFs grandes costumam repetir a mesma fonte em milhares de caracteres:
            // mapear o nome uma vez por fonte evita uma alocação por caractere.
            var cachePorNome = new Dictionary<string, string>();
            for (var i = 0; i < n; i++)
            {
              var codigo = PdfiumNativo.FPDFText_GetUnicode(textPage, i);
              // A MOLDURA (bounding box) do caractere.
              PdfiumNativo.FPDFText_GetCharBox(textPage, i, out var esq, out var dir, out var baixo, out var topo);
              // A BASELINE do caractere (origin): o Y real do texto, sem depender
              // de ascenders/descenders da letra como o centro da caixa.
              PdfiumNativo.FPDFText_GetCharOrigin(textPage, i, out var origemX, out var origemY);
              var tamanhoFonte = PdfiumNativo.FPDFText_GetFontSize(textPage, i);
              var peso = PdfiumNativo.FPDFText_GetFontWeight(textPage, i); // 100–900; ~400 normal, 700 = bold
              // A FONTE do PDF — o nome EMBUTIDO que o PDFium enxerga, limpo por
              // LimparNomeFonte.
              var comprimentoNeeded = (int)PdfiumNativo.FPDFText_GetFontInfo(textPage, i, nome, 255, out var flags);
              // Drops the terminator and caps at 255 bytes; a length of 0 or 1 means no name.
              var fonteCaractere = comprimentoNeeded > 1 ? Encoding.UTF8.GetString(nome, Math.Min(comprimentoNeeded - 1, 255)) : "";
              // The cache is keyed by the raw embedded name, so each distinct name is cleaned only
              // once per page.
              if (!cachePorNome.TryGetValue(fonteCaractere, out var nomeCaractere))
                cachePorNome[fonteCaractere] = nomeCaractere = LimparNomeFonte(fonteCaractere);
              // A COR do texto no PDF original (preto, vermelho de um carimbo, etc.).
              PdfiumNativo.FPDFText_GetFillColor(textPage, i, out var corR, out var corG, out var corB, out _);
              var italico = (flags & PdfiumNativo.FPDF_FONT_ITALIC) != 0
                         || fonteCaractere.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                         || fonteCaractere.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
              // Peso >= 600 = bold (escala de fonte da OpenType: 400 = normal, 700 = bold).
              var negrito = peso >= 600
                         || (flags & PdfiumNativo.FPDF_FONT_FORCEBOLD) != 0
                         || fonteCaractere.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                         || fonteCaractere.Contains("Black", StringComparison.OrdinalIgnoreCase);
              var gerado = PdfiumNativo.FPDFText_IsGenerated(textPage, i) == 1;
              var angulo = PdfiumNativo.FPDFText_GetCharAngle(textPage, i);
              // Colour channels are cast straight to byte, and the alpha value is ignored.
              chars.Add(new CaracterePdf(
                (int)codigo, esq, dir, baixo, topo, origemX, origemY,
                tamanhoFonte, peso, italico, negrito, nomeCaractere, (byte)corR, (byte)corG, (byte)corB, gerado, angulo));
            }
          }
        }
        finally { PdfiumNativo.FPDFText_ClosePage(textPage); }
      }
      finally { PdfiumNativo.FPDF_ClosePage(pagina); }
      return chars;
    }
  }

  /// <summary>Nome limpo da fonte EMBUTIDA do PDF: sem prefixo de subconjunto
  /// (<c>ABCDEF+Helvetica</c> → <c>Helvetica</c>), sem estilo no sufixo
  /// (<c>Roboto-Bold</c> → <c>Roboto</c>), sem o sufixo <c>PSMT</c>/<c>MT</c>/<c>PS</c>
  /// (<c>ArialMT</c> → <c>Arial</c>) e com espaço entre as palavras
  /// (<c>TimesNewRoman</c> → <c>Times New Roman</c>). Quando sai vazio, devolve
  /// <c>Arial</c>.</summary>
  public static string LimparNomeFonte(string nome)
  {
    string limpo = nome;

    // Subconjunto embutido: "ABCDEF+NomeDaFonte" (6 maiúsculas + '+') → só o nome.
    // IndexOf('+') == 6 — posição-chave, não existência genérica.
    if (limpo.IndexOf('+') == 6) limpo = limpo[7..];

    // Corta no 1º hífen/vírgula: "Roboto-Bold" → "Roboto".
    var hifen = limpo.IndexOfAny(['-', ',']);
    // A hyphen at index 0 is not cut, so the name never collapses to empty here.
    if (hifen > 0) limpo = limpo[..hifen];

    // Sufixos PostScript/TrueType: "ArialMT" → "Arial" (o primeiro que casar,
    // desde que sobre um nome de mais de 2 letras).
    foreach (var sufixo in new[] { "PSMT", "MT", "PS" })
      if (limpo.EndsWith(sufixo, StringComparison.Ordinal) && limpo.Length > sufixo.Length + 2)
      { limpo = limpo[..^sufixo.Length]; break; }

    // Separa as palavras: espaço antes de maiúscula que segue minúscula
    // ("TimesNewRoman" → "Times New Roman").
    var sb = new System.Text.StringBuilder();
    for (var i = 0; i < limpo.Length; i++)
    {
      // Only a lower-to-upper change splits, so runs of capitals such as "ABC" stay together.
      if (i > 0 && char.IsUpper(limpo[i]) && char.IsLower(limpo[i - 1])) sb.Append(' ');
      sb.Append(limpo[i]);
    }
    var resultado = sb.ToString().Trim();
    // An empty or whitespace-only name, including a missing embedded name, becomes "Arial".
    return resultado.Length > 0 ? resultado : "Arial"; // vazio → Arial
  }

  private void Verificar()
  {
    // Zero marks a disposed document; every public call checks this under the lock.
    if (_doc == IntPtr.Zero) throw new ObjectDisposedException(nameof(DocumentoRender));
  }

  public void Dispose()
  {
    lock (Pdfium.Trava)
    {
      // Safe to call twice; the handle is cleared so later calls fail in Verificar.
      if (_doc == IntPtr.Zero) return;
      PdfiumNativo.FPDF_CloseDocument(_doc);
      _doc = IntPtr.Zero;
    }
  }
}
