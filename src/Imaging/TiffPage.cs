namespace Talvibex.Core.Imaging
{
    /// <summary>Página de um TIFF multi-página: pixels reais (RGB ou bitonal) + metadados.</summary>
    public sealed class TiffPage
    {
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>Pixels RGB da página; null se for bitonal (ver <see cref="Mono"/>).</summary>
        public Bitmap? Image { get; init; }
        /// <summary>Pixels 1-bpp da página; null se for RGB (ver <see cref="Image"/>).</summary>
        public Bitonal? Mono { get; init; }
        /// <summary>Tag TIFF 274 (Orientation); padrão 1.</summary>
        public int Orientation { get; init; } = 1;
        public double DpiX { get; init; }
        public double DpiY { get; init; }
    }
}
