/*
 * Writes JPEG, PNG and hand-built TIFF files to a per-test temporary directory, converts them with
 * Conversoes.ImagensParaPdf and checks page sizes, filters, masks and warnings; TIFFs are also
 * decoded directly with ImageLoader.Load to compare pixels. Tiff lays out one single-strip IFD per
 * PaginaTiff, and Diferencas, LzwLiteral, Zlib and Ccitt.EncodeG4 produce the strip data for each
 * compression tested. Imagem and Tamanho read back the Im0 image and the rounded MediaBox of a
 * page.
 */
using System.Globalization;
using System.IO.Compression;
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Job 8: images to PDF, and the TIFF strip decoder it rests on.</summary>
public class ImagensParaPdfTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("talvibex").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>One TIFF page: a single strip of already compressed data.</summary>
    private sealed record PaginaTiff(int W, int H, int Spp, int Bps, int Comp, int Photo, byte[] Dados,
        int Fill = 1, int Pred = 1, int Dpi = 0, int Subtipo = 0);

    /// <summary>Little-endian TIFF, one IFD per page.</summary>
    private static byte[] Tiff(params PaginaTiff[] paginas)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Little-endian byte order mark and magic 42, then a placeholder for the first IFD offset.
        w.Write("II*\0"u8);
        long ponteiro = ms.Position;
        w.Write(0);
        foreach (var p in paginas)
        {
            // Strip data comes first; RowsPerStrip is set to H, so this single strip holds the
            // whole page.
            long dados = ms.Position;
            w.Write(p.Dados);
            // Pads to an even offset so the arrays and the IFD that follow start on a word
            // boundary.
            if (ms.Position % 2 == 1) w.Write((byte)0);
            long bps = ms.Position;
            // Out-of-line BitsPerSample array, referenced only for more than two samples; with
            // two, both SHORTs are packed into the value field instead, e.g. Bps 8 gives
            // 0x00080008.
            for (int i = 0; i < p.Spp; i++) w.Write((short)p.Bps);
            long res = ms.Position;
            // One RATIONAL, Dpi / 1, shared by XResolution and YResolution; Dpi 0 writes 0 / 1.
            w.Write(p.Dpi); w.Write(1);
            // (tag, type, count, value); SHORT values of up to two items are inline.
            var tags = new List<(int, int, int, long)>
            {
                (256, 4, 1, p.W), (257, 4, 1, p.H), (258, 3, p.Spp, p.Spp <= 2 ? p.Bps | (p.Spp == 2 ? p.Bps << 16 : 0) : bps),
                (259, 3, 1, p.Comp), (262, 3, 1, p.Photo), (266, 3, 1, p.Fill), (273, 4, 1, dados),
                (277, 3, 1, p.Spp), (278, 4, 1, p.H), (279, 4, 1, p.Dados.Length),
                (282, 5, 1, res), (283, 5, 1, res), (296, 3, 1, 2), (317, 3, 1, p.Pred),
            };
            // Four samples are RGBA here: ExtraSamples 2 marks the fourth as unassociated alpha.
            if (p.Spp == 4) tags.Add((338, 3, 1, 2));
            // NewSubfileType, set for reduced-resolution subimages.
            if (p.Subtipo != 0) tags.Add((254, 4, 1, p.Subtipo));
            long ifd = ms.Position;
            // Patches the previous next-IFD pointer (the header's for the first page) with this
            // IFD's offset, then returns to the end.
            ms.Position = ponteiro; w.Write((int)ifd); ms.Position = ifd;
            w.Write((short)tags.Count);
            // Every entry gets a 4-byte value field; SHORT values land in its first two bytes
            // because the file is little-endian.
            foreach (var (tag, tipo, n, v) in tags) { w.Write((short)tag); w.Write((short)tipo); w.Write(n); w.Write((int)v); }
            ponteiro = ms.Position;
            // Next-IFD offset 0 ends the chain unless another page patches it.
            w.Write(0);
        }
        return ms.ToArray();
    }

    /// <summary>Horizontal differencing (Predictor 2) of 8-bit rows.</summary>
    private static byte[] Diferencas(byte[] d, int bytesLinha, int ns)
    {
        var r = (byte[])d.Clone();
        // Row by row, each byte from sample ns on becomes its difference from the original byte ns
        // to the left, wrapping mod 256: [10, 13, 11] with ns = 1 gives [10, 3, 254].
        for (int o = 0; o < d.Length; o += bytesLinha)
            for (int x = ns; x < bytesLinha; x++) r[o + x] = (byte)(d[o + x] - d[o + x - ns]);
        return r;
    }

    /// <summary>LZW made of literal codes only, with a ClearCode every 200 codes so they stay 9 bits.</summary>
    private static byte[] LzwLiteral(byte[] d)
    {
        var codigos = new List<int>();
        // 256 is ClearCode and 257 EndOfInformation. Every literal after a Clear adds a table
        // entry, so restarting every 200 codes keeps the table far below the size at which TIFF
        // LZW widens codes to 10 bits.
        for (int i = 0; i < d.Length; i++) { if (i % 200 == 0) codigos.Add(256); codigos.Add(d[i]); }
        codigos.Add(257);
        // Example: 288 bytes give 2 Clears, 288 literals and 1 EOI, 291 codes of 9 bits, 2619 bits
        // rounded up to 328 bytes.
        var r = new byte[(codigos.Count * 9 + 7) / 8];
        int bit = 0;
        foreach (int c in codigos)
            for (int k = 8; k >= 0; k--, bit++)
                if ((c >> k & 1) != 0) r[bit >> 3] |= (byte)(0x80 >> (bit & 7));
        return r;
    }

    private static byte[] Zlib(byte[] d)
    {
        var ms = new MemoryStream();
        // The using block must end before ToArray so the zlib trailer is flushed; the zlib wrapper
        // is the format Compression 8 strips use.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(d);
        return ms.ToArray();
    }

    private static Bitonal Traco(int w, int h)
    {
        var b = new Bitonal(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) b.SetBlack(x, y, (x / 3 + y / 2) % 3 == 0);
        return b;
    }

    private string Gravar(string nome, byte[] dados)
    {
        string p = Path.Combine(_dir, nome);
        File.WriteAllBytes(p, dados);
        return p;
    }

    private static PdfStream Imagem(PdfDocument doc, int pagina) =>
        (PdfStream)doc.Resolve(((PdfDictionary)doc.Resolve(doc.Pages[pagina].Resources["XObject"]))["Im0"]);

    /// <summary>
    /// MediaBox rounded to two decimals so A4 sizes compare as 595.28 by 841.89.
    /// </summary>
    private static (double, double) Tamanho(PdfDocument doc, int pagina) =>
        (Math.Round(doc.Pages[pagina].MediaBox.Width, 2), Math.Round(doc.Pages[pagina].MediaBox.Height, 2));

    [Fact]
    public void ImagensParaPdf_UmaPaginaPorImagemNoTamanhoDaImagemEEmA4()
    {
        var jpg = Gravar("a.jpg", JpegEncoder.Encode(EncodersTests.Imagem(PixelFormat.Rgb24, 600, 300), 85, dpi: 300));
        // DPI 0 leaves the PNG without a density, so the converter's 150 dpi fallback applies.
        var png = Gravar("b.png", PngEncoder.Encode(EncodersTests.Imagem(PixelFormat.Gray8, 300, 150), CompressionLevel.Fastest, 0));
        var bits = Traco(200, 400);
        var tif = Gravar("c.tif", Tiff(
            new PaginaTiff(200, 400, 1, 1, 4, 0, Ccitt.EncodeG4(bits), Dpi: 200),
            new PaginaTiff(40, 20, 1, 8, 1, 1, new byte[800], Dpi: 200)));
        string[] entradas = [jpg, png, tif];

        var r = Conversoes.ImagensParaPdf(entradas, Path.Combine(_dir, "img.pdf"), new OpcoesImagensParaPdf());
        Assert.Equal(4, r.Paginas);
        Assert.Empty(r.Avisos);
        using (var doc = PdfDocument.Open(r.Caminho))
        {
            // 600 px at 300 dpi, 300 px at the 150 dpi fallback, 200 px and 40 px at 200 dpi.
            Assert.Equal([(144, 72), (144, 72), (72, 144), (14.4, 7.2)], Enumerable.Range(0, 4).Select(i => Tamanho(doc, i)));
        }

        var a4 = Conversoes.ImagensParaPdf(entradas, Path.Combine(_dir, "a4.pdf"),
            new OpcoesImagensParaPdf { Pagina = ModoPaginaImagem.A4, MargemMm = 10 });
        using (var doc = PdfDocument.Open(a4.Caminho))
        {
            // Wide images turn the page; the image fills the width between the 10 mm margins.
            Assert.Equal([(841.89, 595.28), (841.89, 595.28), (595.28, 841.89), (841.89, 595.28)],
                Enumerable.Range(0, 4).Select(i => Tamanho(doc, i)));
            // Splits the content by spaces: index 1 is the drawn width and index 5 the x offset of
            // the cm matrix.
            var cm = System.Text.Encoding.ASCII.GetString(doc.Pages[0].GetContentBytes()).Split(' ');
            // 841.89 - 2 × 28.35 = 785.19 pt, the landscape width between the margins.
            Assert.Equal(841.89 - 2 * 10 * 72 / 25.4, double.Parse(cm[1], CultureInfo.InvariantCulture), 2);
            Assert.Equal(10 * 72 / 25.4, double.Parse(cm[5], CultureInfo.InvariantCulture), 2);
        }
    }

    [Fact]
    public void ImagensParaPdf_JpegSoEntraSemMudancaQuandoNaoPrecisaGirarNemReduzir()
    {
        byte[] simples = JpegEncoder.Encode(EncodersTests.Imagem(PixelFormat.Rgb24, 40, 20), 85);
        // The same JPEG with an EXIF APP1 of Orientation 6 (turn 90 degrees clockwise) after SOI.
        byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0II*\0"u8, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0];
        // SOI, then the APP1, then the rest of the original file without its own SOI; the APP1
        // length 34 counts its two length bytes plus the 32 that follow.
        byte[] girado = [0xFF, 0xD8, .. exif, .. simples[2..]];
        byte[] grande = JpegEncoder.Encode(EncodersTests.Imagem(PixelFormat.Rgb24, 96, 48), 85, dpi: 144);
        var r = Conversoes.ImagensParaPdf([Gravar("s.jpg", simples), Gravar("g.jpg", girado), Gravar("m.jpg", grande)],
            Path.Combine(_dir, "j.pdf"), new OpcoesImagensParaPdf { MaxPixels = 48 });
        using var doc = PdfDocument.Open(r.Caminho);
        var s = Imagem(doc, 0);
        // The small, unrotated JPEG must be embedded byte for byte.
        Assert.Equal(simples, s.GetRawData());
        var g = Imagem(doc, 1);
        Assert.Equal(("DCTDecode", 20L, 40L), (g.Dictionary.GetName("Filter"), g.Dictionary.GetInt("Width"), g.Dictionary.GetInt("Height")));
        // No DPI in the file: 20 and 40 pixels at the 150 dpi fallback are 9.6 and 19.2 pt.
        Assert.Equal((9.6, 19.2), Tamanho(doc, 1));
        // Shrunk to 48 px on the long side, the page keeps 96 px at 144 dpi.
        var m = Imagem(doc, 2);
        Assert.Equal((48L, 24L), (m.Dictionary.GetInt("Width"), m.Dictionary.GetInt("Height")));
        Assert.Equal((48, 24), Tamanho(doc, 2));
    }

    [Fact]
    public void ImagensParaPdf_AlfaEPoucasCoresEmFlateBitonalEmCcittFotoEmJpeg()
    {
        var rgba = EncodersTests.Imagem(PixelFormat.Rgba32, 40, 20);
        var duasCores = new byte[30 * 20 * 3];
        // Each 30-pixel row is 90 bytes: the first 15 pixels white and the last 15 black, so only
        // two colours.
        for (int k = 0; k < duasCores.Length; k++) duasCores[k] = (byte)(k % 90 < 45 ? 255 : 0);
        var rnd = new Random(1);
        var foto = new byte[30 * 20 * 3];
        rnd.NextBytes(foto);
        // Photometric 2 is RGB, and 0 is WhiteIsZero for the bitonal page.
        var tif = Gravar("t.tif", Tiff(
            new PaginaTiff(40, 20, 4, 8, 1, 2, rgba.Data),
            new PaginaTiff(30, 20, 3, 8, 1, 2, duasCores),
            new PaginaTiff(30, 20, 3, 8, 1, 2, foto),
            new PaginaTiff(64, 16, 1, 1, 4, 0, Ccitt.EncodeG4(Traco(64, 16)))));
        var r = Conversoes.ImagensParaPdf([tif], Path.Combine(_dir, "t.pdf"), new OpcoesImagensParaPdf());
        using var doc = PdfDocument.Open(r.Caminho);
        var i = Enumerable.Range(0, 4).Select(p => Imagem(doc, p).Dictionary).ToList();
        Assert.Equal(["FlateDecode", "FlateDecode", "DCTDecode", "CCITTFaxDecode"], i.Select(d => d.GetName("Filter")));
        Assert.True(i[0].ContainsKey("SMask"));
        Assert.False(i[1].ContainsKey("SMask"));
        Assert.Equal(1, i[3].GetInt("BitsPerComponent"));
    }

    [Fact]
    public void TiffDecoder_CadaCompressaoComPreditorEOrdemDeBits()
    {
        const int W = 24, H = 12;
        var cinza = new byte[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++) cinza[y * W + x] = (byte)(x * 11 + y * 7 + (x * y) % 5);
        var packBits = new List<byte>();
        // PackBits header 95 means copy the next 96 bytes literally; 288 bytes make three such
        // runs.
        for (int i = 0; i < cinza.Length; i += 96) { packBits.Add(95); packBits.AddRange(cinza.Skip(i).Take(96)); }
        var bits = Traco(W, H);
        // Reverses the bit order of each G4 byte, giving FillOrder 2 data.
        byte[] g4Lsb = Ccitt.EncodeG4(bits).Select(b => (byte)((b * 0x0202020202UL & 0x010884422010UL) % 1023)).ToArray();
        var paginas = ImageLoader.Load(Tiff(
            new PaginaTiff(W, H, 1, 8, 1, 1, cinza),
            new PaginaTiff(W, H, 1, 8, 5, 1, LzwLiteral(Diferencas(cinza, W, 1)), Pred: 2),
            new PaginaTiff(W, H, 1, 8, 8, 1, Zlib(Diferencas(cinza, W, 1)), Pred: 2),
            new PaginaTiff(W, H, 1, 8, 32773, 1, packBits.ToArray()),
            new PaginaTiff(W, H, 1, 1, 4, 0, g4Lsb, Fill: 2),
            // Rows "8 white" and "2 white, 4 black, 2 white": Modified Huffman (byte-aligned rows)
            // and T.4 1-D (EOL before each row, then RTC).
            new PaginaTiff(8, 2, 1, 1, 2, 0, [0x98, 0x76, 0xE0]),
            new PaginaTiff(8, 2, 1, 1, 3, 0, [0x00, 0x19, 0x80, 0x0B, 0xB7, 0x00, 0x10, 0x01])));
        Assert.Equal(7, paginas.Count);
        // The raw, LZW, Deflate and PackBits pages must all decode to the same grey bytes, with
        // the predictor undone where it is set.
        for (int p = 0; p < 4; p++) Assert.Equal(cinza, paginas[p].Image!.Data);
        Assert.Equal(bits.Data, paginas[4].Mono!.Data);
        // Each 8-pixel row is one byte: 0x00 for the white row and 0x3C for four black pixels in
        // the middle.
        Assert.All(paginas.Skip(5), p => Assert.Equal([0x00, 0x3C], p.Mono!.Data));
    }

    [Fact]
    public void TiffDecoder_MiniaturaNaoSuportadaNaoDescartaAPagina()
    {
        var cinza = Enumerable.Range(0, 64).Select(i => (byte)(i * 4)).ToArray();
        // The second IFD is a reduced-resolution subimage with an unknown compression.
        var paginas = ImageLoader.Load(Tiff(new PaginaTiff(8, 8, 1, 8, 1, 1, cinza),
            new PaginaTiff(2, 2, 1, 8, 99, 1, [0, 0, 0, 0], Subtipo: 1)));
        Assert.Equal(cinza, Assert.Single(paginas).Image!.Data);
    }

    [Fact]
    public void ImagensParaPdf_ArquivoQueNaoEImagemViraAvisoENenhumaImagemEErro()
    {
        var png = Gravar("ok.png", PngEncoder.Encode(EncodersTests.Imagem(PixelFormat.Rgb24), CompressionLevel.Fastest, 0));
        var txt = Gravar("nota.txt", "não sou imagem"u8.ToArray());
        // A TIFF header whose first IFD offset, 65535, lies past the end of this 8-byte file.
        var tif = Gravar("quebrado.tif", [.. "II*\0"u8, 0xFF, 0xFF, 0, 0]);
        var r = Conversoes.ImagensParaPdf([txt, png, tif], Path.Combine(_dir, "x.pdf"), new OpcoesImagensParaPdf());
        Assert.Equal(1, r.Paginas);
        // Each unreadable file is named at the start of its warning, in input order, and the PNG
        // alone makes the page.
        Assert.Collection(r.Avisos, a => Assert.StartsWith("nota.txt: ", a), a => Assert.StartsWith("quebrado.tif: ", a));
        // With no readable image the conversion throws, and an empty list is rejected as an
        // argument error; the failed call leaves no y.pdf behind.
        Assert.Throws<InvalidDataException>(() => Conversoes.ImagensParaPdf([txt], Path.Combine(_dir, "y.pdf"), new OpcoesImagensParaPdf()));
        Assert.Throws<ArgumentException>(() => Conversoes.ImagensParaPdf([], Path.Combine(_dir, "z.pdf"), new OpcoesImagensParaPdf()));
        Assert.False(File.Exists(Path.Combine(_dir, "y.pdf")));
    }
}
