/*
 * Converts a parsed RTF group tree into a flow document in a single walk started by `Converter`.
 * `Conteudo` visits nodes in order and buffers raw text and hex bytes, which `Descarregar` decodes
 * in the current font's code page whenever a control word, symbol or group intervenes. `Grupo`
 * routes table destinations into the font, colour, style and list dictionaries that later words
 * index; any other group recurses with a cloned `EstadoRtf`, so formatting set inside it ends with
 * it. Control words change the cloned state, and structural words move finished paragraphs and
 * table rows into the current story `_hist`, which `FimSecao` turns into a section of `_doc`.
 * Headers, footers and text boxes are read by swapping in a fresh `_hist`, while field
 * instructions and labels are read by pointing `_captura` at a builder, which diverts text and
 * suppresses structure.
 */
using System.Text;
using Talvibex.Core.Documentos;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>
/// Interprets the RTF group tree: font, colour, style and list tables, character and
/// paragraph properties, tables, sections, headers and footers, fields (PAGE/NUMPAGES and
/// hyperlinks) and pictures, filling a <see cref="DocumentoFluxo"/>.
/// </summary>
internal sealed class ConversorRtf
{
    /// <summary>
    /// Raw source bytes: text and binary nodes carry offsets into this array instead of their own
    /// data.
    /// </summary>
    private readonly byte[] _d;
    private readonly DocumentoFluxo _doc = new();
    /// <summary>
    /// Remembers messages already reported so that each warning appears only once in `_doc.Avisos`.
    /// </summary>
    private readonly HashSet<string> _avisos = new();

    /// <summary>
    /// Document code page, used for fonts without `\cpg` or `\fcharset`; it is replaced by
    /// `\ansicpg`, `\mac`, `\pc` or `\pca`.
    /// </summary>
    private int _cpDoc = 1252;
    /// <summary>
    /// Stays -1 until `\deff`; `Fonte` maps font -1, or an unknown font number, to this entry.
    /// </summary>
    private int _deff = -1;
    private readonly Dictionary<int, FonteRtf> _fontes = new();
    /// <summary>
    /// Indexed by position in the colour table; a null entry is the automatic colour.
    /// </summary>
    private readonly List<Cor?> _cores = new();
    private readonly Dictionary<int, EstiloRtf> _estilos = new();
    private readonly Dictionary<int, ListaRtf> _listas = new();
    /// <summary>
    /// `Inicio` maps a level index to its overridden start value.
    /// </summary>
    private readonly Dictionary<int, (int ListaId, Dictionary<int, int> Inicio)> _overrides = new(); // ls -> list
    /// <summary>
    /// Nine level counters and active flags per list id, shared by every `\ls` override of the same
    /// list.
    /// </summary>
    private readonly Dictionary<int, (int[] Valor, bool[] Ativo)> _contadores = new();              // per listid
    private readonly Dictionary<(int Ls, int Nivel), int> _contadoresLs = new();                    // overridden starts
    /// <summary>
    /// Counters for old-style `\pn` numbering, indexed by level: 0–9, body 10 and bullet 11, as
    /// `LerPn` assigns them.
    /// </summary>
    private readonly int[] _pnValor = new int[12];
    private readonly bool[] _pnAtivo = new bool[12];
    /// <summary>
    /// Cache so that each code page's `Encoding` is looked up only once.
    /// </summary>
    private readonly Dictionary<int, Encoding> _codificacoes = new();

    /// <summary>
    /// Page setup written by document-level words; `\sectd` resets the current section to a copy of
    /// it.
    /// </summary>
    private readonly SecaoRtfProps _secDoc = new();
    private SecaoRtfProps _sec = new();
    /// <summary>
    /// Current header and footer, plus the first-page variants; they carry into every later section
    /// until another group replaces them.
    /// </summary>
    private List<Bloco>? _cab, _rod, _cabP, _rodP;

    /// <summary>
    /// Current story: the open paragraph, the cell and row being built, finished rows and blocks.
    /// </summary>
    private HistoriaRtf _hist = new();
    /// <summary>Sink for control text (field instruction, label, name); null sends text to the story.</summary>
    private StringBuilder? _captura;
    /// <summary>
    /// Formatting of the first text that reaches the capture buffer, or null if none arrived.
    /// </summary>
    private PropsTexto? _propsCaptura;
    /// <summary>
    /// Bytes not yet decoded, because decoding needs the font that is in effect when a control word
    /// or group interrupts them.
    /// </summary>
    private readonly List<byte> _bytes = new();
    /// <summary>Fallback characters still to skip after a \u.</summary>
    private int _pular;
    /// <summary>
    /// `_notas` counts skipped footnote groups for the final warning; `_numNota` numbers `\chftn`
    /// marks in order.
    /// </summary>
    private int _notas, _numNota;

    /// <summary>Destinations that hold no document text, skipped even without \*.</summary>
    private static readonly HashSet<string> Pulados = new()
    {
        "filetbl", "revtbl", "rsidtbl", "xmlnstbl", "generator", "annotation", "atnid", "atnauthor", "atntime",
        "atnref", "atrfstart", "atrfend", "xe", "tc", "tcn", "txe", "template", "nonshppict", "objdata", "objclass",
        "objname", "datafield", "bkmkstart", "bkmkend", "pgdsctbl", "docvar", "keywords", "comment", "do", "private",
        "latentstyles", "themedata", "colorschememapping", "datastore", "defchp", "defpap", "panose", "falt",
        "ftnsep", "ftnsepc", "ftncn", "aftnsep", "aftnsepc", "aftncn", "nesttableprops", "fldinst", "formfield",
        "picprop", "blipuid", "levelnumbers", "listname", "userprops", "mmathPr", "wgrffmtfilter", "pnseclvl",
        "nonesttables",
    };

    public ConversorRtf(byte[] dados)
    {
        _d = dados;
        LeitoresComum.RegistrarCodificacoes();
    }

    /// <summary>
    /// A repeated message is ignored.
    /// </summary>
    private void Aviso(string s) { if (_avisos.Add(s)) _doc.Avisos.Add(s); }

    /// <summary>
    /// All top-level content shares one root state. The story is closed before the section, because
    /// `FimSecao` takes the blocks of the current `_hist`.
    /// </summary>
    public DocumentoFluxo Converter(GrupoRtf raiz)
    {
        var st = new EstadoRtf();
        Conteudo(raiz.Itens, st);
        // A truncated file ends here too: the open paragraph, table and section are kept.
        FimHistoria(st);
        FimSecao(final: true);
        if (_notas > 0) Aviso($"{_notas} nota(s) de rodapé tiveram o texto omitido (apenas a chamada foi mantida).");
        return _doc;
    }

    // ------------------------------------------------------------------ Group walk

    private static string? NomeDestino(GrupoRtf g, out bool asterisco)
    {
        // `{\*\fldinst ...}` gives "fldinst" with `asterisco` true; a group that starts with text
        // or with a subgroup has no name and returns null.
        int i = 0;
        asterisco = g.Itens.Count > 0 && g.Itens[0] is SimboloRtf { C: '*' };
        if (asterisco) i++;
        return i < g.Itens.Count && g.Itens[i] is PalavraRtf w ? w.Nome : null;
    }

    private void Conteudo(List<NoRtf> itens, EstadoRtf st)
    {
        _pular = 0;
        foreach (var n in itens)
        {
            switch (n)
            {
                case TextoRtf t:
                {
                    int ini = t.Inicio, tam = t.Tam;
                    // Fallback bytes after \u are dropped, one byte counting as one character.
                    if (_pular > 0) { int k = Math.Min(_pular, tam); ini += k; tam -= k; _pular -= k; }
                    for (int k = 0; k < tam; k++) _bytes.Add(_d[ini + k]);
                    break;
                }
                case HexRtf h:
                    // A hex byte counts as one fallback character.
                    if (_pular > 0) _pular--;
                    else _bytes.Add(h.B);
                    break;
                // Binary data never becomes text; it can only use up a fallback character.
                case BinRtf:
                    if (_pular > 0) _pular--;
                    break;
                case SimboloRtf s:
                    // Pending bytes are decoded before the word or symbol runs, so they use the
                    // font that was in effect when they were read.
                    Descarregar(st);
                    if (_pular > 0) { _pular--; break; }
                    Simbolo(s.C, st);
                    break;
                case PalavraRtf w:
                    Descarregar(st);
                    // A control word that falls inside the fallback count is consumed as a
                    // fallback character, not applied.
                    if (_pular > 0) { _pular--; break; }
                    Palavra(w, st);
                    break;
                case GrupoRtf g:
                    Descarregar(st);
                    Grupo(g, st);
                    _pular = 0;
                    break;
            }
        }
        // Flushes text that ends the group, before the caller's state takes over again.
        Descarregar(st);
    }

    /// <summary>Subgroup: a special destination, or content with its own state (restored on exit).</summary>
    private void Grupo(GrupoRtf g, EstadoRtf pai)
    {
        // `ignoravel` is true when the group begins with `\*`.
        string? nome = NomeDestino(g, out bool ignoravel);
        switch (nome)
        {
            case "fonttbl": LerFontes(g); return;
            case "colortbl": LerCores(g); return;
            case "stylesheet": LerEstilos(g); return;
            case "listtable": LerListas(g); return;
            case "listoverridetable": LerOverrides(g); return;
            case "info": LerInfo(g); return;
            case "header": case "headerr": case "headerl": case "headerf":
            case "footer": case "footerr": case "footerl": case "footerf":
                CabecalhoRodape(nome, g, pai); return;
            case "field": Campo(g, pai); return;
            case "pict": Imagem(g); return;
            case "shp": Forma(g, pai); return;
            case "pn": LerPn(g, pai); return;
            case "listtext": case "pntext": RotuloTexto(g, pai); return;
            // Footnote text is dropped and only counted; the reference mark comes from `\chftn`.
            case "footnote": _notas++; return;
            case "object":
            {
                // OLE objects: only the cached \result is shown.
                var res = g.Itens.OfType<GrupoRtf>().FirstOrDefault(x => NomeDestino(x, out _) == "result");
                if (res is null) { Aviso("Objetos OLE incorporados foram ignorados."); return; }
                Conteudo(res.Itens, pai.Clonar());
                return;
            }
            case "upr":
            {
                // {\upr{ANSI}{\*\ud{Unicode}}}: the Unicode version is used.
                var ud = g.Itens.OfType<GrupoRtf>().FirstOrDefault(x => NomeDestino(x, out _) == "ud");
                if (ud is not null) Conteudo(ud.Itens, pai.Clonar());
                return;
            }
            // These destinations only wrap ordinary content, so they are read with a cloned state
            // like any other group.
            case "shppict": case "ud": case "fldrslt": case "result":
                Conteudo(g.Itens, pai.Clonar()); return;
        }
        // Unknown `\*` destinations and the names in `Pulados` are dropped; any other group, named
        // or not, is read as content.
        if (ignoravel || nome is not null && Pulados.Contains(nome)) return;
        Conteudo(g.Itens, pai.Clonar());
    }

    // ------------------------------------------------------------------ Text

    private Encoding Codificacao(int cp)
    {
        if (!_codificacoes.TryGetValue(cp, out var e)) _codificacoes[cp] = e = LeitoresComum.CodificacaoPorPagina(cp);
        return e;
    }

    /// <summary>Font by number; -1 or a number missing from the table gives the default font (\deff).</summary>
    private FonteRtf? Fonte(int f) => _fontes.TryGetValue(f < 0 ? _deff : f, out var r) ? r : _fontes.GetValueOrDefault(_deff);

    /// <summary>Code page of a font: its \cpg, else its \fcharset, else the document's.</summary>
    private int CpFonte(FonteRtf? f) =>
        f is null ? _cpDoc : f.Cp > 0 ? f.Cp : f.Charset >= 0 ? LeitoresComum.CpDeCharset(f.Charset, _cpDoc) : _cpDoc;

    /// <summary>Decodes the pending bytes (\'hh and text) in the current font's code page.</summary>
    private void Descarregar(EstadoRtf st)
    {
        if (_bytes.Count == 0) return;
        var arr = _bytes.ToArray();
        _bytes.Clear();
        // The code page comes from the font in `st.Car.F` at flush time, through `CpFonte` and the
        // encoding cache.
        Texto(Codificacao(CpFonte(Fonte(st.Car.F))).GetString(arr), st);
    }

    /// <summary>
    /// Creates the open paragraph lazily, so text, tabs and breaks always have a paragraph to go
    /// into.
    /// </summary>
    private Paragrafo Par() => _hist.Par ??= new Paragrafo();

    private void Texto(string s, EstadoRtf st)
    {
        if (s.Length == 0) return;
        // While capturing, text goes to the builder, and only the first piece's formatting is
        // kept.
        if (_captura is not null)
        {
            _propsCaptura ??= Props(st.Car);
            _captura.Append(s);
            return;
        }
        // Text marked `\deleted` is dropped.
        if (st.Car.Excluido) return;
        var props = Props(st.Car);
        if (LeitoresComum.FonteSimbolo(props.Fonte)) s = LeitoresComum.MapearSimbolo(s, props.Fonte);
        var par = Par();
        int ini = 0;
        // The loop also runs at `k == s.Length`, so the final piece is flushed. For "a\tb" this
        // gives a run "a", a tab item and then a new run "b", because the last item is then a tab
        // and not a run.
        for (int k = 0; k <= s.Length; k++)
        {
            // A literal tab in the text is a tab; other control bytes are dropped.
            if (k < s.Length && s[k] >= ' ') continue;
            if (k > ini)
            {
                string pedaco = s.Substring(ini, k - ini);
                // Adjacent text with equal formatting is appended to the same run instead of
                // creating a new one.
                if (par.Itens.Count > 0 && par.Itens[^1] is Trecho t && LeitoresComum.MesmasProps(t.Props, props)) t.Texto += pedaco;
                else par.Itens.Add(new Trecho(pedaco, props));
            }
            if (k < s.Length && s[k] == '\t') par.Itens.Add(new Tab { Props = props.Clonar() });
            ini = k + 1;
        }
    }

    /// <summary>
    /// An index outside the colour table yields null, which the callers treat as automatic or
    /// absent.
    /// </summary>
    private Cor? CorIdx(int i) => i >= 0 && i < _cores.Count ? _cores[i] : null;

    private PropsTexto Props(CarRtf c)
    {
        // `\cb0` (or none) means no background.
        var cb = c.Cb > 0 ? CorIdx(c.Cb) : null;
        return new PropsTexto
        {
            Fonte = Fonte(c.F)?.Nome is { Length: > 0 } nome ? nome : "Times New Roman",
            Tamanho = c.Fs / 2.0,
            Negrito = c.B, Italico = c.I, Sublinhado = c.Ul, Tachado = c.Strike,
            Maiusculas = c.Caps, Versalete = c.Scaps, Oculto = c.V,
            Cor = CorIdx(c.Cf) ?? Cor.Preto,
            // Highlight wins over the character background; a white background is no highlight.
            Realce = c.Hl > 0 ? CorIdx(c.Hl) : cb == Cor.Branco ? null : cb,
            Posicao = c.Pos, Espacamento = c.Esp, Link = c.Link,
        };
    }

    /// <summary>Shading: \shading (hundredths of a percent) of the foreground colour over the background.</summary>
    private Cor? CorSombra(int shd, int cf, int cb)
    {
        var fundo = cb > 0 ? CorIdx(cb) : null;
        // Without `\shading` only the background counts, and a white background is treated as
        // none.
        if (shd <= 0) return fundo == Cor.Branco ? null : fundo;
        var frente = CorIdx(cf) ?? Cor.Preto;
        var f = fundo ?? Cor.Branco;
        // `\shading2500` gives a = 0.25; black over white gives 255 + (0 − 255) × 0.25 = 191.25,
        // rounded to 191 on each channel.
        double a = Math.Clamp(shd / 10000.0, 0, 1);
        byte Mist(byte x, byte y) => (byte)Math.Round(y + (x - y) * a);
        return new Cor(Mist(frente.R, f.R), Mist(frente.G, f.G), Mist(frente.B, f.B));
    }

    private void Simbolo(char c, EstadoRtf st)
    {
        // Symbols not listed here (for example `\*` in content or `\|`) add nothing.
        switch (c)
        {
            case '\\': case '{': case '}': Texto(c.ToString(), st); break;
            case '~': Texto("\u00A0", st); break;
            case '-': Texto("\u00AD", st); break;
            case '_': Texto("\u2011", st); break;
        }
    }

    // ------------------------------------------------------------------ Control words

    private static bool Liga(PalavraRtf w) => !w.TemParam || w.Param != 0;

    /// <summary>
    /// The first switch changes state or inserts characters even while capturing; the second acts
    /// on the story's structure only outside a capture. `c` and `p` are read once, because each
    /// call handles a single word.
    /// </summary>
    private void Palavra(PalavraRtf w, EstadoRtf st)
    {
        var c = st.Car;
        var p = st.Par;
        int n = w.Param;
        switch (w.Nome)
        {
            // ---- document
            case "ansicpg": if (n > 0) _cpDoc = n; break;
            case "mac": _cpDoc = 10000; break;
            case "pc": _cpDoc = 437; break;
            case "pca": _cpDoc = 850; break;
            case "deff": _deff = n; break;
            // Document-level page words write both the defaults and the current section, so they
            // apply now and after a later `\sectd`.
            case "paperw": _secDoc.W = _sec.W = n; break;
            case "paperh": _secDoc.H = _sec.H = n; break;
            case "margl": _secDoc.ML = _sec.ML = n; break;
            case "margr": _secDoc.MR = _sec.MR = n; break;
            case "margt": _secDoc.MT = _sec.MT = n; break;
            case "margb": _secDoc.MB = _sec.MB = n; break;
            case "landscape": _secDoc.Paisagem = _sec.Paisagem = true; break;
            case "pgnstart": _secDoc.PgnStart = _sec.PgnStart = n; break;

            // ---- section
            case "sectd": _sec = _secDoc.Clonar(); break;
            case "pgwsxn": _sec.W = n; break;
            case "pghsxn": _sec.H = n; break;
            case "marglsxn": _sec.ML = n; break;
            case "margrsxn": _sec.MR = n; break;
            case "margtsxn": _sec.MT = n; break;
            case "margbsxn": _sec.MB = n; break;
            case "lndscpsxn": _sec.Paisagem = true; break;
            case "headery": _sec.HdrY = n; break;
            case "footery": _sec.FtrY = n; break;
            case "titlepg": _sec.TituloPg = Liga(w); break;
            case "pgnrestart": _sec.PgnRestart = true; break;
            case "pgncont": _sec.PgnRestart = false; break;
            case "pgnstarts": _sec.PgnStart = n; break;
            case "sbknone": _sec.SemQuebra = true; break;
            case "sbkpage": case "sbkodd": case "sbkeven": case "sbkcol": _sec.SemQuebra = false; break;
            case "sect":
                // Inside a capture `\sect` is ignored; otherwise the open paragraph and table are
                // closed before the section is built.
                if (_captura is null) { FimHistoria(st); FimSecao(final: false); }
                break;

            // ---- character
            case "plain": st.Car = new CarRtf { Link = c.Link }; break;
            case "f": c.F = n; break;
            // Sizes are in half-points; `\fs0` is ignored.
            case "fs": if (n > 0) c.Fs = n; break;
            case "b": c.B = Liga(w); break;
            case "i": c.I = Liga(w); break;
            case "strike": case "striked": c.Strike = Liga(w); break;
            case "caps": c.Caps = Liga(w); break;
            case "scaps": c.Scaps = Liga(w); break;
            case "v": c.V = Liga(w); break;
            case "deleted": c.Excluido = Liga(w); break;
            case "ul": case "uld": case "uldash": case "uldashd": case "uldashdd": case "uldb": case "ulhwave":
            case "ulldash": case "ulth": case "ulthd": case "ulthdash": case "ulthdashd": case "ulthdashdd":
            case "ulthldash": case "ululdbwave": case "ulw": case "ulwave":
                c.Ul = Liga(w); break;
            case "ulnone": c.Ul = false; break;
            case "cf": c.Cf = n; break;
            case "cb": case "chcbpat": c.Cb = n; break;
            case "highlight": c.Hl = n; break;
            case "super": c.Pos = PosicaoVertical.Sobrescrito; break;
            case "sub": c.Pos = PosicaoVertical.Subscrito; break;
            case "nosupersub": c.Pos = PosicaoVertical.Normal; break;
            case "up": c.Pos = n > 0 ? PosicaoVertical.Sobrescrito : PosicaoVertical.Normal; break;
            case "dn": c.Pos = n > 0 ? PosicaoVertical.Subscrito : PosicaoVertical.Normal; break;
            // `\expnd` is in quarter points and `\expndtw` in twips, both converted to points:
            // `\expndtw40` gives 2 pt.
            case "expnd": c.Esp = n / 4.0; break;
            case "expndtw": c.Esp = n / 20.0; break;
            // Replays the character style's words onto the current state.
            case "cs": AplicarEstilo(n, st, 0); break;

            // ---- paragraph
            case "pard": st.Par = new ParRtf(); st.Alvo = AlvoBordaRtf.Nenhum; break;
            // The style's paragraph words are applied here, and the paragraph words that follow in
            // the text override them.
            case "s": p.S = n; AplicarEstilo(n, st, 0); break;
            case "ql": p.Al = Alinhamento.Esquerda; break;
            case "qc": p.Al = Alinhamento.Centro; break;
            case "qr": p.Al = Alinhamento.Direita; break;
            case "qj": case "qd": p.Al = Alinhamento.Justificado; break;
            // Indents and spacing stay in twips until `PropsPar` divides them by 20.
            case "li": case "lin": p.Li = n; break;
            case "ri": case "rin": p.Ri = n; break;
            case "fi": p.Fi = n; break;
            case "sb": p.Sb = n; break;
            case "sa": p.Sa = n; break;
            case "sl": p.Sl = n; break;
            case "slmult": p.SlMult = n != 0; break;
            case "keepn": p.KeepN = Liga(w); break;
            case "keep": p.Keep = Liga(w); break;
            case "pagebb": p.PageBB = Liga(w); break;
            case "widctlpar": p.Viuvas = true; break;
            case "nowidctlpar": p.Viuvas = false; break;
            case "contextualspace": p.Contextual = true; break;
            case "intbl": p.InTbl = true; break;
            case "itap": p.Itap = n; break;
            case "ls": p.Ls = n; break;
            case "ilvl": p.Ilvl = n; break;
            case "tqr": p.TabTipo = TipoTabulacao.Direita; break;
            case "tqc": p.TabTipo = TipoTabulacao.Centro; break;
            case "tqdec": p.TabTipo = TipoTabulacao.Decimal; break;
            case "tldot": case "tlmdot": p.TabLider = '.'; break;
            case "tlhyph": p.TabLider = '-'; break;
            case "tlul": case "tlth": p.TabLider = '_'; break;
            case "tleq": p.TabLider = '='; break;
            // The type and leader words come before `\tx` and are reset after it. A stop within
            // 0.5 pt of an existing one replaces it: `\tqr\tldot\tx9360` gives a right tab at 468
            // pt with a dotted leader.
            case "tx":
                p.Tabs.RemoveAll(t => Math.Abs(t.Posicao - n / 20.0) < 0.5);
                p.Tabs.Add(new Tabulacao(n / 20.0, p.TabTipo, p.TabLider));
                p.TabTipo = TipoTabulacao.Esquerda; p.TabLider = '\0';
                break;
            case "tb": p.TabTipo = TipoTabulacao.Esquerda; p.TabLider = '\0'; break; // bar tab: ignored
            case "shading": p.Shading = n; break;
            case "cbpat": p.Cbpat = n; break;
            case "cfpat": p.Cfpat = n; break;

            // ---- borders: the target comes first, then style, width and colour
            case "brdrt": IniciarBorda(st, AlvoBordaRtf.ParT); break;
            case "brdrb": IniciarBorda(st, AlvoBordaRtf.ParB); break;
            case "brdrl": IniciarBorda(st, AlvoBordaRtf.ParL); break;
            case "brdrr": IniciarBorda(st, AlvoBordaRtf.ParR); break;
            case "box": IniciarBorda(st, AlvoBordaRtf.ParBox); break;
            // These targets are cleared, so the style, width and colour words after them are
            // discarded.
            case "brdrbtw": case "brdrbar": st.Alvo = AlvoBordaRtf.Nenhum; break;
            case "clbrdrt": IniciarBorda(st, AlvoBordaRtf.CelT); break;
            case "clbrdrb": IniciarBorda(st, AlvoBordaRtf.CelB); break;
            case "clbrdrl": IniciarBorda(st, AlvoBordaRtf.CelL); break;
            case "clbrdrr": IniciarBorda(st, AlvoBordaRtf.CelR); break;
            case "trbrdrt": IniciarBorda(st, AlvoBordaRtf.TabT); break;
            case "trbrdrb": IniciarBorda(st, AlvoBordaRtf.TabB); break;
            case "trbrdrl": IniciarBorda(st, AlvoBordaRtf.TabL); break;
            case "trbrdrr": IniciarBorda(st, AlvoBordaRtf.TabR); break;
            case "trbrdrh": IniciarBorda(st, AlvoBordaRtf.TabH); break;
            case "trbrdrv": IniciarBorda(st, AlvoBordaRtf.TabV); break;
            // Words like this one reach `Borda` and change the line of the current target only;
            // with no target they do nothing.
            case "brdrnone": case "brdrnil": Borda(st, _ => Linha.Nenhuma); break;
            case "brdrs": case "brdrsh": case "brdrhair": case "brdrengrave": case "brdremboss": case "brdrframe":
            case "brdroutset": case "brdrinset": case "brdrwavy":
                // A style word keeps a width already set, else uses a default (0.5 pt here, 1 pt
                // for `\brdrth`).
                Borda(st, l => l with { Estilo = EstiloLinha.Simples, Espessura = l.Espessura > 0 ? l.Espessura : 0.5 }); break;
            case "brdrth":
                Borda(st, l => l with { Estilo = EstiloLinha.Simples, Espessura = l.Espessura > 0 ? l.Espessura : 1 }); break;
            case "brdrdb": case "brdrtriple": case "brdrwavydb":
            case "brdrtnthsg": case "brdrthtnsg": case "brdrtnthtnsg": case "brdrtnthmg": case "brdrthtnmg":
            case "brdrtnthtnmg": case "brdrtnthlg": case "brdrthtnlg": case "brdrtnthtnlg":
                Borda(st, l => l with { Estilo = EstiloLinha.Dupla, Espessura = l.Espessura > 0 ? l.Espessura : 0.5 }); break;
            case "brdrdot":
                Borda(st, l => l with { Estilo = EstiloLinha.Pontilhada, Espessura = l.Espessura > 0 ? l.Espessura : 0.5 }); break;
            case "brdrdash": case "brdrdashsm": case "brdrdashd": case "brdrdashdd": case "brdrdashdotstr":
                Borda(st, l => l with { Estilo = EstiloLinha.Tracejada, Espessura = l.Espessura > 0 ? l.Espessura : 0.5 }); break;
            // Width in twips, held to 0.25–6 pt: `\brdrw15` gives 0.75 pt.
            case "brdrw": Borda(st, l => l with { Espessura = Math.Clamp(n / 20.0, 0.25, 6) }); break;
            case "brdrcf": Borda(st, l => l with { Cor = CorIdx(n) ?? Cor.Preto }); break;

            // ---- table row definition
            case "trowd": _hist.Def = new DefLinhaRtf(); st.Alvo = AlvoBordaRtf.Nenhum; break;
            case "trgaph": _hist.Def.TrGaph = n; break;
            // Positions are kept within 22 inches (Word's largest page) so the grid arithmetic cannot overflow.
            case "trleft": _hist.Def.TrLeft = Math.Clamp(n, -31680, 31680); break;
            // A negative `\trrh` becomes an exact row height in `FecharTabela`.
            case "trrh": _hist.Def.Rh = n; break;
            case "trhdr": _hist.Def.Hdr = true; break;
            case "trkeep": _hist.Def.Keep = true; break;
            case "trql": _hist.Def.Al = Alinhamento.Esquerda; break;
            case "trqc": _hist.Def.Al = Alinhamento.Centro; break;
            case "trqr": _hist.Def.Al = Alinhamento.Direita; break;
            case "trpaddl": _hist.Def.PadL = n; break;
            case "trpaddr": _hist.Def.PadR = n; break;
            case "trpaddt": _hist.Def.PadT = n; break;
            case "trpaddb": _hist.Def.PadB = n; break;
            // Units 0 mean "no padding given", so the value is dropped.
            case "trpaddfl": if (n == 0) _hist.Def.PadL = null; break;
            case "trpaddfr": if (n == 0) _hist.Def.PadR = null; break;
            case "trpaddft": if (n == 0) _hist.Def.PadT = null; break;
            case "trpaddfb": if (n == 0) _hist.Def.PadB = null; break;
            // Cell words fill the pending cell until `\cellx` commits it.
            case "clmgf": _hist.Def.Pend.Mgf = true; break;
            case "clmrg": _hist.Def.Pend.Mrg = true; break;
            case "clvmgf": _hist.Def.Pend.VMgf = true; break;
            case "clvmrg": _hist.Def.Pend.VMrg = true; break;
            case "clvertalt": _hist.Def.Pend.Va = AlinhamentoVertical.Topo; break;
            case "clvertalc": _hist.Def.Pend.Va = AlinhamentoVertical.Centro; break;
            case "clvertalb": _hist.Def.Pend.Va = AlinhamentoVertical.Base; break;
            case "clcbpat": _hist.Def.Pend.Cbpat = n; break;
            case "clcfpat": _hist.Def.Pend.Cfpat = n; break;
            case "clshdng": _hist.Def.Pend.Shd = n; break;
            // Cell padding becomes the table's; \clpadt is the left and \clpadl the top one, as Word writes them.
            case "clpadt": _hist.Def.PadL = n; break;
            case "clpadl": _hist.Def.PadT = n; break;
            case "clpadr": _hist.Def.PadR = n; break;
            case "clpadb": _hist.Def.PadB = n; break;
            // Commits the pending cell with its right edge in twips, clamped like `\trleft`.
            // `\cellx2880\cellx5760` defines two cells ending at 2880 and 5760.
            case "cellx":
            {
                var def = _hist.Def;
                def.Pend.Direita = Math.Clamp(n, -31680, 31680);
                def.Cels.Add(def.Pend);
                def.Pend = new DefCelRtf();
                st.Alvo = AlvoBordaRtf.Nenhum;
                break;
            }

            // ---- special characters
            case "u":
                Texto(((char)(n < 0 ? n + 65536 : n)).ToString(), st);
                _pular = st.Uc;
                break;
            case "uc": st.Uc = Math.Max(0, n); break;
            case "tab": InserirTab(st); break;
            case "emdash": Texto("\u2014", st); break;
            case "endash": Texto("\u2013", st); break;
            case "bullet": Texto("\u2022", st); break;
            case "lquote": Texto("\u2018", st); break;
            case "rquote": Texto("\u2019", st); break;
            case "ldblquote": Texto("\u201C", st); break;
            case "rdblquote": Texto("\u201D", st); break;
            case "emspace": Texto("\u2003", st); break;
            case "enspace": Texto("\u2002", st); break;
            case "qmspace": Texto("\u2005", st); break;
            case "zwj": Texto("\u200D", st); break;
            case "zwnj": Texto("\u200C", st); break;
            case "chftn":
            {
                // Each `\chftn` takes the next number in document order.
                _numNota++;
                Texto(_numNota.ToString(), st);
                break;
            }
        }
        if (_captura is not null) return;
        // Structure acts only on the story, never inside instructions, labels or names.
        switch (w.Nome)
        {
            case "par": FimParagrafo(st, celula: false); break;
            // The nested cell's paragraph is added to the outer cell being built.
            case "nestcell": FimParagrafo(st, celula: true); Aviso("Tabelas aninhadas foram achatadas na célula externa."); break;
            case "cell": FimCelula(st); break;
            case "row": FimLinha(st); break;
            // Line and column breaks are added to the open paragraph, which is created if needed.
            case "line": Par().Itens.Add(new QuebraLinha()); break;
            case "column": Par().Itens.Add(new QuebraColuna()); break;
            case "page":
            {
                // A page break before any content becomes a break before the paragraph (or table).
                var par = _hist.Par;
                // A table that ended before this break is closed first, so the break follows it.
                if (_hist.EmTabela && !st.Par.InTbl && st.Par.Itap == 0) FecharTabela(_hist);
                // The pending break is used by the next paragraph (as a page break before it) or
                // by the next table (as a separate block before it).
                if (par is null || par.Itens.Count == 0) _hist.QuebraPendente = true;
                else par.Itens.Add(new QuebraPagina());
                break;
            }
            // `\chpgn` becomes a live page-number field with the current formatting.
            case "chpgn": Par().Itens.Add(new Campo { Tipo = TipoCampo.Pagina, Props = Props(st.Car) }); break;
        }
    }

    private void InserirTab(EstadoRtf st)
    {
        // Inside a capture the tab is kept as a character of the captured text.
        if (_captura is not null) { _captura.Append('\t'); return; }
        if (st.Car.Excluido) return;
        Par().Itens.Add(new Tab { Props = Props(st.Car) });
    }

    /// <summary>Applies a style's words to the state, its \sbasedon chain first.</summary>
    private void AplicarEstilo(int num, EstadoRtf st, int prof)
    {
        // The depth limit of 20 stops cyclic `\sbasedon` chains, and a style based on itself is
        // not re-entered. The base style is applied first so that the style's own words override
        // it.
        if (prof > 20 || !_estilos.TryGetValue(num, out var e)) return;
        if (e.Base is int b && b != num) AplicarEstilo(b, st, prof + 1);
        foreach (var w in e.Palavras) Palavra(w, st);
    }

    // ------------------------------------------------------------------ Borders

    private void IniciarBorda(EstadoRtf st, AlvoBordaRtf alvo)
    {
        st.Alvo = alvo;
        // A cell border word marks the pending cell, so its borders replace the table's for that
        // cell.
        if (alvo is AlvoBordaRtf.CelT or AlvoBordaRtf.CelB or AlvoBordaRtf.CelL or AlvoBordaRtf.CelR) _hist.Def.Pend.TemBordas = true;
        Borda(st, _ => Linha.Nenhuma);
    }

    /// <summary>Changes the line of the current border target (paragraph, pending cell or table).</summary>
    private void Borda(EstadoRtf st, Func<Linha, Linha> f)
    {
        Bordas b;
        // The first switch picks which border set to change (paragraph borders are created on
        // first use); the second picks the side. All `Tab*` targets reach the default branch.
        switch (st.Alvo)
        {
            case AlvoBordaRtf.ParT: case AlvoBordaRtf.ParB: case AlvoBordaRtf.ParL: case AlvoBordaRtf.ParR: case AlvoBordaRtf.ParBox:
                b = st.Par.Bordas ??= new Bordas(); break;
            case AlvoBordaRtf.CelT: case AlvoBordaRtf.CelB: case AlvoBordaRtf.CelL: case AlvoBordaRtf.CelR:
                b = _hist.Def.Pend.Bordas; break;
            case AlvoBordaRtf.Nenhum: return;
            default: b = _hist.Def.TabBordas; break;
        }
        switch (st.Alvo)
        {
            case AlvoBordaRtf.ParT: case AlvoBordaRtf.CelT: case AlvoBordaRtf.TabT: b.Superior = f(b.Superior); break;
            case AlvoBordaRtf.ParB: case AlvoBordaRtf.CelB: case AlvoBordaRtf.TabB: b.Inferior = f(b.Inferior); break;
            case AlvoBordaRtf.ParL: case AlvoBordaRtf.CelL: case AlvoBordaRtf.TabL: b.Esquerda = f(b.Esquerda); break;
            case AlvoBordaRtf.ParR: case AlvoBordaRtf.CelR: case AlvoBordaRtf.TabR: b.Direita = f(b.Direita); break;
            case AlvoBordaRtf.TabH: b.InternaHorizontal = f(b.InternaHorizontal); break;
            case AlvoBordaRtf.TabV: b.InternaVertical = f(b.InternaVertical); break;
            case AlvoBordaRtf.ParBox:
                // `\box` applies the same change to all four sides.
                b.Superior = f(b.Superior); b.Inferior = f(b.Inferior); b.Esquerda = f(b.Esquerda); b.Direita = f(b.Direita);
                break;
        }
    }

    // ------------------------------------------------------------------ Paragraphs, cells and tables

    private PropsParagrafo PropsPar(ParRtf p)
    {
        // Twips become points by dividing by 20, and tab stops are sorted by position.
        var pp = new PropsParagrafo
        {
            Alinhamento = p.Al,
            EspacoAntes = p.Sb / 20.0, EspacoDepois = p.Sa / 20.0,
            RecuoEsquerdo = p.Li / 20.0, RecuoDireito = p.Ri / 20.0, RecuoPrimeiraLinha = p.Fi / 20.0,
            Tabulacoes = p.Tabs.OrderBy(t => t.Posicao).ToList(),
            ControleViuvas = p.Viuvas, ManterComProximo = p.KeepN, ManterLinhasJuntas = p.Keep,
            QuebraPaginaAntes = p.PageBB, EspacamentoContextual = p.Contextual,
            Sombreamento = CorSombra(p.Shading, p.Cfpat, p.Cbpat),
            Bordas = p.Bordas is { Alguma: true } ? p.Bordas.Clonar() : null,
            Estilo = _estilos.TryGetValue(p.S, out var e) && e.Nome.Length > 0 ? e.Nome : null,
        };
        // \sl0 (or none) is automatic single spacing.
        if (p.Sl != 0) LeitoresComum.Entrelinha(pp, p.Sl, p.SlMult);
        return pp;
    }

    private void FimParagrafo(EstadoRtf st, bool celula)
    {
        var h = _hist;
        // A `\par` with no open paragraph still adds an empty paragraph, so blank lines survive.
        var par = h.Par ?? new Paragrafo();
        h.Par = null;
        var pr = st.Par;
        var nivel = Nivel(pr, out _, out _);
        // A list paragraph without its own indents takes the ones of its level.
        if (nivel is not null && pr.Li == 0 && pr.Fi == 0)
        {
            // The level's words run on a copy, so the paragraph state `st.Par` keeps its own
            // values for the paragraphs that follow.
            var tmp = new EstadoRtf { Par = pr.Clonar() };
            foreach (var w in nivel.Props) Palavra(w, tmp);
            pr = tmp.Par;
        }
        par.Props = PropsPar(pr);
        par.PropsMarca = Props(st.Car);
        Rotulo(par, st);
        // A stored `\listtext` label serves only the paragraph it came before.
        h.Rotulo = null; h.PropsRotulo = null;
        // Table paragraphs go into the current cell, not into the story.
        if (celula || pr.InTbl || pr.Itap > 0)
        {
            if (pr.Itap > 1) Aviso("Tabelas aninhadas foram achatadas na célula externa.");
            h.EmTabela = true;
            h.CelulaAtual.Add(par);
            return;
        }
        // The first paragraph outside a table closes any table still being built.
        if (h.EmTabela) FecharTabela(h);
        if (h.QuebraPendente) { par.Props.QuebraPaginaAntes = true; h.QuebraPendente = false; }
        h.Blocos.Add(par);
    }

    private void FimCelula(EstadoRtf st)
    {
        FimParagrafo(st, celula: true);
        var h = _hist;
        var cel = new CelulaTabela();
        // The cell takes every paragraph gathered since the last `\cell`.
        cel.Blocos.AddRange(h.CelulaAtual);
        h.CelulaAtual = new List<Bloco>();
        h.CelsLinha.Add(cel);
    }

    private void FimLinha(EstadoRtf st)
    {
        var h = _hist;
        // Content left after the last \cell still makes a cell of this row.
        if (h.Par is { Itens.Count: > 0 } || h.CelulaAtual.Count > 0) FimCelula(st);
        else h.Par = null;
        // The row is stored with the definition in effect at `\row`, which later `\trowd` words do
        // not affect.
        h.Linhas.Add((h.CelsLinha, h.Def.Clonar()));
        h.CelsLinha = new List<CelulaTabela>();
        h.EmTabela = true;
    }

    /// <summary>Builds the story's open table, its column grid taken from the \cellx of every row.</summary>
    private void FecharTabela(HistoriaRtf h)
    {
        h.EmTabela = false;
        // Flushes a cell or row left without its closing `\cell` or `\row`.
        if (h.CelulaAtual.Count > 0 || h.CelsLinha.Count > 0)
        {
            if (h.CelulaAtual.Count > 0)
            {
                var cel = new CelulaTabela();
                cel.Blocos.AddRange(h.CelulaAtual);
                h.CelulaAtual = new List<Bloco>();
                h.CelsLinha.Add(cel);
            }
            h.Linhas.Add((h.CelsLinha, h.Def.Clonar()));
            h.CelsLinha = new List<CelulaTabela>();
        }
        var linhas = h.Linhas;
        h.Linhas = new();
        // With no rows there is nothing to build, and the story's rows have already been reset.
        if (linhas.Count == 0) return;

        var limites = new List<List<int>>();
        var todos = new List<int>();
        foreach (var (cels, def) in linhas)
        {
            List<int>? cent = null;
            // A row's boundaries are `\trleft` followed by each `\cellx`. When the row has none,
            // `LimitesLinha` supplies them from the number of cells, and all rows' boundaries feed
            // one shared column grid.
            if (def.Cels.Count > 0)
            {
                cent = new List<int> { def.TrLeft };
                cent.AddRange(def.Cels.Select(x => x.Direita));
            }
            cent = LeitoresComum.LimitesLinha(cent, cels.Count);
            limites.Add(cent);
            todos.AddRange(cent);
        }
        var grade = LeitoresComum.GradeColunas(todos);

        var t = new Tabela();
        // Column widths are the gaps between consecutive grid boundaries in points: a grid of 0,
        // 2880 and 5760 gives two columns of 144 pt.
        for (int k = 1; k < grade.Count; k++) t.Colunas.Add((grade[k] - grade[k - 1]) / 20.0);
        var d0 = linhas[0].Def;
        t.Alinhamento = d0.Al;
        // Only left-aligned tables take an indent, taken from the grid's first boundary.
        t.Recuo = t.Alinhamento == Alinhamento.Esquerda ? grade[0] / 20.0 : 0;
        t.Bordas = d0.TabBordas.Clonar();
        // Left and right cell padding fall back to `\trgaph`; top and bottom fall back to 0. The
        // first row supplies these values for the whole table.
        t.MargemCelulaEsquerda = (d0.PadL ?? d0.TrGaph) / 20.0;
        t.MargemCelulaDireita = (d0.PadR ?? d0.TrGaph) / 20.0;
        t.MargemCelulaSuperior = (d0.PadT ?? 0) / 20.0;
        t.MargemCelulaInferior = (d0.PadB ?? 0) / 20.0;
        for (int li = 0; li < linhas.Count; li++)
        {
            var (cels, def) = linhas[li];
            var cent = limites[li];
            var lin = new LinhaTabela
            {
                Cabecalho = def.Hdr, NaoDividir = def.Keep,
                AlturaMinima = Math.Abs(def.Rh / 20.0), AlturaExata = def.Rh < 0,
            };
            int ci0 = LeitoresComum.IndiceGrade(grade, cent[0]);
            // A row that starts right of the grid's first boundary gets an empty leading cell
            // spanning the skipped columns.
            if (ci0 > 0) lin.Celulas.Add(new CelulaTabela { Mescla = ci0, Bordas = new Bordas() });
            // Covers both the cells found and the cells defined; a missing cell becomes empty, and
            // every empty cell gets one empty paragraph.
            int n = Math.Max(cels.Count, cent.Count - 1);
            for (int ci = 0; ci < n; ci++)
            {
                var cel = ci < cels.Count ? cels[ci] : new CelulaTabela();
                if (cel.Blocos.Count == 0) cel.Blocos.Add(new Paragrafo());
                var dc = ci < def.Cels.Count ? def.Cels[ci] : null;
                int esq = LeitoresComum.IndiceGrade(grade, cent[ci]), dir = LeitoresComum.IndiceGrade(grade, cent[ci + 1]);
                // A cell spans the grid columns between its two boundaries, at least one. The
                // `Math.Min` keeps the right index inside the grid.
                int mescla = Math.Max(1, dir - esq);
                double largura = (grade[Math.Min(dir, grade.Count - 1)] - grade[esq]) / 20.0;
                // \clmrg: the cell continues the horizontal merge begun by \clmgf on its left.
                if (dc is { Mrg: true } && lin.Celulas.Count > 0)
                {
                    lin.Celulas[^1].Mescla += mescla;
                    lin.Celulas[^1].Largura += largura;
                    continue;
                }
                cel.Mescla = mescla;
                cel.Largura = largura;
                if (dc is not null)
                {
                    cel.MesclaVertical = dc.VMgf ? MesclagemVertical.Inicio : dc.VMrg ? MesclagemVertical.Continua : MesclagemVertical.Nenhuma;
                    cel.AlinhamentoVertical = dc.Va;
                    if (dc.TemBordas) cel.Bordas = dc.Bordas.Clonar();
                    cel.Sombreamento = CorSombra(dc.Shd, dc.Cfpat, dc.Cbpat);
                }
                lin.Celulas.Add(cel);
            }
            while (lin.Celulas.Sum(c => c.Mescla) > t.Colunas.Count) t.Colunas.Add(72);
            t.Linhas.Add(lin);
        }
        // A page break waiting before the table becomes its own block ahead of it.
        if (h.QuebraPendente) { h.Blocos.Add(new QuebraPaginaBloco()); h.QuebraPendente = false; }
        h.Blocos.Add(t);
    }

    /// <summary>Closes the current story: a paragraph without a final \par and an open table.</summary>
    private void FimHistoria(EstadoRtf st)
    {
        // Text, a paragraph and a table still open are flushed in that order, so the paragraph can
        // join the table before it is closed.
        Descarregar(st);
        if (_hist.Par is not null) FimParagrafo(st, celula: false);
        if (_hist.EmTabela || _hist.Linhas.Count > 0) FecharTabela(_hist);
    }

    // ------------------------------------------------------------------ Sections

    private void FimSecao(bool final)
    {
        var h = _hist;
        // A fresh story starts here, so content after `\sect` goes to the next section.
        _hist = new HistoriaRtf();
        // A document that ends right after \sect adds no empty last section.
        if (final && h.Blocos.Count == 0 && _doc.Secoes.Count > 0) return;
        var s = _sec;
        int w = s.W, alt = s.H;
        // In landscape the longer side becomes the width; if the width is already the longer side
        // nothing changes.
        if (s.Paisagem && w < alt) (w, alt) = (alt, w);
        var sec = new Secao
        {
            Pagina = LeitoresComum.PaginaTwips(w, alt, s.ML, s.MR, s.MT, s.MB, s.HdrY, s.FtrY),
            ComecaEmPaginaNova = _doc.Secoes.Count == 0 || !s.SemQuebra,
            PrimeiraDiferente = s.TituloPg,
            Cabecalho = _cab, Rodape = _rod,
        };
        // A start number is set on `\pgnrestart`, or for the first section when its start is not
        // 1.
        if (s.PgnRestart || _doc.Secoes.Count == 0 && s.PgnStart != 1) sec.NumeroInicial = s.PgnStart;
        if (s.TituloPg) { sec.CabecalhoPrimeira = _cabP ?? new(); sec.RodapePrimeira = _rodP ?? new(); }
        sec.Blocos.AddRange(h.Blocos);
        // A section always holds at least one paragraph.
        if (sec.Blocos.Count == 0) sec.Blocos.Add(new Paragrafo());
        _doc.Secoes.Add(sec);
    }

    /// <summary>Header/footer: its own story, kept for this section and the next ones until replaced.</summary>
    private void CabecalhoRodape(string nome, GrupoRtf g, EstadoRtf pai)
    {
        var blocos = Historia(g, pai);
        switch (nome)
        {
            case "header": case "headerr": _cab = blocos; break;
            // Even-page variants are used only when no common header or footer exists yet.
            case "headerl": _cab ??= blocos; break;   // even pages: only without a common header
            case "headerf": _cabP = blocos; break;
            case "footer": case "footerr": _rod = blocos; break;
            case "footerl": _rod ??= blocos; break;
            case "footerf": _rodP = blocos; break;
        }
    }

    /// <summary>Reads a group as a separate story (header, text box) and returns its blocks.</summary>
    private List<Bloco> Historia(GrupoRtf g, EstadoRtf pai)
    {
        var salvo = _hist;
        // The pending bytes and the story are saved, so the group is read in isolation and the
        // surrounding text resumes exactly where it was.
        var bytes = _bytes.ToArray();
        _bytes.Clear();
        _hist = new HistoriaRtf();
        var st = pai.Clonar();
        // The header or box inherits the character formatting around it but starts with default
        // paragraph properties.
        st.Par = new ParRtf();
        Conteudo(g.Itens, st);
        FimHistoria(st);
        var blocos = _hist.Blocos;
        _hist = salvo;
        _bytes.AddRange(bytes);
        return blocos;
    }

    // ------------------------------------------------------------------ Control tables

    /// <summary>Decoded plain text of a control group.</summary>
    private string Capturar(List<NoRtf> itens, EstadoRtf st, out PropsTexto? props)
    {
        // The previous capture target is restored afterwards, so captures can nest, for example a
        // field inside a list label.
        var salvo = _captura;
        var salvoProps = _propsCaptura;
        var sb = new StringBuilder();
        _captura = sb;
        _propsCaptura = null;
        Conteudo(itens, st);
        props = _propsCaptura;
        _captura = salvo;
        _propsCaptura = salvoProps;
        return sb.ToString();
    }

    private string Capturar(List<NoRtf> itens, EstadoRtf st) => Capturar(itens, st, out _);

    private void LerFontes(GrupoRtf g)
    {
        FonteRtf? atual = null;
        var nome = new List<byte>();
        // Decodes the collected name bytes with the entry's own code page, which is why
        // `\fcharset` and `\cpg` must come before the name.
        void Fechar()
        {
            if (atual is not null && nome.Count > 0)
                atual.Nome = Codificacao(CpFonte(atual)).GetString(nome.ToArray()).Trim();
            nome.Clear();
        }
        void Itens(List<NoRtf> itens, int prof)
        {
            foreach (var n in itens)
            {
                switch (n)
                {
                    // `{\f1\fcharset0 Arial;}` makes entry 1 named "Arial"; a later entry with the
                    // same number replaces it.
                    case PalavraRtf w when w.Nome == "f":
                        Fechar();
                        atual = new FonteRtf();
                        _fontes[w.Param] = atual;
                        break;
                    case PalavraRtf w when atual is not null && w.Nome == "fcharset": atual.Charset = w.Param; break;
                    case PalavraRtf w when atual is not null && w.Nome == "cpg": atual.Cp = w.Param; break;
                    case HexRtf h: nome.Add(h.B); break;
                    case TextoRtf t:
                        for (int k = 0; k < t.Tam; k++)
                        {
                            byte b = _d[t.Inicio + k];
                            // The semicolon ends the entry; text after it is ignored until the
                            // next `\f` starts a new one.
                            if (b == (byte)';') { Fechar(); atual = null; }
                            else nome.Add(b);
                        }
                        break;
                    // Descends up to four levels into plain subgroups, skipping `\*` destinations,
                    // `\panose` and `\falt`.
                    case GrupoRtf sub when prof < 4 && NomeDestino(sub, out bool ig) is var nd && !ig && nd is not ("panose" or "falt"):
                        Itens(sub.Itens, prof + 1);
                        break;
                }
            }
        }
        Itens(g.Itens, 0);
        Fechar();
    }

    private void LerCores(GrupoRtf g)
    {
        // Components accumulate until a semicolon ends an entry, then reset.
        int r = 0, gr = 0, b = 0;
        bool tem = false;
        foreach (var n in g.Itens)
        {
            if (n is PalavraRtf w)
            {
                switch (w.Nome)
                {
                    case "red": r = w.Param; tem = true; break;
                    case "green": gr = w.Param; tem = true; break;
                    case "blue": b = w.Param; tem = true; break;
                }
            }
            else if (n is TextoRtf t)
            {
                for (int k = 0; k < t.Tam; k++)
                {
                    if (_d[t.Inicio + k] != (byte)';') continue;
                    // An entry without components is the automatic colour (null).
                    _cores.Add(tem ? new Cor((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(gr, 0, 255), (byte)Math.Clamp(b, 0, 255)) : null);
                    r = gr = b = 0; tem = false;
                }
            }
        }
    }

    private void LerEstilos(GrupoRtf g)
    {
        foreach (var sub in g.Itens.OfType<GrupoRtf>())
        {
            var e = new EstiloRtf();
            bool tabela = false;
            foreach (var n in sub.Itens)
            {
                if (n is not PalavraRtf w) continue;
                switch (w.Nome)
                {
                    case "s": e.Num = w.Param; break;
                    case "cs": e.Num = w.Param; e.Caractere = true; break;
                    // Table styles (`\ts`) and `\ds` styles are read but not stored.
                    case "ts": case "ds": tabela = true; break;
                    case "sbasedon": e.Base = w.Param; break;
                    // These words only describe the style, so they are left out of the words
                    // replayed by `AplicarEstilo`.
                    case "snext": case "additive": case "sautoupd": case "slink": case "sqformat": case "spriority":
                    case "ssemihidden": case "sunhideused": case "shidden": case "slocked": case "styrsid": case "sreply":
                        break;
                    default: e.Palavras.Add(w); break;
                }
            }
            if (tabela) continue;
            // Only the text (and \u characters) makes the name; the formatting words are kept above.
            var nomeEstilo = Capturar(sub.Itens.Where(x => x is TextoRtf or HexRtf or SimboloRtf or PalavraRtf { Nome: "u" }).ToList(), new EstadoRtf());
            int fim = nomeEstilo.IndexOf(';');
            // The name is the text up to the first semicolon, trimmed.
            e.Nome = (fim >= 0 ? nomeEstilo[..fim] : nomeEstilo).Trim();
            // A character style shares the number space with paragraph styles only in name; the
            // paragraph one wins the slot.
            if (!e.Caractere || !_estilos.ContainsKey(e.Num)) _estilos[e.Num] = e;
        }
    }

    private NivelRtf LerNivel(GrupoRtf g)
    {
        var nv = new NivelRtf();
        foreach (var n in g.Itens)
        {
            if (n is GrupoRtf sub)
            {
                if (NomeDestino(sub, out _) != "leveltext") continue;
                // First character is the length; \'00-\'08 stand for the level numbers.
                string s = Capturar(sub.Itens, new EstadoRtf());
                // For the text `\'02\'00.`, the length byte 2 keeps the two characters `\x00` and
                // ".", so any trailing semicolon is excluded.
                if (s.Length > 0) nv.Texto = s.Substring(1, Math.Min(s[0], s.Length - 1));
                continue;
            }
            if (n is not PalavraRtf w) continue;
            switch (w.Nome)
            {
                case "listlevel": break;
                case "levelnfc": case "levelnfcn": nv.Nfc = w.Param; break;
                case "levelstartat": nv.Inicio = w.Param; break;
                case "levelfollow": nv.Seguir = w.Param; break;
                case "levellegal": nv.Legal = Liga(w); break;
                case "levelnorestart": nv.NaoReiniciar = Liga(w); break;
                case "leveljc": case "leveljcn": case "levelold": case "levelprev": case "levelprevspace":
                case "levelspace": case "levelindent": case "leveltemplateid": case "levelpicture": case "lvltentative":
                    break;
                // Other words (indents, fonts, sizes) are kept and replayed: the paragraph ones by
                // `FimParagrafo`, the character ones by `RotuloLista`.
                default: nv.Props.Add(w); break;
            }
        }
        return nv;
    }

    private void LerListas(GrupoRtf g)
    {
        foreach (var sub in g.Itens.OfType<GrupoRtf>())
        {
            if (NomeDestino(sub, out _) != "list") continue;
            var l = new ListaRtf();
            foreach (var n in sub.Itens)
            {
                if (n is PalavraRtf { Nome: "listid" } w) l.Id = w.Param;
                else if (n is GrupoRtf lv && NomeDestino(lv, out _) == "listlevel") l.Niveis.Add(LerNivel(lv));
            }
            // Lists are keyed by `\listid`; a later list with the same id replaces the earlier
            // one.
            _listas[l.Id] = l;
        }
    }

    private void LerOverrides(GrupoRtf g)
    {
        foreach (var sub in g.Itens.OfType<GrupoRtf>())
        {
            if (NomeDestino(sub, out _) != "listoverride") continue;
            int listid = 0, ls = 0, nivel = 0;
            var inicio = new Dictionary<int, int>();
            foreach (var n in sub.Itens)
            {
                if (n is PalavraRtf w)
                {
                    if (w.Nome == "listid") listid = w.Param;
                    else if (w.Nome == "ls") ls = w.Param;
                }
                else if (n is GrupoRtf lfo && NomeDestino(lfo, out _) == "lfolevel")
                {
                    // Each \lfolevel overrides the next level; only a start override is used.
                    bool comInicio = false;
                    // Without `\levelstartat` an overridden start is 1.
                    int valor = 1;
                    void Varrer(GrupoRtf x)
                    {
                        foreach (var m in x.Itens)
                        {
                            if (m is PalavraRtf { Nome: "listoverridestartat" }) comInicio = true;
                            else if (m is PalavraRtf { Nome: "levelstartat" } ws) valor = ws.Param;
                            else if (m is GrupoRtf gg && NomeDestino(gg, out _) == "listlevel") Varrer(gg);
                        }
                    }
                    Varrer(lfo);
                    // `nivel` counts `\lfolevel` groups in order, so the third group overrides
                    // level 2.
                    if (comInicio) inicio[nivel] = valor;
                    nivel++;
                }
            }
            // Overrides are keyed by their `\ls` number, which paragraphs reference.
            _overrides[ls] = (listid, inicio);
        }
    }

    private void LerInfo(GrupoRtf g)
    {
        foreach (var sub in g.Itens.OfType<GrupoRtf>())
        {
            string? nome = NomeDestino(sub, out _);
            // Only title and author are read; empty values leave the document's fields unchanged.
            if (nome is not ("title" or "author")) continue;
            string s = Capturar(sub.Itens, new EstadoRtf()).Trim();
            if (s.Length == 0) continue;
            if (nome == "title") _doc.Titulo = s;
            else _doc.Autor = s;
        }
    }

    // ------------------------------------------------------------------ Lists

    /// <summary>List level of the paragraph (\ls + \ilvl), or null.</summary>
    private NivelRtf? Nivel(ParRtf p, out ListaRtf? lista, out int ilvl)
    {
        lista = null;
        ilvl = 0;
        // Returns null for `\ls0`, an unknown override, an unknown list or a list with no levels.
        if (p.Ls <= 0 || !_overrides.TryGetValue(p.Ls, out var ov) || !_listas.TryGetValue(ov.ListaId, out lista) || lista.Niveis.Count == 0)
            return null;
        // An out-of-range `\ilvl` is clamped to the nearest defined level.
        ilvl = Math.Clamp(p.Ilvl, 0, lista.Niveis.Count - 1);
        return lista.Niveis[ilvl];
    }

    /// <summary>Paragraph label: list (\ls), old numbering (\pn) or the stored \listtext.</summary>
    private void Rotulo(Paragrafo par, EstadoRtf st)
    {
        // A real list label wins over `\pn`, which wins over a stored `\listtext`.
        var p = st.Par;
        var nv = Nivel(p, out var lista, out int ilvl);
        if (nv is not null && lista is not null)
        {
            RotuloLista(par, st, nv, lista, ilvl);
            // A list paragraph ends any old-style `\pn` sequence.
            Array.Clear(_pnAtivo);
            return;
        }
        if (p.Pn is not null)
        {
            RotuloPn(par, st, p.Pn);
            return;
        }
        // Outside a table, a paragraph without numbering ends the old-style (\pn) sequence.
        if (!p.InTbl) Array.Clear(_pnAtivo);
        if (_hist.Rotulo is { Length: > 0 } r)
        {
            // The stored label keeps the formatting it was captured with, falling back to the
            // current one.
            var props = _hist.PropsRotulo ?? Props(st.Car);
            if (LeitoresComum.FonteSimbolo(props.Fonte)) r = LeitoresComum.MapearSimbolo(r, props.Fonte);
            par.RotuloLista = r;
            par.PropsRotulo = props;
        }
    }

    private void RotuloLista(Paragrafo par, EstadoRtf st, NivelRtf nv, ListaRtf lista, int ilvl)
    {
        // Per-list counters are created on first use, so every override of the list continues one
        // shared count unless it overrides the level's start.
        var ini = _overrides[st.Par.Ls].Inicio;
        if (!_contadores.TryGetValue(lista.Id, out var ct))
        {
            ct = (new int[9], new bool[9]);
            _contadores[lista.Id] = ct;
        }
        int nNiveis = Math.Min(9, lista.Niveis.Count);
        ilvl = Math.Min(ilvl, nNiveis - 1);
        int Valor(int nl)
        {
            // An active level override counts from its own start.
            if (ini.TryGetValue(nl, out var ov))
                return _contadoresLs.TryGetValue((st.Par.Ls, nl), out var cur2) ? cur2 : ov;
            return ct.Ativo[nl] ? ct.Valor[nl] : lista.Niveis[nl].Inicio;
        }
        // Paragraphs at levels 0, 1, 1, 0, 1 get 1; 1, 2; 2; 1, because the second level-0
        // paragraph resets level 1.
        if (ini.TryGetValue(ilvl, out int over))
            _contadoresLs[(st.Par.Ls, ilvl)] = _contadoresLs.TryGetValue((st.Par.Ls, ilvl), out var cur) ? cur + 1 : over;
        else
        {
            ct.Valor[ilvl] = ct.Ativo[ilvl] ? ct.Valor[ilvl] + 1 : lista.Niveis[ilvl].Inicio;
            ct.Ativo[ilvl] = true;
        }
        // Deeper levels restart unless they carry \levelnorestart.
        for (int k = ilvl + 1; k < 9; k++)
            if (k >= nNiveis || !lista.Niveis[k].NaoReiniciar) { ct.Ativo[k] = false; _contadoresLs.Remove((st.Par.Ls, k)); }

        // Under `\levellegal`, the other levels shown in the label are rendered as plain decimals.
        string Num(int k) => LeitoresComum.Numerar(Valor(k), nv.Legal && k != ilvl ? "1" : LeitoresComum.FormatoNfc(lista.Niveis[k].Nfc));
        // `TextoNivel` replaces the level placeholders in the level text with these numbers; an
        // empty result gives no label.
        string rotulo = LeitoresComum.TextoNivel(nv.Texto, nNiveis, Num);
        if (rotulo.Length == 0) return;

        // The label takes the paragraph mark's formatting with the level's character words on top.
        var tmp = new EstadoRtf { Car = st.Car.Clonar() };
        foreach (var w in nv.Props) Palavra(w, tmp);
        var props = Props(tmp.Car);
        // The label never shows underline, hidden text or the hyperlink of the paragraph mark.
        props.Sublinhado = false;
        props.Oculto = false;
        props.Link = null;
        // Labels in a symbol font, or with characters in U+F000–U+F0FF, are remapped and then
        // drawn in the paragraph mark's font.
        if (LeitoresComum.FonteSimbolo(props.Fonte) || rotulo.Any(x => x is >= '\xF000' and <= '\xF0FF'))
        {
            rotulo = LeitoresComum.MapearSimbolo(rotulo, props.Fonte);
            props.Fonte = par.PropsMarca.Fonte;
        }
        // `\levelfollow` 0 (or any other value) adds a tab, 1 a space and 2 nothing.
        par.RotuloLista = rotulo + nv.Seguir switch { 1 => " ", 2 => "", _ => "\t" };
        par.PropsRotulo = props;
    }

    private void RotuloPn(Paragrafo par, EstadoRtf st, PnRtf pn)
    {
        int nivel = Math.Clamp(pn.Nivel, 0, _pnValor.Length - 1);
        string rotulo;
        // Bullets use only the text before, with no counter.
        if (pn.Tipo == "blt") rotulo = pn.Antes;
        else
        {
            // Each number increments its level and resets all deeper levels; a level starts at
            // `\pnstart` when not yet active.
            _pnValor[nivel] = _pnAtivo[nivel] ? _pnValor[nivel] + 1 : pn.Inicio;
            _pnAtivo[nivel] = true;
            for (int k = nivel + 1; k < _pnAtivo.Length; k++) _pnAtivo[k] = false;
            // Types without a listed format, such as `card`, fall back to decimals.
            string fmt = pn.Tipo switch { "ucrm" => "I", "lcrm" => "i", "ucltr" => "A", "lcltr" => "a", "ord" => "1º", _ => "1" };
            rotulo = pn.Antes + LeitoresComum.Numerar(_pnValor[nivel], fmt) + pn.Depois;
        }
        var props = Props(st.Car);
        props.Sublinhado = false;
        props.Link = null;
        // `\pnf` names the label's font, if that font exists in the table.
        if (pn.Fonte >= 0 && Fonte(pn.Fonte) is { } f) props.Fonte = f.Nome;
        if (LeitoresComum.FonteSimbolo(props.Fonte))
        {
            rotulo = LeitoresComum.MapearSimbolo(rotulo, props.Fonte);
            props.Fonte = par.PropsMarca.Fonte;
        }
        if (rotulo.Length == 0) return;
        par.RotuloLista = rotulo + "\t";
        par.PropsRotulo = props;
    }

    /// <summary>\*\pn: old-style (Word 6/95) paragraph numbering.</summary>
    private void LerPn(GrupoRtf g, EstadoRtf pai)
    {
        var pn = new PnRtf();
        foreach (var n in g.Itens)
        {
            if (n is GrupoRtf sub)
            {
                string? nome = NomeDestino(sub, out _);
                if (nome == "pntxtb") pn.Antes = Capturar(sub.Itens, pai.Clonar());
                else if (nome == "pntxta") pn.Depois = Capturar(sub.Itens, pai.Clonar());
                continue;
            }
            if (n is not PalavraRtf w) continue;
            switch (w.Nome)
            {
                case "pnlvl": pn.Nivel = w.Param; break;
                case "pnlvlbody": pn.Nivel = 10; break;
                case "pnlvlblt": pn.Nivel = 11; pn.Tipo = "blt"; break;
                // A continuation paragraph returns before `Pn` is set, so it gets no label.
                case "pnlvlcont": return;   // continuation: no label
                case "pndec": case "pnucrm": case "pnlcrm": case "pnucltr": case "pnlcltr": case "pnord": case "pncard":
                    pn.Tipo = w.Nome[2..]; break;
                case "pnstart": pn.Inicio = w.Param; break;
                case "pnf": pn.Fonte = w.Param; break;
            }
        }
        // Set on the caller's paragraph state, so the paragraph that ends with the next `\par` is
        // numbered.
        pai.Par.Pn = pn;
    }

    /// <summary>\listtext/\pntext: a ready label, used only when the list has no definition.</summary>
    private void RotuloTexto(GrupoRtf g, EstadoRtf pai)
    {
        // Inside another capture the label is ignored.
        if (_captura is not null) return;
        _hist.Rotulo = Capturar(g.Itens, pai.Clonar(), out var props);
        _hist.PropsRotulo = props;
    }

    // ------------------------------------------------------------------ Fields

    private void Campo(GrupoRtf g, EstadoRtf pai)
    {
        GrupoRtf? inst = null, rslt = null;
        foreach (var sub in g.Itens.OfType<GrupoRtf>())
        {
            string? nome = NomeDestino(sub, out _);
            if (nome == "fldinst") inst = sub;
            else if (nome == "fldrslt") rslt = sub;
        }
        string instr = "";
        PropsTexto? propsInstr = null;
        if (inst is not null) instr = Capturar(inst.Itens, pai.Clonar(), out propsInstr).Trim();
        // Split on whitespace; the first token, upper-cased, names the field.
        var tok = instr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string nomeCampo = tok.Length > 0 ? tok[0].ToUpperInvariant() : "";
        if (nomeCampo is "PAGE" or "NUMPAGES" or "SECTIONPAGES")
        {
            // The cached result is left out: the layout writes the number itself.
            if (_captura is not null) return;
            var props = propsInstr ?? Props(pai.Car);
            props.Link = null;
            Par().Itens.Add(new Campo { Tipo = nomeCampo == "PAGE" ? TipoCampo.Pagina : TipoCampo.TotalPaginas, Props = props });
            return;
        }
        // A field without a cached result shows nothing.
        if (rslt is null) return;
        var st = pai.Clonar();
        // A HYPERLINK target that cannot be read keeps any link already in effect.
        if (nomeCampo == "HYPERLINK") st.Car.Link = LeitoresComum.DestinoHyperlink(instr, tok) ?? st.Car.Link;
        Conteudo(rslt.Itens, st);
    }

    // ------------------------------------------------------------------ Pictures and shapes

    /// <summary>Data and size (pt) of a \pict group; null for unsupported formats.</summary>
    private (byte[] Dados, double Largura, double Altura)? LerImagem(GrupoRtf g)
    {
        string tipo = "";
        int goalW = 0, goalH = 0, escX = 100, escY = 100;
        var dados = new List<byte>();
        int alto = -1;
        foreach (var n in g.Itens)
        {
            switch (n)
            {
                case PalavraRtf w:
                    switch (w.Nome)
                    {
                        case "pngblip": case "jpegblip": case "dibitmap": case "wbitmap": case "emfblip":
                        case "wmetafile": case "macpict": case "pmmetafile":
                            tipo = w.Nome; break;
                        case "picwgoal": goalW = w.Param; break;
                        case "pichgoal": goalH = w.Param; break;
                        case "picscalex": escX = w.Param; break;
                        case "picscaley": escY = w.Param; break;
                    }
                    break;
                case TextoRtf t:
                    for (int k = 0; k < t.Tam; k++)
                    {
                        // Non-hex bytes such as line breaks are skipped, and digits pair into
                        // bytes: "89 50" gives 0x89, 0x50.
                        int v = HexDigito(_d[t.Inicio + k]);
                        if (v < 0) continue;
                        if (alto < 0) alto = v;
                        else { dados.Add((byte)(alto << 4 | v)); alto = -1; }
                    }
                    break;
                case BinRtf b:
                    // `\bin` data is taken raw from the source array.
                    dados.AddRange(new ArraySegment<byte>(_d, b.Inicio, b.Tam));
                    break;
            }
        }
        byte[]? img = dados.ToArray();
        // Device-independent bitmaps are wrapped as BMP files before the type check.
        if (tipo == "dibitmap") img = LeitoresComum.DibParaBmp(img);
        if (img is null || tipo is "emfblip" or "wmetafile" or "macpict" or "pmmetafile" || LeitoresComum.TipoImagem(img) is null)
        {
            Aviso("Imagens em formato não suportado (WMF, EMF, PICT) foram ignoradas.");
            return null;
        }
        // Goal sizes are in twips and scales in percent; without them the natural size is used.
        double largura = goalW * (escX > 0 ? escX : 100) / 100.0 / 20.0;
        double altura = goalH * (escY > 0 ? escY : 100) / 100.0 / 20.0;
        if (largura <= 0 || altura <= 0 || largura > 14400 || altura > 14400)
            (largura, altura) = LeitoresComum.TamanhoNatural(img);
        return (img, largura, altura);
    }

    private static int HexDigito(byte b) =>
        b is >= (byte)'0' and <= (byte)'9' ? b - '0' :
        b is >= (byte)'a' and <= (byte)'f' ? b - 'a' + 10 :
        b is >= (byte)'A' and <= (byte)'F' ? b - 'A' + 10 : -1;

    private void Imagem(GrupoRtf g)
    {
        // Pictures inside captured text are dropped.
        if (_captura is not null) return;
        if (LerImagem(g) is not { } im) return;
        Par().Itens.Add(new ImagemInline { Dados = im.Dados, Largura = im.Largura, Altura = im.Altura });
    }

    /// <summary>\shp: floating shape with a picture (pib property) or a text box (\shptxt).</summary>
    private void Forma(GrupoRtf g, EstadoRtf pai)
    {
        if (_captura is not null) return;
        // Positions are in twips; wrap type 2 is assumed until `\shpwr` says otherwise.
        int esq = 0, topo = 0, dir = 0, baixo = 0, wr = 2;
        bool atras = false;
        var refX = ReferenciaHorizontal.Coluna;
        var refY = ReferenciaVertical.Paragrafo;
        GrupoRtf? pict = null, txt = null;
        void Varrer(GrupoRtf x, int prof)
        {
            if (prof > 20) return;
            foreach (var n in x.Itens)
            {
                if (n is PalavraRtf w)
                {
                    switch (w.Nome)
                    {
                        case "shpleft": esq = w.Param; break;
                        case "shptop": topo = w.Param; break;
                        case "shpright": dir = w.Param; break;
                        case "shpbottom": baixo = w.Param; break;
                        case "shpbxpage": refX = ReferenciaHorizontal.Pagina; break;
                        case "shpbxmargin": refX = ReferenciaHorizontal.Margem; break;
                        case "shpbxcolumn": refX = ReferenciaHorizontal.Coluna; break;
                        case "shpbypage": refY = ReferenciaVertical.Pagina; break;
                        case "shpbymargin": refY = ReferenciaVertical.Margem; break;
                        case "shpbypara": refY = ReferenciaVertical.Paragrafo; break;
                        case "shpwr": wr = w.Param; break;
                        case "shpfblwtxt": atras = w.Param != 0; break;
                    }
                }
                else if (n is GrupoRtf sub)
                {
                    string? nome = NomeDestino(sub, out _);
                    // The shape's fallback result is skipped, and only the first text box and the
                    // first picture are kept.
                    if (nome == "shprslt") continue;
                    if (nome == "shptxt") { txt ??= sub; continue; }
                    if (nome == "pict") { pict ??= sub; continue; }
                    if (nome == "sp")
                    {
                        // {\sp{\sn pib}{\sv {\pict ...}}}: only the picture property matters.
                        var sn = sub.Itens.OfType<GrupoRtf>().FirstOrDefault(y => NomeDestino(y, out _) == "sn");
                        // A property group is explored only when its name is "pib"; other
                        // properties are skipped.
                        if (sn is null || Capturar(sn.Itens, new EstadoRtf()).Trim() != "pib") continue;
                    }
                    Varrer(sub, prof + 1);
                }
            }
        }
        Varrer(g, 0);
        var im = pict is null ? null : LerImagem(pict);
        // A picture takes precedence; the text box is read as its own story only when there is no
        // usable image.
        List<Bloco>? corpo = im is null && txt is not null ? Historia(txt, pai) : null;
        if (im is null && corpo is null)
        {
            // When a picture was present but could not be read, `LerImagem` has already warned, so
            // no second warning is added.
            if (pict is null) Aviso("Formas de desenho flutuantes sem imagem ou texto foram ignoradas.");
            return;
        }
        var f = new Flutuante
        {
            Imagem = im?.Dados, Conteudo = corpo,
            X = esq / 20.0, Y = topo / 20.0,
            Largura = dir > esq ? (dir - esq) / 20.0 : im?.Largura ?? 72,
            Altura = baixo > topo ? (baixo - topo) / 20.0 : im?.Altura ?? 72,
            RefX = refX, RefY = refY,
            // \shpwr3: no wrapping (the shape sits over or behind the text)
            AtrasDoTexto = wr == 3 && atras,
            EmpurraTexto = wr != 3,
        };
        // The shape is anchored to the open paragraph, which is created if needed.
        Par().Flutuantes.Add(f);
    }
}
