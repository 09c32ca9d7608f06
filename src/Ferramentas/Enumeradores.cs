namespace Talvibex.Core.Ferramentas;

public enum ModoCor { Automatico, Cinza, Cores, PretoEBranco }
/// <summary>
/// The levels run from SemPerdas to Extrema.
/// </summary>
public enum NivelCompressao { SemPerdas, Alta, Recomendada, Forte, Extrema }
/// <summary>
/// TamanhoDaImagem sizes each page to its image. The other values are fixed paper sizes.
/// </summary>
public enum ModoPaginaImagem { TamanhoDaImagem, A4, Carta, Oficio }

/// <summary>Alinhamento de parágrafo usado ao converter PDF para Word.</summary>
public enum AlinhamentoDocx { Esquerda, Centro, Direita, Justificado }

/// <summary>Modo de conversão PDF para Word.</summary>
public enum ModoPdfParaWord { Fiel, Fluido, Simples }

/// <summary>Formato de saída ao converter PDF em imagens.</summary>
public enum FormatoImagem { Png, Jpg }
