/*
 * Builds small one-page PDFs with PdfBuilder in a per-test temporary directory, runs
 * Compressor.Comprimir on them and reopens the result to check the returned report against the
 * written file: sizes, image counts, filters, dimensions, colour spaces, fonts and content
 * operators. Foto makes repeatable grainy pictures, Doc gathers image XObjects and a content
 * stream into one page, and Digitalizada adds a 1-bit Flate image. Stream and Pixels find an image
 * by resource name on page 0 and decode it; names run Im0, Im1 and so on, in the order Doc.Imagem
 * placed them.
 */
using System.IO.Compression;
using System.Text;
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Fontes;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Job 6: Compressor.Comprimir on PDFs written here with PdfBuilder.</summary>
public class CompressorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own unique directory for its
    /// input and output PDFs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talvibex").FullName;

    /// <summary>
    /// The recursive delete removes every file the test wrote, outputs included.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A smooth picture with some grain, so JPEG quality and resolution both matter.</summary>
    private static Bitmap Foto(PixelFormat fmt, int w = 600, int h = 450, bool semCor = false)
    {
        var b = new Bitmap(w, h, fmt);
        int n = b.BytesPerPixelValue;
        // Fixed seed: every call with the same arguments draws the same grain, so sizes compared
        // between runs stay repeatable.
        var rnd = new Random(7);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Grain runs from -10 to 9 and is shared by all channels of one pixel.
                int grao = rnd.Next(-10, 10);
                for (int c = 0; c < n; c++)
                {
                    // With semCor every channel uses phase 0, so R, G and B come out equal and the
                    // RGB picture has no colour.
                    int k = semCor ? 0 : c;
                    // Channel 3 (the alpha of Rgba32) is a left-to-right ramp: at w = 600, x = 300
                    // gives 127.5, stored as 127; the other channels swing 128 ± 90 plus grain.
                    double v = c == 3 ? 255 - 255.0 * x / w
                        : 128 + 90 * Math.Sin(x / 37.0 + k) * Math.Cos(y / 29.0 - k) + grao;
                    // Rows are addressed through Stride, which may be wider than w * n.
                    b.Data[y * b.Stride + x * n + c] = (byte)Math.Clamp(v, 0, 255);
                }
            }
        return b;
    }

    /// <summary>One page: each image drawn 108 pt wide (600 pixels give 400 dpi), one below the other.</summary>
    private sealed class Doc
    {
        public readonly PdfBuilder B = new();
        /// <summary>
        /// Image name to stream reference; it becomes the page's /XObject resource.
        /// </summary>
        private readonly PdfDictionary _xo = new();
        private readonly PdfDictionary _res = new();
        private readonly StringBuilder _c = new();
        /// <summary>
        /// Count of images placed, used both for the Im name and for the vertical slot.
        /// </summary>
        private int _n;

        public Doc() => _res.Set("XObject", _xo);

        public void Imagem(PdfImageRef img)
        {
            var nome = "Im" + _n;
            _xo.Set(nome, img.Reference);
            // Height keeps the aspect ratio: a 600 x 450 image becomes 108 x 81 pt.
            double alt = 108.0 * img.Height / img.Width;
            // Each image sits 120 pt below the previous one, from y = 700 for Im0 down to y = 220
            // for Im4; _n++ runs after the name and position are taken.
            _c.Append($"q 108 0 0 {alt:0.###} 72 {700 - 120 * _n++} cm /{nome} Do Q\n");
        }

        /// <summary>The whole TrueType font as a Type0 Identity-H font with widths for its first 400 glyphs.</summary>
        public (FonteTrueType Fonte, byte[] Gids) Texto(string texto)
        {
            // Needs DejaVu Sans to be found by the default catalogue; the whole font file is
            // embedded, which is what the subsetting test shrinks.
            var f = CatalogoFontes.Padrao.Resolver("DejaVu Sans", false, false).Fonte;
            var bytes = File.ReadAllBytes(f.Caminho);
            // Length1 is the uncompressed font length, while the stream holds it deflated.
            var ff = B.Add(new PdfStream(new PdfDictionary().Set("Length1", bytes.Length).Set("Filter", "FlateDecode"),
                                         PdfFilters.Deflate(bytes)));
            var fd = B.Add(new PdfDictionary().Set("Type", "FontDescriptor").Set("FontName", "DejaVuSans").Set("Flags", 32)
                .Set("FontBBox", new PdfArray(-1021, -463, 1793, 1232)).Set("ItalicAngle", 0).Set("Ascent", 928)
                .Set("Descent", -236).Set("CapHeight", 729).Set("StemV", 80).Set("FontFile2", ff));
            // The widths form a single [0 [w0 ... w399]] entry starting at CID 0.
            var larguras = new PdfArray(f.LargurasPdf(Enumerable.Range(0, 400)).Select(l => (PdfObject)PdfInteger.Of(l)));
            var cid = B.Add(new PdfDictionary().Set("Type", "Font").Set("Subtype", "CIDFontType2").Set("BaseFont", "DejaVuSans")
                .Set("CIDSystemInfo", new PdfDictionary().Set("Registry", new PdfString("Adobe"u8.ToArray()))
                    .Set("Ordering", new PdfString("Identity"u8.ToArray())).Set("Supplement", 0))
                .Set("FontDescriptor", fd).Set("W", new PdfArray([PdfInteger.Of(0), larguras])).Set("CIDToGIDMap", "Identity"));
            // Identity-H with an Identity CIDToGIDMap makes every two-byte code in the text equal
            // to its glyph id.
            var t0 = B.Add(new PdfDictionary().Set("Type", "Font").Set("Subtype", "Type0").Set("BaseFont", "DejaVuSans")
                .Set("Encoding", "Identity-H").Set("DescendantFonts", new PdfArray([cid])));
            _res.Set("Font", new PdfDictionary().Set("F1", t0));
            // Each glyph id is written high byte first: glyph 72 becomes bytes 0x00 0x48 and hex
            // 0048 in the Tj string.
            var gids = texto.SelectMany(ch => { int g = f.Glifo(ch); return new[] { (byte)(g >> 8), (byte)g }; }).ToArray();
            _c.Append($"BT /F1 24 Tf 72 760 Td <{Convert.ToHexString(gids)}> Tj ET\n");
            return (f, gids);
        }

        public string Salvar(string caminho)
        {
            // The page is added only here, so every Imagem and Texto call must come before Salvar.
            B.AddPage(612, 792, Encoding.ASCII.GetBytes(_c.ToString()), _res);
            B.Save(caminho);
            return caminho;
        }
    }

    /// <summary>A 1-bit "scanned page" kept raw in Flate, so only the bitonal branch can shrink it.</summary>
    private static PdfImageRef Digitalizada(PdfBuilder b)
    {
        const int w = 600, h = 800;
        var mono = new Bitonal(w, h);
        var rnd = new Random(3);
        // Lines of "letters": each 8x12 cell gets a few random strokes.
        for (int y0 = 40; y0 < h - 52; y0 += 28)
            for (int x0 = 40; x0 < w - 48; x0 += 10)
                for (int t = rnd.Next(4); t > 0; t--)
                {
                    // rnd.Next(4) gives 0 to 3 strokes per cell. A vertical stroke is column a
                    // (0-7) on every other row from 2 * b0; a horizontal one is row a (0-11) over
                    // six columns from b0.
                    bool vertical = rnd.Next(2) == 0;
                    int a = rnd.Next(vertical ? 8 : 12), b0 = rnd.Next(6);
                    // The last cell row starts at y0 = 740 and strokes reach at most 20 rows down,
                    // so every pixel stays inside the 800-row image.
                    for (int k = b0; k < b0 + 6; k++) mono.SetBlack(x0 + (vertical ? a : k), y0 + (vertical ? k * 2 : a), true);
                }
        var raw = mono.Data.Select(v => (byte)~v).ToArray();   // DeviceGray: 1 = white
        var d = new PdfDictionary().Set("Type", "XObject").Set("Subtype", "Image").Set("Width", w).Set("Height", h)
            .Set("BitsPerComponent", 1).Set("ColorSpace", "DeviceGray").Set("Filter", "FlateDecode");
        // Width and height are passed along so Doc.Imagem can work out the drawn height.
        return new PdfImageRef(b.Add(new PdfStream(d, PdfFilters.Deflate(raw, CompressionLevel.Fastest))), w, h);
    }

    /// <summary>
    /// Resolves indirect references at both levels: the /XObject dictionary and the named entry.
    /// </summary>
    private static PdfStream Stream(PdfDocument doc, string nome) =>
        (PdfStream)doc.Resolve(((PdfDictionary)doc.Resolve(doc.Pages[0].Resources["XObject"]))[nome]);

    private static Bitmap Pixels(PdfDocument doc, PdfStream s)
    {
        // A decoding failure fails the test with the decoder's reason as the message.
        Assert.True(PdfImageDecoder.TryDecode(doc, s, out var img, out var motivo), motivo);
        // 1-bit images come back as Mono and are turned to grey, so callers get a Bitmap either
        // way.
        return img!.Image ?? ImageOps.BitonalToGray(img.Mono!);
    }

    [Fact]
    public void Comprimir_DocumentoMisto_FicaMenorEAbre()
    {
        var d = new Doc();
        // Quality 95 at 400 dpi leaves room for both resampling and requantising.
        var jpg = JpegEncoder.Encode(Foto(PixelFormat.Rgb24), 95);
        d.Imagem(d.B.AddJpegImage(jpg));
        // Two separate objects with identical bytes; the assertions below expect them merged into
        // one.
        d.Imagem(d.B.AddJpegImage(jpg));                                 // the same picture twice
        d.Imagem(d.B.AddImage(Foto(PixelFormat.Gray8), ImageEncoding.Flate));
        d.Imagem(Digitalizada(d.B));
        // Rgba32 is stored as JPEG plus a soft mask, which is why six images are counted from five
        // placements.
        d.Imagem(d.B.AddImage(Foto(PixelFormat.Rgba32), ImageEncoding.Jpeg, 95));
        var entrada = d.Salvar(Path.Combine(_dir, "misto.pdf"));
        var saida = Path.Combine(_dir, "misto-c.pdf");

        var r = Compressor.Comprimir(entrada, saida, new OpcoesCompressao());

        // Integer division: a 300000-byte input must end below 100000 bytes.
        Assert.True(r.TamanhoFinal < r.TamanhoOriginal / 3, $"{r.TamanhoFinal} de {r.TamanhoOriginal}");
        Assert.Equal(new FileInfo(saida).Length, r.TamanhoFinal);
        Assert.False(r.JaOtimizado);
        // Two photos, the grey one, the scan, the masked image and its mask; the twin photos end as one object.
        Assert.Equal((6, 6), (r.ImagensRecomprimidas, r.ImagensTotal));
        Assert.Contains(r.Avisos, a => a.Contains("unificado"));
        using var doc = PdfDocument.Open(saida);
        // Both names resolve to the same stream once the twins are unified.
        Assert.Equal(Stream(doc, "Im0"), Stream(doc, "Im1"));
        // Every placed image must still decode after recompression; Pixels asserts that.
        for (int i = 0; i < 5; i++) Pixels(doc, Stream(doc, "Im" + i));
        // Recomendada settles on 200 dpi or less: 600 pixels over 1.5 inches become at most 300.
        Assert.InRange(Stream(doc, "Im0").Dictionary.GetInt("Width")!.Value, 200, 300);
        // The scan, stored as 1-bit Flate, must come out CCITT-encoded.
        Assert.Equal("CCITTFaxDecode", Stream(doc, "Im3").Dictionary.GetName("Filter"));
        var mascara = (PdfStream)doc.Resolve(Stream(doc, "Im4").Dictionary["SMask"]);
        Assert.InRange(mascara.Dictionary.GetInt("Width")!.Value, 200, 300);
        // The mask decodes to one byte per pixel, so it stays a single grey channel.
        Assert.Equal(1, Pixels(doc, mascara).BytesPerPixelValue);
    }

    [Fact]
    public void Niveis_CadaNivelMaisForteEPassoForcadoNoLimite()
    {
        var d = new Doc();
        d.Imagem(d.B.AddJpegImage(JpegEncoder.Encode(Foto(PixelFormat.Rgb24), 95)));
        d.Imagem(d.B.AddImage(Foto(PixelFormat.Gray8), ImageEncoding.Flate));
        var entrada = d.Salvar(Path.Combine(_dir, "niveis.pdf"));
        var saida = Path.Combine(_dir, "niveis-c.pdf");
        // Each level is compared with the previous one, starting from the input size.
        long anterior = new FileInfo(entrada).Length;
        foreach (var nivel in new[] { NivelCompressao.Alta, NivelCompressao.Recomendada, NivelCompressao.Forte, NivelCompressao.Extrema })
        {
            // The same output path is overwritten on every pass.
            var r = Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = nivel });
            // The step used is the last one calibration tried.
            var passo = Compressor.Perfis[nivel].Passos[r.Tentativas - 1];
            Assert.Equal((passo.Dpi, passo.Qualidade, 2), (r.Dpi, r.Qualidade, r.ImagensRecomprimidas));
            // Levels are listed from weakest to strongest, so each output must be strictly smaller
            // than the one before.
            Assert.True(r.TamanhoFinal < anterior, $"{nivel}: {r.TamanhoFinal} >= {anterior}");
            anterior = r.TamanhoFinal;
        }
        // PassoForcado skips calibration: one attempt, with Forte's step 9 at 120 dpi and quality
        // 42.
        var f = Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = NivelCompressao.Forte, PassoForcado = 9 });
        Assert.Equal((120, 42, 1), (f.Dpi, f.Qualidade, f.Tentativas));
        using var doc = PdfDocument.Open(saida);
        Assert.Equal(180, Stream(doc, "Im0").Dictionary.GetInt("Width"));     // 400 dpi down to 120
    }

    [Fact]
    public void Cores_AutomaticoCoresCinzaEPretoEBranco()
    {
        var d = new Doc();
        d.Imagem(d.B.AddJpegImage(JpegEncoder.Encode(Foto(PixelFormat.Rgb24), 95)));
        d.Imagem(d.B.AddImage(Foto(PixelFormat.Rgb24, semCor: true), ImageEncoding.Flate));   // RGB with no colour
        var entrada = d.Salvar(Path.Combine(_dir, "cores.pdf"));
        var saida = Path.Combine(_dir, "cores-c.pdf");
        (string?, string?, long?, ResultadoCompressao) Com(ModoCor cor)
        {
            // Compresses with one colour mode and returns both images' colour spaces, the sum of
            // their BitsPerComponent (null if either lacks it) and the report.
            var r = Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Cor = cor });
            using var doc = PdfDocument.Open(saida);
            var (a, b) = (Stream(doc, "Im0").Dictionary, Stream(doc, "Im1").Dictionary);
            return (a.GetName("ColorSpace"), b.GetName("ColorSpace"), a.GetInt("BitsPerComponent") + b.GetInt("BitsPerComponent"), r);
        }
        var (a0, b0, _, auto) = Com(ModoCor.Automatico);
        // Automatic mode keeps the real colour photo in RGB and turns only the colourless RGB
        // image grey, reported through CinzaAutomatico rather than Cinza.
        Assert.Equal(("DeviceRGB", "DeviceGray", true, false), (a0, b0, auto.CinzaAutomatico, auto.Cinza));
        var (a1, b1, _, _) = Com(ModoCor.Cores);
        Assert.Equal(("DeviceRGB", "DeviceRGB"), (a1, b1));
        var (a2, b2, _, cinza) = Com(ModoCor.Cinza);
        Assert.Equal(("DeviceGray", "DeviceGray", true), (a2, b2, cinza.Cinza));
        var (_, _, bits, pb) = Com(ModoCor.PretoEBranco);
        // A sum of 2 means both images became 1 bit per component.
        Assert.Equal((2L, true, 2), (bits, pb.PretoEBranco, pb.ImagensRecomprimidas));
    }

    [Fact]
    public void SemPerdas_SoReempacotaEOsPixelsFicamIguais()
    {
        var d = new Doc();
        d.Imagem(d.B.AddJpegImage(JpegEncoder.Encode(Foto(PixelFormat.Rgb24), 90)));         // standard Huffman tables
        var cinza = Foto(PixelFormat.Gray8);
        var dic = new PdfDictionary().Set("Type", "XObject").Set("Subtype", "Image").Set("Width", 600).Set("Height", 450)
            .Set("BitsPerComponent", 8).Set("ColorSpace", "DeviceGray").Set("Filter", "FlateDecode");
        // Raw grey pixels in fastest Flate: a lossless level can only gain by re-deflating them.
        d.Imagem(new PdfImageRef(d.B.Add(new PdfStream(dic, PdfFilters.Deflate(cinza.Data, CompressionLevel.Fastest))), 600, 450));
        d.Imagem(d.B.AddBitonalImage(ImageOps.Binarize(cinza)));                              // CCITT: left alone
        var entrada = d.Salvar(Path.Combine(_dir, "sp.pdf"));
        var saida = Path.Combine(_dir, "sp-c.pdf");

        // Cor = Cinza is passed to show the lossless level ignores it: Cinza stays false and pixel
        // formats are unchanged.
        var r = Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = NivelCompressao.SemPerdas, Cor = ModoCor.Cinza });

        // Dpi 0 means no resampling; the CCITT image is neither recompressed nor counted as
        // lossless.
        Assert.Equal((2, 2, 0, false), (r.ImagensRecomprimidas, r.ImagensSemPerdas, r.Dpi, r.Cinza));
        Assert.True(r.TamanhoFinal < r.TamanhoOriginal);
        using var a = PdfDocument.Open(entrada);
        using var b = PdfDocument.Open(saida);
        for (int i = 0; i < 3; i++)
        {
            var (pa, pb) = (Pixels(a, Stream(a, "Im" + i)), Pixels(b, Stream(b, "Im" + i)));
            Assert.Equal((pa.Width, pa.Height, pa.Format), (pb.Width, pb.Height, pb.Format));
            // Byte-for-byte pixel equality across all three images, including the JPEG whose
            // Huffman coding was redone.
            Assert.Equal(pa.Data, pb.Data);
        }
        Assert.Equal("DCTDecode", Stream(b, "Im0").Dictionary.GetName("Filter"));
        Assert.True(Stream(b, "Im0").RawLength < Stream(a, "Im0").RawLength);
    }

    [Fact]
    public void Fontes_SubconjuntoGuardaOsGlifosDoTexto()
    {
        var d = new Doc();
        var (fonte, gids) = d.Texto("Compressão");
        var entrada = d.Salvar(Path.Combine(_dir, "fonte.pdf"));
        var saida = Path.Combine(_dir, "fonte-c.pdf");
        // 'Z' does not occur in the text, so its glyph is the one a subset must empty.
        int naoUsado = fonte.Glifo('Z');
        (PdfDictionary Cid, FonteTrueType Sub, byte[] Texto) Ler(string caminho)
        {
            // Follows /Font /F1 to its descendant CIDFont and on to the embedded FontFile2,
            // returning the CIDFont, the parsed font program and the bytes of the single Tj
            // string.
            using var doc = PdfDocument.Open(caminho);
            var f0 = (PdfDictionary)doc.Resolve(((PdfDictionary)doc.Resolve(doc.Pages[0].Resources["Font"]))["F1"]);
            var cid = (PdfDictionary)doc.Resolve(((PdfArray)doc.Resolve(f0["DescendantFonts"]))[0]);
            var ff = (PdfStream)doc.Resolve(((PdfDictionary)doc.Resolve(cid["FontDescriptor"]))["FontFile2"]);
            var tj = PdfContentParser.Parse(doc.Pages[0].GetContentBytes()).Single(o => o.Operator == "Tj");
            return (cid, FonteTrueType.Carregar(ff.GetDecodedData()), ((PdfString)tj.Operands[0]).Value);
        }

        // The lossless level keeps fonts whole.
        Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = NivelCompressao.SemPerdas });
        Assert.NotEqual(0, Ler(saida).Sub.DadosGlifoBrutos(naoUsado).Length);

        var r = Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = NivelCompressao.Alta });
        // Dropping the unused glyphs of a whole embedded font must cut the file to under a fifth.
        Assert.True(r.TamanhoFinal < r.TamanhoOriginal / 5, $"{r.TamanhoFinal} de {r.TamanhoOriginal}");
        var (cidFont, sub, texto) = Ler(saida);
        // Text bytes are unchanged, so the subset keeps the original glyph ids instead of
        // renumbering them.
        Assert.Equal(gids, texto);
        // Rebuilds glyph ids from the big-endian pairs: bytes 0x00 0x26 give 38; duplicates are
        // dropped and the list is sorted.
        var usados = Enumerable.Range(0, gids.Length / 2).Select(i => gids[2 * i] << 8 | gids[2 * i + 1]).Distinct().Order().ToList();
        Assert.All(usados, g => Assert.NotEqual(0, sub.DadosGlifoBrutos(g).Length));
        Assert.Equal(0, sub.DadosGlifoBrutos(naoUsado).Length);
        // /W keeps one width per used CID, each still the font's own.
        var w = ((PdfArray)cidFont["W"]).ToList();
        var larguras = new Dictionary<int, int>();
        // Reads /W only in its "first [w1 w2 ...]" form; the "first last w" form would fail the
        // casts.
        for (int i = 0; i < w.Count; i += 2)
        {
            var c0 = (int)((PdfInteger)w[i]).Value;
            var ws = (PdfArray)w[i + 1];
            // Example: [40 [612 556]] maps CID 40 to 612 and CID 41 to 556.
            for (int k = 0; k < ws.Count; k++) larguras[c0 + k] = (int)((PdfInteger)ws[k]).Value;
        }
        Assert.Equal(usados, larguras.Keys.Order().ToList());
        Assert.Equal(fonte.LargurasPdf(usados), usados.Select(g => larguras[g]).ToArray());
    }

    [Fact]
    public void Conteudo_ReFReSViraBSoQuandoORetanguloEstaSozinho()
    {
        // The first rectangle shares its filled path with m and l, so its re f re S must stay as
        // it is.
        var c = new StringBuilder("0 0 m 300 300 l 10 10 50 50 re f 10 10 50 50 re S\n");
        // 100 lone rectangles, each filled and then stroked with the same coordinates.
        for (int i = 0; i < 100; i++) c.Append($"{i} {2 * i} 40 9 re f {i} {2 * i} 40 9 re S\n");
        var b = new PdfBuilder();
        b.AddPage(612, 792, Encoding.ASCII.GetBytes(c.ToString()), new PdfDictionary());
        var entrada = Path.Combine(_dir, "re.pdf");
        b.Save(entrada);
        var saida = Path.Combine(_dir, "re-c.pdf");

        Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = NivelCompressao.SemPerdas });

        using var doc = PdfDocument.Open(saida);
        var ops = PdfContentParser.Parse(doc.Pages[0].GetContentBytes()).Select(o => o.Operator).ToList();
        Assert.Equal(["m", "l", "re", "f", "re", "S"], ops.Take(6));
        // Each lone pair becomes a single re followed by B, which fills and strokes at once.
        Assert.Equal(Enumerable.Repeat<string[]>(["re", "B"], 100).SelectMany(x => x), ops.Skip(6));
    }

    [Fact]
    public void SemGanho_DevolveOArquivoIgual()
    {
        var d = new Doc();
        // 300 pixels over 1.5 inches is already 200 dpi, and quality 60 with optimised Huffman
        // tables leaves nothing to gain.
        d.Imagem(d.B.AddJpegImage(JpegEncoder.Encode(Foto(PixelFormat.Rgb24, 300, 225), 60, optimizarHuffman: true)));   // 200 dpi
        var entrada = d.Salvar(Path.Combine(_dir, "pronto.pdf"));
        var saida = Path.Combine(_dir, "pronto-c.pdf");

        var r = Compressor.Comprimir(entrada, saida, new OpcoesCompressao { Nivel = NivelCompressao.Alta });

        Assert.Equal((true, 0), (r.JaOtimizado, r.ImagensRecomprimidas));
        // No gain means the input is copied unchanged, byte for byte.
        Assert.Equal(File.ReadAllBytes(entrada), File.ReadAllBytes(saida));
    }

    [Fact]
    public void SenhaErrada_PdfPasswordException()
    {
        // Made with qpdf: AES-256, user password "user".
        var aes = Path.Combine(AppContext.BaseDirectory, "Dados", "aes256.pdf");
        var saida = Path.Combine(_dir, "aes-c.pdf");
        Assert.Throws<PdfPasswordException>(() => Compressor.Comprimir(aes, saida, new OpcoesCompressao { Senha = "errada" }));
        // No password at all fails the same way as a wrong one.
        Assert.Throws<PdfPasswordException>(() => Compressor.Comprimir(aes, saida, new OpcoesCompressao()));
        // Neither failed call may leave an output file behind.
        Assert.False(File.Exists(saida));
        var r = Compressor.Comprimir(aes, saida, new OpcoesCompressao { Senha = "user" });
        Assert.Equal(5, r.Paginas);
        // Success still reports a warning that mentions the password.
        Assert.Contains(r.Avisos, a => a.Contains("senha"));
    }
}
