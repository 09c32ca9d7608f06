/*
 * Scales images in three ways. Resize premultiplies RGBA by alpha, then runs Horizontal and
 * Vertical in that order, each driven by a per-axis tap table from Calcular holding Q22
 * fixed-point weights, and finally divides alpha back out of the result. ResizeArea builds
 * overlap-proportional weights with PesosMedia, accumulates a horizontal pass into a float buffer,
 * and then runs a vertical pass that rounds to bytes. ResizeBitonal unpacks 1-bit rows, averages
 * them with unnormalized PesosArea weights in two float passes, and repacks bits by thresholding
 * at half the covered area. The parallel passes split work by row, and each iteration writes only
 * its own output row.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Talvibex.Core.Imaging
{
    /// <summary>
    /// Reamostragem de alta qualidade sobre <see cref="Bitmap"/>.
    ///
    /// <see cref="Resize"/> faz dois passes separáveis em ponto fixo: Lanczos3 com
    /// núcleo alargado na redução e Catmull-Rom na ampliação. Imagens RGBA são
    /// premultiplicadas pelo alfa antes da filtragem e restauradas depois.
    ///
    /// <see cref="ResizeArea"/> usa um filtro de *área*: a intensidade de cada pixel
    /// de destino é a média, ponderada pela sobreposição, dos pixels de origem que
    /// ele cobre. Se algum eixo for ampliado, recai em <see cref="Resize"/>.
    /// </summary>
    public static class Resampler
    {
        public static Bitmap Resize(Bitmap src, int newWidth, int newHeight)
        {
            ArgumentNullException.ThrowIfNull(src);
            if (newWidth <= 0 || newHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(newWidth), "Dimensões de destino inválidas.");

            // PreMultiplicar returns a new bitmap, so src itself is never altered by the
            // premultiply or by the in-place unpremultiply later.
            Bitmap atual = src;
            bool premult = src.Format == PixelFormat.Rgba32;
            if (premult) atual = PreMultiplicar(src);

            Bitmap resultado = atual;
            // Each pass runs only when its axis changes. Horizontal runs first, so Vertical then
            // works on rows that already have the target width.
            if (newWidth != src.Width) resultado = Horizontal(resultado, newWidth);
            if (newHeight != src.Height) resultado = Vertical(resultado, newHeight);

            // When neither axis changes and the format is not RGBA, no pass ran and resultado is
            // still src. It is copied so the caller never receives the input object back.
            if (ReferenceEquals(resultado, src))
                resultado = new Bitmap(src.Width, src.Height, src.Format, (byte[])src.Data.Clone());

            // At this point resultado is always a bitmap created here, so the in-place division
            // cannot touch the caller's src.
            if (premult) DesPreMultiplicar(resultado);
            // Resolution scales with the size ratio. For example, 300 dpi at width 2000 resized to
            // width 1000 becomes 150.
            resultado.DpiX = src.DpiX * newWidth / src.Width;
            resultado.DpiY = src.DpiY * newHeight / src.Height;
            return resultado;
        }

        // ------------------------------------------------------------------
        // Núcleos de interpolação
        // ------------------------------------------------------------------

        private static double Sinc(double x)
        {
            // Avoids 0/0 at the removable singularity, where the limit is 1.
            if (x == 0.0) return 1.0;
            x *= Math.PI;
            return Math.Sin(x) / x;
        }

        private static double Lanczos3(double x)
        {
            // Sinc windowed by a wider sinc, and zero outside the open interval (-3, 3).
            return (x > -3 && x < 3) ? Sinc(x) * Sinc(x / 3.0) : 0.0;
        }

        /// <summary>
        /// Catmull-Rom piecewise cubic. It gives 1 at 0 and 0 at 1 and 2, with a negative lobe
        /// between, e.g. -0.0625 at 1.5.
        /// </summary>
        private static double Bicubico(double x)
        {
            x = Math.Abs(x);
            if (x < 1.0) return (1.5 * x - 2.5) * x * x + 1.0;
            if (x < 2.0) return (((x - 5.0) * x + 8.0) * x - 4.0) * -0.5;
            return 0.0;
        }

        /// <summary>
        /// Tap table per output pixel: Inicio is the first source index, Quant the tap count, and K
        /// a flat array with Tam slots per output pixel, where pixel d starts at d*Tam.
        /// </summary>
        private sealed class Pesos
        {
            public int[] Inicio = Array.Empty<int>();
            public int[] Quant = Array.Empty<int>();
            public int Tam;
            public int[] K = Array.Empty<int>();
        }

        private static Pesos Calcular(int entrada, int saida)
        {
            double razao = (double)entrada / saida;
            // A ratio above 1 means reduction. Equal sizes count as enlargement and use the
            // Catmull-Rom kernel.
            bool reducao = razao > 1.0;
            double suporte = reducao ? 3.0 : 2.0;   // Lanczos3 vs Catmull-Rom
            Func<double, double> nucleo = reducao ? Lanczos3 : Bicubico;

            // Widening the kernel by the ratio makes each output pixel gather from ratio source
            // pixels. For example, 1000→250 gives ratio 4, radius 12 and Tam 25.
            double escala = Math.Max(razao, 1.0);   // núcleo alargado na redução (antialiasing)
            double raio = suporte * escala;
            int tam = (int)Math.Ceiling(raio) * 2 + 1;

            var p = new Pesos
            {
                Inicio = new int[saida],
                Quant = new int[saida],
                K = new int[saida * tam],
                Tam = tam
            };

            double[] w = new double[tam];
            double inv = 1.0 / escala;
            for (int d = 0; d < saida; d++)
            {
                // Source-space center of output pixel d. With ratio 4, d=0 lands at 2.0. The
                // window is then esq=(int)(-9.5)=-9, clamped to 0, and dir=(int)14.5=14, so
                // cnt=14.
                double centro = (d + 0.5) * razao;
                int esq = (int)(centro - raio + 0.5);
                if (esq < 0) esq = 0;
                int dir = (int)(centro + raio + 0.5);
                if (dir > entrada) dir = entrada;
                int cnt = dir - esq;
                if (cnt > tam) cnt = tam;   // não deve ocorrer; guarda de segurança

                // When the clamped window is empty, a single full-weight tap on the nearest
                // in-range source pixel keeps the output defined.
                if (cnt <= 0)
                {
                    // Janela vazia: garante ao menos um tap clampado.
                    esq = Math.Clamp((int)centro, 0, entrada - 1);
                    cnt = 1;
                    w[0] = 1.0;
                }
                else
                {
                    double soma = 0;
                    for (int i = 0; i < cnt; i++)
                    {
                        // Distance from the center of source pixel esq+i to centro, shrunk by the
                        // scale. In the example above, i=0 gives (0.5-2)*0.25 = -0.375.
                        double v = nucleo((i + esq - centro + 0.5) * inv);
                        w[i] = v;
                        soma += v;
                    }
                    // Normalizing to sum 1 keeps flat regions unchanged, including at borders
                    // where clamping cut taps off. A zero sum leaves the raw weights as they are.
                    if (soma != 0.0)
                        for (int i = 0; i < cnt; i++) w[i] /= soma;
                }

                p.Inicio[d] = esq;
                p.Quant[d] = cnt;
                for (int i = 0; i < cnt; i++)
                {
                    // Rounds half away from zero, so negative lobe weights round symmetrically
                    // with positive ones.
                    double q = w[i] * 4194304.0;      // Q=22
                    p.K[d * tam + i] = (int)(q < 0 ? q - 0.5 : q + 0.5);
                }
            }
            return p;
        }

        private const int Precisao = 22;

        /// <summary>
        /// Accumulators start at 1&lt;&lt;21, half a unit, so this shift rounds to nearest. The
        /// clamp absorbs overshoot from negative kernel lobes.
        /// </summary>
        private static byte Sat(int v)
        {
            v >>= Precisao;
            return (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
        }

        // ------------------------------------------------------------------
        // Passes separáveis (paralelos no eixo não-reduzido)
        // ------------------------------------------------------------------

        private static unsafe Bitmap Horizontal(Bitmap src, int nw)
        {
            // Weights are computed once for the width and shared by every row.
            Pesos p = Calcular(src.Width, nw);
            var dst = new Bitmap(nw, src.Height, src.Format);
            int bpp = src.BytesPerPixelValue;
            int ss = src.Stride, ds = dst.Stride;
            int tam = p.Tam;
            byte[] sd = src.Data, dd = dst.Data;

            Parallel.For(0, src.Height, y =>    // cada linha escreve numa disjunta: sem aliasing
            {
                // Pinning happens inside each iteration, so every worker holds its own fixed
                // pointers.
                fixed (byte* sp = sd, dp = dd)
                fixed (int* kp = p.K, ip = p.Inicio, qp = p.Quant)
                {
                    byte* lin = sp + (long)y * ss;
                    byte* outl = dp + (long)y * ds;
                    for (int d = 0; d < nw; d++)
                    {
                        int* w = kp + d * tam;
                        // Taps of one output pixel are consecutive source pixels starting at
                        // Inicio, so px just advances by bpp per tap.
                        byte* px = lin + ip[d] * bpp;
                        int cnt = qp[d];

                        // bpp selects the channel count. Any value other than 1 or 3 is processed
                        // as four interleaved channels.
                        switch (bpp)
                        {
                            case 1:
                                {
                                    int acc = 1 << (Precisao - 1);
                                    for (int i = 0; i < cnt; i++) acc += px[i] * w[i];
                                    outl[d] = Sat(acc);
                                    break;
                                }
                            case 3:
                                {
                                    int ar = 1 << (Precisao - 1), ag = ar, ab = ar;
                                    for (int i = 0; i < cnt; i++)
                                    {
                                        int k = w[i];
                                        ar += px[0] * k; ag += px[1] * k; ab += px[2] * k;
                                        px += 3;
                                    }
                                    byte* o = outl + d * 3;
                                    o[0] = Sat(ar); o[1] = Sat(ag); o[2] = Sat(ab);
                                    break;
                                }
                            default: // 4 bytes (RGBA / BGRA / CMYK)
                                {
                                    int ar = 1 << (Precisao - 1), ag = ar, ab = ar, aa = ar;
                                    for (int i = 0; i < cnt; i++)
                                    {
                                        int k = w[i];
                                        ar += px[0] * k; ag += px[1] * k;
                                        ab += px[2] * k; aa += px[3] * k;
                                        px += 4;
                                    }
                                    byte* o = outl + d * 4;
                                    o[0] = Sat(ar); o[1] = Sat(ag); o[2] = Sat(ab); o[3] = Sat(aa);
                                    break;
                                }
                        }
                    }
                }
            });
            return dst;
        }

        private static unsafe Bitmap Vertical(Bitmap src, int nh)
        {
            // Rows are blended byte by byte, since each byte of an output row mixes the same byte
            // offset of the tap rows. That is why no per-channel handling is needed here.
            Pesos p = Calcular(src.Height, nh);
            var dst = new Bitmap(src.Width, nh, src.Format);
            // The same stride st indexes both bitmaps, which share width and format.
            int st = src.Stride;                    // bytes por linha inteira
            int tam = p.Tam;
            byte[] sd = src.Data, dd = dst.Data;

            // Acumulador de linha por thread: sem alocação por iteração.
            Parallel.For(0, nh,
                () => new int[st],
                (y, _, acc) =>
                {
                    fixed (byte* sp = sd, dp = dd)
                    fixed (int* kp = p.K, ap = acc)
                    {
                        int cnt = p.Quant[y];
                        int ini = p.Inicio[y];
                        int* w = kp + y * tam;
                        // The rounding bias must be reset for every row, because the accumulator
                        // keeps the previous row's sums.
                        for (int i = 0; i < st; i++) ap[i] = 1 << (Precisao - 1);

                        for (int t = 0; t < cnt; t++)
                        {
                            int k = w[t];
                            byte* lin = sp + (long)(ini + t) * st;
                            for (int i = 0; i < st; i++) ap[i] += lin[i] * k;
                        }
                        byte* outl = dp + (long)y * st;
                        for (int i = 0; i < st; i++) outl[i] = Sat(ap[i]);
                    }
                    return acc;
                },
                _ => { });
            return dst;
        }

        // -------------------------------------------------------------------
        // Alfa (straight <-> premultiplicado), paralelo por linha
        // ------------------------------------------------------------------

        private static Bitmap PreMultiplicar(Bitmap src)
        {
            // Assumes 4-byte pixels with alpha in byte 3.
            var dst = new Bitmap(src.Width, src.Height, PixelFormat.Rgba32);
            byte[] s = src.Data, d = dst.Data;
            Parallel.For(0, src.Height, y =>
            {
                int i = y * src.Stride, fim = i + src.Stride;
                for (; i < fim; i += 4)
                {
                    int a = s[i + 3];
                    d[i]     = Mul255(s[i], a);
                    d[i + 1] = Mul255(s[i + 1], a);
                    d[i + 2] = Mul255(s[i + 2], a);
                    d[i + 3] = (byte)a;
                }
            });
            return dst;
        }

        /// <summary>
        /// Rounded v*a/255 without division. For v=255, a=128: t=32768, t+(t&gt;&gt;8)=32896,
        /// &gt;&gt;8=128. For v=200, a=100 it gives 78, against an exact 78.4.
        /// </summary>
        private static byte Mul255(int v, int a)
        {
            int t = v * a + 128;
            return (byte)((t + (t >> 8)) >> 8);
        }

        /// <summary>
        /// Works in place on the premultiplied result.
        /// </summary>
        private static void DesPreMultiplicar(Bitmap b)
        {
            byte[] d = b.Data;
            Parallel.For(0, b.Height, y =>
            {
                int i = y * b.Stride, fim = i + b.Stride;
                for (; i < fim; i += 4)
                {
                    int a = d[i + 3];
                    // Fully transparent pixels have no recoverable color, so their channels are
                    // set to 0.
                    if (a == 0) { d[i] = d[i + 1] = d[i + 2] = 0; continue; }
                    if (a == 255) continue;                      // opaco: bytes já são a cor reta
                    for (int c = 0; c < 3; c++)
                        d[i + c] = (byte)Math.Min(255, (d[i + c] * 255 + a / 2) / a);
                }
            });
        }

        /// <summary>
        /// Reamostragem por área: cada pixel de destino é a média dos pixels de origem
        /// cobertos, ponderada pela sobreposição. Pesos e intermediário em float.
        /// </summary>
        public static Bitmap ResizeArea(Bitmap src, int newWidth, int newHeight)
        {
            // Any axis that is not strictly smaller, including an equal one, sends the whole call
            // to Resize, so both axes here are true reductions.
            if (newWidth >= src.Width || newHeight >= src.Height)
                return Resize(src, newWidth, newHeight);   // ampliação usa interpolação

            int bpp = src.BytesPerPixelValue;
            int W = src.Width, H = src.Height;

            var (hStart, hWeight, hIdx) = PesosMedia(W, newWidth);
            var (vStart, vWeight, vIdx) = PesosMedia(H, newHeight);

            // Passo 1: horizontal → float (newWidth*bpp por linha)
            var tmp = new float[(long)newWidth * H * bpp];
            for (int y = 0; y < H; y++)
            {
                // Row offsets use W*bpp for the source and newWidth*bpp for the buffer, so pixels
                // are addressed as tightly packed rows.
                int srcRow = y * W * bpp;
                int dstRow = y * newWidth * bpp;
                for (int x = 0; x < newWidth; x++)
                {
                    // The taps of output column x are the entries from hStart[x] up to
                    // hStart[x+1].
                    for (int k = hStart[x]; k < hStart[x + 1]; k++)
                    {
                        float w = hWeight[k];
                        int sx = hIdx[k];
                        for (int b = 0; b < bpp; b++)
                            tmp[dstRow + x * bpp + b] += src.Data[srcRow + sx * bpp + b] * w;
                    }
                }
            }

            // Passo 2: vertical sobre o float → bytes
            var dst = new Bitmap(newWidth, newHeight, src.Format);
            var colAcc = new float[newWidth * bpp];
            for (int y = 0; y < newHeight; y++)
            {
                // The accumulator is reused per output row, so it must be zeroed first.
                Array.Clear(colAcc);
                for (int k = vStart[y]; k < vStart[y + 1]; k++)
                {
                    float w = vWeight[k];
                    int sy = vIdx[k] * newWidth * bpp;
                    for (int i = 0; i < colAcc.Length; i++)
                        colAcc[i] += tmp[sy + i] * w;
                }
                int dstRow = y * newWidth * bpp;
                for (int i = 0; i < colAcc.Length; i++)
                    dst.Data[dstRow + i] = (byte)Math.Clamp((int)(colAcc[i] + 0.5f), 0, 255);
            }
            return dst;
        }

        /// <summary>
        /// Worked case with origem 5 and destino 2, ratio 2.5. Pixel 0 covers [0, 2.5), giving
        /// overlaps 1, 1 and 0.5, which become weights 0.4, 0.4 and 0.2.
        /// </summary>
        private static (int[] start, float[] weight, int[] idx) PesosMedia(int origem, int destino)
        {
            // Para cada pixel de destino: intervalo contínuo de origem coberto, com
            // pesos proporcionais à fração de sobreposição (normalizados a 1).
            double razao = (double)origem / destino;
            var start = new int[destino + 1];
            var weight = new System.Collections.Generic.List<float>(origem + destino);
            var idx = new System.Collections.Generic.List<int>(origem + destino);

            for (int d = 0; d < destino; d++)
            {
                // start has one entry per output pixel plus an end sentinel, so bin d spans
                // start[d] to start[d+1].
                start[d] = weight.Count;
                double d0 = d * razao, d1 = (d + 1) * razao;
                int s0 = (int)Math.Floor(d0);
                int s1 = (int)Math.Ceiling(d1);
                for (int s = s0; s < Math.Min(origem, s1); s++)
                {
                    double w = Math.Min(d1, s + 1) - Math.Max(d0, s);  // sobreposição
                    // Drops zero or negative overlaps at the bin edges, so no dead taps are
                    // stored.
                    if (w <= 0) continue;
                    weight.Add((float)(w / razao));   // normalizado: soma dos bins = 1
                    idx.Add(s);
                }
            }
            start[destino] = weight.Count;
            return (start, weight.ToArray(), idx.ToArray());
        }

        /// <summary>
        /// Reamostragem bitonal por área: cada pixel de destino vira a média das
        /// fontes cobertas e o limiar é 50%. Sem dither. Expande os bits brutos
        /// internamente (bit 1 = preto → 1.0).
        /// </summary>
        public static Bitonal ResizeBitonal(Bitonal src, int newWidth, int newHeight)
        {
            ArgumentNullException.ThrowIfNull(src);
            if (newWidth <= 0 || newHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(newWidth), "Dimensões de destino inválidas.");

            // These weights are raw source-pixel overlaps and are not divided by the ratio, so
            // each destination total equals the covered area.
            var (hStart, hIdx, hW) = PesosArea(src.Width, newWidth);
            var (vStart, vIdx, vW) = PesosArea(src.Height, newHeight);

            int W = src.Width, ss = src.Stride;
            var tmp = new float[(long)src.Height * newWidth];   // intermediário horizontal em float

            byte[] s = src.Data;
            Parallel.For(0, src.Height,
                () => new byte[W],
                (y, _, lin) =>
                {
                    int b = y * ss;
                    for (int x = 0; x < W; x++)
                        lin[x] = (byte)((s[b + (x >> 3)] >> (7 - (x & 7))) & 1);  // preto (1) → 1
                    // The per-worker row buffer is fully overwritten for each row, so it needs no
                    // clearing.
                    long o = (long)y * newWidth;
                    for (int d = 0; d < newWidth; d++)
                    {
                        float acc = 0;
                        for (int k = hStart[d]; k < hStart[d + 1]; k++)
                            acc += lin[hIdx[k]] * hW[k];
                        tmp[o + d] = acc;
                    }
                    return lin;
                }, _ => { });

            // área de um pixel de destino em pixels de origem: soma dos pesos ≈ escala.
            double escala = (double)src.Width / newWidth * src.Height / newHeight;
            var dst = new Bitonal(newWidth, newHeight) { DpiX = src.DpiX * newWidth / src.Width, DpiY = src.DpiY * newHeight / src.Height };
            // Half the area, nudged down slightly so exactly 50% black coverage still counts as
            // black despite float error. With area 16 the threshold is just under 8.
            float limiar = (float)(escala * 0.5) - 0.0001f;
            int nd = dst.Stride;
            Parallel.For(0, newHeight,
                () => new float[newWidth],
                (y, _, acc) =>
                {
                    // The per-worker accumulator carries the previous row's sums, so it is cleared
                    // here.
                    Array.Clear(acc);
                    for (int k = vStart[y]; k < vStart[y + 1]; k++)
                    {
                        float w = vW[k];
                        long o = (long)vIdx[k] * newWidth;
                        for (int d = 0; d < newWidth; d++) acc[d] += tmp[o + d] * w;
                    }
                    int b = y * nd;
                    for (int d = 0; d < newWidth; d++)
                        if (acc[d] >= limiar) dst.Data[b + (d >> 3)] |= (byte)(0x80 >> (d & 7));
                    return acc;
                }, _ => { });
            return dst;
        }

        /// <summary>Pesos de área 1D: (bins start, índices fonte, pesos em px-fonte). Soma dos pesos = razão.</summary>
        private static (int[] start, int[] idx, float[] weight) PesosArea(int entrada, int saida)
        {
            // Same bin layout as PesosMedia, but the weights stay in source pixels, and their sum
            // per bin is the ratio.
            double razao = (double)entrada / saida;
            var start = new int[saida + 1];
            var idx = new System.Collections.Generic.List<int>();
            var w = new System.Collections.Generic.List<float>();
            for (int d = 0; d < saida; d++)
            {
                start[d] = idx.Count;
                double t0 = d * razao, t1 = (d + 1) * razao;
                int s0 = (int)Math.Floor(t0), s1 = (int)Math.Min(entrada, Math.Ceiling(t1));
                for (int s = s0; s < s1; s++)
                {
                    double overlap = Math.Min(t1, s + 1) - Math.Max(t0, s);
                    // The small epsilon drops slivers that come only from floating-point error at
                    // bin boundaries.
                    if (overlap <= 1e-9) continue;
                    idx.Add(s);
                    w.Add((float)overlap);
                }
            }
            // End sentinel that closes the last bin.
            start[saida] = idx.Count;
            return (start, idx.ToArray(), w.ToArray());
        }
    }
}
