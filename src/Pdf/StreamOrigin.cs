namespace Talvibex.Core.Pdf;

/// <summary>
/// Origem de um stream: onde lê-lo e como descriptografá-lo.
/// </summary>
internal sealed class StreamOrigin
{
    public required PdfDocument Doc;
    public long Offset, Length;
    public int Num, Gen;
    /// <summary>
    /// Null means the stream is read without decryption.
    /// </summary>
    public CryptMethod? Crypt;
}
