/*
 * Encodes test images with the project's JPEG and PNG encoders and reads them back with its own
 * decoders, comparing them with ErroMedio, a mean absolute difference per byte. Imagem makes a
 * deterministic gradient with a flat square and is shared with the image-to-PDF tests. The JPEG
 * tests cover formats, quality, 4:4:4 chroma, progressive and optimised-Huffman output and the
 * length-limited Huffman table builder; the PNG test checks lossless round trips and DPI.
 */
using System.IO.Compression;
using Talvibex.Core.Imaging;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>JPEG and PNG encoders, read back by the project's own decoders.</summary>
public class EncodersTests
{
    /// <summary>A smooth gradient with a square, so chroma and edges are both exercised.</summary>
    internal static Bitmap Imagem(PixelFormat fmt, int w = 61, int h = 45)
    {
        var b = new Bitmap(w, h, fmt);
        int bpp = Bitmap.BytesPerPixel(fmt);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int c = 0; c < bpp; c++)
                {
                    bool quadrado = x > 20 && x < 40 && y > 10 && y < 30;
                    // Example: in Rgb24, pixel (10, 5) channel 1 gets (30 + 10 + 50) % 256 = 90;
                    // inside the square (x 21-39, y 11-29) the channels are 40, 100, 160 and, for
                    // Cmyk32, 220. Rgba32 alpha is 255 left of x = 30 and 100 from there on.
                    b.Data[y * b.Stride + x * bpp + c] = (byte)(c == 3 && fmt == PixelFormat.Rgba32 ? (x < 30 ? 255 : 100)
                        : quadrado ? 40 + 60 * c : (x * 3 + y * 2 + 50 * c) % 256);
                }
        return b;
    }

    private static double ErroMedio(Bitmap a, Bitmap b)
    {
        Assert.Equal((a.Width, a.Height, a.Format), (b.Width, b.Height, b.Format));
        long soma = 0;
        for (int y = 0; y < a.Height; y++)
            for (int i = 0; i < a.Width * a.BytesPerPixelValue; i++)
                soma += Math.Abs(a.Data[y * a.Stride + i] - b.Data[y * b.Stride + i]);
        // 0 means identical pixels; 6 means the bytes differ by 6 on average.
        return soma / (double)(a.Width * a.Height * a.BytesPerPixelValue);
    }

    [Fact]
    public void Jpeg_IdaEVoltaEmCadaFormato()
    {
        foreach (var fmt in new[] { PixelFormat.Gray8, PixelFormat.Rgb24, PixelFormat.Cmyk32 })
        {
            var orig = Imagem(fmt);
            var jpg = JpegEncoder.Encode(orig, 95, dpi: 200);
            var info = JpegDecoder.ReadInfo(jpg);
            Assert.Equal((61, 45, Bitmap.BytesPerPixel(fmt), false), (info.Width, info.Height, info.Components, info.Progressive));
            if (fmt != PixelFormat.Cmyk32) Assert.Equal(200, info.DpiX);
            // Quality 95 must keep the mean error below 6 levels per byte in every format.
            Assert.True(ErroMedio(orig, JpegDecoder.Decode(jpg)) < 6, fmt.ToString());
        }
    }

    [Fact]
    public void Jpeg_QualidadeE444MudamOResultado()
    {
        var orig = Imagem(PixelFormat.Rgb24);
        var baixa = JpegEncoder.Encode(orig, 10);
        var alta = JpegEncoder.Encode(orig, 95);
        Assert.True(baixa.Length < alta.Length);
        Assert.True(ErroMedio(orig, JpegDecoder.Decode(baixa)) > ErroMedio(orig, JpegDecoder.Decode(alta)));
        // 4:4:4 keeps full-resolution chroma: more data, and the red/green edge stays sharper.
        var cheio = JpegEncoder.Encode(orig, 95, subsample444: true);
        Assert.True(cheio.Length > alta.Length);
        Assert.True(ErroMedio(orig, JpegDecoder.Decode(cheio)) < ErroMedio(orig, JpegDecoder.Decode(alta)));
    }

    [Fact]
    public void Jpeg_ProgressivoEHuffmanOtimoPeloTranscodificador()
    {
        var orig = Imagem(PixelFormat.Rgb24, 200, 150);
        var baseline = JpegEncoder.Encode(orig, 85);
        var otimo = JpegEncoder.Encode(orig, 85, optimizarHuffman: true);
        var prog = JpegEncoder.Encode(orig, 85, progressivo: true);
        Assert.True(otimo.Length < baseline.Length);
        Assert.True(JpegDecoder.ReadInfo(prog).Progressive);
        // Lossless transcoding: the same pixels as the baseline file.
        var px = JpegDecoder.Decode(baseline);
        // Optimised Huffman tables and progressive scans only recode the same coefficients, so
        // both decode to exactly the baseline's pixels.
        Assert.Equal(0, ErroMedio(px, JpegDecoder.Decode(otimo)));
        Assert.Equal(0, ErroMedio(px, JpegDecoder.Decode(prog)));
        // Otimizar returns a nullable array; here it must succeed and never grow the file.
        var re = JpegTranscoder.Otimizar(baseline);
        Assert.NotNull(re);
        Assert.True(re!.Length <= baseline.Length);
        Assert.Equal(0, ErroMedio(px, JpegDecoder.Decode(re)));
    }

    [Fact]
    public void TabelaOtima_CodigosAte16BitsSemCodigoSoDeUns()
    {
        // Fibonacci-like frequencies force a very deep tree that must be limited to 16 bits.
        var freq = new long[257];
        long a = 1, b = 1;
        // Each frequency is the sum of the two before it, so an unrestricted Huffman tree would be
        // 39 levels deep.
        for (int i = 0; i < 40; i++) { freq[i] = a; (a, b) = (b, a + b); }
        // bits[i] is the number of codes of length i + 1; vals holds only the 40 symbols with
        // non-zero frequency, shortest codes first.
        var (bits, vals) = JpegEncoder.TabelaOtima(freq);
        Assert.Equal(16, bits.Length);
        Assert.Equal(40, vals.Length);
        Assert.Equal(40, bits.Sum(x => x));
        // Kraft sum strictly below 1: one code of the longest length is left free (no all-ones code).
        double kraft = bits.Select((n, i) => n / Math.Pow(2, i + 1)).Sum();
        Assert.True(kraft < 1);
        // The most frequent symbol is among those with the shortest code.
        int curtos = bits.First(n => n > 0);
        // Symbol 39 has the highest frequency, so it must be among the first curtos values.
        Assert.Contains((byte)39, vals.Take(curtos));
    }

    [Fact]
    public void Png_IdaEVoltaSemPerdasComDpi()
    {
        foreach (var fmt in new[] { PixelFormat.Gray8, PixelFormat.Rgb24, PixelFormat.Rgba32 })
        {
            var orig = Imagem(fmt);
            var png = PngEncoder.Encode(orig, CompressionLevel.Optimal, 300);
            var volta = PngDecoder.Decode(png);
            Assert.Equal(0, ErroMedio(orig, volta));
            // PNG stores density per metre: 300 dpi is 11811 per metre, read back as about
            // 299.9994, hence precision 0.
            Assert.Equal(300, volta.DpiX, 0);
        }
        // PNG has no CMYK colour type, so the encoder refuses it.
        Assert.Throws<NotSupportedException>(() => PngEncoder.Encode(Imagem(PixelFormat.Cmyk32), CompressionLevel.Fastest, 0));
    }
}
