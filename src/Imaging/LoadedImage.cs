namespace Talvibex.Core.Imaging;

/// <summary>Resultado de carregar uma imagem, com a orientação EXIF ainda a aplicar.</summary>
public sealed class LoadedImage
{
    /// <summary>Full color, gray ou bitonal. <c>Orientation</c> ainda por aplicar.</summary>
    public Bitmap? Image { get; init; }
    /// <summary>Versão 1-bit da página, quando o formato a fornece. Consumidores que precisam do caminho ótimo (CCITT G4) usam isto.</summary>
    public Bitonal? Mono { get; init; }
    /// <summary>Densidades do <b>sensor</b> em pixels/polegada.</summary>
    public double DpiX { get; init; }
    /// <summary>
    /// Same unit as DpiX. GIF loads leave both at 0, since Load sets no density for that format.
    /// </summary>
    public double DpiY { get; init; }
    /// <summary>Tag EXIF 0x0112. 1 = sem alteração. Aplicar via <see cref="ImageOps.ApplyOrientation(Bitmap,int)"/>.</summary>
    public int Orientation { get; init; } = 1;
    /// <summary>Formato detectado pela assinatura binária.</summary>
    public ImageFormatKind Format { get; init; }
}
