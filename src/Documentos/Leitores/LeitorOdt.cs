/*
 * Opens an ODT file or stream, reads it fully into memory through LeitoresComum.LerTudo with a
 * size argument, then converts it inside LeitoresComum.Proteger.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>Leitura de documentos de texto em formato aberto (ODT).</summary>
public static class LeitorOdt
{
    public static DocumentoFluxo Ler(string caminho) { using var fs = File.OpenRead(caminho); return Ler(fs); }
    public static DocumentoFluxo Ler(Stream s)
    {
        byte[] dados = LeitoresComum.LerTudo(s, 1073741824L);
        return LeitoresComum.Proteger("ODT", () => new ConversorOdt(dados).Converter());
    }
}
