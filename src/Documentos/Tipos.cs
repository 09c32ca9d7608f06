namespace Talvibex.Core.Documentos
{
    /// <summary>
    /// '\0' as Preenchimento means no leader character.
    /// </summary>
    public readonly record struct Tabulacao(double Posicao, TipoTabulacao Tipo, char Preenchimento = '\0');

    /// <summary>
    /// Default style is Simples, so new Linha(0.5, cor) is visible while new Linha(0, cor) is not.
    /// </summary>
    public readonly record struct Linha(double Espessura, Cor Cor, EstiloLinha Estilo = EstiloLinha.Simples)
    {
        public static readonly Linha Nenhuma = new(0, Cor.Preto, EstiloLinha.Nenhuma);

        /// <summary>Verdadeiro se a linha é visível (estilo != nenhuma e espessura > 0).</summary>
        public bool Visivel => Estilo != EstiloLinha.Nenhuma && Espessura > 0;
    }
}
