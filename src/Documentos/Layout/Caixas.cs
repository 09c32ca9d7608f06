/*
 * Turns styled text into runs tied to one font each, and later embeds the fonts those runs used as
 * PDF objects. FontesDocumento.Estilo resolves a list of family names to a cached EstiloFonte.
 * Segmentar walks text in that style, splits it into Segmento runs per FaceUsada, measures their
 * widths, and records in each FaceUsada the glyphs, text and code points it needed. Incorporar
 * reads that accumulated state to write font programs, descriptors, widths and ToUnicode maps, so
 * it must run after all text has been segmented. PaginaLayout holds one page's placed boxes.
 */
using System.Globalization;
using System.Text;
using Talvibex.Core.Fontes;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Documentos.Layout;

/// <summary>
/// Usage record for one font, shared by every run in that font. Its collections only grow, and
/// Incorporar reads them to build the subset, the widths and the ToUnicode map.
/// </summary>
internal sealed class FaceUsada
{
    public required FonteTrueType Fonte { get; init; }
    public required string Recurso { get; init; }
    /// <summary>
    /// Starts with glyph 0, so the fallback glyph is always in the embedded subset and in the width
    /// array.
    /// </summary>
    public readonly SortedSet<int> Glifos = [0];
    public readonly Dictionary<int, string> Texto = [];
    public readonly Dictionary<int, int> CodepointGlifo = [];
    /// <summary>
    /// Converts font units to points. With size 12 and 2048 units per em, a 1024-unit advance gives
    /// 1024 × 12 / 2048 = 6.
    /// </summary>
    public double Escala(double tamanho) => tamanho / Fonte.UnidadesPorEm;
}

internal sealed class EstiloFonte
{
    public required FonteResolvida Resolvida { get; init; }
    public FonteTrueType Face => Resolvida.Fonte;
    public bool NegritoSint => Resolvida.NegritoSintetico;
    public bool ItalicoSint => Resolvida.ItalicoSintetico;
}

internal readonly record struct Segmento(FaceUsada Face, string Texto, int[] Glifos, double Largura);

internal sealed class FontesDocumento(CatalogoFontes catalogo, List<string> avisos)
{
    private readonly Dictionary<string, EstiloFonte> _estilos = [];
    public EstiloFonte Estilo(string familia, bool negrito, bool italico)
    {
        if (string.IsNullOrWhiteSpace(familia)) familia = "Calibri";
        // The key combines the raw family string with both flags. Each distinct request is
        // resolved once, and the same EstiloFonte object is returned afterwards.
        string chave = familia + "|" + negrito + "|" + italico;
        if (_estilos.TryGetValue(chave, out EstiloFonte? ja)) return ja;
        // The family may be a list separated by ';' or ','. Empty entries are dropped and each
        // name is trimmed; quotes are removed per candidate.
        string[] candidatos = familia.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        FonteResolvida? melhor = null;
        foreach (string cand in candidatos)
        {
            FonteResolvida r = catalogo.Resolver(cand.Trim('\'', '"'), negrito, italico);
            // The first result is kept as a fallback, but the loop stops at the first candidate
            // that the catalogue resolved without substitution.
            melhor ??= r;
            if (!r.Substituida) { melhor = r; break; }
        }
        // Reached only when the family string held no candidates, e.g. ";,".
        melhor ??= catalogo.Resolver("Calibri", negrito, italico);
        string pedido = candidatos.Length > 0 ? candidatos[0].Trim('\'', '"') : familia;
        // Only the first requested name is reported as substituted, and only when it is neither a
        // symbol font nor in the list below.
        if (melhor.Substituida && !Leitores.LeitoresComum.FonteSimbolo(pedido) && !MetricaCompativel(pedido))
            _substituidas.Add(pedido);
        return _estilos[chave] = new EstiloFonte { Resolvida = melhor };
    }
    private static bool MetricaCompativel(string f) => f.Trim().ToLowerInvariant() switch
    {
        "calibri" or "cambria" or "courier" or "calibri light" or "arial" or "times" or "helvetica" or "times new roman"
            or "liberation sans" or "liberation mono" or "courier new" or "liberation serif" => true,
        _ => false,
    };
    public IReadOnlyCollection<FaceUsada> Faces => _faces.Values;
    public IReadOnlyCollection<string> Substituidas => _substituidas;
    public FaceUsada Usar(FonteTrueType f)
    {
        if (!_faces.TryGetValue(f, out FaceUsada? u))
        {
            // Resource names follow first-use order: F1, F2 and so on. The dictionary compares
            // fonts by reference, so two distinct font objects get separate entries even if they
            // look alike.
            u = new FaceUsada { Fonte = f, Recurso = "F" + (_faces.Count + 1) };
            _faces[f] = u;
        }
        return u;
    }
    /// <summary>
    /// Width is the sum of kerning with the previous glyph, each glyph's scaled advance, and
    /// espacamento once per character. The negrito flag only steers the choice of fallback font.
    /// </summary>
    public List<Segmento> Segmentar(string texto, EstiloFonte est, double tamanho, double espacamento, bool negrito)
    {
        List<Segmento> res = new(2);
        FonteTrueType faceEfetiva = est.Face;
        FaceUsada? faceAtual = null;
        StringBuilder sb = new();
        List<int> glifos = [];
        double largura = 0;
        int glifoAnterior = -1;
        void Fechar()
        {
            if (faceAtual != null && sb.Length > 0) res.Add(new Segmento(faceAtual, sb.ToString(), glifos.ToArray(), largura));
            sb.Clear();
            glifos.Clear();
            largura = 0;
            glifoAnterior = -1;
        }
        for (int i = 0; i < texto.Length; i++)
        {
            int cp = texto[i];
            int unit = 1;
            if (char.IsHighSurrogate(texto[i]) && i + 1 < texto.Length && char.IsLowSurrogate(texto[i + 1]))
            {
                cp = char.ConvertToUtf32(texto[i], texto[i + 1]);
                unit = 2;
            }
            // Soft hyphens are dropped entirely: they get no glyph and add no width.
            if (cp == 0xAD) { i += unit - 1; continue; }
            // A no-break space is looked up as an ordinary space but stays as itself in the run
            // text.
            int cpE = cp == 0xA0 ? 0x20 : cp;
            FonteTrueType f = faceEfetiva;
            int g = f.Glifo(cpE);
            // A missing glyph above space is looked for in a fallback font. If no fallback font is
            // found, glyph 0 stays in the current face.
            if (g == 0 && cpE > 0x20)
            {
                FonteTrueType? subst = catalogo.FonteParaCaractere(cpE, negrito);
                if (subst != null) { f = subst; g = subst.Glifo(cpE); }
            }
            FaceUsada fu = Usar(f);
            // A change of face closes the current run, which also resets the previous glyph.
            // Kerning is therefore only applied between glyphs of the same face.
            if (!ReferenceEquals(faceAtual, fu)) { Fechar(); faceAtual = fu; }
            string s = texto.Substring(i, unit);
            fu.Glifos.Add(g);
            // The first mapping wins: a glyph shared by several characters keeps the text of the
            // first one seen. Glyph 0 gets no entry, and a no-break space maps back to a plain
            // space.
            if (g != 0 && !fu.Texto.ContainsKey(g)) fu.Texto[g] = cp == 0xA0 ? " " : s;
            if (g != 0 && !fu.CodepointGlifo.ContainsKey(cpE)) fu.CodepointGlifo[cpE] = g;
            double esc = fu.Escala(tamanho);
            // E.g. at size 10 with 1000 units per em, a kerning of -50 and an advance of 600 add
            // -0.5 + 6 points plus espacamento.
            if (glifoAnterior >= 0) largura += f.Kerning(glifoAnterior, g) * esc;
            largura += f.Avanco(g) * esc + espacamento;
            glifos.Add(g);
            sb.Append(s);
            glifoAnterior = g;
            i += unit - 1;
        }
        Fechar();
        return res;
    }
    private readonly Dictionary<FonteTrueType, FaceUsada> _faces = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<string> _substituidas = new(StringComparer.OrdinalIgnoreCase);
    public void Incorporar(PdfBuilder b, IReadOnlyDictionary<string, PdfReference> reservados)
    {
        foreach (FaceUsada fu in _faces.Values)
        {
            FonteTrueType fonte = fu.Fonte;
            // Fonts with CFF outlines and no TrueType outlines go in whole as FontFile3 with
            // CIDFontType0. All others go as FontFile2 with CIDFontType2.
            bool cff = fonte.ContornosCff && !fonte.ContornosTrueType;
            byte[] programa;
            bool subconjunto = !cff && fonte.PermiteSubconjunto;
            // If subsetting throws NotSupportedException or InvalidDataException, the full program
            // is embedded instead, and the name gets no subset prefix.
            try { programa = subconjunto ? fonte.Subconjunto(fu.Glifos) : fonte.ProgramaCompleto(); }
            catch (Exception ex) when (ex is NotSupportedException or InvalidDataException)
            {
                programa = fonte.ProgramaCompleto();
                subconjunto = false;
            }
            // A subset font gets a six-letter tag and '+' before its PostScript name. A font
            // without a name is named after its resource, e.g. FonteF2.
            string nome = (subconjunto ? Prefixo(fu) + "+" : "") + (string.IsNullOrEmpty(fonte.NomePostScript) ? "Fonte" + fu.Recurso : fonte.NomePostScript);
            // Metrics are written in 1000ths of an em. With 2048 units per em, a yMax of 1900
            // becomes round(1900 × 1000 / 2048) = 928.
            double escala = 1000.0 / fonte.UnidadesPorEm;
            (short xMin, short yMin, short xMax, short yMax) = fonte.Caixa;
            PdfStream stream = new(new PdfDictionary(), programa);
            if (cff) stream.Dictionary.Set("Subtype", "OpenType");
            else stream.Dictionary.Set("Length1", (long)programa.Length);
            stream.SetData(Compactar(programa), PdfName.Of("FlateDecode"), null);
            PdfReference fileRef = b.Add(stream);
            // Flag bits: 1 is fixed pitch, 2 serif, 4 symbolic and 64 italic. A monospaced serif
            // font that is not italic gives 7.
            int flags = 4; // simbólica
            if (fonte.Monoespacada) flags |= 1;
            if (fonte.Serifada) flags |= 2;
            if (fonte.Italico) flags |= 64;
            PdfDictionary descritor = new PdfDictionary()
                .Set("Type", "FontDescriptor")
                .Set("FontName", nome)
                .Set("Flags", (long)flags)
.Set("FontBBox", new PdfArray(new double[] { Math.Round(xMin * escala), Math.Round(yMin * escala), Math.Round(xMax * escala), Math.Round(yMax * escala) }))
                .Set("ItalicAngle", fonte.AnguloItalico)
                .Set("Ascent", Math.Round(fonte.Ascendente * escala))
                .Set("Descent", Math.Round(fonte.Descendente * escala))
                .Set("CapHeight", Math.Round(fonte.AlturaMaiuscula * escala))
                .Set("StemV", (long)(fonte.Negrito ? 120 : 80))
                .Set(cff ? "FontFile3" : "FontFile2", fileRef);
            PdfReference descritorRef = b.Add(descritor);
            // DW is the width of glyph 0; W lists widths only for the used glyphs and is left out
            // when it parses to nothing.
            PdfArray? w = PdfParseW(fonte.ArrayW(fu.Glifos));
            PdfDictionary cidFont = new PdfDictionary()
                .Set("Type", "Font")
                .Set("Subtype", cff ? "CIDFontType0" : "CIDFontType2")
                .Set("BaseFont", nome)
                .Set("CIDSystemInfo", new PdfDictionary().Set("Registry", PdfString.FromText("Adobe")).Set("Ordering", PdfString.FromText("Identity")).Set("Supplement", 0L))
                .Set("FontDescriptor", descritorRef)
                .Set("DW", Math.Round(fonte.Avanco(0) * escala));
            if (w != null) cidFont.Set("W", w);
            // With Identity-H encoding and an Identity CIDToGIDMap, the codes written in content
            // are the glyph ids themselves.
            if (!cff) cidFont.Set("CIDToGIDMap", "Identity");
            PdfReference cidRef = b.Add(cidFont);
            byte[] cmap = Encoding.ASCII.GetBytes(fonte.ToUnicodeCMap(fu.Texto));
            PdfStream cmapStream = new(new PdfDictionary(), cmap);
            cmapStream.SetData(Compactar(cmap), PdfName.Of("FlateDecode"), null);
            PdfReference cmapRef = b.Add(cmapStream);
            PdfDictionary tipo0 = new PdfDictionary()
                .Set("Type", "Font")
                .Set("Subtype", "Type0")
                .Set("BaseFont", nome + (cff ? "" : "" ))
                .Set("Encoding", "Identity-H")
                .Set("DescendantFonts", new PdfArray(new PdfObject[] { cidRef }))
                .Set("ToUnicode", cmapRef);
            // The Type0 dictionary is written only into a reference already reserved for this
            // resource name. A face with no reservation gets no font dictionary object.
            if (reservados.TryGetValue(fu.Recurso, out PdfReference? r)) b.Set(r, tipo0);
        }
    }
    /// <summary>
    /// Builds a six-letter tag from a xor-and-multiply hash over the used glyph ids and the
    /// PostScript name. The same subset and name always give the same tag.
    /// </summary>
    private static string Prefixo(FaceUsada fu)
    {
        uint h = 2166136261;
        foreach (int g in fu.Glifos) { h = (h ^ (uint)g) * 16777619; }
        foreach (char c in fu.Fonte.NomePostScript) { h = (h ^ c) * 16777619; }
        StringBuilder sb = new(6);
        for (int i = 0; i < 6; i++)
        {
            // Each letter takes the hash modulo 26. When the quotient reaches zero, it is reseeded
            // from the position, so later letters still vary.
            sb.Append((char)('A' + h % 26));
            h /= 26;
            if (h == 0) h = (uint)(7919 * (i + 3));
        }
        return sb.ToString();
    }
    private static byte[] Compactar(byte[] dados)
    {
        using MemoryStream saida = new();
        // leaveOpen keeps saida usable. The zlib stream is disposed before ToArray so that its
        // final block is flushed.
        using (System.IO.Compression.ZLibStream z = new(saida, System.IO.Compression.CompressionLevel.SmallestSize, true))
            z.Write(dados);
        return saida.ToArray();
    }
    /// <summary>
    /// Parses bracketed text into nested PdfArrays: '[' opens a child of the current array, ']'
    /// closes it, and whitespace ends a number. Tokens that fail to parse are dropped, and an extra
    /// ']' at the top level is ignored.
    /// </summary>
    private static PdfArray? PdfParseW(string texto)
    {
        PdfArray raiz = new();
        Stack<PdfArray> pilha = new();
        pilha.Push(raiz);
        StringBuilder num = new();
        void FecharNumero()
        {
            if (num.Length == 0) return;
            string s = num.ToString();
            num.Clear();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                pilha.Peek().Add(v == Math.Floor(v) ? (PdfObject)PdfInteger.Of((long)v) : new PdfReal(v));
        }
        foreach (char c in texto)
        {
            if (c == '[') { FecharNumero(); PdfArray novo = new(); pilha.Peek().Add(novo); pilha.Push(novo); }
            else if (c == ']') { FecharNumero(); if (pilha.Count > 1) pilha.Pop(); }
            else if (char.IsWhiteSpace(c)) FecharNumero();
            else num.Append(c);
        }
        FecharNumero();
        // Text wrapped in one outer bracket, such as "[3 [500 600]]", leaves the root holding a
        // single array, and that array is unwrapped. An empty result gives null.
        PdfArray w = raiz.Count == 1 && raiz[0] is PdfArray outer ? outer : raiz;
        return w.Count == 0 ? null : w;
    }
}

/// <summary>
/// One laid-out page: its section, number, size, vertical limits and side margins, plus the boxes
/// placed on it with their y positions.
/// </summary>
internal sealed class PaginaLayout
{
    public required Secao Secao;
    public int Numero;
    public bool PrimeiraDaSecao;
    public double Largura;
    public double Altura;
    public double Topo;
    public double Base;
    public double MargemEsq;
    public double MargemDir;
    public readonly List<(Caixa caixa, double y)> Itens = [];
}
