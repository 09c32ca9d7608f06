using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>
/// Infraestrutura compartilhada do pacote OOXML do Word: namespaces, preparação da
/// árvore (strict → transitional, mc:AlternateContent), leitura XML endurecida e atributos WML.
/// </summary>
internal static class OxDocx
{
    public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    public static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    public static readonly XNamespace WPS = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
    public static readonly XNamespace WPG = "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup";
    public static readonly XNamespace MC = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    public static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
    public static readonly XNamespace O = "urn:schemas-microsoft-com:office:office";
    public static readonly XNamespace W10 = "urn:schemas-microsoft-com:office:word";
    public static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
    public static readonly XNamespace PR =
        "http://schemas.openxmlformats.org/package/2006/relationships";
    public static readonly XNamespace DC = "http://purl.org/dc/elements/1.1/";
    public static readonly XNamespace PKG = "http://schemas.microsoft.com/office/2006/xmlPackage";

    /// <summary>Namespaces strict (ISO/IEC 29500) e sua correspondência transitional.</summary>
    public static readonly Dictionary<string, string> MapaStrict = new()
    {
        ["http://purl.oclc.org/ooxml/wordprocessingml/main"] = W.NamespaceName,
        ["http://purl.oclc.org/ooxml/officeDocument/relationships"] = R.NamespaceName,
        ["http://purl.oclc.org/ooxml/drawingml/main"] = A.NamespaceName,
        ["http://purl.oclc.org/ooxml/drawingml/picture"] = PIC.NamespaceName,
        ["http://purl.oclc.org/ooxml/drawingml/wordprocessingDrawing"] = WP.NamespaceName,
        ["http://purl.oclc.org/ooxml/officeDocument/math"] = M.NamespaceName,
        // fora de escopo, mas renomeados para a forma casável:
        ["http://purl.oclc.org/ooxml/drawingml/chart"] = "http://schemas.openxmlformats.org/drawingml/2006/chart",
        ["http://purl.oclc.org/ooxml/drawingml/diagram"] = "http://schemas.openxmlformats.org/drawingml/2006/diagram",
    };

    /// <summary>Namespaces que sabemos entender após a normalização strict→transitional.</summary>
    public static readonly HashSet<string> Entendidos = new()
    {
        WPS.NamespaceName, WPG.NamespaceName, V.NamespaceName, O.NamespaceName, W10.NamespaceName,
        "http://schemas.microsoft.com/office/word/2010/wordprocessingDrawing",
        "http://schemas.microsoft.com/office/word/2010/wordml",
        "http://schemas.microsoft.com/office/word/2012/wordml",
        "http://schemas.microsoft.com/office/word/2015/wordml/symex",
        "http://schemas.microsoft.com/office/drawing/2010/main",
        "http://schemas.microsoft.com/office/drawing/2014/main",
        W.NamespaceName, A.NamespaceName, PIC.NamespaceName, WP.NamespaceName, R.NamespaceName, M.NamespaceName,
    };

    // ------------------------------------------------------------------ leitura do XML

    /// <summary>Config de leitura das partes internas (sem DTD nem resolução externa).</summary>
    public static XmlReaderSettings Config() => new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CheckCharacters = false,
        MaxCharactersFromEntities = 1024,
    };

    /// <summary>
    /// Prepara a árvore: renomeia o strict → transitional e escolhe a alternativa
    /// <c>mc:Choice</c> entendida (senão o <c>mc:Fallback</c>). Retorna <c>true</c>
    /// se o documento era strict.
    /// </summary>
    public static bool Preparar(XDocument doc)
    {
        if (doc.Root == null)
        {
            return false;
        }

        // A part counts as strict if its root element is in a strict namespace or the root
        // declares one. Declarations on deeper elements alone do not count.
        var eraStrict = doc.Root.Name.NamespaceName.StartsWith(
                "http://purl.oclc.org/ooxml/", StringComparison.Ordinal) ||
            doc.Root.Attributes().Any(a => a.IsNamespaceDeclaration &&
                a.Value.StartsWith("http://purl.oclc.org/ooxml/", StringComparison.Ordinal));

        // Passada iterativa (recursão em árvore profunda estoura a stack).
        var pilha = new Stack<XElement>();
        pilha.Push(doc.Root);
        while (pilha.Count > 0)
        {
            var el = pilha.Pop();
            // The strict decision is taken once from the root, so a non-strict root never has
            // descendants renamed even if they use strict namespaces.
            if (eraStrict)
            {
                Normalizar(el);
            }

            // Siblings are walked by hand instead of with Elements() because AlternateContent is
            // replaced in place during the walk, which would invalidate a live enumeration.
            for (var no = el.FirstNode; no != null;)
            {
                if (no is XElement f && f.Name == MC + "AlternateContent")
                {
                    var escolhidos = Escolher(f);
                    var sucessor = f.NextNode;
                    if (escolhidos.Count == 0)
                    {
                        f.Remove();
                        // With no usable branch the wrapper vanishes and the walk continues with
                        // its former next sibling, captured before removal.
                        no = sucessor;
                    }
                    else
                    {
                        // The chosen nodes are inserted before the wrapper is removed, so they
                        // land in its exact position. The walk then resumes at the first inserted
                        // node, which means nested AlternateContent inside a chosen branch is also
                        // resolved and its elements are pushed for normalisation.
                        f.AddAfterSelf(escolhidos);
                        f.Remove();
                        no = escolhidos[0];
                    }

                    continue;
                }

                if (no is XElement filho)
                {
                    pilha.Push(filho);
                }

                no = no.NextNode;
            }
        }

        return eraStrict;
    }

    private static void Normalizar(XElement e)
    {
        if (MapaStrict.TryGetValue(e.Name.NamespaceName, out var novoNs))
        {
            e.Name = XName.Get(e.Name.LocalName, novoNs);
        }

        if (!e.HasAttributes)
        {
            return;
        }

        List<XAttribute>? trocar = null;
        foreach (var a in e.Attributes())
        {
            // Namespace declarations are left untouched. Prefixes still resolve to the strict URI,
            // so Requires lookups on strict documents see strict namespaces that are not in
            // Entendidos.
            if (!a.IsNamespaceDeclaration && MapaStrict.ContainsKey(a.Name.NamespaceName))
            {
                (trocar ??= new List<XAttribute>()).Add(a);
            }
        }

        if (trocar == null)
        {
            return;
        }

        // Attributes are collected first and renamed afterwards, because removing attributes while
        // enumerating Attributes() would break the loop.
        foreach (var a in trocar)
        {
            var novo = XName.Get(a.Name.LocalName, MapaStrict[a.Name.NamespaceName]);
            a.Remove();
            // If the transitional-named attribute already exists it wins and the strict duplicate
            // is dropped, since SetAttributeValue would otherwise overwrite it.
            if (e.Attribute(novo) == null)
            {
                e.SetAttributeValue(novo, a.Value);
            }
        }
    }

    private static List<XNode> Escolher(XElement ac)
    {
        XElement? escolhido = null;
        foreach (var ch in ac.Elements(MC + "Choice"))
        {
            var requires = ch.Attribute("Requires")?.Value ?? "";
            var ok = true;
            // Every prefix in Requires must map to an understood namespace. An empty or missing
            // Requires accepts the first Choice outright.
            foreach (var prefixo in requires.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Prefixes resolve against in-scope declarations of the Choice itself, so one that
                // is undeclared makes the Choice unusable rather than throwing.
                var ns = ch.GetNamespaceOfPrefix(prefixo);
                if (ns == null || !Entendidos.Contains(ns.NamespaceName))
                {
                    ok = false;
                    break;
                }
            }

            if (ok)
            {
                escolhido = ch;
                break;
            }
        }

        // The first acceptable Choice in document order wins, and Fallback is used only when none
        // qualifies.
        escolhido ??= ac.Element(MC + "Fallback");
        if (escolhido == null)
        {
            return new List<XNode>();
        }

        // The list is materialised and the nodes are detached from the branch, so they can be
        // re-parented without being cloned.
        var conteudo = escolhido.Nodes().ToList();
        foreach (var n in conteudo)
        {
            n.Remove();
        }

        return conteudo;
    }

    // ----------------------------------------------------------------- atributos WML

    /// <summary>Valor de <c>w:*</c> nomeado (aceita o atributo sem prefixo de namespace).</summary>
    public static string? At(XElement? e, string local) =>
        e == null ? null : (e.Attribute(W + local) ?? e.Attribute(local))?.Value;

    public static string? Val(XElement? e) => At(e, "val");

    public static XElement? El(XElement? e, string local) => e?.Element(W + local);

    /// <summary>Propriedade booleana binária do OOXML (ausente/on = true; 0/false/off/none = false).</summary>
    public static bool? OnOff(XElement? e)
    {
        if (e == null)
        {
            return null;
        }

        var v = Val(e);
        if (v == null)
        {
            return true;
        }

        v = v.Trim().ToLowerInvariant();
        // Any value other than the false words counts as true, so "1", "on" and unknown strings
        // all enable the property. An element without val is also true.
        return v is not ("0" or "false" or "off" or "none");
    }

    /// <summary>Booleano de atributo: 1/true/on/t = true; ausente = <paramref name="padrao"/>.</summary>
    public static bool OnOffAttr(string? v, bool padrao = false)
    {
        if (v == null)
        {
            return padrao;
        }

        v = v.Trim().ToLowerInvariant();
        // This is stricter than OnOff: only the listed true words are true, and any other present
        // value is false rather than the default.
        return v is "1" or "true" or "on" or "t";
    }

    /// <summary>Double com invariante de cultura (o Word grava "13", nunca "13,0"), recusando NaN/Infinito.</summary>
    public static double? Num(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // NumberStyles.Float allows a sign, decimals and exponents but not thousands separators.
        // "1e400" parses as infinity and is rejected by IsFinite.
        return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) &&
               double.IsFinite(v)
            ? v
            : null;
    }

    /// <summary>Inteiro seguro: arredonda e recusa fora de int32.</summary>
    public static int? Int(string? s)
    {
        var d = Num(s);
        // The range test runs before rounding, so 2147483647.4 passes and rounds down. A null from
        // Num fails the pattern and yields null.
        return d is >= int.MinValue and <= int.MaxValue ? (int)Math.Round(d.Value) : null;
    }

    /// <summary>
    /// Medida OOXML → pontos: unidade explícita (mm/cm/in/pt/pc/pi) ou número sem
    /// unidade = medida INTERNA em <paramref name="porPonto"/> unidades por ponto
    /// (20 = twip, 12700 = EMU).
    /// </summary>
    public static double? Medida(string? s, double porPonto)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        s = s.Trim();
        double emPontos = 0;
        var comUnidade = 0;
        // The unit checks are case-insensitive suffix tests and each strips exactly two
        // characters; "12.7mm" gives 12.7 * 72 / 25.4 = 36 points.
        if (s.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
        {
            emPontos = (72.0 / 25.4);
            comUnidade = 2;
        }
        else if (s.EndsWith("cm", StringComparison.OrdinalIgnoreCase))
        {
            emPontos = (72.0 / 2.54);
            comUnidade = 2;
        }
        else if (s.EndsWith("in", StringComparison.OrdinalIgnoreCase))
        {
            emPontos = 72.0;
            comUnidade = 2;
        }
        else if (s.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
        {
            emPontos = 1;
            comUnidade = 2;
        }
        else if (s.EndsWith("pc", StringComparison.OrdinalIgnoreCase) ||
                 s.EndsWith("pi", StringComparison.OrdinalIgnoreCase))
        {
            emPontos = 12;
            comUnidade = 2;
        }

        if (comUnidade > 0)
        {
            var num = Num(s[..^comUnidade]);
            return num == null ? null : num.Value * emPontos;
        }

        // With no recognised suffix the whole string must be numeric, so "5px" yields null.
        // Example: Tw("240") = 12 points, and Emu("914400") = 72 points (one inch).
        var cru = Num(s);
        return cru == null ? null : cru.Value / porPonto;
    }

    /// <summary>Cota OOXML (twips, inteiros; pode ser negativa) → pontos.</summary>
    public static double? Tw(string? s) => Medida(s, 20);

    /// <summary>Tamanho OOXML (EMUs, inteiros) → pontos.</summary>
    public static double? Emu(string? s) => Medida(s, 12700);
}

/// <summary>Um relacionamento de parte OPC/Office (Word OOXML).</summary>
internal sealed record RelDocx(string Id, string Tipo, string Alvo, bool Externo);

/// <summary>
/// O pacote de um .docx: o ZIP/OPC (ou o flat OPC) com leitura de partes, leitura
/// XML endurecida, relacionamentos resolvidos e avisos não-fatais.
/// </summary>
internal sealed class PacoteDocx : IDisposable
{
    /// <summary>Marcador em <c>InvalidDataException.Data</c> dos erros de abertura do pacote.</summary>
    public const string Marca = "talvibex.pt";

    /// <summary>
    /// Profundidade máxima de aninhamento XML aceita nas partes internas. Um XML
    /// profundo (milhares de níveis aninhados) estoura a stack na recursão da árvore
    /// (<c>SaveOptions.DisableFormatting</c>, montagem do próprio XDocument) —
    /// <c>StackOverflowException</c> termina o processo, fora do alcance de qualquer
    /// <c>catch</c>. Partes válidas vão a poucas dezenas de níveis; 1500 deixa margem.
    /// </summary>
    public const int ProfundidadeMaxima = 1500;

    /// <summary>
    /// The Marca entry in Data lets callers tell package-open failures from other
    /// InvalidDataExceptions.
    /// </summary>
    public static InvalidDataException Erro(string msg, Exception? interno = null) =>
        new(msg, interno) { Data = { [Marca] = true } };

    // -------------------------------------------------------------------- estado

    // Chave = nome normalizado da entrada (sem barra inicial), insensível a caixa.
    private readonly Dictionary<string, ZipArchiveEntry> _entradas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These hold flat-OPC parts only. ZIP packages read lazily through _entradas, and _zip being
    /// null is what selects the flat path everywhere.
    /// </summary>
    private readonly Dictionary<string, byte[]> _flat = new(StringComparer.OrdinalIgnoreCase);
    private readonly ZipArchive? _zip;
    private readonly Dictionary<string, Dictionary<string, RelDocx>> _rels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True se alguma parte usou o namespace ISO strict.</summary>
    public bool Strict { get; private set; }

    /// <summary>True no flat OPC XML (pkg:package).</summary>
    public bool FlatOpc { get; }

    /// <summary>Não-fatais da abertura (partes ignoradas etc.).</summary>
    public List<string> Avisos { get; } = new();

    private PacoteDocx(ZipArchive zip)
    {
        _zip = zip;
        foreach (var e in zip.Entries)
        {
            var nome = NormalizarNome(e.FullName);
            if (nome.Length > 0 && !nome.EndsWith('/'))
            {
                // TryAdd keeps the first entry when names collide after normalisation or case
                // folding; directory entries (trailing slash) are skipped.
                _entradas.TryAdd(nome, e);
            }
        }
    }

    private PacoteDocx(Dictionary<string, byte[]> partes)
    {
        FlatOpc = true;
        foreach (var (nome, dados) in partes)
        {
            _flat[nome] = dados;
        }
    }

    /// <summary>
    /// Abre um .docx: ZIP/OPC ou flat OPC XML (pkg:package). Falhas viram
    /// <see cref="InvalidDataException"/> marcada com <see cref="Marca"/>.
    /// </summary>
    public static PacoteDocx Abrir(Stream s)
    {
        var pos = s.Position;
        var cab = new byte[8];
        // Reads up to 8 bytes without throwing on a short stream; only the first two are
        // inspected. The position is restored so both the ZIP and XML paths start from the same
        // offset, which requires a seekable stream.
        var n = s.ReadAtLeast(cab, cab.Length, false);
        s.Position = pos;
        if (n == 0)
            throw Erro("Arquivo DOCX vazio.");
        if (n >= 2 && cab[0] == 0x50 && cab[1] == 0x4B)
        {
            try
            {
                // leaveOpen is true, so disposing the package disposes the archive but never the
                // caller's stream.
                return new PacoteDocx(new ZipArchive(s, ZipArchiveMode.Read, true));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                throw Erro("Arquivo DOCX corrompido ou incompleto (estrutura ZIP inválida).", ex);
            }
        }

        // Anything that does not start with the ZIP local-header bytes is tried as flat OPC XML,
        // so a non-ZIP file surfaces as an XML parse error.
        return AbrirFlat(s);
    }

    private static PacoteDocx AbrirFlat(Stream s)
    {
        // Profundidade validada ANTES do XDocument.Load (que estoura a stack com
        // aninhamento patológico).
        var inicio = s.Position;
        bool aceitavel;
        try
        {
            aceitavel = ProfundidadeAceitavel(s);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw Erro("O arquivo não é um documento DOCX válido (nem ZIP nem XML).", ex);
        }

        if (!aceitavel)
            throw Erro("O arquivo XML tem aninhamento excessivo e não pode ser lido como documento Word.");

        // The depth scan consumed the stream, so it is rewound to the saved start before the real
        // load.
        s.Position = inicio;
        XDocument doc;
        try
        {
            using var read = XmlReader.Create(s, OxDocx.Config());
            doc = XDocument.Load(read);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw Erro("O arquivo não é um documento DOCX válido (nem ZIP nem XML).", ex);
        }

        // Load succeeded, so a root element is present.
        var root = doc.Root!;
        if (root.Name.LocalName == "wordDocument")
            throw Erro("Formato Word 2003 XML (WordprocessingML 2003) não é suportado; salve como .docx.");
        if (root.Name != OxDocx.PKG + "package")
            throw Erro("O arquivo XML não é um pacote Word (flat OPC pkg:package).");

        var partes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in root.Elements(OxDocx.PKG + "part"))
        {
            // Parts without a name are skipped. A repeated name overwrites the earlier one.
            var nome = NormalizarNome(part.Attribute(OxDocx.PKG + "name")?.Value ?? "");
            if (nome.Length == 0)
            {
                continue;
            }

            var xmlData = part.Element(OxDocx.PKG + "xmlData");
            // Only the first child element of xmlData becomes the part; it is re-serialised as
            // UTF-8 without indentation.
            var primeiroElemento = xmlData?.Elements().FirstOrDefault();
            if (primeiroElemento != null)
            {
                partes[nome] = Encoding.UTF8.GetBytes(primeiroElemento.ToString(SaveOptions.DisableFormatting));
            }
            else
            {
                var b64 = part.Element(OxDocx.PKG + "binaryData")?.Value;
                if (b64 != null)
                {
                    try
                    {
                        // Only CR, LF and space are stripped; tabs or other whitespace make
                        // FromBase64String fail and the part is silently omitted.
                        partes[nome] = Convert.FromBase64String(
                            b64.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                    }
                    catch (FormatException)
                    {
                        // base64 inválido: a parte fica ausente.
                    }
                }
            }
        }

        return new PacoteDocx(partes);
    }

    /// <summary>True se <paramref name="b"/> avalia como XML com profundidade ≤ <see cref="ProfundidadeMaxima"/>.</summary>
    private static bool ProfundidadeAceitavel(byte[] b)
    {
        using var ms = new MemoryStream(b);
        return ProfundidadeAceitavel(ms);
    }

    private static bool ProfundidadeAceitavel(Stream s)
    {
        using var read = XmlReader.Create(s, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true,
            CheckCharacters = false,
            CloseInput = false,
        });

        while (read.Read())
        {
            // Depth is checked as the reader streams, so a hostile file is rejected without ever
            // building the tree.
            if (read.Depth > ProfundidadeMaxima)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Normaliza o nome para casar com as entradas do pacote (barras).</summary>
    public static string NormalizarNome(string nome)
    {
        // Separador Windows vira "/"; nome começando com "/" perde a barra inicial.
        nome = nome.Replace('\\', '/');
        // Every leading slash is removed, so "//word/a.xml" and "word/a.xml" map to the same key.
        while (nome.StartsWith('/'))
        {
            nome = nome[1..];
        }

        return nome;
    }

    /// <summary>True se a parte existe (ZIP ou flat).</summary>
    public bool Existe(string nome) => _zip != null ? _entradas.ContainsKey(nome) : _flat.ContainsKey(nome);

    /// <summary>Todos os nomes de parte, já normalizados.</summary>
    public IEnumerable<string> Nomes => _zip != null ? _entradas.Keys : _flat.Keys;

    /// <summary>Bytes da parte (null se não existe, é grande demais ou está corrompida).</summary>
    public byte[]? Ler(string nome)
    {
        nome = NormalizarNome(nome);
        if (_zip == null)
        {
            return _flat.TryGetValue(nome, out var b) ? b : null;
        }

        if (!_entradas.TryGetValue(nome, out var e))
        {
            return null;
        }

        try
        {
            // zip-bomb: retorna null SEM ler o conteúdo (e avisa), em vez de alocar gigabytes e matar o processo.
            if (e.Length > 512L * 1024 * 1024)
            {
                Avisos.Add($"Parte \"{nome}\" grande demais foi ignorada.");
                return null;
            }

            using var stream = e.Open();
            // The initial capacity comes from the declared length, capped to int range; 0 lets the
            // stream grow on its own.
            using var ms = new MemoryStream(e.Length > 0 && e.Length < int.MaxValue ? (int)e.Length : 0);
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            Avisos.Add($"Parte \"{nome}\" do pacote está corrompida e foi ignorada.");
            return null;
        }
    }

    /// <summary>XML da parte (XDocument endurecido contra DTD/inflado), null se não existe ou é inválido.</summary>
    public XDocument? LerXml(string nome)
    {
        var dados = Ler(nome);
        if (dados == null)
        {
            return null;
        }

        try
        {
            // Guard de profundidade (stack overflow derruba o processo, ver ProfundidadeMaxima).
            if (!ProfundidadeAceitavel(dados))
            {
                Avisos.Add($"Parte \"{nome}\" tem aninhamento XML excessivo e foi ignorada.");
                return null;
            }

            using var ms = new MemoryStream(dados);
            using var read = XmlReader.Create(ms, OxDocx.Config());
            var doc = XDocument.Load(read);
            if (doc.Root == null)
            {
                return null;
            }

            // Preparação (strict→transitional + escolha do mc:Choice) aqui, no ponto
            // ÚNICO de parsing das partes: quem lê recebe XML já normalizado.
            if (OxDocx.Preparar(doc))
            {
                // Strict latches on: once any part was strict the package stays strict.
                Strict = true;
            }

            return doc;
        }
        catch (XmlException)
        {
            Avisos.Add($"Parte \"{nome}\" contém XML inválido e foi ignorada.");
            return null;
        }
    }

    /// <summary>Relacionamentos da parte (id → rel com alvo já resolvido); parte "" = raiz do pacote.</summary>
    public Dictionary<string, RelDocx> Rels(string parte)
    {
        parte = NormalizarNome(parte);
        if (_rels.TryGetValue(parte, out var ja))
        {
            return ja;
        }

        var mapa = new Dictionary<string, RelDocx>(StringComparer.Ordinal);
        // The empty map is cached before reading, so a re-entrant or repeated request for the same
        // part returns it instead of reading again. A part whose rels file fails also stays cached
        // as empty.
        _rels[parte] = mapa; // antes de ler, prende contra ciclo de relacionamentos
        var dir = parte.Contains('/') ? parte[..parte.LastIndexOf('/')] + "/" : "";
        var arq = parte.Contains('/') ? parte[(parte.LastIndexOf('/') + 1)..] : parte;
        // The empty name means package-level relationships. "word/document.xml" maps to
        // "word/_rels/document.xml.rels".
        var arqRels = parte.Length == 0 ? "_rels/.rels" : dir + "_rels/" + arq + ".rels";
        var doc = LerXml(arqRels);
        if (doc?.Root == null)
        {
            return mapa;
        }

        foreach (var r in doc.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
        {
            var id = r.Attribute("Id")?.Value;
            var tipo = r.Attribute("Type")?.Value ?? "";
            var alvo = r.Attribute("Target")?.Value;
            if (id == null || alvo == null)
            {
                continue;
            }

            var externo = string.Equals(r.Attribute("TargetMode")?.Value, "External", StringComparison.OrdinalIgnoreCase);
            var tipoCurto = tipo.TrimEnd('/');
            // Only the last path segment of Type is kept, ignoring a trailing slash;
            // ".../relationships/image" becomes "image".
            tipoCurto = tipoCurto[(tipoCurto.LastIndexOf('/') + 1)..];
            if (!externo)
            {
                alvo = Resolver(dir, alvo);
            }

            // The first relationship with a given Id wins, and ids compare case-sensitively.
            mapa.TryAdd(id, new RelDocx(id, tipoCurto, alvo, externo));
        }

        return mapa;
    }

    /// <summary>
    /// Resolve alvo relativo sem System.IO (Path trataria "\" como barra no Windows):
    /// resolve contra <paramref name="dir"/>; se a parte não existe, tenta o alvo
    /// decodificado e por último o alvo cru, ambos via <see cref="NormalizarNome(string)"/>.
    /// </summary>
    private string Resolver(string dir, string alvo)
    {
        var cru = alvo;

        // Percent-encoding: alvo pode vir codificado (espaço em %20). Falha segue com o cru.
        try
        {
            alvo = Uri.UnescapeDataString(alvo);
        }
        catch (UriFormatException)
        {
            // segue com o alvo cru
        }

        alvo = alvo.Replace('\\', '/');

        // Fragmento (#...) nunca faz parte do nome da parte.
        var h = alvo.IndexOf('#');
        if (h >= 0)
        {
            alvo = alvo[..h];
        }

        var absoluto = alvo.StartsWith('/');
        // A leading slash makes the target package-absolute, otherwise it is relative to the
        // source part's folder.
        var cru2 = absoluto ? alvo[1..] : dir + alvo;

        // "." e ".." são removidos na resolução (normalização POSIX leve).
        var partes = new List<string>();
        foreach (var p in cru2.Split('/'))
        {
            if (p.Length == 0 || p == ".")
            {
                continue;
            }

            if (p == "..")
            {
                // A ".." at the root is dropped instead of escaping it, so the result always stays
                // a package-relative name.
                if (partes.Count > 0)
                {
                    partes.RemoveAt(partes.Count - 1);
                }
            }
            else
            {
                partes.Add(p);
            }
        }

        var resolved = string.Join('/', partes);
        // The fallbacks run only when the resolved name is missing. If none exists, the resolved
        // name is still returned.
        if (!Existe(resolved))
        {
            var alternativa = NormalizarNome(alvo);
            if (Existe(alternativa))
            {
                return alternativa;
            }

            alternativa = NormalizarNome(cru);
            if (Existe(alternativa))
            {
                return alternativa;
            }
        }

        return resolved;
    }

    public void Dispose() => _zip?.Dispose();
}

/// <summary>Parte em processamento: nome, relacionamentos e campos abertos.</summary>
internal sealed class ParteDocx
{
    public string Nome = "";
    public Dictionary<string, RelDocx> Rels = new();

    public readonly List<CampoDocx> Campos = [];
}

/// <summary>Um campo (fldChar begin/separate/end ou fldSimple).</summary>
internal sealed class CampoDocx
{
    public readonly StringBuilder Instr = new();
    public bool Resultado, Analisado, Emitido;
    public TipoCampo? Tipo;
    public string? Link;
    public PropsTexto? PropsInicio;
}

/// <summary>Contexto de renderização de um parágrafo DENTRO de uma célula (os padrões visíveis da tabela).</summary>
internal sealed class CtxTabelaDocx
{
    public PPDocx P = new();
    public RPDocx R = new();
}

/// <summary>Estado do emissor de um único parágrafo.</summary>
internal sealed class EstadoParDocx
{
    public Paragrafo? Par;
    public RPDocx Base = null!;
    public ParteDocx Parte = null!;
    public string? Link;
    public int Prof;

    public string? NumeroNota;
}
