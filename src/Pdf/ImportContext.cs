using System.Collections.Generic;

namespace Talvibex.Core.Pdf;

internal sealed class ImportContext
{
  public required PdfDocument Src;
  /// <summary>
  /// Maps source object numbers to their references in the destination so each object is copied
  /// only once.
  /// </summary>
  public readonly Dictionary<int, PdfReference> Map = new();

  // Importação das páginas selecionadas: mapa das páginas, números selecionados,
  // objetos da árvore /Pages e a nova raiz de páginas.
  public readonly Dictionary<int, PdfReference> PageMap = new();
  public HashSet<int> PageNums = new();
  public HashSet<int> NosArvore = new();
  public bool RegrasDePagina, CamposCapturados;
  public PdfReference NovaRaizPaginas;
}
