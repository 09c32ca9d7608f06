/*
 * Identifies an image format from its leading bytes and turns the data into LoadedImage records.
 * Detect tests signatures in a fixed order, and Load dispatches on its result to the JPEG, PNG,
 * BMP, GIF or TIFF decoder. Load returns one record per image, or one per TIFF page, and leaves
 * DPI and EXIF orientation for the caller to apply. ReadExifOrientation walks the JPEG marker
 * segments to the Exif block without decoding any pixels and falls back to 1 on any irregularity.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Talvibex.Core.Imaging;

/// <summary>
/// Detecção de formato por assinatura binária + orquestra os decodificadores.
/// Extensão do arquivo é ignorada de propósito: "foto.heic" pode ser JPEG.
/// </summary>
public static class ImageLoader
{
    /// <summary>Detecta o formato a partir da assinatura inicial; não interpreta a extensão do arquivo.</summary>
    public static ImageFormatKind Detect(ReadOnlySpan<byte> h)
    {
        // The SOI marker FF D8 must be followed by the 0xFF that begins the next marker.
        if (h.Length >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF)
        {
            return ImageFormatKind.Jpeg;
        }
        // The whole eight-byte PNG signature is required, including its CR LF, 0x1A and LF bytes.
        if (h.Length >= 8 && h[0] == 0x89 && h[1] == (byte)'P' && h[2] == (byte)'N'
            && h[3] == (byte)'G' && h[4] == 0x0D && h[5] == 0x0A && h[6] == 0x1A && h[7] == 0x0A)
        {
            return ImageFormatKind.Png;
        }
        // Only the GIF87a and GIF89a versions are accepted.
        if (h.Length >= 6 && h[0] == (byte)'G' && h[1] == (byte)'I' && h[2] == (byte)'F' && h[3] == (byte)'8'
            && (h[4] == (byte)'7' || h[4] == (byte)'9') && h[5] == (byte)'a')
        {
            return ImageFormatKind.Gif;
        }
        // Requires little-endian II or big-endian MM, followed by magic 42, or 43 for BigTIFF,
        // stored in that byte order.
        if (h.Length >= 4 &&
            ((h[0] == (byte)'I' && h[1] == (byte)'I' && (h[2] == 0x2A || h[2] == 0x2B) && h[3] == 0x00) ||
             (h[0] == (byte)'M' && h[1] == (byte)'M' && h[2] == 0x00 && (h[3] == 0x2A || h[3] == 0x2B))))
        {
            return ImageFormatKind.Tiff;
        }
        // Matches a RIFF container whose form type at offset 8 is WEBP; the size field at bytes
        // 4..7 is not checked.
        if (h.Length >= 12 && h[0] == (byte)'R' && h[1] == (byte)'I' && h[2] == (byte)'F' && h[3] == (byte)'F'
            && h[8] == (byte)'W' && h[9] == (byte)'E' && h[10] == (byte)'B' && h[11] == (byte)'P')
        {
            return ImageFormatKind.WebP;
        }
        // ISO base media file: the 'ftyp' box type sits at offset 4 and its major brand at bytes
        // 8..11. Brands not listed fall through to the remaining checks.
        if (h.Length >= 12 && h[4] == (byte)'f' && h[5] == (byte)'t' && h[6] == (byte)'y' && h[7] == (byte)'p')
        {
            string brand = Encoding.ASCII.GetString(h.Slice(8, 4));
            switch (brand)
            {
                case "heic" or "hevc" or "heix" or "hevx" or "heim" or "heis" or "avis" or "mif1" or "msf1" or "avif":
                    return ImageFormatKind.Heic;
                case "jp2 " or "jpx " or "jpm ":
                    return ImageFormatKind.Jpeg2000;
            }
        }
        // A JP2 file begins with a 12-byte signature box whose type is 'jP  '.
        if (h.Length >= 12 && h[0] == 0x00 && h[1] == 0x00 && h[2] == 0x00 && h[3] == 0x0C &&
            h[4] == (byte)'j' && h[5] == (byte)'P' && h[6] == 0x20 && h[7] == 0x20)
        {
            return ImageFormatKind.Jpeg2000;
        }
        // A raw JPEG 2000 codestream begins with the SOC and SIZ markers.
        if (h.Length >= 4 && h[0] == 0xFF && h[1] == 0x4F && h[2] == 0xFF && h[3] == 0x51)
        {
            return ImageFormatKind.Jpeg2000;
        }
        // BMP is tested last because its two-byte signature is the weakest match.
        if (h.Length >= 2 && h[0] == (byte)'B' && h[1] == (byte)'M')
        {
            return ImageFormatKind.Bmp;
        }
        return ImageFormatKind.Unknown;
    }

    /// <summary>
    /// Carrega qualquer imagem suportada. <b>Não aplica</b> a orientação EXIF — devolve <see cref="LoadedImage.Orientation"/>
    /// e <see cref="LoadedImage.DpiX"/>/<see cref="LoadedImage.DpiY"/> no sensor, para o consumidor decidir. PNG/BMP não têm EXIF aqui.
    /// </summary>
    /// <remarks>
    /// WebP/HEIC/JPEG2000 lançam <see cref="NotSupportedException"/>.
    /// </remarks>
    public static IReadOnlyList<LoadedImage> Load(ReadOnlySpan<byte> data)
    {
        ImageFormatKind f = Detect(data);
        switch (f)
        {
            case ImageFormatKind.Jpeg:
            {
                // DPI and EXIF orientation come from a separate header pass that runs before the
                // full decode.
                JpegInfo info = JpegDecoder.ReadInfo(data);
                Bitmap img = JpegDecoder.Decode(data);
                return [new LoadedImage { Image = img, DpiX = info.DpiX, DpiY = info.DpiY, Orientation = info.ExifOrientation, Format = f }];
            }
            case ImageFormatKind.Png:
            {
                Bitmap img = PngDecoder.Decode(data);
                // PNG and BMP take DPI from the decoded bitmap and keep the default orientation 1.
                return [new LoadedImage { Image = img, DpiX = img.DpiX, DpiY = img.DpiY, Format = f }];
            }
            case ImageFormatKind.Bmp:
            {
                Bitmap img = BmpDecoder.Decode(data);
                return [new LoadedImage { Image = img, DpiX = img.DpiX, DpiY = img.DpiY, Format = f }];
            }
            case ImageFormatKind.Gif:
            {
                Bitmap img = GifDecoder.Decode(data);
                // GIF records leave DPI at 0 and orientation at 1.
                return [new LoadedImage { Image = img, Format = f }];
            }
            case ImageFormatKind.Tiff:
            {
                // TIFF is the only case that can return several records, and each page carries its
                // own bitonal version, DPI and orientation.
                IReadOnlyList<TiffPage> pages = TiffDecoder.Decode(data);
                var imgs = new List<LoadedImage>(pages.Count);
                foreach (TiffPage p in pages)
                {
                    imgs.Add(new LoadedImage { Image = p.Image, Mono = p.Mono, DpiX = p.DpiX, DpiY = p.DpiY, Orientation = p.Orientation, Format = f });
                }
                return imgs;
            }
            // Detected but undecodable formats each get a message suggesting a conversion.
            case ImageFormatKind.WebP:
                throw new NotSupportedException("Formato WebP não suportado. Converta para JPG ou PNG.");
            case ImageFormatKind.Heic:
                throw new NotSupportedException("Formato HEIC/HEIF não suportado. Converta para JPG ou PNG.");
            case ImageFormatKind.Jpeg2000:
                throw new NotSupportedException("Formato JPEG 2000 não suportado. Converta para JPG ou PNG.");
            default:
                throw new NotSupportedException("Formato de imagem não reconhecido. Use JPG, PNG, TIFF, BMP ou GIF.");
        }
    }

    /// <summary>Lê só a tag de orientação EXIF (1..8) do JPEG. Não decodifica a imagem.</summary>
    public static int ReadExifOrientation(ReadOnlySpan<byte> jpeg)
    {
        // Data that does not start with SOI yields 1, the no-change orientation, and so does every
        // later failure.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            return 1;
        }
        int i = 2;
        // Each step needs the marker pair plus a two-byte length.
        while (i + 4 <= jpeg.Length)
        {
            if (jpeg[i] != 0xFF)
            {
                return 1;
            }
            byte m = jpeg[i + 1];
            // Fill bytes of 0xFF before a marker are skipped one at a time.
            if (m == 0xFF)
            {
                i++;
                continue;
            }
            // EOI or start of scan ends the search, because entropy-coded data follows SOS.
            if (m == 0xD9 || m == 0xDA)
            {
                return 1;
            }
            // RSTn, SOI and TEM are standalone markers that have no length field.
            if ((m >= 0xD0 && m <= 0xD8) || m == 0x01)
            {
                i += 2;
                continue;
            }
            // The length is big-endian and counts its own two bytes but not the marker, so a
            // length of 16 puts the next marker 18 bytes on.
            int segLen = (jpeg[i + 2] << 8) | jpeg[i + 3];
            if (segLen < 2 || i + 2 + segLen > jpeg.Length)
            {
                return 1;
            }
            if (m == 0xE1)
            {
                ReadOnlySpan<byte> segData = jpeg.Slice(i + 4, segLen - 2);
                // APP1 counts only with the six-byte Exif header, and the data after it goes to
                // ExifLeitor.Ler. Its orientation is returned as given when Ler returns true;
                // otherwise the segment is skipped.
                if (segData.Length >= 14 && segData[0] == 'E' && segData[1] == 'x' && segData[2] == 'i' &&
                    segData[3] == 'f' && segData[4] == 0 && segData[5] == 0 &&
                    ExifLeitor.Ler(segData.Slice(6), out int orientacao, out _, out _, out _))
                {
                    return orientacao;
                }
            }
            i += 2 + segLen;
        }
        return 1;
    }
}
