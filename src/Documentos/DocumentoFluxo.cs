using System.Collections.Generic;

namespace Talvibex.Core.Documentos
{
    /// <summary>
    /// Documento em fluxo (lista de seções/blocos) consumido pelos gravadores de formato.
    /// Coordenadas em pontos.
    /// </summary>
    public sealed class DocumentoFluxo
    {
        public string? Titulo { get; set; }
        public string? Autor { get; set; }
        /// <summary>
        /// Order is document order; writers emit sections in list sequence.
        /// </summary>
        public List<Secao> Secoes { get; } = new();
        /// <summary>Avisos de recursos não suportados pelo formato de saída.</summary>
        public List<string> Avisos { get; } = new();
    }

    /// <summary>Configuração de página de uma seção.</summary>
    public sealed class Pagina
    {
        /// <summary>
        /// Defaults are in points (1/72 inch): 595.3 × 841.9 is A4, and 70.9 is about 2.5 cm.
        /// </summary>
        public double Largura { get; set; } = 595.3;  // A4 em pontos
        public double Altura { get; set; } = 841.9;
        public double MargemSuperior { get; set; } = 70.9;
        public double MargemInferior { get; set; } = 70.9;
        public double MargemEsquerda { get; set; } = 85.05;
        public double MargemDireita { get; set; } = 56.7;
        public double DistanciaCabecalho { get; set; } = 35.4;
        public double DistanciaRodape { get; set; } = 35.4;

        /// <summary>
        /// A shallow copy is enough because every field is a double; sections can share a setup and
        /// then diverge after cloning.
        /// </summary>
        public Pagina Clonar() => (Pagina)MemberwiseClone();
    }

    public sealed class Secao
    {
        /// <summary>
        /// Replaceable so sections can take a cloned Pagina; assigning the same instance to two
        /// sections makes edits to one show in both.
        /// </summary>
        public Pagina Pagina { get; set; } = new();

        public List<Bloco> Blocos { get; } = new();
        /// <summary>
        /// True by default, so every added section starts a new page unless a converter sets this
        /// false.
        /// </summary>
        public bool ComecaEmPaginaNova { get; set; } = true;

        /// <summary>Cabeçalho/rodapé por seção.</summary>
        public List<Bloco>? Cabecalho { get; set; }
        /// <summary>
        /// Null means the section defines no footer of its own, which is distinct from an empty
        /// list.
        /// </summary>
        public List<Bloco>? Rodape { get; set; }
        /// <summary>Conteúdo de cabeçalho/rodapé específico da primeira página da seção.</summary>
        public List<Bloco>? CabecalhoPrimeira { get; set; }
        /// <summary>
        /// Only meaningful when PrimeiraDiferente is true; otherwise these lists are ignored in
        /// favour of Cabecalho and Rodape.
        /// </summary>
        public List<Bloco>? RodapePrimeira { get; set; }
        /// <summary>Se verdadeiro, a primeira página da seção usa os cabeçalho/rodapé dedicados acima.</summary>
        public bool PrimeiraDiferente { get; set; }
        /// <summary>Número de página inicial da seção; null continua a numeração anterior.</summary>
        public int? NumeroInicial { get; set; }
    }

    /// <summary>Bloco de nível de bloco (parágrafo ou tabela).</summary>
    public abstract class Bloco { }
}
