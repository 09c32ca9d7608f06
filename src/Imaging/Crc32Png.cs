namespace Talvibex.Core.Imaging;

/// <summary>CRC-32 dos chunks PNG (polinômio refletido 0xEDB88320).</summary>
internal static class Crc32Png
{
    private static readonly uint[] Tabela = CriarTabela();

    private static uint[] CriarTabela()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // Each table entry is one byte run through eight shift/xor steps of the reflected
            // polynomial.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    /// <summary>CRC do tipo do chunk seguido dos seus dados.</summary>
    internal static uint Calcular(ReadOnlySpan<byte> tipo, ReadOnlySpan<byte> dados)
    {
        // Starts from all ones and is inverted at the end, as the PNG CRC requires.
        var c = uint.MaxValue;
        foreach (var b in tipo) c = Tabela[(c ^ b) & 0xFF] ^ (c >> 8);
        foreach (var b in dados) c = Tabela[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ uint.MaxValue;
    }
}
