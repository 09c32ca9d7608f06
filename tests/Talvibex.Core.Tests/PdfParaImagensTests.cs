/*
 * Runs Conversoes.PdfParaImagens on generated PDFs and on a bundled encrypted file. It then opens
 * the results, which are PNGs in a zip or JPEGs in a folder, and decodes them. The tests check
 * file names, page count, pixel size, grey output, stored resolution, and the errors for a bad
 * page range or a missing password. Each test gets its own temporary folder, which Dispose deletes
 * with its contents.
 */
using System.IO.Compression;
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;
using Talvibex.Core.Render;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Job 7: PDF pages to images through PDFium.</summary>
public class PdfParaImagensTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("talvibex").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void PdfParaImagens_ZipDePngNoTamanhoDaPagina()
    {
        // Fails with the message Disponivel returns when PDFium is not available, before any
        // rendering is tried.
        Assert.True(Pdfium.Disponivel(out var msg), msg);
        var pdf = PdfOperacoesTests.CriarPdf(_dir, "doc.pdf", 3, "P");
        var zipPath = Path.Combine(_dir, "doc.zip");
        // Only the resolution is set, so the default options give a zip at zipPath.
        var r = Conversoes.PdfParaImagens(pdf, zipPath, new OpcoesPdfParaImagens { Dpi = 36 });
        Assert.Equal(3, r.Paginas);
        using var zip = ZipFile.OpenRead(zipPath);
        // Each entry name is the input's base name plus a three-digit page number, in page order.
        Assert.Equal(["doc_pag001.png", "doc_pag002.png", "doc_pag003.png"], zip.Entries.Select(e => e.Name));
        using var ms = new MemoryStream();
        zip.Entries[0].Open().CopyTo(ms);
        var bmp = PngDecoder.Decode(ms.ToArray());
        // A Letter page (612 x 792 pt) at 36 dpi.
        Assert.Equal((306, 396), (bmp.Width, bmp.Height));
        // The text drew something dark on the white page.
        Assert.Contains(bmp.Data, b => b < 100);
    }

    [Fact]
    public void PdfParaImagens_IntervaloEmPastaJpgCinza()
    {
        var pdf = PdfOperacoesTests.CriarPdf(_dir, "doc.pdf", 4, "P");
        var pasta = Path.Combine(_dir, "imgs");
        var opc = new OpcoesPdfParaImagens { Dpi = 36, Formato = FormatoImagem.Jpg, Zip = false, TonsDeCinza = true, Paginas = "4,2-3" };
        var r = Conversoes.PdfParaImagens(pdf, pasta, opc);
        // Page 4 comes first in the range, yet files are named by source page. Order() is needed
        // because Directory.GetFiles gives no fixed order.
        Assert.Equal(["doc_pag002.jpg", "doc_pag003.jpg", "doc_pag004.jpg"], Directory.GetFiles(pasta).Select(Path.GetFileName).Order());
        var info = JpegDecoder.ReadInfo(File.ReadAllBytes(Path.Combine(pasta, "doc_pag002.jpg")));
        // One component means the JPEG is grey, and the requested 36 dpi is written into the file.
        Assert.Equal((1, 36.0), (info.Components, info.DpiX));
        // Page 9 of a four-page file is out of range and raises PdfException.
        Assert.Throws<PdfException>(() => Conversoes.PdfParaImagens(pdf, pasta, new OpcoesPdfParaImagens { Paginas = "9" }));
    }

    [Fact]
    public void PdfParaImagens_ArquivoCifradoPedeASenha()
    {
        string aes = Path.Combine(AppContext.BaseDirectory, "Dados", "aes256.pdf");
        var r = Conversoes.PdfParaImagens(aes, Path.Combine(_dir, "a.zip"), new OpcoesPdfParaImagens { Dpi = 36, Senha = "user" });
        Assert.Equal(5, r.Paginas);
        // Without Senha, the same file raises PdfPasswordException.
        Assert.Throws<PdfPasswordException>(() => Conversoes.PdfParaImagens(aes, Path.Combine(_dir, "b.zip"), new OpcoesPdfParaImagens { Dpi = 36 }));
    }
}
