using System;

namespace Talvibex.Core.Ferramentas;

/// <summary>Opções de uma batelada de compressão (uma vez por PDF).</summary>
public sealed class OpcoesCompressao
{
    /// <summary>O que fazer com imagens.</summary>
    public ModoCor Cor { get; set; }
    /// <summary>N.º de imagens a recomprimir em paralelo.</summary>
    public int Paralelismo { get; set; }
    /// <summary>Senha de abertura do PDF (null se não cifrado).</summary>
    public string? Senha { get; set; }
    /// <summary>
    /// When null, no step is forced.
    /// </summary>
    public int? PassoForcado { get; set; }
    public NivelCompressao Nivel { get; set; } = NivelCompressao.Recomendada;
}

/// <summary>Relatório da compressão de um PDF.</summary>
public sealed class ResultadoCompressao
{
    public string Caminho { get; init; } = "";
    public long TamanhoOriginal { get; init; }
    public long TamanhoFinal { get; init; }
    /// <summary>% de poupança real (0 se saiu maior).</summary>
    public double Reducao => TamanhoOriginal > 0 ? Math.Max(0, (1 - (double)TamanhoFinal / TamanhoOriginal) * 100) : 0;
    /// <summary>Páginas do PDF.</summary>
    public int Paginas { get; init; }
    public int Dpi { get; init; }
    public int Qualidade { get; init; }
    public int DpiTexto { get; init; }
    public int ImagensEmCamadas { get; init; }
    public int ImagensSemPerdas { get; init; }
    public bool Cinza { get; init; }
    public bool CinzaAutomatico { get; init; }
    public bool PretoEBranco { get; init; }
    public bool JaOtimizado { get; init; }
    /// <summary>Imagens recomprimidas.</summary>
    public int ImagensRecomprimidas { get; init; }
    /// <summary>Imagens total no PDF.</summary>
    public int ImagensTotal { get; init; }
    /// <summary>Provas de qualidade feitas internamente.</summary>
    public int Tentativas { get; init; }
    public long TempoMs { get; init; }
    public string Rotulo { get; init; } = "";
    public System.Collections.Generic.IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();
}
