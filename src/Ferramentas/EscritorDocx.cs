/*
 * Collects sections and paragraphs as WordprocessingML elements in memory and writes them out as a
 * .docx zip package only when Salvar is called. NovaSecao opens a page layout, Paragrafo appends
 * formatted runs to the latest section, and ImagemAncorada registers an image whose id a later
 * Paragrafo call anchors on the page. Both lists, _secoes and _midias, only grow. Salvar turns
 * each section's settings into a section break, then writes the document, relationship,
 * content-type, style and core-property parts alongside the stored image bytes. Every measure
 * passed in is in points and is converted here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Talvibex.Core.Ferramentas;

/// <summary>
/// Writes a .docx (WordprocessingML) from sections and <see cref="ParagrafoDocx"/>. Measures come in
/// points; the package uses twips (1/20 pt), half points and EMU.
/// </summary>
public sealed class EscritorDocx
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace CT = "http://schemas.openxmlformats.org/package/2006/content-types";
    static readonly XNamespace CP = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    static readonly XNamespace DC = "http://purl.org/dc/elements/1.1/";
    static readonly XNamespace DCT = "http://purl.org/dc/terms/";
    static readonly XNamespace XSI = "http://www.w3.org/2001/XMLSchema-instance";
    /// <summary>
    /// Prefix shared by the officeDocument relationship types (officeDocument, styles, image); the
    /// core-properties type uses a package namespace instead.
    /// </summary>
    const string TipoRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

    /// <summary>Title written to the core properties (dc:title).</summary>
    public string? Titulo { get; set; }

    /// <summary>
    /// One page layout and its paragraphs. SectPr is null for the implicit section created when
    /// Paragrafo runs before any NovaSecao, and Salvar then writes no section break for it.
    /// </summary>
    sealed class Secao
    {
        public XElement? SectPr;
        public List<XElement> Paragrafos = new();
    }

    /// <summary>
    /// N is the 1-based registration order; it numbers the file name, the drawing id and the
    /// stacking height.
    /// </summary>
    sealed record Midia(int N, string Id, string Nome, byte[] Dados, double X, double Y, double Larg, double Alt, bool Atras);

    readonly List<Secao> _secoes = new();
    /// <summary>
    /// Keyed by relationship id, which is also the r:embed value in the drawing and the Id in
    /// document.xml.rels.
    /// </summary>
    readonly Dictionary<string, Midia> _midias = new();

    /// <summary>
    /// Points to twips, rounded to a whole number, e.g. 72 pt gives "1440"; the invariant culture
    /// keeps a period out of locales that use commas.
    /// </summary>
    static string Tw(double pt) => Math.Round(pt * 20).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Points to EMU at 12700 per point, so 72 pt (one inch) gives "914400".
    /// </summary>
    static string Emu(double pt) => Math.Round(pt * 12700).ToString(CultureInfo.InvariantCulture);
    static XAttribute Wa(string nome, object valor) => new(W + nome, valor);

    /// <summary>Starts a section (a new page) with the given size and margins, in points.</summary>
    public void NovaSecao(double largura, double altura, double mSup, double mInf, double mEsq, double mDir)
    {
        var pgSz = new XElement(W + "pgSz", Wa("w", Tw(largura)), Wa("h", Tw(altura)));
        // Width and height stay as given; the orient flag only marks the page as landscape when it
        // is wider than tall.
        if (largura > altura) pgSz.Add(Wa("orient", "landscape"));
        _secoes.Add(new Secao
        {
            SectPr = new XElement(W + "sectPr", pgSz,
                new XElement(W + "pgMar", Wa("top", Tw(mSup)), Wa("right", Tw(mDir)), Wa("bottom", Tw(mInf)),
                    Wa("left", Tw(mEsq)), Wa("header", "0"), Wa("footer", "0"), Wa("gutter", "0")))
        });
    }

    /// <summary>
    /// Adds a paragraph to the current section. <paramref name="imagemAncorada"/> is an id returned by
    /// <see cref="ImagemAncorada"/>; that image is anchored in this paragraph.
    /// </summary>
    public void Paragrafo(ParagrafoDocx p, string? imagemAncorada = null)
    {
        // A paragraph before any NovaSecao goes into a section without page settings.
        if (_secoes.Count == 0) _secoes.Add(new Secao());
        var pPr = new XElement(W + "pPr");
        if (p.QuebraPaginaAntes) pPr.Add(new XElement(W + "pageBreakBefore"));
        if (p.Quadro is { } q)
            // Frame placed on the page; the height is a minimum so a substituted font is not clipped.
            pPr.Add(new XElement(W + "framePr", Wa("w", Tw(q.Larg)), Wa("h", Tw(q.Alt)), Wa("hRule", "atLeast"),
                Wa("wrap", "none"), Wa("hAnchor", "page"), Wa("vAnchor", "page"), Wa("x", Tw(q.X)), Wa("y", Tw(q.Y))));
        // Every tab stop is left aligned, with its position converted to twips.
        if (p.Tabulacoes.Count > 0)
            pPr.Add(new XElement(W + "tabs", p.Tabulacoes.Select(t => new XElement(W + "tab", Wa("val", "left"), Wa("pos", Tw(t))))));
        var esp = new XElement(W + "spacing", Wa("before", Tw(p.EspacoAntes)), Wa("after", Tw(p.EspacoDepois)));
        // Without an exact line height the paragraph keeps the style default of single, automatic
        // spacing.
        if (p.EntrelinhaExata > 0) esp.Add(Wa("line", Tw(p.EntrelinhaExata)), Wa("lineRule", "exact"));
        pPr.Add(esp);
        if (p.RecuoEsquerdo != 0 || p.RecuoPrimeira != 0)
        {
            // The left indent is written even when only the first-line indent is set. For example,
            // RecuoPrimeira of -18 pt becomes hanging="360".
            var ind = new XElement(W + "ind", Wa("left", Tw(p.RecuoEsquerdo)));
            // A negative first-line indent is a hanging indent.
            if (p.RecuoPrimeira > 0) ind.Add(Wa("firstLine", Tw(p.RecuoPrimeira)));
            else if (p.RecuoPrimeira < 0) ind.Add(Wa("hanging", Tw(-p.RecuoPrimeira)));
            pPr.Add(ind);
        }
        pPr.Add(new XElement(W + "jc", Wa("val", p.Alinhamento switch
        {
            AlinhamentoDocx.Centro => "center",
            AlinhamentoDocx.Direita => "right",
            AlinhamentoDocx.Justificado => "both",
            _ => "left"
        })));
        var par = new XElement(W + "p", pPr);
        // The anchor run comes before the text runs. An id that ImagemAncorada never returned
        // makes the dictionary lookup throw KeyNotFoundException.
        if (imagemAncorada != null) par.Add(new XElement(W + "r", new XElement(W + "drawing", Ancora(_midias[imagemAncorada]))));
        foreach (var t in p.Trechos)
        {
            var f = TextoXml(t.Fonte);
            // The same font fills all four script slots, so Latin, East Asian and complex-script
            // text all render in it.
            var rPr = new XElement(W + "rPr", new XElement(W + "rFonts", Wa("ascii", f), Wa("hAnsi", f), Wa("eastAsia", f), Wa("cs", f)));
            if (t.Negrito) rPr.Add(new XElement(W + "b"), new XElement(W + "bCs"));
            if (t.Italico) rPr.Add(new XElement(W + "i"), new XElement(W + "iCs"));
            // Colour as six hex digits, e.g. R=255, G=128, B=0 gives "FF8000".
            rPr.Add(new XElement(W + "color", Wa("val", $"{t.Cor.R:X2}{t.Cor.G:X2}{t.Cor.B:X2}")));
            // Sizes are in half points, at least one.
            var meios = Math.Max(1, Math.Round(t.Tamanho * 2)).ToString(CultureInfo.InvariantCulture);
            rPr.Add(new XElement(W + "sz", Wa("val", meios)), new XElement(W + "szCs", Wa("val", meios)));
            if (t.Sublinhado) rPr.Add(new XElement(W + "u", Wa("val", "single")));
            var r = new XElement(W + "r", rPr);
            // The tab character goes in the same run, ahead of the text, so it takes the run's
            // formatting.
            if (t.Tab) r.Add(new XElement(W + "tab"));
            if (t.Texto.Length > 0)
                r.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), TextoXml(t.Texto)));
            par.Add(r);
        }
        // Paragraphs always join the most recent section, so the order of NovaSecao and Paragrafo
        // calls sets the page each paragraph lands on.
        _secoes[^1].Paragrafos.Add(par);
    }

    /// <summary>Drops what XML 1.0 cannot hold: control characters and lone surrogates.</summary>
    static string TextoXml(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A high surrogate followed by a low one is copied as a pair and the index skips past
            // the low half.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { sb.Append(c).Append(s[++i]); continue; }
            if (c is '\t' or '\n' or '\r' || (c >= 0x20 && !char.IsSurrogate(c) && c is not ('\uFFFE' or '\uFFFF'))) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps an image (bytes in the <paramref name="extensao"/> format) placed on the page in points
    /// from the top left corner; <paramref name="atras"/> puts it behind the text. Returns the
    /// relationship id to pass to <see cref="Paragrafo"/>.
    /// </summary>
    public string ImagemAncorada(byte[] dados, string extensao, double x, double y, double larg, double alt, bool atras = false)
    {
        // Ids come from the count of a dictionary that never shrinks, so each call gets a new one.
        // The "rIdImg" prefix keeps them apart from "rId1", which Salvar gives to the styles
        // relationship.
        int n = _midias.Count + 1;
        var id = "rIdImg" + n;
        // The extension is lowercased with any leading dot removed, so ".PNG" gives "image1.png".
        // This also lets Salvar declare one content type per distinct extension.
        _midias[id] = new Midia(n, id, $"image{n}.{extensao.TrimStart('.').ToLowerInvariant()}", dados, x, y, larg, alt, atras);
        return id;
    }

    /// <summary>
    /// Builds a floating wp:anchor that positions the picture by its top-left corner relative to
    /// the page, in EMU. The same width and height go into both extent and xfrm.
    /// </summary>
    static XElement Ancora(Midia m)
    {
        int n = m.N;
        // relativeHeight follows N, so an image registered later stacks above earlier ones.
        // simplePos="0" makes Word use the positionH and positionV offsets rather than the
        // simplePos point.
        return new XElement(WP + "anchor",
            new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
            new XAttribute("simplePos", 0), new XAttribute("relativeHeight", n), new XAttribute("behindDoc", m.Atras ? 1 : 0),
            new XAttribute("locked", 1), new XAttribute("layoutInCell", 1), new XAttribute("allowOverlap", 1),
            new XElement(WP + "simplePos", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(WP + "positionH", new XAttribute("relativeFrom", "page"), new XElement(WP + "posOffset", Emu(m.X))),
            new XElement(WP + "positionV", new XAttribute("relativeFrom", "page"), new XElement(WP + "posOffset", Emu(m.Y))),
            new XElement(WP + "extent", new XAttribute("cx", Emu(m.Larg)), new XAttribute("cy", Emu(m.Alt))),
            new XElement(WP + "effectExtent", new XAttribute("l", 0), new XAttribute("t", 0), new XAttribute("r", 0), new XAttribute("b", 0)),
            new XElement(WP + "wrapNone"),
            new XElement(WP + "docPr", new XAttribute("id", n), new XAttribute("name", "Imagem " + n)),
            new XElement(WP + "cNvGraphicFramePr", new XElement(A + "graphicFrameLocks", new XAttribute("noChangeAspect", 1))),
            new XElement(A + "graphic",
                new XElement(A + "graphicData", new XAttribute("uri", PIC.NamespaceName),
                    new XElement(PIC + "pic",
                        new XElement(PIC + "nvPicPr",
                            new XElement(PIC + "cNvPr", new XAttribute("id", 0), new XAttribute("name", m.Nome)),
                            new XElement(PIC + "cNvPicPr")),
                        new XElement(PIC + "blipFill",
                            new XElement(A + "blip", new XAttribute(R + "embed", m.Id)),
                            new XElement(A + "stretch", new XElement(A + "fillRect"))),
                        new XElement(PIC + "spPr",
                            new XElement(A + "xfrm",
                                new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                                new XElement(A + "ext", new XAttribute("cx", Emu(m.Larg)), new XAttribute("cy", Emu(m.Alt)))),
                            new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst")))))));
    }

    /// <summary>Writes the package: content types, relationships, document, styles, core properties and media.</summary>
    public void Salvar(string caminho)
    {
        var body = new XElement(W + "body");
        // A section break in WordprocessingML closes its section, so it goes at the end of that
        // section's content rather than at the start.
        for (int i = 0; i < _secoes.Count; i++)
        {
            var s = _secoes[i];
            bool ultima = i == _secoes.Count - 1;
            // Every section keeps one paragraph of its own. A framed paragraph cannot carry the
            // section break (nor be the last anchor), so a plain one closes the section.
            if (s.Paragrafos.Count == 0 || s.Paragrafos[^1].Element(W + "pPr")?.Element(W + "framePr") != null)
                s.Paragrafos.Add(new XElement(W + "p"));
            body.Add(s.Paragrafos);
            if (s.SectPr == null) continue;
            // The last section's settings must be the body's final child, not inside a paragraph.
            if (ultima) { body.Add(s.SectPr); continue; }
            var fim = s.Paragrafos[^1];
            var pPr = fim.Element(W + "pPr");
            // pPr has to be the paragraph's first child, hence AddFirst when the closing paragraph
            // has none.
            if (pPr == null) fim.AddFirst(pPr = new XElement(W + "pPr"));
            pPr.Add(s.SectPr);
        }
        // Reached only when no section exists, since each section gets at least one paragraph
        // above.
        if (!body.HasElements) body.Add(new XElement(W + "p"));

        var documento = new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "wp", WP), new XAttribute(XNamespace.Xmlns + "a", A),
            new XAttribute(XNamespace.Xmlns + "pic", PIC), body);

        // Default run is Calibri at 22 half points (11 pt). Default paragraph has no space after
        // and line="240" with lineRule="auto", which is single spacing.
        var estilos = new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "docDefaults",
                new XElement(W + "rPrDefault", new XElement(W + "rPr",
                    new XElement(W + "rFonts", Wa("ascii", "Calibri"), Wa("hAnsi", "Calibri"), Wa("eastAsia", "Calibri"), Wa("cs", "Calibri")),
                    new XElement(W + "sz", Wa("val", "22")), new XElement(W + "szCs", Wa("val", "22")))),
                new XElement(W + "pPrDefault", new XElement(W + "pPr",
                    new XElement(W + "spacing", Wa("after", "0"), Wa("line", "240"), Wa("lineRule", "auto"))))),
            new XElement(W + "style", Wa("type", "paragraph"), Wa("default", "1"), Wa("styleId", "Normal"),
                new XElement(W + "name", Wa("val", "Normal")), new XElement(W + "qFormat")));

        var core = new XElement(CP + "coreProperties",
            new XAttribute(XNamespace.Xmlns + "cp", CP), new XAttribute(XNamespace.Xmlns + "dc", DC),
            new XAttribute(XNamespace.Xmlns + "dcterms", DCT), new XAttribute(XNamespace.Xmlns + "xsi", XSI));
        if (!string.IsNullOrEmpty(Titulo)) core.Add(new XElement(DC + "title", TextoXml(Titulo)));
        // Created and modified share the same UTC timestamp, taken at save time.
        var agora = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        core.Add(new XElement(DCT + "created", new XAttribute(XSI + "type", "dcterms:W3CDTF"), agora),
            new XElement(DCT + "modified", new XAttribute(XSI + "type", "dcterms:W3CDTF"), agora));

        const string Ml = "application/vnd.openxmlformats-officedocument.wordprocessingml.";
        var tipos = new XElement(CT + "Types",
            new XElement(CT + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(CT + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            _midias.Values.Select(m => Path.GetExtension(m.Nome)[1..]).Distinct().Select(e =>
                new XElement(CT + "Default", new XAttribute("Extension", e), new XAttribute("ContentType", e switch
                {
                    "jpg" or "jpeg" => "image/jpeg",
                    "tif" or "tiff" => "image/tiff",
                    _ => "image/" + e
                }))),
            new XElement(CT + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", Ml + "document.main+xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/word/styles.xml"), new XAttribute("ContentType", Ml + "styles+xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/docProps/core.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.core-properties+xml")));

        static XElement Rel(string id, string tipo, string alvo) =>
            new(PR + "Relationship", new XAttribute("Id", id), new XAttribute("Type", tipo), new XAttribute("Target", alvo));
        var relsRaiz = new XElement(PR + "Relationships",
            Rel("rId1", TipoRel + "officeDocument", "word/document.xml"),
            Rel("rId2", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "docProps/core.xml"));
        // Targets resolve relative to word/, so "media/image1.png" points to the word/media entry
        // written below.
        var relsDoc = new XElement(PR + "Relationships", Rel("rId1", TipoRel + "styles", "styles.xml"),
            _midias.Values.Select(m => Rel(m.Id, TipoRel + "image", "media/" + m.Nome)));

        // File.Create replaces any existing file at the path.
        using var fs = File.Create(caminho);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        // Each entry stream is disposed when the local function returns, because a zip in Create
        // mode allows only one open entry at a time.
        void Xml(string nome, XElement raiz)
        {
            using var s = zip.CreateEntry(nome, CompressionLevel.Optimal).Open();
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), raiz).Save(s, SaveOptions.DisableFormatting);
        }
        Xml("[Content_Types].xml", tipos);
        Xml("_rels/.rels", relsRaiz);
        Xml("word/document.xml", documento);
        Xml("word/_rels/document.xml.rels", relsDoc);
        Xml("word/styles.xml", estilos);
        Xml("docProps/core.xml", core);
        // Images are already compressed (JPEG, PNG), so they are stored as they are.
        foreach (var m in _midias.Values)
        {
            using var s = zip.CreateEntry("word/media/" + m.Nome, CompressionLevel.NoCompression).Open();
            s.Write(m.Dados);
        }
    }
}
