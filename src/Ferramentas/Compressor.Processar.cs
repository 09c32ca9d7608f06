using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Ferramentas;

public static partial class Compressor
{
  /// <summary>
  /// Recodifica uma imagem candidata no passo dado. Null quando a imagem fica como está; nesse
  /// caso <paramref name="aviso"/> diz por quê se ela não pôde ser lida.
  /// </summary>
  private static Novo? Processar(PdfDocument doc, Candidata c, Passo passo, OpcoesCompressao opc, out string? aviso)
  {
    aviso = null;
    PdfStream s;
    // The document is shared by the parallel tasks: the image is copied out of it under the lock,
    // and all decoding works on the detached copy.
    lock (doc)
    {
      if (doc.GetObject(c.Numero) is not PdfStream orig) return null;
      try { s = (PdfStream)Desanexar(doc, orig, 0); }
      catch (Exception ex) when (ex is PdfException or IOException or InvalidDataException) { aviso = ex.Message; return null; }
    }

    // SemPerdas: nothing is decoded to pixels, the samples are only re-packed.
    if (passo.Dpi == 0) return RecodificarSemPerdas(s, c);
    if (c.EhSMask) return ProcessarMascaraSuave(doc, s, c, passo);

    if (!PdfImageDecoder.TryDecode(doc, s, out var img, out var motivo) || img == null)
    {
      aviso = motivo;
      return null;
    }
    if (img.Mono is { } mono) return ProcessarMono(mono, c, passo);
    var bmp = img.Image!;

    // Automatico turns an image with no visible colour to grey, and a grey one that is almost
    // only black and white (a scanned page) to bitonal.
    var cinza = opc.Cor == ModoCor.Cinza
                || (opc.Cor == ModoCor.Automatico && ImageOps.ChromaRatio(bmp) < 0.002);
    if (opc.Cor == ModoCor.PretoEBranco || (opc.Cor == ModoCor.Automatico && cinza && ImageOps.LooksBitonal(bmp)))
      return ProcessarMono(ImageOps.Binarize(bmp), c, passo);

    // Layers only where the step asks for them; the form that replaces the image would lose its
    // soft mask.
    Novo? camadas = null;
    if (passo.DpiTexto > 0 && passo.DpiFundo > 0 && passo.DpiFrente > 0 && !c.TemSMask)
      camadas = TentarCamadas(cinza ? ImageOps.ToGray(bmp) : bmp, c, passo, cinza);

    var paleta = cinza ? null : LerPaleta(doc, s.Dictionary);
    var mudaCor = cinza && bmp.Format != PixelFormat.Gray8;
    if (cinza) bmp = ImageOps.ToGray(bmp);
    var razao = c.DpiEfetivo > passo.Dpi * 1.04 ? passo.Dpi / c.DpiEfetivo : 1.0;
    // A JPEG already at or below the step's quality that needs no new size or colour is only
    // re-packed: encoding it again would lose detail for little gain.
    if (paleta == null && c.JaJpeg && razao == 1.0 && !mudaCor
        && img.JpegQualityEstimate > 0 && img.JpegQualityEstimate <= passo.Qualidade)
      return RecodificarSemPerdas(s, c);
    if (razao < 1.0)
      bmp = Resampler.ResizeArea(bmp, Math.Max(1, (int)Math.Round(bmp.Width * razao)),
                                 Math.Max(1, (int)Math.Round(bmp.Height * razao)));

    Novo melhor;
    if (paleta != null) melhor = NovoIndexado(bmp, paleta);
    else
    {
      var paraJpeg = bmp.Format == PixelFormat.Cmyk32 ? ImageOps.ToRgb(bmp) : bmp;
      var jpg = JpegEncoder.Encode(paraJpeg, passo.Qualidade, subsample444: !passo.Subamostrar);
      jpg = JpegTranscoder.Otimizar(jpg, true) ?? jpg;
      var dic = new PdfDictionary();
      dic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)paraJpeg.Width).Set("Height", (long)paraJpeg.Height)
         .Set("BitsPerComponent", 8).Set("ColorSpace", paraJpeg.Format == PixelFormat.Gray8 ? "DeviceGray" : "DeviceRGB")
         .Set("Filter", "DCTDecode");
      melhor = new Novo { Dados = jpg, Dic = dic, Cinza = paraJpeg.Format == PixelFormat.Gray8 };
      // An image that was not a JPEG (a drawing, a screenshot) stays lossless when Flate is smaller.
      if (!c.JaJpeg)
      {
        var flate = NovoFlate(bmp);
        if (flate.Dados.Length <= jpg.Length) melhor = flate;
      }
    }
    if (camadas != null && camadas.Tamanho < melhor.Tamanho) melhor = camadas;
    // A result is kept only if it saves at least 3%.
    return melhor.Tamanho < c.TamanhoOriginal * 0.97 ? melhor : null;
  }

  /// <summary>
  /// Recodificação sem perda que mantém o leiaute das amostras: filtros genéricos viram Flate
  /// (com o predictor PNG quando fica menor) e um JPEG ganha tabelas de Huffman ótimas.
  /// </summary>
  private static Novo? RecodificarSemPerdas(PdfStream s, Candidata c)
  {
    byte[] dados;
    string? filtro;
    PdfDictionary? parms;
    try { dados = s.DecodeUntilImageFilter(out filtro, out parms); }
    catch (Exception ex) when (ex is PdfException or InvalidDataException) { return null; }
    var dic = new PdfDictionary();
    if (filtro == "DCTDecode" && c.Filtros.Length == 1)
    {
      var jpg = JpegTranscoder.Otimizar(dados, true);
      if (jpg == null) return null;
      dic.Set("Filter", "DCTDecode");
      if (parms != null) dic.Set("DecodeParms", parms);     // ColorTransform still applies
      dados = jpg;
    }
    else if (filtro == null)
    {
      var d = s.Dictionary;
      var larg = d.GetInt("Width") ?? 0;
      var alt = d.GetInt("Height") ?? 0;
      var bpc = (int)(d.GetInt("BitsPerComponent") ?? 8);
      var comps = d["ColorSpace"] is { } cs ? ComponentesDe(cs) : 0;
      var comPreditor = (byte[]?)null;
      // The predictor needs the layout; an unknown one keeps plain Flate over the same bytes.
      if (comps > 0 && larg > 0 && alt > 0 && bpc is 1 or 2 or 4 or 8 or 16)
      {
        var porLinha = (larg * comps * bpc + 7) / 8;
        var bpp = Math.Max(1, (comps * bpc + 7) / 8);
        if (dados.Length >= porLinha * alt && porLinha % bpp == 0 && porLinha * alt < int.MaxValue)
          comPreditor = PdfFilters.Deflate(PdfBuilder.PngPredictorEncode(dados, (int)(porLinha / bpp), (int)alt, bpp));
        if (comPreditor != null)
          dic.Set("DecodeParms", new PdfDictionary().Set("Predictor", 15).Set("Colors", comps)
                                                    .Set("BitsPerComponent", bpc).Set("Columns", larg));
      }
      var flate = PdfFilters.Deflate(dados);
      if (comPreditor == null || flate.Length <= comPreditor.Length)
      {
        dic.Remove("DecodeParms");
        dados = flate;
      }
      else dados = comPreditor;
      dic.Set("Filter", "FlateDecode");
    }
    else return null;                                        // CCITT, JBIG2, JPX: already compact
    var novo = new Novo { Dados = dados, Dic = dic, SemPerdas = true };
    return novo.Dados.Length < c.TamanhoOriginal * 0.97 ? novo : null;
  }

  /// <summary>
  /// Otimização estrutural: conteúdo das páginas reescrito sem redundâncias e, quando
  /// <paramref name="reduzirFontes"/>, fontes embutidas reduzidas aos glifos usados.
  /// </summary>
  private static long OtimizarEstrutura(PdfDocument doc, bool reduzirFontes, CancellationToken ct)
  {
    var economia = OtimizadorConteudo.Otimizar(doc, ct);
    if (reduzirFontes) economia += RedutorFontes.Reduzir(doc, ct);
    return economia;
  }
}
