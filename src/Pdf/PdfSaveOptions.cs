namespace Talvibex.Core.Pdf;

/// <summary>Opções de gravação de um PDF.</summary>
public sealed class PdfSaveOptions
{
    /// <summary>Agrupa objetos comuns em fluxos de objetos e gera tabela de referências em fluxo (PDF 1.5+).</summary>
    public bool UseObjectStreams { get; set; } = true;

    /// <summary>Recomprime fluxos sem filtro com Flate.</summary>
    public bool CompressUncompressedStreams { get; set; } = true;

    /// <summary>Versão do cabeçalho; mínimo 1.5 se houver fluxos de objetos.</summary>
    public string Version { get; set; } = "1.7";

    /// <summary>Dicionário de Info (já preenchido pelo chamador). Null mantém o /Info do documento.</summary>
    public PdfDictionary? Info { get; set; }

    /// <summary>Cancelamento da gravação.</summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>Gera arquivo otimizado para visualização web.</summary>
    public bool Linearize { get; set; }

    /// <summary>Progresso da gravação, de 0 a 1, reportado a cada 64 objetos e ao concluir.</summary>
    public Action<double>? Progress { get; set; }
}
