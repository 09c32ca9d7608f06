/*
 * Parses a PNG byte span chunk by chunk into a private Estado record, then either reports header
 * facts or inflates the image into a Bitmap. Ler walks the chunks, requires IHDR first, and
 * gathers PLTE, tRNS, pHYs and the joined IDAT bytes. Decodificar sizes one buffer for all Adam7
 * passes, or for the single pass, and inflates IDAT into it with ZLibStream. It then undoes each
 * row's filter with Desfiltrar and writes the pixels with EmitirLinha. Every filtered row is one
 * filter-type byte followed by packed samples, and each pass restarts with a zero previous row.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Talvibex.Core.Imaging;

/// <summary>Informações de cabeçalho varridas de um PNG.</summary>
public sealed class PngInfo
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int BitDepth { get; init; }
    /// <summary>0 cinza, 2 RGB, 3 indexado, 4 cinza+α, 6 RGBA.</summary>
    public int ColorType { get; init; }
    public bool Interlaced { get; init; }
    public bool HasTransparency { get; init; }
    public double DpiX { get; init; }
    public double DpiY { get; init; }
}

/// <summary>Decodificador PNG próprio: todos os tipos de cor e profundidades, deflate via ZLibStream do .NET.</summary>
public static class PngDecoder
{
    private static readonly byte[] Assinatura = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Varre os chunks sem inflar os dados de imagem.</summary>
    public static PngInfo ReadInfo(ReadOnlySpan<byte> data)
    {
        // Exceptions accepted by Falhas.Interna are rethrown as the exception Falhas.Corrompido
        // builds for PNG; other exceptions propagate unchanged.
        try
        {
        // With apenasCabecalho set, Ler stops at the first IDAT, so tRNS or pHYs chunks placed
        // after image data are not seen here.
        var s = Ler(data, apenasCabecalho: true);
        // HasTransparency is true for gray+alpha and RGBA, or whenever a tRNS chunk was seen,
        // regardless of its length.
        return new PngInfo
        {
            Width = s.W, Height = s.H, BitDepth = s.Depth, ColorType = s.Ct, Interlaced = s.Interlace == 1,
            HasTransparency = s.Ct is 4 or 6 || s.Trns != null, DpiX = s.DpiX, DpiY = s.DpiY
        };
        }
        catch (Exception ex) when (Falhas.Interna(ex)) { throw Falhas.Corrompido("PNG", ex); }
    }

    /// <summary>Decodifica o PNG para um <see cref="Bitmap"/> em cinza, RGB ou RGBA.</summary>
    public static Bitmap Decode(ReadOnlySpan<byte> data)
    {
        try { return Decodificar(data); }
        catch (Exception ex) when (Falhas.Interna(ex)) { throw Falhas.Corrompido("PNG", ex); }
    }

    private static Bitmap Decodificar(ReadOnlySpan<byte> data)
    {
        var e = Ler(data, apenasCabecalho: false);
        if (e.Idat == null || e.Idat.Length == 0) throw Erro("sem dados de imagem (IDAT).");

        // Samples per pixel by color type; an indexed pixel has one sample, its palette index.
        var canais = e.Ct switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        var bitsPx = canais * e.Depth;
        // Packed bytes in a row of w pixels, rounded up: 5 pixels of 1-bit gray take (5+7)/8 = 1
        // byte, and 3 pixels of 4-bit palette take (12+7)/8 = 2 bytes.
        long RowBytes(long w) => (w * bitsPx + 7) / 8;
        // Filter distance in bytes: 1 when a pixel has fewer than 8 bits, and 64/8 = 8 for 16-bit
        // RGBA.
        var bpp = Math.Max(1, bitsPx / 8);
        // Caps the pixel count at 2^28, so 16384×16384 is the largest square accepted.
        if ((long)e.W * e.H > 268_435_456L) throw new InvalidDataException($"PNG grande demais ({e.W}×{e.H}).");

        // passes do entrelaçamento Adam7
        var passes = e.Interlace == 1
            ? new[] { (0,0,8,8),(4,0,8,8),(0,4,4,8),(2,0,4,4),(0,2,2,4),(1,0,2,2),(0,1,1,2) }
            : new[] { (0,0,1,1) };

        // Each pass tuple is (x0, y0, dx, dy). A pass has ceil((W - x0)/dx) columns, so for W = 10
        // the first Adam7 pass has (10+7)/8 = 2 columns and the second has (10-4+7)/8 = 1. Empty
        // passes of tiny images add nothing, and every row carries one extra filter byte.
        long totalFiltrado = 0;
        foreach (var (x0, y0, dx, dy) in passes)
        {
            var pw = (e.W - x0 + dx - 1) / dx;
            var ph = (e.H - y0 + dy - 1) / dy;
            if (pw > 0 && ph > 0) totalFiltrado += ph * (RowBytes(pw) + 1);
        }
        // The whole filtered stream must fit one array. Above 64 MiB the IDAT size is also
        // checked: 110,000,000 filtered bytes need at least 100,000 compressed bytes.
        if (totalFiltrado > int.MaxValue - 64) throw new InvalidDataException("PNG grande demais.");
        // zip bomb: o deflate comprime no máximo ~1032:1 (1 bit → 258 bytes); a razão usada deixa margem.
        if (totalFiltrado > 64L << 20 && totalFiltrado / 1100 > e.Idat.Length) throw Erro("dados comprimidos insuficientes para as dimensões declaradas.");
        var filtrado = new byte[totalFiltrado];
        var got = 0;
        // Writing in Ler left the stream at its end, so it is rewound before inflating.
        e.Idat.Position = 0;
        try
        {
            using var z = new ZLibStream(e.Idat, CompressionMode.Decompress);
            // Read may return fewer bytes than asked, so the loop repeats until the buffer is full
            // or the stream ends.
            int r;
            while (got < filtrado.Length && (r = z.Read(filtrado, got, filtrado.Length - got)) > 0) got += r;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // dados parciais já decodificados ficam; o resto fica zerado
        }
        // A truncated or damaged stream is tolerated as long as some bytes came out; got limits
        // which rows are decoded below.
        if (got == 0) throw Erro("fluxo zlib inválido.");

        // Gray tRNS needs one 16-bit value (2 bytes) and RGB needs three (6 bytes), so shorter
        // chunks give no alpha, while any indexed tRNS counts.
        var alpha = e.Trns != null &&
                    (e.Ct == 3 || (e.Ct == 0 && e.Trns.Length >= 2) || (e.Ct == 2 && e.Trns.Length >= 6));
        // Usable tRNS data widens gray, RGB and indexed output to RGBA; gray+alpha and RGBA always
        // decode to Rgba32.
        var format = e.Ct switch { 0 => alpha ? PixelFormat.Rgba32 : PixelFormat.Gray8, 2 or 3 => alpha ? PixelFormat.Rgba32 : PixelFormat.Rgb24, _ => PixelFormat.Rgba32 };
        var bmp = new Bitmap(e.W, e.H, format) { DpiX = e.DpiX, DpiY = e.DpiY };
        // The palette is expanded to 256 RGBA entries, so any index up to 255 is in range. Entries
        // past the last complete PLTE triple are black, and alpha comes from tRNS only for indexed
        // images, otherwise it is 255.
        var pal = new byte[1024];
        for (var i = 0; i < 256; i++)
        {
            var j = i * 3;
            pal[i * 4] = e.Plte != null && j + 2 < e.Plte.Length ? e.Plte[j] : (byte)0;
            pal[i * 4 + 1] = e.Plte != null && j + 2 < e.Plte.Length ? e.Plte[j + 1] : (byte)0;
            pal[i * 4 + 2] = e.Plte != null && j + 2 < e.Plte.Length ? e.Plte[j + 2] : (byte)0;
            pal[i * 4 + 3] = (byte)(e.Ct == 3 && e.Trns != null && i < e.Trns.Length ? e.Trns[i] : 255);
        }
        // Transparent key colors are held as 16-bit big-endian values; -1 can never equal a
        // sample, which is at least 0, so it disables the match.
        var trnsG = alpha && e.Ct == 0 ? (e.Trns![0] << 8) | e.Trns[1] : -1;
        int trnsR = -1, trnsGr = -1, trnsB = -1;
        if (alpha && e.Ct == 2) { trnsR = (e.Trns![0] << 8) | e.Trns[1]; trnsGr = (e.Trns[2] << 8) | e.Trns[3]; trnsB = (e.Trns[4] << 8) | e.Trns[5]; }

        var offset = 0;
        foreach (var (x0, y0, dx, dy) in passes)
        {
            var pw = (e.W - x0 + dx - 1) / dx;
            var ph = (e.H - y0 + dy - 1) / dy;
            if (pw <= 0 || ph <= 0) continue;
            // Each pass begins with prev all zeros, because filters treat the row above the first
            // row as zero. After each row the buffers are swapped, so the decoded row becomes
            // prev.
            var rb = (int)RowBytes(pw);
            var cur = new byte[rb];
            var prev = new byte[rb];
            for (var row = 0; row < ph; row++)
            {
                var y = y0 + row * dy;
                // If a row's bytes lie beyond what was inflated, offset is pushed so high that
                // every later row in every pass fails this check too, leaving those rows
                // unwritten.
                if (offset + 1 + rb > got) { offset = int.MaxValue / 2; break; } // dados insuficientes
                var f = filtrado[offset];
                Array.Copy(filtrado, offset + 1, cur, 0, rb);
                offset += 1 + rb;
                Desfiltrar(f, cur, prev, bpp);
                EmitirLinha(e, cur, bmp, y, x0, dx, pw, pal, trnsG, trnsR, trnsGr, trnsB);
                (cur, prev) = (prev, cur);
            }
        }
        return bmp;
    }

    /// <summary>
    /// Reverses filter f in place on a, using p as the decoded row above and bpp as the left
    /// distance; left and upper-left neighbours before index bpp count as zero. Sums wrap modulo
    /// 256 through the byte casts.
    /// </summary>
    private static void Desfiltrar(int f, byte[] a, byte[] p, int bpp)
    {
        var n = a.Length;
        switch (f)
        {
            case 0: break;
            case 1: for (var i = bpp; i < n; i++) a[i] = (byte)(a[i] + a[i - bpp]); break;
            case 2: for (var i = 0; i < n; i++) a[i] = (byte)(a[i] + p[i]); break;
            case 3:
                // Average filter: the first bpp bytes add half of the byte above, so a raw 10 with
                // 7 above becomes 10+3 = 13.
                for (var i = 0; i < bpp && i < n; i++) a[i] = (byte)(a[i] + (p[i] >> 1));
                for (var i = bpp; i < n; i++) a[i] = (byte)(a[i] + ((a[i - bpp] + p[i]) >> 1));
                break;
            case 4:
                for (var i = 0; i < bpp && i < n; i++) a[i] = (byte)(a[i] + p[i]);
                for (var i = bpp; i < n; i++)
                {
                    // Paeth picks whichever of left, above and upper-left is closest to
                    // left+above-upperleft, preferring left, then above, on ties. For va=10, vb=20
                    // and vc=15, pr=15 and the distances are 5, 5 and 0, so 15 is added.
                    var va = a[i - bpp]; var vb = p[i]; var vc = p[i - bpp];
                    var pr = va + vb - vc;
                    var da = Math.Abs(pr - va); var db = Math.Abs(pr - vb); var dc = Math.Abs(pr - vc);
                    a[i] = (byte)(a[i] + (da <= db && da <= dc ? va : db <= dc ? vb : vc));
                }
                break;
            default: throw Erro($"tipo de filtro {f} inválido.");
        }
    }

    /// <summary>
    /// Writes n decoded pixels of one pass row into bmp at row y, in columns x0, x0+dx, and so on.
    /// Samples are reduced to 8 bits, and alpha comes from the sample, the palette or a tRNS key
    /// match.
    /// </summary>
    private static void EmitirLinha(Estado e, byte[] l, Bitmap bmp, int y, int x0, int dx, int n, byte[] paleta, int trnsG, int trnsR, int trnsGr, int trnsB)
    {
        var dados = bmp.Data;
        var bpp = bmp.BytesPerPixelValue;
        var row = y * bmp.Stride;
        var depth = e.Depth;
        var rgba = bmp.Format == PixelFormat.Rgba32;
        // cópia direta: 8 bits, sem conversão de formato
        if (dx == 1 && depth == 8 && ((e.Ct == 0 && !rgba) || (e.Ct == 2 && !rgba) || e.Ct == 6))
        {
            // 8-bit gray and RGB without tRNS alpha, and 8-bit RGBA, in a non-interlaced row are
            // copied straight, n*bpp bytes from the start of the row.
            l.AsSpan(0, n * bpp).CopyTo(dados.AsSpan(row));
            return;
        }
        // Gray below 8 bits is scaled so its top value maps to 255: 1-bit gives 255/1 = 255, 2-bit
        // gives 255/3 = 85, and 4-bit gives 255/15 = 17. Indexed samples use maxPix only as a
        // mask.
        var maxPix = (1 << Math.Min(depth, 8)) - 1;
        var escala = depth < 8 ? 255 / maxPix : 1;
        for (var j = 0; j < n; j++)
        {
            // Pixel j of an interlaced pass lands at column x0 + j*dx.
            var o = row + (x0 + j * dx) * bpp;
            switch (e.Ct)
            {
                case 0: // escala de cinza (1,2,4,8,16 bits)
                {
                    int g;
                    // Sub-byte samples are packed from the most significant bit. For depth 2 and j
                    // = 5, the byte is 10>>3 = 1, the bit offset is 10&7 = 2 and the shift is
                    // 8-2-2 = 4, masked with 3.
                    if (depth == 16) g = (l[2 * j] << 8) | l[2 * j + 1];
                    else if (depth == 8) g = l[j];
                    else g = (l[j * depth >> 3] >> (8 - depth - (j * depth & 7))) & maxPix;
                    // 16-bit gray keeps only the high byte as color, but the tRNS test compares
                    // the full 16-bit value g.
                    var cinza = depth == 16 ? l[2 * j] : depth == 8 ? g : g * escala;
                    if (rgba)
                    {
                        dados[o] = dados[o + 1] = dados[o + 2] = (byte)cinza;
                        dados[o + 3] = (byte)(g == trnsG ? 0 : 255);
                    }
                    else dados[o] = (byte)cinza;
                    break;
                }
                case 2: // RGB
                {
                    int r, gr, b;
                    // 16-bit channels keep their high bytes, at offsets 0, 2 and 4 of each 6-byte
                    // pixel.
                    if (depth == 16) { var k = j * 6; r = l[k]; gr = l[k + 2]; b = l[k + 4]; }
                    else { var k = j * 3; r = l[k]; gr = l[k + 1]; b = l[k + 2]; }
                    dados[o] = (byte)r; dados[o + 1] = (byte)gr; dados[o + 2] = (byte)b;
                    if (rgba)
                    {
                        bool eh;
                        if (depth == 16)
                        {
                            var k = j * 6;
                            // The key match for 16-bit RGB compares full 16-bit values, not the
                            // truncated bytes.
                            eh = ((l[k] << 8) | l[k + 1]) == trnsR && ((l[k + 2] << 8) | l[k + 3]) == trnsGr && ((l[k + 4] << 8) | l[k + 5]) == trnsB;
                        }
                        else eh = r == trnsR && gr == trnsGr && b == trnsB;
                        dados[o + 3] = (byte)(eh ? 0 : 255);
                    }
                    break;
                }
                case 3: // indexado
                {
                    int idx;
                    if (depth == 8) idx = l[j];
                    else idx = (l[j * depth >> 3] >> (8 - depth - (j * depth & 7))) & maxPix;
                    var po = idx * 4;
                    dados[o] = paleta[po]; dados[o + 1] = paleta[po + 1]; dados[o + 2] = paleta[po + 2];
                    if (rgba) dados[o + 3] = paleta[po + 3];
                    break;
                }
                case 4: // cinza + alfa
                {
                    byte cz, alfa;
                    // 16-bit gray+alpha pixels are 4 bytes, with gray at offset 0 and alpha at 2,
                    // high bytes only.
                    if (depth == 16) { cz = l[4 * j]; alfa = l[4 * j + 2]; }
                    else { cz = l[2 * j]; alfa = l[2 * j + 1]; }
                    dados[o] = dados[o + 1] = dados[o + 2] = cz; dados[o + 3] = alfa;
                    break;
                }
                default: // 6: RGBA
                {
                    if (depth == 16)
                    {
                        var k = j * 8;
                        dados[o] = l[k]; dados[o + 1] = l[k + 2]; dados[o + 2] = l[k + 4]; dados[o + 3] = l[k + 6];
                    }
                    else
                    {
                        var k = j * 4;
                        dados[o] = l[k]; dados[o + 1] = l[k + 1]; dados[o + 2] = l[k + 2]; dados[o + 3] = l[k + 3];
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Chunk state shared by Ler and the decoding steps. TemIhdr records that a valid IHDR was
    /// seen, and Idat accumulates IDAT bodies in file order.
    /// </summary>
    private sealed class Estado
    {
        public int W, H, Depth, Ct, Interlace;
        public byte[]? Plte, Trns;
        public double DpiX, DpiY;
        public MemoryStream? Idat;
        public bool TemIhdr;
    }

    private static InvalidDataException Erro(string m) => new("PNG corrompido: " + m);

    /// <summary>
    /// Big-endian 32-bit read, the byte order of PNG lengths and header fields.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> d, int o) => (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];

    private static Estado Ler(ReadOnlySpan<byte> d, bool apenasCabecalho)
    {
        if (d.Length < 8 || !d[..8].SequenceEqual(Assinatura)) throw Erro("assinatura inválida.");
        var e = new Estado();
        var pos = 8;
        // A chunk is a length (4 bytes), a type (4 bytes), the body and then 4 more bytes, hence
        // pos += 12 + len.
        while (pos + 8 <= d.Length)
        {
            long len = U32(d, pos);
            var t = d.Slice(pos + 4, 4);
            var data = d[(pos + 8)..];
            // A body shorter than its declared length is clipped to what remains; it is still
            // processed, and the loop then stops.
            var avail = (int)Math.Min(len, data.Length);
            if (avail < 0) break;
            var body = data[..avail];
            var truncado = avail < len;
            var tipo = System.Text.Encoding.ASCII.GetString(t);
            // IHDR must be the first chunk.
            if (!e.TemIhdr && tipo != "IHDR") throw Erro("IHDR ausente.");
            switch (tipo)
            {
                case "IHDR":
                    if (body.Length < 13) throw Erro("IHDR curto.");
                    var w = U32(body, 0); var h = U32(body, 4);
                    // Width and height must be 1..2^31-1, so the int casts stay positive.
                    if (w == 0 || h == 0 || w > 0x7FFFFFFF || h > 0x7FFFFFFF) throw Erro("dimensões inválidas.");
                    e.W = (int)w; e.H = (int)h; e.Depth = body[8]; e.Ct = body[9]; e.Interlace = body[12];
                    // Allowed bit depths per color type; indexed images cannot use 16 bits, and
                    // RGB, gray+alpha and RGBA need 8 or 16.
                    var okDepth = (e.Ct, e.Depth) switch
                    {
                        (0, 1 or 2 or 4 or 8 or 16) => true,
                        (2 or 4 or 6, 8 or 16) => true,
                        (3, 1 or 2 or 4 or 8) => true,
                        _ => false
                    };
                    if (!okDepth) throw Erro($"combinação tipo de cor {e.Ct} / {e.Depth} bits inválida.");
                    if (e.Interlace > 1) throw Erro("método de entrelaçamento inválido.");
                    e.TemIhdr = true;
                    break;
                case "PLTE": e.Plte = body.ToArray(); break;
                case "tRNS": e.Trns = body.ToArray(); break;
                case "pHYs":
                    // Unit 1 is the metre, and pixels per metre times 0.0254 gives dpi, so 2835
                    // becomes about 72.0; with other units DpiX and DpiY stay 0.
                    if (body.Length >= 9 && body[8] == 1) { e.DpiX = U32(body, 0) * 0.0254; e.DpiY = U32(body, 4) * 0.0254; }
                    break;
                case "IDAT":
                    // A header-only scan stops at the first IDAT; otherwise the bodies of all IDAT
                    // chunks are joined into one zlib stream.
                    if (apenasCabecalho) return e;
                    (e.Idat ??= new MemoryStream()).Write(body);
                    break;
                // IEND ends the scan; chunk types not listed fall through and are skipped.
                case "IEND": return e;
            }
            if (truncado) break;
            pos += 12 + (int)len;
        }
        // Reaching the end of the data without IEND is accepted as long as IHDR was seen.
        if (!e.TemIhdr) throw Erro("IHDR ausente.");
        return e;
    }
}
