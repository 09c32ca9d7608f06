namespace Talvibex.Core.Pdf;

/// <summary>
/// Como uma imagem é usada no documento: a maior área (em pt) em que aparece e o DPI
/// efetivo (pixels do original / pt impresso). Permite ao otimizador redimensionar
/// uma imagem só até o ponto em que não aparecer mais borrada.
/// </summary>
public sealed class ImageUsage
{
    public int ObjectNumber { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    /// <summary>Maior largura (pt) em que a imagem aparece, em qualquer página.</summary>
    public double MaxDisplayWidthPt { get; internal set; }
    /// <summary>Maior altura (pt) em que a imagem aparece, em qualquer página.</summary>
    public double MaxDisplayHeightPt { get; internal set; }
    /// <summary>DPI efetivo: pixels ÷ (pt/72) na exibição de maior área.</summary>
    public double EffectiveDpi { get; internal set; }
    /// <summary>Páginas onde aparece.</summary>
    public HashSet<int> Pages { get; } = new();
    /// <summary>Nº de ocorrências (a mesma imagem pode aparecer várias vezes).</summary>
    public int UseCount { get; internal set; }
    /// <summary>Usada como SMask (máscara de transparência) de outra imagem.</summary>
    public bool UsedAsSMask { get; internal set; }
    /// <summary>Usada como Mask recortada de outra imagem.</summary>
    public bool UsedAsMask { get; internal set; }
}
