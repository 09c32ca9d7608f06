/*
 * Console front end that reads the first argument as a command name and calls one library routine
 * per command, printing the result fields and any warnings. The global options (`--senha` with its
 * value, and the boolean flags) are removed from the argument list first, so the remaining indices
 * are purely positional. The password reaches `PdfOperacoes` through a static provider delegate,
 * so it is set before any command runs. The exit code is 0 after a command, 1 for a caught library
 * error and 2 for usage. After a successful command it also reports whether PDFium could be
 * loaded.
 */
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Pdf;
using Talvibex.Core.Render;

// Exemplo de console: um comando por tarefa da biblioteca, como a interface a chamaria.
var lista = args.ToList();
// `Opcao` and `Flag` remove what they match from `lista`, so they run before any positional index
// is read; after them `lista[0]` is the command.
string? senha = Opcao("--senha");
bool marcadores = Flag("--marcadores"), bAntes = Flag("--b-antes"), pasta = Flag("--pasta"), cinza = Flag("--cinza");
// The provider ignores its argument and returns the same password, or null, for every file it is
// asked about.
PdfOperacoes.ProvedorDeSenha = _ => senha;
if (lista.Count == 0) return Uso();
// No handler is attached, so progress reports are discarded.
var progresso = new Progress<(double, string?)>();

try
{
    switch (lista[0])
    {
        // Each `when` guard checks the argument count; too few arguments fall through to
        // `default`, which prints usage and returns 2. Here `lista[1]` is the output and every
        // later argument is an input.
        case "juntar" when lista.Count >= 3:
            Mostrar(PdfOperacoes.Juntar(lista[2..], lista[1], marcadores, progresso, default));
            break;
        case "dividir" when lista.Count >= 5:
            // Any unrecognised mode word, "cada" included, becomes `CadaPagina`.
            var modo = lista[3] switch
            {
                "partes" => ModoDivisao.Partes, "paginas" => ModoDivisao.PaginasPorParte,
                "intervalos" => ModoDivisao.Intervalos, _ => ModoDivisao.CadaPagina,
            };
            // A failed parse leaves `valor` at 0. For "intervalos" the fourth positional is the
            // range text itself: "dividir in.pdf out intervalos 1-3,5" gives `valor` 0 and
            // intervals "1-3,5".
            int.TryParse(lista[4], out int valor);
            string intervalos = modo == ModoDivisao.Intervalos ? lista[4] : Arg(5) ?? "";
            foreach (var r in PdfOperacoes.DividirDetalhado(lista[1], lista[2], modo, valor, intervalos, progresso, default)) Mostrar(r);
            break;
        case "uniao" when lista.Count >= 4:
            // Both groups are comma-separated lists; the `--b-antes` flag negates the boolean that
            // is passed.
            foreach (var r in PdfOperacoes.UniaoMultiplaDetalhada(lista[2].Split(','), lista[3].Split(','), !bAntes, lista[1], progresso, default))
                Mostrar(r);
            break;
        case "extrair" when lista.Count >= 4:
        {
            // The page count is read first so the range text can be resolved against it, and the
            // groups are flattened into one sequence of page numbers.
            var paginas = PdfOperacoes.InterpretarIntervalos(lista[2], PdfOperacoes.ContarPaginas(lista[1])).SelectMany(g => g.Paginas);
            Mostrar(PdfOperacoes.ExtrairPaginas(lista[1], paginas, lista[3], progresso, default));
            break;
        }
        case "paginas" when lista.Count >= 2:
            Console.WriteLine($"Paginas: {PdfOperacoes.ContarPaginas(lista[1])}");
            break;
        case "comprimir" when lista.Count >= 3:
        {
            var opc = new OpcoesCompressao { Senha = senha };
            // Parsing ignores case; an unknown name throws `ArgumentException`, which the catch
            // below turns into exit code 1.
            if (Arg(3) is { } n) opc.Nivel = Enum.Parse<NivelCompressao>(n, true);
            if (Arg(4) is { } c) opc.Cor = Enum.Parse<ModoCor>(c, true);
            var r = Compressor.Comprimir(lista[1], lista[2], opc);
            Console.WriteLine($"Caminho: {r.Caminho}\nTamanhoOriginal: {r.TamanhoOriginal}\nTamanhoFinal: {r.TamanhoFinal}\n" +
                $"Reducao: {r.Reducao:0.0}%\nPaginas: {r.Paginas}\nRotulo: {r.Rotulo}\nJaOtimizado: {r.JaOtimizado}\n" +
                $"ImagensRecomprimidas: {r.ImagensRecomprimidas} de {r.ImagensTotal}\nTentativas: {r.Tentativas}\n" +
                $"Cinza: {r.Cinza}\nPretoEBranco: {r.PretoEBranco}");
            Avisos(r.Avisos);
            break;
        }
        case "pdf-imagens" when lista.Count >= 3:
        {
            // The output is zipped unless `--pasta` was given.
            var opc = new OpcoesPdfParaImagens { Senha = senha, Zip = !pasta, TonsDeCinza = cinza };
            // Any format word other than "jpg" gives PNG.
            if (Arg(3) is { } f) opc.Formato = f == "jpg" ? FormatoImagem.Jpg : FormatoImagem.Png;
            if (Arg(4) is { } d) opc.Dpi = int.Parse(d);
            opc.Paginas = Arg(5);
            MostrarConversao(Conversoes.PdfParaImagens(lista[1], lista[2], opc));
            break;
        }
        case "imagens-pdf" when lista.Count >= 3:
        {
            var opc = new OpcoesImagensParaPdf();
            var modos = new Dictionary<string, ModoPaginaImagem>
            {
                ["imagem"] = ModoPaginaImagem.TamanhoDaImagem, ["a4"] = ModoPaginaImagem.A4,
                ["carta"] = ModoPaginaImagem.Carta, ["oficio"] = ModoPaginaImagem.Oficio,
            };
            var imagens = lista[2..];
            // The last argument is compared with the page-mode words and, if it matches, is
            // removed so it is not treated as an image; the margin is 0 for image-sized pages and
            // 10 otherwise.
            if (modos.TryGetValue(imagens[^1], out var m)) { opc.Pagina = m; opc.MargemMm = m == ModoPaginaImagem.TamanhoDaImagem ? 0 : 10; imagens.RemoveAt(imagens.Count - 1); }
            MostrarConversao(Conversoes.ImagensParaPdf(imagens, lista[1], opc));
            break;
        }
        case "pdf-word" when lista.Count >= 3:
        {
            // A missing or unknown mode word gives `Fiel`.
            var modoWord = Arg(3) switch { "fluido" => ModoPdfParaWord.Fluido, "simples" => ModoPdfParaWord.Simples, _ => ModoPdfParaWord.Fiel };
            var r = PdfParaWord.Converter(lista[1], lista[2], modoWord, senha);
            Console.WriteLine($"Caminho: {r.Caminho}\nPaginas: {r.Paginas}\nPaginasSemTexto: {r.PaginasSemTexto}\nTamanho: {r.Tamanho}");
            Avisos(r.Avisos);
            break;
        }
        case "word-pdf" when lista.Count >= 3:
            MostrarConversao(WordParaPdf.Converter(lista[1], lista[2]));
            break;
        default:
            return Uso();
    }
    Console.WriteLine($"PDFium: {(Pdfium.Disponivel(out var msg) ? "disponível" : msg)}");
    return 0;
}
catch (Exception e) when (e is PdfException or IOException or ArgumentException or InvalidDataException or NotSupportedException or InvalidOperationException)
{
    // Only the listed exception types are caught here; any other exception propagates out of the
    // program.
    Console.Error.WriteLine($"Erro: {e.Message}");
    return 1;
}

string? Arg(int i) => i < lista.Count ? lista[i] : null;

// `List.Remove` drops the first occurrence and reports whether it was present, so a repeated flag
// leaves its other copies in the list.
bool Flag(string nome) => lista.Remove(nome);

string? Opcao(string nome)
{
    int i = lista.IndexOf(nome);
    // An option given as the last argument, with no value after it, returns null and is left in
    // `lista`.
    if (i < 0 || i + 1 >= lista.Count) return null;
    string v = lista[i + 1];
    lista.RemoveRange(i, 2);
    return v;
}

void Mostrar(ResultadoOperacao r)
{
    Console.WriteLine($"Caminho: {r.Caminho}\nPaginas: {r.Paginas}\nTamanho: {r.Tamanho}");
    Avisos(r.Avisos);
}

void MostrarConversao(ResultadoConversao r)
{
    Console.WriteLine($"Caminho: {r.Caminho}\nPaginas: {r.Paginas}\nTamanho: {r.Tamanho}\nArquivos: {r.Arquivos.Count}");
    Avisos(r.Avisos);
}

void Avisos(IReadOnlyList<string> avisos)
{
    foreach (var a in avisos) Console.WriteLine($"Aviso: {a}");
}

// Usage goes to standard error, and the 2 distinguishes bad arguments from a failed operation (1).
int Uso()
{
    Console.Error.WriteLine("""
        Uso: dotnet run --project exemplo -- <comando> ... [--senha S]
          juntar SAIDA.pdf A.pdf B.pdf... [--marcadores]
          dividir ENTRADA.pdf PASTA partes|paginas|intervalos|cada VALOR [INTERVALOS]
          uniao PASTA A1.pdf,A2.pdf B1.pdf,B2.pdf [--b-antes]
          extrair ENTRADA.pdf "1,3-4" SAIDA.pdf
          paginas ENTRADA.pdf
          comprimir ENTRADA.pdf SAIDA.pdf [nivel] [cor]
          pdf-imagens ENTRADA.pdf DESTINO [png|jpg] [dpi] [paginas] [--pasta] [--cinza]
          imagens-pdf SAIDA.pdf IMG... [imagem|a4|carta|oficio]
          pdf-word ENTRADA.pdf SAIDA.docx [fiel|fluido|simples]
          word-pdf ENTRADA SAIDA.pdf
        """);
    return 2;
}
