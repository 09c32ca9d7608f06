using Talvibex.Core.Imaging;

namespace Talvibex.Core.Ferramentas;

/// <summary>
/// Separação em camadas (MRC) de uma imagem de documento: máscara 1 bit do texto na resolução
/// cheia, fundo sem o texto e cor da tinta, ambos reduzidos, e o erro da imagem recomposta.
/// </summary>
internal static class Mrc
{
  /// <summary>Camadas separadas; os erros são médias por amostra, de 0 a 255.</summary>
  internal sealed record Camadas(Bitmap Fundo, Bitmap Frente, Bitonal Mascara, double ErroMedio, double FracaoErroGrande);

  // A recomposed pixel off by more than this counts as a large error.
  private const int ErroGrande = 48;

  public static Camadas Separar(Bitmap bmp, int fatorFundo, int fatorFrente, bool cinza)
  {
    var src = cinza || bmp.Format == PixelFormat.Gray8 ? ImageOps.ToGray(bmp) : ImageOps.ToRgb(bmp);
    var mascara = ImageOps.Binarize(src);
    var fundo = Media(src, mascara, fatorFundo, tinta: false);
    var frente = Media(src, mascara, fatorFrente, tinta: true);

    // Recomposes each pixel as the renderer would (ink where the mask is set, background
    // elsewhere) and measures how far it lands from the source.
    int n = src.BytesPerPixelValue;
    long soma = 0, grandes = 0;
    for (int y = 0; y < src.Height; y++)
    {
      int o = y * src.Stride;
      for (int x = 0; x < src.Width; x++, o += n)
      {
        var (cam, f) = mascara.IsBlack(x, y) ? (frente, fatorFrente) : (fundo, fatorFundo);
        int r = (y / f) * cam.Stride + (x / f) * n, erro = 0;
        for (int k = 0; k < n; k++) erro += Math.Abs(src.Data[o + k] - cam.Data[r + k]);
        erro = (erro + n / 2) / n;
        soma += erro;
        if (erro > ErroGrande) grandes++;
      }
    }
    double total = Math.Max(1L, (long)src.Width * src.Height);
    return new Camadas(fundo, frente, mascara, soma / total, grandes / total);
  }

  /// <summary>
  /// Média, por bloco f×f, dos pixels do lado pedido da máscara; blocos sem nenhum recebem o
  /// valor do bloco preenchido mais próximo, para a camada comprimir lisa.
  /// </summary>
  private static Bitmap Media(Bitmap src, Bitonal m, int f, bool tinta)
  {
    f = Math.Max(1, f);
    int W = (src.Width + f - 1) / f, H = (src.Height + f - 1) / f, n = src.BytesPerPixelValue;
    var soma = new long[W * H * n];
    var cont = new int[W * H];
    for (int y = 0; y < src.Height; y++)
    {
      int o = y * src.Stride, linha = (y / f) * W;
      for (int x = 0; x < src.Width; x++, o += n)
      {
        if (m.IsBlack(x, y) != tinta) continue;
        int b = linha + x / f;
        cont[b]++;
        for (int k = 0; k < n; k++) soma[b * n + k] += src.Data[o + k];
      }
    }
    // Nearest filled block by two chamfer sweeps: down-right from the top-left, then back.
    var dist = new int[W * H];
    var perto = new int[W * H];
    for (int b = 0; b < dist.Length; b++) { dist[b] = cont[b] > 0 ? 0 : int.MaxValue; perto[b] = b; }
    void Olhar(int b, int v)
    {
      if (dist[v] != int.MaxValue && dist[v] + 1 < dist[b]) { dist[b] = dist[v] + 1; perto[b] = perto[v]; }
    }
    for (int y = 0; y < H; y++)
      for (int x = 0; x < W; x++)
      {
        if (x > 0) Olhar(y * W + x, y * W + x - 1);
        if (y > 0) Olhar(y * W + x, (y - 1) * W + x);
      }
    for (int y = H - 1; y >= 0; y--)
      for (int x = W - 1; x >= 0; x--)
      {
        if (x < W - 1) Olhar(y * W + x, y * W + x + 1);
        if (y < H - 1) Olhar(y * W + x, (y + 1) * W + x);
      }
    var r = new Bitmap(W, H, src.Format);
    for (int y = 0; y < H; y++)
      for (int x = 0; x < W; x++)
      {
        int b = y * W + x, p = perto[b], o = y * r.Stride + x * n;
        for (int k = 0; k < n; k++)
          // With nothing on this side at all, ink is black and the background white.
          r.Data[o + k] = cont[p] > 0 ? (byte)((soma[p * n + k] + cont[p] / 2) / cont[p]) : tinta ? (byte)0 : (byte)255;
      }
    return r;
  }
}
