/*
 * Holds a report as init-only properties; the text and list properties default to empty values, so
 * a report with none of them set never returns null.
 */
using System.IO.Compression;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Ferramentas;

/// <summary>Relatório do <c>PdfParaWord</c>.</summary>
public sealed class ResultadoPdfParaWord
{
    public string   Caminho          { get; init; } = "";
    public int      Paginas          { get; init; }
    public int      PaginasSemTexto  { get; init; }
    public long     Tamanho          { get; init; }
    public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();
}
