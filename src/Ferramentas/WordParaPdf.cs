/*
 * Converts a word-processing file to PDF: Ler picks a reader by sniffing the first bytes
 * (extension as fallback) and returns the parsed document plus its default tab stop. Converter
 * feeds both to MotorLayout, paginates, writes the output, and gathers the reader's and layout
 * engine's warnings, one per distinct text. Progress is reported at fixed percentages around those
 * steps.
 */
using Talvibex.Core.Documentos;
using Talvibex.Core.Documentos.Layout;
using Talvibex.Core.Documentos.Leitores;
using Talvibex.Core.Fontes;

namespace Talvibex.Core.Ferramentas;

public static class WordParaPdf
{
#pragma warning disable CA1861
    public static readonly string[] Extensoes = [".docx", ".docm", ".dotx", ".dotm", // OOXML
        ".doc", ".dot",                                                                // binário
        ".odt", ".ott",                                                                // ODF text
        ".rtf",
        ".txt", ".text", ".md", ".csv"]; // textão é documento que o Word abre
#pragma warning restore CA1861

    public static ResultadoConversao Converter(string entrada, string saida,
        IProgress<(double Pct, string Etapa)>? progresso = null, CancellationToken ct = default,
        CatalogoFontes? catalogo = null)
    {
        progresso?.Report((2.0, "Lendo o documento…"));
        // The default tab width, in points, comes from the reader and is set on MotorLayout before
        // paging.
        var (doc, tabPadr) = Ler(entrada);
        ct.ThrowIfCancellationRequested();
        var avisos = new List<string>(doc.Avisos);

        progresso?.Report((10.0, "Carregando as fontes…"));
        var motor = new MotorLayout(catalogo ?? CatalogoFontes.Padrao, avisos) { TabulacaoPadrao = tabPadr };
        if (doc.Secoes.Count == 0) doc.Secoes.Add(new Secao());

        progresso?.Report((15.0, "Paginando…"));
        var paginas = motor.Paginar(doc, ct);
        motor.Gravar(doc, paginas, saida, progresso, ct);

        var fontes = motor.Fontes.Substituidas.ToList();
        // At most six font names are listed, so eight substituted fonts print six names followed
        // by an ellipsis.
        if (fontes.Count > 0)
            avisos.Add($"Fontes não instaladas neste computador foram substituídas por equivalentes: " +
                       $"{string.Join(", ", fontes.Take(6))}{(fontes.Count > 6 ? "…" : "")}.");

        progresso?.Report((100.0, "Concluído"));
        return new ResultadoConversao
        {
            Caminho = saida,
            Paginas = paginas.Count,
            Tamanho = new FileInfo(saida).Length,
            Avisos = [.. avisos.Distinct()],
        };
    }
    
    // ================================================================ leitura
    
    /// <summary>
    /// Identifica o formato pelo conteúdo (zip, D0CF ou {\rtf) e, sem assinatura conhecida, pela extensão.
    /// Devolve o documento e o comprimento da tabulação padrão, em pontos.
    /// </summary>
    public static (DocumentoFluxo doc, double tabPadr) Ler(string caminho)
    {
        var cab = new byte[8];
        int n;
        // Files shorter than eight bytes leave n smaller, so every signature test below checks n
        // before indexing.
        using (var f = File.OpenRead(caminho)) n = f.Read(cab, 0, cab.Length);

        var ext = Path.GetExtension(caminho).ToLowerInvariant();
        if (n >= 4 && cab[0] == 0x50 && cab[1] == 0x4B)
        {
            // A zip is treated as ODF when the extension says so or when EhOdt finds content.xml
            // without word/document.xml; any other zip goes to the OOXML reader.
            if (ext is ".odt" or ".ott" || EhOdt(caminho))
                return (LeitorOdt.Ler(caminho), 35.45);
            return (LeitorDocx.Ler(caminho, out var info), info.TabulacaoPadrao);
        }
        if (n >= 8 && cab[0] == 0xD0 && cab[1] == 0xCF && cab[2] == 0x11 && cab[3] == 0xE0)
            return (LeitorDoc.Ler(caminho), 36.0);
        if (n >= 5 && System.Text.Encoding.ASCII.GetString(cab, 0, 5) == @"{\rtf")
            return (LeitorRtf.Ler(caminho), 36.0);   // RTF é tabela de 720
        // No signature matched, so the OOXML extensions still get the OOXML reader.
        if (ext is ".docx" or ".docm" or ".dotx" or ".dotm")
            return (LeitorDocx.Ler(caminho, out var i1), i1.TabulacaoPadrao);   // seletor de extensão errado
        // A .doc or .rtf starting with a brace goes to the RTF reader even without the full {\rtf
        // header.
        if (ext is ".doc" or ".rtf" && n >= 1 && cab[0] == (byte)'{')
            return (LeitorRtf.Ler(caminho), 36.0);
        // Everything else is read as plain text with a 36-point tab.
        return (LeitorTxt.Ler(caminho), 36.0);
    }

    // ODF e OOXML compartilham casca zip. A presença de content.xml sem word/document.xml basta
    private static bool EhOdt(string caminho)
    {
        // A zip that cannot be opened returns false, so Ler hands it to the OOXML reader.
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(caminho);
            return zip.GetEntry("content.xml") is not null &&
                   zip.GetEntry("word/document.xml") is null;
        }
        catch (InvalidDataException) { return false; }   // "PK\0\0" sem corpo; o leitor decide
    }
}
