using System.Collections.Generic;

namespace Talvibex.Core.Documentos
{
    /// <summary>Elemento com ancoragem flutuante posicionado por coordenadas relativas,
    /// com quebra de texto ou atrás do texto.</summary>
    public sealed class Flutuante
    {
        /// <summary>Posição horizontal em pontos, relativa a <see cref="RefX"/>.</summary>
        public double X { get; set; }
        /// <summary>Posição vertical em pontos, relativa a <see cref="RefY"/>.</summary>
        public double Y { get; set; }
        public ReferenciaHorizontal RefX { get; set; } = ReferenciaHorizontal.Coluna;
        public ReferenciaVertical RefY { get; set; } = ReferenciaVertical.Paragrafo;
        public double Largura { get; set; }
        public double Altura { get; set; }
        /// <summary>Dados da imagem; se nulo, o conteúdo vem de <see cref="Conteudo"/> (forma).</summary>
        public byte[]? Imagem { get; set; }
        /// <summary>Conteúdo de forma (retângulo/caixa de texto).</summary>
        public List<Bloco>? Conteudo { get; set; }
        public Linha Contorno { get; set; } = Linha.Nenhuma;
        public Cor? Preenchimento { get; set; }
        /// <summary>
        /// AtrasDoTexto places the shape behind the text, while EmpurraTexto controls whether text
        /// wraps around it.
        /// </summary>
        public bool AtrasDoTexto { get; set; }
        public bool EmpurraTexto { get; set; }
        /// <summary>
        /// Free-form strings; when set, they take the place of the numeric X/Y offsets as far as a
        /// writer supports them.
        /// </summary>
        public string? AlinhamentoX { get; set; }
        public string? AlinhamentoY { get; set; }
    }
}
