/*
 * Converts the bytes of an OpenDocument text file, either a ZIP package or a single flat XML
 * document, into a DocumentoFluxo of sections, paragraphs, tables and floating frames. Converter
 * loads the XML parts, feeds the style declarations into _est, sets up the first section from the
 * starting master page and then walks the body through ProcessarBlocos, which hands paragraphs,
 * lists, tables and frames to their own methods and these to the inline methods. Several fields
 * carry state between those calls: _secao is the section receiving body blocks, _quebraPendente is
 * a page break waiting for the next block, _pendentes holds floats waiting for the next paragraph
 * as anchor, _cab marks header and footer parsing, and the list counters carry numbering across
 * lists. Hf and text-box frames save and restore this state so nested content does not leak into
 * the surrounding flow.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using static Talvibex.Core.Documentos.Leitores.NsOdf;

namespace Talvibex.Core.Documentos.Leitores;

internal sealed class ConversorOdt
{
    /// <summary>
    /// Both arrays have 11 slots so list levels 1 to 10 index them directly and slot 0 stays
    /// unused. C holds the last number shown at each level. Usado tells AplicarLista whether the
    /// level already produced a label since it was last reset: if not, the next label starts from
    /// the level's start value, otherwise it adds 1. One instance may be shared by reference
    /// between a list, its sublists and any later list that continues it.
    /// </summary>
    private sealed class ContadorOdf
    {
        // contadores por nível (1..10) com a mesma semântica do ODF: o nível atual soma 1, os mais profundos reiniciam
        public readonly int[] C = new int[11];
        public readonly bool[] Usado = new bool[11];
    }

    /// <summary>
    /// Context passed down while walking a text:list. Nivel is the nesting depth capped at 10, Cont
    /// is the counter shared with the parent and with continued lists, and Estilo is the list style
    /// name, taken from the parent when the nested list names none.
    /// </summary>
    private sealed class CtxLista
    {
        public int Nivel;
        public ContadorOdf Cont = new();
        public string? Estilo;
    }

    /// <summary>
    /// Per-paragraph inline state. UltimaFonte is the PropsTexto object used for the last text run;
    /// AdicionarTexto appends to that run only when it is given this same object again, because the
    /// comparison is by reference. EspacoAnterior starts as true so that whitespace at the very
    /// start of a paragraph collapses to nothing.
    /// </summary>
    private sealed class EstadoInline
    {
        public readonly Paragrafo Par;
        public PropsTexto? UltimaFonte;
        public bool EspacoAnterior = true;

        public EstadoInline(Paragrafo p) => Par = p;
    }

    private readonly byte[] _dados;
    private ZipArchive? _zip;
    private readonly EstilosOdf _est = new();
    private readonly DocumentoFluxo _doc = new();
    private readonly List<Flutuante> _pendentes = new();
    /// <summary>
    /// Warning texts already reported, so Aviso adds each distinct message to the document only
    /// once, however many times it is raised.
    /// </summary>
    private readonly HashSet<string> _avisos = [];
    /// <summary>
    /// Header and footer block lists per master page style:name, in the order header, footer,
    /// first-page header, first-page footer; a null entry means that part is absent or has
    /// display="false".
    /// </summary>
    private readonly Dictionary<string, (List<Bloco>?, List<Bloco>?, List<Bloco>?, List<Bloco>?)> _cacheMestres = new();
    /// <summary>
    /// Counters keyed by a list's xml:id or text:id and by the list-id of numbered paragraphs, so
    /// continue-list references and numbered paragraphs that share an id keep counting from the
    /// same counter.
    /// </summary>
    private readonly Dictionary<string, ContadorOdf> _listasPorId = new();
    /// <summary>
    /// The counter of the most recent top-level list for each list style name, reused when a later
    /// list sets continue-numbering="true".
    /// </summary>
    private readonly Dictionary<string, ContadorOdf> _ultimaPorEstilo = new();
    /// <summary>
    /// One counter for heading outline numbering across the whole document, shared by every text:h
    /// handled through the outline style.
    /// </summary>
    private readonly ContadorOdf _contorno = new();
    /// <summary>
    /// True while header or footer content is parsed; it is passed as the last argument of every
    /// style lookup on _est.
    /// </summary>
    private bool _cab;
    /// <summary>
    /// Page break waiting for the next block: set by a paragraph style with a break after or a
    /// table with break-after="page", consumed by the next paragraph or table, and cleared by
    /// TrocarMestre because a new section already starts a page.
    /// </summary>
    private bool _quebraPendente;
    /// <summary>
    /// Assigned in Converter before any block is processed; every body paragraph and table is added
    /// to whichever section this field holds at that moment.
    /// </summary>
    private Secao _secao = null!;
    /// <summary>
    /// Counts text:note elements; only their citation mark is kept and the count feeds a single
    /// warning at the end.
    /// </summary>
    private int _notas;

    /// <summary>
    /// Nesting cap shared by the block, list, inline and table paths; content deeper than this is
    /// dropped with a warning.
    /// </summary>
    private const int ProfundidadeMaxima = 60;
    /// <summary>
    /// Upper bound in bytes for any single package part, checked both against the entry's declared
    /// length and again while reading.
    /// </summary>
    private const long LimiteParte = 512L * 1024 * 1024;

    public ConversorOdt(byte[] dados) => _dados = dados;

    private void Aviso(string s)
    {
        // HashSet.Add returns false for a text already present, which keeps duplicate warnings out
        // of the document.
        if (_avisos.Add(s))
            _doc.Avisos.Add(s);
    }

    private static XDocument CarregarXml(Stream s)
    {
        // DTDs are skipped, no resolver is set so no external resource is fetched, entity
        // expansion is limited to 1024 characters, and the stream is left open for the caller's
        // using to dispose.
        var opcoes = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            CloseInput = false,
            MaxCharactersFromEntities = 1024
        };
        using var leitor = XmlReader.Create(s, opcoes);
        // PreserveWhitespace keeps whitespace-only text nodes between spans; AdicionarTexto does
        // the ODF whitespace collapsing itself, so without this option the spaces between adjacent
        // spans would vanish.
        return XDocument.Load(leitor, LoadOptions.PreserveWhitespace);
    }

    // ---- pacote ----

    private ZipArchiveEntry? Entrada(string nome)
    {
        // With no ZIP open, as for a flat document, every lookup gives null, so image links in a
        // flat file find no package entry.
        if (_zip == null)
            return null;
        // Paths are normalised before lookup: backslashes become slashes, then each leading "./"
        // and any leading slash are removed, so "./Pictures/a.png" and "/Pictures/a.png" both
        // become "Pictures/a.png".
        nome = nome.Replace('\\', '/');
        while (nome.StartsWith("./", StringComparison.Ordinal))
            nome = nome[2..];
        nome = nome.TrimStart('/');
        // An exact lookup is tried first; only when it fails are all entries scanned for a
        // case-insensitive match, with the first match winning.
        var e = _zip.GetEntry(nome);
        if (e != null)
            return e;
        // pacotes produzidos em Windows às vezes gravam o nome sem preservar a caixa
        foreach (var x in _zip.Entries)
        {
            if (string.Equals(x.FullName, nome, StringComparison.OrdinalIgnoreCase))
                return x;
        }
        return null;
    }

    private byte[]? LerEntrada(string nome)
    {
        var e = Entrada(nome);
        if (e == null)
            return null;
        // A missing entry gives null; an entry whose declared uncompressed size exceeds
        // LimiteParte raises a format error before it is opened, and the same limit is handed to
        // LerTudo for the actual read.
        if (e.Length > LimiteParte)
            throw LeitoresComum.Erro("Parte do pacote ODT grande demais.");
        using var st = e.Open();
        return LeitoresComum.LerTudo(st, LimiteParte);
    }

    private XDocument? LerXmlEntrada(string nome)
    {
        // A missing part gives null, while malformed XML raises XmlException from CarregarXml;
        // Converter catches that only for meta.xml and settings.xml.
        var bytes = LerEntrada(nome);
        if (bytes == null)
            return null;
        using var ms = new MemoryStream(bytes);
        return CarregarXml(ms);
    }

    // ---- ponto de entrada ----

    public DocumentoFluxo Converter()
    {
        // The package branch and the flat branch both end with conteudo, estilos, meta and configs
        // set, so everything after the if runs the same way for both forms; flat tells the style
        // loading which parts to skip.
        XElement conteudo, estilos;
        XElement? meta = null;
        XElement? configs = null;
        bool flat;
        // A file of at least 4 bytes that starts with "PK" is opened as a ZIP; anything else is
        // parsed as flat XML, including a short file that starts with "PK".
        if (_dados.Length >= 4 && _dados[0] == 0x50 && _dados[1] == 0x4B) // "PK"
        {
            try { _zip = new ZipArchive(new MemoryStream(_dados), ZipArchiveMode.Read); }
            catch (InvalidDataException ex) { throw LeitoresComum.Erro("Arquivo ODT inválido: pacote ZIP corrompido.", ex); }
            // Without content.xml the file is classified: word/document.xml means a DOCX and is
            // rejected as unsupported, styles.xml alone means a template treated as an empty
            // document with a warning, and neither is an invalid file.
            if (Entrada("content.xml") == null)
            {
                if (Entrada("word/document.xml") != null)
                    throw LeitoresComum.NaoSuportado("O arquivo é um documento DOCX, não ODT.");
                // template/configuração sem conteúdo: equivalente a documento vazio, com aviso
                if (Entrada("styles.xml") == null)
                    throw LeitoresComum.Erro("Arquivo ODT inválido: content.xml ausente.");
                Aviso("Documento sem conteúdo (content.xml ausente).");
            }
            // When content.xml is missing, an empty office:document-content with body and text is
            // built so the rest of the conversion runs unchanged and yields one section with an
            // empty paragraph.
            conteudo = Entrada("content.xml") != null
                ? LerXmlEntrada("content.xml")?.Root ?? throw LeitoresComum.Erro("Arquivo ODT inválido: content.xml vazio.")
                : new XElement(Office + "document-content", new XElement(Office + "body", new XElement(Office + "text")));
            // styles.xml ausente é comum em template/configuração: trata como vazio, sem abortar
            estilos = LerXmlEntrada("styles.xml")?.Root ?? new XElement("vazio");
            // A malformed meta.xml is ignored with a warning and a malformed settings.xml is
            // ignored silently; errors in content.xml or styles.xml are not caught here and stop
            // the conversion.
            try { meta = LerXmlEntrada("meta.xml")?.Root; }
            catch (XmlException) { Aviso("meta.xml inválido foi ignorado."); }
            try { configs = LerXmlEntrada("settings.xml")?.Root; }
            catch (XmlException) { } // settings é opcional: ignora em silêncio
            flat = false;
        }
        else
        {
            // OpenDocument plano (fODT): tudo no mesmo documento XML
            XDocument flatDoc;
            using (var ms = new MemoryStream(_dados))
            {
                try { flatDoc = CarregarXml(ms); }
                catch (XmlException ex) { throw LeitoresComum.Erro("Arquivo ODT inválido: não é um pacote ZIP nem XML OpenDocument válido.", ex); }
            }
            if (flatDoc.Root == null || flatDoc.Root.Name.Namespace != Office)
                throw LeitoresComum.Erro("Arquivo ODT inválido: raiz XML não é OpenDocument.");
            // In a flat document the single root serves as content, styles and settings; meta is
            // set to the root only when it has an office:meta child, because the code below reads
            // office:meta from whatever meta holds.
            conteudo = estilos = flatDoc.Root;
            meta = flatDoc.Root.Element(Office + "meta") != null ? flatDoc.Root : null;
            configs = flatDoc.Root;
            flat = true;
        }

        // Declarations load in a fixed order: fonts, common styles, automatic styles from
        // styles.xml and then from content.xml, and master pages last. In flat mode conteudo and
        // estilos are the same element, so the content.xml loads are skipped to avoid reading the
        // same declarations twice.
        _est.CarregarFontes(estilos.Element(Office + "font-face-decls"));
        if (!flat)
            _est.CarregarFontes(conteudo.Element(Office + "font-face-decls"));
        _est.CarregarComuns(estilos.Element(Office + "styles"));
        _est.CarregarAutomaticos(estilos.Element(Office + "automatic-styles"), flat);
        if (!flat)
            _est.CarregarAutomaticos(conteudo.Element(Office + "automatic-styles"), true);
        _est.CarregarMestres(estilos.Element(Office + "master-styles"));

        // Only the first config-item named TabsRelativeToIndent is used, and only the exact text
        // "true" turns the flag on; when the item is absent, _est keeps its own default.
        var cfg = configs == null ? null : configs.Descendants(Config + "config-item")
            .FirstOrDefault(c => (string?)c.Attribute(Config + "name") == "TabsRelativeToIndent");
        if (cfg != null)
            _est.TabsRelativas = cfg.Value.Trim() == "true";

        // The title comes from dc:title and the author from dc:creator, falling back to
        // meta:initial-creator; blank or whitespace-only values leave the document fields
        // unchanged.
        var m = meta?.Element(Office + "meta");
        if (m != null)
        {
            var titulo = m.Element(Dc + "title")?.Value.Trim();
            if (!string.IsNullOrEmpty(titulo)) _doc.Titulo = titulo;
            var autor = (m.Element(Dc + "creator") ?? m.Element(Meta + "initial-creator"))?.Value.Trim();
            if (!string.IsNullOrEmpty(autor)) _doc.Autor = autor;
        }

        // OpenDocument de outro tipo (planilha/apresentação/desenho) não traz office:text
        var corpo = conteudo.Element(Office + "body");
        // A body with other children but no office:text belongs to another OpenDocument type and
        // is reported as unsupported; a missing or empty body is reported as an invalid file.
        var texto = corpo?.Element(Office + "text");
        if (texto == null)
        {
            if (corpo != null && corpo.Elements().Any())
                throw LeitoresComum.NaoSuportado("O arquivo OpenDocument não é um documento de texto (planilha, apresentação ou desenho).");
            throw LeitoresComum.Erro("Arquivo ODT inválido: corpo do documento ausente.");
        }

        // a primeira seção recebe a configuração do mestre de página inicial
        _secao = new Secao();
        _doc.Secoes.Add(_secao);
        ConfigurarSecao(_secao, MestreInicial(texto));

        ProcessarBlocos(texto.Elements(), _secao.Blocos, null, true, 0);
        // Frames that appear after the last paragraph have no paragraph to anchor to, so they are
        // placed on a new empty paragraph at the end of the current section.
        if (_pendentes.Count > 0)
        {
            var vazio = new Paragrafo(); vazio.Flutuantes.AddRange(_pendentes); _pendentes.Clear();
            _secao.Blocos.Add(vazio);
        }

        // Every section must hold at least one block, so an empty one, for example from an empty
        // document, receives an empty paragraph.
        foreach (var s in _doc.Secoes)
        {
            if (s.Blocos.Count == 0)
                s.Blocos.Add(new Paragrafo());
        }
        if (_notas > 0)
            Aviso($"{_notas} nota(s) de rodapé/fim tiveram o texto omitido (apenas a chamada foi mantida).");
        return _doc;
    }

    /// <summary>
    /// Only the first p, h or table in document order decides the result: if its style names a
    /// master page that exists, that master is returned; otherwise the loop stops at once and the
    /// fallback applies. For example, a first paragraph whose style sets
    /// master-page-name="Landscape" gives "Landscape" when that master exists. The fallback is
    /// "Standard" when defined, else the first master in declaration order, else null.
    /// </summary>
    private string? MestreInicial(XElement texto)
    {
        foreach (var el in texto.Descendants())
        {
            var fam = el.Name == Text + "p" || el.Name == Text + "h" ? "paragraph"
                : el.Name == Table + "table" ? "table" : null;
            if (fam == null) continue;
            var b = _est.Buscar(fam, (string?)el.Attribute(fam == "table" ? Table + "style-name" : Text + "style-name"), false);
            var m = (string?)b?.Attribute(Style + "master-page-name");
            if (string.IsNullOrEmpty(m) || !_est.Mestres.ContainsKey(m)) break;
            return m;
        }
        // sem mestre no primeiro bloco: usa Standard se houver, senão o primeiro definido
        return _est.Mestres.ContainsKey("Standard") ? "Standard" : _est.OrdemMestres.FirstOrDefault();
    }

    /// <summary>
    /// A null element gives false, style:display="false" gives false, and any other value,
    /// including a missing attribute, gives true.
    /// </summary>
    private static bool Exibido(XElement? hf) => hf != null && (string?)hf.Attribute(Style + "display") != "false";

    /// <summary>
    /// The element is looked up in the style namespace first and then under the same local name in
    /// the LoExt namespace, which is where first-page headers and footers can appear.
    /// </summary>
    private static XElement? Filho(XElement m, string nome)
        => m.Element(Style + nome) ?? m.Element(LoExt + nome);

    private void ConfigurarSecao(Secao s, string? mestre)
    {
        // An unknown or null master gives a fixed default page size and margins in points, with no
        // header or footer.
        if (mestre == null || !_est.Mestres.TryGetValue(mestre, out var m))
        {
            s.Pagina = new Pagina
            {
                Largura = 595.3,
                Altura = 841.9,
                MargemSuperior = 56.7,
                MargemInferior = 56.7,
                MargemEsquerda = 56.7,
                MargemDireita = 56.7
            };
            return;
        }
        XElement layoutParaMedidas = m;
        var proximo = (string?)m.Attribute(Style + "next-style-name");
        var consecutivos = false; // mestre-irmão no next-style-name (PáginaA/PáginaB): cabeçalho pertence ao par
        // When style:next-style-name points to a different existing master, the pair is treated as
        // first page plus following pages: the following master supplies the running header,
        // footer and page layout, and the named master supplies only the first-page versions. For
        // example, master "Capa" with next "Normal" gives body pages Normal's header and layout,
        // and the first page Capa's header-first, or its plain header when that is absent.
        if (!string.IsNullOrEmpty(proximo) && proximo != mestre && _est.Mestres.TryGetValue(proximo, out var pares))
        {
            layoutParaMedidas = pares;
            consecutivos = true;
        }
        var (cab, rod, primCab, primRod) = ObterCabecalhos(layoutParaMedidas);
        s.Cabecalho = cab;
        s.Rodape = rod;
        if (consecutivos)
        {
            var (mCab, mRod, pCab, pRod) = ObterCabecalhos(m);
            s.PrimeiraDiferente = true;
            s.CabecalhoPrimeira = pCab ?? mCab ?? [];
            s.RodapePrimeira = pRod ?? mRod ?? [];
        }
        else if (primCab != null || primRod != null)
        {
            s.PrimeiraDiferente = true;
            s.CabecalhoPrimeira = primCab ?? [];
            s.RodapePrimeira = primRod ?? [];
        }
        // A missing page-layout-name looks up the empty string, so layout becomes null and
        // PaginaDe returns a Pagina with its own defaults rather than the explicit defaults above.
        var layoutName = (string?)layoutParaMedidas.Attribute(Style + "page-layout-name");
        _est.Layouts.TryGetValue(layoutName ?? "", out var layout);
        // A header counts as present when there is a running header or a non-empty first-page
        // header; the same holds for footers, and either one makes PaginaDe enlarge the matching
        // margin.
        s.Pagina = PaginaDe(layout, s.Cabecalho != null || s.CabecalhoPrimeira?.Count > 0,
            s.Rodape != null || s.RodapePrimeira?.Count > 0, out var numeroInicial);
        if (numeroInicial.HasValue)
            s.NumeroInicial = numeroInicial;
    }

    // cabeçalho/rodapé de um mestre são compartilhados entre seus irmãos: parseia uma vez
    private (List<Bloco>? Cab, List<Bloco>? Rod, List<Bloco>? CabP, List<Bloco>? RodP) ObterCabecalhos(XElement m)
    {
        // The cache key is style:name, or the empty string when the master has none. Every section
        // using the same master receives the very same list objects, so a change to one section's
        // header blocks shows in the others too.
        var chave = (string?)m.Attribute(Style + "name") ?? "";
        if (_cacheMestres.TryGetValue(chave, out var hit)) return hit;
        var res = (Hf(Filho(m, "header")), Hf(Filho(m, "footer")),
                   Hf(Filho(m, "header-first")), Hf(Filho(m, "footer-first")));
        _cacheMestres[chave] = res;
        return res;
    }

    private Pagina PaginaDe(XElement? layout, bool temCab, bool temRod, out int? numeroInicial)
    {
        // Reads an fo: length attribute through EstilosOdf.Medida and uses the given default
        // whenever Medida gives null, for example when the attribute is missing.
        double Med(XElement s, string a, double d) => EstilosOdf.Medida((string?)s.Attribute(Fo + a)) ?? d;
        numeroInicial = null;
        var p = new Pagina();
        var pl = layout?.Element(Style + "page-layout-properties");
        if (pl == null)
            return p;
        // fo:margin is read as a shorthand that each side falls back to, with NaN marking its
        // absence. For example margin="1cm" without margin-top gives a top margin of 1cm, while
        // with neither attribute the top margin becomes 56.7.
        var margem = Med(pl, "margin", double.NaN);
        var larg = Med(pl, "page-width", 595.3);
        var alt = Med(pl, "page-height", 841.9);
        // A width or height outside 36 to 14400 points is replaced by its default on its own, so a
        // bad width does not reset a valid height.
        if (larg < 36 || larg > 14400) larg = 595.3;
        if (alt < 36 || alt > 14400) alt = 841.9;
        var mt = Med(pl, "margin-top", double.IsNaN(margem) ? 56.7 : margem);
        var mb = Med(pl, "margin-bottom", double.IsNaN(margem) ? 56.7 : margem);
        var me = Med(pl, "margin-left", double.IsNaN(margem) ? 56.7 : margem);
        var md = Med(pl, "margin-right", double.IsNaN(margem) ? 56.7 : margem);
        // orientação paisagem com dimensões na orientação do papel: o layout é em retrato
        if ((string?)pl.Attribute(Style + "print-orientation") == "landscape" && larg < alt)
            (larg, alt) = (alt, larg);
        p.Largura = larg;
        p.Altura = alt;
        // Left and right margins are each clamped to half the page width, while top and bottom are
        // only kept non-negative at this point; the check at the end limits those two.
        p.MargemEsquerda = Math.Clamp(me, 0, larg / 2);
        p.MargemDireita = Math.Clamp(md, 0, larg / 2);
        p.MargemSuperior = Math.Max(0, mt);
        p.MargemInferior = Math.Max(0, mb);
        // The header and footer distances keep the layout margins as they were before the header
        // and footer heights are added below, so the header stays at the margin while the body
        // text moves down.
        p.DistanciaCabecalho = Math.Max(0, mt);
        p.DistanciaRodape = Math.Max(0, mb);
        // Only a positive integer becomes the starting page number; values such as "continue" or 0
        // leave numeroInicial null.
        var np = (string?)pl.Attribute(Style + "first-page-number");
        if (np != null && int.TryParse(np, out var n) && n > 0)
            numeroInicial = n;

        // cabeçalho/rodapé ocupam espaço além da margem: afastam o texto do corpo
        if (temCab)
        {
            // The header takes space equal to its min-height, falling back to svg:height and then
            // 0, plus its margin-bottom unless dynamic-spacing is "true". For example a top margin
            // of 56.7 with min-height 14 and margin-bottom 7 gives a body top margin of 77.7; the
            // footer below works the same way with margin-top.
            var hf = layout!.Element(Style + "header-style")?.Element(Style + "header-footer-properties");
            double altCab = 0, sob = 0;
            if (hf != null)
            {
                altCab = Med(hf, "min-height", EstilosOdf.Medida((string?)hf.Attribute(Svg + "height")) ?? 0);
                sob = (string?)hf.Attribute(Style + "dynamic-spacing") == "true" ? 0 : Med(hf, "margin-bottom", 0);
            }
            p.MargemSuperior = mt + Math.Max(0, altCab) + Math.Max(0, sob);
        }
        if (temRod)
        {
            var hf = layout!.Element(Style + "footer-style")?.Element(Style + "header-footer-properties");
            double altRod = 0, ant = 0;
            if (hf != null)
            {
                altRod = Med(hf, "min-height", EstilosOdf.Medida((string?)hf.Attribute(Svg + "height")) ?? 0);
                ant = (string?)hf.Attribute(Style + "dynamic-spacing") == "true" ? 0 : Med(hf, "margin-top", 0);
            }
            p.MargemInferior = mb + Math.Max(0, altRod) + Math.Max(0, ant);
        }
        // nunca deixa menos que a área útil mínima
        if (p.MargemSuperior + p.MargemInferior > alt - 36)
        {
            // When top and bottom margins together leave less than 36 points of page height, each
            // one is capped at a third of the height. For example, with height 841.9, top 500 and
            // bottom 400 sum to 900, which exceeds 805.9, so both become about 280.6.
            p.MargemSuperior = Math.Min(p.MargemSuperior, alt / 3);
            p.MargemInferior = Math.Min(p.MargemInferior, alt / 3);
        }
        return p;
    }

    // ---- troca de seção por mestre de página ----

    private void TrocarMestre(string mestre, int? numero)
    {
        // An unknown master is ignored completely, including the page number passed with it.
        // Otherwise a section with no blocks yet is reconfigured in place, and any other case
        // opens a new section marked to start on a new page.
        if (!_est.Mestres.ContainsKey(mestre))
            return;
        // aproveita a seção que ainda não recebeu conteúdo
        if (_secao.Blocos.Count == 0)
            ConfigurarSecao(_secao, mestre);
        else
        {
            _secao = new Secao { ComecaEmPaginaNova = true };
            _doc.Secoes.Add(_secao);
            ConfigurarSecao(_secao, mestre);
        }
        if (numero.HasValue)
            _secao.NumeroInicial = numero;
        _quebraPendente = false;
    }

    // ---- blocos ----

    private void ProcessarBlocos(IEnumerable<XElement> filhos, List<Bloco> destino, CtxLista? lista, bool corpo, int prof)
    {
        // Both the depth cap and the stack check are needed because nested sections, indexes and
        // unknown wrappers all recurse through this method.
        if (prof > ProfundidadeMaxima)
        {
            Aviso("Conteúdo aninhado em excesso foi ignorado.");
            return;
        }
        // Throws InsufficientExecutionStackException when little stack is left, which stops very
        // deep recursion even below the depth cap.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        foreach (var e in filhos)
        {
            var n = e.Name;
            if (n.Namespace == Text)
            {
                switch (n.LocalName)
                {
                    // A paragraph reached here is always processed without a list context, so it
                    // never gets a list label; the lista argument is passed on only to the
                    // grouping elements below.
                    case "p":
                    case "h":
                        ProcessarParagrafo(e, destino, null, false, null, corpo);
                        break;
                    case "list":
                        ProcessarLista(e, destino, null, corpo, prof + 1);
                        break;
                    case "numbered-paragraph":
                        ProcessarNumerado(e, destino, corpo);
                        break;
                    // Sections and generated indexes are flattened into the same destination; any
                    // child whose local name ends in "-source", such as a section-source or an
                    // index source, is skipped because it describes how the content was produced
                    // rather than the content itself.
                    case "section":
                    case "table-of-content":
                    case "illustration-index":
                    case "table-index":
                    case "object-index":
                    case "user-index":
                    case "alphabetical-index":
                    case "bibliography":
                    case "index-body":
                    case "index-title":
                        // índice gerado: o corpo é o conteúdo (as declarações "-source" descrevem como ele foi gerado)
                        ProcessarBlocos(e.Elements().Where(x => !x.Name.LocalName.EndsWith("-source")), destino, lista, corpo, prof + 1);
                        break;
                    // marcas de controle/metadados sem representação visual
                    case "bookmark": case "bookmark-start": case "bookmark-end":
                    case "change": case "change-start": case "change-end":
                    case "tracked-changes": case "soft-page-break": case "sequence-decls": case "user-field-decls":
                    case "variable-decls": case "dde-connection-decls": case "section-source":
                        break;
                    default:
                        // Any other text-namespace element is treated as a transparent wrapper and
                        // its children are processed in place.
                        ProcessarBlocos(e.Elements(), destino, lista, corpo, prof + 1);
                        break;
                }
            }
            else if (n == Table + "table")
                ProcessarTabela(e, destino, corpo, prof + 1);
            else if (n.Namespace == Draw)
            {
                // quadro/forma solto entre parágrafos: vira flutuante ancorado ao próximo parágrafo
                var tmp = new EstadoInline(new Paragrafo());
                // A frame between paragraphs is parsed on a throwaway paragraph using the default
                // paragraph text properties; only the floats it produces are kept and queued in
                // _pendentes for the next paragraph, while inline results such as an as-char image
                // are discarded.
                ProcessarInlineElemento(e, tmp, _est.ResolverParagrafo(null, _cab).T, prof + 1);
                _pendentes.AddRange(tmp.Par.Flutuantes);
            }
            else if (n.Namespace == Office && n.LocalName is "annotation" or "annotation-end" or "forms" or "event-listeners")
            {
                // comentários e formulários/scripts: metadado, fora da área do corpo
            }
            else if (n.Namespace == Table && n.LocalName is "named-expressions" or "calculation-settings" or "content-validations")
            {
                // metadado de células, fora da área de texto
            }
            else
                // agrupadores sem significado tipográfico: achata o conteúdo
                ProcessarBlocos(e.Elements(), destino, lista, corpo, prof + 1);
        }
    }

    /// <summary>
    /// The level is the parent level plus one, capped at 10. A sublist shares its parent's counter.
    /// A top-level list starts a new counter unless continue-list names a known id, which wins, or
    /// continue-numbering="true" finds an earlier list with the same style. For example list A with
    /// style L1 numbers 1 and 2, and a later list B with style L1 and continue-numbering continues
    /// with 3. The chosen counter is then registered under the list's id and as the latest counter
    /// for its style.
    /// </summary>
    private void ProcessarLista(XElement lista, List<Bloco> destino, CtxLista? pai, bool corpo, int prof)
    {
        if (prof > ProfundidadeMaxima)
        {
            Aviso("Lista aninhada em excesso foi ignorada.");
            return;
        }
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        // Nesting deeper than 10 stays at level 10, since the counter arrays only have slots up to
        // 10.
        var nivel = Math.Min(10, (pai?.Nivel ?? 0) + 1);
        // sublistas compartilham o contador da lista-pai; listas de topo continuam por id ou por estilo
        var estilo = (string?)lista.Attribute(Text + "style-name");
        if (string.IsNullOrEmpty(estilo))
            estilo = pai?.Estilo;
        var ctx = new CtxLista { Nivel = nivel, Estilo = estilo };
        // Sharing the parent's counter object is what makes a deeper label restart after a higher
        // level advances, because AplicarLista clears Usado for the deeper levels of the same
        // counter.
        if (pai != null)
            ctx.Cont = pai.Cont;
        else
        {
            var continuar = (string?)lista.Attribute(Text + "continue-list");
            var retomada = (string?)lista.Attribute(Text + "continue-numbering") == "true";
            if (continuar != null && _listasPorId.TryGetValue(continuar, out var porId))
                ctx.Cont = porId;
            else if (retomada && estilo != null && _ultimaPorEstilo.TryGetValue(estilo, out var ultima))
                ctx.Cont = ultima;
            // XML:id, referenciado por continue-list nas sequências seguintes
            var id = (string?)lista.Attribute(System.Xml.Linq.XNamespace.Xml + "id") ?? (string?)lista.Attribute(Text + "id");
            if (id != null)
                _listasPorId[id] = ctx.Cont;
            if (estilo != null)
                _ultimaPorEstilo[estilo] = ctx.Cont;
        }
        // Only list-item and list-header children are read. An item's text:start-value applies
        // only to its first labelled paragraph.
        foreach (var item in lista.Elements())
        {
            bool cabecalho = item.Name == Text + "list-header";
            if (item.Name != Text + "list-item" && !cabecalho)
                continue;
            int? inicio = null;
            var si = (string?)item.Attribute(Text + "start-value");
            if (si != null && int.TryParse(si, out var soi))
                inicio = soi;
            // Only the first p or h of a list-item is labelled; later paragraphs and paragraphs
            // after a nested list are continuation text with no label and no counter change. A
            // list-header gets no label at all.
            bool primeiroGerado = cabecalho; // list-header não recebe marcador
            foreach (var ch in item.Elements())
            {
                if (ch.Name == Text + "p" || ch.Name == Text + "h")
                {
                    ProcessarParagrafo(ch, destino, ctx, !primeiroGerado, inicio, corpo);
                    primeiroGerado = true;
                    inicio = null; // reinício explícito: vale só para o primeiro parágrafo do item
                }
                else if (ch.Name == Text + "list")
                {
                    ProcessarLista(ch, destino, ctx, corpo, prof + 1);
                    primeiroGerado = true;
                }
                else if (ch.Name == Text + "soft-page-break" || ch.Name == Text + "number")
                    continue;
                else
                    ProcessarBlocos([ch], destino, ctx, corpo, prof + 1);
            }
        }
    }

    // numbered-paragraph: o conteúdo é um parágrafo pleno, numerado pelo estilo de lista
    private void ProcessarNumerado(XElement e, List<Bloco> destino, bool corpo)
    {
        // The level is clamped to 1..10 and defaults to 1. The counter is looked up by
        // text:list-id in the same dictionary as list ids, so a numbered paragraph can continue a
        // text:list with that id; a missing list-id uses the empty string, so every numbered
        // paragraph without an id shares one counter.
        var nivel = int.TryParse((string?)e.Attribute(Text + "level"), out var n) ? Math.Clamp(n, 1, 10) : 1;
        var id = (string?)e.Attribute(Text + "list-id") ?? "";
        if (!_listasPorId.TryGetValue(id, out var cont))
            _listasPorId[id] = cont = new ContadorOdf();
        var ctx = new CtxLista { Nivel = nivel, Cont = cont, Estilo = (string?)e.Attribute(Text + "style-name") };
        int? inicio = int.TryParse((string?)e.Attribute(Text + "start-value"), out var soi) ? soi : null;
        foreach (var ch in e.Elements())
        {
            if (ch.Name == Text + "p" || ch.Name == Text + "h")
            {
                ProcessarParagrafo(ch, destino, ctx, true, inicio, corpo);
                break;
            }
        }
    }

    private static XElement? NivelLista(XElement? estilo, int nivel)
    {
        // Returns the level entry whose text:level matches exactly; otherwise the deepest defined
        // level below the requested one, or null. For example, with levels 1, 2 and 5 defined, a
        // request for level 4 gives level 2. Entries without a parseable level are skipped.
        if (estilo == null)
            return null;
        XElement? melhor = null;
        var melhorNivel = 0;
        foreach (var l in estilo.Elements())
        {
            if (!int.TryParse((string?)l.Attribute(Text + "level"), out var n))
                continue;
            if (n == nivel)
                return l;
            if (n < nivel && n > melhorNivel)
            {
                melhor = l;
                melhorNivel = n;
            }
        }
        return melhor;
    }

    private static string FormatoOdf(string? f, bool sinc) => f switch
    {
        null or "" => "",
        "a" => sinc ? "aa" : "a",
        "A" => sinc ? "AA" : "A",
        "i" => "i",
        "I" => "I",
        _ => "1"
    };

    /// <summary>Aplica o estilo de lista ao parágrafo: recuos pelo nível, marcador sintético e contador do nível.</summary>
    private void AplicarLista(Paragrafo par, ParOdf r, XElement? estiloLista, int nivel, ContadorOdf cont, bool rotular, int? inicio)
    {
        // Without a matching level entry, neither indents nor a label are applied. Outline level
        // styles count as numbered levels, and image bullets count as bullets.
        var nivEl = NivelLista(estiloLista, nivel);
        if (nivEl == null)
            return;
        var eNum = nivEl.Name.LocalName is "list-level-style-number" or "outline-level-style";
        var eBullet = nivEl.Name.LocalName is "list-level-style-bullet" or "list-level-style-image";
        var pListaLvl = nivEl.Element(Style + "list-level-properties");
        var lblFollow = "listtab"; double? tabPos = null; // posição do tab após o rótulo em pt, se houver
        // o recuo vem no parágrafo; o estilo de lista aplica onde o parágrafo não fez valor direto
        if (pListaLvl != null)
        {
            // In label-alignment mode the level supplies the left and first-line indents unless
            // the paragraph set an indent directly, and also the separator after the label and an
            // optional tab stop; a missing label-followed-by counts as "listtab".
            if ((string?)pListaLvl.Attribute(Text + "list-level-position-and-space-mode") == "label-alignment")
            {
                var la = pListaLvl.Element(Style + "list-level-label-alignment");
                if (la != null)
                {
                    lblFollow = (string?)la.Attribute(Text + "label-followed-by") ?? "listtab";
                    tabPos = EstilosOdf.Medida((string?)la.Attribute(Text + "list-tab-stop-position"));
                    if (!r.RecuoDireto)
                    {
                        par.Props.RecuoEsquerdo = EstilosOdf.Medida((string?)la.Attribute(Fo + "margin-left")) ?? par.Props.RecuoEsquerdo;
                        par.Props.RecuoPrimeiraLinha = EstilosOdf.Medida((string?)la.Attribute(Fo + "text-indent")) ?? par.Props.RecuoPrimeiraLinha;
                    }
                }
            }
            else
            {
                // In the older spacing mode, space-before and min-label-width are added to the
                // existing left indent and the first line hangs back by min-label-width, even when
                // the paragraph has a direct indent. For example, 18 and 18 on a paragraph with no
                // indent give a left indent of 36 and a first line of -18, so the label starts at
                // 18.
                var antes = EstilosOdf.Medida((string?)pListaLvl.Attribute(Text + "space-before")) ?? 0;
                var min = EstilosOdf.Medida((string?)pListaLvl.Attribute(Text + "min-label-width")) ?? 0;
                par.Props.RecuoEsquerdo += antes + min;
                par.Props.RecuoPrimeiraLinha = -min;
            }
        }
        // A continuation paragraph returns before any counter change, so it never advances the
        // numbering; a first-line indent of 0 lines its text up with the item's text.
        if (!rotular)
        {
            par.Props.RecuoPrimeiraLinha = 0; // continuação de item: borda na mesma coluna do recuo
            return;
        }
        // formata o rótulo pelo estilo de lista, promovendo/reiniciando os contadores dos níveis
        var rotulo = "";
        // Counter update for numbered levels: an explicit start value wins, the first use of a
        // level takes the level's start-value or 1, and later uses add 1. Every deeper level is
        // then marked unused, for bullets too. For example, after 1, 1.1 and 1.2, a level-1 item
        // gives 2 and the next level-2 item starts again at "2.1".
        var nivelIdx = Math.Clamp(nivel, 1, 10);
        if (eNum || eBullet)
        {
            if (eNum)
            {
                var ini = int.TryParse((string?)nivEl.Attribute(Text + "start-value"), out var si) ? si : 1;
                if (inicio.HasValue)
                    cont.C[nivelIdx] = inicio.Value;
                else if (!cont.Usado[nivelIdx])
                    cont.C[nivelIdx] = ini;
                else
                    cont.C[nivelIdx]++;
                cont.Usado[nivelIdx] = true;
            }
            // mais profundo reinicia do seu valor no próximo uso
            for (var l = nivelIdx + 1; l < cont.Usado.Length; l++)
                cont.Usado[l] = false;
        }
        var prefixo = (string?)nivEl.Attribute(Style + "num-prefix") ?? "";
        var sufixo = (string?)nivEl.Attribute(Style + "num-suffix") ?? "";
        // The label is prefix, composed number and suffix; with an empty format only the prefix
        // and suffix remain.
        if (eNum)
        {
            var fmt = FormatoOdf((string?)nivEl.Attribute(Style + "num-format"), (string?)nivEl.Attribute(Style + "num-letter-sync") == "true");
            if (fmt.Length > 0)
            {
                // display-levels is clamped to 1..current level and selects that many levels
                // ending at the current one. Higher levels with no number format are skipped, and
                // an unused higher level shows its start-value or 1. Parts are always joined with
                // '.'. For example display-levels 3 at level 3 with counters 2, 1 and 4 gives
                // "2.1.4".
                var mostrar = int.TryParse((string?)nivEl.Attribute(Text + "display-levels"), out var dl) ? Math.Clamp(dl, 1, nivelIdx) : 1;
                var sb = new StringBuilder();
                for (var l = nivelIdx - mostrar + 1; l <= nivelIdx; l++)
                {
                    var f = fmt;
                    if (l != nivelIdx)
                    {
                        var nv = NivelLista(estiloLista, l);
                        f = FormatoOdf((string?)nv?.Attribute(Style + "num-format"), (string?)nv?.Attribute(Style + "num-letter-sync") == "true");
                        if (f.Length == 0) continue; // entrada sem número não entra na composição
                    }
                    var val = cont.Usado[l] ? cont.C[l]
                        : int.TryParse((string?)NivelLista(estiloLista, l)?.Attribute(Text + "start-value"), out var s0) ? s0 : 1;
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(LeitoresComum.Numerar(val, f));
                }
                rotulo = prefixo + sb + sufixo;
            }
            else
                rotulo = prefixo + sufixo;
        }
        else if (nivEl.Name.LocalName == "list-level-style-bullet")
            rotulo = (string?)nivEl.Attribute(Text + "bullet-char") ?? "•";
        else if (nivEl.Name.LocalName == "list-level-style-image")
            rotulo = "•";
        // An empty label attaches nothing to the paragraph, although the indents set above stay in
        // place.
        if (rotulo.Length == 0)
            return;
        // The label formatting starts from the paragraph's text properties, resolved through the
        // level's text:style-name, then cloned so the shared style object is not changed; the link
        // is removed and the level's own text-properties are applied on top.
        var t = _est.ResolverTexto(r.T, (string?)nivEl.Attribute(Text + "style-name"), _cab).Clonar();
        t.Link = null;
        var pTexto = nivEl.Element(Style + "text-properties");
        if (pTexto != null)
            _est.AplicarTexto(pTexto, t);
        // Labels in a symbol font, or with characters from U+F000 to U+F0FF, are remapped by
        // MapearSimbolo and then drawn in the paragraph's font instead of the symbol font.
        if (LeitoresComum.FonteSimbolo(t.Fonte) || rotulo.Any(c => c >= 0xF000 && c <= 0xF0FF))
        {
            rotulo = LeitoresComum.MapearSimbolo(rotulo, t.Fonte);
            t.Fonte = r.T.Fonte;
        }
        // The label is never underlined. The separator is a space for "space", nothing for
        // "nothing", and a tab for "listtab" or any other value.
        t.Sublinhado = false;
        par.RotuloLista = rotulo + (lblFollow == "space" ? " " : lblFollow == "nothing" ? "" : "\t");
        par.PropsRotulo = t;
        // o tab após o rótulo posiciona o texto onde o label-alignment pediu: vira parada do parágrafo se
        // for mais à direita que o recuo
        if (tabPos.HasValue && lblFollow == "listtab")
        {
            // The list tab stop is added only when it lies more than half a point past where the
            // first line starts. For example, a left indent of 36 and a first line of -18 start at
            // 18, so a tab at 36 is added.
            var tp = tabPos.Value;
            if (tp > par.Props.RecuoEsquerdo + par.Props.RecuoPrimeiraLinha + 0.5)
                par.Props.Tabulacoes.Add(new Tabulacao(tp, TipoTabulacao.Esquerda, '\0'));
        }
    }

    /// <summary>
    /// For body content a master page named by the paragraph style switches sections first, and the
    /// destination is then forced to the current section's blocks whatever list was passed in,
    /// because the section may just have changed.
    /// </summary>
    private void ProcessarParagrafo(XElement el, List<Bloco> destino, CtxLista? lista, bool rotular, int? inicio, bool corpo)
    {
        var estiloPar = (string?)el.Attribute(Text + "style-name");
        var r = _est.ResolverParagrafo(estiloPar, _cab);
        if (corpo)
        {
            // mestre de página no estilo do parágrafo: parágrafo de abertura de capítulo, etc.
            if (r.Mestre != null)
                TrocarMestre(r.Mestre, r.NumeroPagina);
            destino = _secao.Blocos;
        }
        // Both property sets are cloned so that later changes, such as list indents, tab stops and
        // the page break flag, do not alter the resolved style that other paragraphs share.
        var par = new Paragrafo { Props = r.P.Clonar(), PropsMarca = r.T.Clonar() };
        par.PropsMarca.Link = null;
        // A break left pending by the previous paragraph or table is applied here and consumed.
        if (_quebraPendente)
        {
            par.Props.QuebraPaginaAntes = true;
            _quebraPendente = false;
        }
        // When the style switched to a new master and the section is still empty, the page break
        // before is removed, including one that came from the style itself, because the new
        // section already starts on a new page.
        if (corpo && r.Mestre != null && _secao.Blocos.Count == 0)
            par.Props.QuebraPaginaAntes = false; // página inicial após a troca de seção

        var st = new EstadoInline(par);
        ProcessarInline(el, st, r.T, 0);
        // espaço do colapso de brancos antes de uma quebra ou do fim do parágrafo não é visível: sai
        if (par.Itens.Count > 0 && par.Itens[^1] is Trecho tEsp && st.EspacoAnterior && tEsp.Texto.EndsWith(' ') && tEsp.Texto.Length > 0)
        {
            // Only a space made by whitespace collapsing is trimmed at the end of the paragraph;
            // text:s spaces set EspacoAnterior to false, so they stay. A run reduced to nothing is
            // removed from the items.
            tEsp.Texto = tEsp.Texto[..^1];
            if (tEsp.Texto.Length == 0)
                par.Itens.RemoveAt(par.Itens.Count - 1);
        }

        // parágrafo dentro de lista: recuos do estilo e marcador do nível
        if (lista != null)
        {
            // The list's own style takes precedence; the paragraph style's list style is used only
            // when the list context names none.
            var ln = _est.BuscarLista(lista.Estilo ?? r.EstiloLista, _cab);
            AplicarLista(par, r, ln, lista.Nivel, lista.Cont, rotular, inicio);
        }
        // cabeçalho com numeração de capítulo: o rótulo vem do estilo de contorno, no nível do outline-level
        else if (el.Name == Text + "h" && _est.Contorno != null && (string?)el.Attribute(Text + "is-list-header") != "true")
        {
            // A heading outside a list is numbered through the outline style unless it is marked
            // as a list header. The level comes from text:outline-level, else from the paragraph
            // style, and a level below 1 gets no label. A restart value applies only when
            // restart-numbering is "true" and start-value parses.
            var nv = int.TryParse((string?)el.Attribute(Text + "outline-level"), out var o) ? o : r.NivelContorno;
            if (nv >= 1)
            {
                int? ini = (string?)el.Attribute(Text + "restart-numbering") == "true"
                    && int.TryParse((string?)el.Attribute(Text + "start-value"), out var vi) ? vi : null;
                AplicarLista(par, r, _est.Contorno, Math.Min(nv, 10), _contorno, true, ini);
            }
        }

        // posições de tab do estilo são relativas ao recuo de texto do parágrafo (quando há a flag)
        var baseTab = _est.TabsRelativas ? par.Props.RecuoEsquerdo : 0;
        // Style tab stops are added after the list indents are settled, so with the relative-tabs
        // flag a tab at 36 on a paragraph indented by 18 lands at 54. Sorting keeps the list tab
        // stop and the style tab stops in order of position.
        par.Props.Tabulacoes.AddRange(r.Tabs.Select(t => t with { Posicao = t.Posicao + baseTab }));
        if (par.Props.Tabulacoes.Count > 1)
            par.Props.Tabulacoes.Sort((a, b) => a.Posicao.CompareTo(b.Posicao));

        // quadros soltos antes deste parágrafo ficam ancorados nele
        if (_pendentes.Count > 0)
        {
            // Queued frames go in front of any floats produced by this paragraph's own content, so
            // earlier frames stay first.
            par.Flutuantes.InsertRange(0, _pendentes);
            _pendentes.Clear();
        }
        destino.Add(par);
        // A break after this paragraph waits in _quebraPendente for the next paragraph or table.
        if (r.QuebraDepois)
            _quebraPendente = true;
    }

    // ---- inline ----

    private void AdicionarTexto(EstadoInline st, string s, PropsTexto t, bool literal)
    {
        // Literal text, such as text:s spaces or a note citation, is added exactly as given and
        // leaves EspacoAnterior false, so a following space is not collapsed. Other text turns
        // each space, tab, CR or LF into one space only when no space came right before, and
        // EspacoAnterior carries across calls and nodes. For example "a \n  b" becomes "a b", and
        // " x" at the start of a paragraph becomes "x".
        if (s.Length == 0)
            return;
        string texto;
        if (literal)
        {
            texto = s;
            st.EspacoAnterior = false;
        }
        else
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch is ' ' or '\t' or '\n' or '\r')
                {
                    if (!st.EspacoAnterior)
                    {
                        sb.Append(' ');
                        st.EspacoAnterior = true;
                    }
                }
                else
                {
                    sb.Append(ch);
                    st.EspacoAnterior = false;
                }
            }
            texto = sb.ToString();
        }
        if (texto.Length == 0)
            return;
        var partes = st.Par.Itens;
        // Text joins the previous run only when the last item is a Trecho made with the same
        // PropsTexto object; otherwise a new Trecho with a cloned copy starts. Tabs, breaks,
        // fields and images reset UltimaFonte to force a new run after them.
        if (partes.Count > 0 && partes[^1] is Trecho anterior && (object?)st.UltimaFonte == t)
            anterior.Texto += texto;
        else
        {
            partes.Add(new Trecho(texto, t.Clonar()));
            st.UltimaFonte = t;
        }
    }

    /// <summary>
    /// Text nodes go through whitespace collapsing and child elements go to
    /// ProcessarInlineElemento; other node types, such as comments, are skipped.
    /// </summary>
    private void ProcessarInline(XElement el, EstadoInline st, PropsTexto t, int prof)
    {
        if (prof > ProfundidadeMaxima)
        {
            Aviso("Formatação aninhada em excesso foi ignorada.");
            return;
        }
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        foreach (var no in el.Nodes())
        {
            if (no is XText txt)
                AdicionarTexto(st, txt.Value, t, false);
            else if (no is XElement fe)
                ProcessarInlineElemento(fe, st, t, prof + 1);
        }
    }

    private void ProcessarInlineElemento(XElement e, EstadoInline st, PropsTexto t, int prof)
    {
        var n = e.Name;
        var par = st.Par;
        if (n.Namespace == Text)
        {
            switch (n.LocalName)
            {
                // A span resolves its own style on top of the inherited text properties, which its
                // children then inherit.
                case "span":
                    ProcessarInline(e, st, _est.ResolverTexto(t, (string?)e.Attribute(Text + "style-name"), _cab), prof);
                    return;
                // The link target is set on a clone, and set again after the link's own style is
                // resolved, so resolving the style cannot drop the href.
                case "a":
                    var ta = t.Clonar();
                    ta.Link = (string?)e.Attribute(XLink + "href");
                    var estA = (string?)e.Attribute(Text + "style-name");
                    var baseA = string.IsNullOrEmpty(estA) ? ta : _est.ResolverTexto(ta, estA, _cab).Clonar();
                    baseA.Link = ta.Link;
                    ProcessarInline(e, st, baseA, prof);
                    return;
                case "s":
                    // The space count is clamped to 1..10000, with 1 when missing or unparseable,
                    // and the spaces are added literally so they are not collapsed.
                    var c = int.TryParse((string?)e.Attribute(Text + "c"), out var q) ? Math.Clamp(q, 1, 10000) : 1;
                    AdicionarTexto(st, new string(' ', c), t, true);
                    return;
                case "tab":
                    par.Itens.Add(new Tab { Props = t.Clonar() });
                    st.UltimaFonte = null;
                    st.EspacoAnterior = false;
                    return;
                case "line-break":
                    // Items that are not text clear UltimaFonte so later text starts a new run.
                    // After a line break EspacoAnterior is true, so whitespace that follows it is
                    // dropped.
                    par.Itens.Add(new QuebraLinha());
                    st.UltimaFonte = null;
                    st.EspacoAnterior = true; // espaço colapsado antes de uma quebra é omitido
                    return;
                case "page-number":
                    par.Itens.Add(new Campo { Tipo = TipoCampo.Pagina, Props = t.Clonar() });
                    st.UltimaFonte = null;
                    st.EspacoAnterior = false;
                    return;
                case "page-count":
                    par.Itens.Add(new Campo { Tipo = TipoCampo.TotalPaginas, Props = t.Clonar() });
                    st.UltimaFonte = null;
                    st.EspacoAnterior = false;
                    return;
                case "note":
                    // The note body is left out and only the citation is added, as literal
                    // superscript text; the counter feeds the warning at the end of Converter.
                    _notas++;
                    var cit = e.Element(Text + "note-citation");
                    if (cit != null)
                    {
                        var tn = t.Clonar();
                        tn.Posicao = PosicaoVertical.Sobrescrito;
                        AdicionarTexto(st, cit.Value, tn, true);
                        st.UltimaFonte = null;
                    }
                    return;
                case "ruby":
                    var baseRuby = e.Element(Text + "ruby-base");
                    if (baseRuby != null)
                        ProcessarInline(baseRuby, st, t, prof);
                    return;
                // marcadores e metadados de revisão/índice sem representação visual
                case "change": case "change-start": case "change-end":
                case "bookmark": case "bookmark-start": case "bookmark-end":
                case "reference-mark": case "reference-mark-start": case "reference-mark-end":
                case "toc-mark": case "toc-mark-start": case "toc-mark-end":
                case "user-index-mark": case "user-index-mark-start": case "user-index-mark-end":
                case "alphabetical-index-mark": case "alphabetical-index-mark-start": case "alphabetical-index-mark-end":
                case "tracked-changes": case "soft-page-break": case "number": case "hidden-paragraph":
                    return;
                case "hidden-text":
                    // Hidden text is shown only when text:is-hidden is exactly "false", and then
                    // its string-value attribute is added literally; in every other case nothing
                    // is added.
                    if ((string?)e.Attribute(Text + "is-hidden") == "false") // revela o texto
                        AdicionarTexto(st, (string?)e.Attribute(Text + "string-value") ?? "", t, true);
                    return;
                case "h":
                case "p":
                    // parágrafo/título inline: o conteúdo entra no parágrafo atual
                    ProcessarInline(e, st, t, prof);
                    return;
                default:
                    break;
            }
        }
        else if (n.Namespace == Office)
        {
            if (n.LocalName is "annotation" or "annotation-end") // comentário: não é conteúdo do documento
                return;
        }
        else if (n.Namespace == Draw)
        {
            switch (n.LocalName)
            {
                case "frame":
                    ProcessarFrame(e, st, t, prof);
                    return;
                case "a": // link envolvendo quadros/forma
                    ProcessarInline(e, st, t, prof);
                    return;
                case "g": // agrupamento: processa cada elemento do grupo
                    // Groups call ProcessarInlineElemento directly, bypassing the depth check in
                    // ProcessarInline, so they check depth and stack themselves.
                    if (prof > ProfundidadeMaxima)
                    {
                        Aviso("Formatação aninhada em excesso foi ignorada.");
                        return;
                    }
                    System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
                    foreach (var filho in e.Elements())
                        ProcessarInlineElemento(filho, st, t, prof + 1);
                    return;
                default:
                    Aviso("Formas de desenho (linhas, retângulos, formas personalizadas) foram ignoradas.");
                    return;
            }
        }
        else if (n.Namespace == Table && n.LocalName == "table")
        {
            Aviso("Tabela em posição inesperada foi ignorada.");
            return;
        }
        // Anything not handled above, including other elements from the Office namespace, is
        // treated as a wrapper whose content is processed with the same text properties.
        ProcessarInline(e, st, t, prof);
    }

    private byte[]? ImagemDe(XElement img)
    {
        var inline = img.Element(Office + "binary-data");
        if (inline != null)
        {
            // Embedded office:binary-data is used before any link; invalid base64 gives a warning
            // and null.
            try { return Convert.FromBase64String(inline.Value); }
            catch (FormatException) { Aviso("Imagem com dados base64 inválidos foi ignorada."); return null; }
        }
        var href = (string?)img.Attribute(XLink + "href");
        if (string.IsNullOrEmpty(href))
            return null;
        // A link containing "://" counts as external and is not loaded.
        if (href.Contains("://"))
        {
            Aviso("Imagens vinculadas externamente (não incorporadas) foram ignoradas.");
            return null;
        }
        try
        {
            // The link is tried percent-decoded first, so "Pictures/a%20b.png" finds "Pictures/a
            // b.png", and as written second. A damaged entry gives a warning, while an oversized
            // part still raises the error from LerEntrada.
            var dados = LerEntrada(Uri.UnescapeDataString(href)) ?? LerEntrada(href);
            if (dados == null)
            {
                Aviso("Imagem não encontrada no pacote: " + href);
                return null;
            }
            return dados;
        }
        catch (InvalidDataException) { Aviso("Imagem corrompida no pacote: " + href); return null; }
    }

    /// <summary>Bytes da primeira imagem utilizável de um quadro: vários draw:image cobrem alternativas (ex.: WMF e PNG).</summary>
    private byte[]? ImagemDoQuadro(XElement fr)
    {
        // The first draw:image whose bytes LeitoresComum.TipoImagem recognises wins, so a frame
        // with an SVG followed by a PNG fallback gives the PNG. The warning is raised when there
        // were images but none was usable, or when the frame holds an embedded object.
        bool temImagem = false;
        foreach (var img in fr.Elements(Draw + "image"))
        {
            temImagem = true;
            var dados = ImagemDe(img);
            if (dados != null && LeitoresComum.TipoImagem(dados) != null)
                return dados;
        }
        if (temImagem || fr.Element(Draw + "object") != null || fr.Element(Draw + "object-ole") != null)
            Aviso("Imagens em formato não suportado (SVG, WMF, EMF, objetos OLE) foram ignoradas.");
        return null;
    }

    /// <summary>
    /// The anchor defaults to "paragraph". Width and height fall back from svg to fo:min-*
    /// attributes, and the description comes from svg:title, then svg:desc, then draw:name.
    /// </summary>
    private void ProcessarFrame(XElement fr, EstadoInline st, PropsTexto t, int prof)
    {
        var ancora = (string?)fr.Attribute(Text + "anchor-type") ?? "paragraph";
        var larg = EstilosOdf.Medida((string?)fr.Attribute(Svg + "width")) ?? EstilosOdf.Medida((string?)fr.Attribute(Fo + "min-width"));
        var alt = EstilosOdf.Medida((string?)fr.Attribute(Svg + "height")) ?? EstilosOdf.Medida((string?)fr.Attribute(Fo + "min-height"));
        var dados = ImagemDoQuadro(fr);
        var caixa = fr.Element(Draw + "text-box");
        var desc = (fr.Element(Svg + "title")?.Value ?? fr.Element(Svg + "desc")?.Value)?.Trim();
        if (string.IsNullOrEmpty(desc))
            desc = (string?)fr.Attribute(Draw + "name");

        // imagem no fluxo do texto (character): entra no parágrafo como inline, dimensionada pelo quadro
        if (ancora == "as-char")
        {
            // An as-char image becomes an inline item; a width or height that is missing or not
            // positive is replaced by the image's natural size. When there is no usable image but
            // there is a text box, the box's paragraphs are merged into this paragraph, separated
            // by line breaks, with their floats carried along.
            if (dados != null)
            {
                var (wn, hn) = LeitoresComum.TamanhoNatural(dados);
                st.Par.Itens.Add(new ImagemInline
                {
                    Dados = dados,
                    Largura = larg > 0 ? larg.Value : wn,
                    Altura = alt > 0 ? alt.Value : hn,
                    Descricao = desc
                });
                st.UltimaFonte = null;
                st.EspacoAnterior = false;
            }
            else if (caixa != null)
            {
                // caixa de texto no fluxo: o texto interno também vale como inline
                var blocosCaixa = new List<Bloco>();
                // The text box is parsed outside body mode, so it cannot switch master pages or
                // send blocks to the section.
                ProcessarBlocos(caixa.Elements(), blocosCaixa, null, false, prof + 1);
                var primeiro = true;
                foreach (var pb in blocosCaixa.OfType<Paragrafo>())
                {
                    if (!primeiro)
                        st.Par.Itens.Add(new QuebraLinha());
                    st.Par.Itens.AddRange(pb.Itens);
                    st.Par.Flutuantes.AddRange(pb.Flutuantes);
                    primeiro = false;
                }
                st.UltimaFonte = null;
            }
            return;
        }

        // Frames anchored any other way become floats only when they have a usable image or a text
        // box; anything else is dropped without a warning.
        if (dados == null && caixa == null)
            return; // fora do modelo: linha, retângulo, forma personalizada

        var flut = CriarFlutuante(fr, ancora);
        if (dados != null)
        {
            flut.Imagem = dados;
            var (wn, hn) = LeitoresComum.TamanhoNatural(dados);
            flut.Largura = larg > 0 ? larg.Value : wn;
            flut.Altura = alt > 0 ? alt.Value : hn;
        }
        else
        {
            var blocos = new List<Bloco>();
            // caixa de texto é conteúdo à parte: não herda quebra pendente nem flutuantes de fora
            var quebraFora = _quebraPendente;
            // Pending break and queued frames from the surrounding flow are set aside while the
            // box is parsed and put back afterwards, so the box's content neither consumes them
            // nor leaves its own behind.
            _quebraPendente = false;
            var fora = _pendentes.ToList();
            _pendentes.Clear();
            ProcessarBlocos(caixa!.Elements(), blocos, null, false, prof + 1);
            // Frames queued inside the box are anchored to the box's first paragraph.
            foreach (var pend in _pendentes) // flutuante dentro de flutuante: âncora vira o primeiro parágrafo da caixa
                blocos.OfType<Paragrafo>().FirstOrDefault()?.Flutuantes.Add(pend);
            _pendentes.Clear();
            _pendentes.AddRange(fora);
            _quebraPendente = quebraFora;
            flut.Conteudo = blocos;
            // A text box without a width is 144 points wide; without a positive height it gets 14
            // points per block, at least 14, so 3 blocks give 42.
            flut.Largura = larg ?? 144;
            flut.Altura = alt ?? 0;
            if (flut.Altura <= 0)
                flut.Altura = Math.Max(14, blocos.Count * 14);
        }
        st.Par.Flutuantes.Add(flut);
    }

    // propriedades de quadro ODF nos estilos graphic, na ordem da herança (cada valor sobrepõe o do pai)
    private struct PropsGraficas { public Dictionary<XName, string> props; }

    /// <summary>
    /// Returns the merged value for the namespace and local name, or the default when no style in
    /// the chain set it.
    /// </summary>
    private static string PropGrafica(XNamespace ns, string n, string padrao, ref PropsGraficas a)
        => a.props.TryGetValue(ns + n, out var v) ? v : padrao;

    private Flutuante CriarFlutuante(XElement fr, string ancora)
    {
        var flut = new Flutuante();
        var a = new PropsGraficas { props = [] };
        // graphic-properties from each style in the chain are merged in the order Cadeia returns
        // them, each later value replacing an earlier one, with values trimmed.
        foreach (var st in _est.Cadeia("graphic", (string?)fr.Attribute(Draw + "style-name"), _cab, true))
        {
            var gp = st.Element(Style + "graphic-properties");
            if (gp != null)
                foreach (var at in gp.Attributes())
                    a.props[at.Name] = at.Value.Trim();
        }
        var emPagina = ancora == "page";
        var wrap = PropGrafica(Style, "wrap", "none", ref a);
        var through = PropGrafica(Style, "run-through", "foreground", ref a);
        // A frame sits behind the text only for wrap="run-through" with run-through="background";
        // every other wrap value, the default "none" included, pushes text aside.
        flut.AtrasDoTexto = wrap == "run-through" && through == "background";
        flut.EmpurraTexto = wrap != "run-through";
        // The default reference is the page for page-anchored frames and the paragraph otherwise.
        // Horizontally "page", "page-start-margin" and "page-end-margin" map to page,
        // "page-content" to margin, and anything else to column; vertically "page" maps to page,
        // "page-content" to margin, and anything else to paragraph.
        var referH = PropGrafica(Style, "horizontal-rel", emPagina ? "page" : "paragraph", ref a);
        var referV = PropGrafica(Style, "vertical-rel", emPagina ? "page" : "paragraph", ref a);
        flut.RefX = referH is "page" or "page-start-margin" or "page-end-margin" ? ReferenciaHorizontal.Pagina
            : referH == "page-content" ? ReferenciaHorizontal.Margem : ReferenciaHorizontal.Coluna;
        flut.RefY = referV == "page" ? ReferenciaVertical.Pagina
            : referV == "page-content" ? ReferenciaVertical.Margem : ReferenciaVertical.Paragrafo;
        // svg:x and svg:y default to 0; alignment stays null for "from-left", "from-top" and
        // unknown values, while "inside" and "outside" map to left and right.
        flut.X = EstilosOdf.Medida((string?)fr.Attribute(Svg + "x")) ?? 0;
        flut.Y = EstilosOdf.Medida((string?)fr.Attribute(Svg + "y")) ?? 0;
        switch (PropGrafica(Style, "horizontal-pos", "from-left", ref a))
        {
            case "left": case "inside": flut.AlinhamentoX = "left"; break;
            case "center": flut.AlinhamentoX = "center"; break;
            case "right": case "outside": flut.AlinhamentoX = "right"; break;
            default: flut.AlinhamentoX = null; break;
        }
        switch (PropGrafica(Style, "vertical-pos", "from-top", ref a))
        {
            case "top": flut.AlinhamentoY = "top"; break;
            case "middle": flut.AlinhamentoY = "center"; break;
            case "bottom": flut.AlinhamentoY = "bottom"; break;
            default: flut.AlinhamentoY = null; break;
        }
        // preenchimento/contorno (formas com texto, molduras com fundo)
        if (PropGrafica(Draw, "fill", "", ref a) == "solid")
            flut.Preenchimento = Cor.DeHex(PropGrafica(Draw, "fill-color", "", ref a));
        else
        {
            // Without a solid draw:fill, the fill falls back to fo:background-color, which is
            // skipped when empty or "transparent".
            var bg = PropGrafica(Fo, "background-color", "", ref a);
            if (bg.Length > 0 && bg != "transparent")
                flut.Preenchimento = Cor.DeHex(bg);
        }
        // A solid or dashed draw:stroke gives a line whose width defaults to 0.75 points, also
        // when not positive, and whose colour defaults to black; otherwise fo:border, when
        // present, is parsed by EstilosOdf.Borda.
        var stroke = PropGrafica(Draw, "stroke", "", ref a);
        if (stroke is "solid" or "dash")
        {
            var espessura = EstilosOdf.Medida(PropGrafica(Svg, "stroke-width", "", ref a)) ?? 0.75;
            flut.Contorno = new Linha(espessura <= 0 ? 0.75 : espessura,
                Cor.DeHex(PropGrafica(Svg, "stroke-color", "", ref a)) ?? Cor.Preto, stroke == "dash" ? EstiloLinha.Tracejada : EstiloLinha.Simples);
        }
        else
        {
            var fb = PropGrafica(Fo, "border", "", ref a);
            if (fb.Length > 0)
                flut.Contorno = EstilosOdf.Borda(fb);
        }
        return flut;
    }

    // ---- tabelas ----

    private void ProcessarTabela(XElement tbl, List<Bloco> destino, bool corpo, int prof)
    {
        // In body mode a master page named by the table style switches sections first, and the
        // table then goes to the current section's blocks.
        if (prof > ProfundidadeMaxima)
        {
            Aviso("Tabela aninhada em excesso foi ignorada.");
            return;
        }
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        var tab = new Tabela();
        var ts = _est.Buscar("table", (string?)tbl.Attribute(Table + "style-name"), _cab);
        var pt = ts?.Element(Style + "table-properties");
        if (corpo)
        {
            var mestreT = (string?)ts?.Attribute(Style + "master-page-name");
            if (!string.IsNullOrEmpty(mestreT))
                TrocarMestre(mestreT, null);
            destino = _secao.Blocos;
        }
        // The text area width is taken from the current section after any master switch, so a new
        // page layout already applies.
        var larguraArea = _secao.Pagina.Largura - _secao.Pagina.MargemEsquerda - _secao.Pagina.MargemDireita;
        double larguraAbs = 0;
        // A break pending from the previous block is taken over here and later added as a separate
        // break block before the table; break-before on the table style has the same effect, and
        // break-after leaves a new pending break.
        var quebraAntes = _quebraPendente;
        _quebraPendente = false;
        if (pt != null)
        {
            larguraAbs = EstilosOdf.Medida((string?)pt.Attribute(Style + "width")) ?? 0;
            var rel = (string?)pt.Attribute(Style + "rel-width");
            // rel-width in percent becomes a fraction clamped to 0..1, so "50%" gives 0.5; values
            // without '%' are ignored.
            if (rel != null && rel.EndsWith('%') && EstilosOdf.Num(rel[..^1]) is double pr)
                tab.LarguraPercentual = Math.Clamp(pr / 100, 0, 1);
            var alinh = (string?)pt.Attribute(Table + "align");
            tab.Alinhamento = alinh == "center" ? Alinhamento.Centro : alinh == "right" ? Alinhamento.Direita : Alinhamento.Esquerda;
            // The left indent is read only for tables aligned left, aligned to the margins, or
            // with no alignment.
            if (alinh is null or "left" or "margins")
                tab.Recuo = EstilosOdf.Medida((string?)pt.Attribute(Fo + "margin-left")) ?? 0;
            if ((string?)pt.Attribute(Fo + "break-before") == "page")
                quebraAntes = true;
            if ((string?)pt.Attribute(Fo + "break-after") == "page")
                _quebraPendente = true;
            // alinhada entre as margens sem largura definida: ocupa o espaço restante
            if (alinh == "margins" && larguraAbs <= 0)
                larguraAbs = larguraArea - tab.Recuo - (EstilosOdf.Medida((string?)pt.Attribute(Fo + "margin-right")) ?? 0);
        }
        // A margins-aligned table without a width fills the text area less its side margins, so a
        // 481.9 area with margins of 10 and 10 gives 461.9; only a positive width becomes the
        // preferred width.
        if (larguraAbs > 0)
            tab.LarguraPreferida = larguraAbs;

        var larguras = new List<double>();
        var relativas = new List<double>();
        // Each declared column adds its absolute width and its relative weight, repeated up to
        // 1024 times and never past 1024 columns in total. Relative widths such as "5454*" are
        // weights, not percentages. Column groups are read recursively.
        void LerColunas(XElement pai)
        {
            foreach (var c in pai.Elements())
            {
                if (c.Name == Table + "table-column")
                {
                    var rep = int.TryParse((string?)c.Attribute(Table + "number-columns-repeated"), out var r) ? Math.Clamp(r, 1, 1024) : 1;
                    var cs = EstilosOdf.Medida((string?)_est.Buscar("table-column", (string?)c.Attribute(Table + "style-name"), _cab)
                        ?.Element(Style + "table-column-properties")?.Attribute(Style + "column-width")) ?? 0;
                    var rel = (string?)_est.Buscar("table-column", (string?)c.Attribute(Table + "style-name"), _cab)
                        ?.Element(Style + "table-column-properties")?.Attribute(Style + "rel-column-width");
                    // rel-column-width usa valores relativos (ex.: "5454*"), não percentuais
                    var proporcao = rel != null ? EstilosOdf.Num(rel.TrimEnd('*')) ?? 0 : 0;
                    // Both lists always grow together, so an index refers to the same column in
                    // each.
                    for (var i = 0; i < rep && larguras.Count < 1024; i++)
                    {
                        larguras.Add(cs);
                        relativas.Add(proporcao);
                    }
                }
                else if (c.Name.Namespace == Table && c.Name.LocalName is "table-columns" or "table-header-columns" or "table-column-group")
                    LerColunas(c);
            }
        }
        LerColunas(tbl);

        // linhas, com repetição; cabeçalhos repetidos marcados (continuam no topo das páginas seguintes)
        var linhas = new List<(XElement L, bool Cab)>();
        void LerLinhas(XElement pai, bool cab, int d)
        {
            // Rows are collected through at most 8 levels of row groups. Rows inside
            // table-header-rows are marked as header rows, repeats are clamped to 1..1000, and no
            // more than 100000 rows are collected in total.
            if (d > 8) return;
            foreach (var c in pai.Elements())
            {
                if (c.Name == Table + "table-row")
                {
                    var rep = int.TryParse((string?)c.Attribute(Table + "number-rows-repeated"), out var r) ? Math.Clamp(r, 1, 1000) : 1;
                    for (var i = 0; i < rep && linhas.Count < 100000; i++)
                        linhas.Add((c, cab));
                }
                else if (c.Name == Table + "table-header-rows")
                    LerLinhas(c, true, d + 1);
                else if (c.Name.Namespace == Table && c.Name.LocalName is "table-rows" or "table-row-group")
                    LerLinhas(c, cab, d + 1);
            }
        }
        LerLinhas(tbl, false, 0);

        // For each grid column, the remaining number of rows a vertical merge still covers and the
        // column span of the cell that started it.
        var ocupadas = new Dictionary<int, (int Restantes, int Mescla)>(); // coluna -> células verticalmente mescladas restantes
        var margensDefinidas = false;
        int colMax = 0, celulas = 0;

        foreach (var (xl, cab) in linhas)
        {
            // The cell total is checked before each row, so the table stops at the first row after
            // the total passes 200000 and later rows are dropped.
            if (celulas > 200000)
            {
                Aviso("Tabela grande demais foi truncada.");
                break;
            }
            var lin = new LinhaTabela { Cabecalho = cab };
            var lt = _est.Buscar("table-row", (string?)xl.Attribute(Table + "style-name"), _cab);
            var plin = lt?.Element(Style + "table-row-properties");
            if (plin != null)
            {
                // A positive fixed row height makes the height exact; otherwise a positive minimum
                // height is used.
                var fixa = EstilosOdf.Medida((string?)plin.Attribute(Style + "row-height"));
                var min = EstilosOdf.Medida((string?)plin.Attribute(Style + "min-row-height"));
                if (fixa is > 0)
                {
                    lin.AlturaMinima = fixa.Value;
                    lin.AlturaExata = true;
                }
                else if (min is > 0)
                    lin.AlturaMinima = min.Value;
                lin.NaoDividir = (string?)plin.Attribute(Fo + "keep-together") == "always";
            }
            // células ocupadas por mescla vertical de linhas anteriores entram como placeholders
            int coluna = 0, mescla = 0;
            // coluna counts every ODF grid position, covered cells included, so keys in ocupadas
            // line up with the column where a vertical merge began. mescla counts how many
            // following covered cells belong to the current horizontal span.
            foreach (var cel in xl.Elements())
            {
                var vazia = cel.Name == Table + "covered-table-cell";
                if (!vazia && cel.Name != Table + "table-cell")
                    continue;
                var rep = int.TryParse((string?)cel.Attribute(Table + "number-columns-repeated"), out var r) ? Math.Clamp(r, 1, 1024) : 1;
                for (var k = 0; k < rep && coluna < 1024; k++)
                {
                    // A covered cell first consumes a pending horizontal span. Otherwise a
                    // vertical merge in that column adds a continuation cell with the same span,
                    // lowers the remaining row count and sets mescla so the rest of the span's
                    // covered cells are consumed. Otherwise it becomes a plain placeholder. For
                    // example, a cell spanning 2 columns and 2 rows at column 0 records (1, 2); on
                    // the next row the covered cell at 0 continues it and the one at 1 is
                    // consumed.
                    if (vazia)
                    {
                        // covered-table-cell: consome a mescla horizontal pendente ou vira placeholder
                        if (mescla > 0)
                            mescla--;
                        else
                        {
                            // sem mescla horizontal pendente: continua a mescla vertical da coluna, se houver
                            if (ocupadas.TryGetValue(coluna, out var oc) && oc.Restantes > 0)
                            {
                                lin.Celulas.Add(new CelulaTabela { Mescla = oc.Mescla, MesclaVertical = MesclagemVertical.Continua });
                                ocupadas[coluna] = (oc.Restantes - 1, oc.Mescla);
                                mescla = oc.Mescla - 1;
                            }
                            else
                                lin.Celulas.Add(new CelulaTabela()); // placeholder sem mescla
                        }
                        coluna++;
                        continue;
                    }
                    // Spans are clamped to 1..1024 columns and 1..100000 rows.
                    var ca = int.TryParse((string?)cel.Attribute(Table + "number-columns-spanned"), out var s) ? Math.Clamp(s, 1, 1024) : 1;
                    var ra = int.TryParse((string?)cel.Attribute(Table + "number-rows-spanned"), out var rs) ? Math.Clamp(rs, 1, 100000) : 1;
                    var c = new CelulaTabela { Mescla = ca };
                    AplicarEstiloCelula(c, cel, tab, ref margensDefinidas);
                    ProcessarBlocos(cel.Elements(), c.Blocos, null, false, prof + 1);
                    // A cell with no content gets one empty paragraph carrying the default
                    // paragraph text properties.
                    if (c.Blocos.Count == 0)
                        c.Blocos.Add(new Paragrafo { PropsMarca = _est.ResolverParagrafo(null, _cab).T.Clonar() });
                    // A new vertical merge is recorded for its column; a cell that spans a single
                    // row removes any earlier record for that column.
                    if (ra > 1)
                    {
                        c.MesclaVertical = MesclagemVertical.Inicio;
                        ocupadas[coluna] = (ra - 1, ca);
                    }
                    else
                        ocupadas.Remove(coluna);
                    lin.Celulas.Add(c);
                    mescla = ca - 1;
                    coluna++;
                }
            }
            // The row's width is the sum of its cells' spans; covered cells consumed by a span add
            // nothing, while placeholders count 1.
            colMax = Math.Max(colMax, lin.Celulas.Sum(x => x.Mescla));
            celulas += lin.Celulas.Count;
            tab.Linhas.Add(lin);
        }

        if (tab.Linhas.Count == 0)
            return;
        // The column count is the larger of the widest row and the declared columns; missing
        // widths and weights are padded with zeros. A table with no rows or no columns adds
        // nothing.
        var nColunas = Math.Max(colMax, larguras.Count);
        if (nColunas == 0)
            return;
        while (larguras.Count < nColunas)
        {
            larguras.Add(0);
            relativas.Add(0);
        }
        if (larguras.Count > nColunas)
        {
            larguras.RemoveRange(nColunas, larguras.Count - nColunas);
            relativas.RemoveRange(nColunas, relativas.Count - nColunas);
        }
        // sem largura informada: distribui a área disponível (proporcional às larguras relativas, se houver)
        var larguraTotalAlvo = larguraAbs > 0 ? larguraAbs : larguraArea;
        // With no absolute widths, the target width is shared by relative weight, else equally.
        // For example, a target of 400 with weights 1 and 3 gives 100 and 300; while some weights
        // exist, a column without one gets target divided by the column count.
        if (larguras.All(x => x <= 0))
        {
            var somaRel = relativas.Sum();
            for (var i = 0; i < nColunas; i++)
                larguras[i] = somaRel > 0 && relativas[i] > 0 ? larguraTotalAlvo * relativas[i] / somaRel : larguraTotalAlvo / nColunas;
        }
        else
        {
            // mistura: colunas com largura zerada dividem o restante
            var comLargura = larguras.Where(x => x > 0).Sum();
            // With some absolute widths, the columns without one share what is left, each getting
            // at least 18 points. For example, a target of 400 with widths 100, 0 and 0 gives 150
            // for each of the empty columns.
            var semLargura = larguras.Count(x => x <= 0);
            var restante = semLargura > 0 ? Math.Max(18, (larguraTotalAlvo - comLargura) / semLargura) : 0;
            for (var i = 0; i < nColunas; i++)
                if (larguras[i] <= 0) larguras[i] = restante;
        }
        tab.Colunas.AddRange(larguras);

        // The break is a separate block before the table rather than a property of the table.
        if (quebraAntes)
            destino.Add(new QuebraPaginaBloco());
        destino.Add(tab);
    }

    private void AplicarEstiloCelula(CelulaTabela cel, XElement c, Tabela tab, ref bool margensDefinidas)
    {
        // Cell properties are merged along the style chain, later values replacing earlier ones. A
        // cell with no properties returns early, so the table padding comes from the first cell
        // that has any.
        var props = new Dictionary<XName, string>();
        foreach (var st in _est.Cadeia("table-cell", (string?)c.Attribute(Table + "style-name"), _cab, true))
        {
            var cp = st.Element(Style + "table-cell-properties");
            if (cp != null)
                foreach (var at in cp.Attributes())
                    props[at.Name] = at.Value.Trim();
        }
        if (props.Count == 0)
            return;
        // The merged attributes are copied onto a throwaway element so that EstilosOdf.LerBordas
        // can read them the way it reads a style element.
        var bordas = EstilosOdf.LerBordas(new XElement("x", props.Select(kv => new XAttribute(kv.Key, kv.Value))), null);
        if (bordas != null)
            cel.Bordas = bordas;
        // A side-specific padding wins over the shorthand, then the default; a side value that
        // does not parse also falls back to the default.
        double Pad(string a, double? d) => props.TryGetValue(Fo + a, out var v) ? EstilosOdf.Medida(v) ?? d ?? 0 : d ?? 0;
        if (props.TryGetValue(Fo + "background-color", out var fundo) && fundo != "transparent")
            cel.Sombreamento = Cor.DeHex(fundo);
        if (props.TryGetValue(Style + "vertical-align", out var v2))
            cel.AlinhamentoVertical = v2 switch { "middle" => AlinhamentoVertical.Centro, "bottom" => AlinhamentoVertical.Base, _ => AlinhamentoVertical.Topo };
        if (!margensDefinidas)
        {
            // os paddings da primeira célula viram padrão da tabela (a tabela aceita um só valor por lado)
            margensDefinidas = true;
            // Without any padding, left and right default to 2.8 points and top and bottom to 0.
            var pad = props.TryGetValue(Fo + "padding", out var pv) ? EstilosOdf.Medida(pv) : null;
            tab.MargemCelulaEsquerda = Pad("padding-left", pad ?? 2.8);
            tab.MargemCelulaDireita = Pad("padding-right", pad ?? 2.8);
            tab.MargemCelulaSuperior = Pad("padding-top", pad ?? 0);
            tab.MargemCelulaInferior = Pad("padding-bottom", pad ?? 0);
        }
    }

    // cabeçalho/rodapé: blocos próprios; flutuantes de dentro ficam ancorados num parágrafo do próprio cabeçalho/rodapé
    private List<Bloco>? Hf(XElement? hf)
    {
        // Parts that are absent or hidden give null. The block walk runs with _cab set, outside
        // body mode so no master switch happens, at depth 1 and with an empty frame queue.
        if (!Exibido(hf))
            return null;
        // The outer flag, pending break and queued frames are saved here and restored in the
        // finally block, so the body flow resumes unchanged even when parsing throws.
        var c0 = _cab;
        var q0 = _quebraPendente;
        var p0 = _pendentes.ToList();
        _pendentes.Clear();
        _cab = true;
        var blocos = new List<Bloco>();
        try
        {
            ProcessarBlocos(hf!.Elements(), blocos, null, false, 1);
        }
        finally
        {
            // Frames queued inside the header or footer are anchored to its first paragraph, or to
            // a new empty one when it has none.
            if (_pendentes.Count > 0) // flutuantes pendentes ficam com o primeiro parágrafo
            {
                var alvo = blocos.OfType<Paragrafo>().FirstOrDefault();
                if (alvo == null) { alvo = new Paragrafo(); blocos.Add(alvo); }
                alvo.Flutuantes.AddRange(_pendentes);
            }
            _pendentes.Clear();
            _pendentes.AddRange(p0);
            _cab = c0;
            _quebraPendente = q0;
        }
        return blocos;
    }
}
