/*
 * Enumerations for document formatting: paragraph and vertical alignment, line styles,
 * line-spacing rules, vertical cell merging, super/subscript, tab stop types, page-number fields
 * and positioning references.
 */
using System;
using Talvibex.Core.Documentos.Layout;

namespace Talvibex.Core.Documentos;

public enum Alinhamento { Esquerda, Centro, Direita, Justificado }
public enum AlinhamentoVertical { Topo, Centro, Base }
public enum EstiloLinha { Nenhuma, Simples, Dupla, Pontilhada, Tracejada }
public enum RegraEntrelinha { Multiplo, Exata, NoMinimo }
/// <summary>
/// Inicio opens a vertical merge in a column; Continua cells in the rows below join it when one is
/// open in the same starting column.
/// </summary>
public enum MesclagemVertical { Nenhuma, Inicio, Continua }
public enum PosicaoVertical { Normal, Sobrescrito, Subscrito }
public enum TipoTabulacao { Esquerda, Centro, Direita, Decimal }
public enum TipoCampo { Pagina, TotalPaginas }
public enum ReferenciaVertical { Pagina, Margem, Paragrafo }
public enum ReferenciaHorizontal { Pagina, Margem, Coluna }
