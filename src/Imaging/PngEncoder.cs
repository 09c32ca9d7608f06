/*
 * Builds a PNG in memory: the signature, an IHDR for 8-bit gray, RGB or RGBA, an optional pHYs, a
 * single IDAT of zlib-compressed filtered rows, and IEND. Each row is tried with all five PNG
 * filters, and the one with the lowest score is written. Chunk frames every chunk with its
 * big-endian length and the CRC from Crc32Png.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Talvibex.Core.Imaging;

/// <summary>Codificador PNG próprio.</summary>
public static class PngEncoder
{
    /// <summary>Codifica Gray8, Rgb24 ou Rgba32 em PNG de 8 bits; pHYs quando <paramref name="dpi"/> &gt; 0.</summary>
    public static byte[] Encode(Bitmap bmp, CompressionLevel nivel, double dpi)
    {
        // Unsupported formats throw before any output is produced.
        byte tipoCor = bmp.Format switch
        {
            PixelFormat.Gray8 => 0,
            PixelFormat.Rgb24 => 2,
            PixelFormat.Rgba32 => 6,
            _ => throw new NotSupportedException("PNG aceita apenas cinza, RGB e RGBA."),
        };
        var s = new MemoryStream();
        s.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, bmp.Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), bmp.Height);
        // Bytes 10 to 12 stay zero, meaning deflate, adaptive filtering and no interlacing.
        ihdr[8] = 8; ihdr[9] = tipoCor;
        Chunk(s, "IHDR"u8, ihdr);
        if (dpi > 0)
        {
            // pHYs counts pixels per metre.
            var phys = new byte[9];
            // 300 dpi gives round(11811.02) = 11811 pixels per metre, written for both axes; unit
            // byte 1 means metre.
            uint ppm = (uint)Math.Round(dpi / 0.0254);
            BinaryPrimitives.WriteUInt32BigEndian(phys, ppm);
            BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(4), ppm);
            phys[8] = 1;
            Chunk(s, "pHYs"u8, phys);
        }
        var idat = new MemoryStream();
        // leaveOpen keeps idat usable after z is disposed, and disposal flushes the last deflate
        // block before ToArray is read.
        using (var z = new ZLibStream(idat, nivel, leaveOpen: true))
        {
            // n is the row length taken from Stride; melhor holds the filter byte followed by the
            // chosen filtered row.
            int bpp = bmp.BytesPerPixelValue, n = bmp.Stride;
            // anterior starts zeroed, which stands for the row above the first row.
            var anterior = new byte[n];
            var melhor = new byte[n + 1];
            var tmp = new byte[n];
            for (int y = 0; y < bmp.Height; y++)
            {
                var linha = bmp.Row(y);
                long menor = long.MaxValue;
                // Each row keeps the filter with the smallest score.
                for (int f = 0; f < 5; f++)
                {
                    long soma = FiltrarLinha(f, linha, anterior, tmp, bpp);
                    // Strict < keeps the lowest filter number on ties.
                    if (soma < menor) { menor = soma; melhor[0] = (byte)f; tmp.CopyTo(melhor, 1); }
                }
                z.Write(melhor);
                // The unfiltered row becomes the reference for the next row.
                linha.CopyTo(anterior);
            }
        }
        Chunk(s, "IDAT"u8, idat.ToArray());
        Chunk(s, "IEND"u8, []);
        return s.ToArray();
    }

    /// <summary>Filtra uma linha e devolve a soma dos valores absolutos (heurística do encoder do libpng).</summary>
    private static long FiltrarLinha(int f, ReadOnlySpan<byte> l, ReadOnlySpan<byte> p, byte[] o, int bpp)
    {
        // Writes filter f of l into o and scores each output byte by its magnitude read as a
        // signed value, so 3 adds 3 and 250 adds 6; bytes before index bpp use 0 as their left
        // neighbour.
        var n = l.Length;
        long soma = 0;
        switch (f)
        {
            case 0: for (var i = 0; i < n; i++) { var v = l[i]; o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            case 1: for (var i = 0; i < n; i++) { var v = (byte)(l[i] - (i < bpp ? 0 : l[i - bpp])); o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            case 2: for (var i = 0; i < n; i++) { var v = (byte)(l[i] - p[i]); o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            case 3: for (var i = 0; i < n; i++) { var v = (byte)(l[i] - ((i < bpp ? 0 : l[i - bpp]) + p[i] >> 1)); o[i] = v; soma += v < 128 ? v : 256 - v; } break;
            default:
                for (var i = 0; i < n; i++)
                {
                    int a = i < bpp ? 0 : l[i - bpp], b = p[i], c = i < bpp ? 0 : p[i - bpp];
                    var v = (byte)(l[i] - Paeth(a, b, c));
                    o[i] = v; soma += v < 128 ? v : 256 - v;
                }
                break;
        }
        return soma;
    }

    /// <summary>
    /// Same predictor as the decoder's filter 4, with ties favouring a, then b.
    /// </summary>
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
        // Writes the length, type and data, then the CRC over the type and data only, all integers
        // big-endian.
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(tmp, dados.Length);
        s.Write(tmp);
        s.Write(tipo);
        s.Write(dados);
        BinaryPrimitives.WriteUInt32BigEndian(tmp, Crc32Png.Calcular(tipo, dados));
        s.Write(tmp);
    }
}
