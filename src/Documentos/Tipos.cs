namespace Talvibex.Core.Documentos
{
    public enum Alinhamento { Esquerda, Direita, Centro, Justificado, DistribuidoTodo }

    public enum TipoTabulacao { Esquerda, Direita, Centro }

    /// <summary>
    /// '\0' as Preenchimento means no leader character.
    /// </summary>
    public readonly record struct Tabulacao(double Posicao, TipoTabulacao Tipo, char Preenchimento = '\0');

    public enum EstiloLinha { Nenhuma, Simples, TracejadaMedia }

    /// <summary>
    /// Default style is Simples, so new Linha(0.5, cor) is visible while new Linha(0, cor) is not.
    /// </summary>
    public readonly record struct Linha(double Espessura, Cor Cor, EstiloLinha Estilo = EstiloLinha.Simples)
    {
        public static readonly Linha Nenhuma = new(0, Cor.Preto, EstiloLinha.Nenhuma);

        /// <summary>Verdadeiro se a linha é visível (estilo != nenhuma e espessura > 0).</summary>
        public bool Visivel => Estilo != EstiloLinha.Nenhuma && Espessura > 0;
    }

    public enum PosicaoVertical { Normal, Sobrescrito, Subscrito }

    public enum RegraEntrelinha { Multiplos, Minimo, Exata }

    public enum TipoCampo
    {
        NumeroPagina,
        TotalPaginas,
        SecoesPagina,
        PaginaDaSecao,
        TotalPaginasDaSecao,
        TotalSecoes,
        Data,
        Autor,
        NomeArquivo,
        Hyperlink
    }

    /// <summary>
    /// Continua cells merge into the nearest Reinicia cell above them in the same column.
    /// </summary>
    public enum MesclagemVertical
    {
        Nenhuma,
        Continua,
        Reinicia
    }

    public enum AlinhamentoVertical
    {
        Superior,
        Centro,
        Inferior
    }

    /// <summary>Referência horizontal de âncora de flutuante.</summary>
    public enum ReferenciaHorizontal { Coluna, Pagina, Margem, CaractereDireito }

    /// <summary>Referência vertical de âncora de flutuante.</summary>
    public enum ReferenciaVertical { Paragrafo, Pagina, Margem, Linha }
}
