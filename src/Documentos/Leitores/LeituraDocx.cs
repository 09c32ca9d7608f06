/*
 * Converts a WordprocessingML package into a DocumentoFluxo made of sections, paragraphs, tables,
 * images and floating shapes, and collects user-facing warnings along the way. Executar finds the
 * main part, then loads the theme, styles, numbering, settings and core properties before walking
 * the body. Body paragraphs are read directly so their sectPr can close a section in FecharSecao,
 * while other blocks go through LerBlocoSeguro; inline content flows through LerInline and LerRun.
 * These steps share instance state: style chains, numbering counters, the header/footer cache,
 * per-part field stacks and tables whose column widths are still unknown. Note references are
 * gathered while the body is read, and the note content is appended to the last section
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>
/// Executar appends to the same _doc, counters and caches, so a second call on one instance would
/// build on the state left by the first.
/// </summary>
internal sealed class LeituraDocx
{
    private readonly PacoteDocx _pac;
    private readonly DocumentoFluxo _doc = new();
    /// <summary>
    /// Document-wide settings found while reading: default tab stop, the even/odd header flag,
    /// compatibility mode, the Flat OPC and Strict flags, and how many notes were moved to the end.
    /// </summary>
    public InfoDocx Info { get; } = new();

    private readonly HashSet<string> _avisos = new();
    /// <summary>
    /// Each distinct message reaches _doc.Avisos once, in the order first raised, however many
    /// blocks raise it; the set remembers what was already added.
    /// </summary>
    private void Aviso(string msg) { if (_avisos.Add(msg)) _doc.Avisos.Add(msg); }

    /// <summary>
    /// Header and footer blocks keyed by part target, ignoring case. A part referenced by several
    /// sections is read once, and all of them share the same list instance.
    /// </summary>
    private readonly Dictionary<string, List<Bloco>> _cacheHf = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current header/footer per kind, keyed by "h:" or "f:" plus the reference type. FecharSecao
    /// only overwrites entries and never clears them, so a section without its own reference keeps
    /// the previous section's header or footer of that type.
    /// </summary>
    private readonly Dictionary<string, List<Bloco>> _hfAtual = new();
    /// <summary>
    /// Depth bound shared by block wrappers (sdt, ins, customXml), inline recursion, tables and
    /// text boxes; content nested past it is dropped instead of recursed.
    /// </summary>
    private const int ProfMax = 24;

    /// <summary>
    /// Placeholder until Executar builds the real main part. Body paragraphs, the empty fallback
    /// paragraph and the notes separator resolve relationships through it.
    /// </summary>
    private ParteDocx _partePrincipal = new();

    /// <summary>
    /// Each part keeps its own relationships, so r:id values inside headers, footers and notes
    /// resolve against that part and not against the main document.
    /// </summary>
    private ParteDocx NovaParte(string nome) => new() { Nome = nome, Rels = _pac.Rels(nome) };
    /// <summary>
    /// Returns the first internal relationship of the given type and skips external targets; when
    /// several match, dictionary enumeration order picks one.
    /// </summary>
    private static RelDocx? RelTipo(Dictionary<string, RelDocx> rels, string tipo)
        => rels.Values.FirstOrDefault(r => r.Tipo == tipo && !r.Externo);

    public LeituraDocx(PacoteDocx pac) => _pac = pac;

    /// <summary>
    /// The order of steps matters. The theme loads before styles and numbering because LerRP
    /// resolves theme fonts and colors from its fields. Settings come before the body because
    /// FecharSecao reads the even/odd header flag. Notas runs after LerCorpo because reading the
    /// body fills _notas.
    /// </summary>
    public DocumentoFluxo Executar()
    {
        // Package-level relationships are requested with an empty part name; they supply the main
        // document and core properties targets.
        var relsRaiz = _pac.Rels("");
        string? rel = RelTipo(relsRaiz, "officeDocument")?.Alvo;
        // If the officeDocument relationship is absent or points at a part the package lacks, the
        // main part is searched by name: the exact word/document.xml path first, then any name
        // ending in document.xml outside a _rels folder.
        if (rel is null || !_pac.Existe(rel))
        {
            // algumas implementações antigas chamam o principal de "document.xml" e usam rels diferente
            rel = _pac.Nomes.FirstOrDefault(n => n.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase))
                ?? _pac.Nomes.FirstOrDefault(n => n.EndsWith("document.xml", StringComparison.OrdinalIgnoreCase)
                                                  && !n.Contains("_rels"));
        }
        if (rel is null)
            throw PacoteDocx.Erro("O pacote não contém o documento principal do Word (word/document.xml).");
        XDocument? xDoc = _pac.LerXml(rel);
        XElement? body = xDoc?.Root?.Element(OxDocx.W + "body");
        // A document or glossaryDocument root without a body counts as an empty body, so the
        // result is one empty paragraph instead of an error.
        if (body is null && xDoc?.Root is { Name.LocalName: "document" or "glossaryDocument" })
            body = new XElement(OxDocx.W + "body");
        // The package's own warnings are appended to the error text so the caller can see why the
        // XML could not be read.
        if (body is null)
            throw PacoteDocx.Erro(("O documento principal do Word está ausente, corrompido ou não é WordprocessingML. "
                                  + string.Join(" ", _pac.Avisos)).Trim());

        Info.FlatOpc = _pac.FlatOpc;

        // The main part's relationships decide which theme, styles, numbering, settings and note
        // parts are used. A missing relationship yields null, and each loader returns early with
        // its defaults kept.
        _partePrincipal = NovaParte(rel);
        var rels = _partePrincipal.Rels;
        CarregarTema(Parte(rels, "theme"));
        CarregarEstilos(Parte(rels, "styles"));
        CarregarNumeracao(Parte(rels, "numbering"));
        CarregarConfig(Parte(rels, "settings"));
        // Only the targets are stored here. The note parts are read later in Notas, and only if
        // the body references a note.
        _parteNotasRodape = RelTipo(rels, "footnotes")?.Alvo;
        _parteNotasFim = RelTipo(rels, "endnotes")?.Alvo;
        // Core properties fall back to the conventional docProps/core.xml path when the package
        // relationship is absent.
        CarregarPropriedades(RelTipo(relsRaiz, "core-properties")?.Alvo ?? "docProps/core.xml");

        LerCorpo(body);
        Notas();
        // Ensures the output has at least one section holding at least one block. If every section
        // came out empty, an empty paragraph built from the default styles goes into the last one.
        if (_doc.Secoes.Count == 0) _doc.Secoes.Add(new Secao());
        if (_doc.Secoes.All(s => s.Blocos.Count == 0))
            _doc.Secoes[^1].Blocos.Add(LerParagrafo(new XElement(OxDocx.W + "p"), _partePrincipal, null, 0, out _));

        Info.Strict = _pac.Strict;
        // Package warnings pass through Aviso last, so copies of messages already raised while
        // reading are dropped.
        foreach (var a in _pac.Avisos) Aviso(a);
        return _doc;
    }

    /// <summary>
    /// Null when the relationship is missing or LerXml returns nothing; every loader treats null as
    /// "keep defaults".
    /// </summary>
    private XDocument? Parte(Dictionary<string, RelDocx> rels, string tipo)
        => RelTipo(rels, tipo) is { } r ? _pac.LerXml(r.Alvo) : null;

    // ------------------------------------------------------------- Configurações
    private void CarregarConfig(XDocument? x)
    {
        XElement? s = x?.Root;
        if (s is null) return;
        // Values of 0.5 or less are ignored and the default stop is kept; the pattern also rejects
        // a null result.
        if (OxDocx.Tw(OxDocx.Val(OxDocx.El(s, "defaultTabStop"))) is > 0.5 and var tab)
            Info.TabulacaoPadrao = tab;
        Info.CabecalhosParesImpares = OxDocx.OnOff(OxDocx.El(s, "evenAndOddHeaders")) == true;
        Info.HifenizacaoAutomatica = OxDocx.OnOff(OxDocx.El(s, "autoHyphenation")) == true;
        XElement? c = OxDocx.El(s, "compat");
        Info.SemEspacamentoAutomaticoHtml = OxDocx.OnOff(OxDocx.El(c, "doNotUseHTMLParagraphAutoSpacing")) == true;
        XElement? modo = c?.Elements(OxDocx.W + "compatSetting").FirstOrDefault(e => OxDocx.At(e, "name") == "compatibilityMode");
        Info.ModoCompatibilidade = OxDocx.Int(OxDocx.At(modo, "val")) ?? 0;
        // Compatibility spacing is on for modes 1–14, or when compat has children but no
        // compatibilityMode setting. Example: mode 15 gives false; a compat element holding only
        // doNotUseHTMLParagraphAutoSpacing gives true.
        Info.EspacamentoCompatibilidade = (Info.ModoCompatibilidade is > 0 and < 15)
                                          || (modo is null && c is not null && c.HasElements);
    }

    // ---------------------------------------------------------- Propriedades do documento
    private void CarregarPropriedades(string parte)
    {
        // Title and author come from the Dublin Core elements. Blank values leave the existing
        // fields untouched, and the others are trimmed.
        XElement? p = _pac.LerXml(parte)?.Root;
        if (p is null) return;
        string? titulo = p.Element(OxDocx.DC + "title")?.Value;
        string? autor = p.Element(OxDocx.DC + "creator")?.Value;
        if (!string.IsNullOrWhiteSpace(titulo)) _doc.Titulo = titulo.Trim();
        if (!string.IsNullOrWhiteSpace(autor)) _doc.Autor = autor.Trim();
    }

    // ===================================================================== corpo

    /// <summary>Quebras de seção (<c>sectPr</c> em parágrafo) fecham a seção e abrem a próxima.</summary>
    private void LerCorpo(XElement body)
    {
        // Holds the blocks gathered since the last section break. The list is handed to
        // FecharSecao and then replaced, so each section owns its own list.
        List<Bloco> bloco = new();
        foreach (XElement el in ElementosBloco(body, 0))
        {
            // Body paragraphs are handled here rather than in LerBlocoSeguro because their sectPr
            // must be captured to close the section.
            if (el.Name == OxDocx.W + "p")
            {
                XElement? sp = null;
                try
                {
                    Paragrafo par = LerParagrafo(el, _partePrincipal, null, 0, out sp);
                    // A hidden paragraph is dropped from the output, but its sectPr still closes
                    // the section below.
                    if (!ParagrafoOculto(el, par)) bloco.Add(par);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // If reading fails and the parser did not set sp, the sectPr is looked up
                    // directly in the raw pPr. The section break survives even though the
                    // paragraph content is lost.
                    Aviso("Parte do conteúdo não pôde ser lida e foi ignorada."); sp ??= el.Element(OxDocx.W + "pPr")?.Element(OxDocx.W + "sectPr");
                }
                // The paragraph carrying the sectPr belongs to the section it closes, because it
                // was added to bloco before this call.
                if (sp is not null) { FecharSecao(sp, bloco); bloco = new List<Bloco>(); }
            }
            else LerBlocoSeguro(el, _partePrincipal, null, 0, bloco);
        }
        // The body-level sectPr describes the last section; when it is absent, FecharSecao applies
        // the default page.
        FecharSecao(body.Element(OxDocx.W + "sectPr"), bloco);
    }

    /// <summary>
    /// Parágrafo com a marca oculta, sem itens, sem flutuantes e sem rótulo de lista: não vira bloco.
    /// </summary>
    private static bool ParagrafoOculto(XElement p, Paragrafo par)
        => par.PropsMarca.Oculto && par.Itens.Count == 0 && par.Flutuantes.Count == 0 && par.RotuloLista is null;

    /// <summary>
    /// Filhos-bloco de uma região de flow, seguindo estruturas de conteúdo do Open XML que viram texto:
    /// SDT (altChunk é marcado como não suportado, nunca lido), customXML, inserções de rastreio e
    /// elementos de colaboração (smartTag, moveTo).
    /// Profundidade limitada contra documentos maliciosos.
    /// </summary>
    private IEnumerable<XElement> ElementosBloco(XElement pai, int prof)
    {
        // Enumeration is lazy, so callers consume elements as they are yielded. Children outside
        // the WordprocessingML namespace are skipped, and wrappers are flattened so their p and
        // tbl children appear as siblings of the surrounding blocks.
        foreach (XElement el in pai.Elements())
        {
            if (el.Name.Namespace != OxDocx.W) continue;
            switch (el.Name.LocalName)
            {
                case "p" or "tbl":
                    yield return el; break;
                case "sdt":
                    XElement? conteudo = el.Element(OxDocx.W + "sdtContent");
                    // Without sdtContent, or at depth ProfMax, the content control contributes
                    // nothing.
                    if (conteudo is not null && prof < ProfMax)
                        foreach (XElement inner in ElementosBloco(conteudo, prof + 1)) yield return inner;
                    break;
                // Tracked insertions and moved-to content are read as ordinary content. Elements
                // not listed in this switch, such as w:del, contribute nothing.
                case "ins" or "customXml" or "moveTo" or "smartTag":
                    if (prof < ProfMax)
                        foreach (XElement filho in ElementosBloco(el, prof + 1)) yield return filho;
                    break;
                case "altChunk":
                    Aviso("Conteúdo incorporado (altChunk) não suportado foi ignorado.");
                    break;
            }
        }
    }

    /// <summary>Blocos de uma região de flow (corpo, célula, caixa de texto), linearizados.</summary>
    private List<Bloco> LerBlocos(XElement pai, ParteDocx parte, CtxTabelaDocx? tab, int prof)
    {
        List<Bloco> bl = new();
        // Depth is checked before enumerating, so an over-deep region returns an empty list with a
        // warning instead of partial content.
        if (prof > ProfMax)
        {
            Aviso("Aninhamento excessivo de tabelas/caixas de texto foi truncado.");
            return bl;
        }
        foreach (XElement el in ElementosBloco(pai, prof))
            LerBlocoSeguro(el, parte, tab, prof, bl);
        return bl;
    }

    /// <summary>Um parágrafo ou tabela, com isolamento de falhas: mídia corrompida degrada conteúdo, não o documento.</summary>
    private void LerBlocoSeguro(XElement e, ParteDocx parte, CtxTabelaDocx? tab, int prof, List<Bloco> destino)
    {
        // Exceptions other than OutOfMemoryException are caught and turned into a warning, so one
        // unreadable block leaves the rest of the region intact.
        try
        {
            if (e.Name == OxDocx.W + "p")
            {
                Paragrafo par = LerParagrafo(e, parte, tab, prof, out _);
                if (!ParagrafoOculto(e, par)) destino.Add(par);
            }
            else if (e.Name == OxDocx.W + "tbl")
            {
                // A table counts one extra level of depth. A null result (too deep, or no row with
                // cells) adds nothing.
                Tabela? t = LerTabela(e, parte, prof + 1);
                if (t is not null) destino.Add(t);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Aviso("Parte do conteúdo não pôde ser lida e foi ignorada."); }
    }

    /// <summary>
    /// Builds a section from the collected blocks and the sectPr, then sizes tables with deferred
    /// column widths against this section's text width.
    /// </summary>
    private void FecharSecao(XElement? sp, List<Bloco> blocos)
    {
        Secao sec = new();
        sec.Blocos.AddRange(blocos);
        Pagina pg = sec.Pagina;
        // Defaults used when sectPr is absent or incomplete: a 612 by 792 page, margins of 72, and
        // header and footer distances of 36.
        pg.Largura = 612; pg.Altura = 792; pg.MargemSuperior = pg.MargemInferior = pg.MargemEsquerda = pg.MargemDireita = 72;
        pg.DistanciaCabecalho = pg.DistanciaRodape = 36;
        if (sp is not null)
        {
            XElement? sz = OxDocx.El(sp, "pgSz");
            // Sizes outside (1, 20000) are ignored. Landscape swaps the sides only when the width
            // is smaller than the height, so a page already stored wide is left alone.
            if (OxDocx.Tw(OxDocx.At(sz, "w")) is > 1 and < 20000 and var w) pg.Largura = w;
            if (OxDocx.Tw(OxDocx.At(sz, "h")) is > 1 and < 20000 and var h) pg.Altura = h;
            if (OxDocx.At(sz, "orient") == "landscape" && pg.Largura < pg.Altura) (pg.Largura, pg.Altura) = (pg.Altura, pg.Largura);

            XElement? mar = OxDocx.El(sp, "pgMar");
            // Margins are read as absolute values capped at 5000, using the given fallback when
            // the attribute is missing. Example: with left absent and start 90, the left margin
            // becomes 90.
            double M(string v, double pad) => Math.Min(Math.Abs(OxDocx.Tw(OxDocx.At(mar, v)) ?? pad), 5000);
            if (mar is not null)
            {
                pg.MargemSuperior = M("top", 72); pg.MargemInferior = M("bottom", 72);
                pg.MargemEsquerda = M("left", M("start", 72)); pg.MargemDireita = M("right", M("end", 72));
                pg.DistanciaCabecalho = M("header", 36); pg.DistanciaRodape = M("footer", 36);
                // The gutter is added to the left margin. Example: left 72 and gutter 36 give 108.
                pg.MargemEsquerda += M("gutter", 0);
            }
            sec.PrimeiraDiferente = OxDocx.OnOff(OxDocx.El(sp, "titlePg")) == true;
            // A missing type element also counts as starting a new page, since only the value
            // continuous is tested.
            sec.ComecaEmPaginaNova = OxDocx.Val(OxDocx.El(sp, "type")) != "continuous";
            if (OxDocx.Int(OxDocx.At(OxDocx.El(sp, "pgNumType"), "start")) is { } ns) sec.NumeroInicial = ns;
            XElement? cols = OxDocx.El(sp, "cols");
            // Multiple columns are not laid out. Either num above 1 or more than one col element
            // raises the warning.
            if ((OxDocx.Int(OxDocx.At(cols, "num")) ?? 1) > 1 || (cols?.Elements(OxDocx.W + "col").Count() ?? 0) > 1)
                Aviso("Texto em várias colunas foi convertido para uma coluna.");
            foreach (XElement r in sp.Elements())
            {
                bool cab = r.Name == OxDocx.W + "headerReference";
                if (!cab && r.Name != OxDocx.W + "footerReference") continue;
                string tipo = OxDocx.At(r, "type") ?? "default";
                // The warning appears only when settings enable distinct even/odd headers; the
                // reference is still read and stored below.
                if (tipo == "even" && Info.CabecalhosParesImpares)
                    Aviso("Cabeçalhos/rodapés de páginas pares foram ignorados (usado o padrão).");
                string? id = r.Attribute(OxDocx.R + "id")?.Value;
                // References without r:id are skipped. A later reference of the same kind replaces
                // the earlier one in _hfAtual.
                if (id is not null) _hfAtual[(cab ? "h:" : "f:") + tipo] = LerCabecalhoRodape(id);
            }
        }
        // If the horizontal margins leave 10 or less of the width, both are reset to 72. The
        // vertical check on the next line works the same way against the height.
        if (pg.MargemEsquerda + pg.MargemDireita >= pg.Largura - 10) { pg.MargemDireita = pg.MargemEsquerda = 72; Aviso("Margens de página inválidas foram corrigidas."); }
        if (pg.MargemSuperior + pg.MargemInferior >= pg.Altura - 10) { pg.MargemSuperior = pg.MargemInferior = 72; Aviso("Margens de página inválidas foram corrigidas."); }
        sec.Cabecalho = _hfAtual.GetValueOrDefault("h:default");
        sec.Rodape = _hfAtual.GetValueOrDefault("f:default");
        // With a distinct first page, a missing first-page header or footer becomes an empty list,
        // so the first page shows nothing instead of the default.
        if (sec.PrimeiraDiferente)
        {
            sec.CabecalhoPrimeira = _hfAtual.GetValueOrDefault("h:first") ?? new List<Bloco>();
            sec.RodapePrimeira = _hfAtual.GetValueOrDefault("f:first") ?? new List<Bloco>();
        }
        // Pending tables collected since the previous section are sized against this section.
        // Example: width 612 with margins of 72 and 72 gives 468.
        ResolverPendentes(pg.Largura - pg.MargemEsquerda - pg.MargemDireita);
        _doc.Secoes.Add(sec);
    }

    // Cada parte de cabeçalho/rodapé é lida UMA vez (o relId é resolvido nas rels da parte principal).
    private List<Bloco> LerCabecalhoRodape(string relId)
    {
        // The relId is looked up in the main part's relationships. Unknown or external ids return
        // a fresh empty list that is not cached.
        if (!_partePrincipal.Rels.TryGetValue(relId, out var r) || r.Externo) return new List<Bloco>();
        if (_cacheHf.TryGetValue(r.Alvo, out var c)) return c;
        var bl = new List<Bloco>();
        _cacheHf[r.Alvo] = bl;          // registra antes: protege contra referência circular entre partes
        // The cached list is filled in place, so anyone who obtained it after registration sees
        // the same instance.
        XDocument? d = _pac.LerXml(r.Alvo);
        // A missing or unreadable part leaves the empty list cached, so neither the read nor the
        // warning is repeated for other sections.
        if (d?.Root is null) { Aviso("Cabeçalho ou rodapé ausente/corrompido foi ignorado."); return bl; }
        // Blocks are read with a part built from the header target, so images and links inside
        // resolve through that part's relationships.
        bl.AddRange(LerBlocos(d.Root, NovaParte(r.Alvo), null, 0));
        return bl;
    }

    /// <summary>
    /// Resolves paragraph properties in layers (document defaults, table conditional formatting,
    /// style chain, numbering level, direct pPr), computes the list label, then reads the inline
    /// content. sectPr is handed back to the caller. numeroNota is the number printed by
    /// footnoteRef or endnoteRef in a note's first paragraph.
    /// </summary>
    private Paragrafo LerParagrafo(XElement p, ParteDocx parte, CtxTabelaDocx? tab, int prof, out XElement? sectPr,
                                   string? numeroNota = null)
    {
        PPDocx direto = LerPP(p.Element(OxDocx.W + "pPr"));
        sectPr = direto.SectPr;
        // An unknown pStyle, or one that is not a paragraph style, falls back to the default
        // paragraph style.
        string? estilo = EstiloParagrafo(direto.Estilo);
        var cad = estilo is not null ? CadeiaP(estilo) : null;
        // Cloned because _ppPadrao is shared by every paragraph, and the layers below are applied
        // to this copy.
        var ppF = _ppPadrao.Clonar();
        if (tab is not null) ppF.Aplicar(tab.P);
        if (cad is not null) ppF.Aplicar(cad);
        // numeração: a do estilo vale se a própria não veio
        int? numId = direto.NumId ?? cad?.NumId;
        int ilvl = direto.Ilvl ?? cad?.Ilvl ?? 0;
        // numId 0, whether direct or from the style, gives no level and therefore no label; this
        // is how a paragraph drops its style's numbering. The level index defaults to 0.
        NivelDocx? nivel = numId is > 0 ? Nivel(numId.Value, ilvl) : null;
        // The numbering level's pPr is applied before the direct pPr, so direct indentation still
        // lands on top of the list indentation.
        if (nivel?.P is not null) ppF.Aplicar(nivel.P);
        ppF.Aplicar(direto);
        var par = new Paragrafo { Props = ResolverParagrafo(ppF) };
        par.Props.Estilo = estilo;

        // Run base for the paragraph: defaults, then table formatting, then the paragraph style's
        // run properties. The mark's own rPr goes only into rPara and is not part of the base that
        // runs inherit.
        var rpF = _rpPadrao.Clonar();
        if (tab is not null) rpF.Aplicar(tab.R, false);
        if (estilo is not null) rpF.Aplicar(CadeiaR(estilo), false);
        var rPara = rpF.Clonar(); if (direto.Marca is not null) AplicarRunDireto(rPara, direto.Marca);
        par.PropsMarca = ResolverTexto(rPara);

        // The counter advances only when there is a level and the mark is visible, so paragraphs
        // with a hidden mark do not consume a number.
        if (nivel is not null && !par.PropsMarca.Oculto && ProximoRotulo(numId!.Value, ilvl, out var nivF) is { } rotulo)
        {
            var rMarca = rPara.Clonar();
            // The label uses the mark's formatting with the level's rPr on top. If that makes it
            // hidden, no label is shown, but the counter has already advanced.
            if (nivel.R is not null) rMarca.Aplicar(nivel.R, false);
            PropsTexto pMarca = ResolverTexto(rMarca);
            if (!pMarca.Oculto)
            {
                // The suffix after the label is a space, nothing, or by default a tab. Example:
                // label "3." with the default suffix becomes "3." followed by a tab character.
                par.RotuloLista = rotulo + (nivel.Sufixo == "space" ? " " : nivel.Sufixo == "nothing" ? "" : "\t");
                // The label's underline comes only from the level's own u element, replacing any
                // underline inherited from the mark.
                pMarca.Sublinhado = nivel.R?.U == true;
                par.PropsRotulo = pMarca;
            }
        }

        // One state object travels through the whole inline recursion; it carries the current
        // link, the part whose field stack is used, and the note number.
        var st = new EstadoParDocx { Par = par, Base = rpF, Parte = parte, Prof = prof, NumeroNota = numeroNota };
        LerInline(p, st, 0);
        return par;
    }

    private void LerInline(XElement pai, EstadoParDocx st, int prof)
    {
        // Depth guard: content nested deeper than ProfMax is dropped without a warning.
        if (prof > ProfMax) return;
        foreach (XElement c in pai.Elements())
        {
            // Office Math elements found outside w:r are turned into plain text; other
            // math-namespace children are ignored.
            if (c.Name.Namespace == OxDocx.M)
            {
                if (c.Name.LocalName is "oMath" or "oMathPara") Matematica(c, st);
                continue;
            }
            if (c.Name.Namespace != OxDocx.W) continue;
            switch (c.Name.LocalName)
            {
                case "r":
                    LerRun(c, st, prof); break;
                case "hyperlink":
                    // The link is saved and restored so it covers only the runs inside this
                    // hyperlink. Internal anchors with no external relationship set no link.
                    string? anterior = st.Link;
                    // r:id aponta para as rels da parte que contém o link.
                    if (c.Attribute(OxDocx.R + "id")?.Value is { } lid && st.Parte.Rels.TryGetValue(lid, out var rl) && rl.Externo)
                        st.Link = rl.Alvo;
                    LerInline(c, st, prof + 1);
                    st.Link = anterior;
                    break;
                case "fldSimple":
                    CampoSimples(c, st, prof); break;
                // Transparent wrappers: their content is read as if it sat directly in the
                // paragraph, one level deeper.
                case "customXml" or "smartTag" or "ins" or "dir" or "bdo" or "moveTo":
                    LerInline(c, st, prof + 1); break;
                case "sdt":
                    XElement? sdtc = c.Element(OxDocx.W + "sdtContent");
                    if (sdtc is not null) LerInline(sdtc, st, prof + 1);
                    break;
                case "subDoc":
                    Aviso("Subdocumento vinculado foi ignorado."); break;
            }
        }
    }

    private PropsTexto PropsRun(XElement? rPr, EstadoParDocx st)
    {
        // Each run starts from a copy of the paragraph's run base, so direct formatting of one run
        // cannot leak into the next.
        RPDocx r = st.Base.Clonar();
        if (rPr is not null) AplicarRunDireto(r, LerRP(rPr));
        string? link = st.Link;
        // Among open fields that are in their result part, the last one with a link wins, which is
        // the innermost one; it overrides any enclosing hyperlink element.
        foreach (CampoDocx f in st.Parte.Campos) if (f.Resultado && f.Link is not null) link = f.Link;
        return ResolverTexto(r, link);
    }

    /// <summary>
    /// Walks the part's field stack from the outermost field. Text is invisible while any field is
    /// still in its instruction part. A field with a recognised type emits one Campo item the first
    /// time it is seen and then hides its cached result text. Returns true only when every open
    /// field is in its result and none is typed.
    /// </summary>
    private bool Visivel(EstadoParDocx st, PropsTexto props)
    {
        foreach (CampoDocx f in st.Parte.Campos)
        {
            if (!f.Resultado) return false;
            if (f.Tipo is { } t)
            {
                if (!f.Emitido) { f.Emitido = true; st.Par.Itens.Add(new Campo { Tipo = t, Props = props }); }
                return false;
            }
        }
        return true;
    }

    private static void AnalisarCampo(CampoDocx f)
    {
        // Instructions are parsed once; AnalisarCampo runs at both separate and end, and Analisado
        // stops the second parse.
        if (f.Analisado) return;
        f.Analisado = true;
        var (tipo, link) = AnalisarInstrucao(f.Instr.ToString().Trim());
        f.Tipo = tipo; f.Link = link;
    }

    private static (TipoCampo? Tipo, string? Link) AnalisarInstrucao(string instr)
    {
        instr = instr.Trim();
        // The field name ends at the first whitespace or backslash and is compared in uppercase.
        // Example: " page \* MERGEFORMAT" gives PAGE.
        int sp = 0; while (sp < instr.Length && !char.IsWhiteSpace(instr[sp]) && instr[sp] != '\\') sp++;
        string nome = instr[..sp].ToUpperInvariant();
        switch (nome)
        {
            case "PAGE": return (TipoCampo.Pagina, null);
            case "NUMPAGES" or "SECTIONPAGES": return (TipoCampo.TotalPaginas, null);
            case "HYPERLINK":
                string resto = instr[sp..];
                // A HYPERLINK with the \l switch targets a bookmark and yields neither a type nor
                // a link.
                if (resto.Contains("\\l")) break;           // destino interno: sem link
                int a = resto.IndexOf('"');
                // The link is the first quoted string, otherwise the first word after the name.
                // Example: HYPERLINK "x" \o "tip" gives x.
                if (a >= 0) { int b = resto.IndexOf('"', a + 1); if (b > a) return (null, resto[(a + 1)..b]); }
                return (null, resto.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
        }
        return (null, null);
    }

    /// <summary>
    /// For simple fields, a typed instruction becomes a single Campo formatted by the first rPr
    /// inside. Any other instruction reads the cached content, under the field's link when the
    /// instruction had one.
    /// </summary>
    private void CampoSimples(XElement c, EstadoParDocx st, int prof)
    {
        var (tipo, link) = AnalisarInstrucao(OxDocx.At(c, "instr") ?? "");
        if (tipo is { } t)
        {
            PropsTexto props = PropsRun(c.Descendants(OxDocx.W + "rPr").FirstOrDefault(), st);
            // The Campo is added only when no enclosing complex field hides it and its own
            // formatting is not hidden.
            if (Visivel(st, props) && !props.Oculto)
                st.Par.Itens.Add(new Campo { Tipo = t, Props = props });
        }
        else
        {
            string? ant = st.Link;
            if (link is not null) st.Link = link;
            LerInline(c, st, prof + 1);
            st.Link = ant;
        }
    }
    private void AdicionarTexto(EstadoParDocx st, string s, PropsTexto props)
    {
        // Empty strings are ignored, so splitting in Texto never leaves empty Trecho items.
        if (s.Length == 0) return;
        var lista = st.Par.Itens;
        // Adjacent text with identical properties is merged into one Trecho. Example: runs "Hel"
        // and "lo" with equal props give one Trecho "Hello".
        if (lista.Count > 0 && lista[^1] is Trecho t && PropsIguais(t.Props, props)) t.Texto += s;
        else lista.Add(new Trecho(s, props));
    }

    private void LerRun(XElement r, EstadoParDocx st, int prof)
    {
        // Formatting is resolved once per run and shared by all of its children.
        PropsTexto props = PropsRun(r.Element(OxDocx.W + "rPr"), st);
        // Uses the field stack of the current part. begin/separate/end may span several runs and
        // paragraphs of the same part, but notes and headers do not see fields left open in the
        // body.
        var pilha = st.Parte.Campos;                          // pilha por parte (notas/cabeçalhos têm as suas)
        foreach (XElement c in r.Elements())
        {
            if (c.Name.Namespace != OxDocx.W)
            {
                if (c.Name.Namespace == OxDocx.M) Matematica(c, st);
                continue;
            }
            switch (c.Name.LocalName)
            {
                case "fldChar":
                    switch (OxDocx.At(c, "fldCharType"))
                    {
                        case "begin":
                            // begin pushes a new field that remembers the formatting at its start;
                            // at most 64 fields are kept open.
                            if (pilha.Count < 64) pilha.Add(new CampoDocx { PropsInicio = props });
                            break;
                        case "separate":
                            // separate parses the instruction collected so far and switches the
                            // field to its result part. From then on its text is visible unless
                            // the field is typed.
                            if (pilha.Count > 0) { AnalisarCampo(pilha[^1]); pilha[^1].Resultado = true; }
                            break;
                        case "end":
                            if (pilha.Count > 0)
                            {
                                // end pops the field. A typed field that has not yet produced its
                                // Campo (for example, one without separate or with an empty
                                // result) adds it here, using the formatting from its begin.
                                var f = pilha[^1]; AnalisarCampo(f); pilha.RemoveAt(pilha.Count - 1);
                                if (f.Tipo is { } ct && !f.Emitido && Visivel(st, props))
                                    st.Par.Itens.Add(new Campo { Tipo = ct, Props = f.PropsInicio ?? props });
                            }
                            break;
                    }
                    continue;
                case "instrText":
                    // Instruction text is collected only while the innermost field has not yet
                    // reached separate.
                    if (pilha.Count > 0 && !pilha[^1].Resultado) pilha[^1].Instr.Append(c.Value);
                    continue;
                // Markers that have no visible content in this model are skipped before the
                // visibility test.
                case "rPr" or "delInstrText" or "delText" or "softHyphen" or "commentReference" or "annotationRef"
                    or "separator" or "continuationSeparator" or "lastRenderedPageBreak":
                    continue;
            }
            // Everything below produces output, so hidden runs, and text inside field instructions
            // or typed results, are dropped here.
            if (props.Oculto || !Visivel(st, props)) continue;
            switch (c.Name.LocalName)
            {
                case "t":
                    Texto(st, c.Value, props); break;
                case "tab": case "ptab":
                    st.Par.Itens.Add(new Tab { Props = props }); break;
                case "noBreakHyphen":
                    AdicionarTexto(st, "-", props); break;
                case "br":
                    // Page and column breaks become their own items; any other type, including a
                    // missing one, becomes a line break.
                    switch (OxDocx.At(c, "type"))
                    {
                        case "page": st.Par.Itens.Add(new QuebraPagina()); break;
                        case "column": st.Par.Itens.Add(new QuebraColuna()); break;
                        default: st.Par.Itens.Add(new QuebraLinha()); break;
                    }
                    break;
                case "cr":
                    st.Par.Itens.Add(new QuebraLinha()); break;
                case "drawing":
                    Desenho(c, st, props); break;
                case "pict": case "object":
                    Vml(c, st, props); break;
                case "footnoteReference" or "endnoteReference":
                    // A reference adds the next note number as superscript text, unless a custom
                    // mark follows.
                    ReferenciaNota(c, st, props, c.Name.LocalName == "endnoteReference"); break;
                case "footnoteRef": case "endnoteRef":
                    // Inside a note, footnoteRef or endnoteRef prints the number assigned to this
                    // paragraph; elsewhere it prints nothing.
                    if (st.NumeroNota is not null) AdicionarTexto(st, st.NumeroNota, Sobrescrito(props)); break;
                case "pgNum":
                    // The legacy pgNum element becomes a page-number field directly.
                    st.Par.Itens.Add(new Campo { Tipo = TipoCampo.Pagina, Props = props }); break;
                case "sym":
                    // w:char is parsed as hexadecimal and must fall between 1 and 0xFFFF. The
                    // symbol font replaces the run font for that one character. Example: char 0041
                    // gives "A".
                    if (OxDocx.At(c, "char") is { } cs
                        && int.TryParse(cs, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code) && code is > 0 and < 0x10000)
                    {
                        PropsTexto pSym = props.Clonar();
                        if (OxDocx.At(c, "font") is { } fSym && !string.IsNullOrWhiteSpace(fSym)) pSym.Fonte = fSym;
                        AdicionarTexto(st, ((char)code).ToString(), pSym);
                    }
                    break;
                case "ruby":
                    XElement? baseR = c.Element(OxDocx.W + "rubyBase");
                    // Only the ruby base text is read; the annotation text is dropped. The depth
                    // continues one level below the run that holds the ruby.
                    if (baseR is not null) LerInline(baseR, st, prof + 1);
                    break;
            }
        }
    }

    /// <summary>
    /// Text without tabs or line breaks is added in one step. Otherwise each tab splits the text
    /// and adds a Tab item, and CR or LF become spaces. Example: "a\tb\nc" gives Trecho "a", Tab,
    /// Trecho "b c".
    /// </summary>
    private void Texto(EstadoParDocx st, string s, PropsTexto props)
    {
        if (s.IndexOfAny(['\t', '\r', '\n']) < 0) { AdicionarTexto(st, s, props); return; }
        var buf = new StringBuilder();
        foreach (char ch in s)
        {
            if (ch == '\t') { AdicionarTexto(st, buf.ToString(), props); buf.Clear(); st.Par.Itens.Add(new Tab { Props = props }); }
            else if (ch is '\n' or '\r') buf.Append(' ');
            else buf.Append(ch);
        }
        AdicionarTexto(st, buf.ToString(), props);
    }

    /// <summary>Props em sobrescrito, salvo quando já há posição vertical definida.</summary>
    private static PropsTexto Sobrescrito(PropsTexto p)
    {
        // An existing superscript or subscript is kept, and the same object is returned without a
        // copy.
        if (p.Posicao != PosicaoVertical.Normal) return p;
        PropsTexto q = p.Clonar();
        q.Posicao = PosicaoVertical.Sobrescrito;
        return q;
    }

    // ------------------------------------------------------------ matemática
    private void Matematica(XElement m, EstadoParDocx st)
    {
        var buf = new StringBuilder();
        foreach (XElement t in m.DescendantsAndSelf(OxDocx.M + "t")) buf.Append(t.Value);
        if (buf.Length == 0) return;
        // The warning is raised before the visibility check, so an equation hidden by a field
        // still reports the conversion.
        Aviso("Equação convertida para texto simples.");
        XElement? rPr = m.Descendants(OxDocx.W + "rPr").FirstOrDefault();
        PropsTexto props = PropsRun(rPr, st);
        if (!Visivel(st, props)) return;
        AdicionarTexto(st, buf.ToString(), props);
    }
    // ---------------------------------------------------------- notas de rodapé/fim
    private readonly List<(bool Fim, string Id, string Num)> _notas = new();
    private string? _parteNotasRodape, _parteNotasFim;
    /// <summary>
    /// Footnotes and endnotes have separate counters, numbered 1, 2, 3 and i, ii, iii
    /// independently.
    /// </summary>
    private int _contNotaRodape, _contNotaFim;

    private void ReferenciaNota(XElement c, EstadoParDocx st, PropsTexto props, bool fim)
    {
        // A reference without w:id is ignored and does not consume a number.
        string? id = OxDocx.At(c, "id"); if (id is null) return;
        bool custom = OxDocx.OnOffAttr(OxDocx.At(c, "customMarkFollows"), false);
        // Example: references to a footnote, an endnote and another footnote give 1, i and 2.
        string num = fim ? FormatarNumero(++_contNotaFim, "lowerRoman") : (++_contNotaRodape).ToString(CultureInfo.InvariantCulture);
        _notas.Add((fim, id, num));
        // With customMarkFollows, the author's own mark in the following text is used, but the
        // number is still consumed and still labels the note at the end.
        if (!custom) AdicionarTexto(st, num, Sobrescrito(props));
    }

    /// <summary>
    /// Reads the content of every referenced note in reference order, with footnotes and endnotes
    /// interleaved, and appends it after a bordered separator paragraph at the end of the last
    /// section.
    /// </summary>
    private void Notas()
    {
        if (_notas.Count == 0) return;
        var bl = new List<Bloco>();
        XDocument? nr = _parteNotasRodape is not null ? _pac.LerXml(_parteNotasRodape) : null;
        XDocument? ne = _parteNotasFim is not null ? _pac.LerXml(_parteNotasFim) : null;
        // Note paragraphs get a part built from the notes target so their relationships resolve
        // there; without a notes part, the main part is used.
        var pNR = _parteNotasRodape is not null ? NovaParte(_parteNotasRodape) : _partePrincipal;
        var pNE = _parteNotasFim is not null ? NovaParte(_parteNotasFim) : _partePrincipal;
        int count = 0;
        foreach (var (fim, id, num) in _notas)
        {
            // Notes are looked up by id on each reference, so a note referenced twice is emitted
            // twice.
            XElement? corpo = (fim ? ne : nr)?.Root?.Elements(OxDocx.W + (fim ? "endnote" : "footnote"))
                .FirstOrDefault(e => OxDocx.At(e, "id") == id);
            // References to notes that are not found are skipped and not counted.
            if (corpo is null) continue;
            ParteDocx parte = fim ? pNE : pNR;
            bool primeiro = true;
            foreach (XElement el in ElementosBloco(corpo, 0))
            {
                try
                { if (el.Name == OxDocx.W + "p") { bl.Add(LerParagrafoNota(el, parte, primeiro ? num : null)); primeiro = false; }
                  else LerBlocoSeguro(el, parte, null, 0, bl); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { Aviso("Parte do conteúdo não pôde ser lida e foi ignorada."); }
            }
            count++;
        }
        // When no reference found content, nothing is appended and no warning is raised.
        if (count == 0) return;
        Info.NotasNoFinal = count;
        Aviso("Notas de rodapé/fim foram colocadas no final do documento.");
        XElement? dummy;
        // The separator is an empty paragraph with the default styles, 12 of space before it and a
        // 0.5 black top border.
        Paragrafo h = LerParagrafo(new XElement(OxDocx.W + "p"), _partePrincipal, null, 0, out dummy);
        h.Props.EspacoAntes = 12; h.Props.RecuoDireito = 0;
        h.Props.Bordas = new Bordas { Superior = new Linha(0.5, Cor.Preto, EstiloLinha.Simples) };
        if (_doc.Secoes.Count == 0) _doc.Secoes.Add(new Secao());
        Secao last = _doc.Secoes[^1];
        last.Blocos.Add(h);
        last.Blocos.AddRange(bl);
        // Tables inside notes whose column widths are still unknown are sized against the last
        // section's text width.
        ResolverPendentes(last.Pagina.Largura - last.Pagina.MargemEsquerda - last.Pagina.MargemDireita);
    }

    private Paragrafo LerParagrafoNota(XElement p, ParteDocx parte, string? numero)
        => LerParagrafo(p, parte, null, 0, out _, numeroNota: numero);

    // -------------------------------------------------------------- imagens

    private byte[]? ImagemRel(ParteDocx parte, string? embed, string? link)
    {
        // The part's embed relationship is preferred. An external target produces a warning and is
        // not loaded.
        if (embed is not null && parte.Rels.TryGetValue(embed, out var r))
        {
            if (r.Externo) { Aviso("Imagem vinculada externamente (não incorporada) foi ignorada."); return null; }
            byte[]? bytes = _pac.Ler(r.Alvo);
            if (bytes is null || bytes.Length == 0) { Aviso("Imagem ausente no arquivo foi ignorada."); return null; }
            // These images are returned anyway; the only effect is a warning.
            if (EhEmfWmf(bytes)) Aviso("Imagem EMF/WMF não suportada (mantida, mas pode não ser exibida).");
            return bytes;
        }
        // Without a usable embed id, a link attribute means the image lives outside the package,
        // and it is dropped.
        if (link is not null) { Aviso("Imagem vinculada externamente (não incorporada) foi ignorada."); return null; }
        Aviso("Imagem ausente no arquivo foi ignorada.");
        return null;
    }

    private static bool EhEmfWmf(byte[] b)
    {
        // Three signature tests on the leading bytes; a match only changes the warnings raised in
        // ImagemRel.
        if (b.Length >= 44 && b[0] == 1 && b[1] == 0 && b[2] == 0 && b[3] == 0 && b[40] == 32 && b[41] == 69 && b[42] == 77 && b[43] == 70) return true;
        if (b.Length >= 4 && b[0] == 0xD7 && b[1] == 0xCD && b[2] == 0xC6 && b[3] == 0x9A) return true;
        return b.Length >= 4 && (b[0] == 1 || b[0] == 2) && b[1] == 0 && b[2] == 9 && b[3] == 0;
    }

    /// <summary>Dimensões em pixels do cabeçalho do formato (png/gif/bmp/jpeg); null se indeterminado.</summary>
    private static (int W, int H)? TamanhoPixels(byte[] b)
    {
        try
        {
            // Each branch checks the leading bytes and a minimum length before reading its size
            // fields. Width and height are assembled big-endian in this first branch and
            // little-endian in the GIF and BMP branches.
            if (b.Length > 24 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71)
                return ((b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]), (b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]));
            if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return (b[6] | b[7] << 8, b[8] | b[9] << 8);
            // Math.Abs accepts BMP headers that store a negative height.
            if (b.Length > 26 && b[0] == 'B' && b[1] == 'M') return (Math.Abs(BitConverter.ToInt32(b, 18)), Math.Abs(BitConverter.ToInt32(b, 22)));
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                // JFIF/JPEG: os marcadores SOF carregam o tamanho da imagem.
                int p = 2;
                while (p + 9 < b.Length)
                {
                    // The JPEG walk skips non-marker bytes and fill bytes, steps over standalone
                    // markers, and jumps over whole segments by their length until a
                    // start-of-frame marker gives the size. Height comes before width there, so
                    // the pair is swapped.
                    if (b[p] != 0xFF) { p++; continue; }
                    int mk = b[p + 1];
                    if (mk == 0xFF) { p++; continue; }                        // preenchimento entre marcadores
                    if (mk is 0xD0 or 0xD1 or 0xD2 or 0xD3 or 0xD4 or 0xD5 or 0xD6 or 0xD7 or 0xD8 or 0x01) { p += 2; continue; }
                    int len = b[p + 2] << 8 | b[p + 3];
                    if (mk is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)   // SOF0-SOF15 (exceto DHT/JPG/DAC)
                        return (b[p + 7] << 8 | b[p + 8], b[p + 5] << 8 | b[p + 6]);
                    p += 2 + len;
                }
            }
        }
        catch (ArgumentException) { }
        return null;
    }

    /// <summary>Preenche a largura/altura faltantes pela proporção da imagem; sem nada, 72 pt a 96 ppp.</summary>
    private static void TamanhoPadrao(byte[]? b, ref double w, ref double h)
    {
        if (w > 0 && h > 0) return;
        if ((b is null ? null : TamanhoPixels(b)) is { } px && px.W > 0 && px.H > 0)
        {
            if (w > 0) h = w * px.H / px.W;
            else if (h > 0) w = h * px.W / px.H;
            else { w = px.W * 0.75; h = px.H * 0.75; }
        }
        if (w <= 0) w = 72;
        if (h <= 0) h = 72;
    }

    /// <summary>Medida CSS do VML em pontos (px a 96 ppp, emu ou unidade com sufixo).</summary>
    private static double? Css(string? v)
    {
        // Examples: "12px" gives 9 and "25400emu" gives 2; other values are passed to
        // OxDocx.Medida.
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();
        if (v.EndsWith("px", StringComparison.OrdinalIgnoreCase)) return OxDocx.Num(v[..^2]) * 0.75;
        if (v.EndsWith("emu", StringComparison.OrdinalIgnoreCase)) return OxDocx.Num(v[..^3]) / 12700;
        return OxDocx.Medida(v, 1.0 / 0.75);
    }

    /// <summary>Cor VML: hexadecimal (#rgb/#rrggbb) ou nome HTML simples; outras cores do sistema do Office → null.</summary>
    private static Cor? CorCss(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        // Only the first space-separated token counts, so a trailing index after the color is
        // ignored. Example: "#f0a" is expanded to "ff00aa" before parsing.
        v = v.Trim().Split(' ')[0];
        if (v.StartsWith('#'))
        {
            string h = v[1..];
            if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            return Cor.DeHex(h);
        }
        return CoresNomeadas.TryGetValue(v, out Cor c) ? c : null;
    }

    /// <summary>wp:inline/wp:anchor do DrawingML: imagens, formas e grupos.</summary>
    private void Desenho(XElement drawing, EstadoParDocx st, PropsTexto props)
    {
        // Each wp:inline or wp:anchor is handled on its own. Pictures become inline images or
        // floats, shapes and groups become floats, and charts and other graphic data only raise a
        // warning.
        foreach (XElement b in drawing.Elements())
        {
            bool inline = b.Name == OxDocx.WP + "inline";
            if (!inline && b.Name != OxDocx.WP + "anchor") continue;
            XElement? docPr = b.Element(OxDocx.WP + "docPr");
            // Objects hidden through docPr are skipped without a warning.
            if (OxDocx.OnOffAttr(docPr?.Attribute("hidden")?.Value, false)) continue;   // objeto oculto
            XElement? ext = b.Element(OxDocx.WP + "extent");
            double cx = OxDocx.Emu(ext?.Attribute("cx")?.Value) ?? 0, cy = OxDocx.Emu(ext?.Attribute("cy")?.Value) ?? 0;
            XElement? graphicData = b.Element(OxDocx.A + "graphic")?.Element(OxDocx.A + "graphicData");
            string uri = graphicData?.Attribute("uri")?.Value ?? "";
            XElement? conteudo = graphicData?.Elements().FirstOrDefault();
            if (conteudo is null) { Aviso(uri.Contains("chart", StringComparison.OrdinalIgnoreCase) ? "Gráfico (chart) não suportado foi ignorado." : AvisoForma); continue; }
            if (conteudo.Name == OxDocx.PIC + "pic")
            {
                // recorte (a:srcRect) ignorado é um aviso específico: o resto do objeto fica fiel.
                byte[]? img = Figura(conteudo, st.Parte);
                if (img is null) continue;
                // Missing extents are completed from the picture's pixel size.
                TamanhoPadrao(img, ref cx, ref cy);
                if (inline) { st.Par.Itens.Add(new ImagemInline { Dados = img, Largura = cx, Altura = cy, Descricao = Descricao(docPr) }); continue; }
                Flutuante fi = Ancora(b); fi.Largura = cx; fi.Altura = cy; fi.Imagem = img;
                st.Par.Flutuantes.Add(fi);
                continue;
            }
            if (conteudo.Name == OxDocx.WPS + "wsp")
            {
                // An inline shape still becomes a float, anchored to the column and paragraph and
                // pushing text aside.
                Flutuante fw = inline ? FlutuanteEmLinha() : Ancora(b);
                fw.Largura = cx; fw.Altura = cy;
                if (Forma(conteudo, fw, st)) st.Par.Flutuantes.Add(fw);
                continue;
            }
            if (conteudo.Name == OxDocx.WPG + "wgp")
            {
                Flutuante fg = inline ? FlutuanteEmLinha() : Ancora(b);
                fg.Largura = cx; fg.Altura = cy;
                Grupo(conteudo, fg, st);
                continue;
            }
            Aviso(uri.Contains("chart", StringComparison.OrdinalIgnoreCase) || conteudo.Name.LocalName == "chart"
                ? "Gráfico (chart) não suportado foi ignorado." : AvisoForma);
        }
    }

    private static string? Descricao(XElement? docPr)
    {
        string? t = docPr?.Attribute("descr")?.Value;
        if (string.IsNullOrWhiteSpace(t)) t = docPr?.Attribute("title")?.Value;
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }

    private byte[]? Figura(XElement pic, ParteDocx parte)
    {
        XElement? blipFill = pic.Element(OxDocx.PIC + "blipFill");
        XElement? blip = blipFill?.Element(OxDocx.A + "blip");
        XElement? srcRect = blipFill?.Element(OxDocx.A + "srcRect");
        // Any nonzero crop offset raises the warning, and the picture bytes are used uncropped.
        if (srcRect is not null && srcRect.Attributes().Any(a => (OxDocx.Num(a.Value) ?? 0) != 0))
            Aviso("Recorte de imagem foi ignorado; a imagem é exibida inteira.");
        return ImagemRel(parte, blip?.Attribute(OxDocx.R + "embed")?.Value, blip?.Attribute(OxDocx.R + "link")?.Value);
    }

    private static Flutuante FlutuanteEmLinha() => new()
    { RefX = ReferenciaHorizontal.Coluna, RefY = ReferenciaVertical.Paragrafo, EmpurraTexto = true };

    /// <summary>wp:positionH/V do wp:anchor; preferência por align (page/column/margin e insideMargin/outside).</summary>
    private static Flutuante Ancora(XElement a)
    {
        var f = new Flutuante { AtrasDoTexto = OxDocx.OnOffAttr(a.Attribute("behindDoc")?.Value, false) };
        if (OxDocx.OnOffAttr(a.Attribute("simplePos")?.Value, false) && a.Element(OxDocx.WP + "simplePos") is { } sp)
        {
            f.RefX = ReferenciaHorizontal.Pagina; f.RefY = ReferenciaVertical.Pagina;
            f.X = OxDocx.Emu(sp.Attribute("x")?.Value) ?? 0; f.Y = OxDocx.Emu(sp.Attribute("y")?.Value) ?? 0;
        }
        else
        {
            XElement? posH = a.Element(OxDocx.WP + "positionH");
            if (posH is not null)
            {
                // An unknown or missing relativeFrom falls back to the column horizontally and to
                // the paragraph vertically.
                f.RefX = posH.Attribute("relativeFrom")?.Value switch
                { "page" or "leftMargin" => ReferenciaHorizontal.Pagina, "margin" or "rightMargin" or "insideMargin" or "outsideMargin" => ReferenciaHorizontal.Margem, _ => ReferenciaHorizontal.Coluna };
                string? ha = posH.Element(OxDocx.WP + "align")?.Value?.Trim();
                if (ha is not null) f.AlinhamentoX = ha is "inside" ? "left" : ha is "outside" ? "right" : ha;
                else f.X = OxDocx.Emu(posH.Element(OxDocx.WP + "posOffset")?.Value) ?? 0;
            }
            XElement? posV = a.Element(OxDocx.WP + "positionV");
            if (posV is not null)
            {
                f.RefY = posV.Attribute("relativeFrom")?.Value switch
                { "page" or "topMargin" => ReferenciaVertical.Pagina, "margin" or "bottomMargin" or "insideMargin" or "outsideMargin" => ReferenciaVertical.Margem, _ => ReferenciaVertical.Paragrafo };
                string? va = posV.Element(OxDocx.WP + "align")?.Value?.Trim();
                if (va is not null) f.AlinhamentoY = va is "inside" ? "top" : va == "outside" ? "bottom" : va;
                else f.Y = OxDocx.Emu(posV.Element(OxDocx.WP + "posOffset")?.Value) ?? 0;
            }
        }
        // Only square, tight, through and top-and-bottom wrapping push text aside. wrapNone, or no
        // wrap element at all, leaves text flowing over or under the object.
        f.EmpurraTexto = a.Elements().Any(e => e.Name.Namespace == OxDocx.WP && e.Name.LocalName is "wrapSquare" or "wrapTight" or "wrapThrough" or "wrapTopAndBottom");
        return f;
    }

    /// <summary>Cor de preenchimento (a:solidFill) ou linha (a:ln/a:solidFill) do DrawingML; null se não resolver.</summary>
    private Cor? CorDml(XElement? cont)
    {
        if (cont is null) return null;
        // variantes com sombreamento/brilho (lumMod/alpha/luminance...) caem na cor base: aproximação aceita.
        foreach (XElement e in cont.Elements())
        {
            string? val = e.Attribute("val")?.Value;
            switch (e.Name.LocalName)
            {
                case "srgbClr": return Cor.DeHex(val);
                case "sysClr": return Cor.DeHex(e.Attribute("lastClr")?.Value) ?? (val == "window" ? Cor.Branco : Cor.Preto);
                case "schemeClr": return CorTema(val);
                case "prstClr": return val is not null && CoresNomeadas.TryGetValue(val, out Cor nc) ? nc : null;
            }
        }
        return null;
    }

    /// <summary>wps:wsp — formas simples; UMA forma por caixa de texto. Invisíveis e
    /// geometrias exóticas sem texto não viram nada.</summary>
    private bool Forma(XElement wsp, Flutuante f, EstadoParDocx st)
    {
        XElement? prMestre = wsp.Element(OxDocx.WPS + "spPr");
        XElement? estilo = wsp.Element(OxDocx.WPS + "style");
        string geo = prMestre?.Element(OxDocx.A + "prstGeom")?.Attribute("prst")?.Value
                     ?? (prMestre?.Element(OxDocx.A + "custGeom") is not null ? "cust" : "rect");
        bool linhaPura = geo is "line" or "straightConnector1" or "bentConnector2" or "bentConnector3";
        XElement? fill = prMestre?.Element(OxDocx.A + "solidFill");
        if (fill is not null) f.Preenchimento = CorDml(fill);
        else if (prMestre?.Element(OxDocx.A + "noFill") is null)
        {
            if (prMestre?.Element(OxDocx.A + "gradFill") is { } grad) f.Preenchimento = CorDml(grad.Descendants(OxDocx.A + "gs").FirstOrDefault());
            // estilo com fillRef (idx > 0): a cor indicada é o preenchimento da forma
            else if (estilo?.Element(OxDocx.A + "fillRef") is { } fr && (OxDocx.Int(fr.Attribute("idx")?.Value) ?? 0) > 0)
                f.Preenchimento = CorDml(fr);
        }
        if (linhaPura) f.Preenchimento = null;
        XElement? ln = prMestre?.Element(OxDocx.A + "ln");
        Cor? corContorno = null;
        bool temContorno = false;
        // An explicit ln without noFill takes its solidFill, or else the style lnRef. With no ln
        // element, only a style lnRef with idx above 0 draws an outline.
        if (ln is not null)
        {
            if (ln.Element(OxDocx.A + "noFill") is null)
            {
                if (ln.Element(OxDocx.A + "solidFill") is { } lineFill) { corContorno = CorDml(lineFill); temContorno = true; }
                else if (estilo?.Element(OxDocx.A + "lnRef") is { } lr && (OxDocx.Int(lr.Attribute("idx")?.Value) ?? 0) > 0)
                { corContorno = CorDml(lr); temContorno = true; }
            }
        }
        else if (estilo?.Element(OxDocx.A + "lnRef") is { } lrRef && (OxDocx.Int(lrRef.Attribute("idx")?.Value) ?? 0) > 0)
        { corContorno = CorDml(lrRef); temContorno = true; }
        if (temContorno)
        {
            // The width defaults to 0.75 and is raised to at least 0.25. A compound dbl line
            // overrides the dash style.
            double e = Math.Max(OxDocx.Emu(ln?.Attribute("w")?.Value) ?? 0.75, 0.25);
            // traço do contorno: solid | dot (e sysDot) | o resto vira tracejado
            string? dash = ln?.Element(OxDocx.A + "prstDash")?.Attribute("val")?.Value;
            EstiloLinha est = dash switch { "solid" or null => EstiloLinha.Simples, "dot" or "sysDot" => EstiloLinha.Pontilhada, _ => EstiloLinha.Tracejada };
            if (ln?.Attribute("cmpd")?.Value == "dbl") est = EstiloLinha.Dupla;
            f.Contorno = new Linha(e, corContorno ?? Cor.Preto, est);
        }
        XElement? txbx = wsp.Element(OxDocx.WPS + "txbx")?.Element(OxDocx.W + "txbxContent");
        // Text box content is read one level deeper than the paragraph that holds the shape.
        if (txbx is not null) f.Conteudo = LerBlocos(txbx, st.Parte, null, st.Prof + 1);
        else if (wsp.Element(OxDocx.WPS + "linkedTxbx") is not null)
            Aviso("Caixa de texto vinculada (continuação) foi ignorada.");
        // Non-rectangular geometries are kept only when they hold text, and are then drawn as
        // rectangles; without text the shape is dropped.
        if (!linhaPura && !GeomRetangulo.Contains(geo))
        {
            if (f.Conteudo is null) { Aviso(AvisoForma); return false; }
            Aviso("Forma com texto foi aproximada por um retângulo.");
        }
        // A shape with no content, no fill and no visible outline is not added.
        return f.Conteudo is not null || f.Preenchimento is not null || f.Contorno.Visivel;
    }

    /// <summary>
    /// Preset geometries drawn as plain rectangles without a warning.
    /// </summary>
    private static readonly HashSet<string> GeomRetangulo = new()
    { "rect", "roundRect", "snipRect", "snip1Rect", "round1Rect", "round2SameRect", "flowChartProcess", "flowChartAlternateProcess", "frame", "plaque" };

    /// <summary>wpg:grpSp — grupo achatado em flutuantes, com transformação grupo→página.</summary>
    private void Grupo(XElement wgp, Flutuante baseF, EstadoParDocx st)
    {
        // Alignment keywords are copied to every child, so the children of an aligned group are
        // placed only approximately.
        if (baseF.AlinhamentoX is not null || baseF.AlinhamentoY is not null)
            Aviso("Grupo de formas posicionado de forma aproximada.");
        var saida = new List<Flutuante>();
        // The top call starts with the identity mapping and unit scale. Every shape found is added
        // to the paragraph as a separate float.
        GrupoFilhos(wgp, OxDocx.WPG + "grpSpPr", (x, y) => (x, y), 1, 1, baseF, st, saida, 0, true);
        st.Par.Flutuantes.AddRange(saida);
        if (saida.Count == 0) Aviso(AvisoForma);
    }

    /// <summary>
    /// Flattens a group into floats. Each level maps child coordinates from chOff/chExt space into
    /// its parent's space with x' = off + (x − chOff) × ext/chExt, then composes that with the
    /// parent's mapping. Groups nested more than 8 levels deep are dropped.
    /// </summary>
    private void GrupoFilhos(XElement g, XName nomeSpPr, Func<double, double, (double X, double Y)> mapa,
                             double sx, double sy, Flutuante baseF, EstadoParDocx st, List<Flutuante> saida, int prof, bool topo)
    {
        if (prof > 8) return;
        XElement? grpPr = g.Element(nomeSpPr)?.Element(OxDocx.A + "xfrm");
        double ox = L(grpPr?.Element(OxDocx.A + "off"), "x"), oy = L(grpPr?.Element(OxDocx.A + "off"), "y");
        double cx = L(grpPr?.Element(OxDocx.A + "ext"), "cx"), cy = L(grpPr?.Element(OxDocx.A + "ext"), "cy");
        double lx = L(grpPr?.Element(OxDocx.A + "chOff"), "x"), ly = L(grpPr?.Element(OxDocx.A + "chOff"), "y");
        double ex = L(grpPr?.Element(OxDocx.A + "chExt"), "cx"), ey = L(grpPr?.Element(OxDocx.A + "chExt"), "cy");
        double kx = ex > 0 && cx > 0 ? cx / ex : 1, ky = ey > 0 && cy > 0 ? cy / ey : 1;
        if (topo)   // grupo âncora: coincide com a caixa do wp:extent, em pontos (12700 EMU por ponto)
        {
            // At the top, the group box is the wp:extent: scale = extent in EMU / chExt, offset 0.
            // Example: an extent of 100 pt is 1,270,000 EMU; with chExt cx 2,540,000, kx is 0.5. A
            // child at chOff+1,000,000 maps to 500,000 EMU, about 39.37 pt from the anchor, and a
            // child ext of 508,000 becomes 20 pt wide.
            double pcx = baseF.Largura * 12700, pcy = baseF.Altura * 12700;
            if (ex > 0 && pcx > 0) kx = pcx / ex;
            if (ey > 0 && pcy > 0) ky = pcy / ey;
            ox = 0; oy = 0;
        }
        // Scales multiply down the nesting, so the sizes of deep children are scaled by every
        // enclosing group.
        double skx = sx * kx, sky = sy * ky;
        Func<double, double, (double X, double Y)> ajg = (x, y) => mapa(ox + (x - lx) * kx, oy + (y - ly) * ky);
        foreach (XElement f in g.Elements())
        {
            if (f.Name == OxDocx.WPG + "grpSp") { GrupoFilhos(f, OxDocx.WPG + "grpSpPr", ajg, skx, sky, baseF, st, saida, prof + 1, false); continue; }
            XElement? prMestre = f.Name == OxDocx.WPS + "wsp" ? f.Element(OxDocx.WPS + "spPr")
                                  : f.Name == OxDocx.PIC + "pic" ? f.Element(OxDocx.PIC + "spPr") : null;
            // Children other than groups, shapes and pictures, and shapes or pictures without
            // spPr, are ignored.
            if (prMestre is null) continue;
            XElement? prm = prMestre.Element(OxDocx.A + "xfrm");
            var (nx, ny) = ajg(L(prm?.Element(OxDocx.A + "off"), "x"), L(prm?.Element(OxDocx.A + "off"), "y"));
            double pfx = L(prm?.Element(OxDocx.A + "ext"), "cx") * skx / 12700, pfy = L(prm?.Element(OxDocx.A + "ext"), "cy") * sky / 12700;
            // Each child copies the group's anchoring, alignment, wrapping and z-order, with its
            // own offset added to the group position.
            var sub2 = new Flutuante { RefX = baseF.RefX, RefY = baseF.RefY, AlinhamentoX = baseF.AlinhamentoX,
                AlinhamentoY = baseF.AlinhamentoY, X = baseF.X + nx / 12700, Y = baseF.Y + ny / 12700, Largura = pfx, Altura = pfy,
                AtrasDoTexto = baseF.AtrasDoTexto, EmpurraTexto = baseF.EmpurraTexto };
            if (f.Name == OxDocx.PIC + "pic")
            {
                sub2.Imagem = Figura(f, st.Parte);
                // Pictures that cannot be loaded are dropped; ImagemRel has already warned.
                if (sub2.Imagem is not null) saida.Add(sub2);
            }
            else
            {
                if (Forma(f, sub2, st)) saida.Add(sub2);
            }
        }
    }

    /// <summary>
    /// A missing element or attribute, or a value Num cannot read, counts as 0.
    /// </summary>
    private static double L(XElement? e, string a) => OxDocx.Num(e?.Attribute(a)?.Value) ?? 0;

    /// <summary>w:pict/w:object: desenhos e formas VML contidos.</summary>
    private void Vml(XElement cont, EstadoParDocx st, PropsTexto props)
    {
        // algo records that some content was recognised. An OLE object with nothing recognisable
        // gets its own warning instead.
        bool algo = false;
        foreach (XElement c in cont.Elements())
        {
            if (c.Name == OxDocx.W + "drawing") { Desenho(c, st, props); algo = true; }
            else if (c.Name.Namespace == OxDocx.V) switch (c.Name.LocalName)
            {
                // Shape type definitions are templates, not drawn content.
                case "shapetype": break;
                case "roundrect" or "shape" or "image" or "rect" or "oval": VmlForma(c, st, c.Name.LocalName); algo = true; break;
                case "group": Aviso("Grupo de formas VML não suportado foi ignorado."); algo = true; break;
                default: Aviso(AvisoForma); algo = true; break;
            }
        }
        if (!algo && cont.Name == OxDocx.W + "object") Aviso("Objeto OLE sem imagem de pré-visualização foi ignorado.");
    }

    /// <summary>
    /// Splits VML style text on ';' and then on the first ':'. Keys ignore case, and a later
    /// duplicate wins. Example: "width:10pt; height:5pt" gives width → "10pt" and height → "5pt".
    /// </summary>
    private static Dictionary<string, string> EstiloCss(string? s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (s is null) return d;
        foreach (string par in s.Split(';'))
        {
            int i = par.IndexOf(':');
            if (i > 0) d[par[..i].Trim()] = par[(i + 1)..].Trim();
        }
        return d;
    }

    /// <summary>
    /// TEXTPATH (WordArt de marca d'água) não suportado; geometrias VML sem imagem nem texto, exceto retângulos,
    /// geram aviso. Imagem (imagedata) e caixa de texto suportadas.
    /// </summary>
    private void VmlForma(XElement e, EstadoParDocx st, string tipo)
    {
        if (e.Element(OxDocx.V + "textpath") is not null)
        { Aviso("Marca d'água/WordArt (texto em forma) foi ignorada."); return; }
        var css = EstiloCss(e.Attribute("style")?.Value);
        // A shape hidden through CSS visibility is skipped silently.
        if (css.TryGetValue("visibility", out string? vis) && vis == "hidden") return;   // oculto, sem aviso
        XElement? imagedata = e.Element(OxDocx.V + "imagedata");
        // imagedata com rel:id ou com o obsoleto o:relid (v:image, alguns v:shape) — arquivos reais usam ambos.
        string? rid = imagedata?.Attribute(OxDocx.R + "id")?.Value
                     ?? imagedata?.Attribute(OxDocx.O + "relid")?.Value
                     ?? (tipo == "image" ? e.Attribute(OxDocx.R + "id")?.Value ?? e.Attribute(OxDocx.O + "relid")?.Value : null);
        // ImagemRel is consulted whenever there is an id or an imagedata element, so an imagedata
        // without a usable id still raises a warning there.
        byte[]? img = rid is not null || imagedata is not null
                      ? ImagemRel(st.Parte, rid, imagedata?.Attribute(OxDocx.R + "href")?.Value) : null;
        XElement? txbx = e.Element(OxDocx.V + "textbox")?.Element(OxDocx.W + "txbxContent");
        double larg = Css(css.GetValueOrDefault("width")) ?? 0, alt = Css(css.GetValueOrDefault("height")) ?? 0;
        bool absoluto = css.GetValueOrDefault("position") == "absolute";
        if (img is not null) TamanhoPadrao(img, ref larg, ref alt);
        // A non-absolute image without a text box becomes an inline image; everything else becomes
        // a float.
        if (!absoluto && img is not null && txbx is null)
        { st.Par.Itens.Add(new ImagemInline { Dados = img, Largura = larg, Altura = alt, Descricao = e.Attribute("alt")?.Value }); return; }
        // Rectangles without an image or text are still kept for their fill and stroke. Other
        // empty geometries are dropped with a warning.
        if (img is null && txbx is null && tipo != "rect" && tipo != "roundrect") { Aviso(AvisoForma); return; }
        Flutuante f = absoluto ? new Flutuante() : FlutuanteEmLinha();
        f.Largura = larg; f.Altura = alt;
        if (absoluto)
        {
            // Absolute positioning follows the mso-position CSS properties. Unknown relatives fall
            // back to the column and the paragraph, and margin-left/margin-top take precedence
            // over left/top.
            f.RefX = css.GetValueOrDefault("mso-position-horizontal-relative") switch
            { "page" or "left-margin-area" => ReferenciaHorizontal.Pagina, "margin" or "right-margin-area" or "inner-margin-area"
              or "outer-margin-area" => ReferenciaHorizontal.Margem, _ => ReferenciaHorizontal.Coluna };
            f.RefY = css.GetValueOrDefault("mso-position-vertical-relative") switch
            { "page" or "top-margin-area" => ReferenciaVertical.Pagina, "margin" or "bottom-margin-area"
              or "inner-margin-area" or "outer-margin-area" => ReferenciaVertical.Margem, _ => ReferenciaVertical.Paragrafo };
            f.X = Css(css.GetValueOrDefault("margin-left") ?? css.GetValueOrDefault("left")) ?? 0;
            f.Y = Css(css.GetValueOrDefault("margin-top") ?? css.GetValueOrDefault("top")) ?? 0;
            string? ha = css.GetValueOrDefault("mso-position-horizontal");
            if (ha is "left" or "center" or "right") f.AlinhamentoX = ha;
            else if (ha == "inside") f.AlinhamentoX = "left"; else if (ha == "outside") f.AlinhamentoX = "right";
            string? va = css.GetValueOrDefault("mso-position-vertical");
            if (va is "top" or "center" or "bottom") f.AlinhamentoY = va;
            else if (va == "inside") f.AlinhamentoY = "top"; else if (va == "outside") f.AlinhamentoY = "bottom";
            // A negative z-index places the shape behind the text.
            f.AtrasDoTexto = (OxDocx.Int(css.GetValueOrDefault("z-index")) ?? 0) < 0;
            string? wrap = e.Element(OxDocx.W10 + "wrap")?.Attribute("type")?.Value;
            f.EmpurraTexto = wrap is "square" or "tight" or "through" or "topAndBottom";
        }
        if (img is not null)
        {
            f.Imagem = img;
            // An image gets a border only when stroked is explicitly t or true. The shapes in the
            // branch below default to a white fill and a black stroke unless these are turned off.
            if (e.Attribute("stroked")?.Value is "t" or "true")
                f.Contorno = new Linha(Css(e.Attribute("strokeweight")?.Value) ?? 0.75, CorCss(e.Attribute("strokecolor")?.Value) ?? Cor.Preto, EstiloLinha.Simples);
        }
        else
        {
            if (e.Attribute("filled")?.Value is not ("f" or "false") && e.Element(OxDocx.V + "fill")?.Attribute("on")?.Value is not ("f" or "false"))
                f.Preenchimento = CorCss(e.Attribute("fillcolor")?.Value) ?? Cor.Branco;
            if (e.Attribute("stroked")?.Value is not ("f" or "false") && e.Element(OxDocx.V + "stroke")?.Attribute("on")?.Value is not ("f" or "false"))
            {
                string? dash = e.Element(OxDocx.V + "stroke")?.Attribute("dashstyle")?.Value;   // solid | dot | dash...
                // For the dash style, a value containing dot but not dash gives dotted; any other
                // value that is not solid gives dashed.
                EstiloLinha est = dash is null or "solid" ? EstiloLinha.Simples
                    : dash.Contains("dot", StringComparison.OrdinalIgnoreCase) && !dash.Contains("dash", StringComparison.OrdinalIgnoreCase) ? EstiloLinha.Pontilhada : EstiloLinha.Tracejada;
                f.Contorno = new Linha(Css(e.Attribute("strokeweight")?.Value) ?? 0.75, CorCss(e.Attribute("strokecolor")?.Value) ?? Cor.Preto, est);
            }
        }
        if (txbx is not null) f.Conteudo = LerBlocos(txbx, st.Parte, null, st.Prof + 1);
        st.Par.Flutuantes.Add(f);
    }

    // ----------------------------------------------------------------- estilos

    private readonly Dictionary<string, Cor> _coresTema = new(StringComparer.OrdinalIgnoreCase);
    private string? _fonteMaior, _fonteMenor, _fonteMaiorEa, _fonteMenorEa;

    /// <summary>
    /// Reads the first fontScheme and clrScheme in the theme. Blank typefaces are stored as null.
    /// Colors given in any form other than srgbClr or sysClr's lastClr are left out.
    /// </summary>
    private void CarregarTema(XDocument? x)
    {
        XElement? fs = x?.Root?.Descendants(OxDocx.A + "fontScheme").FirstOrDefault();
        if (fs is not null)
        {
            string? ld(string grupo, string tipo) => fs.Element(OxDocx.A + grupo)?.Element(OxDocx.A + tipo)?.Attribute("typeface")?.Value is { } n && !string.IsNullOrWhiteSpace(n) ? n : null;
            _fonteMaior = ld("majorFont", "latin"); _fonteMenor = ld("minorFont", "latin");
            _fonteMaiorEa = ld("majorFont", "ea"); _fonteMenorEa = ld("minorFont", "ea");
        }
        // cores do tema indexadas pelo nome do elemento (dk1, lt1, accent1...)
        XElement? cs = x?.Root?.Descendants(OxDocx.A + "clrScheme").FirstOrDefault();
        if (cs is not null) foreach (XElement e in cs.Elements())
        {
            string? v = e.Element(OxDocx.A + "srgbClr")?.Attribute("val")?.Value
                        ?? e.Element(OxDocx.A + "sysClr")?.Attribute("lastClr")?.Value;
            if (Cor.DeHex(v) is { } c) _coresTema[e.Name.LocalName] = c;
        }
    }

    /// <summary>
    /// Maps the aliases used by themeColor and schemeClr onto clrScheme names. Example: tx1 and
    /// text1 both read dk1.
    /// </summary>
    private Cor? CorTema(string? nome)
    {
        if (nome is null) return null;
        string chave = nome switch
        { "dark1" or "text1" or "tx1" => "dk1", "bg1" or "light1" or "background1" => "lt1",
          "dark2" or "text2" or "tx2" => "dk2", "bg2" or "light2" or "background2" => "lt2",
          "hyperlink" => "hlink", "followedHyperlink" => "folHlink", _ => nome };
        return _coresTema.TryGetValue(chave, out Cor c) ? c : null;
    }

    /// <summary>
    /// East Asian theme fonts fall back to the Latin ones when the theme defines none. Bidi names
    /// map to the Latin fonts.
    /// </summary>
    private string? FonteTema(string? t) => t switch
    { "majorHAnsi" or "majorAscii" or "majorBidi" => _fonteMaior, "minorHAnsi" or "minorAscii" or "minorBidi" => _fonteMenor,
      "majorEastAsia" => _fonteMaiorEa ?? _fonteMaior, "minorEastAsia" => _fonteMenorEa ?? _fonteMenor, _ => null };

    /// <summary>
    /// auto gives the theme color, or black. Otherwise the explicit hex wins, and the theme color
    /// is used when the hex is missing or does not parse.
    /// </summary>
    private Cor? CorDe(XElement e, string atrib, string atribTema)
    {
        string? v = OxDocx.At(e, atrib);
        if (v is not null && v.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return CorTema(OxDocx.At(e, atribTema)) ?? Cor.Preto;
        return Cor.DeHex(v) ?? CorTema(OxDocx.At(e, atribTema));
    }

    /// <summary>
    /// Shading rules: nil means none. A solid pattern shows its foreground color, or black when
    /// that color is auto. Other patterns use the fill, or the theme fill when fill is auto or
    /// missing.
    /// </summary>
    private Cor? Sombra(XElement shd)
    {
        string padrao = OxDocx.Val(shd) ?? "clear";
        if (padrao == "nil") return null;
        if (padrao == "solid" && OxDocx.At(shd, "color") is { } c2 && !c2.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return Cor.DeHex(c2) ?? CorTema(OxDocx.At(shd, "themeColor"));
        if (padrao == "solid" && OxDocx.At(shd, "color") is not null) return Cor.Preto;
        string? fill = OxDocx.At(shd, "fill");
        if (fill is null || fill.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return CorTema(OxDocx.At(shd, "themeFill"));
        return Cor.DeHex(fill);
    }

    /// <summary>Propriedades de caractere de um <c>w:rPr</c> (resolve temas e preserva a distinção de sublinhado).</summary>
    public RPDocx LerRP(XElement? rPr)
    {
        var r = new RPDocx();
        if (rPr is null) return r;
        foreach (XElement e in rPr.Elements())
        {
            if (e.Name.Namespace != OxDocx.W) continue;
            switch (e.Name.LocalName)
            {
                case "rStyle": r.Estilo = OxDocx.Val(e); break;
                case "rFonts":
                    // Latin font priority is ascii theme, ascii, hAnsi theme, hAnsi. The
                    // alternative font takes eastAsia, then complex script, in the same way.
                    string? fonte = FonteTema(OxDocx.At(e, "asciiTheme")) ?? OxDocx.At(e, "ascii") ?? FonteTema(OxDocx.At(e, "hAnsiTheme")) ?? OxDocx.At(e, "hAnsi");
                    if (!string.IsNullOrWhiteSpace(fonte)) r.Fonte = fonte.Trim();
                    string? alt = FonteTema(OxDocx.At(e, "eastAsiaTheme")) ?? OxDocx.At(e, "eastAsia")
                                  ?? FonteTema(OxDocx.At(e, "cstheme")) ?? OxDocx.At(e, "cs");
                    if (!string.IsNullOrWhiteSpace(alt)) r.FonteAlt = alt.Trim();
                    break;
                // Sizes outside (0, 4000) after conversion are ignored.
                case "sz": if (OxDocx.Medida(OxDocx.Val(e), 2) is { } tam && tam > 0 && tam < 4000) r.Tam = tam; break;
                case "b": r.B = OxDocx.OnOff(e); break;
                case "i": r.I = OxDocx.OnOff(e); break;
                case "caps": r.Caps = OxDocx.OnOff(e); break;
                case "smallCaps": r.Vers = OxDocx.OnOff(e); break;
                case "vanish": r.Oculto = OxDocx.OnOff(e); break;
                case "strike": r.Tach = OxDocx.OnOff(e); break;
                case "dstrike":
                    bool? ds = OxDocx.OnOff(e);
                    // Double strike maps to the same flag. A dstrike that is off does not clear a
                    // strike already set in this rPr.
                    if (ds == true) r.Tach = true; else r.Tach ??= false;
                    break;
                case "u":
                    string? sub = OxDocx.Val(e);
                    // u without val means underlined. none, 0 and false mean not underlined, and
                    // every other style counts as underlined.
                    r.U = sub is null ? true : sub is not ("none" or "0" or "false");
                    break;
                case "color": r.Cor = CorDe(e, "val", "themeColor") ?? r.Cor; break;
                // A highlight name outside the palette leaves Realce null but still marks the
                // highlight as declared.
                case "highlight": { r.RealceDef = true; r.Realce = OxDocx.Val(e) is { } rv && CoresRealce.TryGetValue(rv, out Cor rc) ? rc : null; } break;
                case "shd": r.ShdDef = true; r.Shd = Sombra(e); break;
                case "vertAlign": r.Pos = OxDocx.Val(e) switch { "superscript" => PosicaoVertical.Sobrescrito, "subscript" => PosicaoVertical.Subscrito, _ => PosicaoVertical.Normal }; break;
                case "spacing": r.Esp = OxDocx.Tw(OxDocx.Val(e)); break;   // pode ser negativo: aperto/kerning
            }
        }
        return r;
    }

    /// <summary>
    /// Justified covers both, distribute and the kashida and thai variants. Unknown values return
    /// null, so the inherited alignment stays.
    /// </summary>
    private static Alinhamento? Jc(string? v) => v switch
    {
        "left" or "start" => Alinhamento.Esquerda,
        "center" => Alinhamento.Centro,
        "right" or "end" => Alinhamento.Direita,
        "both" or "distribute" or "lowKashida" or "thaiDistribute" or "highKashida" or "mediumKashida" or "justify" => Alinhamento.Justificado,
        _ => null
    };

    /// <summary>Uma borda de tabela/célula/parágrafo (<c>w:top</c>...): tipo, largura (1/8 pt) e cor.</summary>
    public Linha LerLinha(XElement b)
    {
        string estilo = OxDocx.Val(b) ?? "single";
        // nil and none give no border; a missing val is treated as single.
        if (estilo == "nil" || estilo == "none") return Linha.Nenhuma;
        // estilos de padrão de traços (dash*, *Gap) diferem do Word no traçado exato: aproximado por tracejado
        EstiloLinha tipo = estilo switch
        {
            "double" or "triple" or "thinThickSmallGap" or "thinThickLargeGap" or "thickThinSmallGap" or "thickThinLargeGap"
                or "thinThickThinSmallGap" or "thinThickThinLargeGap" or "thinThickMediumGap" or "thickThinMediumGap"
                or "thinThickThinMediumGap" or "doubleWave" => EstiloLinha.Dupla,
            "dotted" => EstiloLinha.Pontilhada,
            "dashed" or "dotDotDash" or "dashSmallGap" or "dotDash" or "dashDotStroked" => EstiloLinha.Tracejada,
            _ => EstiloLinha.Simples
        };
        double esp = OxDocx.Medida(OxDocx.At(b, "sz"), 8) ?? 0.5;           // OOXML mede em oitavos de ponto
        // The width is clamped to 0.25–12 and defaults to 0.5 when sz is absent or unreadable.
        if (esp < 0.25) esp = 0.25; if (esp > 12) esp = 12;
        Cor cor = CorDe(b, "color", "themeColor") ?? Cor.Preto;
        return new Linha(esp, cor, tipo);
    }

    public Dictionary<string, Linha>? LerBordas(XElement? e)
    {
        if (e is null) return null;
        var g = new Dictionary<string, Linha>();
        foreach (XElement b in e.Elements())
        {
            // start and end fold into left and right; other children, such as diagonals, are
            // ignored.
            string? nome = b.Name.LocalName switch
            {
                "top" => "top", "bottom" => "bottom", "left" or "start" => "left", "end" or "right" => "right",
                "insideH" => "insideH", "insideV" => "insideV", _ => null
            };
            if (nome is not null) g[nome] = LerLinha(b);
        }
        return g;
    }

    /// <summary>Propriedades de parágrafo de um <c>w:pPr</c>.</summary>
    public PPDocx LerPP(XElement? pPr)
    {
        var p = new PPDocx();
        if (pPr is null) return p;
        foreach (XElement e in pPr.Elements())
        {
            if (e.Name.Namespace != OxDocx.W) continue;
            switch (e.Name.LocalName)
            {
                case "pStyle": p.Estilo = OxDocx.Val(e); break;
                case "jc": p.Jc = Jc(OxDocx.Val(e)) ?? p.Jc; break;
                case "spacing":
                    p.Antes = OxDocx.Tw(OxDocx.At(e, "before")) ?? p.Antes;
                    p.Depois = OxDocx.Tw(OxDocx.At(e, "after")) ?? p.Depois;
                    if (OxDocx.Num(OxDocx.At(e, "beforeLines")) is { } bl) p.AntesLinhas = bl;
                    if (OxDocx.Num(OxDocx.At(e, "afterLines")) is { } al) p.DepoisLinhas = al;
                    // Autospacing attributes are kept as flags; ResolverParagrafo turns them into
                    // 14 of spacing.
                    if (OxDocx.At(e, "beforeAutospacing") is { } ba) p.AntesAuto = OxDocx.OnOffAttr(ba, false);
                    if (OxDocx.At(e, "afterAutospacing") is { } da) p.DepoisAuto = OxDocx.OnOffAttr(da, false);
                    if (OxDocx.At(e, "line") is { } ln)
                    {
                        var regra = OxDocx.At(e, "lineRule") switch { "exact" => RegraEntrelinha.Exata, "atLeast" => RegraEntrelinha.NoMinimo, _ => RegraEntrelinha.Multiplo };
                        // Under the multiple rule, line is in 240ths of a line, so 360 gives 1.5;
                        // exact and atLeast values are read through OxDocx.Tw. Negative values are
                        // made positive.
                        double? v = regra == RegraEntrelinha.Multiplo ? OxDocx.Num(ln) / 240.0 : OxDocx.Tw(ln);
                        if (v is { } w) { p.Regra = regra; p.Linha = Math.Abs(w); }
                    }
                    break;
                case "ind":
                    p.Esq = OxDocx.Tw(OxDocx.At(e, "left") ?? OxDocx.At(e, "start")) ?? p.Esq;
                    p.Dir = OxDocx.Tw(OxDocx.At(e, "right") ?? OxDocx.At(e, "end")) ?? p.Dir;
                    if (OxDocx.Tw(OxDocx.At(e, "firstLine")) is { } pl) p.Prim = pl;
                    // hanging is read after firstLine and stored as a negative first-line indent,
                    // so it wins when both are present.
                    if (OxDocx.Tw(OxDocx.At(e, "hanging")) is { } h) p.Prim = -h;
                    break;
                case "tabs":
                    p.Tabs = new List<OpTabDocx>();
                    foreach (XElement t in e.Elements(OxDocx.W + "tab"))
                    {
                        if (OxDocx.Tw(OxDocx.At(t, "pos")) is not { } pos) continue;
                        // clear keeps an entry with a null type so ResolverParagrafo removes an
                        // inherited stop at that position; bar stops are skipped entirely.
                        TipoTabulacao? tipo = OxDocx.Val(t) switch
                        { "clear" => null, "center" => TipoTabulacao.Centro, "right" or "end" => TipoTabulacao.Direita,
                          "decimal" => TipoTabulacao.Decimal, "bar" => null, _ => TipoTabulacao.Esquerda };
                        if (OxDocx.Val(t) == "bar") continue;
                        char leader = OxDocx.At(t, "leader") switch { "dot" => '.', "hyphen" => '-', "underscore" or "heavy" => '_', "middleDot" => '·', _ => '\0' };
                        p.Tabs.Add(new OpTabDocx(pos, tipo, leader));
                    }
                    break;
                case "keepNext": p.KeepNext = OxDocx.OnOff(e); break;
                case "keepLines": p.KeepLines = OxDocx.OnOff(e); break;
                case "pageBreakBefore": p.QuebraAntes = OxDocx.OnOff(e); break;
                case "widowControl": p.Viuvas = OxDocx.OnOff(e); break;
                case "contextualSpacing": p.Contextual = OxDocx.OnOff(e); break;
                case "shd": p.ShdDef = true; p.Shd = Sombra(e); break;
                // Border entries are made nullable so layering can tell a side that is absent from
                // one set to none.
                case "pBdr": p.Bordas = LerBordas(e)?.ToDictionary(kv => kv.Key, kv => (Linha?)kv.Value); break;
                case "numPr":
                    int? nid = OxDocx.Int(OxDocx.Val(OxDocx.El(e, "numId")));
                    int? il = OxDocx.Int(OxDocx.Val(OxDocx.El(e, "ilvl")));
                    if (nid is not null) p.NumId = nid;   // numId=0 = remoção explícita da numeração do estilo
                    // ilvl is clamped to 0–8 so it always indexes the nine-level arrays.
                    if (il is not null) p.Ilvl = Math.Clamp(il.Value, 0, 8);
                    break;
                case "rPr": p.Marca = LerRP(e); break;
                case "sectPr": p.SectPr = e; break;
            }
        }
        return p;
    }

    /// <summary>
    /// Document defaults from docDefaults; every paragraph starts from clones of these.
    /// </summary>
    private RPDocx _rpPadrao = new();
    private PPDocx _ppPadrao = new();
    /// <summary>
    /// Styles by styleId, compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, EstiloDocx> _estilos = new(StringComparer.Ordinal);
    /// <summary>
    /// Flattened style chains by style id, filled on first use and reused by every paragraph and
    /// table.
    /// </summary>
    private readonly Dictionary<string, PPDocx> _cacheP = new();
    private readonly Dictionary<string, RPDocx> _cacheR = new();
    private string? _estiloParPadrao, _estiloTabPadrao;

    /// <summary>
    /// Loads docDefaults and every style that has an id. The first style marked default of each
    /// kind becomes the default paragraph or table style, and Normal is used when no paragraph
    /// style is marked default.
    /// </summary>
    private void CarregarEstilos(XDocument? x)
    {
        XElement? s = x?.Root;
        if (s is null) return;
        XElement? def = s.Element(OxDocx.W + "docDefaults");
        _rpPadrao = LerRP(def?.Element(OxDocx.W + "rPrDefault")?.Element(OxDocx.W + "rPr"));
        _ppPadrao = LerPP(def?.Element(OxDocx.W + "pPrDefault")?.Element(OxDocx.W + "pPr"));
        foreach (XElement e in s.Elements(OxDocx.W + "style"))
        {
            string? id = OxDocx.At(e, "styleId"); if (string.IsNullOrEmpty(id)) continue;
            var st = new EstiloDocx
            {
                Id = id, Tipo = OxDocx.At(e, "type") ?? "paragraph", Nome = OxDocx.Val(OxDocx.El(e, "name")),
                BaseadoEm = OxDocx.Val(OxDocx.El(e, "basedOn")), Vinculo = OxDocx.Val(OxDocx.El(e, "link")),
                Padrao = OxDocx.OnOffAttr(OxDocx.At(e, "default"), false),
                P = LerPP(OxDocx.El(e, "pPr")), R = LerRP(OxDocx.El(e, "rPr")),
                TblPr = OxDocx.El(e, "tblPr"), TrPr = OxDocx.El(e, "trPr"), TcPr = OxDocx.El(e, "tcPr")
            };
            foreach (XElement t in e.Elements(OxDocx.W + "tblStylePr"))
            {
                string? tipo = OxDocx.At(t, "type");
                // Table conditional formats by type (firstRow, band1Horz and so on); a later entry
                // of the same type replaces an earlier one.
                if (tipo is not null) st.Cond[tipo] = new CondDocx
                {
                    P = LerPP(OxDocx.El(t, "pPr")), R = LerRP(OxDocx.El(t, "rPr")),
                    TcPr = OxDocx.El(t, "tcPr"), TblPr = OxDocx.El(t, "tblPr")
                };
            }
            _estilos[id] = st;
            if (st.Padrao && st.Tipo == "paragraph" && _estiloParPadrao is null) _estiloParPadrao = id;
            if (st.Padrao && st.Tipo == "table" && _estiloTabPadrao is null) _estiloTabPadrao = id;
        }
        if (_estiloParPadrao is null && _estilos.TryGetValue("Normal", out EstiloDocx? normal) && normal.Tipo == "paragraph")
            _estiloParPadrao = "Normal";
    }

    /// <summary>
    /// Follows basedOn from the given style, stopping at an unknown id, a cycle or 64 styles. The
    /// chain is returned base-first so derived styles are applied last. Example: Heading1 based on
    /// Normal gives [Normal, Heading1].
    /// </summary>
    private List<EstiloDocx> Cadeia(string? id)
    {
        var visitados = new HashSet<string>();
        var lista = new List<EstiloDocx>();
        while (id is not null && lista.Count < 64 && visitados.Add(id) && _estilos.TryGetValue(id, out EstiloDocx? e))
        { lista.Add(e); id = e.BaseadoEm; }
        lista.Reverse();
        return lista;
    }

    /// <summary>
    /// The pPr of the whole chain is flattened once per id, and the same object is returned on
    /// later calls.
    /// </summary>
    private PPDocx CadeiaP(string id)
    {
        if (_cacheP.TryGetValue(id, out var c)) return c;
        var p = new PPDocx();
        foreach (EstiloDocx e in Cadeia(id)) p.Aplicar(e.P);
        return _cacheP[id] = p;
    }

    private RPDocx CadeiaR(string id)
    {
        if (_cacheR.TryGetValue(id, out var c)) return c;
        var r = new RPDocx();
        foreach (EstiloDocx e in Cadeia(id)) r.Aplicar(e.R, false);
        return _cacheR[id] = r;
    }

    /// <summary>
    /// Ids that are unknown or not paragraph styles fall back to the default paragraph style, which
    /// may itself be null.
    /// </summary>
    private string? EstiloParagrafo(string? id)
        => id is not null && _estilos.TryGetValue(id, out EstiloDocx? e) && e.Tipo == "paragraph" ? id : _estiloParPadrao;

    /// <summary>Estilo de caractere do run (se existir) e, por cima, as propriedades diretas.</summary>
    private void AplicarRunDireto(RPDocx acc, RPDocx dir)
    {
        if (dir.Estilo is not null && _estilos.ContainsKey(dir.Estilo)) acc.Aplicar(CadeiaR(dir.Estilo), true);
        acc.Aplicar(dir, false);
    }

    /// <summary>
    /// Fills every unset value with Times New Roman, size 10, black and normal position. Highlight
    /// takes precedence over shading; a declared highlight without a palette color lets the shading
    /// show through.
    /// </summary>
    private PropsTexto ResolverTexto(RPDocx r, string? link = null) => new()
    {
        Fonte = r.Fonte ?? r.FonteAlt ?? "Times New Roman", Tamanho = r.Tam ?? 10, Negrito = r.B == true, Italico = r.I == true,
        Sublinhado = r.U == true, Tachado = r.Tach == true, Maiusculas = r.Caps == true, Versalete = r.Vers == true,
        Oculto = r.Oculto == true, Cor = r.Cor ?? Cor.Preto, Realce = (r.RealceDef ? r.Realce : null) ?? (r.ShdDef ? r.Shd : null),
        Posicao = r.Pos ?? PosicaoVertical.Normal, Espacamento = r.Esp ?? 0, Link = link
    };

    /// <summary>
    /// Turns the layered pPr into final values. Autospacing gives 14. Spacing in lines uses
    /// hundredths of a line at 12 each, so beforeLines 150 gives 18; otherwise the plain value is
    /// used, or 0. Widow control is on unless explicitly turned off.
    /// </summary>
    private static PropsParagrafo ResolverParagrafo(PPDocx p)
    {
        var a = new PropsParagrafo
        {
            Alinhamento = p.Jc ?? Alinhamento.Esquerda,
            EspacoAntes = p.AntesAuto == true ? 14 : (p.AntesLinhas is { } lb ? lb / 100 * 12 : p.Antes ?? 0),
            EspacoDepois = p.DepoisAuto == true ? 14 : (p.DepoisLinhas is { } lf ? lf / 100 * 12 : p.Depois ?? 0),
            RegraEntrelinha = p.Linha is not null ? p.Regra ?? RegraEntrelinha.Multiplo : RegraEntrelinha.Multiplo,
            Entrelinha = p.Linha ?? 1,
            RecuoEsquerdo = p.Esq ?? 0, RecuoDireito = p.Dir ?? 0, RecuoPrimeiraLinha = p.Prim ?? 0,
            ManterComProximo = p.KeepNext == true, ManterLinhasJuntas = p.KeepLines == true,
            QuebraPaginaAntes = p.QuebraAntes == true, ControleViuvas = p.Viuvas != false,
            EspacamentoContextual = p.Contextual == true,
            Sombreamento = p.ShdDef ? p.Shd : null
        };
        if (a.EspacoAntes < 0) a.EspacoAntes = 0;
        if (a.EspacoDepois < 0) a.EspacoDepois = 0;
        // Negative spacing becomes 0, and a non-positive multiple becomes single spacing.
        if (a.RegraEntrelinha == RegraEntrelinha.Multiplo && a.Entrelinha <= 0) a.Entrelinha = 1;
        if (p.Tabs is not null)
        {
            var lista = new List<Tabulacao>();
            foreach (OpTabDocx op in p.Tabs)
            {
                // Tab stops are processed in layer order. Each removes any stop within 0.5 of its
                // position, then adds itself unless it is a clear. Example: an inherited stop at
                // 36 followed by a clear at 36 leaves no stop.
                lista.RemoveAll(t => Math.Abs(t.Posicao - op.Pos) < 0.5);   // sobrescreve posição idêntica de pPr anterior
                if (op.Tipo is { } t) lista.Add(new Tabulacao(op.Pos, t, op.Lider));
            }
            lista.Sort((x, y) => x.Posicao.CompareTo(y.Posicao));
            a.Tabulacoes = lista;
        }
        if (p.Bordas is { } bp)
        {
            var b = new Bordas();
            if (bp.TryGetValue("top", out Linha? l)) b.Superior = l ?? Linha.Nenhuma;
            if (bp.TryGetValue("bottom", out l)) b.Inferior = l ?? Linha.Nenhuma;
            if (bp.TryGetValue("left", out l)) b.Esquerda = l ?? Linha.Nenhuma;
            if (bp.TryGetValue("right", out l)) b.Direita = l ?? Linha.Nenhuma;
            // Borders are attached only when at least one side is visible.
            if (b.Alguma) a.Bordas = b;
        }
        return a;
    }

    /// <summary>
    /// Field-by-field equality that decides whether consecutive text can be merged.
    /// </summary>
    private static bool PropsIguais(PropsTexto a, PropsTexto b)
        => a.Fonte == b.Fonte && a.Tamanho == b.Tamanho && a.Negrito == b.Negrito && a.Italico == b.Italico
           && a.Sublinhado == b.Sublinhado && a.Tachado == b.Tachado && a.Maiusculas == b.Maiusculas
           && a.Versalete == b.Versalete && a.Oculto == b.Oculto && a.Cor == b.Cor && a.Realce == b.Realce
           && a.Posicao == b.Posicao && a.Espacamento == b.Espacamento && a.Link == b.Link;

    // ------------------------------------------------------------- numeração
    private readonly Dictionary<string, NumAbstratoDocx> _abstratos = new();
    /// <summary>
    /// Concrete numbering instances by numId; each points at an abstract definition and carries its
    /// overrides.
    /// </summary>
    private readonly Dictionary<int, NumDocx> _nums = new();
    /// <summary>
    /// Counters keyed by abstract id, so every numId that shares one abstract definition continues
    /// the same sequence.
    /// </summary>
    private readonly Dictionary<string, ContadorDocx> _contadores = new();
    /// <summary>
    /// Records which (numId, level) startOverrides have been applied, so each override restarts the
    /// counter once, at the first paragraph that uses it.
    /// </summary>
    private readonly HashSet<(int NumId, int Ilvl)> _overridesAplicados = new();

    /// <summary>
    /// Levels outside 0–8 are ignored, as are abstracts without an id and nums without a numId or
    /// abstractNumId.
    /// </summary>
    private void CarregarNumeracao(XDocument? x)
    {
        XElement? s = x?.Root;
        if (s is null) return;
        foreach (XElement e in s.Elements(OxDocx.W + "abstractNum"))
        {
            string? id = OxDocx.At(e, "abstractNumId");
            if (id is null) continue;
            var a = new NumAbstratoDocx { Id = id, NumStyleLink = OxDocx.Val(OxDocx.El(e, "numStyleLink")) };
            foreach (XElement lv in e.Elements(OxDocx.W + "lvl"))
            {
                if (OxDocx.Int(OxDocx.At(lv, "ilvl")) is not { } i || i < 0 || i >= 9) continue;
                a.Niveis[i] = LerNivel(lv);
            }
            _abstratos[id] = a;
        }
        foreach (XElement e in s.Elements(OxDocx.W + "num"))
        {
            int? nid = OxDocx.Int(OxDocx.At(e, "numId"));
            string? abs = OxDocx.Val(OxDocx.El(e, "abstractNumId"));
            if (nid is null || abs is null) continue;
            var n = new NumDocx { AbstratoId = abs };
            foreach (XElement ov in e.Elements(OxDocx.W + "lvlOverride"))
            {
                if (OxDocx.Int(OxDocx.At(ov, "ilvl")) is not { } i || i < 0 || i >= 9) continue;
                if (OxDocx.Int(OxDocx.Val(OxDocx.El(ov, "startOverride"))) is { } ini) { n.InicioOverride[i] = ini; n.TemOverride = true; }
                if (OxDocx.El(ov, "lvl") is { } lv) { n.NivelOverride[i] = LerNivel(lv); n.TemOverride = true; }
            }
            _nums[nid.Value] = n;
        }
    }

    /// <summary>
    /// Defaults are start 0, decimal, empty text and a tab suffix; lvlRestart stays null when
    /// absent.
    /// </summary>
    private NivelDocx LerNivel(XElement l)
    {
        var nv = new NivelDocx
        {
            Inicio = OxDocx.Int(OxDocx.Val(OxDocx.El(l, "start"))) ?? 0,
            Formato = OxDocx.Val(OxDocx.El(l, "numFmt")) ?? "decimal",
            Texto = OxDocx.Val(OxDocx.El(l, "lvlText")) ?? "",
            Reinicio = OxDocx.Int(OxDocx.Val(OxDocx.El(l, "lvlRestart"))),
            Legal = OxDocx.OnOff(OxDocx.El(l, "isLgl")) == true,
            Sufixo = OxDocx.Val(OxDocx.El(l, "suff")) ?? "tab"
        };
        if (OxDocx.El(l, "pPr") is { } pp) nv.P = LerPP(pp);
        if (OxDocx.El(l, "rPr") is { } rp) nv.R = LerRP(rp);
        return nv;
    }

    /// <summary>
    /// Follows numStyleLink indirection: an abstract with a link and no levels points at a
    /// numbering style, whose pPr names a numId, whose abstract is tried next. After at most 8 hops
    /// it gives up. It returns the last abstract reached when the chain breaks, and null when an id
    /// is unknown or the hops run out.
    /// </summary>
    private NumAbstratoDocx? Abstrato(NumDocx num)
    {
        string abs = num.AbstratoId;
        for (int i = 0; i < 8; i++)   // cadeia numStyleLink ⇄ styleLink
        {
            if (!_abstratos.TryGetValue(abs, out var a)) return null;
            if (a.NumStyleLink is null || a.Niveis.Any(nv => nv is not null)) return a;
            if (!_estilos.TryGetValue(a.NumStyleLink, out var st)) return a;
            int? numId = CadeiaP(st.Id).NumId;
            if (numId is null || !_nums.TryGetValue(numId.Value, out var n)) return a;
            abs = n.AbstratoId;
        }
        return null;
    }

    /// <summary>Definição efetiva do nível: lvlOverride do num vence o do abstrato.</summary>
    private NivelDocx? Nivel(int numId, int ilvl)
    {
        if (!_nums.TryGetValue(numId, out var num)) return null;
        return num.NivelOverride[ilvl] ?? Abstrato(num)?.Niveis[ilvl];
    }

    /// <summary>Próximo rótulo da numeração (null se não houver texto a exibir).</summary>
    private string? ProximoRotulo(int numId, int ilvl, out NivelDocx? nivel)
    {
        nivel = Nivel(numId, ilvl);
        if (nivel is null || !_nums.TryGetValue(numId, out var num)) return null;
        string chave = "a" + num.AbstratoId;
        if (!_contadores.TryGetValue(chave, out ContadorDocx? cont)) { cont = new ContadorDocx(); _contadores[chave] = cont; }
        if (num.InicioOverride[ilvl] is { } ov && _overridesAplicados.Add((numId, ilvl))) { cont.Valor[ilvl] = ov; cont.Usado[ilvl] = true; }
        else if (!cont.Usado[ilvl]) { cont.Valor[ilvl] = InicioNivel(numId, num, ilvl); cont.Usado[ilvl] = true; }
        else cont.Valor[ilvl]++;
        for (int j = ilvl + 1; j < 9; j++)
        {
            int restart = Nivel(numId, j)?.Reinicio ?? j;
            if (restart != 0 && ilvl < restart) cont.Usado[j] = false;
        }
        // A none format without placeholders shows the literal text, or no label when that text is
        // empty.
        if (nivel.Formato == "none" && !nivel.Texto.Contains('%')) return nivel.Texto.Length > 0 ? nivel.Texto : null;
        var sb = new StringBuilder();
        string t = nivel.Texto;
        for (int j = 0; j < t.Length; j++)
        {
            // %n refers to level n−1, and a referenced level not yet used shows its start value.
            // With isLgl, levels other than the current one print as decimals.
            if (t[j] == '%' && j + 1 < t.Length && t[j + 1] is >= '1' and <= '9')
            {
                int lvl = t[j + 1] - '1'; j++;
                NivelDocx? def = lvl == ilvl ? nivel : Nivel(numId, lvl);
                int val = cont.Usado[lvl] ? cont.Valor[lvl] : InicioNivel(numId, num, lvl);
                string fmt = nivel.Legal && lvl != ilvl ? "decimal" : def?.Formato ?? "decimal";
                sb.Append(FormatarNumero(val, fmt));
            }
            else sb.Append(t[j]);
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// The start value is the num's startOverride, else the level's start, else 0.
    /// </summary>
    private int InicioNivel(int numId, NumDocx num, int k)
        => num.InicioOverride[k] ?? Nivel(numId, k)?.Inicio ?? 0;

    /// <summary>
    /// Unknown formats print decimals. Example: decimalZero 7 gives 07, upperRoman 14 gives XIV and
    /// ordinal 3 gives 3º.
    /// </summary>
    public static string FormatarNumero(int v, string fmt) => fmt switch
    {
        "none" or "bullet" => "",
        "decimalZero" => v is >= 0 and < 10 ? "0" + v : v.ToString(CultureInfo.InvariantCulture),
        "lowerLetter" => Letras(v, false),
        "upperLetter" => Letras(v, true),
        "lowerRoman" => Romano(v).ToLowerInvariant(),
        "upperRoman" => Romano(v),
        "ordinal" => v.ToString(CultureInfo.InvariantCulture) + "º",
        _ => v.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Letters repeat after z: 1 is a, 26 is z, 27 is aa and 28 is bb. Repetition is capped at 50,
    /// and zero or negative values print as digits.
    /// </summary>
    private static string Letras(int v, bool maiusc)
    {
        if (v <= 0) return v.ToString(CultureInfo.InvariantCulture);
        int rep = (v - 1) / 26 + 1;
        return new string((char)((maiusc ? 'A' : 'a') + (v - 1) % 26), Math.Min(rep, 50));
    }

    /// <summary>
    /// Greedy subtraction from the largest value down. Example: 1994 gives MCMXCIV. Values outside
    /// 1–3999 print as digits.
    /// </summary>
    private static string Romano(int v)
    {
        if (v <= 0 || v >= 4000) return v.ToString(CultureInfo.InvariantCulture);
        int[] val = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] sim = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new StringBuilder();
        for (int i = 0; i < val.Length; i++)
            while (v >= val[i]) { sb.Append(sim[i]); v -= val[i]; }
        return sb.ToString();
    }

    /// <summary>
    /// Finds direct children with the given name, looking through sdt content, customXml, ins and
    /// moveTo wrappers up to 8 levels deep; tables use it for rows and cells.
    /// </summary>
    private IEnumerable<XElement> Filhos(XElement pai, string nome, int prof = 0)
    {
        foreach (XElement c in pai.Elements())
        {
            if (c.Name.Namespace != OxDocx.W) continue;
            if (c.Name.LocalName == nome) yield return c;
            else if (prof < 8 && c.Name.LocalName is "sdt")
            {
                XElement? conteudo = c.Element(OxDocx.W + "sdtContent");
                if (conteudo is not null)
                    foreach (XElement inner in Filhos(conteudo, nome, prof + 1)) yield return inner;
            }
            else if (prof < 8 && c.Name.LocalName is "customXml" or "ins" or "moveTo")
                foreach (XElement f in Filhos(c, nome, prof + 1)) yield return f;
        }
    }

    // ------------------------------------------------------------------ tabelas

    private const string AvisoForma = "Objeto gráfico (forma/SmartArt) não suportado foi ignorado.";

    /// <summary>
    /// Builds a table in stages: merges table properties along the style chain, decodes tblLook,
    /// lays rows onto a column grid with filler cells, and applies conditional formatting and
    /// borders per cell. It then repairs vertical merges and decides column widths. Returns null
    /// when nested too deep or when no row has cells.
    /// </summary>
    private Tabela? LerTabela(XElement tbl, ParteDocx parte, int prof)
    {
        if (prof > ProfMax) { Aviso("Aninhamento excessivo de tabelas/caixas de texto foi truncado."); return null; }
        var tab = new Tabela();
        XElement? tblPr = OxDocx.El(tbl, "tblPr");
        string? styleId = OxDocx.Val(OxDocx.El(tblPr, "tblStyle"));
        if (styleId is null || !_estilos.TryGetValue(styleId, out var te) || te.Tipo != "table")
            styleId = _estiloTabPadrao;
        var cadeia = styleId is not null ? Cadeia(styleId) : new List<EstiloDocx>();
        // tblPr entries are applied base style first and the table's own tblPr last, so later ones
        // override borders, cell margins, width, indent, alignment and shading.
        var tblPrs = cadeia.Select(c => c.TblPr).Where(x => x is not null).Cast<XElement>().ToList();
        if (tblPr is not null) tblPrs.Add(tblPr);
        var bordas = new Dictionary<string, Linha>();
        Cor? fundo = null;
        foreach (XElement t in tblPrs)
        {
            if (LerBordas(OxDocx.El(t, "tblBorders")) is { } bd) foreach (var kv in bd) bordas[kv.Key] = kv.Value;
            if (OxDocx.El(t, "tblCellMar") is { } mc) foreach (XElement l in mc.Elements())
            {
                if (OxDocx.Tw(OxDocx.At(l, "w")) is not { } v) continue;
                // Cell margins with a type other than dxa are ignored.
                if ((OxDocx.At(l, "type") ?? "dxa") != "dxa") continue;
                switch (l.Name.LocalName)
                {
                    case "left" or "start": tab.MargemCelulaEsquerda = v; break;
                    case "right" or "end": tab.MargemCelulaDireita = v; break;
                    case "top": tab.MargemCelulaSuperior = v; break;
                    case "bottom": tab.MargemCelulaInferior = v; break;
                }
            }
            if (OxDocx.El(t, "tblW") is { } tw) LarguraTabela(tab, tw);
            if (OxDocx.Tw(OxDocx.At(OxDocx.El(t, "tblInd"), "w")) is { } ind && (OxDocx.At(OxDocx.El(t, "tblInd"), "type") ?? "dxa") == "dxa")
                tab.Recuo = ind;
            if (OxDocx.Val(OxDocx.El(t, "jc")) is { } jc) tab.Alinhamento = jc switch { "center" => Alinhamento.Centro, "right" or "end" => Alinhamento.Direita, _ => Alinhamento.Esquerda };
            if (OxDocx.El(t, "shd") is { } shd) fundo = Sombra(shd);
            // The floating-table warning is raised only for the table's own tblPr, not for
            // positioning defined in a style.
            if (OxDocx.El(t, "tblpPr") is not null && ReferenceEquals(t, tblPr)) Aviso("Tabela flutuante foi tratada como tabela no fluxo do texto.");
        }
        tab.Bordas = BordasDe(bordas);

        // tblLook: destaques de 1ª/última linha e coluna e bandas.
        XElement? look = OxDocx.El(tblPr, "tblLook");
        int lookVal = 0;                                   // sem tblLook: nenhuma banda desativada nem destaque
        if (look is not null)
        {
            // The hex val supplies the starting bits, and explicit attributes then set or clear
            // single bits. Example: val 04A0 turns on first row, first column and no vertical
            // banding; adding lastRow="1" also turns on the last row.
            if (OxDocx.At(look, "val") is { } v2 && int.TryParse(v2, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n2)) lookVal = n2;
            void Bit(string a, int m) { if (OxDocx.At(look, a) is { } t) lookVal = OxDocx.OnOffAttr(t, false) ? lookVal | m : lookVal & ~m; }
            Bit("firstRow", 0x0020); Bit("lastRow", 0x0040); Bit("firstColumn", 0x0080); Bit("lastColumn", 0x0100);
            Bit("noHBand", 0x0200); Bit("noVBand", 0x0400);
        }
        bool primRow = (lookVal & 0x0020) != 0, ultRow = (lookVal & 0x0040) != 0,
             primCol = (lookVal & 0x0080) != 0, ultCol = (lookVal & 0x0100) != 0,
             semBH = (lookVal & 0x0200) != 0, semBV = (lookVal & 0x0400) != 0;
        // Base and conditional paragraph and run properties are merged along the style chain, base
        // style first, with each conditional type accumulated separately.
        var PProp = new PPDocx(); var RProp = new RPDocx(); var tcPrs = new List<XElement>();
        var conds = new Dictionary<string, (PPDocx P, RPDocx R, List<XElement> Tcs)>();
        foreach (EstiloDocx c in cadeia)
        {
            PProp.Aplicar(c.P); RProp.Aplicar(c.R, false);
            if (c.TcPr is not null) tcPrs.Add(c.TcPr);
            foreach (var kv in c.Cond)
            {
                if (!conds.TryGetValue(kv.Key, out var acc)) conds[kv.Key] = acc = (new PPDocx(), new RPDocx(), new List<XElement>());
                acc.P.Aplicar(kv.Value.P); acc.R.Aplicar(kv.Value.R, false);
                if (kv.Value.TcPr is not null) acc.Tcs.Add(kv.Value.TcPr);
            }
        }
        // w:tblGrid: <w:gridCol w:w> ausente, "auto" ou inválido (≤ 0) vira 0 e recalcula-se a partir das células.
        var grid = new List<double>();
        // Missing, auto or non-positive gridCol widths become 0.
        foreach (XElement gc in OxDocx.El(tbl, "tblGrid")?.Elements(OxDocx.W + "gridCol") ?? Enumerable.Empty<XElement>())
            grid.Add(Math.Max(0, OxDocx.Tw(OxDocx.At(gc, "w")) ?? 0));

        var linhas = new List<(LinhaTabela Info, List<CelulaBruta> Celulas)>();
        foreach (XElement tr in Filhos(tbl, "tr"))
        {
            XElement? trPr = OxDocx.El(tr, "trPr");
            // Rows marked as deleted by tracked changes are left out.
            if (OxDocx.El(trPr, "del") is not null) continue;      // linha marcada como excluída
            var tl = new LinhaTabela();
            if (OxDocx.El(trPr, "trHeight") is { } th)
                if (OxDocx.Tw(OxDocx.Val(th)) is { } alt)
                {
                    // hRule defaults to atLeast; auto, or a non-positive height, sets no minimum.
                    if (alt > 0) { string regra = OxDocx.At(th, "hRule") ?? "atLeast"; if (regra != "auto") { tl.AlturaMinima = alt; tl.AlturaExata = regra == "exact"; } }
                }
            tl.Cabecalho = OxDocx.OnOff(OxDocx.El(trPr, "tblHeader")) == true;
            tl.NaoDividir = OxDocx.OnOff(OxDocx.El(trPr, "cantSplit")) == true;
            var cels = new List<CelulaBruta>();
            // gridBefore and gridAfter become filler cells of that span, clamped to 63.
            int antes = Math.Clamp(OxDocx.Int(OxDocx.Val(OxDocx.El(trPr, "gridBefore"))) ?? 0, 0, 63);
            int depois = Math.Clamp(OxDocx.Int(OxDocx.Val(OxDocx.El(trPr, "gridAfter"))) ?? 0, 0, 63);
            if (antes > 0) cels.Add(new CelulaBruta { Span = antes, Filler = true });
            foreach (XElement tc in Filhos(tr, "tc"))
            {
                XElement? tcPr = OxDocx.El(tc, "tcPr");
                var cel = new CelulaBruta { Tc = tc, Span = Math.Clamp(OxDocx.Int(OxDocx.Val(OxDocx.El(tcPr, "gridSpan"))) ?? 1, 1, 63) };
                XElement? vm = OxDocx.El(tcPr, "vMerge");
                // Any vMerge other than restart, including one without val, continues the merge
                // from the row above.
                if (vm is not null) cel.VMerge = OxDocx.Val(vm) == "restart" ? "restart" : "continue";
                // hMerge legado: a célula de continuação soma seu span ao da anterior
                if (OxDocx.El(tcPr, "hMerge") is { } hm && OxDocx.Val(hm) != "restart" && cels.Count > 0 && !cels[^1].Filler)
                    cels[^1].Span += cel.Span;
                else cels.Add(cel);
            }
            if (depois > 0) cels.Add(new CelulaBruta { Span = depois, Filler = true });
            // Rows without cells are dropped.
            if (cels.Count > 0) linhas.Add((tl, cels));
        }
        if (linhas.Count == 0) return null;
        // The column count is the widest row, or the grid when it has more columns.
        int cols = linhas.Max(l => l.Celulas.Sum(c => c.Span));
        cols = Math.Max(cols, grid.Count);

        foreach (var (_, celulas) in linhas)
        {
            int soma = celulas.Sum(c => c.Span);
            // Short rows are padded with a filler cell, then each cell is given its starting
            // column.
            if (soma < cols) celulas.Add(new CelulaBruta { Span = cols - soma, Filler = true });
            int col = 0;
            foreach (CelulaBruta c in celulas) { c.Coluna = col; col += c.Span; }
        }
        int ultimaLinha = linhas.Count - 1;
        for (int ri = 0; ri < linhas.Count; ri++)
        {
            var (tinfo, celulas) = linhas[ri];
            foreach (CelulaBruta cb in celulas)
            {
                var cel = cb.Cel;
                cel.Mescla = cb.Span;
                // Filler cells get empty borders and no content.
                if (cb.Filler) { cel.Bordas = new Bordas(); continue; }
                XElement? cPr = OxDocx.El(cb.Tc, "tcPr");
                // lastRow needs at least two rows, so a single-row table only ever has a first
                // row.
                bool primLinha = primRow && ri == 0, ultLinha = ultRow && ri == ultimaLinha && ri > 0;
                bool primColuna = primCol && cb.Coluna == 0, ultColuna = ultCol && cb.Coluna + cb.Span == cols;
                var ativas = new HashSet<string> { "wholeTable" };
                // Banding skips the highlighted header row or column. Example with first row on:
                // row 1 is band1Horz and row 2 is band2Horz.
                if (!semBV && !primColuna && !ultColuna) ativas.Add((cb.Coluna - (primCol ? 1 : 0)) % 2 == 0 ? "band1Vert" : "band2Vert");
                if (!semBH && !primLinha && !ultLinha) ativas.Add((ri - (primRow ? 1 : 0)) % 2 == 0 ? "band1Horz" : "band2Horz");
                if (primColuna) ativas.Add("firstCol");
                if (ultColuna) ativas.Add("lastCol");
                if (primLinha) ativas.Add("firstRow");
                if (ultLinha) ativas.Add("lastRow");
                if (primLinha && primColuna) ativas.Add("nwCell");
                if (primLinha && ultColuna) ativas.Add("neCell");
                if (ultLinha && primColuna) ativas.Add("swCell");
                if (ultLinha && ultColuna) ativas.Add("seCell");

                // Each cell gets its own copies, so conditional formatting of one cell cannot
                // reach another.
                var ctx = new CtxTabelaDocx { P = PProp.Clonar(), R = RProp.Clonar() };
                var tcOrdem = new List<XElement>(tcPrs);
                // Conditions are applied in OrdemCond order: corner cells override rows, rows
                // override columns, and columns override bands.
                foreach (string nome in OrdemCond)
                {
                    if (!ativas.Contains(nome) || !conds.TryGetValue(nome, out var c)) continue;
                    ctx.P.Aplicar(c.P); ctx.R.Aplicar(c.R, false); tcOrdem.AddRange(c.Tcs);
                }
                if (cPr is not null) tcOrdem.Add(cPr);

                bool ultimaLinhaDaTabela = ri == ultimaLinha;
                // Cell borders start from the table borders, using the outer sides at the edges
                // and insideH/insideV between cells; tcBorders then override them side by side.
                var nb = new Dictionary<string, Linha>
                {
                    ["top"] = Lado(bordas, ri == 0 ? "top" : "insideH"),
                    ["bottom"] = Lado(bordas, ultimaLinhaDaTabela ? "bottom" : "insideH"),
                    ["left"] = Lado(bordas, cb.Coluna == 0 ? "left" : "insideV"),
                    ["right"] = Lado(bordas, cb.Coluna + cb.Span >= cols ? "right" : "insideV")
                };
                cel.Sombreamento = fundo;
                // tcPr layers are the style, the conditionals, then the cell's own tcPr; each may
                // set borders, shading and vertical alignment.
                foreach (XElement t in tcOrdem)
                {
                    if (LerBordas(OxDocx.El(t, "tcBorders")) is { } bc) foreach (var kv in bc) if (kv.Key is "top" or "bottom" or "left" or "right") nb[kv.Key] = kv.Value;
                    if (OxDocx.El(t, "shd") is { } shd) cel.Sombreamento = Sombra(shd);
                    if (OxDocx.Val(OxDocx.El(t, "vAlign")) is { } va)
                        cel.AlinhamentoVertical = va switch { "center" or "both" => AlinhamentoVertical.Centro, "bottom" => AlinhamentoVertical.Base, _ => AlinhamentoVertical.Topo };
                }
                cel.Bordas = BordasDe(nb);
                // tcW efetivo: só o do tcPr direto da célula.
                if (OxDocx.El(cPr, "tcW") is { } tcw && (OxDocx.At(tcw, "type") ?? "dxa") == "dxa"
                    && OxDocx.Tw(OxDocx.At(tcw, "w")) is { } cw && cw > 0) cel.Largura = cw;
                cel.MesclaVertical = cb.VMerge switch { "restart" => MesclagemVertical.Inicio, "continue" => MesclagemVertical.Continua, _ => MesclagemVertical.Nenhuma };
                // Cell content is read with this cell's conditional context, so its paragraphs
                // inherit the table formatting computed above.
                cel.Blocos.AddRange(LerBlocos(cb.Tc!, parte, ctx, prof));
                // célula sempre termina em parágrafo
                if (cel.Blocos.Count == 0 || cel.Blocos[^1] is Tabela)
                    cel.Blocos.Add(LerParagrafo(new XElement(OxDocx.W + "p"), parte, ctx, prof, out _));
            }
            foreach (var cb in celulas) tinfo.Celulas.Add(cb.Cel);
            tab.Linhas.Add(tinfo);
        }

        // vMerge continue sem célula de mesma posição acima vira célula comum; a célula que inicia a mescla
        // recebe a borda inferior da última continuação, e sem continuação deixa de ser mescla.
        for (int ri = 0; ri < linhas.Count; ri++)
            foreach (var cb in linhas[ri].Celulas)
            {
                var cel = cb.Cel;
                if (cel.MesclaVertical == MesclagemVertical.Continua)
                {
                    // The row above must hold a cell at the same column with the same span that is
                    // part of a merge; otherwise the continuation becomes an ordinary cell.
                    var restart = ri > 0 ? linhas[ri - 1].Celulas.FirstOrDefault(x => x.Coluna == cb.Coluna && x.Span == cb.Span) : null;
                    if (restart is null || restart.Cel.MesclaVertical == MesclagemVertical.Nenhuma)
                        cel.MesclaVertical = MesclagemVertical.Nenhuma;
                }
                if (cel.MesclaVertical == MesclagemVertical.Inicio)
                {
                    // Continuations are followed downward until a row lacks a matching continue
                    // cell. The starting cell takes the bottom border of the last one found.
                    int k = ri + 1; CelulaBruta? ultima = null;
                    for (; k < linhas.Count; k++)
                    {
                        var alvo = linhas[k].Celulas.FirstOrDefault(x => x.Coluna == cb.Coluna && x.Span == cb.Span && x.VMerge == "continue");
                        if (alvo is null) break;
                        ultima = alvo;
                    }
                    if (ultima is null) cel.MesclaVertical = MesclagemVertical.Nenhuma;
                    else if (cel.Bordas is not null && ultima.Cel.Bordas is not null)
                        cel.Bordas.Inferior = ultima.Cel.Bordas.Inferior;
                }
            }

        // Grid widths are used as they are only when they cover every column and are not all zero.
        if (grid.Count == cols && grid.Sum() > 0) tab.Colunas.AddRange(grid);
        else
        {
            // colunas faltantes/zeradas recebem as larguras medidas de uma linha só de células de largura única
            List<double>? medida = null;
            // Otherwise the first row with one single-span cell per column, each with a positive
            // width, supplies the widths.
            foreach (var (_, cs) in linhas)
                if (cs.Count == cols && cs.All(c => c.Span == 1 && c.Cel.Largura > 0)) { medida = cs.Select(c => c.Cel.Largura).ToList(); break; }
            if (medida is not null) tab.Colunas.AddRange(medida);
            else if (grid.Count > 0 && grid.Sum() > 0)
            {
                // Failing that, the grid is kept and the missing columns get the average of its
                // positive widths.
                double media = grid.Where(g => g > 0).DefaultIfEmpty(0).Average();
                tab.Colunas.AddRange(grid);
                while (tab.Colunas.Count < cols) tab.Colunas.Add(media);
            }
            else if (tab.LarguraPreferida > 0) { for (int c2 = 0; c2 < cols; c2++) tab.Colunas.Add(tab.LarguraPreferida / cols); }
            else { for (int c2 = 0; c2 < cols; c2++) tab.Colunas.Add(0); _tabelasPendentes.Add(tab); }
        }
        return tab;
    }

    /// <summary>
    /// The last tblW seen wins, because both width fields are reset first. Percentages accept a %
    /// suffix or fiftieths of a percent: "50%" and pct 2500 both give 0.5. Fractions above 10 are
    /// ignored.
    /// </summary>
    private static void LarguraTabela(Tabela tab, XElement w)
    {
        string tipo = OxDocx.At(w, "type") ?? "dxa";
        string? valor = OxDocx.At(w, "w");
        tab.LarguraPreferida = 0;
        tab.LarguraPercentual = 0;
        if (valor is null) return;
        if (tipo == "pct" || valor.EndsWith('%'))
        {
            double? fracao = valor.EndsWith('%') ? OxDocx.Num(valor[..^1]) / 100.0 : OxDocx.Num(valor) / 5000.0;
            if (fracao is { } f && f > 0 && f <= 10) tab.LarguraPercentual = f;
        }
        else if (tipo == "dxa" && OxDocx.Tw(valor) is { } pt && pt > 0) tab.LarguraPreferida = pt;
    }

    /// <summary>Borda de um lado, ou nenhuma se não definida.</summary>
    private static Linha Lado(Dictionary<string, Linha> b, string lado) => b.TryGetValue(lado, out var l) ? l : Linha.Nenhuma;

    /// <summary>
    /// Sides that are absent become Linha.Nenhuma.
    /// </summary>
    private static Bordas BordasDe(Dictionary<string, Linha> d) => new()
    {
        Superior = Lado(d, "top"), Inferior = Lado(d, "bottom"), Esquerda = Lado(d, "left"),
        Direita = Lado(d, "right"), InternaHorizontal = Lado(d, "insideH"), InternaVertical = Lado(d, "insideV")
    };

    /// <summary>
    /// Tables whose widths can only be decided from the page; LerTabela adds them and
    /// ResolverPendentes empties the list.
    /// </summary>
    private readonly List<Tabela> _tabelasPendentes = new();

    /// <summary>
    /// Splits the available width equally among the columns. The width is the given percentage of
    /// the text width, else the text width minus the indent, or the full text width when that
    /// leaves less than 10. Example: a text width of 468, no percentage, indent 0 and 3 columns
    /// gives 156 each.
    /// </summary>
    private void ResolverPendentes(double larguraUtil)
    {
        foreach (Tabela t in _tabelasPendentes)
        {
            double w = t.LarguraPercentual > 0 ? larguraUtil * t.LarguraPercentual : larguraUtil - t.Recuo;
            if (w < 10) w = larguraUtil;
            for (int c = 0; c < t.Colunas.Count; c++) t.Colunas[c] = w / t.Colunas.Count;
        }
        _tabelasPendentes.Clear();
    }

    /// <summary>
    /// Named colors accepted for VML colors and DrawingML preset colors, ignoring case.
    /// </summary>
    private static readonly Dictionary<string, Cor> CoresNomeadas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = new(0, 0, 0), ["white"] = new(255, 255, 255), ["red"] = new(255, 0, 0),
        ["green"] = new(0, 128, 0), ["lime"] = new(0, 255, 0), ["blue"] = new(0, 0, 255),
        ["yellow"] = new(255, 255, 0), ["gray"] = new(128, 128, 128), ["grey"] = new(128, 128, 128),
        ["silver"] = new(192, 192, 192), ["navy"] = new(0, 0, 128), ["maroon"] = new(128, 0, 0),
        ["purple"] = new(128, 0, 128), ["teal"] = new(0, 128, 128), ["olive"] = new(128, 128, 0),
        ["aqua"] = new(0, 255, 255), ["cyan"] = new(0, 255, 255), ["fuchsia"] = new(255, 0, 255),
        ["magenta"] = new(255, 0, 255)
    };

    // Paleta fechada do realce de caractere; valores fora dela são ignorados.
    private static readonly Dictionary<string, Cor> CoresRealce = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yellow"] = new(255, 255, 0), ["green"] = new(0, 255, 0), ["cyan"] = new(0, 255, 255),
        ["magenta"] = new(255, 0, 255), ["blue"] = new(0, 0, 255), ["red"] = new(255, 0, 0),
        ["darkBlue"] = new(0, 0, 128), ["darkCyan"] = new(0, 128, 128), ["darkGreen"] = new(0, 128, 0),
        ["darkMagenta"] = new(128, 0, 128), ["darkRed"] = new(128, 0, 0), ["darkYellow"] = new(128, 128, 0),
        ["darkGray"] = new(128, 128, 128), ["lightGray"] = new(192, 192, 192), ["black"] = new(0, 0, 0),
        ["white"] = new(255, 255, 255)
    };

    /// <summary>
    /// Order in which conditional formats are applied; later entries override earlier ones.
    /// </summary>
    private static readonly string[] OrdemCond = { "wholeTable", "band1Vert", "band2Vert", "band1Horz", "band2Horz",
        "firstCol", "lastCol", "firstRow", "lastRow", "neCell", "nwCell", "seCell", "swCell" };

    /// <summary>Célula bruta durante a construção da grade.</summary>
    private sealed class CelulaBruta
    {
        /// <summary>
        /// Span in grid columns, and the starting column assigned after padding.
        /// </summary>
        public int Span = 1, Coluna;
        /// <summary>
        /// Null for filler cells.
        /// </summary>
        public XElement? Tc;
        public string? VMerge;
        /// <summary>
        /// True for gridBefore/gridAfter and padding cells, which carry no content.
        /// </summary>
        public bool Filler;
        /// <summary>
        /// The output cell built for this raw cell.
        /// </summary>
        public CelulaTabela Cel = new();
    }
}
