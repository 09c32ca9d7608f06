/*
 * Holds the data model and shared numeric kernels of the JPEG code. JpegInfo reports header facts,
 * while JpegCoeficientes and JpegCoefComp carry quantized DCT blocks per component. JpegComum
 * supplies the Annex K tables, the zig-zag map, fixed-point YCbCr-to-RGB lookup tables and an
 * integer inverse DCT. Blocks are kept in natural row-major order, so ZigZag translates wherever
 * data meets the bitstream's scan order. The colour tables are filled once by the static
 * constructor before any member of JpegComum is used, and IdctIslow dequantizes as it transforms,
 * reading coefficients and the matching quantization table side by side.
 */
namespace Talvibex.Core.Imaging;

/// <summary>Public JPEG data: coefficient-file and header info.</summary>
public sealed class JpegInfo
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Components { get; init; }
    public int BitsPerSample { get; init; }
    public int AdobeTransform { get; init; }
    public int ExifOrientation { get; init; }
    public bool Progressive { get; init; }
    public bool Arithmetic { get; init; }
    public bool AdobeInverted { get; init; }
    public bool IsCmyk { get; init; }
    public double DpiX { get; init; }
    public double DpiY { get; init; }
}

/// <summary>Quantized DCT coefficients of a whole baseline or progressive file.</summary>
internal sealed class JpegCoeficientes
{
    public int Largura, Altura, Hmax, Vmax, McusX, McusY;
    public JpegCoefComp[] Comps = [];
    public bool Jfif;
    public int JfifVersao, JfifUnidade, JfifX, JfifY;
    public int Adobe = -1;
}

/// <summary>One component: sampling, quantization table and its blocks (64 coefficients each, natural order).</summary>
internal sealed class JpegCoefComp
{
    public int Id, H, V, Tq;
    public int Bw, Bh, BwA, BhA;
    /// <summary>
    /// Blocks are stored back to back, 64 shorts each, so block b starts at index b * 64.
    /// </summary>
    public short[] Coefs = [];
    /// <summary>
    /// Holds 64 entries in natural order, matching the coefficient layout that IdctIslow multiplies
    /// element by element.
    /// </summary>
    public ushort[] Quant = [];
}

/// <summary>Tables and routines shared by the JPEG decoder, encoder and transcoder.</summary>
internal static class JpegComum
{
    /// <summary>Zig-zag index → natural (row-major) index.</summary>
    public static readonly int[] ZigZag =
    [
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];

    /// <summary>Standard luminance quantization table (Annex K.1), natural order.</summary>
    public static readonly int[] QuantLuma =
    [
        16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55,
        14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
        49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99,
    ];

    /// <summary>Standard chrominance quantization table (Annex K.2), natural order.</summary>
    public static readonly int[] QuantCroma =
    [
        17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99,
        24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
    ];

    // Annex K.3 Huffman tables: code counts per length 1..16 and symbols.
    public static readonly byte[] DcLumaBits = [0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0];
    /// <summary>
    /// Each Bits array holds 16 counts whose sum equals its Vals length: 12 symbols for either DC
    /// table and 162 for either AC table. The encoder sizes its DHT segment from Vals.Length, so
    /// the two must stay consistent.
    /// </summary>
    public static readonly byte[] DcLumaVals = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    public static readonly byte[] DcCromaBits = [0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0];
    public static readonly byte[] DcCromaVals = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    public static readonly byte[] AcLumaBits = [0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d];
    public static readonly byte[] AcLumaVals =
    [
        0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
        0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
        0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
        0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
        0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
        0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
        0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
        0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
        0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
        0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
        0xf9, 0xfa,
    ];
    public static readonly byte[] AcCromaBits = [0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77];
    public static readonly byte[] AcCromaVals =
    [
        0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
        0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
        0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
        0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
        0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
        0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
        0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
        0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
        0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
        0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
        0xf9, 0xfa,
    ];

    // YCbCr → RGB (JFIF): R = Y + CrR[Cr], B = Y + CbB[Cb], G = Y + ((CbG[Cb] + CrG[Cr]) >> 16).
    public static readonly int[] CrR = new int[256], CbB = new int[256], CrG = new int[256], CbG = new int[256];

    static JpegComum()
    {
        // Each entry is the centred chroma value x = i - 128 times a factor scaled by 2^16, as in
        // 91881 / 65536 ≈ 1.402. CrR and CbB are rounded and shifted here, so red or blue needs
        // one addition. The two green terms stay unshifted and are summed before a single >> 16.
        // Example: i = 255 gives x = 127 and CrR = (11668887 + 32768) >> 16 = 178, close to 1.402
        // × 127 = 178.05.
        const int meio = 1 << 15;
        for (int i = 0; i < 256; i++)
        {
            int x = i - 128;
            CrR[i] = (int)((91881L * x + meio) >> 16);   // 1.40200
            CbB[i] = (int)((116130L * x + meio) >> 16);  // 1.77200
            CrG[i] = -46802 * x;                         // 0.71414
            CbG[i] = -22554 * x + meio;                  // 0.34414, with the rounding half
        }
    }

    /// <summary>
    /// Saturates to a byte: -5 gives 0, 300 gives 255 and 77 stays 77. It is used after colour
    /// conversion and after the IDCT.
    /// </summary>
    public static byte Clamp(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

    // Fixed-point constants of the slow-but-accurate integer IDCT (13 bits).
    private const int F0298 = 2446, F0390 = 3196, F0541 = 4433, F0765 = 6270, F0899 = 7373, F1175 = 9633,
        F1501 = 12299, F1847 = 15137, F1961 = 16069, F2053 = 16819, F2562 = 20995, F3072 = 25172;

    /// <summary>Dequantizes and inverse-transforms one 8×8 block (natural order), writing samples with the +128 shift.</summary>
    public static unsafe void IdctIslow(short* coef, ushort* quant, byte* dst, int stride, int* ws)
    {
        // Pass 1: columns, results scaled up by 2^2.
        for (int c = 0; c < 8; c++)
        {
            // The pointers are offset by the column, so ci[8 * r] walks down column c. coef and
            // quant must both hold 64 entries in natural order, ws 64 ints, and dst eight rows of
            // stride bytes.
            short* ci = coef + c; ushort* qi = quant + c; int* wi = ws + c;
            // When every AC term of the column is zero the column transform is flat, so the scaled
            // DC is copied to all eight rows. This skips the multiplies for the many sparse
            // columns.
            if (ci[8] == 0 && ci[16] == 0 && ci[24] == 0 && ci[32] == 0 && ci[40] == 0 && ci[48] == 0 && ci[56] == 0)
            {
                int dc = (ci[0] * qi[0]) << 2;
                for (int r = 0; r < 8; r++) wi[r * 8] = dc;
                continue;
            }
            // Even part from rows 2 and 6, then rows 0 and 4. A coefficient times its quantizer
            // fits in an int, but multiplied by a 13-bit constant it may not, so the intermediates
            // are long.
            long z2 = ci[16] * qi[16], z3 = ci[48] * qi[48];
            long z1 = (z2 + z3) * F0541;
            long tmp2 = z1 - z3 * F1847, tmp3 = z1 + z2 * F0765;
            z2 = ci[0] * qi[0]; z3 = ci[32] * qi[32];
            // Shifting by 13 puts the unrotated terms on the same 2^13 scale as the products with
            // the F constants.
            long tmp0 = (z2 + z3) << 13, tmp1 = (z2 - z3) << 13;
            long t10 = tmp0 + tmp3, t13 = tmp0 - tmp3, t11 = tmp1 + tmp2, t12 = tmp1 - tmp2;
            long o0 = ci[56] * qi[56], o1 = ci[40] * qi[40], o2 = ci[24] * qi[24], o3 = ci[8] * qi[8];
            Impares(ref o0, ref o1, ref o2, ref o3);
            // d1 = 11 removes 13 fractional bits but keeps 2, and r1 rounds to nearest. The output
            // pairs mirror around the middle: rows 0/7, 1/6, 2/5 and 3/4.
            const int d1 = 13 - 2, r1 = 1 << (d1 - 1);
            wi[0] = (int)((t10 + o3 + r1) >> d1); wi[56] = (int)((t10 - o3 + r1) >> d1);
            wi[8] = (int)((t11 + o2 + r1) >> d1); wi[48] = (int)((t11 - o2 + r1) >> d1);
            wi[16] = (int)((t12 + o1 + r1) >> d1); wi[40] = (int)((t12 - o1 + r1) >> d1);
            wi[24] = (int)((t13 + o0 + r1) >> d1); wi[32] = (int)((t13 - o0 + r1) >> d1);
        }
        // Pass 2: rows, removing the 2^2 and the 8 of the transform.
        const int d2 = 13 + 2 + 3, r2 = 1 << (d2 - 1);
        // Worked case: a block whose only coefficient is DC 36 with quantizer 16 leaves 576 << 2 =
        // 2304 in column 0 of every ws row. Each row then gives tmp0 = 2304 << 13 with no odd
        // part, and (18874368 + 131072) >> 18 = 72. Every sample is written as 200.
        for (int r = 0; r < 8; r++)
        {
            int* w = ws + r * 8; byte* o = dst + r * stride;
            long z2 = w[2], z3 = w[6];
            long z1 = (z2 + z3) * F0541;
            long tmp2 = z1 - z3 * F1847, tmp3 = z1 + z2 * F0765;
            // Widening w[0] to long before the sum keeps the << 13 from overflowing.
            long tmp0 = ((long)w[0] + w[4]) << 13, tmp1 = ((long)w[0] - w[4]) << 13;
            long t10 = tmp0 + tmp3, t13 = tmp0 - tmp3, t11 = tmp1 + tmp2, t12 = tmp1 - tmp2;
            long o0 = w[7], o1 = w[5], o2 = w[3], o3 = w[1];
            Impares(ref o0, ref o1, ref o2, ref o3);
            // The +128 undoes the encoder's level shift, and Clamp absorbs overshoot caused by
            // quantization error.
            o[0] = Clamp((int)((t10 + o3 + r2) >> d2) + 128); o[7] = Clamp((int)((t10 - o3 + r2) >> d2) + 128);
            o[1] = Clamp((int)((t11 + o2 + r2) >> d2) + 128); o[6] = Clamp((int)((t11 - o2 + r2) >> d2) + 128);
            o[2] = Clamp((int)((t12 + o1 + r2) >> d2) + 128); o[5] = Clamp((int)((t12 - o1 + r2) >> d2) + 128);
            o[3] = Clamp((int)((t13 + o0 + r2) >> d2) + 128); o[4] = Clamp((int)((t13 - o0 + r2) >> d2) + 128);
        }
    }

    // Odd part: inputs x7, x5, x3, x1; outputs the four odd terms (for rows 3/4, 2/5, 1/6, 0/7).
    private static void Impares(ref long t0, ref long t1, ref long t2, ref long t3)
    {
        // The (z3 + z4) · F1175 rotation is computed once and shared by z3 and z4. Every result
        // carries a 2^13 factor, so callers shift it together with the even part.
        long z1 = t0 + t3, z2 = t1 + t2, z3 = t0 + t2, z4 = t1 + t3;
        long z5 = (z3 + z4) * F1175;
        t0 *= F0298; t1 *= F2053; t2 *= F3072; t3 *= F1501;
        z1 *= -F0899; z2 *= -F2562; z3 *= -F1961; z4 *= -F0390;
        z3 += z5; z4 += z5;
        t0 += z1 + z3; t1 += z2 + z4; t2 += z2 + z3; t3 += z1 + z4;
    }
}
