/*
 * Builds .docx, .odt and .txt inputs in a temporary folder, writing the zip-based formats part by
 * part from XML strings. It converts them, plus a bundled Word 97 .doc, with
 * WordParaPdf.Converter. It then reopens each PDF with DocumentoRender to check text, fonts,
 * positions and pixel colours. Paginas rebuilds each page's lines from PDFium's characters, and
 * Primeiro finds the first drawn character of a word for font and position checks. The remaining
 * tests call WordParaPdf.Ler or CatalogoFontes directly for format detection, font substitution,
 * synthetic styles and per-character fallback.
 */
using System.IO.Compression;
using System.Text;
using Talvibex.Core.Documentos;
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Fontes;
using Talvibex.Core.Imaging;
using Talvibex.Core.Render;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Word to PDF (job 10) for .docx, .odt, .doc and .txt, and the font catalogue it rests on.</summary>
public sealed class WordParaPdfTests : IDisposable
{
    /// <summary>
    /// Namespace declarations spliced into the root element of every WordprocessingML part, so the
    /// w: and r: prefixes resolve. Imagem's r:embed depends on them too.
    /// </summary>
    private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
    private readonly string _dir = Directory.CreateTempSubdirectory("wordpdf").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Caminho(string nome) => Path.Combine(_dir, nome);

    /// <summary>
    /// Builds one run with optional Arial-style font, bold and italic. The text is inserted raw, so
    /// it must already be XML-safe. xml:space="preserve" keeps edge spaces such as those in "Arial
    /// " and " Calibri ".
    /// </summary>
    private static string R(string t, string? fonte = null, bool b = false, bool i = false) =>
        $"<w:r><w:rPr>{(fonte != null ? $"<w:rFonts w:ascii=\"{fonte}\" w:hAnsi=\"{fonte}\"/>" : "")}{(b ? "<w:b/>" : "")}{(i ? "<w:i/>" : "")}</w:rPr><w:t xml:space=\"preserve\">{t}</w:t></w:r>";

    /// <summary>
    /// Always writes a pPr element, empty when no paragraph properties are given.
    /// </summary>
    private static string P(string corpo, string ppr = "") => $"<w:p><w:pPr>{ppr}</w:pPr>{corpo}</w:p>";

    /// <summary>
    /// Points at numId 1, which the numbering part written by Docx defines with levels 0 and 1.
    /// </summary>
    private static string Item(string t, int nivel) => P(R(t), $"<w:numPr><w:ilvl w:val=\"{nivel}\"/><w:numId w:val=\"1\"/></w:numPr>");

    private static void Zip(string caminho, params (string Nome, string Xml)[] partes)
    {
        using var z = ZipFile.Open(caminho, ZipArchiveMode.Create);
        // Each part is written as UTF-8 bytes, with no byte-order mark.
        foreach (var (nome, xml) in partes)
            using (var s = z.CreateEntry(nome).Open()) s.Write(Encoding.UTF8.GetBytes(xml));
    }

    /// <summary>
    /// Minimal .docx: body, a header with a PAGE field, a two-level numbering (1. / a)), Calibri 11
    /// by default, and word/media/i.png (relationship rI) when an image is given.
    /// </summary>
    private static void Docx(string caminho, string corpo, byte[]? png = null)
    {
        // The relationships always list rI → media/i.png, even when no image is given. The header
        // is linked through rH in sectPr. The page is A4 (11906 x 16838 twips) with 1440-twip
        // margins, i.e. 72 pt.
        Zip(caminho,
            ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
            ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
            ("word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rH\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/header\" Target=\"header1.xml\"/><Relationship Id=\"rN\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/numbering\" Target=\"numbering.xml\"/><Relationship Id=\"rS\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/><Relationship Id=\"rI\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/i.png\"/></Relationships>"),
            ("word/styles.xml", $"<w:styles {W}><w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Calibri\" w:hAnsi=\"Calibri\"/><w:sz w:val=\"22\"/></w:rPr></w:rPrDefault></w:docDefaults></w:styles>"),
            ("word/numbering.xml", $"<w:numbering {W}><w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:start w:val=\"1\"/><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.\"/><w:pPr><w:ind w:left=\"720\" w:hanging=\"360\"/></w:pPr></w:lvl><w:lvl w:ilvl=\"1\"><w:start w:val=\"1\"/><w:numFmt w:val=\"lowerLetter\"/><w:lvlText w:val=\"%2)\"/><w:pPr><w:ind w:left=\"1440\" w:hanging=\"360\"/></w:pPr></w:lvl></w:abstractNum><w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num></w:numbering>"),
            ("word/header1.xml", $"<w:hdr {W}><w:p>{R("Página ")}<w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText> PAGE </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"separate\"/></w:r><w:r><w:t>9</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r></w:p></w:hdr>"),
            ("word/document.xml", $"<w:document {W}><w:body>{corpo}<w:sectPr><w:headerReference w:type=\"default\" r:id=\"rH\"/><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\" w:header=\"720\" w:footer=\"720\"/></w:sectPr></w:body></w:document>"));
        // Without a picture the package is complete; otherwise it is reopened in Update mode to
        // add the image part.
        if (png == null) return;
        using var z = ZipFile.Open(caminho, ZipArchiveMode.Update);
        using var s = z.CreateEntry("word/media/i.png").Open();
        s.Write(png);
    }

    /// <summary>Inline picture rI of the given size in EMU.</summary>
    private static string Imagem(long cx, long cy) =>
        $"<w:r><w:drawing><wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"1\" name=\"i\"/>" +
        "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
        "<pic:blipFill><a:blip r:embed=\"rI\"/></pic:blipFill><pic:spPr/></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>";

    /// <summary>
    /// Writes a minimal ODT with an Arial bold span style (T1) and a numbered list style (L1) with
    /// "." suffix. Two tests use it: one converts it, and one feeds it under a .docx name.
    /// </summary>
    private static void Odt(string caminho) => Zip(caminho,
        ("mimetype", "application/vnd.oasis.opendocument.text"),
        ("content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\" office:version=\"1.3\">" +
            "<office:automatic-styles><style:style style:name=\"T1\" style:family=\"text\"><style:text-properties style:font-name=\"Arial\" fo:font-weight=\"bold\"/></style:style>" +
            "<text:list-style style:name=\"L1\"><text:list-level-style-number text:level=\"1\" style:num-format=\"1\" style:num-suffix=\".\"/></text:list-style></office:automatic-styles>" +
            "<office:body><office:text><text:p>Texto ODT <text:span text:style-name=\"T1\">forte</text:span>.</text:p>" +
            "<text:list text:style-name=\"L1\"><text:list-item><text:p>Alfa</text:p></text:list-item><text:list-item><text:p>Beta</text:p></text:list-item></text:list>" +
            "</office:text></office:body></office:document-content>"));

    /// <summary>
    /// Text of each page as PDFium reads it, rebuilt line by line (by baseline, then x) from the
    /// drawn characters, PDFium's inferred breaks read as spaces and its code 2 for a hyphen
    /// that ends a line as '-'; lines joined by '\n'.
    /// </summary>
    private static List<string> Paginas(string pdf, out List<List<CaracterePdf>> chars)
    {
        using var d = DocumentoRender.Abrir(pdf);
        // The raw characters go out through chars so tests can look up fonts and positions
        // afterwards.
        chars = [.. Enumerable.Range(0, d.Paginas).Select(p => d.ExtrairTexto(p, out _, out _))];
        // Characters are grouped by rounded baseline, highest Y first because PDF Y grows upward,
        // then sorted by X. Runs of spaces collapse to one, and each line is trimmed.
        return [.. chars.Select(cs => string.Join('\n', cs.GroupBy(c => Math.Round(c.OrigemY)).OrderByDescending(g => g.Key)
            .Select(g => System.Text.RegularExpressions.Regex.Replace(string.Concat(g.OrderBy(c => c.OrigemX)
                .Select(c => c.Gerado ? " " : c.Codigo == 2 ? "-" : char.ConvertFromUtf32(c.Codigo))), " +", " ").Trim())))];
    }

    private static CaracterePdf Primeiro(List<CaracterePdf> cs, string texto)
    {
        // Inferred spaces are dropped first, so each index in s is also an index in cs.
        cs = [.. cs.Where(c => !c.Gerado)];
        string s = string.Concat(cs.Select(c => (char)c.Codigo));
        int i = s.IndexOf(texto, StringComparison.Ordinal);
        // On failure the message includes the whole page text, to show what was drawn instead.
        Assert.True(i >= 0, $"'{texto}' não está na página: {s}");
        return cs[i];
    }

    [Fact]
    public void Docx_ConverteComFontesCompativeisCabecalhoTabulacaoEQuebra()
    {
        string entrada = Caminho("a.docx"), saida = Caminho("a.pdf");
        // A 4x2 orange picture (a sample of 128 once broke the PDF image writer), 1 x 0.5 inch.
        var bmp = new Bitmap(4, 2, PixelFormat.Rgb24);
        // Each pixel is three bytes set to (200, 128, 0).
        for (int i = 0; i < bmp.Data.Length; i += 3) (bmp.Data[i], bmp.Data[i + 1], bmp.Data[i + 2]) = ((byte)200, (byte)128, (byte)0);
        // The body holds a 1 x 0.5 inch picture, mixed Arial and Calibri runs, and a family no
        // font matches. It also has a left tab at 4320 twips (216 pt) and a page break before
        // "Fim".
        Docx(entrada,
            P(Imagem(914400, 457200)) +
            P(R("Arial ", "Arial") + R("forte", "Arial", b: true) + R(" Calibri ") + R("inclinado", i: true)) +
            P(R("Zorblax", "Zorblax Sans")) +
            P(R("Nome") + "<w:r><w:tab/></w:r>" + R("Valor"), "<w:tabs><w:tab w:val=\"left\" w:pos=\"4320\"/></w:tabs>") +
            P("<w:r><w:br w:type=\"page\"/></w:r>" + R("Fim")),
            PngEncoder.Encode(bmp, CompressionLevel.Fastest, 0));

        var r = WordParaPdf.Converter(entrada, saida);

        Assert.Equal(2, r.Paginas);
        var texto = Paginas(saida, out var chars);
        // The header's PAGE field shows 1 and 2 on the two pages, not its cached 9.
        Assert.Equal(["Página 1\nArial forte Calibri inclinado\nZorblax\nNome Valor", "Página 2\nFim"], texto);
        var forte = Primeiro(chars[0], "forte");
        // Arial bold maps to the bold face of Liberation Sans, not to a synthetic bold.
        Assert.Equal(("Liberation Sans", true), (forte.Fonte, forte.Negrito));
        var inclinado = Primeiro(chars[0], "inclinado");
        // Unstyled runs take the Calibri default from styles.xml, drawn with Carlito's italic
        // face.
        Assert.Equal(("Carlito", true), (inclinado.Fonte, inclinado.Italico));
        // Left margin 72 pt plus the 3-inch tab stop.
        Assert.Equal(72 + 216, Primeiro(chars[0], "Valor").OrigemX, 0.5);
        // Only the family with no compatible substitute is reported.
        string aviso = Assert.Single(r.Avisos);
        Assert.Contains("Zorblax Sans", aviso);
        Assert.DoesNotContain("Arial", aviso);
        // The picture fills 72..144 x 72..108 pt: its centre, rendered at 72 dpi, is orange.
        using var doc = DocumentoRender.Abrir(saida);
        // At 72 dpi one pixel is one point. The picture's centre (108, 90) is at byte 90 × Stride
        // + 108 × 3 in this three-bytes-per-pixel render.
        var pag = doc.Renderizar(0, 72);
        int o = (90 * pag.Stride) + (108 * 3);
        Assert.Equal((200, 128, 0), (pag.Data[o], pag.Data[o + 1], pag.Data[o + 2]));
    }

    [Fact]
    public void Odt_ConverteTextoNegritoELista()
    {
        string entrada = Caminho("b.odt"), saida = Caminho("b.pdf");
        Odt(entrada);

        var r = WordParaPdf.Converter(entrada, saida);

        Assert.Equal(1, r.Paginas);
        var texto = Paginas(saida, out var chars);
        // Labels come from list style L1: the number plus its "." suffix.
        Assert.Equal("Texto ODT forte.\n1. Alfa\n2. Beta", texto[0]);
        var forte = Primeiro(chars[0], "forte");
        // The span's Arial bold style gives the same Liberation Sans bold face as in the .docx
        // case.
        Assert.Equal(("Liberation Sans", true), (forte.Fonte, forte.Negrito));
    }

    [Fact]
    public void Doc_ConverteBinarioDoWord97()
    {
        // Dados/word97.doc was saved by LibreOffice as Word 97: Arial bold, Calibri italic, a numbered
        // list, a 2x2 table, a PAGE field in the header and a page break.
        string saida = Caminho("c.pdf");

        var r = WordParaPdf.Converter(Path.Combine(AppContext.BaseDirectory, "Dados", "word97.doc"), saida);

        Assert.Equal(2, r.Paginas);
        // No warnings means every family in the file had a face or compatible substitute.
        Assert.Empty(r.Avisos);
        var texto = Paginas(saida, out var chars);
        // Each table row reads as one line, cells joined by a space.
        Assert.Equal(["Página 1\nDocumento binário: negrito e itálico\n1. Item um\n2. Item dois\nA1 B1\nA2 B2", "Página 2\nFim."], texto);
        Assert.True(Primeiro(chars[0], "negrito").Negrito);
        Assert.Equal("Carlito", Primeiro(chars[0], "itálico").Fonte);
    }

    [Fact]
    public void Txt_Latin1ComAcentosEArquivoVazio()
    {
        string latin1 = Caminho("d.txt"), vazio = Caminho("vazio.txt");
        // Latin-1 bytes with a CRLF line ending.
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("Ação, coração e pão.\r\nSão João"));
        File.WriteAllBytes(vazio, []);

        Assert.Equal(1, WordParaPdf.Converter(latin1, Caminho("d.pdf")).Paginas);
        // The accents survive, and CRLF gives a single line break.
        Assert.Equal("Ação, coração e pão.\nSão João", Paginas(Caminho("d.pdf"), out var chars)[0]);
        // Plain text is set in Liberation Mono.
        Assert.Equal("Liberation Mono", chars[0][0].Fonte);

        // An empty file still yields one page.
        Assert.Equal(1, WordParaPdf.Converter(vazio, Caminho("vazio.pdf")).Paginas);
        Assert.Equal(1, Paginas(Caminho("vazio.pdf"), out _).Count);
    }

    [Fact]
    public void Ler_ReconheceOFormatoPeloConteudoAntesDaExtensao()
    {
        // Joins the runs of the first section only.
        static string Texto(DocumentoFluxo d) =>
            string.Concat(d.Secoes[0].Blocos.OfType<Paragrafo>().SelectMany(p => p.Itens).OfType<Trecho>().Select(t => t.Texto));

        // Each file's extension names a different format from its content.
        string docxComoTxt = Caminho("docx.txt"), odtComoDocx = Caminho("odt.docx"), txtComoDoc = Caminho("txt.doc");
        Docx(docxComoTxt, P(R("conteúdo docx")));
        Odt(odtComoDocx);
        File.WriteAllText(txtComoDoc, "texto simples");

        Assert.Equal("conteúdo docx", Texto(WordParaPdf.Ler(docxComoTxt).doc));
        Assert.StartsWith("Texto ODT forte.", Texto(WordParaPdf.Ler(odtComoDocx).doc));
        Assert.Equal("texto simples", Texto(WordParaPdf.Ler(txtComoDoc).doc));
    }

    [Fact]
    public void Converter_DocxCorrompidoDaOErroDoLeitor()
    {
        string entrada = Caminho("ruim.docx");
        // The bytes start with a zip local header signature and then junk, so only the archive
        // read fails.
        File.WriteAllBytes(entrada, [.. "PK\u0003\u0004lixo que não é zip"u8]);

        // The DOCX reader's InvalidDataException passes through unchanged.
        var ex = Assert.Throws<InvalidDataException>(() => WordParaPdf.Converter(entrada, Caminho("ruim.pdf")));
        Assert.Contains("DOCX corrompido", ex.Message);
        // A failed read leaves no output file.
        Assert.False(File.Exists(Caminho("ruim.pdf")));
    }

    [Fact]
    public void Resolver_SubstituiFamiliasDeMetricaCompativelEReusaAFace()
    {
        var cat = CatalogoFontes.Padrao;

        // Resolver takes a family name and the wanted bold and italic flags.
        var arial = cat.Resolver("Arial", true, false);
        Assert.True(arial.Substituida);
        Assert.False(arial.NegritoSintetico);
        Assert.Equal(("Liberation Sans", true, false), (arial.Fonte.Familia, arial.Fonte.Negrito, arial.Fonte.Italico));
        Assert.Equal("LiberationSans-Bold", arial.Fonte.NomePostScript);
        // Arial's line metrics, which the layout relies on for Word-like line heights.
        Assert.Equal((2048, 1854, 434), (arial.Fonte.UnidadesPorEm, arial.Fonte.WinAscent, arial.Fonte.WinDescent));

        // Lookup ignores case. Asking for the substitute by its own name is not a substitution and
        // returns the same face instance.
        var liberation = cat.Resolver("liberation sans", true, false);
        Assert.False(liberation.Substituida);
        Assert.Same(arial.Fonte, liberation.Fonte);

        Assert.Equal("Liberation Serif", cat.Resolver("Times New Roman", false, false).Fonte.Familia);
        Assert.True(cat.Resolver("Courier New", false, false).Fonte.Monoespacada);
        var calibri = cat.Resolver("Calibri", false, true);
        // Calibri italic resolves to Carlito's italic face, so no synthetic slant is applied.
        Assert.Equal(("Carlito", true, false), (calibri.Fonte.Familia, calibri.Fonte.Italico, calibri.ItalicoSintetico));
        Assert.Equal("Caladea", cat.Resolver("Cambria", false, false).Fonte.Familia);

        // An unknown family is still resolved and marked as substituted, with the requested name
        // kept in FamiliaPedida.
        var ausente = cat.Resolver("Zorblax Sans", false, false);
        Assert.True(ausente.Substituida);
        Assert.Equal("Zorblax Sans", ausente.FamiliaPedida);
    }

    [Fact]
    public void Resolver_EstiloAusenteFicaSinteticoECaractereAusenteVaiParaOutraFonte()
    {
        string pasta = Path.Combine(_dir, "fontes");
        Directory.CreateDirectory(pasta);
        var mono = CatalogoFontes.Padrao.Resolver("Liberation Mono", false, false).Fonte;
        File.Copy(mono.Caminho, Path.Combine(pasta, "mono.ttf"));
        // A catalogue built from a folder holding only a copy of the regular Liberation Mono face.
        var soRegular = new CatalogoFontes([pasta]);

        // The family exists in this catalogue, so it is not a substitution; bold and italic are
        // both synthesised from the regular face.
        var r = soRegular.Resolver("Liberation Mono", true, true);
        Assert.False(r.Substituida);
        Assert.True(r.NegritoSintetico && r.ItalicoSintetico);

        // U+2605 (black star) is not in Liberation Mono; DejaVu Sans has it.
        Assert.Null(soRegular.FonteParaCaractere(0x2605, false));
        var estrela = CatalogoFontes.Padrao.FonteParaCaractere(0x2605, true);
        Assert.NotNull(estrela);
        Assert.True(estrela.TemGlifo(0x2605) && estrela.Negrito);

        // A folder that does not exist gives an empty catalogue, where Resolver throws
        // InvalidOperationException.
        var vazio = new CatalogoFontes([Path.Combine(_dir, "nada")]);
        Assert.Throws<InvalidOperationException>(() => vazio.Resolver("Arial", false, false));
    }

    [Fact]
    public void Layout_QuebraLinhasEntrePalavrasNoHifenEDentroDePalavraLonga()
    {
        // Courier New 10.5 pt (Liberation Mono, 0.6 em) in 481.9 pt of text width: 76 characters a line.
        string entrada = Caminho("linhas.txt"), saida = Caminho("linhas.pdf");
        File.WriteAllText(entrada,
            string.Join(' ', Enumerable.Repeat("palavra", 20)) + "\n" +
            new string('a', 68) + " bem-estar\n" +
            new string('x', 100));

        WordParaPdf.Converter(entrada, saida);

        // Nine words take 9 × 7 + 8 = 71 characters; a tenth would make 79, over 76. So 20 words
        // split 9, 9, 2.
        string palavras(int n) => string.Join(' ', Enumerable.Repeat("palavra", n));
        // With "bem-estar", 68 + 1 + 9 = 78 is too long, but breaking after the hyphen gives 73. A
        // 100-character word with no break point is cut at 76, leaving 24.
        Assert.Equal([palavras(9), palavras(9), palavras(2), new string('a', 68) + " bem-", "estar", new string('x', 76), new string('x', 24)],
            Paginas(saida, out _)[0].Split('\n'));
    }

    [Fact]
    public void Layout_NumeraListaEmNiveisEPosicionaCelulaMesclada()
    {
        string entrada = Caminho("tabela.docx"), saida = Caminho("tabela.pdf");
        // Builds one cell of the given width in twips, holding a single paragraph.
        string Celula(string t, int larg, string extra = "") => $"<w:tc><w:tcPr><w:tcW w:w=\"{larg}\" w:type=\"dxa\"/>{extra}</w:tcPr>{P(R(t))}</w:tc>";
        // Items at levels 0 and 1 come first, "três" returning to level 0. Then a table on a 3 x
        // 2000-twip grid follows, whose first cell spans two columns.
        Docx(entrada,
            Item("um", 0) + Item("dois", 0) + Item("sub a", 1) + Item("sub b", 1) + Item("três", 0) +
            "<w:tbl><w:tblPr><w:tblW w:w=\"6000\" w:type=\"dxa\"/></w:tblPr><w:tblGrid><w:gridCol w:w=\"2000\"/><w:gridCol w:w=\"2000\"/><w:gridCol w:w=\"2000\"/></w:tblGrid>" +
            "<w:tr>" + Celula("Mesclada", 4000, "<w:gridSpan w:val=\"2\"/>") + Celula("C1", 2000) + "</w:tr>" +
            "<w:tr>" + Celula("A2", 2000) + Celula("B2", 2000) + Celula("C2", 2000) + "</w:tr></w:tbl>" + P(""));

        WordParaPdf.Converter(entrada, saida);

        // Level 1 counts a) and b) under "dois", and "três" continues level 0 at 3.
        Assert.Equal("Página 1\n1. um\n2. dois\na) sub a\nb) sub b\n3. três\nMesclada C1\nA2 B2 C2", Paginas(saida, out var chars)[0]);
        var cs = chars[0];
        // The merged cell spans the first two grid columns, so C1 sits over C2 and B2 starts
        // 100 pt (2000 twips) right of A2.
        Assert.Equal(Primeiro(cs, "A2").OrigemX, Primeiro(cs, "Mesclada").OrigemX, 0.5);
        Assert.Equal(Primeiro(cs, "C2").OrigemX, Primeiro(cs, "C1").OrigemX, 0.5);
        // 2000 twips / 20 = 100 pt, one grid column.
        Assert.Equal(Primeiro(cs, "A2").OrigemX + 100, Primeiro(cs, "B2").OrigemX, 0.5);
    }
}
