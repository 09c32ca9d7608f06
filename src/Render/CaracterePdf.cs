namespace Talvibex.Core.Render;

/// <summary>Um caractere REAL do PDFium: texto (<see cref="Codigo"/>) + MOLDURA
/// (caixa ao redor do caractere, em pontos, com Y para cima) + posição da
/// baseline (<see cref="OrigemX"/>/<see cref="OrigemY"/>) + FONTE do PDF
/// (<see cref="Fonte"/>, nome limpo da fonte embutida), <see
/// cref="Tamanho"/> em pontos, <see cref="Peso"/> (100–900, 400 =
/// normal, 700 = negrito), estilos de fonte (<see cref="Italico"/>,
/// <see cref="Negrito"/>), COR do texto (<see cref="R"/>/<see cref="G"/>/<see
/// cref="B"/>, 0–255, como o próprio PDF declara), se o caractere foi
/// gerado pelo PDFium (<see cref="Gerado"/>, em geral espaço/quebra de linha) e a
/// rotação em graus (<see cref="Angulo"/>).</summary>
public readonly record struct CaracterePdf(
  int Codigo,
  double Esquerda, double Direita, double Baixo, double Topo,
  double OrigemX, double OrigemY,
  double Tamanho, int Peso, bool Italico, bool Negrito, string Fonte,
  byte R, byte G, byte B,
  bool Gerado,
  float Angulo);
