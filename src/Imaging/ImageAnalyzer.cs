/*
 * Declares pixel layouts, detectable image file kinds and a JPEG colour hint.
 */
namespace Talvibex.Core.Imaging;

public enum PixelFormat { Gray8, Rgb24, Rgba32, Cmyk32 }
public enum ImageFormatKind { Unknown, Jpeg, Png, Bmp, Gif, Tiff, WebP, Heic, Jpeg2000 }
internal enum JpegDica { Auto, Rgb, YCbCr }
