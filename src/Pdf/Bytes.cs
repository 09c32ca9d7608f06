/*
 * Finds byte patterns inside a ByteSource range and provides two small formatting helpers: Latin-1
 * decoding of raw bytes and invariant-culture number text. The two searches differ in memory use:
 * IndexOf reads the range in windows, while LastIndexOf reads the whole range at once.
 */
using System;
using System.Globalization;
using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>Utilidades de busca em bytes no ByteSource (paginadas, sem carregar o arquivo).</summary>
internal static class Bytes
{
    /// <summary>
    /// Reads windows of up to 1 MiB plus the pattern length and searches each one, returning an
    /// absolute offset or -1; an empty pattern always gives -1.
    /// </summary>
    public static long IndexOf(ByteSource s, ReadOnlySpan<byte> pat, long ini, long fim)
    {
        if (pat.Length == 0) return -1;
        fim = Math.Min(fim, s.Length);
        const int tam = 1024 * 1024;
        var buf = new byte[tam + pat.Length];
        long pos = Math.Max(0, ini);
        while (pos < fim)
        {
            int n = s.Read(pos, buf, 0, (int)Math.Min(buf.Length, fim - pos));
            if (n <= 0) break;
            int k = buf.AsSpan(0, n).IndexOf(pat);
            if (k >= 0) return pos + k;
            if (pos + n >= fim) break;
            // With a 3-byte pattern, a full read of 1,048,579 bytes moves pos by 1,048,577, so the
            // last 2 bytes are searched again in the next window.
            pos += n - pat.Length + 1; // sobreposição para padrões na borda
        }
        return -1;
    }

    public static long LastIndexOf(ByteSource s, ReadOnlySpan<byte> pat, long ini, long fim)
    {
        ini = Math.Max(0, ini);
        fim = Math.Min(fim, s.Length);
        if (fim - ini < pat.Length) return -1;
        // The whole range is allocated as a single buffer, so memory use grows with fim minus ini.
        var buf = new byte[fim - ini];
        int n = s.Read(ini, buf, 0, buf.Length);
        int k = buf.AsSpan(0, n).LastIndexOf(pat);
        return k >= 0 ? ini + k : -1;
    }

    public static string Latin1(byte[] b) => Encoding.Latin1.GetString(b);

    public static string F(double v)
        => v.ToString(CultureInfo.InvariantCulture);
}
