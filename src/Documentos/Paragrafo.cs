/*
 * Models a paragraph as paragraph-level properties plus an ordered list of inline items (text
 * runs, tabs, breaks, fields and inline images), with floating anchored elements kept in a
 * separate list. TextoPlano flattens the items into a string by mapping runs to their text, tabs
 * to '\t' and line breaks to '\n'. Runs, tabs and fields each carry their own text properties,
 * separate from the properties of the paragraph mark and of the list label.
 */
using System.Collections.Generic;
using System.Text;

namespace Talvibex.Core.Documentos
{
    public sealed class Paragrafo : Bloco
    {
        public PropsParagrafo Props { get; set; } = new();
        public List<Inline> Itens { get; } = new();

        /// <summary>Propriedades da marca de parágrafo.</summary>
        public PropsTexto PropsMarca { get; set; } = new();

        /// <summary>Rótulo de lista (ex.: "1." ou "1.1.").</summary>
        public string? RotuloLista { get; set; }

        /// <summary>Texto efetivo do parágrafo sem propriedades.</summary>
        public string TextoPlano()
        {
            var sb = new StringBuilder();
            foreach (var it in Itens)
            {
                // Page and column breaks, fields and inline images add nothing, so the result can
                // be shorter than the visible content; for example run "A", Tab, run "B" yields
                // "A\tB".
                if (it is Trecho t) sb.Append(t.Texto);
                else if (it is Tab) sb.Append('\t');
                else if (it is QuebraLinha) sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Propriedades aplicadas ao rótulo de lista (RotuloLista).</summary>
        public PropsTexto? PropsRotulo { get; set; }

        /// <summary>Imagens/retângulos/caixas/linhas com ancoragem flutuante.</summary>
        public List<Flutuante> Flutuantes { get; } = new();
    }

    /// <summary>Item de nível inline dentro de um parágrafo.</summary>
    public abstract class Inline
    {
    }

    public sealed class Trecho : Inline
    {
        public string Texto { get; set; } = "";
        public PropsTexto Props { get; set; } = new();

        public Trecho()
        {
        }

        /// <summary>
        /// Stores the given properties object itself, so later changes to it show up in this run;
        /// clone it first to keep runs independent.
        /// </summary>
        public Trecho(string texto, PropsTexto props)
        {
            Texto = texto;
            Props = props;
        }
    }

    public sealed class Tab : Inline
    {
        public PropsTexto Props { get; set; } = new();
    }

    public sealed class QuebraLinha : Inline
    {
    }

    public sealed class QuebraPagina : Inline
    {
    }

    public sealed class QuebraColuna : Inline
    {
    }

    public sealed class Campo : Inline
    {
        public TipoCampo Tipo { get; set; }
        public PropsTexto Props { get; set; } = new();
    }

    public sealed class ImagemInline : Inline
    {
        public byte[] Dados { get; set; } = System.Array.Empty<byte>();
        public double Largura { get; set; }
        public double Altura { get; set; }
        /// <summary>Descrição/tooltip da imagem.</summary>
        public string? Descricao { get; set; }
    }
}
