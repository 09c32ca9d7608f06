/*
 * Lists the two image data encodings: Flate or JPEG.
 */
namespace Talvibex.Core.Pdf;

public enum ImageEncoding { Flate, Jpeg }
