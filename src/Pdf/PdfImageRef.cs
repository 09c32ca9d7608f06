namespace Talvibex.Core.Pdf;

/// <summary>Imagem a reutilizar numa página montada (carimbo, etc.): a referência da imagem
/// no documento de destino e sua resolução natural em pixels.</summary>
public readonly record struct PdfImageRef(PdfReference Reference, int Width, int Height)
{
  /// <summary>
  /// Lets the reference be passed wherever a PdfReference is expected, dropping the size.
  /// </summary>
  public static implicit operator PdfReference(PdfImageRef r) => r.Reference;
}
