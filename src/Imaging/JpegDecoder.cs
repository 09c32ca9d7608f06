namespace Talvibex.Core.Imaging;

using System;
using System.IO;
using System.Linq;

/// <summary>Decodificador JPEG: leitura do cabeçalho, decodificação completa e reduzida.</summary>
public static class JpegDecoder
{
    /// <summary>Só os segmentos até o primeiro SOS (os quais carregam largura, profundidade
    /// e a classe de cor).</summary>
    public static JpegInfo ReadInfo(ReadOnlySpan<byte> data)
    {
        try
        {
            // Passing no buffer is enough here, because the header pass reads from the span it is
            // given.
            var d = new JpegDecodificador(null, false);
            d.Percorrer(data, true);
            return d.Info();
        }
        catch (Exception e) when (Falhas.Interna(e)) { throw Falhas.Corrompido("JPEG", e); }
    }

    /// <summary>Decodifica na dica <see cref="JpegDica.Auto"/>.</summary>
    public static Bitmap Decode(ReadOnlySpan<byte> data) => Decode(data, JpegDica.Auto);

    internal static Bitmap Decode(ReadOnlySpan<byte> data, JpegDica dica)
    {
        try
        {
            // Cópia própria: o decodificador guarda os bytes durante a decodificação.
            var doc = data.ToArray();
            // The decoder is built over the same copy it walks, so both refer to one array.
            var d = new JpegDecodificador(doc, false);
            d.Percorrer(doc, false);
            var bmp = d.Saida(dica);
            var info = d.Info();
            // The density comes from the header info, not from the pixel pass.
            bmp.DpiX = info.DpiX;
            bmp.DpiY = info.DpiY;
            return bmp;
        }
        catch (Exception e) when (Falhas.Interna(e)) { throw Falhas.Corrompido("JPEG", e); }
    }

    /// <summary>Atalho: decodifica completo e encolhe para o lado máximo
    /// <paramref name="maxSide"/>, ajustando a densidade na mesma escala.
    /// Lado já cabido: devolve o decodificado sem reamostragem.</summary>
    public static Bitmap DecodeScaled(ReadOnlySpan<byte> data, int maxSide)
    {
        if (maxSide < 1) throw new ArgumentOutOfRangeException(nameof(maxSide));
        var b = Decode(data);
        int lado = Math.Max(b.Width, b.Height);
        if (lado <= maxSide) return b;
        // For example, 4000x3000 with maxSide 1000 gives s = 0.25, so the output is 1000x750 and
        // 300 dpi becomes 75.
        double s = (double)maxSide / lado;
        // Rounding can reach 0 on very thin images, so each side is kept at 1 or more.
        int w = Math.Max(1, (int)Math.Round(b.Width * s));
        int h = Math.Max(1, (int)Math.Round(b.Height * s));
        var r = Resampler.Resize(b, w, h);
        r.DpiX = b.DpiX * s;
        r.DpiY = b.DpiY * s;
        return r;
    }
}

/// <summary>Trabalho de decodificação com exceção de tipo nativo encerra no contrato de
/// entrada inválida, jamais como exceção sem detalhe.</summary>
internal static class Falhas
{
    /// <summary>
    /// ArgumentNullException is left out, so a null passed by a caller surfaces as itself and is
    /// not reported as corrupt data.
    /// </summary>
    internal static bool Interna(Exception e) =>
        (e is IndexOutOfRangeException or ArgumentException or OverflowException
        or NullReferenceException or AggregateException
        or InvalidCastException or EndOfStreamException)
        && e is not ArgumentNullException;

    internal static Exception Corrompido(string formato, Exception e)
    {
        // De uma AggregateException, a primeira falha interna de tipo já significativo
        // é devolvida como está.
        if (e is System.AggregateException ag)
        {
            // Only the first flattened inner exception is checked. Other types fall through to
            // InvalidDataException.
            var dentro = ag.Flatten().InnerExceptions.FirstOrDefault();
            if (dentro is InvalidDataException or NotSupportedException or OutOfMemoryException
                or InvalidOperationException) return dentro;
        }
        return new InvalidDataException(
            $"{formato} corrompido: dados inválidos ({e.GetType().Name}).", e);
    }
}
