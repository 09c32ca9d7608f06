/*
 * Holds the formatting records shared by paragraphs, tables and cells: border sets, paragraph
 * properties and character properties, each created with defaults such as left alignment, a
 * line-spacing value of 1.0 and 11-point black Calibri. Their Clonar methods let callers derive a
 * modified copy without touching the source object. Only PropsParagrafo has to copy nested objects
 * by hand, because the other two hold only value types and strings.
 */
using System.Collections.Generic;

namespace Talvibex.Core.Documentos
{
    public sealed class Bordas
    {
        public Linha Superior { get; set; } = Linha.Nenhuma;
        public Linha Inferior { get; set; } = Linha.Nenhuma;
        public Linha Esquerda { get; set; } = Linha.Nenhuma;
        public Linha Direita { get; set; } = Linha.Nenhuma;
        public Linha InternaHorizontal { get; set; } = Linha.Nenhuma;
        public Linha InternaVertical { get; set; } = Linha.Nenhuma;

        /// <summary>Verdadeiro se alguma borda está visível (estilo != nenhuma e espessura > 0).</summary>
        public bool Alguma => Superior.Visivel || Inferior.Visivel || Esquerda.Visivel || Direita.Visivel
                              || InternaHorizontal.Visivel || InternaVertical.Visivel;

        /// <summary>
        /// A shallow copy is enough because every side is a Linha record struct, copied by value.
        /// </summary>
        public Bordas Clonar() => (Bordas)MemberwiseClone();
    }

    public sealed class PropsParagrafo
    {
        public Alinhamento Alinhamento { get; set; } = Alinhamento.Esquerda;
        public double EspacoAntes { get; set; }
        public double EspacoDepois { get; set; }
        public double Entrelinha { get; set; } = 1.0;
        public RegraEntrelinha RegraEntrelinha { get; set; } = RegraEntrelinha.Multiplo;
        public double RecuoEsquerdo { get; set; }
        public double RecuoDireito { get; set; }
        public double RecuoPrimeiraLinha { get; set; }
        public List<Tabulacao> Tabulacoes { get; set; } = new();
        /// <summary>Controle de viúvas e órfãs.</summary>
        public bool ControleViuvas { get; set; } = true;
        public bool ManterComProximo { get; set; }
        public bool ManterLinhasJuntas { get; set; }
        public bool QuebraPaginaAntes { get; set; }
        public Cor? Sombreamento { get; set; }
        public Bordas? Bordas { get; set; }

        /// <summary>Espaçamento contextual (ignora espaço antes/depois quando vizinho é do mesmo estilo).</summary>
        public bool EspacamentoContextual { get; set; }

        /// <summary>Nome do estilo nomeado do parágrafo.</summary>
        public string? Estilo { get; set; }

        public PropsParagrafo Clonar()
        {
            var c = (PropsParagrafo)MemberwiseClone();
            // A new list is built so that adding or removing tab stops on the clone leaves the
            // original's list untouched; the Tabulacao entries are structs, so they are copied by
            // value.
            c.Tabulacoes = new List<Tabulacao>(Tabulacoes);
            // Borders are cloned as well, so the two objects share no Bordas instance; a null
            // Bordas stays null.
            c.Bordas = Bordas?.Clonar();
            return c;
        }
    }

    public sealed class PropsTexto
    {
        public string Fonte { get; set; } = "Calibri";
        public double Tamanho { get; set; } = 11;
        public Cor Cor { get; set; } = Cor.Preto;
        public bool Negrito { get; set; }
        public bool Italico { get; set; }
        public bool Sublinhado { get; set; }
        public bool Tachado { get; set; }
        public bool Maiusculas { get; set; }
        public bool Versalete { get; set; }
        public bool Oculto { get; set; }
        public Cor? Realce { get; set; }
        public PosicaoVertical Posicao { get; set; }
        public double Espacamento { get; set; }
        public string? Link { get; set; }     // URL externa

        /// <summary>
        /// Every member is a value type or a string, so this memberwise copy shares nothing mutable
        /// with the source.
        /// </summary>
        public PropsTexto Clonar() => (PropsTexto)MemberwiseClone();
    }
}
