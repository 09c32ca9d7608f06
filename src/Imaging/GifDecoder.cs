/*
 * Decodes the first image of a GIF byte span into a Bitmap. Decode wraps Decodificar so that any
 * exception accepted by Falhas.Interna is rethrown as the exception built by Falhas.Corrompido.
 * Decodificar reads the header and the optional global palette, then skips extension blocks while
 * remembering a transparency index. On the first image descriptor it gathers the LZW sub-blocks
 * and Lzw expands them into one palette index per frame pixel. Those indices are then painted onto
 * a canvas sized by the logical screen, and PaletaPadrao supplies a gray ramp when the file has no
 * palette at all.
 */
using System;
using System.IO;

namespace Talvibex.Core.Imaging;

/// <summary>
/// Decodificador GIF puro (Talvibex.Core.Imaging). Lê o primeiro quadro de imagem.
///
/// Interlace: passes (0,8) / (4,8) / (2,4) / (1,2). A implementação respeita linhas fora do
/// canvas (clip) em vez de escrever além do array.
/// </summary>
public static class GifDecoder
{
    private static InvalidDataException Erro(string m) => new("GIF corrompido: " + m);

    public static Imaging.Bitmap Decode(ReadOnlySpan<byte> data)
    {
        try { return Decodificar(data); }
        catch (Exception e) when (Falhas.Interna(e))
        {
            throw Falhas.Corrompido("GIF", e);
        }
    }

    private static Imaging.Bitmap Decodificar(ReadOnlySpan<byte> d)
    {
        // Thirteen bytes cover the six-byte signature and version plus the seven-byte logical
        // screen descriptor. Only the three letters are checked, so the version bytes are not
        // validated here.
        if (d.Length < 13 || d[0] != (byte)'G' || d[1] != (byte)'I' || d[2] != (byte)'F')
        {
            throw Erro("assinatura inválida.");
        }
        // Screen size is little-endian, so bytes 0x40,0x01 give 320. A zero here is replaced
        // further down by the frame's extent.
        int maxLargura = d[6] + (d[7] << 8), maxAltura = d[8] + (d[9] << 8);
        int packed = d[10];
        int bgIdx = d[11];
        int i = 13;
        byte[]? gctbl = null;
        if ((packed & 0x80) != 0)
        {
            // The low three bits N give 2^(N+1) colors of three bytes each, so N = 7 yields 3 << 8
            // = 768 bytes.
            int gsz = 3 << ((packed & 7) + 1);
            if (i + gsz > d.Length)
            {
                throw Erro("paleta global truncada.");
            }
            gctbl = d.Slice(i, gsz).ToArray();
            i += gsz;
        }

        // Transparent palette index from a graphic control extension, or -1 for none. It stays set
        // for whichever image descriptor comes next.
        int tr = -1;
        while (i < d.Length)
        {
            byte b = d[i++];
            if (b == 0x3B)
            {
                break;
            }
            if (b == 0x21)
            {
                if (i >= d.Length)
                {
                    break;
                }
                byte lbl = d[i++];
                // Graphic control extension: the first byte is its block size (at least 4), bit 0
                // of the next byte is the transparency flag, and the index sits four bytes in. The
                // check i + 5 <= d.Length keeps those reads inside the span. i is not advanced, so
                // the sub-block skip below also passes over this block.
                if (lbl == 0xF9 && i + 5 <= d.Length && d[i] >= 4 && (d[i + 1] & 1) != 0)
                {
                    tr = d[i + 4];
                }
                // Skips the extension's data sub-blocks up to the zero terminator. A length
                // running past the end simply exits the loop.
                while (i < d.Length)
                {
                    int blen = d[i++];
                    if (blen == 0)
                    {
                        break;
                    }
                    i += blen;
                }
                continue;
            }
            // At block level, any byte other than the trailer, the extension introducer or the
            // image separator is treated as corruption.
            if (b != 0x2C)
            {
                throw Erro($"bloco desconhecido 0x{b:X2}.");
            }
            if (i + 9 > d.Length)
            {
                throw Erro("descritor de imagem truncado.");
            }

            int left = d[i] + (d[i + 1] << 8), top = d[i + 2] + (d[i + 3] << 8);
            int w = d[i + 4] + (d[i + 5] << 8), h = d[i + 6] + (d[i + 7] << 8);
            int lpacked = d[i + 8];
            i += 9;
            // A flagged local palette replaces the global one for this frame only.
            byte[]? tbl = gctbl;
            if ((lpacked & 0x80) != 0)
            {
                int lsz = 3 << ((lpacked & 7) + 1);
                if (i + lsz > d.Length)
                {
                    throw Erro("paleta local truncada.");
                }
                tbl = d.Slice(i, lsz).ToArray();
                i += lsz;
            }
            bool il = (lpacked & 0x40) != 0;

            tbl ??= PaletaPadrao();

            // With no screen size in the header, the canvas reaches the frame's far corner: left
            // 10 and width 100 give width 110.
            if (maxLargura == 0 || maxAltura == 0)
            {
                maxLargura = left + w;
                maxAltura = top + h;
            }
            if (maxLargura <= 0 || maxAltura <= 0 || w == 0 || h == 0)
            {
                throw Erro("dimensões inválidas.");
            }
            if (i >= d.Length)
            {
                throw Erro("dados LZW ausentes.");
            }

            // The 1..11 range keeps the clear code, the end code and the first free code below the
            // 12-bit, 4096-entry table used by Lzw.
            int minCode = d[i++];
            if (minCode < 1 || minCode > 11)
            {
                throw Erro("tamanho mínimo de código LZW inválido.");
            }
            var lzwBuf = new MemoryStream();
            while (i < d.Length)
            {
                int blen = d[i++];
                if (blen == 0)
                {
                    break;
                }
                // A final sub-block cut short by the end of data is taken as far as it goes
                // instead of failing.
                blen = Math.Min(blen, d.Length - i);
                lzwBuf.Write(d.Slice(i, blen));
                i += blen;
            }

            int W = maxLargura, H = maxAltura;
            // Holds one index per frame pixel in stream row order. Prefilling with the transparent
            // index makes pixels that the LZW stream never reaches come out transparent; without
            // transparency they stay at index 0.
            byte[] canIdx = new byte[(long)w * h];
            if (tr >= 0)
            {
                Array.Fill(canIdx, (byte)tr);
            }
            // GetBuffer can return more bytes than were written, so the span is trimmed to Length.
            Lzw(lzwBuf.GetBuffer().AsSpan(0, (int)lzwBuf.Length), minCode, canIdx);

            bool transp = tr >= 0;
            // True when the frame starts at the origin and covers the whole canvas, so no
            // background is painted.
            bool podeBulk = left == 0 && top == 0 && w >= W && h >= H;
            var img = new Imaging.Bitmap(W, H, transp ? PixelFormat.Rgba32 : PixelFormat.Rgb24);
            int bpp = img.BytesPerPixelValue;
            byte[] pix = img.Data;
            // Uncovered parts of an opaque canvas get the global palette's background color, or
            // black when there is no global palette or the index is out of range. The step of 3
            // matches Rgb24, the only format that can reach this branch.
            if (!podeBulk && !transp)
            {
                byte bgr = 0, bgg = 0, bgb = 0;
                if (gctbl != null && bgIdx * 3 + 2 < gctbl.Length)
                {
                    bgr = gctbl[bgIdx * 3]; bgg = gctbl[bgIdx * 3 + 1]; bgb = gctbl[bgIdx * 3 + 2];
                }
                for (int k = 0; k < pix.Length; k += 3)
                {
                    pix[k] = bgr; pix[k + 1] = bgg; pix[k + 2] = bgb;
                }
            }

            // Maps each stored row to its display row. For an interlaced frame of height 10, the
            // passes give 0,8 then 4 then 2,6 then 1,3,5,7,9, so stored row 2 lands on display row
            // 4.
            var por = new int[h];
            if (il)
            {
                int idx = 0;
                foreach ((int inicio, int passo) in new[] { (0, 8), (4, 8), (2, 4), (1, 2) })
                {
                    for (int y = inicio; y < h; y += passo)
                    {
                        por[idx++] = y;
                    }
                }
            }
            else
            {
                for (int k = 0; k < h; k++)
                {
                    por[k] = k;
                }
            }
            int nCores = tbl.Length / 3;
            for (int cy = 0; cy < h; cy++)
            {
                int ny = top + por[cy];
                // Skipping rows beyond the canvas clips frames whose top plus height exceeds the
                // screen.
                if (ny >= H)
                {
                    continue;
                }
                long linha = (long)cy * w;
                for (int cx = 0; cx < w; cx++)
                {
                    int nx = left + cx;
                    if (nx >= W)
                    {
                        break;
                    }
                    int idx = canIdx[linha + cx];
                    int o = (ny * W + nx) * bpp;
                    // Transparent pixels are left untouched. Every other pixel gets its palette
                    // color, or black when its index is past the palette, and full opacity in
                    // RGBA.
                    if (idx != tr)
                    {
                        if (idx < nCores)
                        {
                            pix[o] = tbl[idx * 3];
                            pix[o + 1] = tbl[idx * 3 + 1];
                            pix[o + 2] = tbl[idx * 3 + 2];
                        }
                        else
                        {
                            pix[o] = pix[o + 1] = pix[o + 2] = 0;
                        }
                        if (transp)
                        {
                            pix[o + 3] = 255;
                        }
                    }
                }
            }
            // Only the first image descriptor is decoded, and later frames are never read.
            return img;
        }

        // Reached when the data ends or the trailer appears before any image descriptor.
        throw Erro("nenhum quadro de imagem encontrado.");
    }

    /// <summary>
    /// Builds a 256-entry gray ramp in which entry k is (k, k, k).
    /// </summary>
    private static byte[] PaletaPadrao()
    {
        var p = new byte[256 * 3];
        for (int k = 0; k < 256; k++)
        {
            p[k * 3] = p[k * 3 + 1] = p[k * 3 + 2] = (byte)k;
        }
        return p;
    }

    /// <summary>
    /// Variable-width LZW decoder that fills saida until it is full, the end code arrives or the
    /// input runs out. Malformed codes stop decoding silently and leave the rest of saida as
    /// prefilled. Each code above the literals is stored as a link to its predecessor code plus one
    /// suffix byte.
    /// </summary>
    private static void Lzw(ReadOnlySpan<byte> s, int minCode, byte[] saida)
    {
        // With minCode 2, the literals are 0..3, clear is 4, end is 5, the first free code is 6,
        // and codes start 3 bits wide.
        int clear = 1 << minCode, eoi = clear + 1;
        const int TAM = 4096;
        var prefix = new short[TAM];
        var suffix = new byte[TAM];
        var firstch = new byte[TAM];
        var pilha = new byte[TAM + 1];
        for (int k = 0; k < clear; k++)
        {
            suffix[k] = (byte)k; firstch[k] = (byte)k; prefix[k] = -1;
        }

        int cs = minCode + 1, nextCode = eoi + 1;
        int old = -1;
        long bits = 0;
        int nbits = 0;
        int src = 0;
        long out_ = 0;
        long outTam = saida.Length;
        while (out_ < outTam)
        {
            if (src >= s.Length)
            {
                return;
            }
            // Bytes enter the accumulator above the bits already held, so codes are taken
            // least-significant bit first.
            bits |= (long)(s[src++] & 0xFF) << nbits;
            nbits += 8;
            while (nbits >= cs && out_ < outTam)
            {
                int code = (int)(bits & ((1 << cs) - 1));
                bits >>= cs;
                nbits -= cs;
                // Clear resets the dictionary and the code width, and old = -1 makes the next code
                // be read as a bare literal.
                if (code == clear)
                {
                    cs = minCode + 1;
                    nextCode = eoi + 1;
                    old = -1;
                    continue;
                }
                if (code == eoi)
                {
                    return;
                }
                if (old < 0)
                {
                    if (code >= clear)
                    {
                        return;
                    }
                    saida[out_++] = (byte)code;
                    old = code;
                    continue;
                }
                int pi;
                int sp = 0;
                if (code < nextCode)
                {
                    pi = code;
                }
                else if (code == nextCode)
                {
                    // A code not yet in the table stands for old's string plus old's first byte.
                    // That byte is pushed first because the stack is emptied in reverse.
                    pilha[sp++] = firstch[old];
                    pi = old;
                }
                else
                {
                    return;
                }
                // Walks the prefix chain back to a literal while pushing suffixes. The sp check
                // stops a chain that would overflow the stack.
                while (pi >= clear)
                {
                    pilha[sp++] = suffix[pi];
                    pi = prefix[pi];
                    if (sp >= TAM)
                    {
                        return;
                    }
                }
                pilha[sp++] = (byte)pi;
                // Adds old's string plus this string's first byte. Once 4096 entries exist nothing
                // more is added, and 12-bit codes continue until a clear.
                if (nextCode < TAM)
                {
                    prefix[nextCode] = (short)old;
                    suffix[nextCode] = (byte)pi;
                    firstch[nextCode] = firstch[old];
                    nextCode++;
                    // The width grows when the next free code needs another bit: with cs 3,
                    // reaching code 8 switches to 4-bit codes.
                    if (nextCode == (1 << cs) && cs < 12)
                    {
                        cs++;
                    }
                }
                // The out_ check drops the tail of a string that would run past the frame's pixel
                // count.
                while (sp > 0 && out_ < outTam)
                {
                    saida[out_++] = pilha[--sp];
                }
                old = code;
            }
        }
    }
}
