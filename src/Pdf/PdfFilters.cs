/*
 * Decodes the byte filters of PDF streams. Decode normalizes the filter name and dispatches to
 * Inflate, Lzw, AsciiHex, Ascii85 or RunLength. The output of Flate and LZW then goes through
 * Predictor, which undoes PNG or TIFF row prediction using the parameter dictionary. Any other
 * name, including the image filters, yields null. MaxDecoded caps both Inflate and Lzw: Inflate
 * throws PdfException when the cap is passed, while Lzw stops and returns what it has. The
 * decoders return partial output on truncated input instead of throwing, and Deflate produces a
 * zlib stream.
 */
using System.IO.Compression;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Decodificador dos filtros de fluxo de um PDF.
/// </summary>
public static class PdfFilters {
    /// <summary>Limite de segurança contra "decompression bombs" em um único fluxo.</summary>
    public static long MaxDecoded { get; set; } = 320L << 20; // 320 MiB

    /// <summary>É um filtro de imagem — o fluxo NÃO deve ser decodificado automaticamente.</summary>
    public static bool IsImageFilter(string f) => f is "DCTDecode" or "CCITTFaxDecode" or "JBIG2Decode" or "JPXDecode";

    /// <summary>Nomes abreviados em <c>Fl</c>/<c>AHx</c>/... são normalizados para o nome completo.</summary>
    public static string Normalize(string f) => f switch {
        "Fl" => "FlateDecode",
        "LZW" => "LZWDecode",
        "AHx" => "ASCIIHexDecode",
        "A85" => "ASCII85Decode",
        "RL" => "RunLengthDecode",
        "CCF" => "CCITTFaxDecode",
        "DCT" => "DCTDecode",
        _ => f,
    };

    /// <summary>Aplica um filtro. Para filtros de imagem devolve <c>null</c> (quem decodifica é o codec de imagem).</summary>
    public static byte[]? Decode(string filter, byte[] data, PdfDictionary? parms) {
        switch (Normalize(filter)) {
            case "FlateDecode":
                return Predictor(Inflate(data), parms);
            case "LZWDecode":
                // A missing EarlyChange counts as 1, and any nonzero value turns early code-width
                // change on.
                return Predictor(Lzw(data, (int)(parms?.GetInt("EarlyChange") ?? 1) != 0), parms);
            case "ASCIIHexDecode": return AsciiHex(data);
            case "ASCII85Decode": return Ascii85(data);
            case "RunLengthDecode": return RunLength(data);
            case "Crypt": return data; // já removido antes
            default: return null;
        }
    }

    /// <summary>Descompacta Flate tolerando zlib/raw-deflate e dados truncados.</summary>
    public static byte[] Inflate(byte[] data) {
        if (data.Length == 0) return data;
        // Com header zlib a dica é precisa: 1 byte CMF (método 8, window ≤ 32K) + 1 FLG que satisfaz o
        // checksum e cujo bit preset-dict (0x20) diz se CMF/FLG/DICTID precedem o fluxo. Como a dica pode
        // estar errada, há a tolerância cruzada abaixo.
        int ini = 0;
        // For example, bytes 0x78 0x9C give 0x789C = 30876 = 31 × 996, so the header is accepted
        // and inflating starts at offset 2.
        if (data.Length >= 2 && (data[0] & 0x0F) == 8 && (data[0] >> 4) <= 7
            && (data[0] << 8 | data[1]) % 31 == 0)
            ini = (data[1] & 0x20) != 0 ? 6 : 2;

        byte[] resultado = InflateRaw(data, ini, out bool erro);
        // A retry happens only when nothing at all was decoded; partial output from a failed first
        // pass is kept as it is.
        if (resultado.Length == 0 & erro && ini != 0) resultado = InflateRaw(data, 0, out _);
        // When no header was detected and raw inflate from offset 0 also failed empty, offset 2 is
        // tried as a last resort.
        if (resultado.Length == 0 & erro && ini == 0 && data.Length > 2) { // dica errada: tenta o "par" 2
            resultado = InflateRaw(data, 2, out _);
        }
        return resultado;
    }

    /// <summary>Inflate raw a partir de um deslocamento (ignora o header zlib se houver).</summary>
    private static byte[] InflateRaw(byte[] data, int ini, out bool erro) {
        erro = false;
        // OOM-safe: MemoryStream cresce sob demanda (dobrando a capacidade), começa com estimativa conservadora.
        var saida = new MemoryStream(Math.Min(data.Length * 4 + 64, 64 << 20));
        try {
            using var ds = new DeflateStream(new MemoryStream(data, ini, data.Length - ini, false),
                                             CompressionMode.Decompress);
            var buf = new byte[65536];
            int n;
            while ((n = ds.Read(buf, 0, buf.Length)) > 0) {
                // The limit is checked before each write, so output never exceeds MaxDecoded. The
                // PdfException is not caught here, so it leaves Inflate and Decode.
                if (saida.Length + n > MaxDecoded)
                    throw new PdfException("Fluxo compactado grande demais (possível arquivo malicioso).");
                saida.Write(buf, 0, n);
            }
        } catch (InvalidDataException) { /* fluxo corrompido/truncado: aproveita o que foi lido */
            // Whatever was inflated before the error is still returned. The flag only tells
            // Inflate whether an empty result deserves a retry.
            erro = true;
        } catch (IOException) {
            erro = true;
        }
        return saida.ToArray();
    }

    /// <summary>Deflate (zlib) de <paramref name="data"/>.</summary>
    public static byte[] Deflate(ReadOnlySpan<byte> data, CompressionLevel nivel = CompressionLevel.SmallestSize) {
        var saida = new MemoryStream(data.Length / 2 + 64);
        // The using block must end before ToArray so the stream flushes its final block and
        // checksum. leaveOpen keeps saida usable afterwards.
        using (var z = new ZLibStream(saida, nivel, leaveOpen: true)) z.Write(data);
        return saida.ToArray();
    }

    // ------------------------------------------------------------------ preditores

    /// <summary>Remove o preditor PNG (10-15) ou TIFF (2) usado junto com Flate/LZW.</summary>
    public static byte[] Predictor(byte[] data, PdfDictionary? parms) {
        // Without parameters, or with Predictor 1 or less, the data passes through unchanged.
        if (parms is null) return data;
        int pred = (int)(parms.GetInt("Predictor") ?? 1);
        if (pred <= 1) return data;
        // Out-of-range values are replaced: Colors is clamped to 1–64, an unsupported
        // BitsPerComponent becomes 8, and Columns outside 1–16777216 becomes 1.
        int colors = Math.Clamp((int)(parms.GetInt("Colors") ?? 1), 1, 64);
        int bpc = (int)(parms.GetInt("BitsPerComponent") ?? 8);
        if (bpc is not (1 or 2 or 4 or 8 or 16)) bpc = 8;
        long cols = parms.GetInt("Columns") ?? 1;
        if (cols is < 1 or > 16_777_216) cols = 1;
        int columns = (int)cols;
        // For example, Colors 3, BitsPerComponent 8 and Columns 100 give bpp 3 and rowBytes 300.
        // With one 1-bit component, bpp is still 1.
        int bpp = Math.Max(1, (colors * bpc + 7) / 8);
        long row = ((long)colors * bpc * columns + 7) / 8;
        if (row >= 1 << 30) return data; // impossível na prática; protege contra alocação absurda
        int rowBytes = (int)row;

        if (pred == 2) return Tiff2(data, colors, bpc, columns, rowBytes);
        if (pred < 10) return data;

        // PNG: cada linha tem 1 byte de filtro.
        int rows = (data.Length + rowBytes) / (rowBytes + 1);
        var outp = new byte[(long)rows * rowBytes];
        var prev = new byte[rowBytes];
        int o = 0;
        for (int r = 0, i = 0; r < rows && i < data.Length; r++) {
            // Filter type 0 and any unknown type leave the copied row as it is. All the additions
            // below wrap modulo 256 through byte arithmetic.
            int flt = data[i++];
            int n = Math.Min(rowBytes, data.Length - i);
            var cur = outp.AsSpan(o, rowBytes);
            data.AsSpan(i, n).CopyTo(cur);
            i += n;
            switch (flt) {
                case 1: // Sub
                    for (int x = bpp; x < rowBytes; x++) cur[x] += cur[x - bpp];
                    break;
                case 2: // Up
                    for (int x = 0; x < rowBytes; x++) cur[x] += prev[x];
                    break;
                case 3: // Average
                    // The + binds tighter than >>, so this adds floor((left + up) / 2).
                    for (int x = 0; x < rowBytes; x++) cur[x] += (byte)((x < bpp ? 0 : cur[x - bpp]) + prev[x] >> 1);
                    break;
                case 4: // Paeth
                    for (int x = 0; x < rowBytes; x++) {
                        int a = x < bpp ? 0 : cur[x - bpp], b = prev[x], c = x < bpp ? 0 : prev[x - bpp];
                        cur[x] += (byte)Paeth(a, b, c);
                    }
                    break;
            }
            // prev holds the decoded previous row for Up, Average and Paeth. It is all zeros for
            // the first row.
            cur.CopyTo(prev);
            o += rowBytes;
        }
        // The output is trimmed when the input ran out before the computed row count was reached.
        return o == outp.Length ? outp : outp.AsSpan(0, o).ToArray();
    }

    /// <summary>
    /// Paeth returns whichever of left, up and upper-left is closest to a + b − c, preferring a,
    /// then b, on ties. For example, a=10, b=20, c=5 give p=25 and distances 15, 5, 20, so the
    /// result is 20.
    /// </summary>
    internal static int Paeth(int a, int b, int c) {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
    }

    private static byte[] Tiff2(byte[] data, int colors, int bpc, int columns, int row) {
        var outp = (byte[])data.Clone();
        // Only whole rows are processed, and a trailing partial row is left unchanged.
        for (int o = 0; o + row <= outp.Length; o += row) {
            if (bpc == 8) {
                for (int x = colors; x < row; x++) outp[o + x] += outp[o + x - colors];
            } else if (bpc == 16) {
                for (int x = colors * 2; x + 1 < row; x += 2) {
                    // Big-endian 16-bit samples are added, and the byte casts truncate the sum to
                    // 16 bits.
                    int v = (outp[o + x] << 8 | outp[o + x + 1]) + (outp[o + x - colors * 2] << 8 | outp[o + x - colors * 2 + 1]);
                    outp[o + x] = (byte)(v >> 8);
                    outp[o + x + 1] = (byte)v;
                }
            } else { // 1/2/4 bits por componente (comum em tabelas/máscaras indexadas)
                int mask = (1 << bpc) - 1;
                // The running sums are created per row, so each row starts from zero. Each
                // component wraps modulo 2^bpc.
                var acc = new int[colors];
                for (int col = 0; col < columns; col++) {
                    for (int c = 0; c < colors; c++) {
                        long bit = ((long)col * colors + c) * bpc;
                        int bo = o + (int)(bit >> 3);
                        // Samples are packed from the high bit. For example, with bpc 4 and one
                        // color, column 0 uses shift 4 and column 1 uses shift 0 of the same byte.
                        int shift = 8 - bpc - (int)(bit & 7);
                        int v = outp[bo] >> shift & mask;
                        v = (v + acc[c]) & mask;
                        acc[c] = v;
                        outp[bo] = (byte)((outp[bo] & ~(mask << shift)) | v << shift);
                    }
                }
            }
        }
        return outp;
    }

    // ------------------------------------------------------------------ LZW

    /// <summary>Descompressor LZW de 12 bits (GIF/TIFF/PDF). <paramref name="earlyChange"/> = 1, o padrão do PDF.</summary>
    public static byte[] Lzw(byte[] data, bool earlyChange) {
        var outp = new MemoryStream(data.Length * 3);
        const int maxCodigos = 4096;
        var prefixo = new int[maxCodigos];
        var sufixo = new byte[maxCodigos];
        var tam = new int[maxCodigos];
        // Codes 0–255 are single bytes, 256 clears the table and 257 ends the data, so new entries
        // start at 258.
        for (int i = 0; i < 256; i++) { prefixo[i] = -1; sufixo[i] = (byte)i; tam[i] = 1; }
        int size = 258, bits = 9, anterior = -1;
        long bitPos = 0;
        long totalBits = data.Length * 8L;
        var tmp = new byte[maxCodigos];

        while (bitPos + bits <= totalBits) {
            int code = 0;
            for (int k = 0; k < bits; k++) {
                // Codes are read most-significant bit first and may cross byte boundaries.
                code = code << 1 | data[bitPos >> 3] >> 7 - (int)(bitPos & 7) & 1;
                bitPos++;
            }
            if (code == 256) { size = 258; bits = 9; anterior = -1; continue; } // clear table
            if (code == 257) break; // EOD
            if (anterior == -1) {
                // The first code after a clear must be a literal byte, or decoding stops.
                if (code > 255) break;
                outp.WriteByte((byte)code);
                anterior = code;
                continue;
            }

            int inicio;
            byte primeiro;
            if (code < size) {
                inicio = Escrever(code, prefixo, sufixo, tam, tmp);
                outp.Write(tmp, 0, inicio);
                primeiro = tmp[0];
            } else if (code == size) {
                int ini2 = Escrever(anterior, prefixo, sufixo, tam, tmp);
                primeiro = tmp[0];
                outp.Write(tmp, 0, ini2);
                outp.WriteByte(primeiro);
            } else break; // código inválido

            // Once 4096 entries exist, no more are added and 12-bit codes keep being read until a
            // clear.
            if (size < maxCodigos) {
                prefixo[size] = anterior;
                sufixo[size] = primeiro;
                tam[size] = tam[anterior] + 1;
                size++;
            }
            int alvo = size + (earlyChange ? 1 : 0);
            // With early change, the width grows one code sooner. For example, size 511 gives
            // target 512 and therefore 10 bits, while without early change that happens at size
            // 512.
            bits = alvo >= 2048 ? 12 : alvo >= 1024 ? 11 : alvo >= 512 ? 10 : 9;
            anterior = code;
            // Past the limit, decoding stops silently and the output so far is returned.
            if (outp.Length > MaxDecoded) break; // decompression bomb
        }
        return outp.ToArray();
    }

    private static int Escrever(int code, int[] prefixo, byte[] sufixo, int[] tam, byte[] tmp) {
        int n = tam[code];
        if (n > tmp.Length) n = tmp.Length;
        // Walks the prefix chain from the code back to its root byte, filling tmp from the end. It
        // returns the string length, capped at the buffer size.
        for (int i = n - 1; i >= 0 && code >= 0; code = prefixo[code], i--) tmp[i] = sufixo[code];
        return n;
    }

    // ------------------------------------------------------------------ filtros de codificação texto

    /// <summary>Decodifica ASCIIHexFilter.</summary>
    public static byte[] AsciiHex(byte[] data) {
        var outp = new MemoryStream(data.Length / 2 + 1);
        int alto = -1;
        foreach (byte b in data) {
            if (b == '>') break;
            int h = PdfLexer.Hex(b);
            // Whitespace and other non-hex bytes are skipped, and '>' ends the data.
            if (h < 0) continue;
            if (alto < 0) alto = h;
            else { outp.WriteByte((byte)(alto * 16 + h)); alto = -1; }
        }
        // An odd final digit is padded with zero. For example, "A>" gives 0xA0.
        if (alto >= 0) outp.WriteByte((byte)(alto * 16));
        return outp.ToArray();
    }

    /// <summary>Decodifica ASCII85Filter (com a tolerância do Acrobat para 'z' e sufixo '~>').</summary>
    public static byte[] Ascii85(byte[] data) {
        var outp = new MemoryStream(data.Length);
        int i = 0;
        if (data.Length >= 2 && data[0] == '<' && data[1] == '~') i = 2;
        uint group = 0;
        int n = 0;
        while (i < data.Length) {
            int b = data[i++];
            // The first '~' ends the data whether or not '>' follows.
            if (b == '~') break;
            if (PdfLexer.IsWhite(b)) continue;
            // A 'z' inside a group falls outside '!'..'u' and is dropped by the next check.
            if (b == 'z' && n == 0) { outp.Write([0, 0, 0, 0]); continue; }
            if (b < '!' || b > 'u') continue;
            group = group * 85 + (uint)(b - '!');
            if (++n == 5) { outp.WriteByte((byte)(group >> 24)); outp.WriteByte((byte)(group >> 16)); outp.WriteByte((byte)(group >> 8)); outp.WriteByte((byte)group); group = 0; n = 0; }
        }
        // A partial group of n characters is padded with 'u' digits and yields n − 1 bytes. A
        // single leftover character produces nothing.
        if (n > 1) { for (int k = n; k < 5; k++) group = group * 85 + 84; for (int k = 0; k < n - 1; k++) outp.WriteByte((byte)(group >> 24 - 8 * k)); }
        return outp.ToArray();
    }

    /// <summary>Decodifica RunLengthDecode.</summary>
    public static byte[] RunLength(byte[] data) {
        var outp = new MemoryStream(data.Length * 2);
        int i = 0;
        while (i < data.Length) {
            // Length bytes 0–127 copy that many plus one literal bytes, and 128 ends the data.
            int len = data[i++];
            if (len == 128) break;
            if (len < 128) {
                // A truncated literal run copies only the bytes that remain.
                int cnt = Math.Min(len + 1, data.Length - i);
                outp.Write(data, i, cnt);
                i += cnt;
            } else {
                if (i >= data.Length) break;
                byte b = data[i++];
                // Length bytes 129–255 repeat the next byte 257 − len times. For example, 254
                // gives three copies.
                for (int k = 0; k < 257 - len; k++) outp.WriteByte(b);
            }
        }
        return outp.ToArray();
    }
}
