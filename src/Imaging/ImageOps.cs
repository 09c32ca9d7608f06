using System;
using System.Threading.Tasks;

namespace Talvibex.Core.Imaging;

/// <summary>
/// Operações em bitmaps já carregados. Cada uma devolve um bitmap NOVO (não modifica o original) para composição simples em pipelines;
/// nada aqui faz I/O nem mantém referências entre chamadas. Caminhos internos são paralelos por linha (<see cref="Parallel.For(int,int,System.Action{int})"/>),
/// com cuidado para não compartilhar estado mutável entre threads em laços que precisam disso.
/// </summary>
public static class ImageOps
{
    /// <summary>
    /// Aplica a tag EXIF Orientation (1..8). Retorna a mesma instância se <paramref name="exifOrientation"/> for 1 ou inválido —
    /// nesse caso o bitmap não é copiado à toa. DpiX/DpiY do retorno seguem a regra "lógico": invertidos em 5–8 (rotação com troca de eixos).
    /// </summary>
    public static Bitmap ApplyOrientation(Bitmap b, int exifOrientation)
    {
        ArgumentNullException.ThrowIfNull(b);
        // Callers cannot assume a copy: for 1 or any value outside 2..8, the input instance itself
        // comes back.
        if (exifOrientation <= 1 || exifOrientation > 8)
        {
            return b;
        }

        int W = b.Width, H = b.Height, bpp = b.BytesPerPixelValue;
        // Orientations 5..8 swap the axes. For example, a 4000×3000 image with orientation 6
        // becomes 3000×4000.
        bool swap = exifOrientation >= 5;
        int ow = swap ? H : W, oh = swap ? W : H;
        var o = new Bitmap(ow, oh, b.Format) { DpiX = swap ? b.DpiY : b.DpiX, DpiY = swap ? b.DpiX : b.DpiY };
        byte[] s = b.Data, d = o.Data;
        // Each iteration writes only its own destination row, so the parallel writes never
        // overlap.
        Parallel.For(0, oh, oy =>
        {
            int row = oy * o.Stride;
            for (int ox = 0; ox < ow; ox++)
            {
                var origem = Origem(exifOrientation, ox, oy, W, H);
                int sx = origem.x, sy = origem.y;
                int si = sy * b.Stride + sx * bpp;
                for (int k = 0; k < bpp; k++)
                {
                    d[row + k] = s[si + k];
                }
                row += bpp;
            }
        });
        return o;
    }

    /// <summary>Mesma regra de <see cref="ApplyOrientation(Bitmap,int)"/> para bitonal: copia bit a bit (byte por byte, sem unpack intermediário).</summary>
    public static Bitonal ApplyOrientation(Bitonal b, int exifOrientation)
    {
        ArgumentNullException.ThrowIfNull(b);
        if (exifOrientation <= 1 || exifOrientation > 8)
        {
            return b;
        }

        int W = b.Width, H = b.Height;
        bool swap = exifOrientation >= 5;
        int ow = swap ? H : W, oh = swap ? W : H;
        var o = new Bitonal(ow, oh) { DpiX = swap ? b.DpiY : b.DpiX, DpiY = swap ? b.DpiX : b.DpiY };
        byte[] s = b.Data, d = o.Data;
        int ss = b.Stride, ds = o.Stride;
        // Bits are only set, never cleared. Each iteration touches only the bytes of row oy.
        Parallel.For(0, oh, oy =>
        {
            int row = oy * ds;
            for (int ox = 0; ox < ow; ox++)
            {
                var origem = Origem(exifOrientation, ox, oy, W, H);
                int sx = origem.x, sy = origem.y;
                if ((s[sy * ss + (sx >> 3)] & (0x80 >> (sx & 7))) != 0)
                {
                    d[row + (ox >> 3)] |= (byte)(0x80 >> (ox & 7));
                }
            }
        });
        return o;
    }

    /// <summary>Converte (ox,oy) do destino para a coordenada de origem conforme a tag EXIF 0x0112.</summary>
    private static (int x, int y) Origem(int o, int ox, int oy, int W, int H) => o switch
    {
        2 => (W - 1 - ox, oy),
        3 => (W - 1 - ox, H - 1 - oy),
        4 => (ox, H - 1 - oy),
        5 => (oy, ox),
        6 => (oy, H - 1 - ox),
        7 => (W - 1 - oy, H - 1 - ox),
        8 => (W - 1 - oy, ox),
        _ => (ox, oy),
    };

    /// <summary>Mistura o canal alpha contra a cor de fundo (branco por padrão); resultado em RGB24. Se <paramref name="src"/> não for Rgba32, retorna a mesma instância sem cópia.</summary>
    public static Bitmap FlattenAlpha(Bitmap src, byte r = 255, byte g = 255, byte b = 255)
    {
        ArgumentNullException.ThrowIfNull(src);
        if (src.Format != PixelFormat.Rgba32)
        {
            return src;
        }

        var o = new Bitmap(src.Width, src.Height, PixelFormat.Rgb24) { DpiX = src.DpiX, DpiY = src.DpiY };
        byte[] s = src.Data, d = o.Data;
        Parallel.For(0, src.Height, y =>
        {
            // Source pixels are 4 bytes and destination pixels 3, matching Rgba32 and Rgb24.
            int si = y * src.Stride;
            int di = y * o.Stride;
            for (int x = 0; x < src.Width; x++)
            {
                int a = s[si + 3];
                // Rounded blend against the background: for s=0, a=128 and background 255, (0 +
                // 255·127 + 127)/255 = 127.
                if (a == 255)
                {
                    d[di] = s[si];
                    d[di + 1] = s[si + 1];
                    d[di + 2] = s[si + 2];
                }
                else
                {
                    int na = 255 - a;
                    d[di] = (byte)((s[si] * a + r * na + 127) / 255);
                    d[di + 1] = (byte)((s[si + 1] * a + g * na + 127) / 255);
                    d[di + 2] = (byte)((s[si + 2] * a + b * na + 127) / 255);
                }
                si += 4;
                di += 3;
            }
        });
        return o;
    }

    private static void CmykParaRgb(int c, int m, int y, int k, out int r, out int g, out int b)
    {
        // Non-inverted CMYK. For example, k=255 gives black whatever c, m and y are, and c=m=y=k=0
        // gives white.
        int k1 = 255 - k;
        r = ((255 - c) * k1 + 127) / 255;
        g = ((255 - m) * k1 + 127) / 255;
        b = ((255 - y) * k1 + 127) / 255;
    }

    /// <summary>Luminância ITU-R BT.601 em pontos fixos (19595/38470/7471, soma 65536) — evita multiplicação fracionária por pixel.</summary>
    private static byte Luma(int r, int g, int b) => (byte)((r * 19595 + g * 38470 + b * 7471 + 32768) >> 16);

    /// <summary>Reduz a Gray8 usando a equação BT.601 (embutida em <see cref="Luma"/>). RGBA passa por <see cref="FlattenAlpha(Bitmap,byte,byte,byte)"/> antes; Cmyk32 é desfeito via <see cref="CmykParaRgb"/>. Retorna a mesma instância se já for Gray8.</summary>
    public static Bitmap ToGray(Bitmap src)
    {
        ArgumentNullException.ThrowIfNull(src);
        if (src.Format == PixelFormat.Gray8)
        {
            return src;
        }

        // Transparency is removed against white first, so transparent areas become light gray.
        if (src.Format == PixelFormat.Rgba32)
        {
            src = FlattenAlpha(src);
        }

        var o = new Bitmap(src.Width, src.Height, PixelFormat.Gray8) { DpiX = src.DpiX, DpiY = src.DpiY };
        byte[] s = src.Data, d = o.Data;
        bool cmyk = src.Format == PixelFormat.Cmyk32;
        int bpp = src.BytesPerPixelValue;
        Parallel.For(0, src.Height, y =>
        {
            // Formats other than Cmyk32 take their first three bytes as R, G, B and step by bpp.
            int si = y * src.Stride, di = y * o.Stride;
            for (int x = 0; x < src.Width; x++)
            {
                if (cmyk)
                {
                    CmykParaRgb(s[si], s[si + 1], s[si + 2], s[si + 3], out int r, out int g, out int b);
                    d[di] = Luma(r, g, b);
                }
                else
                {
                    d[di] = Luma(s[si], s[si + 1], s[si + 2]);
                }
                si += bpp;
                di++;
            }
        });
        return o;
    }

    /// <summary>Expande Gray8 para RGB24 replicando o valor nos canais. RGBA passa por <see cref="FlattenAlpha(Bitmap,byte,byte,byte)"/>; Cmyk32 é desfeito via <see cref="CmykParaRgb"/>. Retorna a mesma instância se já for Rgb24.</summary>
    public static Bitmap ToRgb(Bitmap src)
    {
        ArgumentNullException.ThrowIfNull(src);
        switch (src.Format)
        {
            case PixelFormat.Rgb24:
                return src;
            case PixelFormat.Rgba32:
                return FlattenAlpha(src);
        }

        // Besides Rgb24, Rgba32 and Cmyk32, formats are read as one byte per pixel, as in Gray8.
        var o = new Bitmap(src.Width, src.Height, PixelFormat.Rgb24) { DpiX = src.DpiX, DpiY = src.DpiY };
        byte[] s = src.Data, d = o.Data;
        bool cmyk = src.Format == PixelFormat.Cmyk32;
        Parallel.For(0, src.Height, y =>
        {
            int si = y * src.Stride, di = y * o.Stride;
            for (int x = 0; x < src.Width; x++)
            {
                if (cmyk)
                {
                    CmykParaRgb(s[si], s[si + 1], s[si + 2], s[si + 3], out int r, out int g, out int b);
                    d[di] = (byte)r;
                    d[di + 1] = (byte)g;
                    d[di + 2] = (byte)b;
                    si += 4;
                }
                else
                {
                    byte v = s[si++];
                    d[di] = v;
                    d[di + 1] = v;
                    d[di + 2] = v;
                }
                di += 3;
            }
        });
        return o;
    }

    /// <summary>Fração de pixels "coloridos" (max-min dos canais &gt; <paramref name="threshold"/>), amostrando uma linha a cada <paramref name="step"/>. Nunca lê Alpha. Retorna 0 para Gray8 sem processar.</summary>
    public static double ChromaRatio(Bitmap src, int threshold = 24, int step = 2)
    {
        ArgumentNullException.ThrowIfNull(src);
        if (src.Format == PixelFormat.Gray8)
        {
            return 0.0;
        }

        if (step < 1)
        {
            step = 1;
        }

        int bpp = src.BytesPerPixelValue;
        bool cmyk = src.Format == PixelFormat.Cmyk32;
        long total = 0, cor = 0;
        byte[] s = src.Data;
        var trava = new object();
        // Ceiling division: Height 5 with step 2 samples rows 0, 2 and 4.
        int nLinhas = (src.Height + step - 1) / step;
        Parallel.For(0, nLinhas,
            () => (total: 0L, cor: 0L),
            (iy, _, loc) =>
            {
                int si = iy * step * src.Stride;
                long locTotal = loc.total, locCor = loc.cor;
                // Columns are also sampled every step, so step 2 reads about a quarter of the
                // pixels.
                for (int x = 0; x < src.Width; x += step)
                {
                    int off = si + x * bpp;
                    int r, g, b;
                    if (cmyk)
                    {
                        CmykParaRgb(s[off], s[off + 1], s[off + 2], s[off + 3], out r, out g, out b);
                    }
                    else
                    {
                        r = s[off];
                        g = s[off + 1];
                        b = s[off + 2];
                    }
                    // The largest pairwise difference equals max minus min. For example,
                    // (200,180,150) gives 50, which counts as coloured at the default 24.
                    int mx = Math.Max(Math.Abs(r - g), Math.Max(Math.Abs(g - b), Math.Abs(r - b)));
                    locTotal++;
                    if (mx > threshold)
                    {
                        locCor++;
                    }
                }
                return (total: locTotal, cor: locCor);
            },
            loc =>
            {
                // Each thread tallies locally and merges only once under the lock, so the shared
                // totals never race.
                lock (trava)
                {
                    total += loc.total;
                    cor += loc.cor;
                }
            });
        // A bitmap of zero height or width gives 0 rather than dividing by zero.
        return total > 0 ? (double)cor / total : 0.0;
    }

    /// <summary>Binariza para 1 bit (escuro = bit setado). <paramref name="threshold"/> sem valor pede Otsu + filtro de fundo local <b>no mesmo bitmap</b> — ver <see cref="Otsu"/>.</summary>
    public static Bitonal Binarize(Bitmap gray, int? threshold = null)
    {
        ArgumentNullException.ThrowIfNull(gray);
        if (gray.Format != PixelFormat.Gray8)
        {
            gray = ToGray(gray);
        }

        int W = gray.Width, H = gray.Height;
        var b = new Bitonal(W, H) { DpiX = gray.DpiX, DpiY = gray.DpiY };
        byte[] g = gray.Data, d = b.Data;
        int gs = gray.Stride, ds = b.Stride;

        if (threshold is { } limiar)
        {
            Parallel.For(0, H, y =>
            {
                int ro = y * gs, bo = y * ds;
                for (int x = 0; x < W; x++)
                {
                    // Strictly below the threshold counts as dark, so a pixel equal to limiar
                    // stays white.
                    if (g[ro + x] < limiar)
                    {
                        d[bo + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                    }
                }
            });
            return b;
        }

        // Otsu + filtro de fundo no mesmo bitmap.
        int otsu = Otsu(gray);
        // Pixels at or above otsu are always light, and pixels below otsu/2 always dark. Only the
        // band in between is compared with the local mean.
        int escuro = otsu / 2;
        // The window is (2·raio+1) rows and columns, clipped at the edges. For example, W=640
        // gives raio 20, a 41×41 window.
        int raio = Math.Max(1, W / 32);
        // Horizontal bands: roughly one per 64 rows, capped at twice the core count. For example,
        // H=1000 gives 16 bands of 63 rows on a machine with 8 or more cores.
        int workers = Math.Max(1, Math.Min(Environment.ProcessorCount * 2, H / 64 + 1));
        int porFaixa = (H + workers - 1) / workers;

        Parallel.For(0, workers, f =>
        {
            int y0 = f * porFaixa;
            int y1 = Math.Min(H, y0 + porFaixa);
            if (y0 >= y1)
            {
                return;
            }

            // Per-band column sums and prefix array, so no mutable state is shared. Each band
            // writes only its own rows of d.
            var soma = new int[W];
            var pref = new long[W + 1];

            // The column sums start over the clipped window around the band's first row, so bands
            // are independent of each other.
            int cy0 = Math.Max(0, y0 - raio);
            int cy1 = Math.Min(H - 1, y0 + raio);
            for (int yy = cy0; yy <= cy1; yy++)
            {
                int off = yy * gs;
                for (int x = 0; x < W; x++)
                {
                    soma[x] += g[off + x];
                }
            }

            for (int y = y0; y < y1; y++)
            {
                // Sliding the window: the row that leaves is subtracted and the row that enters is
                // added, while cy0/cy1 track the clipped rows for the area.
                if (y > y0)
                {
                    int sair = y - raio - 1;
                    int entra = y + raio;
                    if (sair >= 0)
                    {
                        int off = sair * gs;
                        for (int x = 0; x < W; x++)
                        {
                            soma[x] -= g[off + x];
                        }

                        cy0 = sair + 1;
                    }
                    if (entra < H)
                    {
                        int off = entra * gs;
                        for (int x = 0; x < W; x++)
                        {
                            soma[x] += g[off + x];
                        }

                        cy1 = entra;
                    }
                }

                int nLinha = cy1 - cy0 + 1;
                for (int x = 0; x < W; x++)
                {
                    pref[x + 1] = pref[x] + soma[x];
                }

                int roG = y * gs, roB = y * ds;
                for (int x = 0; x < W; x++)
                {
                    int v = g[roG + x];
                    if (v >= otsu)
                    {
                        continue;
                    }

                    bool escura = v < escuro;
                    if (!escura)
                    {
                        int x0 = Math.Max(0, x - raio), x1 = Math.Min(W - 1, x + raio);
                        long somaRegiao = pref[x1 + 1] - pref[x0];
                        long areaRegiao = (long)(x1 - x0 + 1) * nLinha;
                        // Integer form of v ≤ 0.85 × local mean. For example, v=100 with mean 150
                        // over 100 pixels gives 1,000,000 ≤ 1,275,000, so the pixel is dark. Long
                        // avoids overflow.
                        escura = (long)v * areaRegiao * 100 <= somaRegiao * 85;
                    }
                    if (escura)
                    {
                        d[roB + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                    }
                }
            }
        });
        return b;
    }

    /// <summary>
    /// Limiar de Otsu por histograma de 256 bins. Desempata pelo <b>ponto médio do platô</b> de variância máxima.
    /// </summary>
    private static int Otsu(Bitmap gray)
    {
        var hist = new long[256];
        byte[] g = gray.Data;
        for (int y = 0; y < gray.Height; y++)
        {
            int row = y * gray.Stride;
            for (int x = 0; x < gray.Width; x++)
            {
                hist[g[row + x]]++;
            }
        }

        long total = (long)gray.Width * gray.Height;
        double soma = 0;
        for (int i = 0; i < 256; i++)
        {
            soma += (double)i * hist[i];
        }

        double somaF = 0, maior = -1;
        long acum = 0;
        int platoIni = 128, platoFim = 128;
        for (int t = 0; t < 256; t++)
        {
            acum += hist[t];
            // Empty bins before the first used gray level are skipped.
            if (acum == 0)
            {
                continue;
            }

            long restante = total - acum;
            // Once every pixel is in the lower class there is no upper class to compare with.
            if (restante == 0)
            {
                break;
            }

            somaF += (double)t * hist[t];
            double mediaB = somaF / acum;
            double mediaF = (soma - somaF) / restante;
            double entreClasses = (double)acum * restante * (mediaB - mediaF) * (mediaB - mediaF);
            // A relative tolerance of 1e-12 treats floating-point near-equal variances as a tie
            // that widens the plateau.
            if (entreClasses > maior * (1 + 1e-12))
            {
                maior = entreClasses;
                // t+1 is stored because callers test v < otsu, so the lower class ends at t
                // inclusive.
                platoIni = platoFim = t + 1;
            }
            else if (entreClasses >= maior * (1 - 1e-12))
            {
                platoFim = t + 1;
            }
        }

        // Rounded up. A single-level or empty image never records a maximum, so the result stays
        // 128.
        return (platoIni + platoFim + 1) / 2;
    }

    /// <summary>
    /// Heurística de "já é bitonal?": fração de extremos 0..40 ou 215..255 em <paramref name="gray"/> precisa ser ≥ (1 − <paramref name="tolerance"/>).
    /// Aceita cinza real como entrada — a medição é só extremos, não exige Gray8 exato.
    /// </summary>
    public static bool LooksBitonal(Bitmap gray, double tolerance = 0.03)
    {
        ArgumentNullException.ThrowIfNull(gray);
        if (gray.Format != PixelFormat.Gray8)
        {
            gray = ToGray(gray);
        }

        long extremos = 0;
        var trava = new object();
        byte[] g = gray.Data;
        Parallel.For(0, gray.Height,
            () => 0L,
            (y, _, loc) =>
            {
                int row = y * gray.Stride;
                for (int x = 0; x < gray.Width; x++)
                {
                    int v = g[row + x];
                    if (v <= 40 || v >= 215)
                    {
                        loc++;
                    }
                }
                return loc;
            },
            loc => { lock (trava) { extremos += loc; } });
        // Default tolerance 0.03 requires at least 97% extreme pixels. An empty image gives 0 ≥ 0,
        // so it counts as bitonal.
        return extremos >= (1.0 - tolerance) * gray.Width * gray.Height;
    }

    /// <summary>Bitonal 1 bit → Gray8 (bit setado = preto). DpiX/Y preservados.</summary>
    public static Bitmap BitonalToGray(Bitonal b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var r = new Bitmap(b.Width, b.Height, PixelFormat.Gray8) { DpiX = b.DpiX, DpiY = b.DpiY };
        byte[] s = b.Data, d = r.Data;
        Parallel.For(0, b.Height, y =>
        {
            int ro = y * b.Stride, rr = y * r.Stride;
            for (int x = 0; x < b.Width; x++)
            {
                // A set bit becomes 0 (black) and a clear bit 255.
                d[rr + x] = (s[ro + (x >> 3)] & (0x80 >> (x & 7))) != 0 ? (byte)0 : (byte)255;
            }
        });
        return r;
    }

    /// <summary>Recorta a região (x, y, w, h) clampando nos limites da imagem. Preserva o formato do bitmap (qualquer bpp) e copia linha a linha.</summary>
    public static Bitmap Crop(Bitmap b, int x, int y, int w, int h)
    {
        ArgumentNullException.ThrowIfNull(b);
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
        // Long arithmetic keeps x + w from overflowing. For example, on a 100-wide image, Crop(90,
        // 0, 20, …) yields width 10.
        int x1 = (int)Math.Min((long)b.Width, (long)x + w), y1 = (int)Math.Min((long)b.Height, (long)y + h);
        // A region with no overlap, or a zero or negative size, throws instead of returning an
        // empty bitmap.
        if (x1 <= x0 || y1 <= y0)
        {
            throw new ArgumentOutOfRangeException(nameof(w), "Recorte fora da imagem.");
        }

        int bpp = b.BytesPerPixelValue;
        var r = new Bitmap(x1 - x0, y1 - y0, b.Format) { DpiX = b.DpiX, DpiY = b.DpiY };
        for (int row = 0; row < r.Height; row++)
        {
            Array.Copy(b.Data, (y0 + row) * b.Stride + x0 * bpp,
                r.Data, row * r.Stride, r.Stride);
        }

        return r;
    }
}
