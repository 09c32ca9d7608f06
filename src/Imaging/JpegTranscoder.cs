/*
 * Re-encodes a JPEG losslessly by working only on its quantized coefficients, which it reads,
 * adjusts and reorders in place. Each candidate scan runs twice over the same coefficients. First
 * a Contador pass counts symbol frequencies to build optimal Huffman tables and estimate the
 * scan's size, and then a Gravador pass writes the bits. Counting and writing run in parallel, one
 * CodificadorScan per scan. The baseline and progressive layouts are compared by estimated and
 * then real size. EscritorEntropia buffers headers and entropy bits with 0xFF byte stuffing, and
 * Codigos turns canonical tables into packed (length, code) words.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace Talvibex.Core.Imaging;

/// <summary>
/// Reotimiza um JPEG sem perda de pixel, tudo em DOMÍNIO DE COEFICIENTES. Gera tabelas de
/// Huffman ótimas por scan e monta o arquivo em baseline sequencial e/ou progressivo,
/// ficando com o menor. A busca de coeficientes significativos é vetorizada
/// (Vector256/Vector128), e a contagem e a gravação dos scans correm em paralelo.
/// Nenhum caminho lança exceção: <c>Otimizar</c> captura e retorna null em qualquer falha,
/// e também quando o resultado não fica ao menos 1% menor.
/// </summary>
public static class JpegTranscoder
{
    /// <summary>
    /// Counting sink: it bumps the frequency of each symbol and adds value and correction bits to
    /// extra[0]; since it only holds array references, every by-value copy passed to the generic
    /// encoders updates the same counts.
    /// </summary>
    private readonly struct Contador(long[][] f, long[] extra) : ISaida
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Simbolo(int tab, int sym) => f[tab][sym]++;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SimboloBits(int tab, int sym, int v, int n) { f[tab][sym]++; extra[0] += n; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Bits(int v, int n) => extra[0] += n;
    }

    /// <summary>
    /// Writing sink: each entry of c packs the code length in the high 16 bits and the code in the
    /// low 16, as built by Codigos, and s receives the bits.
    /// </summary>
    private readonly struct Gravador(EscritorEntropia s, uint[][] c) : ISaida
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Simbolo(int tab, int sym)
        {
            uint e = c[tab][sym];
            s.Put((int)(e & 0xFFFF), (int)(e >>> 16));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SimboloBits(int tab, int sym, int v, int n)
        {
            uint e = c[tab][sym];
            // Code and value bits go out in one Put; for example code 101 (length 3) with n=2 and
            // v=-1 gives (101<<2)|11 = 10111 over 5 bits.
            s.Put(((int)(e & 0xFFFF) << n) | (v & ((1 << n) - 1)), (int)(e >>> 16) + n);
        }

        /// <summary>
        /// Only the low n bits of v are kept, so a negative value or a wider shifted coefficient
        /// contributes just its trailing bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Bits(int v, int n) => s.Put(v & ((1 << n) - 1), n);
    }

    /// <summary>
    /// Reotimizacao: baseline sequencial e progressivo em paralelo, menor resultado. Aceita
    /// qualquer JPEG que o decodificador aceite (escalar, 3 comps interc/n-intercalado, CMYK).
    /// </summary>
    public static byte[]? Otimizar(ReadOnlySpan<byte> jpeg, bool progressivo = true)
    {
        // Any exception, including range errors thrown during encoding and AggregateException from
        // the parallel loops, turns into a null result.
        try
        {
            JpegCoeficientes? cf = JpegDecodificador.LerCoeficientes(jpeg);
            if (cf == null)
                return null;
            byte[]? saida = Transcodificar(cf, baseline: true, progressivo);
            // The result must be at most 99% of the input; a 10000-byte file is only replaced if
            // the output is 9900 bytes or less.
            if (saida == null || saida.Length > jpeg.Length * 0.99)
                return null;
            return saida;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Same pipeline as Otimizar but without the 1% threshold, so the caller gets any successful
    /// output, even a larger one.
    /// </summary>
    internal static byte[]? Transcodificar(ReadOnlySpan<byte> jpeg, bool baseline, bool progressivo)
    {
        try
        {
            JpegCoeficientes? cf = JpegDecodificador.LerCoeficientes(jpeg);
            return cf == null ? null : Transcodificar(cf, baseline, progressivo);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// At least one mode must be requested and only 1, 3 or 4 components are handled; anything else
    /// yields null.
    /// </summary>
    private static byte[]? Transcodificar(JpegCoeficientes cf, bool baseline, bool progressivo)
    {
        if (!baseline && !progressivo)
            return null;
        int nc = cf.Comps.Length;
        if (nc != 1 && nc != 3 && nc != 4)
            return null;
        // Both steps change cf.Comps coefficients in place, and ParaZigZag must come before
        // encoding since the scan code indexes blocks in zigzag order; a second run on the same
        // object would permute the blocks again.
        PrepararBlocosFicticios(cf);
        if (!ParaZigZag(cf))
            return null;
        // Espaço de cor e tabela por componente. Com JFIF em 3 comps: YCbCr. Adobe explícito
        // no original: respeitar. Sem JFIF nem Adobe em 3 comps: YCbCr, exceto ids 'R','G','B'.
        // Em 4 comps, Adobe com transformada 2 (YCCK) separa os canais de croma.
        bool ycc = false;
        bool adobeReset = false;
        if (nc == 3)
        {
            if (cf.Jfif)
                ycc = true;
            else if (cf.Adobe >= 0)
                ycc = cf.Adobe != 0;
            else
                ycc = !(cf.Comps[0].Id == 'R' && cf.Comps[1].Id == 'G' && cf.Comps[2].Id == 'B');
        }
        else if (nc == 4)
            adobeReset = cf.Adobe == 2;
        // Table 0 serves luma or the first channel and table 1 the chroma channels; a 3-component
        // JFIF image gets tab = [0,1,1].
        var tab = new int[nc];
        for (int i = 0; i < nc; i++)
            tab[i] = ycc && i > 0 || adobeReset && (i == 1 || i == 2) ? 1 : 0;
        int hv = 0;
        foreach (JpegCoefComp c in cf.Comps)
            hv += c.H * c.V;
        // An interleaved MCU may hold at most 10 blocks; 4:2:0 gives Y 2×2 + Cb 1 + Cr 1 = 6, so
        // it interleaves, while larger sampling sums fall back to one scan per component.
        bool intercalar = nc > 1 && hv <= 10;
        var todosComps = Enumerable.Range(0, nc).ToArray();
        var scansBase = new List<Scan>();
        if (baseline)
        {
            if (intercalar)
                scansBase.Add(new Scan(todosComps, 0, 63, 0, 0));
            else
                for (int i = 0; i < nc; i++)
                    scansBase.Add(new Scan([i], 0, 63, 0, 0));
        }
        // Scan indices 0..nb-1 are baseline and nb..ns-1 progressive, and the same split drives
        // the selection and the joining below.
        List<Scan> scansProg = progressivo ? RoteiroProgressivo(nc, ycc, intercalar) : [];
        int nb = scansBase.Count;
        int ns = nb + scansProg.Count;
        var cods = new CodificadorScan[ns];
        var pop = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
        // Escolha adaptativa de modo: cada scan estima seu tamanho com as próprias tabelas
        // ótimas; só se grava o modo que não perde por mais de 2%.
        void Encode(int i)
        {
            bool prog = i >= nb;
            Scan sc = prog ? scansProg[i - nb] : scansBase[i];
            var tj = new int[sc.Comps.Length];
            for (int q = 0; q < tj.Length; q++)
                tj[q] = tab[sc.Comps[q]];
            // Each parallel iteration creates its own encoder and writes only its own slot of
            // cods, while cf is only read from here on.
            var co = new CodificadorScan(cf, sc, tj, prog);
            co.Contar();
            cods[i] = co;
        }
        Parallel.For(0, ns, pop, Encode);
        // Estimated totals per mode, summing header bytes plus rounded-up entropy bytes of each
        // scan.
        long bt = 0, pt = 0;
        for (int i = 0; i < ns; i++)
            if (i < nb)
                bt += cods[i].TamanhoEstimado;
            else
                pt += cods[i].TamanhoEstimado;
        bool gravarBase = baseline;
        bool gravarProg = progressivo;
        // A mode is dropped only when it loses by more than 2%; with bt=100000 and pt=97000,
        // 97000×1.02=98940 < 100000, so only progressive is written, while closer estimates write
        // both and let real sizes decide.
        if (baseline && progressivo)
        {
            if (pt * 1.02 < bt)
                gravarBase = false;
            else if (bt * 1.02 < pt)
                gravarProg = false;
        }
        // Entries for a mode that is not written stay null, and Juntar only reads the range of the
        // mode it joins.
        var partes = new byte[ns][];
        // Codificação paralela: cada scan grava em buffer próprio (os coeficientes são só
        // lidos durante a codificação).
        Parallel.For(0, ns, pop, i =>
        {
            bool prog = i >= nb;
            if (prog ? gravarProg : gravarBase)
                partes[i] = cods[i].Gravar();
        });
        // When both modes were written the smaller actual file wins, and ties keep baseline.
        byte[]? melhor = gravarBase ? Juntar(Cabecalho(cf, false), partes, 0, nb) : null;
        if (gravarProg)
        {
            byte[] bp = Juntar(Cabecalho(cf, true), partes, nb, ns - nb);
            if (melhor == null || bp.Length < melhor.Length)
                melhor = bp;
        }
        return melhor;
    }

    /// <summary>
    /// Builds the final file as header, the scans in order, then the EOI marker.
    /// </summary>
    private static byte[] Juntar(byte[] cab, byte[][] partes, int ini, int qtd)
    {
        // The extra 2 bytes hold the closing FF D9.
        long total = cab.Length + 2;
        for (int i = ini; i < ini + qtd; i++)
            total += partes[i].Length;
        var s = new byte[total];
        cab.CopyTo(s, 0);
        int p = cab.Length;
        for (int i = ini; i < ini + qtd; i++)
        {
            partes[i].CopyTo(s, p);
            p += partes[i].Length;
        }
        s[p++] = 0xFF;
        s[p] = 0xD9;
        return s;
    }

    /// <summary>Roteiro progressivo padrão libjpeg (intercalar ou não por nc/amostragem).</summary>
    private static List<Scan> RoteiroProgressivo(int nc, bool ycc, bool intercalar)
    {
        // Builds the progressive script: DC first at reduced precision, low AC bands before high,
        // then refinement passes that bring each band down to full precision.
        var l = new List<Scan>();
        void Dc(int ah, int al)
        {
            // DC scans may cover every component at once when interleaving is allowed; otherwise
            // each component gets its own DC scan.
            if (intercalar || nc == 1)
                l.Add(new Scan(Enumerable.Range(0, nc).ToArray(), 0, 0, ah, al));
            else
                for (int c = 0; c < nc; c++)
                    l.Add(new Scan([c], 0, 0, ah, al));
        }

        void Ac(int c, int ss, int se, int ah, int al) => l.Add(new Scan([c], ss, se, ah, al));
        void AcTodos(int ss, int se, int ah, int al)
        {
            for (int c = 0; c < nc; c++)
                Ac(c, ss, se, ah, al);
        }

        // For YCbCr, luma AC is split at coefficient 5 with Al=2 and chroma is sent whole with
        // Al=1; later scans refine luma 2→1, DC 1→0, then chroma and luma to 0.
        if (nc == 3 & ycc)
        {
            Dc(0, 1);
            Ac(0, 1, 5, 0, 2);
            Ac(2, 1, 63, 0, 1);
            Ac(1, 1, 63, 0, 1);
            Ac(0, 6, 63, 0, 2);
            Ac(0, 1, 63, 2, 1);
            Dc(1, 0);
            Ac(2, 1, 63, 1, 0);
            Ac(1, 1, 63, 1, 0);
            Ac(0, 1, 63, 1, 0);
        }
        else
        {
            // Other layouts use one uniform script per component: DC at Al=1, AC 1–5 and 6–63 at
            // Al=2, refine to Al=1, refine DC, then refine AC to full precision.
            Dc(0, 1);
            AcTodos(1, 5, 0, 2);
            AcTodos(6, 63, 0, 2);
            AcTodos(1, 63, 2, 1);
            Dc(1, 0);
            AcTodos(1, 63, 1, 0);
        }

        return l;
    }

    /// <summary>
    /// Blocos ficticios (alinhamento de MCU): zera o conteúdo e copia o DC do bloco anterior
    /// (ou, no início de uma MCU abaixo da imagem, do último bloco dessa MCU na linha acima),
    /// de modo que a diferença de DC seja zero e os AC não custem nada.
    /// </summary>
    private static void PrepararBlocosFicticios(JpegCoeficientes cf)
    {
        // The padded region is only visited in interleaved scans; non-interleaved scans walk Bw×Bh
        // blocks, so a lone component never reaches it.
        if (cf.Comps.Length == 1)
            return; // componente único: scan não intercalado, sem ficticios.
        foreach (JpegCoefComp cc in cf.Comps)
        {
            short[] a = cc.Coefs;
            for (int by = 0; by < cc.BhA; by++)
            for (int bx = 0; bx < cc.BwA; bx++)
            {
                // Blocks inside the real image area Bw×Bh are left untouched.
                if (bx < cc.Bw && by < cc.Bh)
                    continue;
                int off = (by * cc.BwA + bx) * 64;
                // In an image row, or mid-MCU horizontally, the source is the block just to the
                // left; at an MCU's first column below the image it is that MCU's last column one
                // row up, e.g. with H=2 block (4, Bh) takes the DC of (5, Bh-1).
                int pred = by < cc.Bh || bx % cc.H != 0
                    ? off - 64
                    : ((by - 1) * cc.BwA + bx + cc.H - 1) * 64;
                // The DC is read before clearing so it survives into the padded block, leaving
                // that block with only a DC and all-zero AC terms.
                short d = a[pred];
                Array.Clear(a, off, 64);
                a[off] = d;
            }
        }
    }

    /// <summary>
    /// ZigZag dos coeficientes (natural → ZigZag) em lote, em paralelo por linha de blocos:
    /// cada linha reordena e confere a faixa em buffer próprio e grava de volta. Devolve false
    /// se algum coeficiente estourar a faixa de codificação (DC até ±2047, AC até ±1023).
    /// </summary>
    private static bool ParaZigZag(JpegCoeficientes cf)
    {
        // Rows are processed in parallel, and any out-of-range value sets a shared flag through
        // Interlocked so the whole transcode is refused.
        int foraFaixa = 0;
        foreach (JpegCoefComp cc in cf.Comps)
        {
            short[] a = cc.Coefs;
            int bh = cc.BhA, bw = cc.BwA;
            Parallel.For(0, bh, by =>
            {
                // Each row iteration has its own 64-entry scratch, and rows never overlap in the
                // array.
                Span<short> tmp = stackalloc short[64];
                int[] z = JpegComum.ZigZag;
                bool ovf = false;
                for (int bx = 0; bx < bw; bx++)
                {
                    Span<short> blk = a.AsSpan((by * bw + bx) * 64, 64);
                    for (int s = 0; s < 64; s++)
                    {
                        int v = blk[z[s]];
                        tmp[s] = (short)v;
                        // Values inside ±1023 pass at once; otherwise only the DC slot (s=0) may
                        // continue, up to ±2047, e.g. 1500 is accepted as DC but rejected at s=5.
                        if ((uint)(v + 1023) > 2046u)
                            ovf |= s > 0 || (uint)(v + 2047) > 4094u;
                    }
                    tmp.CopyTo(blk);
                }
                if (ovf)
                    Interlocked.Exchange(ref foraFaixa, 1);
            });
        }
        return foraFaixa == 0;
    }

    /// <summary>
    /// Máscara 64-bit dos significativos (|v| ≥ limiar): comparação genérica |v| > limiar-1,
    /// vetorizada com Vector256.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong Mascara(ReadOnlySpan<short> blk, int limiar)
    {
        // The loads are unchecked, so blk must hold at least 64 shorts; bit i of the result is set
        // when |blk[i]| ≥ limiar, e.g. limiar 4 marks -5 but not 3.
        ref short baseRef = ref MemoryMarshal.GetReference(blk);
        ulong m = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            var lim = Vector256.Create((short)(limiar - 1));
            for (int i = 0; i < 4; i++)
            {
                Vector256<short> v = Vector256.LoadUnsafe(in baseRef, (nuint)(i * 16));
                Vector256<short> ab = Vector256.Abs(v);
                Vector256<short> gt = Vector256.GreaterThan(ab, lim);
                // Each 256-bit compare yields 16 lane bits, placed at offsets 0, 16, 32 and 48 so
                // bit i matches coefficient i.
                m |= (ulong)Vector256.ExtractMostSignificantBits(gt) << (16 * i);
            }
        }
        else
        {
            var lim = Vector128.Create((short)(limiar - 1));
            for (int i = 0; i < 8; i++)
            {
                Vector128<short> v = Vector128.LoadUnsafe(in baseRef, (nuint)(i * 8));
                Vector128<short> ab = Vector128.Abs(v);
                Vector128<short> gt = Vector128.GreaterThan(ab, lim);
                m |= (ulong)Vector128.ExtractMostSignificantBits(gt) << (8 * i);
            }
        }
        return m;
    }

    /// <summary>Bits set de pos ∈ [a,b] (em 63 desloca completo).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong Faixa(int a, int b)
    {
        // An empty range gives 0, which the refinement code relies on when the last coded position
        // lies just before k.
        if (a > b)
            return 0;
        // Shifting 1UL by 64 would wrap to a shift of 0, so b ≥ 63 uses all ones; Faixa(1,5) is
        // 0x3F & ~0x1 = 0x3E, bits 1 through 5.
        ulong hi = b >= 63 ? ulong.MaxValue : (1UL << (b + 1)) - 1;
        ulong lo = (1UL << a) - 1;
        return hi & ~lo;
    }

    /// <summary>
    /// Comps holds component indices into cf.Comps, Ss..Se is the zigzag band, and Ah/Al are the
    /// previous and current successive-approximation bit positions.
    /// </summary>
    private readonly record struct Scan(int[] Comps, int Ss, int Se, int Ah, int Al);

    /// <summary>
    /// Writes SOI, optional JFIF and Adobe segments, one DQT with every table and the frame header;
    /// Huffman tables travel with each scan instead.
    /// </summary>
    private static byte[] Cabecalho(JpegCoeficientes cf, bool progressivo)
    {
        var w = new EscritorEntropia(1024);
        w.Marcador(0xD8);
        if (cf.Jfif)
        {
            w.Marcador(0xE0);
            // An APP0 length of 16 covers the length field, identifier, version, units, densities
            // and two zero thumbnail sizes.
            w.U16(16);
            w.Bytes("JFIF\0"u8);
            w.Byte((byte)(cf.JfifVersao >> 8));
            w.Byte((byte)cf.JfifVersao);
            w.Byte((byte)cf.JfifUnidade);
            w.U16(cf.JfifX);
            w.U16(cf.JfifY);
            w.Byte(0); // thumbnail
            w.Byte(0);
        }

        if (cf.Adobe >= 0)
        {
            // Length 14 with version 100 and zero flags, carrying the source transform byte that
            // decides YCbCr or YCCK.
            w.Marcador(0xEE);
            w.U16(14);
            w.Bytes("Adobe"u8);
            w.U16(100);
            w.U16(0);
            w.U16(0);
            w.Byte((byte)cf.Adobe);
        }

        // Components sharing a table id are written once, and the sorted map emits ids in
        // ascending order.
        var dqte = new SortedDictionary<int, ushort[]>();
        foreach (JpegCoefComp c in cf.Comps)
            dqte[c.Tq] = c.Quant;
        bool p16 = false;
        int tam = 2;
        foreach (ushort[] q in dqte.Values)
        {
            bool b16 = q.Any(v => v > 255);
            p16 |= b16;
            // Each table costs one id byte plus 64 or 128 values; two 8-bit tables give 2 + 65 +
            // 65 = 132.
            tam += 1 + (b16 ? 128 : 64);
        }

        w.Marcador(0xDB);
        w.U16(tam);
        foreach ((int idq, ushort[] q) in dqte)
        {
            bool b16 = q.Any(v => v > 255);
            // The high nibble 1 marks 16-bit entries, used as soon as any value exceeds 255.
            w.Byte((byte)((b16 ? 0x10 : 0) | idq));
            for (int k = 0; k < 64; k++)
            {
                // Tables are stored in natural order and written in zigzag order, as DQT requires.
                int vv = q[JpegComum.ZigZag[k]];
                if (b16)
                    w.U16(vv);
                else
                    w.Byte((byte)vv);
            }
        }

        int nc = cf.Comps.Length;
        // Progressive output uses SOF2; otherwise a 16-bit table forces SOF1 (extended), and only
        // all-8-bit tables get SOF0.
        w.Marcador(progressivo ? (byte)0xC2 : p16 ? (byte)0xC1 : (byte)0xC0);
        w.U16(8 + 3 * nc);
        w.Byte(8);
        w.U16(cf.Altura);
        w.U16(cf.Largura);
        w.Byte((byte)nc);
        foreach (JpegCoefComp c in cf.Comps)
        {
            w.Byte((byte)c.Id);
            w.Byte((byte)((c.H << 4) | c.V));
            w.Byte((byte)c.Tq);
        }

        return w.ToArray();
    }

    /// <summary>
    /// Saída dos passos de codificação: o codificador real e o dimensionador compartilham o
    /// roteiro; cada um fornece como materializa os (símbolo, bits extra).
    /// </summary>
    private interface ISaida
    {
        void Simbolo(int tab, int sym);
        void SimboloBits(int tab, int sym, int v, int n);
        void Bits(int v, int n);
    }

    /// <summary>
    /// Um scan reotimizável em paralelo (Contar depois Gravar) sobre os mesmos coeficientes.
    /// Cada scan monta suas próprias tabelas ótimas a partir das frequências que contou.
    /// </summary>
    private sealed class CodificadorScan
    {
        /// <summary>
        /// Cap on correction bits carried across an EOB run before that run is forced out.
        /// </summary>
        private const int MaxBitsCorrecao = 1000;

        private readonly JpegCoeficientes _cf;
        private readonly Scan _sc;
        private readonly int[] _tabComp;
        private readonly bool _progressivo;
        internal long TamanhoEstimado { get; private set; }

        /// <summary>
        /// Index is class×4 + table: 0–3 are DC tables and 4–7 AC, matching _codigos and the DHT
        /// selectors.
        /// </summary>
        internal readonly long[][] Freq = new long[8][];
        /// <summary>
        /// One-element array so the readonly Contador struct can add extra-bit counts that remain
        /// visible here.
        /// </summary>
        private readonly long[] _extra = new long[1];
        private readonly uint[][] _codigos = new uint[8][];
        /// <summary>
        /// Tables this scan defines in its DHT, in the order first built.
        /// </summary>
        private readonly List<(int Classe, int Sel, byte[] Bits, byte[] Vals)> _dht = [];
        /// <summary>
        /// DC predictors per position within the scan, not per image component.
        /// </summary>
        private readonly int[] _ultimoDc = new int[4];
        /// <summary>
        /// Pending correction bits for refinement; _be bits from the current EOB run come first,
        /// then the current block's bits.
        /// </summary>
        private readonly byte[] _correcao = new byte[MaxBitsCorrecao + 64];
        /// <summary>
        /// Blocks ending in EOB not yet emitted; written as one EOBRUN symbol.
        /// </summary>
        private int _eobrun;
        /// <summary>
        /// Number of correction bits held for the pending EOB run.
        /// </summary>
        private int _be;

        internal CodificadorScan(JpegCoeficientes cf, Scan sc, int[] tabComp, bool progressivo)
        {
            _cf = cf;
            _sc = sc;
            _tabComp = tabComp;
            _progressivo = progressivo;
            for (int t = 0; t < 8; t++)
                Freq[t] = new long[257];
        }

        /// <summary>
        /// Must run before Gravar, since it builds the code tables and DHT list that writing uses.
        /// </summary>
        internal void Contar()
        {
            Executar(new Contador(Freq, _extra));
            Scan sc = _sc;
            // DC tables are needed only for a first DC pass and AC tables only when the band
            // reaches past 0; a DC refinement scan needs neither and costs just its SOS.
            bool dc = sc.Ss == 0 && sc.Ah == 0;
            bool ac = sc.Se > 0;
            long bits = _extra[0];
            // Cabeçalho deste scan: SOS = 5 + 2×comps + 3; DHT = 4 + (17 + símbolos) por tabela.
            long head = 5 + 2 * sc.Comps.Length + 3;
            // SOS costs marker, length, count, 2 bytes per component and 3 trailing bytes; a
            // 3-component scan is 5 + 6 + 3 = 14.
            foreach (int ti in _tabComp)
                for (int cls = 0; cls < 2; cls++)
                {
                    int idx = cls * 4 + ti;
                    // Components that share a table build it once, so a scan with tab [0,1,1]
                    // makes at most two DC and two AC tables.
                    if (((cls == 0) ? dc : ac) && _codigos[idx] == null)
                    {
                        (byte[] Bits, byte[] Vals) ts = JpegEncoder.TabelaOtima(Freq[idx]);
                        byte[] bits2 = ts.Bits;
                        byte[] vals = ts.Vals;
                        uint[] cds = Codigos(bits2, vals);
                        _codigos[idx] = cds;
                        _dht.Add((cls, ti, bits2, vals));
                        // Entropy bits are frequency times code length for each symbol, added to
                        // the value bits already counted.
                        for (int s = 0; s < 256; s++)
                            bits += Freq[idx][s] * (cds[s] >> 16);
                    }
                }
            // One DHT marker and length (4 bytes) plus per table a class byte, 16 counts and its
            // symbols.
            if (_dht.Count > 0)
            {
                head += 4;
                foreach (var (_, _, _, v) in _dht)
                    head += 17 + v.Length;
            }
            // Stuffed 0x00 bytes are not counted, so this is a slightly low estimate.
            TamanhoEstimado = head + (bits + 7) / 8;
        }

        /// <summary>
        /// Emits this scan's DHT and SOS, then replays Executar with the tables from Contar and
        /// pads the last byte.
        /// </summary>
        internal byte[] Gravar()
        {
            Scan sc = _sc;
            bool dc = sc.Ss == 0 && sc.Ah == 0;
            bool ac = sc.Se > 0;
            // Capacity adds about 1/64 plus 1 KiB of headroom for stuffing and headers, capped
            // below 2^30; the writer still grows if that is short.
            var s = new EscritorEntropia((int)Math.Min((1L << 30) - 1, TamanhoEstimado + TamanhoEstimado / 64 + 1024));
            if (_dht.Count > 0)
            {
                int len = 2;
                foreach (var (_, _, _, v) in _dht)
                    len += 17 + v.Length;
                s.Marcador(0xC4);
                s.U16(len);
                foreach ((int classe, int sel, byte[] bits, byte[] vals) in _dht)
                {
                    s.Byte((byte)((classe << 4) | sel));
                    s.Bytes(bits);
                    s.Bytes(vals);
                }
            }

            int cc = sc.Comps.Length;
            s.Marcador(0xDA);
            s.U16(6 + 2 * cc);
            s.Byte((byte)cc);
            for (int k = 0; k < cc; k++)
            {
                int ti = _tabComp[k];
                // Progressive AC scans name DC table 0 and DC-only scans name AC table 0, since
                // those selectors are unused in such scans.
                int ta = (dc || !_progressivo) ? ti : 0;
                int tb = ac ? ti : 0;
                s.Byte((byte)_cf.Comps[sc.Comps[k]].Id);
                s.Byte((byte)((ta << 4) | tb));
            }

            s.Byte((byte)sc.Ss);
            s.Byte((byte)sc.Se);
            s.Byte((byte)((sc.Ah << 4) | sc.Al));
            // Header bytes go out before any entropy bit, so raw Byte writes never mix with
            // pending bits.
            Executar(new Gravador(s, _codigos));
            s.Descarregar();
            return s.ToArray();
        }

        /// <summary>
        /// Magnitude category: NBits(0)=0, NBits(5)=3, NBits(1023)=10.
        /// </summary>
        private static int NBits(int v) => 32 - BitOperations.LeadingZeroCount((uint)v);

        /// <summary>Percorre o scan alimentando a saída (símbolos e bits extra).</summary>
        private void Executar<T>(T s) where T : struct, ISaida
        {
            // Clearing predictors and run state makes the counting and writing passes walk
            // identical symbol sequences.
            Array.Clear(_ultimoDc);
            _eobrun = 0;
            _be = 0;
            Scan sc = _sc;
            // Modes: 0 sequential 0–63, 1 first DC pass, 2 DC refinement, 3 first AC pass, 4 AC
            // refinement.
            int m = sc.Ss == 0
                ? (sc.Se == 63 ? 0 : sc.Ah == 0 ? 1 : 2)
                : (sc.Ah == 0 ? 3 : 4);
            JpegCoefComp[] cs = _cf.Comps;
            if (sc.Comps.Length > 1)
            {
                // MCU order visits each component's V×H blocks row by row; for H=V=2, BwA=8, my=1,
                // mx=2, v=1, h=0 the block is row 3, column 4, offset (3×8+4)×64.
                for (int my = 0; my < _cf.McusY; my++)
                for (int mx = 0; mx < _cf.McusX; mx++)
                for (int j = 0; j < sc.Comps.Length; j++)
                {
                    JpegCoefComp cc = cs[sc.Comps[j]];
                    for (int v = 0; v < cc.V; v++)
                    for (int h = 0; h < cc.H; h++)
                        Bloco(ref s, m, j, cc.Coefs, ((my * cc.V + v) * cc.BwA + mx * cc.H + h) * 64);
                }
            }
            else
            {
                // Single-component scans cover only the real Bw×Bh blocks, striding rows by the
                // padded width BwA.
                JpegCoefComp cc = cs[sc.Comps[0]];
                for (int by = 0; by < cc.Bh; by++)
                {
                    int off = by * cc.BwA * 64;
                    switch (m)
                    {
                        case 0:
                            for (int bx = 0; bx < cc.Bw; bx++, off += 64)
                                Sequencial(ref s, 0, cc.Coefs, off);
                            break;
                        case 1:
                            for (int bx = 0; bx < cc.Bw; bx++, off += 64)
                                DcInicial(ref s, 0, cc.Coefs, off);
                            break;
                        case 2:
                            for (int bx = 0; bx < cc.Bw; bx++, off += 64)
                                s.Bits(cc.Coefs[off] >> sc.Al, 1);
                            break;
                        case 3:
                            for (int bx = 0; bx < cc.Bw; bx++, off += 64)
                                AcInicial(ref s, cc.Coefs, off);
                            break;
                        default:
                            for (int bx = 0; bx < cc.Bw; bx++, off += 64)
                                AcRefino(ref s, cc.Coefs, off);
                            break;
                    }
                }
            }

            // A run left open by the last blocks must still be written before the scan ends.
            EmitirEobrun(ref s);
        }

        /// <summary>
        /// Routes one block of an interleaved scan to the encoder for the scan's mode.
        /// </summary>
        private void Bloco<T>(ref T s, int modo, int j, short[] a, int off) where T : struct, ISaida
        {
            switch (modo)
            {
                case 0:
                    Sequencial(ref s, j, a, off);
                    break;
                case 1:
                    DcInicial(ref s, j, a, off);
                    break;
                case 2:
                    s.Bits(a[off] >> _sc.Al, 1);
                    break;
                case 3:
                    AcInicial(ref s, a, off);
                    break;
                default:
                    AcRefino(ref s, a, off);
                    break;
            }
        }

        /// <summary>
        /// Encodes one sequential block: a DC difference against this position's predictor, then
        /// zero-run/size AC symbols with ZRL and EOB.
        /// </summary>
        private void Sequencial<T>(ref T s, int j, short[] a, int off) where T : struct, ISaida
        {
            int ti = _tabComp[j];
            int dcv = a[off];
            int diff = dcv - _ultimoDc[j];
            _ultimoDc[j] = dcv;
            // Negative values send the low n bits of value-1; diff = -3 gives n=2 and va = -4,
            // whose low bits are 00.
            int va = diff, adif = diff;
            if (adif < 0)
            {
                adif = -adif;
                va--;
            }

            int n = NBits(adif);
            // A difference above 11 bits cannot be coded and aborts the whole transcode.
            if (n > 11)
                throw new InvalidDataException("Coeficiente DC fora da faixa.");
            s.SimboloBits(ti, n, va, n);
            Span<short> z = a.AsSpan(off, 64);
            int tac = 4 + ti;
            int r = 0;

            // AC por máscara vetorizada + TrailingZeroCount: só os significativos.
            for (ulong o = Mascara(z, 1) & ~1UL; o != 0; o &= o - 1)
            {
                // Set bits come in ascending order, skipping the DC bit, so k is the next nonzero
                // zigzag position.
                int k = BitOperations.TrailingZeroCount(o);
                // Previous nonzero at 2 and next at 20 give rr=17, one ZRL (16 zeros), then a
                // symbol with run 1.
                int rr = k - r - 1;
                for (; rr > 15; rr -= 16)
                    s.Simbolo(tac, 0xF0);
                int va2 = z[k];
                int adif2 = va2;
                if (va2 < 0)
                {
                    va2 = -va2;
                    adif2--;
                }

                n = NBits(va2);
                s.SimboloBits(tac, (rr << 4) + n, adif2, n);
                r = k;
            }

            // EOB is needed only when the last nonzero is before position 63.
            if (r < 63)
                s.Simbolo(tac, 0);
        }

        /// <summary>
        /// First DC pass sends the point-transformed DC, e.g. Al=1 turns -5 into -3, then codes its
        /// difference like sequential.
        /// </summary>
        private void DcInicial<T>(ref T s, int j, short[] a, int off) where T : struct, ISaida
        {
            int dcv = a[off] >> _sc.Al;
            int diff = dcv - _ultimoDc[j];
            _ultimoDc[j] = dcv;
            int va = diff, adif = diff;
            if (adif < 0)
            {
                adif = -adif;
                va--;
            }

            int n = NBits(adif);
            if (n > 11)
                throw new InvalidDataException("Coeficiente DC fora da faixa.");
            s.SimboloBits(_tabComp[j], n, va, n);
        }

        /// <summary>
        /// First AC pass over Ss..Se for one component; blocks with nothing left in the band just
        /// grow the EOB run.
        /// </summary>
        private void AcInicial<T>(ref T s, short[] a, int off) where T : struct, ISaida
        {
            // Progressive AC scans have one component, so the table is always _tabComp[0].
            int tac = 4 + _tabComp[0];
            int al = _sc.Al;
            int se = _sc.Se;
            // Starting at Ss-1 makes the first run count from the band start.
            int r = _sc.Ss - 1;
            Span<short> z = a.AsSpan(off, 64);
            for (ulong o = Mascara(z, 1 << al) & Faixa(_sc.Ss, se); o != 0; o &= o - 1)
            {
                int k = BitOperations.TrailingZeroCount(o);
                int rr = k - r - 1;
                int c1 = z[k];
                int va;
                if (c1 < 0)
                {
                    // Magnitude is shifted before negation, and the value bits are its complement;
                    // -7 at Al=2 gives 1 and bits 0.
                    c1 = -c1 >> al;
                    va = ~c1;
                }
                else
                {
                    c1 >>= al;
                    va = c1;
                }

                // A pending run must precede this block's first coefficient in the stream.
                if (_eobrun > 0)
                    EmitirEobrun(ref s);
                for (; rr > 15; rr -= 16)
                    s.Simbolo(tac, 0xF0);
                int n = NBits(c1);
                s.SimboloBits(tac, (rr << 4) + n, va, n);
                r = k;
            }

            // At 0x7FFF the run is flushed, since larger runs exceed the 14 extra bits an EOBRUN
            // symbol can hold.
            if (r < se)
            {
                _eobrun++;
                if (_eobrun == 0x7FFF)
                    EmitirEobrun(ref s);
            }
        }

        /// <summary>
        /// AC refinement: coefficients first nonzero at this Al are coded with a sign bit, and
        /// earlier ones send one correction bit buffered until the next symbol.
        /// </summary>
        private void AcRefino<T>(ref T s, short[] a, int off) where T : struct, ISaida
        {
            int tac = 4 + _tabComp[0];
            int al = _sc.Al;
            int ss = _sc.Ss;
            int se = _sc.Se;
            Span<short> z = a.AsSpan(off, 64);
            ulong fx = Faixa(ss, se);
            // sig: band positions nonzero after this pass, |v| ≥ 2^Al.
            ulong sig = Mascara(z, 1 << al) & fx;
            // newly: positions whose magnitude is exactly 1 after the shift, that is, becoming
            // nonzero in this pass.
            ulong newly = sig & ~Mascara(z, 2 << al);
            // zero: band positions still zero; only these count toward runs, while earlier nonzero
            // ones are skipped.
            ulong zero = ~sig & fx;
            // Position of the last newly coefficient; with none, hi=0 and no ZRL can be emitted
            // since k ≥ Ss ≥ 1.
            int hi = newly == 0 ? 0 : 63 - BitOperations.LeadingZeroCount(newly);
            int lastNonzero = ss - 1;
            int accumulatedZeroRun = 0;
            int nc = 0;
            int be = _be;
            for (ulong o = sig; o != 0; o &= o - 1)
            {
                int k = BitOperations.TrailingZeroCount(o);
                // Zeros since the last coded coefficient, minus those already sent as ZRLs.
                int z0 = BitOperations.PopCount(zero & Faixa(lastNonzero + 1, k - 1)) - accumulatedZeroRun;
                // ZRLs are sent only while a newly coefficient still follows; trailing zeros fold
                // into the EOB run instead.
                while (z0 > 15 && k <= hi)
                {
                    EmitirEobrun(ref s);
                    s.Simbolo(tac, 0xF0);
                    z0 -= 16;
                    accumulatedZeroRun += 16;
                    BitsCorrecao(ref s, be, nc);
                    be = 0;
                    nc = 0;
                }

                int c1 = z[k];
                // Stored at be+nc so the block's bits sit after those owed to the open EOB run.
                if ((newly >> k & 1UL) == 0)
                    _correcao[be + nc++] = (byte)(((c1 < 0 ? -c1 : c1) >> al) & 1);
                else
                {
                    // The open run and its bits are written first, then the symbol and sign, then
                    // this block's buffered corrections.
                    EmitirEobrun(ref s);
                    s.SimboloBits(tac, (z0 << 4) + 1, c1 >= 0 ? 1 : 0, 1);
                    BitsCorrecao(ref s, be, nc);
                    be = 0;
                    nc = 0;
                    lastNonzero = k;
                    accumulatedZeroRun = 0;
                }
            }

            // Leftover zeros or buffered corrections make this block join the EOB run, its bits
            // already at _correcao[_be..].
            if (BitOperations.PopCount(zero & Faixa(lastNonzero + 1, se)) - accumulatedZeroRun > 0 || nc > 0)
            {
                _eobrun++;
                _be += nc;
                // Flushing above 937 bits keeps room for another block's up to 63 bits in the
                // 1064-byte buffer.
                if (_eobrun == 0x7FFF || _be > MaxBitsCorrecao - 63)
                    EmitirEobrun(ref s);
            }
        }

        /// <summary>
        /// Counting needs only the number of bits, so the buffer is not read; the type test is
        /// fixed per struct instantiation.
        /// </summary>
        private void BitsCorrecao<T>(ref T s, int ini, int n) where T : struct, ISaida
        {
            if (typeof(T) == typeof(Contador))
            {
                _extra[0] += n;
                return;
            }

            for (int i = 0; i < n; i++)
                s.Bits(_correcao[ini + i], 1);
        }

        /// <summary>
        /// Writes the EOBRUN symbol and then all correction bits held for the run, and resets both
        /// counters.
        /// </summary>
        private void EmitirEobrun<T>(ref T s) where T : struct, ISaida
        {
            if (_eobrun == 0)
                return;
            // Category is the bit length minus one; a run of 5 (101) gives symbol 0x20 and bits
            // 01, and a run of 1 gives symbol 0x00.
            int n = NBits(_eobrun) - 1;
            if (n > 14)
                throw new InvalidOperationException("EOBRUN excessivo.");
            s.SimboloBits(4 + _tabComp[0], n << 4, _eobrun, n);
            _eobrun = 0;
            BitsCorrecao(ref s, 0, _be);
            _be = 0;
        }
    }

    /// <summary>Escritor de bytes do segmento de entropia com byte-stuffing (em bloco quando possível).</summary>
    internal sealed class EscritorEntropia
    {
        /// <summary>
        /// Output bytes; only the first _n are valid.
        /// </summary>
        private byte[] _b;
        private int _n;
        /// <summary>
        /// Bit accumulator whose low _nb bits are pending, most significant first.
        /// </summary>
        private ulong _acc;
        private int _nb;

        internal EscritorEntropia(int cap) => _b = new byte[cap];

        /// <summary>
        /// Growth at least doubles, so repeated small writes cost amortized constant time.
        /// </summary>
        private void Garantir(int extra)
        {
            if (_n + extra > _b.Length)
                Array.Resize(ref _b, Math.Max(_b.Length * 2, _n + extra + 1024));
        }

        /// <summary>
        /// Raw byte without stuffing, for headers written while no entropy bits are pending.
        /// </summary>
        internal void Byte(byte v)
        {
            Garantir(1);
            _b[_n++] = v;
        }

        internal void Bytes(ReadOnlySpan<byte> v)
        {
            Garantir(v.Length);
            v.CopyTo(_b.AsSpan(_n));
            _n += v.Length;
        }

        internal void U16(int v)
        {
            Byte((byte)(v >> 8));
            Byte((byte)v);
        }

        internal void Marcador(byte m)
        {
            Byte(0xFF);
            Byte(m);
        }

        // Esvaziamento do buffer de bits em bloco de 4 bytes quando nenhum deles é 0xFF (evita byte-stuffing byte a byte)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Put(int code, int size)
        {
            // _nb stays below 32 between calls and one Put adds at most 16+16 bits, so up to 63
            // bits fit in the 64-bit accumulator.
            _acc = (_acc << size) | (uint)code;
            _nb += size;
            if (_nb >= 32)
                Esvaziar();
        }

        private void Esvaziar()
        {
            // 16 bytes cover the worst case: seven bytes from 63 bits, each possibly followed by a
            // stuffed zero.
            Garantir(16);
            if (_nb >= 32)
            {
                uint w = (uint)(_acc >> (_nb - 32));
                uint ip = ~w;
                // Zero-byte test on ~w: a zero byte there means w contains 0xFF, e.g. 0x12FF3456,
                // and then every byte goes through stuffing.
                bool hasZero = ((ip - 0x01010101u) & ~ip & 0x80808080u) != 0;
                if (!hasZero)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(_b.AsSpan(_n, 4), w);
                    _n += 4;
                    _nb -= 32;
                }
            }
            // Each 0xFF data byte is followed by 0x00 so it is not read as a marker.
            while (_nb >= 8)
            {
                _nb -= 8;
                byte by = (byte)(_acc >> _nb);
                _b[_n++] = by;
                if (by == 0xFF)
                    _b[_n++] = 0;
            }
        }

        internal void Descarregar()
        {
            // Completa o último byte com bits 1 (padding padrão do JPEG).
            int p = (8 - (_nb & 7)) & 7;
            // Padding completes the last byte with ones: 13 pending bits need p = 3 bits 111, and
            // 16 bits need none.
            if (p > 0)
                Put((1 << p) - 1, p);
            Esvaziar(); // restantes < 32 bits: só byte a byte
            _acc = 0;
            _nb = 0;
        }

        internal byte[] ToArray() => _b.AsSpan(0, _n).ToArray();
    }

    /// <summary>Tabela de Huffman canônica → (código, comprimento) por símbolo.</summary>
    internal static uint[] Codigos(byte[] bits, byte[] vals)
    {
        // Symbols absent from vals keep 0, meaning length 0.
        var c = new uint[256];
        int code = 0, k = 0;
        for (int l = 1; l <= 16; l++)
        {
            for (int i = 0; i < bits[l - 1]; i++)
            {
                // Length in the high 16 bits and code in the low 16, the layout Gravador and
                // Contar read.
                c[vals[k]] = (uint)((l << 16) | code);
                k++;
                code++;
            }

            // Canonical step between lengths: two codes of length 2 (00, 01) leave code 2, shifted
            // to 4, so the next length-3 code is 100.
            code <<= 1;
        }

        return c;
    }
}
