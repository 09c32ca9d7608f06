/*
 * Collects the style definitions of an OpenDocument text document and resolves them into paragraph
 * and text formatting. The Carregar methods run first and fill lookup tables for fonts, shared
 * styles, per-family defaults, automatic and list styles of the content and styles scopes, page
 * layouts and master pages. A later entry with the same key overwrites an earlier one, except
 * master pages, where the first one wins. Buscar and Cadeia then find a style by scope precedence
 * and walk its parent chain, and ResolverParagrafo and ResolverTexto layer that chain through
 * AplicarParagrafo and AplicarTexto. Each result is cached, and the caches are never cleared, so
 * all loading has to finish before the first resolve.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>
/// Propriedades resolvidas de um estilo de parágrafo, já com a cadeia de
/// herança aplicada.
/// </summary>
internal sealed class ParOdf
{
    public PropsParagrafo P = new PropsParagrafo();
    public PropsTexto T = new PropsTexto();
    /// <summary>
    /// An empty list-style-name later in the chain cancels an inherited list and leaves null.
    /// </summary>
    public string EstiloLista;
    /// <summary>
    /// Taken from the named style only; empty values are ignored.
    /// </summary>
    public string Mestre;
    /// <summary>
    /// Only positive style:page-number values, and only from the named style itself, not from its
    /// parents.
    /// </summary>
    public int? NumeroPagina;
    /// <summary>
    /// Each tab-stops element in the chain replaces this list instead of merging into it, and the
    /// list stays sorted by position.
    /// </summary>
    public List<Tabulacao> Tabs = new List<Tabulacao>();
    /// <summary>
    /// Set by AplicarParagrafo from fo:break-after="page"; any other value clears it.
    /// </summary>
    public bool QuebraDepois;
    /// <summary>
    /// True only when the named style is not a shared style and its own paragraph-properties set
    /// margin-left, text-indent or margin; inherited indents do not count.
    /// </summary>
    public bool RecuoDireto;
    /// <summary>
    /// Taken from style:default-outline-level; the last style in the chain with a parseable value
    /// wins, and it stays 0 when there is none.
    /// </summary>
    public int NivelContorno;
}

internal sealed class EstilosOdf
{
    /// <summary>
    /// Maps a font-face name to its cleaned family name.
    /// </summary>
    private readonly Dictionary<string, string> _fontes = new Dictionary<string, string>();
    /// <summary>
    /// Styles keyed by (family, name): the shared ones here, and the automatic ones of the content
    /// scope and of the styles scope in the next two tables.
    /// </summary>
    private readonly Dictionary<(string, string), XElement> _comuns = new Dictionary<(string, string), XElement>();
    private readonly Dictionary<(string, string), XElement> _autoConteudo = new Dictionary<(string, string), XElement>();
    private readonly Dictionary<(string, string), XElement> _autoEstilos = new Dictionary<(string, string), XElement>();
    /// <summary>
    /// One default style per family, placed at the root of every chain Cadeia builds when
    /// incluirPadrao is true.
    /// </summary>
    private readonly Dictionary<string, XElement> _padroes = new Dictionary<string, XElement>();
    /// <summary>
    /// List styles by name for each scope, searched by BuscarLista with the same precedence Buscar
    /// uses.
    /// </summary>
    private readonly Dictionary<string, XElement> _listasComuns = new Dictionary<string, XElement>();
    private readonly Dictionary<string, XElement> _listasConteudo = new Dictionary<string, XElement>();
    private readonly Dictionary<string, XElement> _listasEstilos = new Dictionary<string, XElement>();

    /// <summary>
    /// Page layouts from any automatic block, keyed by name; a later layout with the same name
    /// replaces the earlier one.
    /// </summary>
    public readonly Dictionary<string, XElement> Layouts = new Dictionary<string, XElement>();
    public readonly Dictionary<string, XElement> Mestres = new Dictionary<string, XElement>();
    // Ordem de definição dos mestres.
    public readonly List<string> OrdemMestres = new List<string>();

    /// <summary>
    /// The last outline-style seen among the shared styles.
    /// </summary>
    public XElement Contorno;
    public bool TabsRelativas = true;

    /// <summary>
    /// Keyed by name (null becomes empty) and scope. The same ParOdf instance is handed to every
    /// caller, so changing it changes later lookups too.
    /// </summary>
    private readonly Dictionary<(string, bool), ParOdf> _cachePar =
        new Dictionary<(string, bool), ParOdf>();
    /// <summary>
    /// The key holds the base PropsTexto by identity, not by content, so two equal but distinct
    /// bases get separate entries.
    /// </summary>
    private readonly Dictionary<(PropsTexto, string, bool), PropsTexto> _cacheTexto =
        new Dictionary<(PropsTexto, string, bool), PropsTexto>(new ComparadorChaveTexto());

    // Cada font-face sobrescreve o anterior do mesmo nome.
    public void CarregarFontes(XElement decls)
    {
        if (decls == null) return;
        // Only direct font-face children are read; a face without svg:font-family uses its own
        // name as the family.
        foreach (var d in decls.Elements(NsOdf.Style + "font-face"))
        {
            var nome = (string)d.Attribute(NsOdf.Style + "name");
            var familia = (string)d.Attribute(NsOdf.Svg + "font-family");
            if (nome != null) _fontes[nome] = LimparFamilia(familia ?? nome);
        }
    }

    /// <summary>
    /// Needs a non-null value. It keeps only the text before the first comma unless the value
    /// starts with a quote or the comma is at index 0, then strips quotes and spaces, e.g. "Body,
    /// serif" gives "Body".
    /// </summary>
    public static string LimparFamilia(string f)
    {
        f = f.Trim();
        var virgula = f.IndexOf(',');
        if (virgula > 0 && !f.StartsWith('\'') && !f.StartsWith('"')) f = f.Substring(0, virgula);
        return f.Trim().Trim('\'', '"').Trim();
    }

    /// <summary>Compartilhados (styles.xml/styles.odf) — base dos arquivos de
    /// conteúdo e do desempate quando há colisão de nome.</summary>
    public void CarregarComuns(XElement estilos)
    {
        if (estilos == null) return;
        // Only direct children are examined; a default-style without a family is skipped.
        foreach (var el in estilos.Elements())
        {
            if (el.Name == NsOdf.Style + "style") Registrar(_comuns, el);
            else if (el.Name == NsOdf.Style + "default-style")
            {
                var fam = (string)el.Attribute(NsOdf.Style + "family");
                if (fam != null) _padroes[fam] = el;
            }
            else if (el.Name == NsOdf.Text + "list-style") RegistrarLista(_listasComuns, el);
            else if (el.Name == NsOdf.Text + "outline-style") Contorno = el;
        }
    }

    /// <summary>Automáticos de um escopo (conteúdo ou cabeçalho) — prevalecem
    /// sobre os da mesma pasta.</summary>
    public void CarregarAutomaticos(XElement auto, bool conteudo)
    {
        if (auto == null) return;
        // When conteudo is false this fills the styles-part scope, which Buscar and BuscarLista
        // check first when cab is true.
        var conj = conteudo ? _autoConteudo : _autoEstilos;
        var lst = conteudo ? _listasConteudo : _listasEstilos;
        foreach (var el in auto.Elements())
        {
            if (el.Name == NsOdf.Style + "style") Registrar(conj, el);
            else if (el.Name == NsOdf.Text + "list-style") RegistrarLista(lst, el);
            else if (el.Name == NsOdf.Style + "page-layout")
            {
                var nome = (string)el.Attribute(NsOdf.Style + "name");
                if (nome != null) Layouts[nome] = el;
            }
        }
    }

    /// <summary>Páginas-mestre — o primeiro mestre carregado com um nome
    /// prevalece sobre os seguintes.</summary>
    public void CarregarMestres(XElement ms)
    {
        if (ms == null) return;
        foreach (var m in ms.Elements(NsOdf.Style + "master-page"))
        {
            var nome = (string)m.Attribute(NsOdf.Style + "name");
            // Skipping names already seen keeps OrdemMestres free of duplicates and in
            // first-definition order.
            if (nome == null || Mestres.ContainsKey(nome)) continue;
            Mestres[nome] = m;
            OrdemMestres.Add(nome);
        }
    }

    private static void Registrar(Dictionary<(string, string), XElement> d, XElement e)
    {
        var fam = (string)e.Attribute(NsOdf.Style + "family");
        var nome = (string)e.Attribute(NsOdf.Style + "name");
        // Entries without a family or name can never be looked up, so they are dropped; a repeated
        // key replaces the earlier element.
        if (fam != null && nome != null) d[(fam, nome)] = e;
    }

    private static void RegistrarLista(Dictionary<string, XElement> d, XElement e)
    {
        var nome = (string)e.Attribute(NsOdf.Style + "name");
        if (nome != null) d[nome] = e;
    }

    /// <summary>
    /// Example: with cab false, a name defined both as a content automatic style and as a shared
    /// style resolves to the automatic one; a name found only among the styles-part automatic
    /// styles is still found, last.
    /// </summary>
    public XElement Buscar(string familia, string nome, bool cab)
    {
        // Null or empty names find nothing, which also ends a parent chain in Cadeia.
        if (string.IsNullOrEmpty(nome)) return null;
        var chave = (familia, nome);
        // O automático do próprio escopo prevalece sobre o compartilhado;
        // o automático do outro escopo fica por último.
        if ((cab ? _autoEstilos : _autoConteudo).TryGetValue(chave, out var el)) return el;
        if (_comuns.TryGetValue(chave, out el)) return el;
        if ((cab ? _autoConteudo : _autoEstilos).TryGetValue(chave, out el)) return el;
        return null;
    }

    public XElement BuscarLista(string nome, bool cab)
    {
        if (string.IsNullOrEmpty(nome)) return null;
        // Same precedence as Buscar, applied to list styles.
        if ((cab ? _listasEstilos : _listasConteudo).TryGetValue(nome, out var el)) return el;
        if (_listasComuns.TryGetValue(nome, out el)) return el;
        if ((cab ? _listasConteudo : _listasEstilos).TryGetValue(nome, out el)) return el;
        return null;
    }

    /// <summary>Cadeia de herança, da raiz até o estilo, na ordem de
    /// aplicação. O estilo-padrão da família, quando pedido, vem
    /// primeiro.</summary>
    public List<XElement> Cadeia(string familia, string nome, bool cab, bool incluirPadrao = true)
    {
        var cadeia = new List<XElement>();
        var atual = Buscar(familia, nome, cab);
        var vistos = new HashSet<XElement>();
        // The visited set stops parent cycles and the 64-entry cap bounds deep chains; either one
        // ends the walk quietly with what was collected so far.
        while (atual != null && vistos.Add(atual) && cadeia.Count < 64)
        {
            cadeia.Add(atual);
            var pai = (string)atual.Attribute(NsOdf.Style + "parent-style-name");
            XElement origem;
            // The parent is looked for among shared styles before falling back to Buscar's scope
            // precedence, so an automatic style that shares a shared parent's name is not taken as
            // the parent.
            atual = pai == null ? null
                : _comuns.TryGetValue((familia, pai), out origem) ? origem
                : Buscar(familia, pai, cab);
        }
        if (incluirPadrao && _padroes.TryGetValue(familia, out var padrao))
            cadeia.Add(padrao);
        // The chain is collected from child up to root and then reversed, e.g. style C with parent
        // B gives [C, B, default], then [default, B, C].
        cadeia.Reverse();
        return cadeia;
    }

    public string Fonte(string nome)
    {
        // Unknown or null names pass through unchanged, so a raw family name still works as a
        // font.
        return nome != null && _fontes.TryGetValue(nome, out var f) ? f : nome;
    }

    public ParOdf ResolverParagrafo(string nome, bool cab)
    {
        var chave = (nome ?? "", cab);
        if (_cachePar.TryGetValue(chave, out var cache)) return cache;
        var r = new ParOdf();
        // Widow control starts off and turns on only if a positive fo:widows or fo:orphans appears
        // in the chain.
        r.P.ControleViuvas = false;
        // Padrão quando a cadeia não define fonte nem tamanho.
        r.T.Fonte = "Liberation Serif";
        r.T.Tamanho = 12;
        // The chain runs root first, so each later style overrides what its parents set.
        var cadeia = Cadeia("paragraph", nome, cab);
        var final = Buscar("paragraph", nome, cab);
        // ContainsValue scans every shared style; a true result means final came from one of the
        // automatic tables.
        var direto = final != null && !_comuns.ContainsValue(final);
        foreach (var e in cadeia)
        {
            var pp = e.Element(NsOdf.Style + "paragraph-properties");
            if (pp != null)
            {
                AplicarParagrafo(pp, r);
                if (ReferenceEquals(e, final) && direto &&
                    (pp.Attribute(NsOdf.Fo + "margin-left") != null ||
                     pp.Attribute(NsOdf.Fo + "text-indent") != null ||
                     pp.Attribute(NsOdf.Fo + "margin") != null))
                    r.RecuoDireto = true;
            }
            var tp = e.Element(NsOdf.Style + "text-properties");
            if (tp != null) AplicarTexto(tp, r.T);
            var lista = (string)e.Attribute(NsOdf.Style + "list-style-name");
            if (lista != null) r.EstiloLista = lista.Length == 0 ? null : lista;
            var nc = (string)e.Attribute(NsOdf.Style + "default-outline-level");
            // Unparseable levels are ignored and the previous value stays.
            if (nc != null && int.TryParse(nc, out var n)) r.NivelContorno = n;
        }
        // Master page and page number come from the named style only and are never inherited.
        if (final != null)
        {
            var m = (string)final.Attribute(NsOdf.Style + "master-page-name");
            if (!string.IsNullOrEmpty(m)) r.Mestre = m;
            var pag = (string)final.Element(NsOdf.Style + "paragraph-properties")
                ?.Attribute(NsOdf.Style + "page-number");
            if (pag != null && int.TryParse(pag, out var n) && n > 0) r.NumeroPagina = n;
        }
        // The name is stored as given, including null.
        r.P.Estilo = nome;
        _cachePar[chave] = r;
        return r;
    }

    /// <summary>
    /// Aplica a cadeia de um estilo de texto sobre as propriedades herdadas.
    /// O resultado fica em cache por instância base, estilo e escopo.
    /// </summary>
    public PropsTexto ResolverTexto(PropsTexto baseT, string nome, bool cab)
    {
        // With no name, the base instance itself is returned, not a copy.
        if (string.IsNullOrEmpty(nome)) return baseT;
        // Repeated calls with the same base object return the same cached instance, so changing it
        // affects later calls.
        var chave = (baseT, nome, cab);
        if (_cacheTexto.TryGetValue(chave, out var cache)) return cache;
        var r = baseT.Clonar();
        // With incluirPadrao false the family default is left out, so only the named style and its
        // parents are layered onto the copy of the base.
        foreach (var e in Cadeia("text", nome, cab, incluirPadrao: false))
        {
            var tp = e.Element(NsOdf.Style + "text-properties");
            if (tp != null) AplicarTexto(tp, r);
        }
        _cacheTexto[chave] = r;
        return r;
    }

    /// <summary>Propriedades de texto de um elemento text-properties,
    /// aplicadas sobre as já resolvidas.</summary>
    public void AplicarTexto(XElement tp, PropsTexto t)
    {
        // Attributes are applied in document order, so when two touch the same property, e.g.
        // text-underline-style and text-underline-type, the later one decides.
        foreach (var a in tp.Attributes())
        {
            var v = a.Value.Trim();
            if (a.Name == NsOdf.Fo + "font-size")
            {
                // A percentage scales the current size and rounds to two decimals, e.g. 12 pt at
                // 83% gives 9.96. Any other value must be a positive measure, or the size is kept.
                if (v.EndsWith('%'))
                {
                    if (Num(v.Substring(0, v.Length - 1)) is double p)
                        t.Tamanho = Math.Round(t.Tamanho * p / 100, 2);
                }
                else if (Medida(v) is double m && m > 0) t.Tamanho = m;
            }
            else if (a.Name == NsOdf.Style + "font-name")
            {
                var f = Fonte(v);
                if (!string.IsNullOrEmpty(f)) t.Fonte = f;
            }
            else if (a.Name == NsOdf.Fo + "font-family")
            {
                // Normalmente chega resolvida pelo font-face do autor.
                var f = LimparFamilia(v);
                if (f.Length > 0) t.Fonte = f;
            }
            else if (a.Name == NsOdf.Fo + "font-weight")
                t.Negrito = v == "bold" ||
                    (int.TryParse(v, out var w) && w >= 600);
            else if (a.Name == NsOdf.Fo + "font-style")
                t.Italico = v == "italic" || v == "oblique";
            else if (a.Name == NsOdf.Style + "text-underline-style")
                t.Sublinhado = v != "none";
            else if (a.Name == NsOdf.Style + "text-underline-type")
            {
                if (v == "none") t.Sublinhado = false;
            }
            else if (a.Name == NsOdf.Style + "text-line-through-style")
                t.Tachado = v != "none";
            else if (a.Name == NsOdf.Style + "text-line-through-type")
            {
                if (v == "none") t.Tachado = false;
            }
            else if (a.Name == NsOdf.Fo + "color")
            {
                // A colour DeHex cannot read leaves the current colour.
                if (Cor.DeHex(v) is Cor c) t.Cor = c;
            }
            else if (a.Name == NsOdf.Style + "use-window-font-color")
            {
                // Only "true" forces black; "false" leaves the colour unchanged.
                if (v == "true") t.Cor = Cor.Preto;
            }
            else if (a.Name == NsOdf.Fo + "background-color")
                t.Realce = v == "transparent" ? default(Cor?) : Cor.DeHex(v);
            else if (a.Name == NsOdf.Fo + "text-transform")
                t.Maiusculas = v == "uppercase";
            else if (a.Name == NsOdf.Fo + "font-variant")
                t.Versalete = v == "small-caps";
            else if (a.Name == NsOdf.Style + "text-position")
            {
                // Only the first token counts: super, sub, or a signed percentage whose sign picks
                // the position. For example "-33% 58%" gives subscript and "0% 100%" gives normal,
                // and an unreadable first token leaves the position unchanged.
                var p = v.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                if (p[0] == "super") t.Posicao = PosicaoVertical.Sobrescrito;
                else if (p[0] == "sub") t.Posicao = PosicaoVertical.Subscrito;
                else if (Num(p[0].TrimEnd('%')) is double y)
                    t.Posicao = y > 0 ? PosicaoVertical.Sobrescrito
                        : y < 0 ? PosicaoVertical.Subscrito : PosicaoVertical.Normal;
            }
            else if (a.Name == NsOdf.Text + "display")
                t.Oculto = v == "none";
            else if (a.Name == NsOdf.Fo + "letter-spacing")
                t.Espacamento = v == "normal" ? 0 : Medida(v) ?? 0;
        }
    }

    public void AplicarParagrafo(XElement pp, ParOdf r)
    {
        var p = r.P;
        foreach (var a in pp.Attributes())
        {
            var v = a.Value.Trim();
            // Margins accept a percentage of the inherited value through MedidaRel, e.g. 50% of an
            // inherited 20 pt gives 10 pt.
            if (a.Name == NsOdf.Fo + "margin-left") p.RecuoEsquerdo = MedidaRel(v, p.RecuoEsquerdo);
            else if (a.Name == NsOdf.Fo + "margin-right") p.RecuoDireito = MedidaRel(v, p.RecuoDireito);
            else if (a.Name == NsOdf.Fo + "margin-top") p.EspacoAntes = MedidaRel(v, p.EspacoAntes);
            else if (a.Name == NsOdf.Fo + "margin-bottom") p.EspacoDepois = MedidaRel(v, p.EspacoDepois);
            else if (a.Name == NsOdf.Fo + "margin")
            {
                // The shorthand sets all four sides from a base of 0, so a percentage or an
                // unreadable value yields 0.
                var m = MedidaRel(v, 0);
                p.RecuoEsquerdo = p.RecuoDireito = p.EspacoAntes = p.EspacoDepois = m;
            }
            else if (a.Name == NsOdf.Fo + "text-indent")
                p.RecuoPrimeiraLinha = MedidaRel(v, p.RecuoPrimeiraLinha);
            else if (a.Name == NsOdf.Fo + "text-align")
                p.Alinhamento = v == "center" ? Alinhamento.Centro
                    : v == "end" || v == "right" ? Alinhamento.Direita
                    : v == "justify" ? Alinhamento.Justificado : Alinhamento.Esquerda;
            else if (a.Name == NsOdf.Fo + "line-height")
            {
                // A percentage becomes a multiple, e.g. 150% gives 1.5; non-positive percentages
                // and lengths are ignored.
                if (v == "normal") { p.RegraEntrelinha = RegraEntrelinha.Multiplo; p.Entrelinha = 1; }
                else if (v.EndsWith('%'))
                {
                    if (Num(v.Substring(0, v.Length - 1)) is double pc && pc > 0)
                    { p.RegraEntrelinha = RegraEntrelinha.Multiplo; p.Entrelinha = pc / 100; }
                }
                else if (Medida(v) is double pol)
                {
                    // Exata: uma altura fixa impede a linha de crescer com o
                    // tamanho das letras.
                    if (pol > 0) { p.RegraEntrelinha = RegraEntrelinha.Exata; p.Entrelinha = pol; }
                }
            }
            else if (a.Name == NsOdf.Style + "line-height-at-least")
            {
                if (Medida(v) is double pol && pol > 0)
                { p.RegraEntrelinha = RegraEntrelinha.NoMinimo; p.Entrelinha = pol; }
            }
            else if (a.Name == NsOdf.Fo + "keep-with-next")
                p.ManterComProximo = v == "always";
            else if (a.Name == NsOdf.Fo + "keep-together")
                p.ManterLinhasJuntas = v == "always";
            else if (a.Name == NsOdf.Fo + "break-before")
                p.QuebraPaginaAntes = v == "page";
            else if (a.Name == NsOdf.Fo + "break-after")
                r.QuebraDepois = v == "page";
            else if (a.Name == NsOdf.Fo + "widows" || a.Name == NsOdf.Fo + "orphans")
            {
                if (int.TryParse(v, out var n)) p.ControleViuvas = n > 0;
            }
            else if (a.Name == NsOdf.Fo + "background-color")
                p.Sombreamento = v == "transparent" ? default(Cor?) : Cor.DeHex(v);
            else if (a.Name == NsOdf.Style + "contextual-spacing")
                p.EspacamentoContextual = v == "true";
        }
        // When no border attribute exists the inherited borders stay. Otherwise the result
        // replaces them, or becomes null when its Alguma is false.
        var bordas = LerBordas(pp, p.Bordas);
        if (bordas != null) p.Bordas = bordas.Alguma ? bordas : null;
        var tabs = pp.Element(NsOdf.Style + "tab-stops");
        if (tabs != null)
        {
            // Cada tab-stops substitui a lista herdada.
            r.Tabs = new List<Tabulacao>();
            foreach (var t in tabs.Elements(NsOdf.Style + "tab-stop"))
            {
                // Stops whose position is missing or unreadable are skipped.
                if (Medida((string)t.Attribute(NsOdf.Style + "position")) is not double pos)
                    continue;
                var tipo = (string)t.Attribute(NsOdf.Style + "type");
                // "char" maps to decimal alignment; left, unknown or missing types map to left.
                var tipoResolvido = tipo switch
                {
                    "center" => TipoTabulacao.Centro,
                    "right" => TipoTabulacao.Direita,
                    "char" => TipoTabulacao.Decimal,
                    _ => TipoTabulacao.Esquerda
                };
                char preench = '\0';
                var leader = (string)t.Attribute(NsOdf.Style + "leader-text");
                var leaderStyle = (string)t.Attribute(NsOdf.Style + "leader-style");
                // A leader-text other than a single space wins and only its first character is
                // used. Otherwise a non-none leader-style maps the dash variants to '-', solid to
                // '_' and anything else, e.g. dotted, to '.'.
                if (!string.IsNullOrEmpty(leader) && leader != " ")
                    preench = leader[0];
                else if (leaderStyle != null && leaderStyle != "none")
                    preench = leaderStyle switch
                    {
                        "dash" or "long-dash" => '-',
                        "solid" => '_',
                        _ => '.'
                    };
                r.Tabs.Add(new Tabulacao(pos, tipoResolvido, preench));
            }
            // Keeps the stops ordered by position whatever their declaration order.
            r.Tabs.Sort((a, b) => a.Posicao.CompareTo(b.Posicao));
        }
    }

    /// <summary>
    /// Bordas em atributos fo:border*. "border" preenche os quatro lados;
    /// "border-top" etc. completam. Sem nenhum atributo, devolve null.
    /// </summary>
    public static Bordas LerBordas(XElement e, Bordas atual)
    {
        var tudo = (string)e.Attribute(NsOdf.Fo + "border");
        var cima = (string)e.Attribute(NsOdf.Fo + "border-top");
        var baixo = (string)e.Attribute(NsOdf.Fo + "border-bottom");
        var esq = (string)e.Attribute(NsOdf.Fo + "border-left");
        var dir = (string)e.Attribute(NsOdf.Fo + "border-right");
        if (tudo == null && cima == null && baixo == null && esq == null && dir == null)
            return null;
        // Sides are set on a clone, not on the object passed in. Sides named later override the
        // shorthand, e.g. border "0.5pt solid" with border-top "none" leaves the top as
        // Linha.Nenhuma.
        var b = atual?.Clonar() ?? new Bordas();
        if (tudo != null)
            b.Superior = b.Inferior = b.Esquerda = b.Direita = Borda(tudo);
        if (cima != null) b.Superior = Borda(cima);
        if (baixo != null) b.Inferior = Borda(baixo);
        if (esq != null) b.Esquerda = Borda(esq);
        if (dir != null) b.Direita = Borda(dir);
        return b;
    }

    public static Linha Borda(string v)
    {
        v = v.Trim();
        if (v.Length == 0 || v == "none" || v == "hidden") return Linha.Nenhuma;
        double espessura = 0.5;
        var estilo = EstiloLinha.Simples;
        var cor = Cor.Preto;
        // Tokens can come in any order: '#' starts a colour, a readable measure is the width, and
        // anything else is a style. The defaults are 0.5 pt, solid and black, e.g. "1pt double
        // #ff0000" gives a 1 pt double line in that colour, and "thin" keeps the current style.
        foreach (var parte in v.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (parte.StartsWith('#'))
            {
                if (Cor.DeHex(parte) is Cor c) cor = c;
            }
            else if (Medida(parte) is double e) espessura = e;
            else
                estilo = parte switch
                {
                    "none" or "hidden" => EstiloLinha.Nenhuma,
                    "double" => EstiloLinha.Dupla,
                    "dotted" => EstiloLinha.Pontilhada,
                    "dashed" or "dash-dot" or "dash-dot-dot" => EstiloLinha.Tracejada,
                    "thin" => estilo,
                    _ => EstiloLinha.Simples
                };
        }
        // A width of 0 or less yields no line.
        return espessura <= 0 ? Linha.Nenhuma : new Linha(espessura, cor, estilo);
    }

    /// <summary>
    /// Percentages scale the current value and unreadable text keeps it, e.g. "150%" of 10 gives 15
    /// and "abc" gives 10.
    /// </summary>
    private static double MedidaRel(string v, double atual)
    {
        if (v.EndsWith('%'))
            return Num(v.Substring(0, v.Length - 1)) is double p ? atual * p / 100 : atual;
        return Medida(v) ?? atual;
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on every system; null, NaN and infinities give
    /// null.
    /// </summary>
    public static double? Num(string s)
    {
        if (s == null) return null;
        return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            && double.IsFinite(d)
            ? d : (double?)null;
    }

    /// <summary>Medida em pontos; sem unidade vale o pt.</summary>
    public static double? Medida(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        var i = s.Length;
        while (i > 0 && char.IsLetter(s[i - 1])) i--;
        if (Num(s.Substring(0, i)) is not double d) return null;
        // Unknown units, e.g. ex, give null; em is taken as 12 pt whatever the current font size
        // is.
        double f = s.Substring(i).ToLowerInvariant() switch
        {
            "in" or "inch" => 72,
            "cm" => 72 / 2.54,
            "mm" => 72 / 25.4,
            "pt" or "" => 1,
            "pc" => 12,
            "px" => 0.75,
            "em" => 12,
            "twip" => 0.05,
            _ => double.NaN
        };
        if (double.IsNaN(f)) return null;
        var pts = d * f;
        // Magnitudes above one million points are refused as null.
        return Math.Abs(pts) > 1e6 ? null : pts;
    }

    /// <summary>Compara a instância base por referência.</summary>
    private sealed class ComparadorChaveTexto : IEqualityComparer<(PropsTexto, string, bool)>
    {
        /// <summary>
        /// RuntimeHelpers.GetHashCode hashes by identity to match ReferenceEquals, so any Equals or
        /// GetHashCode override on PropsTexto is bypassed.
        /// </summary>
        public bool Equals((PropsTexto, string, bool) a, (PropsTexto, string, bool) b)
            => ReferenceEquals(a.Item1, b.Item1) && a.Item2 == b.Item2 && a.Item3 == b.Item3;
        public int GetHashCode((PropsTexto, string, bool) k)
            => HashCode.Combine(RuntimeHelpers.GetHashCode(k.Item1), k.Item2, k.Item3);
    }
}
