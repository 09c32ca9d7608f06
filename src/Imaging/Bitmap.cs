/*
 * Holds decoded images in memory and turns BMP file bytes into them. Bitmap is a row-major byte
 * raster with a fixed stride per row, and Bitonal packs one bit per pixel with the most
 * significant bit first. BmpDecoder.Decode wraps the parser so that internal failures surface as a
 * corrupted-BMP error. The parser reads the file and DIB headers, then any colour masks and
 * palette, and hands embedded JPEG or PNG data to those decoders. Indexed data is expanded through
 * the palette into Gray8 or Rgb24. Direct-colour data is split by Canal masks into Rgb24 or
 * Rgba32, and the alpha is dropped when it carries no information.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Talvibex.Core.Imaging;

/// <summary>Raster image in top-down memory (row 0 = top).</summary>
public sealed class Bitmap
{
    /// <summary>Image width.</summary>
    public int Width { get; }
    /// <summary>Image height.</summary>
    public int Height { get; }
    /// <summary>Pixel format.</summary>
    public PixelFormat Format { get; }
    /// <summary>Pixel buffer (rows of <see cref="Stride" /> bytes).</summary>
    public byte[] Data { get; }
    /// <summary>Bytes per row.</summary>
    public int Stride { get; }
    /// <summary>Horizontal density, in dpi.</summary>
    public double DpiX { get; set; }
    /// <summary>Vertical density, in dpi.</summary>
    public double DpiY { get; set; }

    /// <summary>Creates a blank (or with existing data) image.</summary>
    public Bitmap(int width, int height, PixelFormat format, byte[]? data = null)
    {
        // Both dimensions must be positive; a zero-sized image is rejected before any buffer is
        // sized.
        if (width <= 0 || height <= 0) throw new System.ArgumentOutOfRangeException(nameof(width), "Dimensões inválidas.");
        Width = width; Height = height; Format = format;
        // checked makes a width whose row length overflows int throw instead of wrapping to a
        // small or negative stride.
        Stride = checked(width * BytesPerPixel(format));
        // The size is computed in long so that a large stride times the height cannot overflow
        // before the ceiling check below.
        long need = (long)Stride * height;
        if (need > 2_147_483_583L) throw new System.InvalidOperationException($"Imagem grande demais ({width}×{height}).");
        // A caller's array is kept as the pixel buffer and may be longer than needed; only a
        // shorter one is refused.
        Data = data ?? new byte[need];
        if (Data.Length < need) throw new System.ArgumentException("Buffer menor que a imagem.", nameof(data));
    }

    /// <summary>Number of bytes per pixel in <paramref name="f" /> format.</summary>
    public static int BytesPerPixel(PixelFormat f) =>
        f switch {
            PixelFormat.Gray8 => 1,
            PixelFormat.Rgb24 => 3,
            PixelFormat.Rgba32 => 4,
            PixelFormat.Cmyk32 => 4,
            _ => throw new System.ArgumentOutOfRangeException(nameof(f)),
        };

    /// <summary>Bytes por pixel conforme <see cref="Format" />.</summary>
    public int BytesPerPixelValue => BytesPerPixel(Format);

    /// <summary>Row <paramref name="y" /> span (no copy).</summary>
    public Span<byte> Row(int y) => Data.AsSpan(y * Stride, Stride);
}

/// <summary>1 bit per pixel (PDF <c>/DeviceGray</c> 1-bpc format, <i>black-is-one</i>).</summary>
public sealed class Bitonal
{
    /// <summary>Width.</summary>
    public int Width { get; }
    /// <summary>Height.</summary>
    public int Height { get; }
    /// <summary>Bytes per row (bits rounded up to multiple of 8).</summary>
    public int Stride { get; }
    /// <summary>Bit buffer, black = 1.</summary>
    public byte[] Data { get; }
    /// <summary>Horizontal density, in dpi.</summary>
    public double DpiX { get; set; }
    /// <summary>Vertical density, in dpi.</summary>
    public double DpiY { get; set; }

    /// <summary>Creates a blank (or with existing data) image.</summary>
    public Bitonal(int width, int height, byte[]? data = null)
    {
        if (width <= 0 || height <= 0) throw new System.ArgumentOutOfRangeException(nameof(width), "Dimensões inválidas.");
        // The row length is rounded up to whole bytes, so a width of 10 gives a stride of 2, and
        // the last 6 bits of each row are padding.
        Width = width; Height = height; Stride = (width + 7) >> 3;
        Data = data ?? new byte[(long)Stride * height];
        if (Data.Length < (long)Stride * height) throw new System.ArgumentException("Buffer menor que a imagem.", nameof(data));
    }

    /// <summary><see langword="true" /> if pixel <paramref name="x" />,<paramref name="y" /> is black.</summary>
    public bool IsBlack(int x, int y) => (Data[y * Stride + (x >> 3)] & (0x80 >> (x & 7))) != 0;

    /// <summary>Sets pixel <paramref name="x" />,<paramref name="y" />: <paramref name="black" /> = black.</summary>
    public void SetBlack(int x, int y, bool black)
    {
        // Bits run from the most significant bit within each byte; for x = 10 this gives byte 1 of
        // the row and mask 0x80 >> 2 = 0x20.
        int i = y * Stride + (x >> 3); byte m = (byte)(0x80 >> (x & 7));
        // Only the target bit changes; the other seven pixels sharing the byte are preserved.
        if (black) Data[i] = (byte)(Data[i] | m); else Data[i] = (byte)(Data[i] & ~m);
    }
}

/// <summary>Uncompressed/RLE BMP decoder (1/2/4/8/16/24/32 bpp, BITMAPINFO/V4/V5).</summary>
public static class BmpDecoder
{
    /// <summary>
    /// Every parse error gets the same corrupted-BMP prefix on an InvalidDataException.
    /// </summary>
    private static System.IO.InvalidDataException Erro(string m) => new("BMP corrompido: " + m);

    /// <summary>Decodes the <paramref name="data" /> buffer into a <see cref="Bitmap" />.</summary>
    public static Bitmap Decode(System.ReadOnlySpan<byte> data)
        // The decoder indexes the bytes directly: an internal failure on malformed data
        // is reported as a corrupted BMP instead of leaking the internal exception.
        { try { return Decodificar(data); }
          catch (System.Exception e) when (Falhas.Interna(e)) { throw Falhas.Corrompido("BMP", e); } }

    private static Bitmap Decodificar(System.ReadOnlySpan<byte> d)
    {
        // 26 bytes is the 14-byte file header plus the smallest (12-byte) DIB header, so the reads
        // below stay in range.
        if (d.Length < 26 || d[0] != (byte)'B' || d[1] != (byte)'M') throw Erro("assinatura inválida.");
        // Offset 10 of the file header holds the start of the pixel data; it is only trusted
        // later, after range checks.
        uint pix = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(10));
        int dib = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(14));
        // The declared DIB header size must fit inside the buffer, since every header field is
        // read from this slice.
        if (dib < 12 || 14 + dib > d.Length) throw Erro("cabeçalho DIB inválido.");
        var h = d.Slice(14, dib);
        int w, hh, bpp; int comp = 0; int palUsed = 0; double dpiX = 0, dpiY = 0; bool old = dib == 12;
        // A 64- or 16-byte header marks the OS/2 variant, whose fields past offset 40 are not
        // colour masks.
        bool os2_64 = dib == 64 || dib == 16; uint redM = 0, greenM = 0, blueM = 0, alphaM = 0; bool mascarasNoCabecalho = false;
        // The 12-byte core header stores a 16-bit width and a signed 16-bit height, with the bit
        // depth at offset 10 instead of 14.
        if (old) { w = BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(4)); hh = BinaryPrimitives.ReadInt16LittleEndian(h.Slice(6)); bpp = BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(10)); }
        else
        {
            if (dib < 16) throw Erro("cabeçalho DIB curto.");
            w = BinaryPrimitives.ReadInt32LittleEndian(h.Slice(4));
            hh = BinaryPrimitives.ReadInt32LittleEndian(h.Slice(8));
            bpp = BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(14));
            if (dib >= 20) comp = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(16));
            if (dib >= 32) {
                // Resolution is stored in pixels per metre, and one inch is 0.0254 m, so 3780 px/m
                // becomes about 96 dpi.
                dpiX = BinaryPrimitives.ReadInt32LittleEndian(h.Slice(24)) * 0.0254;   // pixels/metro -> dpi
                dpiY = BinaryPrimitives.ReadInt32LittleEndian(h.Slice(28)) * 0.0254;
                if (dpiX < 0 || dpiY < 0) { dpiX = 0; dpiY = 0; }
            }
            if (dib >= 36) palUsed = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(32));
            // Headers of 52 bytes or more embed the red, green and blue masks, and 56 or more add
            // alpha; this flag stops them being re-read after the header.
            if (dib >= 52 && !os2_64) {   // masks
                redM = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(40));
                greenM = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(44));
                blueM = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(48));
                if (dib >= 56) alphaM = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(52));
                mascarasNoCabecalho = true;
            }
        }
        // BITMAPCOREHEADER2 (OS/2, 64/16 bytes): compression 3 = Huffman 1D, 4 = RLE-24, neither supported.
        if (os2_64 && comp == 3) throw new System.NotSupportedException("BMP OS/2 com compressão Huffman 1D não é suportado.");
        if (os2_64 && comp == 4) throw new System.NotSupportedException("BMP OS/2 com compressão RLE24 não é suportado.");
        // int.MinValue is excluded because Math.Abs on it would overflow.
        if (w <= 0 || hh == 0 || hh == int.MinValue) throw Erro("dimensões inválidas.");
        bool bottomUp = hh < 0;
        int absH = Math.Abs(hh);
        // This caps the image at 256 Mi pixels before any per-pixel buffer is allocated.
        if ((long)w * absH > 256L * 1024 * 1024) throw new System.IO.InvalidDataException($"BMP grande demais ({w}×{absH}).");

        int packedStart = 14 + dib;       // start of the masks/palette, right after the DIB header
        // With a 40-byte header, BITFIELDS (3) places three masks and ALPHABITFIELDS (6) places
        // four right after it, and the palette start moves past them.
        if (!old && !mascarasNoCabecalho && (comp == 3 || comp == 6)) {
            int maskBytes = comp == 6 ? 16 : 12;
            if (packedStart + maskBytes > d.Length) throw Erro("máscaras ausentes.");
            redM = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(packedStart));
            greenM = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(packedStart + 4));
            blueM = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(packedStart + 8));
            if (maskBytes == 16) alphaM = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(packedStart + 12));
            packedStart += maskBytes;
        }
        switch (comp) {
            // Compression 4 and 5 mean the pixel area holds a complete JPEG or PNG stream, decoded
            // by that format's own decoder.
            case 4: if ((uint)pix >= (uint)d.Length) throw Erro("deslocamento de pixels inválido.");
                return JpegDecoder.Decode(d.Slice((int)pix));
            case 5: if ((uint)pix >= (uint)d.Length) throw Erro("deslocamento de pixels inválido.");
                return PngDecoder.Decode(d.Slice((int)pix));
        }

        // paleta
        byte[]? pal = null; int palN = 0;
        if (bpp <= 8)
        {
            // Only 1, 2, 4 and 8 bits per pixel are valid indexed depths; 3, 5, 6 and 7 are
            // rejected here.
            if (bpp != 1 && bpp != 2 && bpp != 4 && bpp != 8) throw Erro($"{bpp} bits por pixel inválido.");
            int entry = old ? 3 : 4;
            // A colours-used count is honoured only when it is between 1 and 2^bpp; otherwise the
            // full 2^bpp table is assumed.
            palN = palUsed > 0 && palUsed <= (1 << bpp) ? palUsed : (1 << bpp);
            int palEnd = pix > packedStart && pix <= (ulong)d.Length ? (int)pix : d.Length;  // offBits
            // The entry count is also limited by the bytes between the palette start and the pixel
            // offset; for 8 bpp with 54 and 118 that is (118-54)/4 = 16 entries.
            palN = Math.Min(palN, Math.Max(0, (palEnd - packedStart) / entry));
            // The table is sized for 256 entries, so an index past the entries read maps to black
            // (all zeros).
            pal = new byte[256 * 3];
            for (int i = 0; i < palN; i++)
            {
                // BGR(A) -> RGB
                int p = packedStart + i * entry;
                // Entries are stored blue, green, red, so they are reordered to RGB here.
                pal[i * 3] = d[p + 2]; pal[i * 3 + 1] = d[p + 1]; pal[i * 3 + 2] = d[p];
            }
        }
        else if (bpp != 16 && bpp != 24 && bpp != 32) throw Erro($"{bpp} bits por pixel inválido.");
        // An out-of-range pixel offset falls back to the position just after the palette and
        // masks.
        int packed = pix > 0 && pix < (ulong)d.Length ? (int)pix : packedStart + (pal != null ? palN * (old ? 3 : 4) : 0);
        if (packed >= d.Length) throw Erro("sem dados de pixel.");
        var src = d.Slice(packed);

        if (pal != null)   // índices (RLE 4/8 ou sem compressão 1/2/4/8)
        {
            // The image is expanded first to one palette index byte per pixel, in top-to-bottom
            // output order.
            var idx = new byte[(long)w * absH];
            if (comp == 1 || comp == 2)
            {
                // RLE8 is only valid at 8 bpp and RLE4 only at 4 bpp.
                if ((comp == 1 && bpp != 8) || (comp == 2 && bpp != 4)) throw Erro("RLE incompatível com a profundidade.");
                Rle(src, idx, w, absH, comp == 2);
                // Rle writes rows in stored order, so a positive-height image, which is stored
                // bottom row first, is flipped afterwards.
                if (!bottomUp) InverterLinhas(idx, w, absH);
            }
            else if (comp == 0 || comp == 3)
            {
                // Rows are padded to a multiple of 4 bytes: w = 5 at 4 bpp gives (20 + 31) / 32 *
                // 4 = 4 bytes.
                int rowLen = (int)(((long)w * bpp + 31) / 32 * 4);
                for (int y = 0; y < absH; y++)
                {
                    int rowOff = y * rowLen;
                    // A truncated file stops decoding here, and the remaining rows keep index 0.
                    if (rowOff + (w * bpp + 7) / 8 > src.Length) break;
                    // With a negative height the rows are already top-first and are copied in
                    // order; otherwise the first stored row becomes the last output row.
                    int dy = bottomUp ? y : absH - 1 - y;
                    for (int x = 0; x < w; x++)
                    {
                        int bit = x * bpp;
                        // Pixels are packed from the high bits: for bpp = 4 and x = 3, bit = 12,
                        // so byte 1 is shifted by 8-4-4 = 0 and masked with 0xF.
                        idx[dy * w + x] = (byte)((src[rowOff + (bit >> 3)] >> (8 - bpp - (bit & 7))) & ((1 << bpp) - 1));
                    }
                }
            }
            else throw new System.NotSupportedException($"BMP com compressão {comp} não é suportado.");
            bool gray = true;
            // The palette counts as gray only if every entry read has equal R, G and B; with no
            // entries, entry 0 (zeros) is tested.
            for (int i = 0; i < Math.Max(palN, 1) && gray; i++) gray = pal[i * 3] == pal[i * 3 + 1] && pal[i * 3 + 1] == pal[i * 3 + 2];
            var bmp = new Bitmap(w, absH, gray ? PixelFormat.Gray8 : PixelFormat.Rgb24) { DpiX = dpiX, DpiY = dpiY };
            var px = bmp.Data;
            // In the gray case the red component alone carries the level.
            if (gray) for (long i = 0; i < idx.Length; i++) px[i] = pal[idx[i] * 3];
            else for (long i = 0, j = 0; i < idx.Length; i++, j += 3) { int q = idx[i] * 3; px[j] = pal[q]; px[j + 1] = pal[q + 1]; px[j + 2] = pal[q + 2]; }
            return bmp;
        }

        // sem paleta: 32 bits BGRA, 24 BGR, 16 (5-5-5 ou máscaras)
        switch (comp)
        {
            // Uncompressed and BITFIELDS data are handled below; an RLE code without a palette is
            // rejected.
            case 0 or 3: break;
            case 6: break; // ALPHABITFIELDS
            default: throw new System.NotSupportedException($"BMP com compressão {comp} não é suportado.");
        }
        if (comp != 3 && comp != 6)
        {
            // For uncompressed 32 bpp, an alpha mask given in the header is kept while the colour
            // masks are replaced by the fixed BGRX layout; 16 bpp falls back to 5-5-5.
            uint defAlpha = mascarasNoCabecalho && bpp == 32 ? alphaM : 0;
            if (bpp == 16) { redM = 0x7C00; greenM = 0x03E0; blueM = 0x001F; alphaM = 0; }
            else if (bpp == 32) { redM = 0x00FF0000; greenM = 0x0000FF00; blueM = 0x000000FF; alphaM = defAlpha; }
            else { alphaM = 0; }
        }
        // 32 bits can carry alpha via a 4th mask.
        bool withAlpha = (bpp == 16 || bpp == 32) && alphaM != 0;
        // Source rows use the same 4-byte padding as the indexed path.
        int rowBytes = (int)(((long)w * bpp + 31) / 32 * 4);
        var bmpOut = new Bitmap(w, absH, withAlpha ? PixelFormat.Rgba32 : PixelFormat.Rgb24) { DpiX = dpiX, DpiY = dpiY };
        int bpx = bmpOut.BytesPerPixelValue;
        var o = bmpOut.Data;
        var R = new Canal(redM); var G = new Canal(greenM); var B = new Canal(blueM); var A = new Canal(alphaM);
        bool anyAlpha = false;
        for (int y = 0; y < absH; y++)
        {
            int rowOff = y * rowBytes;
            // A row with fewer bytes than a full line of pixels ends decoding; the rows not yet
            // written stay zero.
            if (rowOff + w * (bpp / 8) > src.Length) break;
            int dstOff = (bottomUp ? y : absH - 1 - y) * bmpOut.Stride;
            if (bpp == 24)
            {
                for (int x = 0; x < w; x++, rowOff += 3, dstOff += 3)
                {
                    // 24-bit data is plain BGR, so it is byte-swapped directly without the masks.
                    o[dstOff] = src[rowOff + 2]; o[dstOff + 1] = src[rowOff + 1]; o[dstOff + 2] = src[rowOff];
                }
                continue;
            }
            for (int x = 0; x < w; x++, rowOff += bpp / 8, dstOff += bpx)
            {
                // 16-bit pixels are read as little-endian words and 32-bit pixels as double words;
                // each channel is then extracted through its mask.
                uint v = bpp == 16 ? BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(rowOff)) : BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(rowOff));
                o[dstOff] = R.Ler(v); o[dstOff + 1] = G.Ler(v); o[dstOff + 2] = B.Ler(v);
                if (withAlpha)
                {
                    byte av = A.Ler(v); o[dstOff + 3] = av; if (av != 0) anyAlpha = true;
                }
            }
        }
        if (withAlpha)
        {
            // Alpha bytes sit at every fourth byte starting at offset 3 of the Rgba32 buffer.
            bool opaque = true; for (int i = 3; i < o.Length && opaque; i += 4) opaque = o[i] == 255;
            // When every alpha is 0 or every alpha is 255, the channel is treated as meaningless
            // and the image is returned as Rgb24.
            if (!anyAlpha || opaque)
            {
                var rgb = new Bitmap(w, absH, PixelFormat.Rgb24) { DpiX = dpiX, DpiY = dpiY };
                for (int i = 0, j = 0; i < o.Length; i += 4, j += 3) { rgb.Data[j] = o[i]; rgb.Data[j + 1] = o[i + 1]; rgb.Data[j + 2] = o[i + 2]; }
                return rgb;
            }
        }
        return bmpOut;
    }

    /// <summary>
    /// Reverses row order in place by swapping the top and bottom rows through a one-row buffer
    /// until the two meet.
    /// </summary>
    private static void InverterLinhas(byte[] idx, int w, int h)
    {
        var tmp = new byte[w];
        for (int top = 0, bot = h - 1; top < bot; top++, bot--)
        {
            System.Array.Copy(idx, (long)top * w, tmp, 0, w);
            System.Array.Copy(idx, (long)bot * w, idx, (long)top * w, w);
            System.Array.Copy(tmp, 0, idx, (long)bot * w, w);
        }
    }

    /// <summary>
    /// Decodes RLE8 or RLE4 into idx in stored row order, starting at row 0; it stops at end of
    /// bitmap, at the last row, or when the input runs out.
    /// </summary>
    private static void Rle(System.ReadOnlySpan<byte> s, byte[] idx, int w, int h, bool rle4)
    {
        int x = 0, y = 0, i = 0;
        while (i + 1 < s.Length && y < h)
        {
            int b0 = s[i], b1 = s[i + 1]; i += 2;
            if (b0 > 0)
            {
                for (int k = 0; k < b0; k++)
                {
                    // A run longer than the remaining width is cut off at the row end instead of
                    // wrapping to the next row.
                    if (x >= w) break;   // contagem maior que a linha: seguro
                    // In RLE4 an encoded run alternates the high and low nibble of its byte,
                    // starting with the high one.
                    byte val = rle4 ? (byte)(((k & 1) == 0) ? (b1 >> 4) : (b1 & 0xF)) : (byte)b1;
                    idx[(long)y * w + x] = val;
                    x++;
                }
                continue;
            }
            switch (b1)
            {
                // End of line resets x and moves down one row.
                case 0: x = 0; y++; continue;          // EOL
                case 1: return;                         // EOB
                case 2:                                 // delta
                    if (i + 1 >= s.Length) return;
                    // A delta skips right and down by two unsigned bytes; the skipped pixels keep
                    // index 0.
                    x += s[i]; y += s[i + 1]; i += 2; continue;
            }
            // literal run
            int n = b1; int bytes = rle4 ? (n + 1) / 2 : n;
            for (int k = 0; k < n; k++)
            {
                // An RLE4 literal packs two indices per byte, so pixel k comes from byte k / 2.
                int p = rle4 ? i + k / 2 : i + k;
                if (p >= s.Length) return;
                byte val = rle4 ? (byte)(((k & 1) == 0) ? (s[p] >> 4) : (s[p] & 0xF)) : s[p];
                // Literal pixels outside the image are consumed from the input but not stored.
                if (x < w && y < h) idx[(long)y * w + x] = val;
                x++;
            }
            // Literal runs are padded to a 16-bit boundary: 5 RLE4 pixels use 3 bytes, so i
            // advances by 4.
            i += bytes + (bytes & 1); // palavra de 16 bits
        }
    }

    /// <summary>Uma máscara de cor do BMP: valor do pixel -> canal de 8 bits.</summary>
    private readonly struct Canal
    {
        /// <summary>
        /// The mask used to isolate this channel's bits in a pixel value.
        /// </summary>
        private readonly uint _m;
        /// <summary>
        /// The shift equal to the mask's trailing zero count, which moves the channel down to bit
        /// 0.
        /// </summary>
        private readonly int _sh;
        /// <summary>
        /// The mask shifted down, used as the channel's maximum raw value.
        /// </summary>
        private readonly uint _max;
        public Canal(uint m)
        {
            _m = m;
            // An empty mask gives a shift of zero, so TrailingZeroCount is never called on 0.
            _sh = m == 0 ? 0 : System.Numerics.BitOperations.TrailingZeroCount(m);
            _max = m == 0 ? 0 : m >> _sh;
        }
        public byte Ler(uint v)
        {
            // An absent channel reads as 0.
            if (_m == 0) return 0;
            uint raw = (v & _m) >> _sh;
            // Raw values are rescaled to 0-255 with rounding; for a 5-bit mask (max 31), raw 16
            // gives (4080 + 15) / 31 = 132.
            return _max == 255 ? (byte)raw : (byte)((raw * 255 + _max / 2) / _max);
        }
    }
}
