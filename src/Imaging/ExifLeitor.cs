/*
 * Reads a TIFF payload's byte order and first IFD, picking out orientation, X and Y resolution and
 * the resolution unit. The bounds-checked readers return -1 (U16, U32) or 0 (Racional) for offsets
 * outside the span, so a bad offset leaves a default value instead of throwing. Ler sets all
 * outputs to defaults first and returns false only when the header or the first IFD's position
 * fails its checks.
 */
namespace Talvibex.Core.Imaging;

using System;

/// <summary>EXIF apenas onde muda o resultado do pipeline: orientação + densidade.</summary>
internal static class ExifLeitor
{
    private static int U16(ReadOnlySpan<byte> t, bool le, long o)
    {
        if (o < 0 || o + 2 > t.Length) return -1;
        // Little-endian puts the low byte first, so bytes 2A 00 read as 42 with le and as 10752
        // without.
        return le ? (t[(int)o] | (t[(int)o + 1] << 8)) : ((t[(int)o] << 8) | t[(int)o + 1]);
    }

    private static long U32(ReadOnlySpan<byte> t, bool le, long o)
    {
        if (o < 0 || o + 4 > t.Length) return -1;
        int i = (int)o;
        // The uint cast keeps a value with the top bit set positive once widened to long, so -1
        // stays free as the out-of-range signal.
        return (uint)(le
            ? t[i] | (t[i + 1] << 8) | (t[i + 2] << 16) | (t[i + 3] << 24)
            : (t[i] << 24) | (t[i + 1] << 16) | (t[i + 2] << 8) | t[i + 3]);
    }

    private static double Racional(ReadOnlySpan<byte> t, bool le, long off)
    {
        if (off < 0 || off + 8 > t.Length) return 0;
        long num = U32(t, le, off), den = U32(t, le, off + 4);
        return den > 0 ? (double)num / den : 0;
    }

    /// <summary>Lê a carga TIFF (os bytes do "Exif\0\0" em diante). <paramref name="unidade"/>:
    /// a ResolutionUnit lida (2 se ausente).</summary>
    internal static bool Ler(ReadOnlySpan<byte> tiff,
        out int orientacao, out double xres, out double yres, out int unidade)
    {
        orientacao = 1; xres = 0; yres = 0; unidade = 2;
        if (tiff.Length < 8) return false;
        bool le;
        if (tiff[0] == 'I' && tiff[1] == 'I') le = true;
        else if (tiff[0] == 'M' && tiff[1] == 'M') le = false;
        else return false;
        if (U16(tiff, le, 2) != 42) return false;
        long ifd = U32(tiff, le, 4);
        // Offsets below 8 would point back into the header itself.
        if (ifd < 8 || ifd + 2 > tiff.Length) return false;
        int n = U16(tiff, le, ifd);
        if (n < 0) return false;
        // The 1000-entry cap bounds the loop even when the count field is garbage.
        for (int i = 0; i < n && i < 1000; i++)
        {
            // Entries are 12 bytes each after the 2-byte count, so entry 1 of an IFD at 8 starts
            // at 22.
            long e = ifd + 2 + (long)i * 12;
            if (e + 12 > tiff.Length) break;
            int tag = U16(tiff, le, e);
            int tipo = U16(tiff, le, e + 2);
            switch (tag)
            {
                case 0x0112: // Orientation (SHORT)
                    {
                        // A SHORT value sits in the first two bytes of the value field at e+8, and
                        // a value outside 1..8 leaves the default of 1.
                        long v = tipo == 3 ? U16(tiff, le, e + 8) : U32(tiff, le, e + 8);
                        if (v is >= 1 and <= 8) orientacao = (int)v;
                        break;
                    }
                case 0x011A when tipo == 5:
                    // A RATIONAL is 8 bytes, so the value field holds its offset instead.
                    xres = Racional(tiff, le, U32(tiff, le, e + 8));
                    break;
                case 0x011B when tipo == 5:
                    yres = Racional(tiff, le, U32(tiff, le, e + 8));
                    break;
                case 0x0128: // ResolutionUnit (SHORT)
                    unidade = (int)(tipo == 3 ? U16(tiff, le, e + 8) : U32(tiff, le, e + 8));
                    break;
            }
        }
        return true;
    }
}
