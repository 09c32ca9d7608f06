/*
 * Models a table as column widths, rows of cells, table-wide borders and cell margins; each cell
 * holds its own list of blocks, so a cell can contain paragraphs and further tables. Horizontal
 * spans are given by a cell's Mescla count and vertical spans by its MesclaVertical state.
 */
using System.Collections.Generic;

namespace Talvibex.Core.Documentos
{
    public sealed class Tabela : Bloco
    {
        public Alinhamento Alinhamento { get; set; } = Alinhamento.Esquerda;
        public double Recuo { get; set; }
        public List<double> Colunas { get; } = new();
        public List<LinhaTabela> Linhas { get; } = new();
        /// <summary>
        /// Non-null by default, unlike the per-cell Bordas, which starts as null.
        /// </summary>
        public Bordas Bordas { get; set; } = new();
        public double MargemCelulaEsquerda { get; set; } = 5.4;     // 108 twips
        public double MargemCelulaDireita { get; set; } = 5.4;
        public double MargemCelulaSuperior { get; set; }
        public double MargemCelulaInferior { get; set; }

        /// <summary>Largura preferida da tabela em pontos; 0 quando ausente.</summary>
        public double LarguraPreferida { get; set; }

        /// <summary>Largura percentual da tabela; 0 quando ausente.</summary>
        public double LarguraPercentual { get; set; }
    }

    public sealed class LinhaTabela
    {
        public List<CelulaTabela> Celulas { get; } = new();
        public double AlturaMinima { get; set; }
        public bool AlturaExata { get; set; }
        public bool Cabecalho { get; set; }
        public bool NaoDividir { get; set; }
    }

    public sealed class CelulaTabela
    {
        public List<Bloco> Blocos { get; } = new();
        /// <summary>
        /// Number of columns this cell covers; the default of 1 means no horizontal merge.
        /// </summary>
        public int Mescla { get; set; } = 1;
        public MesclagemVertical MesclaVertical { get; set; }
        public Cor? Sombreamento { get; set; }
        public Bordas? Bordas { get; set; }
        public AlinhamentoVertical AlinhamentoVertical { get; set; }

        /// <summary>Largura da célula em pontos; 0 quando herda da tabela.</summary>
        public double Largura { get; set; }
    }
}
