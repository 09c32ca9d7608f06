/*
 * Reads RTF from a path or a stream into a flow document. The input is fully buffered under a size
 * limit, parsed into a group tree and converted. When groups were left unclosed, a warning is
 * inserted first in the document's warnings.
 */
namespace Talvibex.Core.Documentos.Leitores;

public static class LeitorRtf
{
    public static DocumentoFluxo Ler(string caminho)
    {
        using var s = File.OpenRead(caminho);
        return Ler(s);
    }

    public static DocumentoFluxo Ler(Stream s)
    {
        var dados = LeitoresComum.LerTudo(s, 1073741824L);
        // Conversor dentro do guard — "falha fechada" em vez de falha aberta.
        return LeitoresComum.Proteger("RTF", () =>
        {
            var grupo = AnalisadorRtf.Analisar(dados, out var incompleto);
            var conv = new ConversorRtf(dados);
            var doc = conv.Converter(grupo);
            if (incompleto)
                doc.Avisos.Insert(0, "Arquivo RTF incompleto (grupos não fechados); o conteúdo foi lido até o fim disponível.");
            return doc;
        });
    }
}
