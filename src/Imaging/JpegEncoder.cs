/*
 * Converts a bitmap into a baseline JPEG byte stream. Encode splits pixels into 8-bit planes with
 * Planos and halves chroma with Reduzir for 4:2:0. It runs Fdct on edge-padded 8×8 blocks in
 * parallel and quantizes with tables from Escalar, then writes SOI, APP0, DQT, SOF0, DHT and SOS.
 * The interleaved MCUs are entropy-coded through Bloco with the fixed Annex K tables. For
 * progressive or optimized-Huffman output the finished baseline stream is handed to
 * JpegTranscoder, and TabelaOtima builds code-length tables from symbol counts.
 */
using System;
using System.Threading.Tasks;

namespace Talvibex.Core.Imaging;

/// <summary>
/// Codificador JPEG baseline próprio (tabelas padrão do Anexo K escaladas pela qualidade).
/// Huffman otimizado e saída progressiva passam pelo <see cref="JpegTranscoder"/>.
/// </summary>
public static class JpegEncoder
{
    /// <summary>Codifica Gray8, Rgb24 ou Cmyk32 (Rgba32 perde o alfa). Cor em 4:2:0, salvo <paramref name="subsample444"/>;
    /// <paramref name="dpi"/> &gt; 0 vai no APP0 JFIF.</summary>
    public static byte[] Encode(Bitmap bmp, int qualidade, bool subsample444 = false, bool progressivo = false,
                                double dpi = 0, bool optimizarHuffman = false)
    {
        if (bmp.Format == PixelFormat.Rgba32) bmp = ImageOps.ToRgb(bmp);
        // Any format other than Gray8 and Rgb24, after the Rgba32 conversion, is treated as four
        // channels.
        int nc = bmp.Format switch { PixelFormat.Gray8 => 1, PixelFormat.Rgb24 => 3, _ => 4 };
        int q = Math.Clamp(qualidade, 1, 100);
        // Quality maps to a percentage scale: q = 10 gives 500, q = 50 gives 100 (the tables
        // unchanged), q = 75 gives 50 and q = 100 gives 0, which Escalar clamps up to 1.
        int escala = q < 50 ? 5000 / q : 200 - 2 * q;
        ushort[] qLuma = Escalar(JpegComum.QuantLuma, escala), qCroma = Escalar(JpegComum.QuantCroma, escala);
        // Only YCbCr colour has chroma tables and subsampling; CMYK channels all use table 0.
        bool ycc = nc == 3;
        // hY is the luma sampling factor in both directions. For 4:2:0 an MCU therefore holds 2×2
        // luma blocks and spans 16×16 pixels; otherwise it spans 8×8.
        int hY = ycc && !subsample444 ? 2 : 1;

        var planos = Planos(bmp, nc);
        int W = bmp.Width, H = bmp.Height;
        // Ceiling division: W = 17 with hY = 2 gives (17 + 15) / 16 = 2 MCUs across, so luma has 4
        // block columns and chroma 2.
        int mcusX = (W + 8 * hY - 1) / (8 * hY), mcusY = (H + 8 * hY - 1) / (8 * hY);
        var comps = new (int Fator, ushort[] Quant, short[] Coefs, int Bw, int Bh)[nc];
        for (int i = 0; i < nc; i++)
        {
            int f = i == 0 || !ycc ? hY : 1;
            int bw = mcusX * f, bh = mcusY * f;
            // Chroma planes shrink to (W + 1) / 2 by (H + 1) / 2 before blocking, so a width of 17
            // becomes 9.
            var plano = i > 0 && ycc && hY == 2 ? Reduzir(planos[i], W, H) : planos[i];
            int pw = i > 0 && ycc && hY == 2 ? (W + 1) / 2 : W, ph = i > 0 && ycc && hY == 2 ? (H + 1) / 2 : H;
            var quant = ycc && i > 0 ? qCroma : qLuma;
            var coefs = new short[bw * bh * 64];
            // Each block row writes its own slice of coefs, so rows run in parallel without
            // locking. The stackalloc buffer belongs to one iteration.
            Parallel.For(0, bh, by =>
            {
                Span<float> bloco = stackalloc float[64];
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int y = 0; y < 8; y++)
                    {
                        // Positions beyond the plane repeat the last row or column, padding
                        // partial blocks out to the MCU grid instead of leaving zeros.
                        int sy = Math.Min(by * 8 + y, ph - 1);
                        for (int x = 0; x < 8; x++)
                            bloco[y * 8 + x] = plano[sy * pw + Math.Min(bx * 8 + x, pw - 1)] - 128f;
                    }
                    // Subtracting 128 beforehand centres the samples, so an all-128 block gets DC
                    // 0.
                    Fdct(bloco);
                    int o = (by * bw + bx) * 64;
                    // Dividing by the natural-order quantizer with rounding: a flat block of 200
                    // gives DC 8 × 72 = 576, and at quality 50 this gives 576 / 16 = 36.
                    for (int k = 0; k < 64; k++) coefs[o + k] = (short)Math.Round(bloco[k] / quant[k]);
                }
            });
            comps[i] = (f, quant, coefs, bw, bh);
        }

        var s = new JpegTranscoder.EscritorEntropia(64 * 1024);
        void U16(int v) => s.U16(v);
        void Marcador(byte m) => s.Marcador(m);
        Marcador(0xD8);
        if (nc != 4)
        {
            // JFIF APP0 1.01: density in dots per inch when known, else a 1:1 aspect ratio.
            int d = dpi > 0 ? (int)Math.Clamp(Math.Round(dpi), 1, 65535) : 1;
            // Length 16 covers the length field, identifier, version 1.01, units, both densities
            // and a zero-size thumbnail. Four-channel images get no APP0.
            Marcador(0xE0); U16(16); s.Bytes("JFIF\0"u8); s.Byte(1); s.Byte(1);
            s.Byte((byte)(dpi > 0 ? 1 : 0)); U16(d); U16(d); s.Byte(0); s.Byte(0);
        }
        int nq = ycc ? 2 : 1;
        // Each table takes 65 bytes: one byte for precision 0 and id t, then 64 values in zig-zag
        // order. Escalar's cap at 255 keeps each value in one byte.
        Marcador(0xDB); U16(2 + 65 * nq);
        for (int t = 0; t < nq; t++)
        {
            s.Byte((byte)t);
            var tq = t == 0 ? qLuma : qCroma;
            for (int k = 0; k < 64; k++) s.Byte((byte)tq[JpegComum.ZigZag[k]]);
        }
        // 8-bit precision, height before width. Fator × 17 puts the same factor in both sampling
        // nibbles (2 becomes 0x22), and chroma points at quantization table 1.
        Marcador(0xC0); U16(8 + 3 * nc); s.Byte(8); U16(H); U16(W); s.Byte((byte)nc);
        for (int i = 0; i < nc; i++)
        {
            s.Byte((byte)(i + 1));
            s.Byte((byte)(comps[i].Fator * 17));
            s.Byte((byte)(ycc && i > 0 ? 1 : 0));
        }
        var tabelas = new (byte[] Bits, byte[] Vals)[]
        {
            (JpegComum.DcLumaBits, JpegComum.DcLumaVals), (JpegComum.AcLumaBits, JpegComum.AcLumaVals),
            (JpegComum.DcCromaBits, JpegComum.DcCromaVals), (JpegComum.AcCromaBits, JpegComum.AcCromaVals),
        };
        // Each table costs 17 bytes (the class/id byte plus 16 counts) plus its symbols.
        int nt = ycc ? 4 : 2, tamDht = 2;
        for (int t = 0; t < nt; t++) tamDht += 17 + tabelas[t].Vals.Length;
        Marcador(0xC4); U16(tamDht);
        for (int t = 0; t < nt; t++)
        {
            // t & 1 selects AC (1) or DC (0) and t >> 1 the table id, so t = 0..3 become 0x00,
            // 0x10, 0x01 and 0x11.
            s.Byte((byte)(((t & 1) << 4) | (t >> 1)));
            s.Bytes(tabelas[t].Bits);
            s.Bytes(tabelas[t].Vals);
        }
        // Chroma uses DC and AC table 1 (0x11) and every other component table 0. Spectral range
        // 0..63 with no successive approximation is the single full baseline scan.
        Marcador(0xDA); U16(6 + 2 * nc); s.Byte((byte)nc);
        for (int i = 0; i < nc; i++) { s.Byte((byte)(i + 1)); s.Byte((byte)(ycc && i > 0 ? 0x11 : 0x00)); }
        s.Byte(0); s.Byte(63); s.Byte(0);

        // Codigos returns a word per symbol that Codigo splits into the code bits (low 16) and
        // their count (high 16).
        var codigos = new uint[4][];
        for (int t = 0; t < nt; t++) codigos[t] = JpegTranscoder.Codigos(tabelas[t].Bits, tabelas[t].Vals);
        // DC predictions start at 0 per component and are never reset, since no restart markers
        // are written.
        var dcAnt = new int[nc];
        for (int my = 0; my < mcusY; my++)
            for (int mx = 0; mx < mcusX; mx++)
                for (int i = 0; i < nc; i++)
                {
                    var c = comps[i];
                    // t picks the DC table of the pair, and t + 1 is its AC table.
                    int t = ycc && i > 0 ? 2 : 0;
                    for (int v = 0; v < c.Fator; v++)
                        for (int h = 0; h < c.Fator; h++)
                        {
                            int o = ((my * c.Fator + v) * c.Bw + mx * c.Fator + h) * 64;
                            Bloco(s, c.Coefs.AsSpan(o, 64), ref dcAnt[i], codigos[t], codigos[t + 1]);
                        }
                }
        s.Descarregar();
        Marcador(0xD9);
        var jpeg = s.ToArray();
        if (!progressivo && !optimizarHuffman) return jpeg;
        // With optimizarHuffman alone the transcoder is asked for a baseline layout. A null result
        // falls back to the baseline stream already built.
        return JpegTranscoder.Transcodificar(jpeg, baseline: !progressivo, progressivo) ?? jpeg;
    }

    /// <summary>
    /// Tabela Huffman ótima (Anexo K.2) para as frequências de 256 símbolos; a posição 256 é o
    /// símbolo reservado que impede um código só de uns. Comprimentos limitados a 16 bits.
    /// </summary>
    public static (byte[] Bits, byte[] Vals) TabelaOtima(long[] freq)
    {
        // At most 256 counts are copied, so a longer freq array is truncated and a shorter one
        // padded with zeros. The reserved entry gets count 1.
        var f = new long[257];
        Array.Copy(freq, f, Math.Min(256, freq.Length));
        f[256] = 1;
        var tam = new int[257];
        var prox = new int[257];
        Array.Fill(prox, -1);
        // Each pass merges the two least-frequent live entries: c1 is the smallest, c2 the next.
        // The merged count lives on in c1 and c2 is retired.
        while (true)
        {
            int c1 = -1, c2 = -1;
            long v1 = long.MaxValue, v2 = long.MaxValue;
            // Ties go to the larger symbol, so the reserved symbol 256 gets the longest code.
            for (int i = 0; i < 257; i++)
            {
                // Symbols with a zero count never get a code.
                if (f[i] == 0) continue;
                if (f[i] <= v1) { v2 = v1; c2 = c1; v1 = f[i]; c1 = i; }
                else if (f[i] <= v2) { v2 = f[i]; c2 = i; }
            }
            // Stops when one live entry remains. With no counts at all the result is empty. A
            // single used symbol is paired with the reserved one, so it still gets a one-bit code.
            if (c2 < 0) break;
            f[c1] += f[c2]; f[c2] = 0;
            tam[c1]++;
            // The prox chains link the members of each merged tree. Walking both chains lengthens
            // the code of every symbol beneath by one bit.
            while (prox[c1] >= 0) { c1 = prox[c1]; tam[c1]++; }
            prox[c1] = c2;
            tam[c2]++;
            while (prox[c2] >= 0) { c2 = prox[c2]; tam[c2]++; }
        }
        var bits = new int[33];
        // Lengths over 32 are counted as 32, and the limiting loop below folds them back.
        for (int i = 0; i < 257; i++) if (tam[i] > 0) bits[Math.Min(tam[i], 32)]++;
        // Codes longer than 16 bits are shortened in pairs. Two codes at length i are removed and
        // one goes to i - 1. A code at the longest shorter length j that has any becomes two codes
        // at j + 1, so the total count is unchanged.
        for (int i = 32; i > 16; i--)
            while (bits[i] > 0)
            {
                int j = i - 2;
                while (bits[j] == 0) j--;
                bits[i] -= 2; bits[i - 1]++; bits[j + 1] += 2; bits[j]--;
            }
        int l = 16;
        while (l > 0 && bits[l] == 0) l--;
        // The reserved code is taken from the longest used length l. l stays 0 when no code
        // exists.
        if (l > 0) bits[l]--;   // drop the reserved symbol's code
        var vals = new List<byte>();
        // Symbols are listed by increasing merge code size, ties broken by symbol value, and 256
        // is excluded. The counts in saida then assign lengths in that order.
        for (int n = 1; n <= 32; n++)
            for (int i = 0; i < 256; i++)
                if (tam[i] == n) vals.Add((byte)i);
        var saida = new byte[16];
        // Only lengths 1..16 are emitted, as the 16-entry BITS array of a DHT segment.
        for (int n = 1; n <= 16; n++) saida[n - 1] = (byte)bits[n];
        return (saida, vals.ToArray());
    }

    private static ushort[] Escalar(int[] baseT, int escala)
    {
        var q = new ushort[64];
        // Rounds base × escala / 100 to nearest: QuantLuma's first entry 16 at escala 50 gives
        // (800 + 50) / 100 = 8. The clamp keeps every divisor at least 1 and within one byte.
        for (int k = 0; k < 64; k++) q[k] = (ushort)Math.Clamp((baseT[k] * escala + 50) / 100, 1, 255);
        return q;
    }

    // Separates the bitmap into 8-bit planes: Y, Cb, Cr for RGB (JFIF), the channels otherwise.
    private static byte[][] Planos(Bitmap bmp, int nc)
    {
        int W = bmp.Width, H = bmp.Height;
        var p = new byte[nc][];
        for (int i = 0; i < nc; i++) p[i] = new byte[W * H];
        // Each row writes distinct plane indexes, so rows convert in parallel.
        Parallel.For(0, H, y =>
        {
            var linha = bmp.Row(y);
            for (int x = 0; x < W; x++)
            {
                int o = y * W + x;
                if (nc == 3)
                {
                    int r = linha[x * 3], g = linha[x * 3 + 1], b = linha[x * 3 + 2];
                    // Full-range JFIF conversion with 128 offsets on chroma. Pure white (255, 255,
                    // 255) gives Y 255 and Cb = Cr = 128.
                    p[0][o] = JpegComum.Clamp((int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b));
                    p[1][o] = JpegComum.Clamp((int)Math.Round(-0.168736 * r - 0.331264 * g + 0.5 * b + 128));
                    p[2][o] = JpegComum.Clamp((int)Math.Round(0.5 * r - 0.418688 * g - 0.081312 * b + 128));
                }
                else
                    for (int i = 0; i < nc; i++) p[i][o] = linha[x * nc + i];
            }
        });
        return p;
    }

    // 2×2 box average for 4:2:0 chroma.
    private static byte[] Reduzir(byte[] p, int W, int H)
    {
        int w2 = (W + 1) / 2, h2 = (H + 1) / 2;
        var r = new byte[w2 * h2];
        for (int y = 0; y < h2; y++)
        {
            // On odd sizes the last pair reuses the edge row or column: for W = 3, output x = 1
            // averages column 2 with itself. Adding 2 rounds the sum of four to nearest.
            int y0 = 2 * y, y1 = Math.Min(y0 + 1, H - 1);
            for (int x = 0; x < w2; x++)
            {
                int x0 = 2 * x, x1 = Math.Min(x0 + 1, W - 1);
                r[y * w2 + x] = (byte)((p[y0 * W + x0] + p[y0 * W + x1] + p[y1 * W + x0] + p[y1 * W + x1] + 2) >> 2);
            }
        }
        return r;
    }

    private static readonly float[] Cos = CriarCos();

    private static float[] CriarCos()
    {
        // Cos[u * 8 + x] = C(u)/2 · cos((2x+1)uπ/16), the orthonormal 1-D DCT basis.
        var c = new float[64];
        for (int u = 0; u < 8; u++)
            for (int x = 0; x < 8; x++)
                c[u * 8 + x] = (float)((u == 0 ? Math.Sqrt(0.5) : 1.0) / 2 * Math.Cos((2 * x + 1) * u * Math.PI / 16));
        return c;
    }

    // Separable forward DCT, in place, natural order (row = vertical frequency).
    private static void Fdct(Span<float> b)
    {
        Span<float> t = stackalloc float[64];
        // The first pass stores each row's horizontal frequency u in t; the second runs down each
        // column of t, leaving b[v * 8 + u]. With this basis a flat block of value d gives DC 8d
        // and zero AC.
        for (int y = 0; y < 8; y++)
            for (int u = 0; u < 8; u++)
            {
                float a = 0;
                for (int x = 0; x < 8; x++) a += b[y * 8 + x] * Cos[u * 8 + x];
                t[y * 8 + u] = a;
            }
        for (int u = 0; u < 8; u++)
            for (int v = 0; v < 8; v++)
            {
                float a = 0;
                for (int y = 0; y < 8; y++) a += t[y * 8 + u] * Cos[v * 8 + y];
                b[v * 8 + u] = a;
            }
    }

    private static void Bloco(JpegTranscoder.EscritorEntropia w, ReadOnlySpan<short> coefs, ref int dcAnt, uint[] dc, uint[] ac)
    {
        // DC is coded as the difference from the previous block of the same component, and dcAnt
        // is updated for the next one.
        int diff = coefs[0] - dcAnt;
        dcAnt = coefs[0];
        int n = Categoria(diff);
        Codigo(w, dc[n]);
        // Negative values are sent as the low n bits of v - 1. For -5 the category is 3, and -6 &
        // 7 = 2 (binary 010), the complement of 5's 101.
        if (n > 0) w.Put((diff < 0 ? diff - 1 : diff) & ((1 << n) - 1), n);
        int zeros = 0;
        for (int k = 1; k < 64; k++)
        {
            int v = coefs[JpegComum.ZigZag[k]];
            if (v == 0) { zeros++; continue; }
            // Runs longer than 15 zeros go out as ZRL symbols of 16 each before the run/size
            // symbol. For example, 20 zeros before a value emit one ZRL, then run 4.
            while (zeros > 15) { Codigo(w, ac[0xF0]); zeros -= 16; }
            n = Categoria(v);
            Codigo(w, ac[(zeros << 4) | n]);
            w.Put((v < 0 ? v - 1 : v) & ((1 << n) - 1), n);
            zeros = 0;
        }
        // EOB is written only when the block ends in zeros; a nonzero coefficient at index 63
        // closes the block by itself.
        if (zeros > 0) Codigo(w, ac[0x00]);
    }

    private static void Codigo(JpegTranscoder.EscritorEntropia w, uint e) => w.Put((int)(e & 0xFFFF), (int)(e >> 16));

    private static int Categoria(int v)
    {
        // The category is the bit length of |v|: 0 gives 0, 1 gives 1, 5 gives 3 and 255 gives 8.
        v = Math.Abs(v);
        int n = 0;
        while (v > 0) { n++; v >>= 1; }
        return n;
    }
}
