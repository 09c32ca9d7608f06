/*
 * Lays out and draws one paragraph as a box of measured text lines that page layout can split
 * across pages. Height is always recomputed from spacing, the float reserve, line heights and
 * border padding, so Recalcular must follow any change to those. Dividir chooses how many lines
 * fit, applies widow and orphan rules, and returns two clones: the first keeps the opening
 * spacing, border and floats, and the second keeps the closing ones. Desenhar paints floats,
 * shading and borders, then each line through DesenharLinha, which aligns or justifies it and
 * sends each item to text, image, tab leader or page field drawing.
 */
using System.Globalization;

namespace Talvibex.Core.Documentos.Layout;

/// <summary>Caixa de um parágrafo. Instâncias independentes para divisão entre páginas.</summary>
internal sealed class CaixaParagrafo : Caixa
{
    public required PropsParagrafo Props { get; init; }
    public double EspacoAntes, EspacoDepois, LarguraArea;
    /// <summary>
    /// Vertical space reserved above the first line for anchored floats; only the first part of a
    /// split keeps it.
    /// </summary>
    public double ReservaFlutuante;
    /// <summary>
    /// Gap between text and border lines, counted in height only for the top edge of the first part
    /// and the bottom edge of the last part.
    /// </summary>
    public double PaddingBorda;
    public readonly List<LinhaTexto> Linhas = new();
    /// <summary>
    /// Mark whether this box holds the paragraph's start or end, which decides the spacing and
    /// border edges it gets.
    /// </summary>
    public bool Primeira = true, UltimaParte = true;
    public List<Flutuante> Flutuantes = new();

    /// <summary>
    /// Example: before 6, three lines of 12, after 6 gives 48, plus 2 padding each for visible top
    /// and bottom borders gives 52.
    /// </summary>
    public void Recalcular()
        => Altura = EspacoAntes + ReservaFlutuante + Linhas.Sum(l => l.Altura) + EspacoDepois
            + (Props.Bordas != null && Primeira && Props.Bordas.Superior.Visivel ? PaddingBorda : 0)
            + (Props.Bordas != null && UltimaParte && Props.Bordas.Inferior.Visivel ? PaddingBorda : 0);

    public override double EspacoAntesSuprimivel => EspacoAntes;

    public override void SuprimirEspacoAntes()
    {
        EspacoAntes = 0;
        Recalcular();
    }

    /// <summary>
    /// Space a page must offer before the paragraph starts there: the whole box if it cannot split,
    /// otherwise the first two lines under widow control or the first line alone.
    /// </summary>
    public override double AlturaMinimaInicial => Props.ManterLinhasJuntas || Linhas.Count <= 2
        ? Altura
        : EspacoAntes + ReservaFlutuante
          + Linhas.Take(Props.ControleViuvas ? 2 : 1).Sum(l => l.Altura);

    public override (Caixa? antes, Caixa? depois) Dividir(double disponivel, bool forcar)
    {
        // A single line cannot be split, so the whole box moves on unless the caller forces
        // placement.
        if (Linhas.Count <= 1 && !forcar) return (null, this);
        if (Props.ManterLinhasJuntas && !forcar) return (null, this);
        var acumulado = EspacoAntes + ReservaFlutuante
                        + (Props.Bordas?.Superior.Visivel == true && Primeira ? PaddingBorda : 0);
        var n = 0;
        // The 0.01 tolerance keeps a line that fits exactly, up to rounding, from being pushed to
        // the next page.
        while (n < Linhas.Count && acumulado + Linhas[n].Altura <= disponivel + 0.01)
        {
            acumulado += Linhas[n].Altura;
            n++;
        }
        // Controle de viúvas/órfãs
        if (!forcar && Props.ControleViuvas && Linhas.Count > 1)
        {
            // One line alone at the bottom would be an orphan, so the whole paragraph moves. If
            // exactly one line would be left over, one line is held back when at least three fit;
            // with five lines and four fitting, n becomes 3 (split 3 + 2). With three lines and
            // two fitting, everything moves.
            if (n == 1) n = 0;
            if (n > 0 && Linhas.Count - n == 1) n = n >= 3 ? n - 1 : 0;
        }
        // Forcing guarantees progress: at least one line is placed even if it overflows.
        if (forcar && n == 0) n = 1;
        if (n == 0) return (null, this);
        if (n >= Linhas.Count) return (this, null);
        // Clones start with empty line lists and share Props and the float list with this box.
        var parte1 = Clonar();
        var parte2 = Clonar();
        parte1.Linhas.AddRange(Linhas.Take(n));
        parte2.Linhas.AddRange(Linhas.Skip(n));
        // Each side drops what belongs only to the other, so spacing, floats and the page break
        // are not applied twice.
        parte1.EspacoDepois = 0;
        parte1.UltimaParte = false;
        parte2.EspacoAntes = 0;
        parte2.Primeira = false;
        parte2.ReservaFlutuante = 0;
        parte2.Flutuantes = new List<Flutuante>();
        parte2.QuebraPaginaAntes = false;
        parte1.Recalcular();
        parte2.Recalcular();
        return (parte1, parte2);
    }

    private CaixaParagrafo Clonar() => new()
    {
        Props = Props,
        EspacoAntes = EspacoAntes,
        EspacoDepois = EspacoDepois,
        LarguraArea = LarguraArea,
        Primeira = Primeira,
        UltimaParte = UltimaParte,
        Flutuantes = Flutuantes,
        ReservaFlutuante = ReservaFlutuante,
        PaddingBorda = PaddingBorda,
        QuebraPaginaAntes = QuebraPaginaAntes,
        ManterComProxima = ManterComProxima
    };

    public override void Desenhar(ContextoDesenho ctx, double x, double y)
    {
        var t = ctx.Tela;
        var yy = y + EspacoAntes;
        // Includes the float reserve and border padding but not outer spacing; shading and side
        // borders cover this height.
        var alturaTexto = Altura - EspacoAntes - EspacoDepois;
        var xe = x + Props.RecuoEsquerdo;
        var xd = x + LarguraArea - Props.RecuoDireito;
        // Flutuantes ancorados ao parágrafo
        if (Primeira && Flutuantes.Count > 0)
            ctx.Motor.DesenharFlutuantes(ctx, Flutuantes, x, yy);
        if (Props.Sombreamento is Cor shd)
        {
            // Drawing layer is switched to 0 and restored so the shading lies under text and
            // images.
            int cam = t.Camada;
            t.Camada = 0;
            t.Retangulo(xe, yy, xd - xe, alturaTexto, shd); // abaixo do conteúdo (texto, imagens, campos)
            t.Camada = cam;
        }
        if (Props.Bordas is { } bd)
        {
            var pad = PaddingBorda;
            if (Primeira)
            {
                if (bd.Superior.Visivel) t.Linha(xe - pad, yy, xd + pad, yy, bd.Superior);
            }

            if (UltimaParte)
            {
                if (bd.Inferior.Visivel) t.Linha(xe - pad, yy + alturaTexto, xd + pad, yy + alturaTexto, bd.Inferior);
            }

            // Side borders are drawn on every part so a split paragraph shows continuous sides.
            if (bd.Esquerda.Visivel) t.Linha(xe - pad, yy, xe - pad, yy + alturaTexto, bd.Esquerda);
            if (bd.Direita.Visivel) t.Linha(xd + pad, yy, xd + pad, yy + alturaTexto, bd.Direita);
            // Text starts below the top border padding.
            if (Primeira && bd.Superior.Visivel) yy += pad;
        }

        var yyFlutuantes = yy + ReservaFlutuante;
        foreach (var l in Linhas)
        {
            DesenharLinha(ctx, l, x, yyFlutuantes);
            yyFlutuantes += l.Altura;
        }
    }

    /// <summary>Largura do conteúdo, sem espaços finais.</summary>
    private static double LarguraConteudo(LinhaTexto l)
    {
        // Scans backwards past trailing space items; the right edge of the last other item is the
        // width, or 0 for a line of only spaces.
        for (var i = l.Itens.Count - 1; i >= 0; i--)
        {
            if (l.Itens[i] is ItemTexto { EhEspaco: true }) continue;
            return l.Itens[i].X + l.Itens[i].Largura;
        }

        return 0;
    }

    private static void Justificar(LinhaTexto l, double conteudo)
    {
        var extraTotal = l.LarguraDisponivel - conteudo;
        if (extraTotal <= 0.01) return;
        var fim = -1;
        for (var i = l.Itens.Count - 1; i >= 0; i--)
        {
            if (l.Itens[i] is ItemTexto { EhEspaco: true }) continue;
            fim = i;
            break;
        }

        // Segmentos a partir do início da área flexível (após tabulações)
        var inicioFlex = 0;
        // Only spaces after the last tab stretch, keeping tabbed positions fixed.
        for (var i = 0; i < l.Itens.Count; i++)
            if (l.Itens[i] is ItemTab) inicioFlex = i + 1;
        var espacos = new List<ItemTexto>();
        // Stops before the last visible item, so trailing spaces get no extra.
        for (var i = inicioFlex; i < fim; i++)
            if (l.Itens[i] is ItemTexto { EhEspaco: true } e) espacos.Add(e);
        int glifosEspacos = espacos.Sum(e => e.Seg.Glifos.Length);
        if (glifosEspacos == 0) return;
        // Slack is shared per space glyph: 30 pt over 10 glyphs gives 3 pt each.
        var extra = extraTotal / glifosEspacos;
        // Limita o extra em linhas em que o texto ficou muito curto
        if (extra > l.LarguraDisponivel * 0.25 && !l.TerminaComQuebraManual)
            extra = Math.Min(extra, 60);
        double deslocamento = 0;
        // deslocamento carries the growth of earlier spaces, so each later item shifts right by
        // that sum.
        for (var i = inicioFlex; i < l.Itens.Count; i++)
        {
            l.Itens[i].X += deslocamento;
            if (l.Itens[i] is ItemTexto e && e.EhEspaco && espacos.Contains(e))
            {
                e.Extra = extra;
                double ganho = extra * e.Seg.Glifos.Length;
                e.Largura += ganho;
                deslocamento += ganho;
            }
        }
    }

    private void DesenharLinha(ContextoDesenho ctx, LinhaTexto l, double x0, double yTopo)
    {
        var t = ctx.Tela;
        var yBase = yTopo + l.Base;
        double conteudo = LarguraConteudo(l);
        double deslocAlin = 0;
        var alinh = Props.Alinhamento;
        var temTab = l.Itens.Any(i => i is ItemTab);
        // Centred lines get half the slack: 400 available and 300 content gives 50.
        if (alinh == Alinhamento.Centro) deslocAlin = (l.LarguraDisponivel - conteudo) / 2;
        else if (alinh == Alinhamento.Direita) deslocAlin = l.LarguraDisponivel - conteudo;
        else if (alinh == Alinhamento.Justificado && !l.Ultima && !temTab && !l.Justificada)
        {
            Justificar(l, conteudo);
            l.Justificada = true;
        }
        // Overflowing content gives a negative offset, clamped so the line starts at its own
        // origin.
        if (deslocAlin < 0) deslocAlin = 0;
        foreach (var item in l.Itens)
        {
            var x = x0 + l.XInicio + deslocAlin + item.X;
            switch (item)
            {
                case ItemTexto tx:
                    DesenharTexto(ctx, tx, x, yBase, l);
                    break;
                case ItemImagem img:
                    // Image bottom sits on the baseline.
                    ctx.Motor.DesenharImagem(ctx, img.Imagem, x, yBase - img.AlturaImg, img.Largura, img.AlturaImg);
                    break;
                case ItemTab tab:
                    if (tab.Preenchimento != '\0' && tab.Largura > 4)
                        DesenharPreenchimento(ctx, tab, x, yBase);
                    break;
                case ItemCampo campo:
                {
                    // Evaluated while drawing, so the value is the page being painted; any type
                    // other than Pagina shows the total.
                    var valor = campo.Campo.Tipo == TipoCampo.Pagina
                        ? ctx.NumeroPagina.ToString(CultureInfo.InvariantCulture)
                        : ctx.TotalPaginas.ToString(CultureInfo.InvariantCulture);
                    var segs = ctx.Motor.Fontes.Segmentar(valor, campo.Estilo, campo.Tamanho, 0, campo.Campo.Props.Negrito);
                    var xx = x;
                    foreach (var s in segs)
                    {
                        t.Texto(s.Face, campo.Tamanho, campo.Campo.Props.Cor, xx, yBase, s.Glifos,
                            null, campo.Estilo.NegritoSint, campo.Estilo.ItalicoSint);
                        xx += s.Largura;
                    }
                    break;
                }
            }
        }
    }

    private static void DesenharTexto(ContextoDesenho ctx, ItemTexto tx, double x, double yBase, LinhaTexto l)
    {
        var t = ctx.Tela;
        var p = tx.Props;
        var yTexto = yBase + tx.DeslocamentoBase;
        if (p.Realce is Cor realce)
        {
            var cam = t.Camada;
            t.Camada = 0;
            // The highlight spans ascent plus descent, under the content on layer 0.
            t.Retangulo(x, yBase - l.Ascendente, tx.Largura, l.Ascendente + l.Descendente, realce);
            t.Camada = cam;
        }

        // Space items are never drawn as glyphs; their width, widened by justification, still
        // carries underline and strikeout.
        if (!tx.EhEspaco || tx.Extra == 0)
        {
            if (!tx.EhEspaco)
            {
                double[]? esp = null;
                if (tx.Espacamento != 0)
                {
                    esp = new double[tx.Seg.Glifos.Length];
                    Array.Fill(esp, tx.Espacamento);
                }

                t.Texto(tx.Seg.Face, tx.Tamanho, p.Cor, x, yTexto, tx.Seg.Glifos, esp,
                    tx.Estilo.NegritoSint && p.Negrito, tx.Estilo.ItalicoSint && p.Italico);
            }
        }

        var fonte = tx.Estilo.Face;
        // Converts font units to points: size 12 with 1000 units per em gives 0.012.
        double escala = tx.Tamanho / fonte.UnidadesPorEm;
        if (p.Sublinhado)
        {
            // Font positions point upward while y grows downward, hence the negation; thickness is
            // at least 0.4.
            double pos = -fonte.PosicaoSublinhado * escala;
            double esp = Math.Max(0.4, fonte.EspessuraSublinhado * escala);
            t.Linha(x, yTexto + pos, x + tx.Largura, yTexto + pos, new Linha(esp, p.Cor, EstiloLinha.Simples));
        }

        if (p.Tachado)
        {
            double pos = -fonte.PosicaoTachado * escala;
            double esp = Math.Max(0.4, fonte.EspessuraTachado * escala);
            t.Linha(x, yTexto + pos, x + tx.Largura, yTexto + pos, new Linha(esp, p.Cor, EstiloLinha.Simples));
        }

        // Link hit areas are recorded per non-space item, with the same box as the highlight.
        if (p.Link != null && !tx.EhEspaco) t.Links.Add((x, yBase - l.Ascendente, tx.Largura, l.Ascendente + l.Descendente, p.Link));
    }

    private static void DesenharPreenchimento(ContextoDesenho ctx, ItemTab tab, double x, double yBase)
    {
        var c = tab.Preenchimento;
        // An underscore leader is drawn as one continuous underline stroke instead of repeated
        // glyphs.
        if (c == '_')
        {
            var fonte = tab.Estilo.Face;
            double escala = tab.Props.Tamanho / fonte.UnidadesPorEm;
            double y = yBase - fonte.PosicaoSublinhado * escala;
            ctx.Tela.Linha(x, y, x + tab.Largura, y, new Linha(Math.Max(0.4, fonte.EspessuraSublinhado * escala),
                tab.Props.Cor, EstiloLinha.Simples));
            return;
        }

        var segs = ctx.Motor.Fontes.Segmentar(c.ToString(), tab.Estilo, tab.Props.Tamanho, 0, tab.Props.Negrito);
        // No glyph or zero width draws nothing and avoids dividing by zero below.
        if (segs.Count == 0 || segs[0].Largura <= 0) return;
        var glifo = segs[0].Glifos[0];
        double larg = segs[0].Largura;
        // Example: glyph width 5 at x 103 starts at 110; with tab width 40, floor((143 - 2.5 -
        // 110) / 5) gives 6 glyphs. The shared grid lines up leaders on different lines.
        double inicio = Math.Ceiling((x + larg * 0.5) / larg) * larg; // alinha a uma grade com a largura do glifo
        var qtd = (int)Math.Floor((x + tab.Largura - larg * 0.5 - inicio) / larg);
        if (qtd <= 0) return;
        var glifos = Enumerable.Repeat(glifo, qtd).ToArray();
        ctx.Tela.Texto(segs[0].Face, tab.Props.Tamanho, tab.Props.Cor, inicio, yBase, glifos);
    }
}
