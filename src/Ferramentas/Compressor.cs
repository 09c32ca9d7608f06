/*
 * Compresses a PDF by re-encoding its images at the resolution each one is actually shown on the
 * page, then merging identical streams and saving the result. Comprimir drives the whole run: it
 * picks candidate images and soft masks from the placement analysis, optimizes the structure, and
 * picks a step of the chosen profile by re-encoding a small sample. It then re-encodes every
 * candidate in parallel, writes the replacements back into the document one at a time,
 * deduplicates, and saves to a temporary file. That file replaces the output only if it is smaller
 * than the input. Encoding is spread across the helpers here, and each one returns a Novo: bytes
 * plus an image dictionary, or three layers for the mask-based split. The same PdfDocument is read
 * by all parallel tasks, and LerPaleta takes a lock on it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Ferramentas;

/// <summary>
/// Compressor de PDF: recomprime as imagens do arquivo conforme a resolução em que aparecem
/// na página, unifica objetos repetidos e regrava o documento.
/// </summary>
public static partial class Compressor
{
  /// <summary>
  /// Each level maps to a Perfil holding a label, a target saving (Meta) and steps ordered from
  /// mildest to harshest. Calibration tries the steps in that order and stops at the first one that
  /// reaches Meta. SemPerdas has Meta 0 and a single step, so calibration never runs for it.
  /// </summary>
  public static readonly IReadOnlyDictionary<NivelCompressao, Perfil> Perfis =
      new Dictionary<NivelCompressao, Perfil>
      {
        // Só otimização estrutural: nenhuma imagem é re-codificada nem perde dpi/qualidade.
        [NivelCompressao.SemPerdas] = new(NivelCompressao.SemPerdas, "Sem perdas", 0, [new Passo(0, 0, false, 0)]),

        [NivelCompressao.Alta] = new(NivelCompressao.Alta, "Alta qualidade", 0.10,
            [new Passo(300, 88, false), new Passo(300, 78, false), new Passo(250, 72, false)]),
        [NivelCompressao.Recomendada] = new(NivelCompressao.Recomendada, "Recomendada", 0.35,
            [new Passo(200, 78, false), new Passo(180, 67, false), new Passo(150, 60, true)]),
        [NivelCompressao.Forte] = new(NivelCompressao.Forte, "Máxima compressão legível", 0.65,
            [new Passo(150, 60, true), new Passo(132, 50, true), new Passo(120, 42, true)]),
        [NivelCompressao.Extrema] = new(NivelCompressao.Extrema, "Compressão extrema", 0.85,
            [new Passo(120, 45, true), new Passo(110, 36, true), new Passo(100, 30, true)]),
      };

  // separação em camadas com erro acima destes limites é descartada: a imagem original fica.
  private const double LimiteErroMedio = 7;
  /// <summary>
  /// Both limits are checked in TentarCamadas against the values Mrc.Separar returns. Exceeding
  /// either one is enough to reject the split, for example 4% of pixels with large error against
  /// the 3.5% limit.
  /// </summary>
  private const double LimiteFracaoGrande = 0.035;

  // ---------------- orquestração ----------------

  public static ResultadoCompressao Comprimir(string entrada, string saida, OpcoesCompressao opc,
      IProgress<(double Porcento, string Etapa)>? progresso = null, CancellationToken ct = default)
  {
    // Only feeds TempoMs in the result.
    var sw = Stopwatch.StartNew();
    var perfil = Perfis[opc.Nivel];
    var avisos = new List<string>();
    // The input size is read before opening. It is the baseline both for calibration and for the
    // final keep-the-original check.
    var tamOriginal = new FileInfo(entrada).Length;
    // Clamps the percentage to 0–100 and does nothing when no progress sink was passed.
    void P(double p, string t) => progresso?.Report((Math.Clamp(p, 0, 100), t));

    P(1, "Analisando o documento…");
    // The optional password is passed through. The document stays open until the method returns,
    // after the save.
    using var doc = PdfDocument.Open(entrada, opc.Senha);
    var paginas = doc.PageCount;
    if (doc.WasRepaired) avisos.Add("O arquivo estava danificado e foi reparado durante a compressão.");
    if (doc.HasDigitalSignatures) avisos.Add("Este PDF tem assinatura digital: ao comprimir, a assinatura deixa de ser válida. Assine novamente o arquivo comprimido se necessário.");
    if (doc.IsEncrypted) avisos.Add("A proteção (senha/permissões) do PDF original foi removida no arquivo comprimido.");

    // ----- candidatas (imagens a recodificar), com critério por imagem renderizada -----
    var usos = PdfImagePlacement.Analyze(doc, ct);
    P(6, "Localizando imagens…");
    // usos maps each image object number to how it is placed, including how many times it is used
    // and its effective dpi on the page.
    var candidatas = new List<Candidata>();
    foreach (var (num, u) in usos)
    {
      // Images used as soft masks are handled by the next loop, through the image that owns them.
      // Unused images, and those without a known dpi, cannot be sized and are skipped.
      if (u.UsedAsSMask || u.UsedAsMask || u.UseCount == 0 || u.EffectiveDpi <= 0) continue;
      if (doc.GetObject(num) is not PdfStream s) continue;
      var dic = s.Dictionary;
      if (doc.Resolve(dic["ImageMask"]) is PdfBoolean im && im.Value) continue;       // máscara de recorte: não é imagem
      if (doc.Resolve(dic["Mask"]) is PdfArray) continue;                             // cor-chave: não tocamos com segurança
      // 4096 pixels is for example 64×64. Under SemPerdas even tiny images stay as candidates,
      // because a lossless rewrite costs no quality.
      if ((long)u.PixelWidth * u.PixelHeight < 4096 && opc.Nivel != NivelCompressao.SemPerdas) continue; // minúscula: ganho desprezível
      var filters = s.Filters;
      // The filter chain is recorded so later steps can tell images that are already JPEG or
      // already compact bilevel (CCITT/JBIG2).
      candidatas.Add(new Candidata
      {
        Numero = num,
        TamanhoOriginal = s.RawLength,
        DpiEfetivo = u.EffectiveDpi,
        Largura = u.PixelWidth,
        Altura = u.PixelHeight,
        JaJpeg = filters.Contains("DCTDecode"),
        JaMonoCompacto = filters.Contains("CCITTFaxDecode") || filters.Contains("JBIG2Decode"),
        TemSMask = dic.ContainsKey("SMask"),
        Filtros = [.. filters],
      });
    }

    // ----- máscaras de transparência soft (SMask) de imagens grandes -----
    var dpiSmask = new Dictionary<int, double>();
    // For each image with a soft mask, the dpi of the mask is scaled by the ratio of mask width to
    // image width. For example, an image 2000 px wide shown at 300 dpi with a mask 1000 px wide
    // gives a mask dpi of 150. Masks with Matte are left alone.
    foreach (var (num, u) in usos)
    {
      if (u.UsedAsSMask || u.UseCount == 0 || u.EffectiveDpi <= 0 || u.PixelWidth <= 0) continue;
      if (doc.GetObject(num) is not PdfStream img) continue;
      if (img.Dictionary["SMask"] is not PdfReference sr) continue;
      if (doc.GetObject(sr.Number) is not PdfStream m) continue;
      if (m.Dictionary.ContainsKey("Matte")) continue;
      var largMascara = m.Dictionary.GetInt("Width");
      if (!largMascara.HasValue || largMascara.Value <= 0) continue;
      var dpiM = u.EffectiveDpi * largMascara.Value / u.PixelWidth;
      // A mask shared by several images keeps the highest dpi among them, so that no use of it is
      // downsampled below its display resolution.
      dpiSmask[sr.Number] = dpiSmask.TryGetValue(sr.Number, out var ant) ? Math.Max(ant, dpiM) : dpiM;
    }
    foreach (var (num, dpi) in dpiSmask)
    {
      if (doc.GetObject(num) is not PdfStream m) continue;
      var d = m.Dictionary;
      var larg = d.GetInt("Width") ?? 0L;
      var alt = d.GetInt("Height") ?? 0L;
      // A missing Width or Height becomes 0, which makes the product 0, so such masks are skipped
      // as well.
      if (larg * alt < 4096) continue;                       // máscara minúscula: ganho desprezível
      // Only 8-bit masks go on; a missing BitsPerComponent is treated as 8.
      if ((d.GetInt("BitsPerComponent") ?? 8) != 8) continue;
      candidatas.Add(new Candidata
      {
        Numero = num,
        TamanhoOriginal = m.RawLength,
        DpiEfetivo = dpi,
        Largura = (int)larg,
        Altura = (int)alt,
        EhSMask = true,
        Filtros = [.. m.Filters],
      });
    }

    // An explicit value wins; otherwise the processor count is used, limited to 1–4 tasks.
    var paralelismo = opc.Paralelismo > 0 ? opc.Paralelismo : Math.Clamp(Environment.ProcessorCount, 1, 4);

    // ----- otimização estrutural antes da recodificação das imagens -----
    P(7, "Otimizando a estrutura do arquivo…");
    // Runs before calibration so that the reference rewrite measures the already optimized
    // structure. The flag passed is false only for SemPerdas.
    OtimizarEstrutura(doc, opc.Nivel != NivelCompressao.SemPerdas, ct);

    // ----- escolha do passo do nível -----
    // Numa amostra das imagens mede-se o ganho de cada passo; fica o primeiro que alcança a meta do nível.
    int passoIdx = 0;
    int tentativas = 1;

    // A forced step is clamped into range; for example, 5 with three steps becomes 2, the last
    // one.
    if (opc.PassoForcado is { } fixo)   // modo investigação: passo fixo
    {
      passoIdx = Math.Clamp(fixo, 0, perfil.Passos.Length - 1);
    }
    else if (candidatas.Count > 0 && perfil.Passos.Length > 1)
    {
      // referência: tamanho do arquivo só reescrito, sem recodificar imagens.
      var tamReescrita = tamOriginal;
      // The rewrite goes into a byte counter, not to disk. On an I/O or PDF error the original
      // size stays as the reference, and Min never lets the reference exceed the original.
      try
      {
        using var cont = new ContadorDeBytes();
        doc.SaveRewritten(cont, new PdfSaveOptions { UseObjectStreams = true, CompressUncompressedStreams = true, CancellationToken = ct });
        tamReescrita = Math.Min(tamOriginal, cont.Length);
      }
      catch (Exception ex) when (ex is IOException or PdfException) { }

      // Only the sample is re-encoded for each step tried; the full set is processed once, later.
      var amostra = EscolherAmostra(candidatas);
      var totalAmostra = amostra.Sum(c => c.TamanhoOriginal);

      for (int i = 0; i < perfil.Passos.Length; i++)
      {
        ct.ThrowIfCancellationRequested();
        tentativas = i + 1;
        var passo = perfil.Passos[i];
        // Calibration progress lands at 8, 16, 24… percent, one slot per step.
        P(8 + i * 8, $"Calibrando: tentativa {i + 1} de {perfil.Passos.Length} ({passo.Dpi} dpi)…");
        var novoAmostra = 0L;
        var lk = new object();
        // Sample images are encoded with the step and only their sizes are kept. A failed encode
        // (null) counts as the original size. The lock is needed because the sum is updated from
        // parallel tasks.
        Parallel.ForEach(amostra, new ParallelOptions { MaxDegreeOfParallelism = paralelismo, CancellationToken = ct },
            c => { var r = Processar(doc, c, passo, opc, out _); lock (lk) novoAmostra += r?.Tamanho ?? c.TamanhoOriginal; });
        // The index is set before the test, so if no step reaches Meta the last, harshest step
        // stays chosen.
        passoIdx = i;
        var totalCandidatas = candidatas.Sum(c => c.TamanhoOriginal);
        // ganho estimado: a fração economizada na amostra aplicada a todas as imagens
        var ganhoEstimado = totalAmostra > 0 ? (double)(totalAmostra - novoAmostra) / totalAmostra * totalCandidatas : 0;
        var frac = tamReescrita > 0 ? ganhoEstimado / tamReescrita : 0;
        if (frac >= perfil.Meta) break; // já alcança o ganho do nível; passos seguintes só degradariam
      }
    }
    // Only one step is used for every image in the final pass.
    var passoFinal = perfil.Passos[passoIdx];

    // ----- processamento (em paralelo) -----
    var resultados = new ConcurrentDictionary<int, Novo>();
    var avisosImg = new ConcurrentBag<string>();
    int feitas = 0;
    // A successful result is stored by object number; a failure keeps the original image and may
    // leave a warning. Progress runs from 32% to 87% as images complete.
    void ProcessaUma(Candidata c)
    {
      var novo = Processar(doc, c, passoFinal, opc, out var aviso);
      if (novo != null) resultados[c.Numero] = novo;
      else if (aviso != null) avisosImg.Add(aviso);
      var feitasAgora = Interlocked.Increment(ref feitas);
      P(32 + 55.0 * feitasAgora / candidatas.Count, $"Imagem {feitasAgora} de {candidatas.Count}…");
    }
    // Ordering by number sets only the order in which work is handed out; results arrive in any
    // order and are keyed by number.
    Parallel.ForEach(candidatas.OrderBy(c => c.Numero),
        new ParallelOptions { MaxDegreeOfParallelism = paralelismo, CancellationToken = ct }, ProcessaUma);

    // ----- aplica: substitui objetos mantendo tudo o mais -----
    int aplicadas = 0, aplicadasCinza = 0, aplicadasMono = 0, aplicadasCamadas = 0, aplicadasSemPerdas = 0, aplicadasMascara = 0;
    // Writes to the document happen here, on one thread. Each result is applied in one of three
    // ways: as layers, as a lossless swap of the data only, or as a full replacement of the image
    // dictionary and data.
    foreach (var (num, novo) in resultados)
    {
      // A layered result turns the object into a Form XObject, and it counts toward the gray total
      // when its background is gray.
      if (novo.Mascara != null)
      {
        AplicarCamadas(doc, num, novo); aplicadas++; aplicadasCamadas++;
        if (novo.Cinza) aplicadasCinza++;
        continue;
      }
      // A lossless result keeps the rest of the original dictionary (color space, size, Decode);
      // only the filter and the data change.
      if (novo.SemPerdas)
      {
        aplicadasSemPerdas++; aplicadas++;
        var sp = (PdfStream)doc.GetObject(num);
        sp.Dictionary.Remove("DecodeParms"); // aplicava-se ao filtro original
        sp.Dictionary.Remove("DL");          // pode não bater com o novo tamanho do fluxo
        sp.SetData(novo.Dados, novo.Dic["Filter"], novo.Dic["DecodeParms"]);
        continue;
      }
      // A full replacement first drops every key that describes the old encoding or geometry, so
      // that no stale value survives. It then copies the new keys; Filter and DecodeParms go in
      // through SetData.
      var sOrig = (PdfStream)doc.GetObject(num);
      foreach (var k in new[] { "Filter", "DecodeParms", "Decode", "ColorSpace", "BitsPerComponent", "Width", "Height", "Length", "DL" })
        sOrig.Dictionary.Remove(k);
      foreach (var k in novo.Dic.Keys)
        if (k is not ("Filter" or "DecodeParms")) sOrig.Dictionary.Set(k, novo.Dic[k]);
      sOrig.SetData(novo.Dados, novo.Dic["Filter"], novo.Dic["DecodeParms"]);
      aplicadas++;
      if (novo.Cinza) aplicadasCinza++;
      if (novo.Mono) aplicadasMono++;
      if (novo.EhMascara) aplicadasMascara++;
    }
    resultados.Clear(); // libera os fluxos recodificados antes de gravar
    // Identical messages are merged. The count covers all distinct kinds, but only the first three
    // are listed.
    var avisosImgDistintos = avisosImg.Distinct().ToList();
    if (avisosImgDistintos.Count > 0)
      avisos.Add($"{avisosImgDistintos.Count} tipo(s) de imagem mantido(s) como estava(m): "
                 + string.Join("; ", avisosImgDistintos.Take(3)));

    // ----- pós-processamento: unifica objetos repetidos e regrava -----
    var dedup = 0;
    // Redirected references change the dictionaries that form part of the hash key, so one round
    // can expose new duplicates. At most three rounds run, stopping early when a round finds none.
    for (int loop = 0; loop < 3; loop++)
    {
      var n = Deduplicar(doc, ct);
      dedup += n;
      if (n == 0) break;
    }

    P(92, "Gravando o PDF comprimido…");
    // The output path is written only after the save to the temporary file has completed.
    var tmp = saida + ".tmp";
    doc.SaveRewritten(tmp, new PdfSaveOptions
    {
      UseObjectStreams = true,
      CompressUncompressedStreams = true,
      CancellationToken = ct,
      Progress = f => P(92 + 7 * f, "Gravando o PDF comprimido…"),
    });
    var tamFinal = new FileInfo(tmp).Length;
    var jaOtimizadoNoCaminho = false;
    // An equal size also counts as no gain; the input is copied unchanged and the result is marked
    // as already optimized.
    if (tamFinal >= tamOriginal)
    {
      // nada compensou: entregar o original garante que a ferramenta nunca piora o arquivo
      File.Delete(tmp);
      File.Copy(entrada, saida, overwrite: true);
      tamFinal = tamOriginal;
      jaOtimizadoNoCaminho = true;
    }
    else File.Move(tmp, saida, overwrite: true);
    P(100, "Concluído");

    // This counts replacements other than lossless ones and soft masks, so layered images are
    // included. Example: 5 applied, 1 of them a mask, leaves 4.
    var aplicouContagem = aplicadas - aplicadasSemPerdas - aplicadasMascara;
    // True only when each counted replacement came out gray or bilevel. Example: 3 gray + 1 mono ≥
    // 4 gives true.
    var manterCinza = candidatas.Count > 0
        && (aplicadasCinza + aplicadasMono >= aplicouContagem && aplicouContagem > 0);

    // The text dpi is reported only when at least one image was split into layers.
    return new ResultadoCompressao
    {
      Caminho = saida,
      TamanhoOriginal = tamOriginal,
      TamanhoFinal = tamFinal,
      Paginas = paginas,
      Dpi = passoFinal.Dpi,
      Qualidade = passoFinal.Qualidade,
      DpiTexto = aplicadasCamadas > 0 ? passoFinal.DpiTexto : 0,
      ImagensEmCamadas = aplicadasCamadas,
      ImagensSemPerdas = aplicadasSemPerdas,
      Rotulo = perfil.Rotulo,
      // SemPerdas nunca converte para cinza: seria "perda" encoberta
      Cinza = opc.Nivel != NivelCompressao.SemPerdas
              && (opc.Cor == ModoCor.Cinza || (opc.Cor == ModoCor.Automatico && manterCinza)),
      CinzaAutomatico = opc.Cor == ModoCor.Automatico && aplicadasCinza > 0,
      PretoEBranco = opc.Cor == ModoCor.PretoEBranco,
      JaOtimizado = jaOtimizadoNoCaminho,
      ImagensTotal = usos.Count,
      ImagensRecomprimidas = aplicadas,
      Tentativas = tentativas,
      Avisos = dedup > 0 ? [.. avisos, $"{dedup} objeto(s) repetido(s) (imagens, fontes) unificado(s)."] : avisos,
      TempoMs = sw.ElapsedMilliseconds,
    };
  }

  // Amostra para calibrar o nível: mais pesadas + algumas espalhadas, uma só vez por imagem.
  private static List<Candidata> EscolherAmostra(List<Candidata> todas)
  {
    // Small sets are used whole, so calibration measures every candidate.
    if (todas.Count <= 6) return todas;
    var pelaOrdem = todas.OrderBy(c => c.Numero).ToList();
    var set = new HashSet<Candidata>();
    // The sample takes the two heaviest candidates, plus up to four picked at the midpoints of the
    // quarters of the number-ordered list. With 20 candidates these are indices 2, 7, 12 and 17.
    // The set drops repeats, so the sample can end up with fewer than six.
    foreach (var c in todas.OrderByDescending(c => c.TamanhoOriginal).Take(2)) set.Add(c);
    for (int i = 0; set.Count < 6 && i < 4; i++) set.Add(pelaOrdem[(int)((i + 0.5) * pelaOrdem.Count / 4.0)]);
    return [.. set];
  }

  // Máscara de transparência soft (SMask): alpha lisa, reduzida pelo mesmo fator que a imagem vai ter na tela.
  private static Novo? ProcessarMascaraSuave(PdfDocument doc, PdfStream s, Candidata c, Passo passo)
  {
    // If decoding fails the mask is not replaced.
    if (!PdfImageDecoder.TryDecode(doc, s, out var img, out _) || img?.Image is not { } bmp) return null;
    if (bmp.Format != PixelFormat.Gray8) bmp = ImageOps.ToGray(bmp);
    // The mask is downscaled only when its dpi exceeds the target by more than 4%. For example,
    // 300 dpi against a 150 target gives a ratio of 0.5, halving each side.
    var razao = c.DpiEfetivo > passo.Dpi * 1.04 ? passo.Dpi / c.DpiEfetivo : 1.0;
    if (razao < 1.0)
      bmp = Resampler.ResizeArea(bmp, Math.Max(1, (int)Math.Round(bmp.Width * razao)),
                                 Math.Max(1, (int)Math.Round(bmp.Height * razao)));
    var flate = NovoFlate(bmp);
    // JPEG quality is never below 82 for masks, whatever the step asks for.
    var jpg = JpegEncoder.Encode(bmp, Math.Max(passo.Qualidade, 82), false);
    jpg = JpegTranscoder.Otimizar(jpg, true) ?? jpg;
    // JPEG is chosen only if it is under 60% of the Flate size; otherwise the lossless Flate
    // stream is kept.
    if (jpg.Length < flate.Dados.Length * 0.6)
    {
      var dic = new PdfDictionary();
      dic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)bmp.Width).Set("Height", (long)bmp.Height)
         .Set("BitsPerComponent", 8).Set("ColorSpace", "DeviceGray").Set("Filter", "DCTDecode");
      flate = new Novo { Dados = jpg, Dic = dic };
    }
    flate.Cinza = false;
    flate.EhMascara = true;
    // The new mask is used only if it is at least 3% smaller than the original raw stream.
    return flate.Dados.Length < c.TamanhoOriginal * 0.97 ? flate : null;
  }

  /// <summary>
  /// Splits the picture into a blurred background, a foreground color layer and a 1-bit mask that
  /// says where the foreground is painted. It returns null when the split error is too high.
  /// </summary>
  private static Novo? TentarCamadas(Bitmap bmp, Candidata c, Passo passo, bool cinza)
  {
    static string Cs(Bitmap b) => b.Format == PixelFormat.Gray8 ? "DeviceGray" : "DeviceRGB";

    // Limita o dpi do texto ANTES da separação: o redutor produz texto limpo no dpi alvo.
    var dpiAtual = c.DpiEfetivo;
    // Example: 400 dpi against a DpiTexto of 300 gives r = 0.75, and dpiAtual becomes 300.
    if (dpiAtual > passo.DpiTexto * 1.04)
    {
      var r = passo.DpiTexto / dpiAtual;
      bmp = Resampler.Resize(bmp, Math.Max(1, (int)Math.Round(bmp.Width * r)),
                             Math.Max(1, (int)Math.Round(bmp.Height * r)));
      dpiAtual = passo.DpiTexto;
    }
    // The background is reduced by at least 2×, and the foreground never less than the background.
    // For example, 300/100 gives dFundo = 3.
    var dFundo = Math.Max(2, (int)Math.Round(dpiAtual / passo.DpiFundo));
    var dFrente = Math.Max(dFundo, (int)Math.Round(dpiAtual / passo.DpiFrente));
    var m = Mrc.Separar(bmp, dFundo, dFrente, cinza);
    if (m.ErroMedio > LimiteErroMedio || m.FracaoErroGrande > LimiteFracaoGrande) return null;

    var fundo = m.Fundo;
    var bgJpg = JpegEncoder.Encode(fundo, passo.QualidadeFundo, fundo.Format != PixelFormat.Gray8);
    bgJpg = JpegTranscoder.Otimizar(bgJpg, true) ?? bgJpg;                  // sem tocar os pixels do fundo
    // The foreground layer always uses quality 85, independent of the step.
    var fgJpg = JpegEncoder.Encode(m.Frente, 85, false);
    fgJpg = JpegTranscoder.Otimizar(fgJpg, true) ?? fgJpg;                  // sem tocar os pixels da frente
    var maskConteudo = Ccitt.EncodeG4(m.Mascara);

    var fundoDic = new PdfDictionary();
    fundoDic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)fundo.Width).Set("Height", (long)fundo.Height)
         .Set("BitsPerComponent", 8).Set("ColorSpace", Cs(fundo)).Set("Filter", "DCTDecode")
         .Set("Interpolate", PdfBoolean.True); // o fundo é desfocado: interpolar evita degraus visíveis em zoom alto
    var frenteDic = new PdfDictionary();
    frenteDic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)m.Frente.Width).Set("Height", (long)m.Frente.Height)
         .Set("BitsPerComponent", 8).Set("ColorSpace", Cs(m.Frente)).Set("Filter", "DCTDecode");
    var maskDic = new PdfDictionary();
    maskDic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)m.Mascara.Width).Set("Height", (long)m.Mascara.Height)
         .Set("ImageMask", PdfBoolean.True).Set("BitsPerComponent", 1)
         // K=-1: CCITT Group 4, como o codificador
         .Set("Filter", "CCITTFaxDecode")
         .Set("DecodeParms", new PdfDictionary().Set("K", -1).Set("Columns", (long)m.Mascara.Width).Set("Rows", (long)m.Mascara.Height));

    // Dados and Dic stay empty in a layered result; Tamanho uses the three layers instead.
    return new Novo
    {
      Fundo = (bgJpg, fundoDic),
      Frente = (fgJpg, frenteDic),
      Mascara = (maskConteudo, maskDic),
      Cinza = fundo.Format == PixelFormat.Gray8,
    };
  }

  // Número de componentes de cor de um espaço de cor (0 se desconhecido).
  private static int ComponentesDe(PdfObject cs)
  {
    // The family name comes from a bare name or from the first element of an array; anything else
    // becomes "" and so 0.
    var nome = cs switch { PdfName n => n.Value, PdfArray a when a.Count > 0 && a[0] is PdfName n0 => n0.Value, _ => "" };
    return nome switch
    {
      "DeviceGray" or "CalGray" => 1,
      "DeviceRGB" or "CalRGB" => 3,
      "DeviceCMYK" => 4,
      "Indexed" => 1,
      "ICCBased" when cs is PdfArray a && a.Count > 1 && a[1] is PdfStream icc && icc.Dictionary["N"] is PdfInteger n => (int)n.Value,
      _ => 0,
    };
  }

  /// <summary>
  /// Deep-copies an object with every reference resolved, so the copy no longer points into the
  /// document. Beyond depth 16 a null is returned instead.
  /// </summary>
  private static PdfObject Desanexar(PdfDocument doc, PdfObject o, int prof)
  {
    if (prof > 16) return PdfNull.Instance;
    o = doc.Resolve(o);
    switch (o)
    {
      case PdfStream s: return new PdfStream((PdfDictionary)Desanexar(doc, s.Dictionary, prof + 1), s.GetRawData());
      case PdfDictionary d:
        var nd = new PdfDictionary();
        foreach (var k in d.Keys) nd.Set(k, Desanexar(doc, d[k], prof + 1));
        return nd;
      case PdfArray a: return new PdfArray(a.Select(x => Desanexar(doc, x, prof + 1)));
      default: return o;
    }
  }

  private static Novo? ProcessarMono(Bitonal mono, Candidata c, Passo passo)
  {
    // Example: 600 dpi against a DpiMono of 300 gives a ratio of 0.5; 310 dpi stays within the 4%
    // tolerance and is not resized.
    var razao = c.DpiEfetivo > passo.DpiMono * 1.04 ? passo.DpiMono / c.DpiEfetivo : 1.0;
    // With no downscale, an image already in CCITT or JBIG2 is left untouched.
    if (razao == 1.0 && c.JaMonoCompacto) return null;          // já está na eficiência máxima
    if (razao < 1.0)
      mono = Resampler.ResizeBitonal(mono, Math.Max(1, (int)Math.Round(mono.Width * razao)),
                                     Math.Max(1, (int)Math.Round(mono.Height * razao)));
    var novo = NovoMono(mono);
    // Like the soft-mask path, a result must be at least 3% smaller than the original to be used.
    return novo.Dados.Length < c.TamanhoOriginal * 0.97 ? novo : null;
  }

  // ---------------- codificação da imagem recomprimida ----------------

  private static Novo NovoMono(Bitonal mono)
  {
    // CCITT Group 4 (K = -1), com largura e altura declaradas no DecodeParms.
    var dados = Ccitt.EncodeG4(mono);
    var dic = new PdfDictionary();
    var parms = new PdfDictionary().Set("K", -1).Set("Columns", (long)mono.Width).Set("Rows", (long)mono.Height);
    dic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)mono.Width).Set("Height", (long)mono.Height)
       .Set("BitsPerComponent", 1).Set("ColorSpace", "DeviceGray")
       .Set("Filter", "CCITTFaxDecode").Set("DecodeParms", parms);
    return new Novo { Dados = dados, Dic = dic, Cinza = true, Mono = true };
  }

  /// <summary>Paleta (tripletas RGB) de um Indexed com base DeviceRGB, com até 256 cores.</summary>
  private static byte[]? LerPaleta(PdfDocument doc, PdfDictionary d)
  {
    PdfObject? cs, bruta;
    PdfArray? arr;
    // O documento é compartilhado entre as tarefas paralelas: a leitura de objetos fica sob lock.
    lock (doc)
      arr = doc.Resolve(d["ColorSpace"]) as PdfArray;
    if (arr == null || arr.Count < 4) return null;
    if (arr[0] is not PdfName n || n.Value is not ("Indexed" or "I")) return null;
    lock (doc)
    {
      cs = doc.Resolve(arr[1]);
      bruta = doc.Resolve(arr[3]);
    }
    if (cs is not PdfName b || b.Value is not ("DeviceRGB" or "RGB")) return null;
    var hival = (int)(PdfSerializer.AsNumber(arr[2]) ?? -1);
    // hival is the highest palette index; values outside 0–255 cannot form an 8-bit Indexed
    // palette.
    if (hival is < 0 or > 255) return null;
    byte[]? raw;
    lock (doc)
      raw = bruta switch { PdfString s => s.Value, PdfStream st => st.GetDecodedData(), _ => null };
    if (raw == null || raw.Length < (hival + 1) * 3) return null;
    // Extra palette bytes are trimmed; for example, hival 15 keeps exactly 48 bytes.
    return raw[..((hival + 1) * 3)];
  }

  /// <summary>
  /// Imagem de poucas cores como <c>Indexed</c> sobre DeviceRGB, em Flate; o predictor PNG
  /// só é usado quando dá um fluxo menor.
  /// </summary>
  private static Novo NovoIndexado(Bitmap bmp, byte[] paleta)
  {
    static byte[] Zlib(byte[] dados)
    {
      using var ms = new MemoryStream();
      using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true)) z.Write(dados);
      return ms.ToArray();
    }
    // Pixel data is read 3 bytes per pixel, so the bitmap is taken to be RGB.
    var n = paleta.Length / 3;
    var idx = new byte[bmp.Width * bmp.Height];
    // Keys are pixels packed into 24 bits. The cache is capped at 1,048,576 entries; colors beyond
    // the cap are searched again each time.
    var cache = new Dictionary<int, byte>();                 // cor única -> índice (pula o "mais perto")
    var px = bmp.Data;
    for (int p = 0, o = 0; p < idx.Length; p++, o += 3)
    {
      var chave = (px[o] << 16) | (px[o + 1] << 8) | px[o + 2];
      if (!cache.TryGetValue(chave, out var best))
      {
        var bd = int.MaxValue;
        for (int i = 0; i < n; i++)
        {
          int dr = px[o] - paleta[3 * i], dg = px[o + 1] - paleta[3 * i + 1], db = px[o + 2] - paleta[3 * i + 2];
          // Channel differences are weighted 2, 4 and 3 for R, G and B. An exact match (distance
          // 0) ends the search early.
          var dist = 2 * dr * dr + 4 * dg * dg + 3 * db * db;
          if (dist < bd) { bd = dist; best = (byte)i; if (dist == 0) break; }
        }
        if (cache.Count < 1_048_576) cache[chave] = best;
      }
      idx[p] = best;
    }
    var flate = Zlib(idx);
    // Both encodings are built and the smaller is kept. DecodeParms with Predictor 15 is written
    // only when the predicted stream won.
    var pds = Zlib(Talvibex.Core.Pdf.PdfBuilder.PngPredictorEncode(idx, bmp.Width, bmp.Height, 1));
    var usarPds = pds.Length < flate.Length;
    var dic = new PdfDictionary();
    dic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)bmp.Width).Set("Height", (long)bmp.Height)
       .Set("BitsPerComponent", 8)
       .Set("ColorSpace", new PdfArray([PdfName.Of("Indexed"), PdfName.Of("DeviceRGB"), new PdfInteger(n - 1),
                                        new PdfString(paleta, isHex: true)]))
       .Set("Filter", "FlateDecode");
    if (usarPds)
      dic.Set("DecodeParms", new PdfDictionary().Set("Predictor", 15).Set("Colors", 1).Set("BitsPerComponent", 8).Set("Columns", (long)bmp.Width));
    return new Novo { Dados = usarPds ? pds : flate, Dic = dic };
  }

  /// <summary>Fluxo com Predictor PNG+Flate.</summary>
  private static Novo NovoFlate(Bitmap bmp)
  {
    // Colors in DecodeParms follows the bytes per pixel. The color space is chosen from the pixel
    // format: Gray8, CMYK, or otherwise RGB.
    var bpp = bmp.BytesPerPixelValue;
    var pds = Talvibex.Core.Pdf.PdfBuilder.PngPredictorEncode(bmp.Data, bmp.Width, bmp.Height, bpp);
    using var ms = new MemoryStream();
    using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true)) z.Write(pds);
    var dic = new PdfDictionary();
    dic.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", (long)bmp.Width).Set("Height", (long)bmp.Height)
       .Set("BitsPerComponent", 8).Set("ColorSpace", bmp.Format == PixelFormat.Gray8 ? "DeviceGray"
                                            : bmp.Format == PixelFormat.Cmyk32 ? "DeviceCMYK" : "DeviceRGB")
       .Set("Filter", "FlateDecode")
       .Set("DecodeParms", new PdfDictionary().Set("Predictor", 15).Set("Colors", bpp)
                                              .Set("BitsPerComponent", 8).Set("Columns", (long)bmp.Width));
    return new Novo { Dados = ms.ToArray(), Dic = dic, Cinza = bmp.Format == PixelFormat.Gray8 };
  }

  // ---------------- escrita final: unificação de objetos repetidos ----------------

  /// <summary>
  /// Unifica objetos duplicados (mesmos bytes e mesmo dicionário) — típico de fontes embutidas
  /// mais de uma vez ou da mesma imagem repetida. Retorna quantos foram unificados e redireciona
  /// todas as referências. Chamadas repetidas resolvem cadeias de equivalência.
  /// </summary>
  private static int Deduplicar(PdfDocument doc, CancellationToken ct)
  {
    var grupos = new Dictionary<string, int>();
    var troca = new Dictionary<int, int>();
    foreach (var num in doc.ObjectNumbers().ToList())
    {
      ct.ThrowIfCancellationRequested();
      if (doc.GetObject(num) is not PdfStream s) continue;
      var d = s.Dictionary;
      var tipo = (d["Type"] as PdfName)?.Value;
      // Cross-reference streams, object streams and metadata are never merged.
      if (tipo is "XRef" or "ObjStm" or "Metadata") continue;
      // Only streams from 256 bytes to 64 MiB raw are considered; unreadable ones are skipped.
      if (s.RawLength < 256 || s.RawLength > 64L * 1024 * 1024) continue;
      byte[] dados;
      try { dados = s.GetRawData(); } catch (PdfException) { continue; }
      // The key is a SHA-256 of the raw bytes plus the dictionary text. The first object with a
      // given key becomes the one that the others are redirected to.
      var chave = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(dados))
                  + "|" + PdfSerializerDic(d);
      if (grupos.TryGetValue(chave, out var principal)) troca[num] = principal;
      else grupos[chave] = num;
    }
    if (troca.Count == 0) return 0;
    var vistos = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
    // Every object and the trailer are walked, so each reference to a duplicate now points to the
    // kept copy.
    foreach (var num in doc.ObjectNumbers().ToList()) Redirecionar(doc.GetObject(num), troca, vistos, 0);
    Redirecionar(doc.Trailer, troca, vistos, 0);
    return troca.Count;
  }

  private static string PdfSerializerDic(PdfDictionary d)
  {
    var sb = new System.Text.StringBuilder();
    foreach (var k in d.Keys.OrderBy(k => k, StringComparer.Ordinal))
    {
      // Length is left out of the key; keys are sorted ordinally so that key order does not
      // matter.
      if (k == "Length") continue;
      sb.Append('/').Append(k).Append(' ').Append(d[k]).Append(' ');
    }
    return sb.ToString();
  }

  private static void Redirecionar(PdfObject? o, Dictionary<int, int> troca, HashSet<PdfObject> vistos, int prof)
  {
    // Objects are tracked by identity, which stops cycles. The walk also stops past depth 64.
    if (prof > 64 || !vistos.Add(o!)) return;   // referências circulares: só entra uma vez
    switch (o)
    {
      case PdfStream st:
        Redirecionar(st.Dictionary, troca, vistos, prof + 1);
        break;
      case PdfDictionary dict:
        foreach (var k in dict.Keys.ToList())
        {
          var v = dict[k];
          // The replacement reference always uses generation 0.
          if (v is PdfReference r && troca.TryGetValue(r.Number, out var novo))
            dict.Set(k, new PdfReference(novo, 0));
          else if (v is PdfDictionary or PdfArray) Redirecionar(v, troca, vistos, prof + 1);
        }
        break;
      case PdfArray arr:
        for (int i = 0; i < arr.Count; i++)
        {
          var v = arr[i];
          if (v is PdfReference r && troca.TryGetValue(r.Number, out var novo)) arr[i] = new PdfReference(novo, 0);
          else if (v is PdfDictionary or PdfArray) Redirecionar(v, troca, vistos, prof + 1);
        }
        break;
    }
  }

  // Troca a imagem por um Form XObject que pinta o fundo e, por cima, a tinta recortada pela máscara.
  private static void AplicarCamadas(PdfDocument doc, int num, Novo n)
  {
    // The three layers become new objects; only the mask is attached to the foreground, as a
    // stencil. The form's 1×1 BBox matches the unit square an image fills. The content draws
    // Fundo, then Tinta. ReplaceObject keeps the object number, so every existing use now draws
    // the form.
    var original = (PdfStream)doc.GetObject(num);
    var maskRef = doc.AddObject(new PdfStream(n.Mascara!.Value.Item2, n.Mascara.Value.Item1));
    var fgDic = n.Frente!.Value.Item2;
    fgDic.Set("Mask", maskRef);                                // primeiro-plano recortado pela máscara
    var fgRef = doc.AddObject(new PdfStream(fgDic, n.Frente.Value.Item1));
    var bgRef = doc.AddObject(new PdfStream(n.Fundo!.Value.Item2, n.Fundo.Value.Item1));
    var form = new PdfDictionary()
       .Set("Type", "XObject").Set("Subtype", "Form").Set("BBox", new PdfArray(0, 0, 1, 1))
       .Set("Resources", new PdfDictionary().Set("XObject", new PdfDictionary().Set("Fundo", bgRef).Set("Tinta", fgRef)));
    var oc = original.Dictionary["OC"];                        // marca de conteúdo opcional (camada) preservada
    if (oc != null) form.Set("OC", oc);
    doc.ReplaceObject(num, new PdfStream(form, System.Text.Encoding.ASCII.GetBytes("/Fundo Do /Tinta Do")));
  }

  // ---------------- tipos auxiliares ----------------

  public readonly record struct Passo(int Dpi, int Qualidade, bool Subamostrar,
      int DpiMono = 300, int DpiTexto = 0, int DpiFundo = 0, int QualidadeFundo = 0, int DpiFrente = 0);

  /// <summary>
  /// Meta is the target saving as a fraction of the plain-rewrite size; Passos is ordered mildest
  /// first.
  /// </summary>
  public sealed record Perfil(NivelCompressao Nivel, string Rotulo, double Meta, Passo[] Passos);

  /// <summary>
  /// One object to re-encode, either an image or a soft mask (EhSMask). Size and dpi are taken from
  /// the placement analysis.
  /// </summary>
  private sealed class Candidata
  {
    public int Numero;
    public long TamanhoOriginal;
    public double DpiEfetivo;
    public int Largura, Altura;
    public bool JaJpeg, JaMonoCompacto, TemSMask, EhSMask;
    public string[] Filtros = [];
  }

  /// <summary>
  /// Result of one re-encode: either a single stream (Dados and Dic) or three layers when Mascara
  /// is set.
  /// </summary>
  private sealed class Novo
  {
    public byte[] Dados = [];
    public PdfDictionary Dic = new();
    public bool Cinza, Mono, SemPerdas, EhMascara;
    /// <summary>
    /// A layered size sums the three layers and adds 400 bytes for the extra objects.
    /// </summary>
    public long Tamanho => Mascara == null ? Dados.Length : (long)Mascara.Value.Item1.Length + Fundo!.Value.Item1.Length + Frente!.Value.Item1.Length + 400;

    // Camadas (fundo/tinta/máscara): cada uma tem bytes + dicionário próprios; Mascara == null nos demais casos.
    public (byte[] Dados, PdfDictionary Dic)? Fundo, Frente, Mascara;
  }

  /// <summary>Conta os bytes que passam por ele, sem guardar nada — mede o tamanho que o save daria.</summary>
  private sealed class ContadorDeBytes : Stream
  {
    /// <summary>
    /// Running total of bytes written; Length and Position both report it.
    /// </summary>
    private long _n;
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _n;
    public override long Position { get => _n; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// Only counts the bytes. Nothing is stored, so measuring a full save costs no memory for the
    /// output.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => _n += count;
    public override void Write(ReadOnlySpan<byte> buffer) => _n += buffer.Length;
  }
}
