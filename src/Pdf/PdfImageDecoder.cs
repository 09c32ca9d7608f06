/*
 * Turns a PDF image stream into a gray, RGB or CMYK Bitmap, or a one-bit Bitonal, and wraps it in
 * DecodedPdfImage with its bit depth and color space name. TryDecode guards Decodificar, which
 * validates the dictionary, strips the generic filters, resolves the color space with
 * ResolverEspaco and reads /Decode with LerDecode. It then picks one of three paths:
 * DecodificarJpeg for DCT data, an inline CCITT step that rewrites the data as packed one-bit gray
 * samples, or DecodificarAmostras for raw samples. DecodificarAmostras unpacks values with Amostra
 * and maps them through tables built by Lut or through the palette.
 */
using Talvibex.Core.Imaging;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Converte o stream de uma imagem do PDF (/Image) num <see cref="Bitmap"/>.
///
/// Filtros (/Filter, /DecodeParms após os filtros genéricos — Flate, LZW, RunLength):
/// .jpg/DCTDecode (→ Talvibex.Core.Imaging.JpegDecoder), CCITTFax (→ Talvibex.Core.Imaging.Ccitt),
/// JPX e JBIG2 ficam para um pacote posterior (geram erro nomeado).
///
/// Modelos de cor (/ColorSpace, resolvido por referências indiretas, ICC e Indexed):
/// DeviceGray/CalGray, DeviceRGB/CalRGB, DeviceCMYK, ICCBased (por /N, com /Alternate),
/// Indexed (tabela em string ou stream, base Gray/RGB/CMYK). Separation, DeviceN e Lab
/// geram erro nomeado (a conversão para RGB exigiria tintas do perfil/colorantes).
///
/// Profundidades: 1, 2, 4, 8 e 16 bits. ImageMask (desenho com a cor de preenchimento)
/// e Pattern geram erro nomeado.
/// </summary>
public static class PdfImageDecoder
{
    /// <summary>
    /// Resolved color space. Familia drives every later branch, and Comps is the number of samples
    /// per pixel in the stream.
    /// </summary>
    private sealed class EspacoCor
    {
        public string Nome = "";
        public string Familia = ""; // Gray | RGB | CMYK | Indexed
        /// <summary>
        /// Samples per pixel: 1 for Indexed, because each pixel is a single palette index.
        /// </summary>
        public int Comps;
        public string BaseFamilia = ""; // Gray | RGB | CMYK (para Indexed)
        /// <summary>
        /// Component count of the base space, which is the size of each palette entry in Lookup.
        /// </summary>
        public int BaseComps;
        /// <summary>
        /// Highest valid palette index, clamped to 0..255. Larger sample indices are clamped to
        /// this value when the palette is expanded.
        /// </summary>
        public int HiVal;
        /// <summary>
        /// Palette bytes packed as consecutive BaseComps-sized entries. Entries missing from a
        /// short table are read as 0.
        /// </summary>
        public byte[] Lookup = Array.Empty<byte>();
    }

    /// <summary>Decodifica a imagem. Nunca lança; em falha, retorna false e nomeia a causa.</summary>
    public static bool TryDecode(PdfDocument doc, PdfStream imageStream,
        out DecodedPdfImage? img, out string? reason)
    {
        img = null;
        reason = null;
        try
        {
            // The out parameters are set by Decodificar itself. When one of the caught exceptions
            // is thrown, they are overwritten below.
            return Decodificar(doc, imageStream, out img, out reason);
        }
        catch (OutOfMemoryException)
        {
            // Out of memory gets its own message, separate from the damaged-data case below.
            reason = "memória insuficiente para decodificar a imagem";
            return false;
        }
        catch (Exception ex) when (ex is PdfException or InvalidDataException or ArgumentException
            or IndexOutOfRangeException or InvalidOperationException or OverflowException or FormatException)
        {
            // The exception message is appended so the caller can tell which kind of damage was
            // found.
            reason = "dados de imagem danificados (" + ex.Message + ")";
            return false;
        }
    }

    private static bool Decodificar(PdfDocument doc, PdfStream s,
        out DecodedPdfImage? img, out string? reason)
    {
        img = null;
        reason = null;
        PdfDictionary d = s.Dictionary;

        // A stencil mask has no colors of its own, so it is rejected before any data is decoded.
        if (d.GetBool("ImageMask") == true)
        {
            reason = "máscara de imagem (/ImageMask) não é suportada";
            return false;
        }
        // Missing dimensions become 0 and fail the check below. The upper bound keeps later buffer
        // sizes such as stride × height within reach.
        long w = d.GetInt("Width") ?? 0, h = d.GetInt("Height") ?? 0;
        if (w <= 0 || h <= 0 || w > 131072 || h > 131072)
        { reason = "dimensões de imagem inválidas"; return false; }

        // Only the generic filters are applied here. The remaining image-specific filter, if any,
        // comes back by name together with its parameters.
        byte[] data = s.DecodeUntilImageFilter(out string? filter, out PdfDictionary? DecodeParms);
        if (filter == "JBIG2Decode") { reason = "imagem JBIG2 não é suportada"; return false; }
        if (filter == "JPXDecode") { reason = "imagem JPEG 2000 (JPX) não é suportada"; return false; }
        if (filter is not (null or "DCTDecode" or "CCITTFaxDecode"))
        { reason = "filtro " + filter + " não é suportado"; return false; }

        // When /BitsPerComponent is absent, CCITT data defaults to 1 bit and everything else to 8.
        int bpc = (int)(d.GetInt("BitsPerComponent") ?? (filter == "CCITTFaxDecode" ? 1 : 8));

        // --- espaço de cor ---
        EspacoCor? cs = null;
        PdfObject? csObj = d["ColorSpace"];
        if (csObj != null)
        {
            // Resolution errors set the reason. A missing /ColorSpace is allowed here because JPEG
            // can infer the space from its component count, and CCITT defaults to gray.
            cs = ResolverEspaco(doc, csObj, 0, out reason);
            if (cs == null) return false;
        }
        double[]? decode = LerDecode(doc, d);

        // --- JPEG: o próprio codec já aplica o ColorTransform (APP14 Adobe / heurística) ---
        if (filter == "DCTDecode")
            return DecodificarJpeg(data, DecodeParms, cs, decode, out img, out reason);

        // --- CCITT: bitonal, convertido em amostras de 1 bit ---
        if (filter == "CCITTFaxDecode")
        {
            bpc = 1;
            // Missing parameters fall back one by one: K defaults to 0, Columns to 1728, and Rows
            // to the image height.
            int k = (int?)DecodeParms?.GetInt("K") ?? 0;
            int cols = (int)Math.Clamp(DecodeParms?.GetInt("Columns") ?? 1728, 1, 131072);
            // A Rows value of 0 passes the clamp and is then replaced by the image height in the
            // call below.
            int rows = (int)Math.Clamp(DecodeParms?.GetInt("Rows") ?? h, 0, 131072);
            bool blackIs1 = DecodeParms?.GetBool("BlackIs1") == true;
            var b = Imaging.Ccitt.Decode(data, cols, rows > 0 ? rows : (int)h, k, blackIs1,
                DecodeParms?.GetBool("EncodedByteAlign") == true,
                DecodeParms?.GetBool("EndOfLine") == true, DecodeParms?.GetBool("EndOfBlock") ?? true);
            // 1 = claro, 0 = escuro na convenção do codificador da plataforma.
            int stride = ((int)w + 7) / 8;
            // The CCITT result is repacked into rows of ceil(w/8) bytes. For example, w = 10 gives
            // a stride of 2.
            var inv = new byte[stride * h];
            int w2 = (int)Math.Min(w, b.Width), h2 = (int)Math.Min(h, b.Height);
            for (int y = 0; y < h; y++)
            {
                var row = inv.AsSpan(y * stride, stride);
                if (y < h2)
                {
                    // When the widths match, a raw row copy is taken. Otherwise each black pixel
                    // sets its bit MSB-first, and bits beyond the decoded width stay 0.
                    if (b.Width == w) b.Data.AsSpan(y * b.Stride, stride).CopyTo(row);
                    else for (int x = 0; x < w2; x++)
                        if (b.IsBlack(x, y)) row[x >> 3] |= (byte)(0x80 >> (x & 7));
                }
                // Unless BlackIs1 is set, every byte of the row is inverted. This includes padding
                // bits and any rows past the decoded height, which become all ones.
                if (!blackIs1)
                    for (int i = 0; i < stride; i++) row[i] = (byte)~row[i];
            }
            data = inv;
            // The repacked data is then decoded like any 1-bit DeviceGray image, unless an
            // explicit color space was resolved earlier.
            cs ??= new EspacoCor { Nome = "DeviceGray", Familia = "Gray", Comps = 1 };
        }

        if (cs == null) { reason = "imagem sem espaço de cor"; return false; }
        if (bpc is not (1 or 2 or 4 or 8 or 16))
        { reason = bpc + " bits por componente não é suportado"; return false; }

        return DecodificarAmostras(data, (int)w, (int)h, bpc, cs, decode, out img, out reason);
    }

    private static double[]? LerDecode(PdfDocument doc, PdfDictionary d)
    {
        // A missing /Decode, or one with fewer than two numbers, yields null, which every caller
        // treats as the identity mapping.
        if (doc.Resolve(d["Decode"]) is not PdfArray a || a.Count < 2) return null;
        var r = new double[a.Count];
        for (int i = 0; i < a.Count; i++)
            r[i] = PdfSerializer.AsNumber(doc.Resolve(a[i])) ?? 0;
        return r;
    }

    private static EspacoCor? ResolverEspaco(PdfDocument doc, PdfObject o, int prof, out string? reason)
    {
        reason = null;
        // Alternate and Indexed base spaces recurse. The depth cap stops reference cycles from
        // recursing without end.
        if (prof > 8) { reason = "espaço de cor inválido"; return null; }
        o = doc.Resolve(o);
        string? nome;
        PdfArray? arr = null;
        switch (o)
        {
            case PdfName n:
                nome = n.Value;
                break;
            // An array form takes its family name from the first element. The array is kept for
            // ICCBased and Indexed parameters.
            case PdfArray a when a.Count > 0 && doc.Resolve(a[0]) is PdfName n2:
                nome = n2.Value; arr = a;
                break;
            default:
                reason = "espaço de cor inválido"; return null;
        }
        switch (nome)
        {
            case "DeviceGray": case "CalGray": case "G":
                return new EspacoCor { Nome = nome == "G" ? "DeviceGray" : nome, Familia = "Gray", Comps = 1 };
            case "DeviceRGB": case "RGB": case "CalRGB":
                return new EspacoCor { Nome = nome == "RGB" ? "DeviceRGB" : nome, Familia = "RGB", Comps = 3 };
            case "DeviceCMYK": case "CMYK":
                return new EspacoCor { Nome = "DeviceCMYK", Familia = "CMYK", Comps = 4 };
            case "ICCBased":
            {
                if (arr == null || arr.Count < 2 || doc.Resolve(arr[1]) is not PdfStream perfil)
                { reason = "perfil ICC inválido"; return null; }
                long n = perfil.Dictionary.GetInt("N") ?? 0;
                // The ICC profile is not applied. Only /N is used to pick the Gray, RGB or CMYK
                // family.
                if (n is 1 or 3 or 4) return new EspacoCor { Nome = "ICCBased", Familia = n == 1 ? "Gray" : n == 3 ? "RGB" : "CMYK", Comps = (int)n };
                // N = 2 (ou outro): substitui pelo /Alternate, como prescreve a ISO 32000.
                if (perfil.Dictionary["Alternate"] is { } alt)
                {
                    var e = ResolverEspaco(doc, alt, prof + 1, out reason);
                    if (e == null) return null;
                    // The alternate space supplies the family and component count, but the
                    // reported name stays ICCBased.
                    e.Nome = "ICCBased";
                    return e;
                }
                reason = "perfil ICC com número de componentes não suportado"; return null;
            }
            case "Indexed":
            case "I":
            {
                // [ /Indexed base hival lookup ]
                if (arr == null || arr.Count < 4)
                { reason = "espaço de cor indexado inválido"; return null; }
                var baseCs = ResolverEspaco(doc, arr[1], prof + 1, out reason);
                if (baseCs == null) return null;
                // An Indexed base inside another Indexed space is rejected, because its palette
                // entries would themselves be indices.
                if (baseCs.Familia == "Indexed")
                { reason = "espaço de cor indexado inválido"; return null; }
                // For example, a hival of 300 becomes 255, and a non-numeric hival becomes 0.
                int hi = (int)Math.Clamp(PdfSerializer.AsNumber(doc.Resolve(arr[2])) ?? 0, 0, 255);
                byte[] lut = doc.Resolve(arr[3]) switch
                {
                    PdfString ps => ps.Value,
                    PdfStream ss => ss.GetDecodedData(),
                    _ => Array.Empty<byte>()
                };
                return new EspacoCor { Nome = "Indexed", Familia = "Indexed", Comps = 1,
                    BaseFamilia = baseCs.Familia, BaseComps = baseCs.Comps, HiVal = hi, Lookup = lut };
            }
            case "Lab":
                reason = "espaço de cor Lab não é suportado"; return null;
            case "Separation":
                reason = "espaço de cor Separation (cor especial) não é suportado"; return null;
            case "DeviceN":
                reason = "espaço de cor DeviceN não é suportado"; return null;
            case "Pattern":
                reason = "espaço de cor Pattern não é suportado"; return null;
            default:
                reason = "espaço de cor " + nome + " não é suportado"; return null;
        }
    }

    private static bool DecodificarJpeg(byte[] dados, PdfDictionary? parms, EspacoCor? cs, double[]? decode,
        out DecodedPdfImage? img, out string? reason)
    {
        img = null;
        reason = null;
        // Header information is read first so the color space can be checked against the JPEG
        // component count before full decoding.
        var info = JpegDecoder.ReadInfo(dados);
        if (cs != null && cs.Familia == "Indexed")
        { reason = "JPEG com espaço de cor indexado não é suportado"; return false; }
        if (cs != null && cs.Comps != info.Components)
        { reason = "espaço de cor incompatível com o JPEG"; return false; }

        var dica = JpegDica.Auto;
        // ColorTransform is honored only for 3-component data: 0 forces RGB, 1 forces YCbCr, and
        // anything else leaves the decoder's own detection.
        if (info.Components == 3)
        {
            long? ct = parms?.GetInt("ColorTransform");
            if (ct == 0) dica = JpegDica.Rgb;
            else if (ct == 1) dica = JpegDica.YCbCr;
        }
        var bmp = JpegDecoder.Decode(dados, dica);
        // Decode [1 0] em DCT = inverter o sinal.
        bool inverter = decode is { Length: >= 2 } && decode[0] > decode[1]
            && (info.Components != 4 || info.AdobeTransform < 0);
        if (inverter)
        {
            var ds = bmp.Data;
            for (int i = 0; i < ds.Length; i++) ds[i] = (byte)~ds[i];
        }
        img = new DecodedPdfImage
        {
            Image = bmp,
            BitsPerComponent = 8,
            ColorSpaceName = cs?.Nome ?? (info.Components == 1 ? "DeviceGray"
                                        : info.Components == 3 ? "DeviceRGB" : "DeviceCMYK"),
            WasJpeg = true,
            JpegQualityEstimate = EstimarQualidadeJpeg(dados)
        };
        return true;
    }

    /// <summary>Melhor fator IJG (1-100) cuja tabela ×50 reproduz as tabelas de quantização do JPEG.</summary>
    public static int EstimarQualidadeJpeg(byte[] jpeg)
    {
        int[]? q = null;
        // Scanning starts after the two-byte SOI marker and walks segment by segment. It stops at
        // SOS or EOI, so only tables before the scan are seen.
        int i = 2;
        while (i + 4 <= jpeg.Length && q == null)
        {
            if (jpeg[i] != 0xFF) { i++; continue; }
            int m = jpeg[i + 1];
            // A repeated 0xFF is a fill byte, so the scan advances by one byte and reads the
            // marker again.
            if (m == 0xFF) { i++; continue; }
            // These markers have no length field, so only the two marker bytes are skipped.
            if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
            if (m == 0xDA || m == 0xD9) break;
            int len = (jpeg[i + 2] << 8) | jpeg[i + 3];
            if (len < 2) break;
            if (m == 0xDB)
            {
                int p = i + 4, end = Math.Min(jpeg.Length, i + 2 + len);
                while (p < end)
                {
                    int pq = jpeg[p] >> 4, id = jpeg[p] & 0x0F; p++;
                    // Pq selects 8-bit entries (64 bytes) or 16-bit entries (128 bytes). Tables
                    // with a nonzero id are skipped.
                    int sz = pq == 0 ? 64 : 128;
                    if (p + sz > end) break;
                    if (id == 0)
                    {
                        q = new int[64];
                        for (int k = 0; k < 64; k++)
                            q[JpegComum.ZigZag[k]] = pq == 0 ? jpeg[p + k] : (jpeg[p + 2 * k] << 8) | jpeg[p + 2 * k + 1];
                        break;
                    }
                    p += sz;
                }
            }
            i += 2 + len;
        }
        // Without a table 0, the result is -1.
        if (q == null) return -1;
        var baseT = JpegComum.QuantLuma;
        int best = -1; double bestD = double.MaxValue;
        for (int f = 1; f <= 100; f++)
        {
            // This is IJG scaling: f = 25 gives s = 200, so a base entry of 16 becomes
            // (3200+50)/100 = 32. f = 75 gives s = 50, so 16 becomes 8.
            int s = f < 50 ? 5000 / f : 200 - 2 * f;
            double soma = 0;
            for (int k = 0; k < 64; k++)
            {
                int qq = Math.Clamp((baseT[k] * s + 50) / 100, 1, 255);
                soma += Math.Abs(qq - q[k]);
            }
            // The strict comparison keeps the lowest factor when several factors give the same
            // total difference.
            if (soma < bestD) { bestD = soma; best = f; }
        }
        return best;
    }

    private static bool DecodificarAmostras(byte[] dados, int w, int h, int bpc, EspacoCor cs,
        double[]? decode, out DecodedPdfImage? img, out string? reason)
    {
        img = null;
        reason = null;
        int comps = cs.Comps;
        // Rows are padded to whole bytes. For example, w = 10, 3 components and 4 bits give
        // (120+7)/8 = 15 bytes.
        long bytesLinha = ((long)w * comps * bpc + 7) / 8;
        long total = bytesLinha * h;
        // The size is computed in long and rejected if it would not fit the buffers indexed with
        // int below.
        if (total > int.MaxValue - 64) { reason = "imagem grande demais"; return false; }
        int stride = (int)bytesLinha;
        if (dados.Length < total)
        {
            // preenche o que faltar com zero (stream truncado; linhas extras são ignoradas)
            var ext = new byte[total];
            dados.AsSpan().CopyTo(ext);
            dados = ext;
        }

        int maxV = (1 << bpc) - 1;

        // --- 1 bpc em Gray: bitmap binário direto ---
        if (bpc == 1 && (cs.Familia == "Gray" || (cs.Familia == "Indexed" && PaletaPretoBranco(cs, out _))))
        {
            bool copiaDireta;
            if (cs.Familia == "Gray")
                copiaDireta = decode is { Length: >= 2 } && decode[0] > decode[1];   // bit 1 = preto?
            else
            {
                PaletaPretoBranco(cs, out bool zeroEhPreto);
                // The two swaps cancel. With zero = black and no Decode, the rows are inverted, so
                // index 0 ends up as bit 1.
                copiaDireta = zeroEhPreto == (decode is { Length: >= 2 } && decode[0] > decode[1]);
            }
            var biPdf = new Bitonal(w, h);
            int bst = biPdf.Stride;
            // Trailing bits in the last byte are cleared. For example, w = 10 leaves w % 8 = 2, so
            // the mask is 0xC0.
            byte mask = (byte)(w % 8 == 0 ? 0xFF : 0xFF << (8 - (w % 8)));
            for (int y = 0; y < h; y++)
            {
                var src = dados.AsSpan(y * stride, bst);
                var dst = biPdf.Data.AsSpan(y * bst, bst);
                if (copiaDireta) src.CopyTo(dst);
                else for (int i = 0; i < bst; i++) dst[i] = (byte)~src[i];
                dst[bst - 1] &= mask;
            }
            img = new DecodedPdfImage { Mono = biPdf, BitsPerComponent = 1, ColorSpaceName = cs.Nome };
            return true;
        }

        // --- Indexed: amostra → componentes do espaço base (lookup) → cor ---
        if (cs.Familia == "Indexed")
        {
            int bc = cs.BaseComps;
            // The output format follows the base space: 3 components give RGB, 1 gives gray, and
            // anything else gives CMYK.
            var fmt = bc == 3 ? PixelFormat.Rgb24 : bc == 1 ? PixelFormat.Gray8 : PixelFormat.Cmyk32;
            var bmp = new Imaging.Bitmap(w, h, fmt);
            // pré-expande o lookup (0..255 índices) para não clampar por amostra
            var expandido = new byte[256 * bc];
            for (int idx = 0; idx <= 255; idx++)
                for (int c = 0; c < bc; c++)
                {
                    // Indices above HiVal reuse the HiVal entry, so the per-pixel loop needs no
                    // bounds checks.
                    int k = Math.Min(idx, cs.HiVal) * bc + c;
                    expandido[idx * bc + c] = k < cs.Lookup.Length ? cs.Lookup[k] : (byte)0;
                }
            double dmin = 0, dmax = maxV;
            if (decode is { Length: >= 2 }) { dmin = decode[0]; dmax = decode[1]; }
            bool identidade = dmin == 0 && dmax == maxV;
            for (int y = 0; y < h; y++)
            {
                var dst = bmp.Data.AsSpan(y * bmp.Stride, bmp.Stride);
                for (int x = 0; x < w; x++)
                {
                    int idx = Amostra(dados, y * stride, x, bpc);
                    if (!identidade)
                        idx = (int)Math.Round(dmin + idx * (dmax - dmin) / maxV);
                    idx = Math.Clamp(idx, 0, 255);
                    for (int c = 0; c < bc; c++)
                        dst[x * bc + c] = expandido[idx * bc + c];
                }
            }
            img = new DecodedPdfImage { Image = bmp, BitsPerComponent = bpc, ColorSpaceName = cs.Nome };
            return true;
        }

        // --- espaços diretos (Gray/RGB/CMYK), 1/2/4 bits via tabelas ---
        var fmt2 = comps == 1 ? PixelFormat.Gray8 : comps == 3 ? PixelFormat.Rgb24 : PixelFormat.Cmyk32;
        var bmp2 = new Imaging.Bitmap(w, h, fmt2);
        // A Decode array shorter than two numbers per component is ignored. Otherwise it counts as
        // identity only if every pair is [0 1].
        bool identidadeD = decode == null || decode.Length < 2 * comps;
        if (!identidadeD)
        {
            identidadeD = true;
            for (int c = 0; c < comps; c++) if (decode![2 * c] != 0 || decode[2 * c + 1] != 1) identidadeD = false;
        }
        if (bpc == 8 && identidadeD)
        {
            // caso comum e rápido: cópia linha a linha
            for (int y = 0; y < h; y++)
            {
                var src = dados.AsSpan(y * stride, bmp2.Stride);
                src.CopyTo(bmp2.Data.AsSpan(y * bmp2.Stride));
            }
        }
        else if (bpc == 16)
        {
            // tabela 256 (byte alto), com Decode aplicado
            var tbl = Lut(comps, 255, decode, identidadeD);
            for (int y = 0; y < h; y++)
                for (int x2 = 0; x2 < w * comps; x2++)
                    bmp2.Data[y * bmp2.Stride + x2] = tbl[x2 % comps][dados[y * stride + 2 * x2]];
        }
        else
        {
            // 1/2/4 bits: tabela completa por componente
            var tbl = Lut(comps, maxV, decode, identidadeD);
            for (int y = 0; y < h; y++)
            {
                int d = y * bmp2.Stride;
                for (int x = 0; x < w * comps; x++)
                    bmp2.Data[d + x] = tbl[x % comps][Amostra(dados, y * stride, x, bpc)];
            }
        }

        img = new DecodedPdfImage { Image = bmp2, BitsPerComponent = bpc, ColorSpaceName = cs.Nome };
        return true;
    }

    /// <summary>Tabela amostra→byte por componente, com a curva [dmin dmax] já aplicada.</summary>
    private static byte[][] Lut(int comps, int maxV, double[]? decode, bool padrao)
    {
        var t = new byte[comps][];
        for (int c = 0; c < comps; c++)
        {
            double dmin = padrao ? 0 : decode![2 * c], dmax = padrao ? 1 : decode![2 * c + 1];
            t[c] = new byte[maxV + 1];
            for (int v = 0; v <= maxV; v++)
                t[c][v] = (byte)Math.Clamp(Math.Round((dmin + v * (dmax - dmin) / maxV) * 255), 0, 255);
        }
        return t;
    }

    /// <summary>
    /// Samples are packed MSB-first. For example, 4 bits at i = 3 read the low nibble of byte 1,
    /// and 2 bits at i = 5 read byte 1 shifted right by 4.
    /// </summary>
    private static int Amostra(byte[] d, int inicioLinha, int i, int bpc) => bpc switch
    {
        8 => d[inicioLinha + i],
        16 => d[inicioLinha + 2 * i],
        4 => (d[inicioLinha + (i >> 1)] >> ((i & 1) == 0 ? 4 : 0)) & 0x0F,
        2 => (d[inicioLinha + (i >> 2)] >> (6 - 2 * (i & 3))) & 0x03,
        _ => (d[inicioLinha + (i >> 3)] >> (7 - (i & 7))) & 0x01
    };

    /// <summary>1 bpc com paletas preto/branco exatos (ex.: [0 0 0] / [255 255 255]).</summary>
    private static bool PaletaPretoBranco(EspacoCor cs, out bool zeroEhPreto)
    {
        // A false result leaves zeroEhPreto as true. Callers that test the result first ignore
        // that value.
        zeroEhPreto = true;
        int bc = cs.BaseComps;
        if (cs.HiVal != 1 || cs.Lookup.Length < 2 * bc) return false;
        // In a CMYK base, black is [0 0 0 255] and white is all zeros. In other bases, black is
        // all 0 and white is all 255.
        bool Preto(int i) => cs.BaseFamilia == "CMYK"
            ? cs.Lookup[i * bc + 3] == 255 && cs.Lookup[i * bc] == 0 && cs.Lookup[i * bc + 1] == 0 && cs.Lookup[i * bc + 2] == 0
            : Enumerable.Range(0, bc).All(c => cs.Lookup[i * bc + c] == 0);
        bool Branco(int i) => Enumerable.Range(0, bc).All(c => cs.Lookup[i * bc + c] == (cs.BaseFamilia == "CMYK" ? 0 : 255));
        if (Preto(0) && Branco(1)) { zeroEhPreto = true; return true; }
        if (Branco(0) && Preto(1)) { zeroEhPreto = false; return true; }
        return false;
    }
}
