using System.Buffers.Binary;
using System.IO.Compression;

namespace Talvibex.Core.Imaging;

/// <summary>Codificador PNG próprio.</summary>
public static class PngEncoder
{
    /// <summary>Filtra uma linha e devolve a soma dos valores absolutos (heurística do encoder do libpng).</summary>
    private static long FiltrarLinha(int f, ReadOnlySpan<byte> l, ReadOnlySpan<byte> p, byte[] o, int bpp)
    {
        var n = l.Length;
        long soma = 0;
        switch (f)
        {
            // The score counts each byte as a signed distance from zero, so 255 scores 1 like 1
            // does; the smallest sum picks the filter.
            case 0: for (var i = 0; i < n; i++) { var v = l[i]; o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            case 1: for (var i = 0; i < n; i++) { var v = (byte)(l[i] - (i < bpp ? 0 : l[i - bpp])); o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            case 2: for (var i = 0; i < n; i++) { var v = (byte)(l[i] - p[i]); o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            // The left and upper bytes are added before the shift, matching the decoder's integer
            // average.
            case 3: for (var i = 0; i < n; i++) { var v = (byte)(l[i] - ((i < bpp ? 0 : l[i - bpp]) + p[i] >> 1)); o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            default:
                for (var i = 0; i < n; i++)
                {
                    // Bytes left of the row start count as zero for both the current and previous
                    // rows.
                    int a = i < bpp ? 0 : l[i - bpp], b = p[i], c = i < bpp ? 0 : p[i - bpp];
                    var v = (byte)(l[i] - Paeth(a, b, c));
                    o[i] = v; soma += v < 128 ? v : 256 - v;
                }
                break;
        }
        return soma;
    }

    private static int Paeth(int a, int b, int c)
    {
        var pr = a + b - c;
        var da = Math.Abs(pr - a);
        var db = Math.Abs(pr - b);
        var dc = Math.Abs(pr - c);
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    private static void Chunk(Stream s, ReadOnlySpan<byte> tipo, ReadOnlySpan<byte> dados)
    {
        Span<byte> tmp = stackalloc byte[4];
        // Length field covers only the data, not the type or CRC.
        BinaryPrimitives.WriteInt32BigEndian(tmp, dados.Length);
        s.Write(tmp);
        s.Write(tipo);
        s.Write(dados);
        // The CRC covers type then data, never the length field.
        BinaryPrimitives.WriteUInt32BigEndian(tmp, Crc32Png.Calcular(tipo, dados));
        s.Write(tmp);
    }
}
