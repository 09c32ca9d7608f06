/*
 * Builds a CaixaTabela from a table model by resolving column widths, horizontal offset, per-cell
 * borders and content, and vertical merges. Widths come from the declared columns, else from the
 * first row's cell widths, else an even split of the available width. Remaining gaps get an
 * average, and the whole set is then scaled to a percentage or preferred table width. Rows are
 * walked left to right while open vertical merges are tracked per column. Each starting cell's
 * blocks are composed through ComporBlocos at the cell's inner width. Finally header rows are
 * collected and Recalcular sets the heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvibex.Core.Documentos.Layout;

internal static class CompositorTabela
{
    public static CaixaTabela Compor(MotorLayout m, Tabela tab, double larguraDisponivel)
    {
        // The column count is the larger of the declared columns and the widest row counting
        // horizontal spans. For example, 2 declared columns with a row spanning 1+2 give 3.
        int colunas = Math.Max(tab.Colunas.Count, tab.Linhas.Count == 0 ? 1 : tab.Linhas.Max(l => l.Celulas.Sum(c => Math.Max(1, c.Mescla))));
        // Larguras de coluna: as definidas; as que faltarem recebem a média das definidas (ou uma fração da área útil).
        double[] cols = new double[colunas];
        for (int i = 0; i < colunas; i++) cols[i] = i < tab.Colunas.Count ? Math.Max(0, tab.Colunas[i]) : 0;
        // A total under 1 point counts as no widths defined.
        if (cols.Sum() < 1)
        {
            // Sem larguras definidas: deriva das células da linha 0 (ficam com a largura preferida delas) ou divide a área útil.
            LinhaTabela? primeira = tab.Linhas.FirstOrDefault();
            // Used only when every first-row cell has a width and their spans cover all columns
            // exactly. A spanning cell's width is split evenly, so 120 over span 3 gives 40 each.
            if (primeira != null && primeira.Celulas.All(c => c.Largura > 0)
                && primeira.Celulas.Sum(c => Math.Max(1, c.Mescla)) == colunas)
            {
                int k = 0;
                foreach (CelulaTabela c in primeira.Celulas)
                {
                    int n = Math.Max(1, c.Mescla);
                    for (int q = 0; q < n; q++) cols[k++] = c.Largura / n;
                }
            }
            else
                for (int i = 0; i < colunas; i++) cols[i] = larguraDisponivel / colunas;
        }
        // Columns still at zero get the average of the positive ones, at least 10. If none are
        // positive, the even split of the available width is used.
        for (int i = 0; i < colunas; i++) if (cols[i] <= 0) cols[i] = Math.Max(10, cols.Where(v => v > 0).DefaultIfEmpty(larguraDisponivel / colunas).Average());
        double soma = cols.Sum();
        double largura = soma;
        // A percentage is capped at 100%, and a preferred width applies only when it differs from
        // the column sum by more than 2 points.
        if (tab.LarguraPercentual > 0) largura = larguraDisponivel * Math.Min(1, tab.LarguraPercentual);
        else if (tab.LarguraPreferida > 0 && Math.Abs(tab.LarguraPreferida - soma) > 2) largura = tab.LarguraPreferida;
        // A target wider than the available width plus both side cell margins and 6 points of
        // slack falls back to the available width.
        double largMax = larguraDisponivel + tab.MargemCelulaEsquerda + tab.MargemCelulaDireita + 6;
        if (largura > largMax) largura = larguraDisponivel;
        // Columns scale proportionally to the target; for example, 100 and 200 with a target of
        // 450 become 150 and 300.
        if (Math.Abs(largura - soma) > 0.5)
            for (int i = 0; i < colunas; i++) cols[i] *= largura / soma;

        CaixaTabela tc = new()
        {
            Origem = tab, Colunas = cols,
            MargemEsq = tab.MargemCelulaEsquerda, MargemDir = tab.MargemCelulaDireita,
            MargemSup = tab.MargemCelulaSuperior, MargemInf = tab.MargemCelulaInferior,
        };
        double larguraReal = cols.Sum();
        // Centre and right alignment are measured from the final width and go negative when the
        // table is wider than the space; other alignments use the table's indent.
        tc.XTabela = tab.Alinhamento switch
        {
            Alinhamento.Centro => (larguraDisponivel - larguraReal) / 2,
            Alinhamento.Direita => larguraDisponivel - larguraReal,
            _ => tab.Recuo,
        };

        // Células ocupadas verticalmente por mescla (linha a linha).
        Dictionary<int, CelulaLayout> mescladas = new();
        // mescladas maps a starting column index to the cell that opened a vertical merge there.
        for (int r = 0; r < tab.Linhas.Count; r++)
        {
            LinhaTabela lt = tab.Linhas[r];
            // A row is exact only when it is flagged and has a positive minimum height.
            LinhaLayout ll = new() { AlturaMinima = lt.AlturaMinima, Exata = lt.AlturaExata && lt.AlturaMinima > 0, Cabecalho = lt.Cabecalho, NaoDividir = lt.NaoDividir };
            int col = 0;
            for (int c = 0; c < lt.Celulas.Count; c++)
            {
                CelulaTabela ct = lt.Celulas[c];
                int span = Math.Max(1, ct.Mescla);
                // Cells past the column count are dropped, and a span running past the last column
                // is trimmed.
                if (col >= colunas) break;
                span = Math.Min(span, colunas - col);
                CelulaLayout cl = new() { Coluna = col, Span = span, Origem = ct };
                cl.Bordas = BordasEfetivas(tab, ct, r, col, span, colunas, tab.Linhas.Count);
                // A Continua cell joins a merge only if one is open in the same starting column;
                // otherwise it is laid out as an ordinary cell.
                if (ct.MesclaVertical == MesclagemVertical.Continua && mescladas.TryGetValue(col, out CelulaLayout? pai))
                {
                    cl.Continuacao = true;
                    // Joining grows the parent's row count and moves its bottom border to this
                    // row's bottom edge.
                    pai.LinhasMescladas++;
                    pai.Bordas.Inferior = cl.Bordas.Inferior;
                }
                else
                {
                    double wCelula = 0;
                    for (int j = col; j < col + span; j++) wCelula += cols[j];
                    // Content width is the spanned columns minus the side margins, never under 4
                    // points.
                    double wConteudo = Math.Max(4, wCelula - tab.MargemCelulaEsquerda - tab.MargemCelulaDireita);
                    cl.Conteudo = m.ComporBlocos(ct.Blocos, wConteudo, true);
                    // Any cell that is not a joined continuation closes the open merge in its
                    // column, unless it starts a new one.
                    if (ct.MesclaVertical == MesclagemVertical.Inicio) mescladas[col] = cl;
                    else mescladas.Remove(col);
                }
                ll.Celulas.Add(cl);
                col += span;
            }
            tc.Linhas.Add(ll);
        }
        // Cabeçalho = linhas iniciais marcadas como cabeçalho.
        tc.Cabecalhos = tc.Linhas.TakeWhile(l => l.Cabecalho).ToList();
        // When every row is a header, none are kept as repeated headers.
        if (tc.Cabecalhos.Count == tc.Linhas.Count) tc.Cabecalhos = new List<LinhaLayout>();
        tc.Recalcular();
        return tc;
    }

    /// <summary>
    /// A cell's own borders take precedence, returned through Clonar. Otherwise outer edges take
    /// the table's outer borders and inner edges its internal lines; the right edge counts as outer
    /// when the span reaches the last column.
    /// </summary>
    private static Bordas BordasEfetivas(Tabela t, CelulaTabela c, int r, int col, int span, int nCol, int nLin)
    {
        if (c.Bordas != null) return c.Bordas.Clonar();
        return new Bordas
        {
            Superior = r == 0 ? t.Bordas.Superior : t.Bordas.InternaHorizontal,
            Inferior = r == nLin - 1 ? t.Bordas.Inferior : t.Bordas.InternaHorizontal,
            Esquerda = col == 0 ? t.Bordas.Esquerda : t.Bordas.InternaVertical,
            Direita = col + span >= nCol ? t.Bordas.Direita : t.Bordas.InternaVertical,
        };
    }
}
