using Talvibex.Core.Imaging;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Resultado da decodificação de uma imagem de PDF: <see cref="Bitmap"/> ou <see cref="Bitonal"/>.
/// </summary>
public sealed class DecodedPdfImage {
    /// <summary>Imagem colorida/cinza de 8 bits por canal, ou null se a imagem for bitonal.</summary>
    public Bitmap? Image { get; init; }
    /// <summary>Imagem 1bpp (bitonal), ou null se for colorida.</summary>
    public Bitonal? Mono { get; init; }
    /// <summary>Bits por componente da imagem original (informativo).</summary>
    public int BitsPerComponent { get; init; }
    /// <summary>Nome do espaço de cores usado na decodificação (informativo): DeviceRGB/Indexed/ICCBased/etc.</summary>
    public string ColorSpaceName { get; init; } = "";
    /// <summary>Era JPEG de origem.</summary>
    public bool WasJpeg { get; init; }
    /// <summary>Qualidade JPEG estimada da origem, 0-100, ou -1 se desconhecida.</summary>
    public int JpegQualityEstimate { get; init; } = -1;
}
