namespace Talvibex.Core.Fontes;

/// <summary>
/// Resultado ja resolvido de uma consulta de fonte. <see cref="Fonte"/> e a fonte efetivamente usada;
/// <see cref="Substituida"/> indica que a familia pedida nao estava disponivel e outra fonte foi usada.
/// </summary>
public sealed class FonteResolvida
{
    /// <summary>
    /// Required, so an instance always names a chosen font even when it is a substitute.
    /// </summary>
    public required FonteTrueType Fonte { get; init; }
    public required string FamiliaPedida { get; init; }

    /// <summary>Pedido de negrito que nao foi atendido por um corte real da fonte.</summary>
    public bool NegritoSintetico { get; init; }

    /// <summary>Pedido de italico que nao foi atendido por um corte real da fonte.</summary>
    public bool ItalicoSintetico { get; init; }

    /// <summary>Verdadeiro quando a familia pedida nao estava carregada e outra fonte foi usada no lugar.</summary>
    public bool Substituida { get; init; }

    /// <summary>
    /// Produces one line such as "Arial → Liberation Sans (substituída) +negrito sintético"; each
    /// suffix appears only when its flag is set, so an exact match prints just the requested family
    /// and the full name.
    /// </summary>
    public override string ToString() =>
        $"{FamiliaPedida} → {Fonte.NomeCompleto}{(Substituida ? " (substituída)" : "")}" +
        $"{(NegritoSintetico ? " +negrito sintético" : "")}{(ItalicoSintetico ? " +itálico sintético" : "")}";
}
