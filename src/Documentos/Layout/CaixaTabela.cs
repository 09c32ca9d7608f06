/*
 * Holds a laid-out table and works out row heights, page splits and drawing. Recalcular sizes each
 * row from its single-row cells. It then grows the last row of each vertical merge until the
 * merged cell fits, and sums the total Altura. Dividir fits whole rows into the available height,
 * optionally splitting the next row's cell contents. It returns a first part plus a continuation
 * that starts with the header rows, each rebuilt via Clonar and Recalcular. Desenhar walks rows
 * top-down, drawing shading on the background layer, then contents, then borders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvibex.Core.Documentos;

namespace Talvibex.Core.Documentos.Layout;

/// <summary>Tabela já calculada: larguras de coluna definidas no objeto, altura por linha de acordo com o conteúdo,
/// repetição das linhas de cabeçalho em cada página e divisão entre páginas nos limites entre linhas
/// (ou dentro de uma linha sem mescla vertical, quando o texto das células não cabe).</summary>
internal sealed class CaixaTabela : Caixa
{
    public required Tabela Origem { get; init; }
    /// <summary>Larguras por coluna, em pontos.</summary>
    public required double[] Colunas { get; init; }
    public double XTabela;                                  // recuo inicial.
    public List<LinhaLayout> Linhas = new();
    /// <summary>
    /// Header rows placed at the top of each continuation part; the list is shared by reference
    /// between clones.
    /// </summary>
    public List<LinhaLayout> Cabecalhos = new();
    public double MargemSup, MargemInf, MargemEsq, MargemDir;
    public bool Continuacao;                                // parte de continuação numa página seguinte.

    /// <summary>Recalcula alturas: linha = maior altura de conteúdo; para células mescladas verticalmente,
    /// a última linha da mescla cresce o que faltar.</summary>
    public void Recalcular()
    {
        foreach (LinhaLayout l in Linhas)
        {
            // Exact rows ignore content and keep AlturaMinima, floored at 1 point. Other rows take
            // the tallest content among their non-continuation, single-row cells, plus the top and
            // bottom cell margins. For example, AlturaMinima 12, content 20 and margins 2+2 give
            // 24.
            double h = l.AlturaMinima;
            if (!l.Exata)
            {
                // Merged cells are skipped here because their height is spread over several rows
                // in the second pass.
                foreach (CelulaLayout c in l.Celulas)
                    if (!c.Continuacao && c.LinhasMescladas == 1)
                        h = Math.Max(h, c.AlturaConteudo + MargemSup + MargemInf);
            }
            l.Altura = l.Exata ? Math.Max(1, l.AlturaMinima) : Math.Max(h, 1);
        }
        for (int i = 0; i < Linhas.Count; i++)
            foreach (CelulaLayout c in Linhas[i].Celulas)
            {
                if (c.Continuacao || c.LinhasMescladas <= 1) continue;
                // Clamped so a merge that claims more rows than remain ends at the last row, as
                // happens after Dividir has cut the table.
                int ate = Math.Min(Linhas.Count - 1, i + c.LinhasMescladas - 1);
                double atual = 0;
                for (int k = i; k <= ate; k++) atual += Linhas[k].Altura;
                double nec = c.AlturaConteudo + MargemSup + MargemInf;
                // The whole shortfall goes to the merge's last row unless that row is exact, in
                // which case heights stay as they are. For example, three rows of 15 with content
                // needing 60 make the last row 30.
                if (nec > atual && !Linhas[ate].Exata) Linhas[ate].Altura += nec - atual;
            }
        Altura = Linhas.Sum(l => l.Altura);
    }

    /// <summary>
    /// Smallest height needed to start the table on a page: all leading header rows plus the first
    /// body row.
    /// </summary>
    public override double AlturaMinimaInicial => Linhas.Count > 0
        ? Linhas.TakeWhile(l => l.Cabecalho).Sum(l => l.Altura) + Linhas.SkipWhile(l => l.Cabecalho).Take(1).Sum(l => l.Altura)
        : 0;

    /// <summary>
    /// True when no cell starting at or above row r has a vertical merge reaching past r, so a cut
    /// below r keeps every merged cell whole.
    /// </summary>
    private bool PodeCortarDepois(int r)
    {
        for (int i = 0; i <= r; i++)
            foreach (CelulaLayout c in Linhas[i].Celulas)
                if (!c.Continuacao && i + c.LinhasMescladas - 1 > r) return false;
        return true;
    }

    public override (Caixa? antes, Caixa? depois) Dividir(double disponivel, bool forcar)
    {
        double acc = 0;
        int i = 0, ultimoValido = -1;
        double alturaValido = 0;
        for (; i < Linhas.Count; i++)
        {
            // The 0.01 tolerance absorbs rounding, so a row that exactly fills the space still
            // counts as fitting.
            if (acc + Linhas[i].Altura > disponivel + 0.01) break;
            acc += Linhas[i].Altura;
            // With forcar, every fitting row is a valid cut point, even one inside a vertical
            // merge.
            if (PodeCortarDepois(i) || forcar) { ultimoValido = i; alturaValido = acc; }
        }
        int cabecalho = Linhas.TakeWhile(l => l.Cabecalho).Count();
        // Every row fits, so the whole table stays on this page with no continuation.
        if (i >= Linhas.Count) return (this, null);

        // Divisão interna da linha seguinte (texto de célula que não cabe no que sobra da página).
        LinhaLayout? parteFila = null, restoFila = null;
        double alturaDaParte = 0;
        LinhaLayout quebrado = Linhas[i];
        // A row is split internally only when it starts no vertical merge and directly follows the
        // last valid cut (or is the first row). It also must not be marked NaoDividir unless
        // forced, and must not have exact height.
        if (quebrado.Celulas.All(c => c.Continuacao || c.LinhasMescladas == 1)
            && (ultimoValido == i - 1 || (i == 0 && ultimoValido == -1)) && (!quebrado.NaoDividir || forcar) && !quebrado.Exata)
        {
            // Space left for cell contents after the rows already placed and the cell margins.
            double espaco = disponivel - (i == 0 ? 0 : alturaValido) - MargemSup - MargemInf;
            // Less than 6 points is treated as no room for a partial row.
            if (espaco > 6)
            {
                parteFila = quebrado.ClonarVazia();
                restoFila = quebrado.ClonarVazia();
                bool comConteudo1 = false, comConteudo2 = false;
                foreach (CelulaLayout c in quebrado.Celulas)
                {
                    // Each cell is duplicated into both halves with the same position, span and
                    // borders; only non-continuation cells have their content divided.
                    CelulaLayout c1 = new() { Coluna = c.Coluna, Span = c.Span, Continuacao = c.Continuacao, Origem = c.Origem, Bordas = c.Bordas };
                    CelulaLayout c2 = new() { Coluna = c.Coluna, Span = c.Span, Continuacao = c.Continuacao, Origem = c.Origem, Bordas = c.Bordas };
                    if (!c.Continuacao)
                    {
                        var (ini, fim) = Pilhas.Dividir(c.Conteudo, espaco, forcar);
                        c1.Conteudo = ini; c2.Conteudo = fim;
                        if (ini.Count > 0) comConteudo1 = true;
                        if (fim.Count > 0) comConteudo2 = true;
                    }
                    parteFila.Celulas.Add(c1);
                    restoFila.Celulas.Add(c2);
                }
                // If either half would hold no content in any cell, the internal split is dropped
                // and the row moves whole.
                if (!comConteudo1 || !comConteudo2) { parteFila = null; restoFila = null; }
            }
        }

        // Index of the last complete row kept on this page: the row before the split row, or the
        // last valid cut.
        int ate = parteFila != null ? i - 1 : ultimoValido;
        // Keeping only header rows would leave no body on this page, so an unforced split moves
        // the whole table onward.
        if (ate < cabecalho && parteFila == null)
        {
            if (!forcar) return (null, this);
            // When forced, keep at least the headers plus the first body row, capped at the last
            // row.
            ate = Math.Max(ate, Math.Min(cabecalho, Linhas.Count - 1));
        }
        // Nothing fits and no row was split, so everything becomes the remainder.
        if (ate < 0 && parteFila == null) return (null, this);

        var p = Clonar();
        p.Linhas = Linhas.Take(ate + 1).ToList();
        if (parteFila != null) p.Linhas.Add(parteFila);
        p.Recalcular();

        var r = Clonar();
        r.Continuacao = true;
        r.QuebraPaginaAntes = false;
        r.Linhas = new List<LinhaLayout>();
        // The continuation holds the header rows, then the remaining half of a split row, then the
        // rows not yet placed.
        foreach (LinhaLayout c in Cabecalhos) r.Linhas.Add(c);
        if (restoFila != null) r.Linhas.Add(restoFila);
        r.Linhas.AddRange(Linhas.Skip(parteFila != null ? i + 1 : ate + 1));
        // If only headers would remain, there is nothing to continue.
        if (r.Linhas.Count == Cabecalhos.Count) return (p, null);
        r.Recalcular();
        return (p, r);
    }

    /// <summary>
    /// Copies the settings but not Linhas, Continuacao or Altura; callers assign rows and then call
    /// Recalcular.
    /// </summary>
    private CaixaTabela Clonar() => new()
    {
        Origem = Origem, Colunas = Colunas, XTabela = XTabela, Cabecalhos = Cabecalhos,
        MargemSup = MargemSup, MargemInf = MargemInf, MargemEsq = MargemEsq, MargemDir = MargemDir,
        QuebraPaginaAntes = QuebraPaginaAntes, ManterComProxima = ManterComProxima,
    };

    public override void Desenhar(ContextoDesenho ctx, double x, double y)
    {
        Tela t = ctx.Tela;
        double x0 = x + XTabela;
        // Prefix sums of column widths, so xs[j] is column j's left edge relative to x0. For
        // example, widths 100 and 50 give 0, 100, 150.
        double[] xs = new double[Colunas.Length + 1];
        for (int i = 0; i < Colunas.Length; i++) xs[i + 1] = xs[i] + Colunas[i];
        double yy = y;
        for (int li = 0; li < Linhas.Count; li++)
        {
            LinhaLayout l = Linhas[li];
            foreach (CelulaLayout c in l.Celulas)
            {
                if (c.Continuacao) continue;
                // Clamping keeps a cell whose Coluna or Span exceeds the grid inside the table, at
                // least one column wide.
                int col = Math.Clamp(c.Coluna, 0, Colunas.Length - 1);
                int colFim = Math.Clamp(c.Coluna + c.Span, col + 1, Colunas.Length);
                double cx = x0 + xs[col], cw = xs[colFim] - xs[col];
                double ch = 0;
                // The cell's height covers every row of its vertical merge that is present in this
                // part.
                for (int k = li; k < Math.Min(Linhas.Count, li + c.LinhasMescladas); k++) ch += Linhas[k].Altura;
                if (c.Origem.Sombreamento is Cor fundo)
                {
                    // Shading is written to layer 0 so it is emitted before text and borders, and
                    // the previous layer is then restored.
                    int camada = t.Camada;
                    t.Camada = 0;
                    t.Retangulo(cx, yy, cw, ch, fundo);
                    t.Camada = camada;
                }
                double corpo = c.AlturaConteudo;
                // Leftover space inside the margins drives vertical alignment, and negative
                // leftover is clamped to 0. For example, height 40, margins 2+2 and content 20
                // leave 16, giving an offset of 8 when centred.
                double sobra = (ch - MargemSup - MargemInf) - corpo;
                double desloc = c.Origem.AlinhamentoVertical switch
                {
                    AlinhamentoVertical.Centro => Math.Max(0, sobra / 2),
                    AlinhamentoVertical.Base => Math.Max(0, sobra),
                    _ => 0,
                };
                double cy = yy + MargemSup + desloc;
                foreach (Caixa b in c.Conteudo) { b.Desenhar(ctx, cx + MargemEsq, cy); cy += b.Altura; }
                // Bordas de célula.
                Bordas bd = c.Bordas;
                // Borders are drawn per cell, so an edge shared by two neighbours is drawn by
                // both.
                t.Linha(cx, yy, cx + cw, yy, bd.Superior);
                t.Linha(cx, yy + ch, cx + cw, yy + ch, bd.Inferior);
                t.Linha(cx, yy, cx, yy + ch, bd.Esquerda);
                t.Linha(cx + cw, yy, cx + cw, yy + ch, bd.Direita);
            }
            yy += l.Altura;
        }
    }
}
