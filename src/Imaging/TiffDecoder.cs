/*
 * Decodes a whole TIFF file held in memory into a list of pages, each carrying either a 1-bit
 * Bitonal image or a Bitmap, plus DPI and orientation. Decode copies the input into a Leitor.
 * Paginas reads the byte order from the header, which every U16/U32 read depends on, walks the IFD
 * chain into one tag dictionary per directory, and calls Pagina for each page it keeps. Pagina
 * pulls each strip or tile through Fatia and Decodificar, or through the JPEG decoder for
 * Compression=7, and copies it into the page raster. The static helpers (PackBits, Lzw, Inflar,
 * Preditor, bit reversal) are the decompression and predictor stages.
 */
using System.IO.Compression;

namespace Talvibex.Core.Imaging;

/// <summary>
/// Leitor de TIFF: bi-nível, escala de cinza, RGB, paleta e CMYK, de 1 a 16 bits por amostra.
/// Aceita as compressões sem perda usadas no dia a dia e JPEG (Compression=7), em tiras ou ladrilhos (tiles), com planos de cor juntos ou em bloco.
/// Multi-página: sub-imagens marcadas como resolução reduzida só entram quando não há outra página.
/// </summary>
public static partial class TiffDecoder
{
    /// <summary>
    /// Builds the InvalidDataException the reader throws for structural problems, with a common
    /// prefix on the message.
    /// </summary>
    private static InvalidDataException Erro(string m) =>
        new("TIFF corrompido: " + m);

    /// <summary>
    /// Exceptions for which Falhas.Interna returns true are rethrown as the result of
    /// Falhas.Corrompido("TIFF", ex); other exceptions propagate unchanged.
    /// </summary>
    public static IReadOnlyList<TiffPage> Decode(ReadOnlySpan<byte> data)
    {
        try
        {
            // The span is copied to an array because a ReadOnlySpan cannot be stored in a class
            // field.
            var l = new Leitor(data.ToArray());
            return l.Paginas();
        }
        catch (Exception ex) when (Falhas.Interna(ex)) { throw Falhas.Corrompido("TIFF", ex); }
    }

    // JPEGTables (tag 347): as tabelas compartilhadas vêm à parte. Junta as tabelas (sem o EOI final) com os dados do bloco (sem o SOI inicial).
    private static byte[] JuntarTabelas(byte[] tabelas, byte[] bloco)
    {
        // The block comes back unchanged when there are no tables (tag absent gives null), the
        // tables are shorter than 4 bytes, or the block does not start with the SOI marker FF D8.
        if (tabelas == null || tabelas.Length < 4 || bloco.Length < 2
            || bloco[0] != 0xFF || bloco[1] != 0xD8) return bloco;
        int n = tabelas.Length;
        // The trailing EOI marker FF D9 is dropped only when it is actually present.
        if (tabelas[n - 2] == 0xFF && tabelas[n - 1] == 0xD9) n -= 2;
        // Example: 10 bytes of tables ending in FF D9 give n = 8, and a 100-byte block gives 8 +
        // 98 = 106 bytes: the tables, then the block from just after its SOI.
        var r = new byte[n + bloco.Length - 2];
        Array.Copy(tabelas, r, n);
        Array.Copy(bloco, 2, r, n, bloco.Length - 2);
        return r;
    }

    /// <summary>
    /// Lookup table mapping each byte to its bit-reversed value, e.g. 0x01 → 0x80 and 0x06
    /// (00000110) → 0x60 (01100000). InverterBits uses it.
    /// </summary>
    private static readonly byte[] Reverso = CriarReverso();
    private static byte[] CriarReverso()
    {
        var t = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            int r = 0;
            // Bit b of i becomes bit 7 − b of the result.
            for (int b = 0; b < 8; b++) if ((i & (1 << b)) != 0) r |= 0x80 >> b;
            t[i] = (byte)r;
        }
        return t;
    }

    /// <summary>
    /// Returns a new array and leaves the input untouched.
    /// </summary>
    private static byte[] InverterBits(byte[] s)
    {
        var r = new byte[s.Length];
        for (int i = 0; i < s.Length; i++) r[i] = Reverso[s[i]];
        return r;
    }

    /// <summary>
    /// One IFD entry: Tipo is the TIFF field type code, Contagem the number of values, and Pos the
    /// absolute file offset of the first value, whether inline in the entry or at the offset it
    /// points to.
    /// </summary>
    private readonly struct Entrada
    {
        public readonly int Tipo;
        public readonly long Contagem, Pos;
        public Entrada(int t, long c, long p) { Tipo = t; Contagem = c; Pos = p; }
    }

    // Deflate no padrão TIFF: zlib (RFC 1950). Um erro de descompactação deixa zero nos trechos faltantes, o que dá para continuar lendo.
    private static byte[] Inflar(byte[] src, int esperado)
    {
        // Stream.Read may return fewer bytes than asked, so reading loops until esperado bytes are
        // filled or Read returns 0. Decompressed data beyond esperado is never read.
        var r = new byte[esperado];
        int pos = 0;
        try
        {
            using var z = new ZLibStream(new MemoryStream(src), CompressionMode.Decompress);
            while (pos < esperado)
            {
                int n = z.Read(r, pos, esperado - pos);
                if (n <= 0) break;
                pos += n;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException) { /* mantém o que deu pra ler */ }
        return r;
    }

    /// <summary>
    /// PackBits: the header byte read as signed n means copy the next n+1 bytes literally (0..127),
    /// repeat the next byte 1−n times (−1..−127), or nothing (−128). Example: FE AA gives n = −2,
    /// so AA is written 3 times. Decoding stops when the source runs out or the destination is
    /// full.
    /// </summary>
    private static void PackBits(byte[] s, byte[] d)
    {
        int si = 0, di = 0;
        while (si < s.Length && di < d.Length)
        {
            int n = (sbyte)s[si++];
            if (n >= 0)
            {
                // A literal run is clipped both to the source bytes left and to the destination
                // space left.
                int c = Math.Min(Math.Min(n + 1, s.Length - si), d.Length - di);
                Array.Copy(s, si, d, di, c);
                si += n + 1;
                di += c;
            }
            else if (n != -128)
            {
                // A repeat header at the very end of the input, with no value byte after it, ends
                // decoding.
                if (si >= s.Length) break;
                byte v = s[si++];
                int c = Math.Min(1 - n, d.Length - di);
                d.AsSpan(di, c).Fill(v);
                di += c;
            }
        }
    }

    // LZW do TIFF: códigos de 9 a 12 bits, MSB primeiro, com a largura trocando um código antes. 
    // O formato antigo (primeiro byte 0 e bit 0 do segundo ligado) lê os bits LSB primeiro e troca a largura sem esse atraso.
    private static void Lzw(byte[] s, byte[] d)
    {
        bool antigo = s.Length >= 2 && s[0] == 0 && (s[1] & 1) != 0;
        const int MAX = 4096;
        // Dictionary as linked strings: prefix points to the previous code (−1 for single bytes),
        // sufixo is the last byte, first the first byte and tam the length. Codes 256 (clear) and
        // 257 (end) are reserved, so new entries start at 258.
        var prefix = new short[MAX]; var sufixo = new byte[MAX]; var first = new byte[MAX]; var tam = new int[MAX];
        for (int i = 0; i < 256; i++) { sufixo[i] = first[i] = (byte)i; tam[i] = 1; prefix[i] = -1; }
        int bits = 9, next = 258, prev = -1, di = 0;
        // bp is the bit read position and fim the total bit count. atraso 1 widens codes when next
        // reaches 2^bits − 1, and atraso 0 when it reaches 2^bits. Example with atraso 1: once
        // next becomes 511, bits goes from 9 to 10.
        long bp = 0, fim = (long)s.Length * 8, atraso = antigo ? 0 : 1;
        while (di < d.Length)
        {
            // Decoding stops when fewer bits remain than one full code needs.
            if (bp + bits > fim) break;
            int code = 0;
            if (antigo) { for (int k = 0; k < bits; k++) { if ((s[(int)(bp >> 3)] & (1 << (int)(bp & 7))) != 0) code |= 1 << k; bp++; } }
            else
            {
                int byte0 = (int)(bp >> 3), bit = (int)(bp & 7);
                // Three bytes (24 bits) are always enough, because bit is at most 7 and bits at
                // most 12. Example: bit = 3 and bits = 9 shift right by 24 − 3 − 9 = 12 and mask
                // with 0x1FF. Bytes past the end read as zero.
                int acc = (s[byte0] << 16) | (byte0 + 1 < s.Length ? s[byte0 + 1] << 8 : 0)
                          | (byte0 + 2 < s.Length ? s[byte0 + 2] : 0);
                code = (acc >> (24 - bit - bits)) & ((1 << bits) - 1);
                bp += bits;
            }
            // Clear resets the width and the next free code and forgets prev, so the following
            // code must be a plain byte.
            if (code == 256) { bits = 9; next = 258; prev = -1; continue; }
            if (code == 257) break;
            if (prev < 0)
            {
                // Right after a clear or at the start, only a literal byte is valid; any other
                // code ends decoding.
                if (code > 255) break;
                d[di++] = (byte)code; prev = code; continue;
            }
            int n, firstByte;
            // A known code's string is written backwards from its last byte by following the
            // prefix chain. Positions past d are skipped, but di still advances by the full
            // length, which ends the loop.
            if (code < next)
            {
                int len = tam[code], c = code;
                for (int k = len - 1; k >= 0; k--)
                {
                    if (di + k < d.Length) d[di + k] = sufixo[c];
                    c = prefix[c]; if (c < 0 && k > 0) break;
                }
                di += len; firstByte = first[code];
            }
            else if (code == next)
            {
                // The code being defined right now (KwKwK): its string is prev's string followed
                // by prev's first byte.
                int pl = tam[prev], c = prev;
                for (int k = pl - 1; k >= 0; k--)
                {
                    if (di + k < d.Length) d[di + k] = sufixo[c];
                    c = prefix[c]; if (c < 0 && k > 0) break;
                }
                di += pl;
                if (di < d.Length) d[di] = first[prev]; di++;
                firstByte = first[prev];
            }
            else break;

            // The dictionary stops growing at 4096 entries; codes keep being read at 12 bits until
            // a clear code arrives.
            if (next < MAX)
            {
                // New entry = prev's string plus the first byte of the string just emitted, one
                // byte longer than prev.
                prefix[next] = (short)prev; sufixo[next] = (byte)firstByte; first[next] = first[prev]; tam[next] = tam[prev] + 1;
                next++;
                if (next >= (1 << bits) - atraso && bits < 12) bits++;
            }
            prev = code;
        }
    }

    // Preditor horizontal (TIFF 6, tag 317): em vez do valor da amostra, o que vai no arquivo é a diferença para a amostra ao lado (no mesmo canal).
    private static void Preditor(byte[] r, int w, int linhas, int bps, int ns, int bytesLinha, bool le)
    {
        // 8 bits: each byte from the second pixel on adds the byte ns positions back, which turns
        // the differences into values again. Example with ns = 3: 10,20,30,5,5,5 becomes
        // 10,20,30,15,25,35. Byte arithmetic wraps modulo 256.
        if (bps == 8)
        {
            for (int l = 0; l < linhas; l++)
            {
                // Rows start at multiples of bytesLinha, and only the first w·ns samples of each
                // row are touched.
                int o = l * bytesLinha;
                for (int x = ns; x < w * ns; x++) r[o + x] += r[o + x - ns];
            }
            return;
        }
        if (bps == 16)
        {
            for (int l = 0; l < linhas; l++)
            {
                int o = l * bytesLinha;
                for (int x = ns; x < w * ns; x++)
                {
                    int i = o + 2 * x, p = o + 2 * (x - ns);
                    // 16 bits: each sample is rebuilt in the file's byte order, summed modulo
                    // 65536 with its neighbour, and written back in the same order.
                    int cur = le ? (r[i] | r[i + 1] << 8) : (r[i] << 8 | r[i + 1]);
                    int prev = le ? (r[p] | r[p + 1] << 8) : (r[p] << 8 | r[p + 1]);
                    cur = (cur + prev) & 0xFFFF;
                    if (le) { r[i] = (byte)cur; r[i + 1] = (byte)(cur >> 8); }
                    else { r[i] = (byte)(cur >> 8); r[i + 1] = (byte)cur; }
                }
            }
            return;
        }
        // Any other depth, including 1, 2 and 4 bits, is rejected here.
        throw new NotSupportedException($"Preditor horizontal com {bps} bits não é suportado.");
    }

    // Leitor do TIFF: interpreta a estrutura (IFDs, tags, tipos de dado) e, para cada página, deixa pronta uma imagem de 1 bit (bi-nível) ou um bitmap comum. 
    // A maior parte da complexidade está na variedade de combinações que o formato permite.
    private sealed partial class Leitor
    {
        /// <summary>
        /// _d is the whole file. _le is set by Paginas from the header and decides how U16/U32
        /// read, so Paginas must run before any other read.
        /// </summary>
        private readonly byte[] _d;
        private bool _le;

        public Leitor(byte[] d) { _d = d; }

        /// <summary>
        /// Per-page values passed by ref to Fatia and Decodificar: Offs and Conts are the strip or
        /// tile offsets and byte counts, and BytesLinhaChunk is the byte length of one row of one
        /// chunk.
        /// </summary>
        private struct Contexto
        {
            public long[] Offs, Conts;
            public long BytesLinhaChunk;
            public int Fill, Comp, Cw, T4, Pred, Bps, Planar, Spp;
        }

        /// <summary>
        /// Reads outside the file throw Erro instead of an index exception.
        /// </summary>
        private int U16(long o)
        {
            if (o < 0 || o + 2 > _d.Length) throw Erro("leitura fora do arquivo.");
            // Example: bytes 2A 00 give 42 when little-endian and 0x2A00 = 10752 when big-endian.
            return _le ? _d[o] | _d[o + 1] << 8 : _d[o] << 8 | _d[o + 1];
        }
        private uint U32(long o)
        {
            if (o < 0 || o + 4 > _d.Length) throw Erro("leitura fora do arquivo.");
            return _le ? (uint)(_d[o] | _d[o + 1] << 8 | _d[o + 2] << 16 | _d[o + 3] << 24)
                       : (uint)(_d[o] << 24 | _d[o + 1] << 16 | _d[o + 2] << 8 | _d[o + 3]);
        }

        /// <summary>
        /// Bytes per value for each TIFF field type. Unknown types give 0, and Paginas skips those
        /// entries.
        /// </summary>
        private static int TamanhoTipo(int t) => t switch
        {
            1 or 2 or 6 or 7 => 1, // BYTE, ASCII, SBYTE, UNDEFINED
            3 or 8 => 2,           // SHORT, SSHORT
            4 or 9 or 11 or 13 => 4, // LONG, SLONG, FLOAT, IFD
            5 or 10 or 12 => 8,    // RATIONAL, SRATIONAL, DOUBLE
            _ => 0,
        };

        // Primeira passagem: varre todos os IFDs (cabeçalho de diretório de um TIFF), lê cada tag em um dicionário por página e devolve as páginas principais. 
        // Sub-imagens do tipo reduced-resolution (FE bit 0 = 1) são miniaturas de outra imagem, então não viram páginas; só entram se não houver nenhuma página principal. 
        // Um IFD já visitado encerra a varredura.
        public List<TiffPage> Paginas()
        {
            // The header needs 8 bytes: the byte-order mark, the version number and the first IFD
            // offset.
            if (_d.Length < 8) throw Erro("arquivo curto.");
            if (_d[0] == 'I' && _d[1] == 'I') _le = true;
            else if (_d[0] == 'M' && _d[1] == 'M') _le = false;
            else throw Erro("cabeçalho inválido.");
            // 42 is classic TIFF; 43 (BigTIFF) gets its own NotSupportedException.
            int magic = U16(2);
            if (magic == 43) throw new NotSupportedException("BigTIFF não é suportado.");
            if (magic != 42) throw Erro("versão inválida.");

            long primeiro = U32(4);
            var visitados = new HashSet<long>();
            var principais = new List<TiffPage>();
            var miniaturas = new List<Dictionary<int, Entrada>>();
            long off = primeiro;
            // The chain ends at offset 0 or after 65536 distinct IFDs.
            while (off != 0 && visitados.Count < 65536)
            {
                // A bad or repeated offset quietly ends the chain once at least one IFD was read.
                // Only at the first IFD is it an error.
                if (off < 8 || off + 2 > _d.Length || !visitados.Add(off))
                {
                    if (principais.Count + miniaturas.Count > 0) break;
                    throw Erro("deslocamento de IFD inválido.");
                }
                int n = U16(off);
                var tags = new Dictionary<int, Entrada>();
                for (int i = 0; i < n; i++)
                {
                    // Each entry is 12 bytes: tag, type, count and value-or-offset. An entry that
                    // would run past the end of the file cuts the directory short.
                    long p = off + 2 + i * 12;
                    if (p + 12 > _d.Length) break;
                    int tag = U16(p), tipo = U16(p + 2);
                    long count = U32(p + 4);
                    int tam = TamanhoTipo(tipo);
                    if (tam == 0) continue;
                    // Values of 4 bytes or fewer sit inline in the entry's last 4 bytes. Example:
                    // 2 SHORTs (4 bytes) are inline, while 3 SHORTs (6 bytes) are read from the
                    // offset field.
                    long bytes = tam * count;
                    long valPos = bytes <= 4 ? p + 8 : U32(p + 8);
                    // Entries whose data would fall outside the file are dropped, so later lookups
                    // see the tag as absent and defaults apply.
                    if (valPos + bytes > _d.Length || valPos < 0) continue;
                    // If a tag repeats within one IFD, the last entry wins.
                    tags[tag] = new Entrada(tipo, count, valPos);
                }
                // The next IFD offset follows the entries. If it does not fit inside the file, the
                // chain ends.
                off = 2 + off + n * 12 + 4 <= _d.Length ? U32(2 + off + n * 12) : 0;

                // Pagina runs right away for main directories, so an exception while building any
                // main page aborts the whole call.
                bool miniatura = (Int(tags, 254, 0) & 1) != 0;
                if (miniatura) miniaturas.Add(tags);
                else principais.Add(Pagina(tags));
            }
            if (principais.Count == 0) foreach (var m in miniaturas) principais.Add(Pagina(m));
            if (principais.Count == 0) throw Erro("nenhuma página.");
            return principais;
        }

        /// <summary>
        /// Returns every value of the tag widened to long, or an empty array when the tag is
        /// missing. The count cap limits the allocation. Rationals become the truncated integer
        /// quotient (0 when the denominator is 0), and float or double values give 0.
        /// </summary>
        private long[] Valores(Dictionary<int, Entrada> t, int tag)
        {
            if (!t.TryGetValue(tag, out var e)) return Array.Empty<long>();
            if (e.Contagem > 16_777_216) throw Erro("contagem de valores excessiva.");
            var r = new long[e.Contagem];
            for (long i = 0; i < e.Contagem; i++)
                r[i] = e.Tipo switch
                {
                    1 or 7 => _d[e.Pos + i],
                    6 => (sbyte)_d[e.Pos + i],
                    3 => U16(e.Pos + 2 * i),
                    8 => (short)U16(e.Pos + 2 * i),
                    4 or 13 => U32(e.Pos + 4 * i),
                    9 => (int)U32(e.Pos + 4 * i),
                    5 or 10 => U32(e.Pos + 8 * i + 4) == 0 ? 0 : (long)((double)U32(e.Pos + 8 * i) / U32(e.Pos + 8 * i + 4)),
                    _ => 0,
                };
            return r;
        }

        /// <summary>
        /// Reads only the first value. A missing tag, a count of 0 or a non-integer type gives
        /// padrao.
        /// </summary>
        private long Int(Dictionary<int, Entrada> t, int tag, long padrao)
        {
            if (!t.TryGetValue(tag, out var e) || e.Contagem < 1) return padrao;
            return e.Tipo switch
            {
                1 or 7 => _d[e.Pos],
                3 => U16(e.Pos),
                4 or 13 => U32(e.Pos),
                8 => (short)U16(e.Pos),
                9 => (int)U32(e.Pos),
                _ => padrao,
            };
        }

        /// <summary>
        /// Resolution may be stored as RATIONAL, SHORT/LONG or FLOAT; any other type, or a zero
        /// denominator, gives 0.
        /// </summary>
        private double Racional(Dictionary<int, Entrada> t, int tag)
        {
            if (!t.TryGetValue(tag, out var e) || e.Contagem < 1) return 0;
            if (e.Tipo == 5) { uint s = U32(e.Pos), d = U32(e.Pos + 4); return d == 0 ? 0 : (double)s / d; }
            if (e.Tipo is 3 or 4) return Int(t, tag, 0);
            if (e.Tipo == 11) return BitConverter.Int32BitsToSingle((int)U32(e.Pos));
            return 0;
        }

        /// <summary>
        /// Returns a copy of chunk i. An index past the list, or an offset of 0 or less or beyond
        /// the file, gives an empty array.
        /// </summary>
        private byte[] Fatia(int i, ref Contexto ctx)
        {
            if (i >= ctx.Offs.Length) return Array.Empty<byte>();
            long o = ctx.Offs[i];
            if (o <= 0 || o >= _d.Length) return Array.Empty<byte>();
            // A missing or zero byte count means the rest of the file, and any count is clipped to
            // the end of the file.
            long c = i < ctx.Conts.Length && ctx.Conts[i] > 0 ? ctx.Conts[i] : _d.Length - o;
            c = Math.Min(c, _d.Length - o);
            return _d.AsSpan((int)o, (int)c).ToArray();
        }

        // Segunda passagem: com o IFD já lido (dimensões, compressão, paleta, tiles ou tiras), decodifica cada fatia (tile/strip) e monta a TiffPage.
        private TiffPage Pagina(Dictionary<int, Entrada> t)
        {
            // Width (256) and height (257) must be present and positive.
            long w = Int(t, 256, 0), h = Int(t, 257, 0);
            if (w <= 0 || h <= 0 || w > 16_777_216 || h > 16_777_216) throw Erro("dimensões inválidas.");
            int width = (int)w, height = (int)h;
            // 268,435,456 is 16384 × 16384 pixels.
            if ((long)width * height > 268_435_456)
                throw new InvalidDataException($"TIFF grande demais ({width}×{height}).");
            // Above 16,777,216 pixels, the file must hold at least one byte per 131072 pixels.
            // Example: 8192 × 4096 = 33,554,432 pixels needs a file of at least 256 bytes.
            if ((long)width * height > 16_777_216 && (long)width * height / (128 * 1024) > _d.Length)
                throw Erro("dimensões incompatíveis com o tamanho do arquivo.");

            // A missing BitsPerSample means 1 bit, and all channels must share the same depth.
            var bits = Valores(t, 258);
            int spp = (int)Int(t, 277, 1);
            if (spp < 1 || spp > 16) throw Erro("SamplesPerPixel inválido.");
            int bps = bits.Length > 0 ? (int)bits[0] : 1;
            foreach (var b in bits) if (b != bps) throw new NotSupportedException("TIFF com profundidades diferentes por canal não é suportado.");
            if (bps is not (1 or 2 or 4 or 8 or 16))
                throw new NotSupportedException($"TIFF com {bps} bits por amostra não é suportado.");

            int comp = (int)Int(t, 259, 1);
            // Default photometric: 0 for 1-bit single-sample images, 2 (RGB) for 3 or more
            // samples, otherwise 1.
            int photo = (int)Int(t, 262, bps == 1 && spp == 1 ? 0 : spp >= 3 ? 2 : 1);
            int fill = (int)Int(t, 266, 1);
            int planar = (int)Int(t, 284, 1);
            int pred = (int)Int(t, 317, 1);
            if (Int(t, 339, 1) == 3) throw new NotSupportedException("TIFF com amostras em ponto flutuante não é suportado.");
            if (pred == 3) throw new NotSupportedException("TIFF com preditor de ponto flutuante não é suportado.");
            // Any PlanarConfiguration other than 2 is treated as interleaved (1).
            if (planar != 2) planar = 1;

            int orient = (int)Int(t, 274, 1);
            // Orientation outside 1..8 becomes 1; valid values are passed through unchanged.
            if (orient < 1 || orient > 8) orient = 1;
            int unidade = (int)Int(t, 296, 2);
            // Unit 2 (inch) is used as is, unit 3 (cm) is multiplied by 2.54, and anything else
            // gives 0, meaning unknown. Example: 118.11 px/cm × 2.54 ≈ 300 DPI.
            double polegada = unidade == 3 ? 2.54 : unidade == 2 ? 1 : 0;
            double dpiX = Racional(t, 282) * polegada, dpiY = Racional(t, 283) * polegada;
            if (double.IsNaN(dpiX) || double.IsInfinity(dpiX) || dpiX < 0) dpiX = 0;
            if (double.IsNaN(dpiY) || double.IsInfinity(dpiY) || dpiY < 0) dpiY = 0;
            var extras = Valores(t, 338);
            int t4 = (int)Int(t, 292, 0);

            // The image counts as tiled only when both TileWidth and TileLength are present.
            bool tiled = t.ContainsKey(322) && t.ContainsKey(323);
            int cw, rps, tilesX, tilesY;
            long[] offs, conts;
            if (tiled)
            {
                cw = (int)Int(t, 322, 0); rps = (int)Int(t, 323, 0);
                if (cw <= 0 || rps <= 0 || cw > 65536 || rps > 65536) throw Erro("tamanho de ladrilho inválido.");
                // Counts round up. Example: width 1000 with 256-wide tiles gives 4 across, and the
                // last tile covers 232 real columns.
                tilesX = (width + cw - 1) / cw;
                tilesY = (height + rps - 1) / rps;
                offs = Valores(t, 324); conts = Valores(t, 325);
                // Sem TileOffsets/TileByteCounts, usa as tags das tiras.
                if (offs.Length == 0) offs = Valores(t, 273);
                if (conts.Length == 0) conts = Valores(t, 279);
            }
            else
            {
                // Missing or out-of-range RowsPerStrip makes the whole image one strip. Example:
                // height 1000 with 64 rows gives 16 strips, the last one 40 rows.
                long rps0 = Int(t, 278, height);
                if (rps0 <= 0 || rps0 > height) rps0 = height;
                cw = width; rps = (int)rps0; tilesX = 1; tilesY = (height + rps - 1) / rps;
                offs = Valores(t, 273); conts = Valores(t, 279);
            }
            int fatias = tilesX * tilesY;
            // Imagem planar (um bloco por plano de cor) guarda as fatias de todos os planos em sequência (SamplesPerPixel × tilesX × tilesY), não só tilesX * tilesY.
            int planos = planar == 2 ? spp : 1;
            if (offs.Length == 0) throw Erro("sem deslocamentos de dados.");
            var ctx = new Contexto { Offs = offs, Conts = conts, Fill = fill, Comp = comp, Cw = cw, T4 = t4, Pred = pred, Bps = bps, Planar = planar, Spp = spp };

            // Only 1-bit single-sample black/white images that are not JPEG take the Bitonal path.
            bool binario = bps == 1 && spp == 1 && (photo is 0 or 1) && comp != 7;
            // The JPEGTables bytes are clipped to the end of the file; the value is null when the
            // tag is absent.
            byte[] tabelas = t.TryGetValue(347, out var jt)
                ? _d.AsSpan((int)jt.Pos, (int)Math.Min(jt.Contagem, _d.Length - jt.Pos)).ToArray() : null;

            if (comp == 6)
                throw new NotSupportedException("TIFF com JPEG antigo (Compression=6) não é suportado.");

            if (comp is not (1 or 2 or 3 or 4 or 5 or 7 or 8 or 32773 or 32946))
                throw new NotSupportedException($"TIFF com compressão {comp} não é suportado.");
            // CCITT modes 2, 3 and 4 are accepted only with 1 bit and 1 sample.
            if (comp is 2 or 3 or 4 && (bps != 1 || spp != 1)) throw Erro("compressão CCITT exige 1 bit por pixel.");

            // Compression=7: cada bloco (tile ou strip) é um JPEG completo, decodificado à parte (com as tabelas da tag 347 juntadas) 
            // e colado na página em RGB, escala de cinza ou CMYK.
            if (comp == 7)
            {
                if (planar == 2) throw new NotSupportedException("TIFF JPEG com planar=2 não é suportado.");
                // YCbCr (6) and unknown photometric values give RGB output, 0/1 give gray, and 5
                // gives CMYK. The hint passed to JpegDecoder follows the same value.
                var fmtJpg = photo == 6 ? PixelFormat.Rgb24
                    : photo is 0 or 1 ? PixelFormat.Gray8
                    : photo == 5 ? PixelFormat.Cmyk32
                    : PixelFormat.Rgb24;
                var img = new Bitmap(width, height, fmtJpg) { DpiX = dpiX, DpiY = dpiY };
                var dica = photo == 6 ? JpegDica.YCbCr : photo == 2 ? JpegDica.Rgb : JpegDica.Auto;
                for (int f = 0; f < fatias; f++)
                {
                    var bloco = Fatia(f, ref ctx);
                    // Blocks shorter than 4 bytes, or that fail with InvalidDataException, are
                    // skipped; their area keeps the bitmap's initial content.
                    if (bloco.Length < 4) continue;
                    Bitmap dec;
                    try { dec = JpegDecoder.Decode(JuntarTabelas(tabelas, bloco), dica); }
                    catch (InvalidDataException) { continue; }
                    // A decoded image in another format is converted to gray or RGB. A CMYK target
                    // is not converted, and if the format still differs the block is skipped.
                    if (dec.Format != fmtJpg) dec = fmtJpg == PixelFormat.Gray8 ? ImageOps.ToGray(dec) : fmtJpg == PixelFormat.Rgb24 ? ImageOps.ToRgb(dec) : dec;
                    if (dec.Format != fmtJpg) continue;
                    // Example with tilesX = 4, cw = 256 and rps = 256: f = 5 lands at column 256,
                    // row 256.
                    int col = f % tilesX * cw, lin = f / tilesX * rps;
                    int bpp = img.BytesPerPixelValue;
                    // The copy is clipped to the chunk size, the decoded size and the page edge.
                    int lg = Math.Min(Math.Min(cw, dec.Width), width - col);
                    int ls = Math.Min(Math.Min(rps, dec.Height), height - lin);
                    for (int y = 0; y < ls; y++) Array.Copy(dec.Data, y * dec.Stride, img.Data, (lin + y) * img.Stride + col * bpp, lg * bpp);
                }
                // WhiteIsZero gray is inverted only after all blocks are placed.
                if (photo == 0 && fmtJpg == PixelFormat.Gray8)
                    for (int i = 0; i < img.Data.Length; i++) img.Data[i] = (byte)(255 - img.Data[i]);
                return new TiffPage { Width = width, Height = height, Image = img, DpiX = dpiX, DpiY = dpiY, Orientation = orient };
            }

            // A planar chunk holds one sample per pixel. Bytes per row round up: cw = 100 at 1 bit
            // gives 13 bytes, and 8-bit RGB interleaved gives 300.
            int bitsPixelChunk = planar == 2 ? bps : bps * spp;
            long bytesLinhaChunk = ((long)cw * bitsPixelChunk + 7) / 8;
            // One chunk must stay under 1 GiB.
            if (bytesLinhaChunk * rps > 1024L * 1024 * 1024 - 1) throw Erro("bloco de dados grande demais.");
            ctx.BytesLinhaChunk = bytesLinhaChunk;

            if (binario)
            {
                var mono = new Bitonal(width, height) { DpiX = dpiX, DpiY = dpiY };
                int passo = mono.Stride;
                for (int f = 0; f < fatias; f++)
                {
                    int col = f % tilesX * cw, lin = f / tilesX * rps;
                    if (lin >= height) continue;
                    // Tiles are always decoded with their full rps rows and strips with only the
                    // rows left; disp keeps the copy inside the page.
                    int rows = tiled ? rps : Math.Min(rps, height - lin);
                    var raw = Decodificar(f, rows, ref ctx);
                    int disp = Math.Min(rows, height - lin), largura = Math.Min(cw, width - col);
                    for (int sj = 0; sj < disp; sj++)
                    {
                        int src = (int)(sj * bytesLinhaChunk), dst = (lin + sj) * passo;
                        // When the column starts on a byte boundary, whole bytes are copied.
                        // Otherwise bits are placed one by one, and only set bits call SetBlack.
                        if ((col & 7) == 0) Array.Copy(raw, src, mono.Data, dst + (col >> 3), (largura + 7) >> 3);
                        else for (int x = 0; x < largura; x++)
                            if ((raw[src + (x >> 3)] & (0x80 >> (x & 7))) != 0) mono.SetBlack(col + x, lin + sj, true);
                    }
                }

                // Com PhotometricInterpretation=1 os bits são invertidos (1 = preto); os bits que sobram no fim de cada linha são zerados.
                int resto = width & 7, mascaraFim = resto == 0 ? 0xFF : 0xFF << (8 - resto);
                // Example: width 10 gives resto = 2 and mask 0xC0, which keeps only the first two
                // bits of each row's last byte.
                for (int l = 0; l < height; l++)
                {
                    long lo = l * passo;
                    if (photo == 1) for (int i = 0; i < passo; i++) mono.Data[lo + i] = (byte)~mono.Data[lo + i];
                    // The mask is applied after the inversion, so padding bits end up zero for
                    // both photometric values.
                    mono.Data[lo + passo - 1] &= (byte)mascaraFim;
                }
                return new TiffPage { Width = width, Height = height, Mono = mono, DpiX = dpiX, DpiY = dpiY, Orientation = orient };
            }

            // Caso geral: imagem com 2 a 16 bits por amostra e/ou várias amostras por pixel. Cada bloco é copiado para o raster da página com 8 bits por amostra.
            if ((long)width * height * spp > int.MaxValue - 64L) throw Erro("imagem grande demais.");
            // The raster holds 8 bits per sample with the spp samples of each pixel interleaved,
            // whatever the planar layout.
            var raster = new byte[(long)width * height * spp];
            bool paleta = photo == 3;
            // Example: 4-bit value 10 is scaled to 10 × 255 / 15 = 170. Palette images keep the
            // raw index unscaled.
            int valorMaximo = (1 << Math.Min(bps, 8)) - 1;

            for (int pl = 0; pl < planos; pl++)
                for (int f = 0; f < fatias; f++)
                {
                    int col = f % tilesX * cw, lin = f / tilesX * rps;
                    if (lin >= height) continue;
                    int rows = tiled ? rps : Math.Min(rps, height - lin);
                    int disp = Math.Min(rows, height - lin), largura = Math.Min(cw, width - col);
                    // In planar files, plane pl's chunks follow all chunks of earlier planes, at
                    // index pl·fatias + f.
                    var raw = Decodificar(pl * fatias + f, rows, ref ctx);
                    int planosPixel = planar == 2 ? 1 : spp;
                    for (int sj = 0; sj < disp; sj++)
                    {
                        long linhaChunk = (long)sj * bytesLinhaChunk;
                        long dst = ((long)(lin + sj) * width + col) * spp;
                        for (int sx = 0; sx < largura; sx++)
                            for (int k = 0; k < planosPixel; k++)
                            {
                                int amostra = sx * planosPixel + k;
                                int valor;
                                if (bps == 8) valor = raw[linhaChunk + amostra];
                                else if (bps == 16) valor = _le ? raw[linhaChunk + 2 * amostra + 1] : raw[linhaChunk + 2 * amostra];
                                else
                                {
                                    long bitPos = (long)amostra * bps;
                                    // Example with bps = 4 and amostra = 3: bitPos 12 → byte 1,
                                    // shift 8 − 4 − 4 = 0, so the low nibble.
                                    valor = (raw[linhaChunk + (bitPos >> 3)] >> (8 - bps - (int)(bitPos & 7))) & valorMaximo;
                                    if (!paleta) valor = valor * 255 / valorMaximo;
                                }
                                raster[dst + (long)sx * spp + (planar == 2 ? pl : k)] = (byte)valor;
                            }
                    }
                }

            // The first ExtraSamples value (1 associated, 2 unassociated) decides whether the
            // sample after the colours is alpha.
            int alphaTag = extras.Length > 0 ? (int)extras[0] : 0;
            Bitmap bmp;
            switch (photo)
            {
                case 0: case 1:
                {
                    // Gray with alpha becomes Rgba32 with the gray value copied into R, G and B.
                    bool comAlfa = spp >= 2 && alphaTag is 1 or 2;
                    bmp = new Bitmap(width, height, comAlfa ? PixelFormat.Rgba32 : PixelFormat.Gray8);
                    var pixelsSaida = bmp.Data;
                    long n = (long)width * height, i = 0, k = 0;
                    while (i < n)
                    {
                        // WhiteIsZero (0) is inverted into ordinary gray.
                        int v = photo == 0 ? 255 - raster[k] : raster[k];
                        if (!comAlfa) pixelsSaida[i] = (byte)v;
                        else
                        {
                            // Alfa associado (ExtraSamples=1, premultiplicado): a tinta já vem multiplicada pelo alfa; o Bitmap usa alfa não premultiplicado, então a conta é revertida.
                            int a = raster[k + 1];
                            // Example: v = 64 and a = 128 give (16320 + 64) / 128 = 128.
                            if (alphaTag == 1 && a > 0 && a < 255) v = Math.Min(255, (v * 255 + a / 2) / a);
                            long o = i * 4; pixelsSaida[o] = pixelsSaida[o + 1] = pixelsSaida[o + 2] = (byte)v; pixelsSaida[o + 3] = (byte)a;
                        }
                        i++; k += spp;
                    }
                    break;
                }
                case 2:
                {
                    // Only the first three samples are used as colour; extra samples are skipped
                    // by k += spp unless the fourth is alpha.
                    if (spp < 3) throw Erro("RGB com menos de 3 amostras.");
                    bool comAlfa = spp >= 4 && alphaTag is 1 or 2;
                    bmp = new Bitmap(width, height, comAlfa ? PixelFormat.Rgba32 : PixelFormat.Rgb24);
                    var pixelsSaida = bmp.Data;
                    int canais = comAlfa ? 4 : 3;
                    long n = (long)width * height, i = 0, k = 0, j = 0;
                    while (i < n)
                    {
                        if (!comAlfa)
                        {
                            pixelsSaida[j] = raster[k]; pixelsSaida[j + 1] = raster[k + 1]; pixelsSaida[j + 2] = raster[k + 2];
                        }
                        else
                        {
                            int a = raster[k + 3];
                            for (int c = 0; c < 3; c++)
                            {
                                int v = raster[k + c];
                                if (alphaTag == 1 && a > 0 && a < 255) v = Math.Min(255, (v * 255 + a / 2) / a);
                                pixelsSaida[j + c] = (byte)v;
                            }
                            pixelsSaida[j + 3] = (byte)a;
                        }
                        i++; k += spp; j += canais;
                    }
                    break;
                }
                case 3:
                {
                    // Palette indices above 8 bits are rejected.
                    if (bps > 8) throw new NotSupportedException("TIFF com paleta de 16 bits não é suportado.");
                    var mapa = Valores(t, 320);
                    int entradas = 1 << bps;
                    bmp = new Bitmap(width, height, PixelFormat.Rgb24);
                    var tabela = new byte[768];
                    // ColorMap holds 3·2^bps 16-bit values, all reds, then greens, then blues, and
                    // only the high byte is kept. If the map is shorter, the table stays zero and
                    // every pixel is black.
                    if (mapa.Length >= 3 * entradas)
                        for (int c = 0; c < entradas; c++)
                        {
                            tabela[c * 3] = (byte)(mapa[c] >> 8);
                            tabela[c * 3 + 1] = (byte)(mapa[entradas + c] >> 8);
                            tabela[c * 3 + 2] = (byte)(mapa[2 * entradas + c] >> 8);
                        }
                    var pixelsSaida = bmp.Data;
                    long n = (long)width * height, i = 0, k = 0, j = 0;
                    while (i < n)
                    {
                        // A raster byte is at most 255, so ix is at most 765 and stays inside the
                        // 768-byte table.
                        int ix = raster[k] * 3;
                        pixelsSaida[j] = tabela[ix]; pixelsSaida[j + 1] = tabela[ix + 1]; pixelsSaida[j + 2] = tabela[ix + 2];
                        i++; k += spp; j += 3;
                    }
                    break;
                }
                case 5:
                {
                    // Only the first four inks are copied; extra samples are skipped.
                    if (spp < 4) throw new NotSupportedException("TIFF separado com menos de 4 tintas não é suportado.");
                    bmp = new Bitmap(width, height, PixelFormat.Cmyk32);
                    var pixelsSaida = bmp.Data;
                    long n = (long)width * height, i = 0, k = 0, j = 0;
                    while (i < n)
                    {
                        pixelsSaida[j] = raster[k]; pixelsSaida[j + 1] = raster[k + 1]; pixelsSaida[j + 2] = raster[k + 2]; pixelsSaida[j + 3] = raster[k + 3];
                        i++; k += spp; j += 4;
                    }
                    break;
                }
                default:
                    throw new NotSupportedException($"TIFF com PhotometricInterpretation {photo} não é suportado.");
            }
            // The same DPI goes on both the bitmap and the page.
            bmp.DpiX = dpiX; bmp.DpiY = dpiY;
            return new TiffPage { Width = width, Height = height, Image = bmp, DpiX = dpiX, DpiY = dpiY, Orientation = orient };
        }
    }
}
