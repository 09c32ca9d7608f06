using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfDocument = Talvibex.Core.Pdf.PdfDocument;

namespace Talvibex.Core.Pdf;

/// <summary>Resultado de uma operação de PDF.</summary>
public sealed class ResultadoOperacao
{
    /// <summary>Caminho do arquivo gerado.</summary>
    public string Caminho { get; init; } = "";
    /// <summary>Páginas do arquivo gerado.</summary>
    public int Paginas { get; init; }
    /// <summary>Tamanho do arquivo gerado, em bytes.</summary>
    public long Tamanho { get; init; }
    /// <summary>Avisos: arquivos reparados, assinaturas digitais…</summary>
    public IReadOnlyList<string> Avisos { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// Operações sobre documentos PDF inteiros, apoiadas no <see cref="PdfBuilder"/>.
/// </summary>
public static class PdfOperacoes
{
    /// <summary>Reaproveita um canal de progresso, limitando o percentual a 0-100.</summary>
    private static void Rel(System.IProgress<(double Percentual, string? Texto)>? p, double pct, string? txt)
    {
        p?.Report((System.Math.Clamp(pct, 0, 100), txt));
    }

    /// <summary>Nome do arquivo, para citar o caminho na interface.</summary>
    private static string Nome(string caminho) => System.IO.Path.GetFileName(caminho);

    /// <summary>
    /// Quem obtém a senha de um arquivo cifrado. Informado pelo programa da
    /// interface – por exemplo ao pedir a senha por um diálogo. Recebe o
    /// caminho do arquivo e devolve a senha informada, ou <c>null</c>.
    /// </summary>
    public static System.Func<string, string?>? ProvedorDeSenha { get; set; }

    /// <summary>
    /// Abre um PDF de entrada, registrando em <paramref name="avisos"/> os problemas que
    /// a operação precisa conhecer: arquivo reparado, com assinatura digital. O
    /// documento volta já aberto com a senha, quando há uma para informar; quem chama o
    /// fecha. Avisos repetidos (por exemplo a assinatura em cada arquivo de uma junção)
    /// são registrados uma vez.
    /// </summary>
    private static PdfDocument Abrir(string arquivo, List<string> avisos)
    {
        if (!System.IO.File.Exists(arquivo))
            throw new PdfException($"Arquivo não encontrado: {Nome(arquivo)}");

        PdfDocument doc;
        // A password provider exception or null password goes straight to Open; only PDF
        // exceptions get the file name prefix.
        try { doc = PdfDocument.Open(arquivo, ProvedorDeSenha?.Invoke(arquivo)); }
        catch (PdfPasswordException e) { throw new PdfPasswordException($"'{Nome(arquivo)}': {e.Message}"); }
        catch (PdfException e) { throw new PdfException($"'{Nome(arquivo)}': {e.Message}", e); }

        // Once opened, any failure in these checks must dispose the document, because the caller
        // never receives it.
        try
        {
            if (doc.WasRepaired)
                Adicionar(avisos, $"O arquivo '{Nome(arquivo)}' estava danificado e foi reparado.");
            if (doc.HasDigitalSignatures)
                Adicionar(avisos, $"O PDF '{Nome(arquivo)}' tem assinatura digital; ela deixa de valer no arquivo gerado.");
            // Zero pages is treated as an error so every operation can assume at least one page,
            // for example a nonzero divisor in the progress math.
            if (doc.PageCount == 0)
                throw new PdfException($"'{Nome(arquivo)}' não tem páginas.");
        }
        catch
        {
            doc.Dispose();
            throw;
        }
        return doc;
    }

    private static void Adicionar(List<string> l, string s)
    {
        // Linear check; the lists stay small, one entry per distinct warning.
        if (!l.Contains(s)) l.Add(s);
    }

    private static PdfSaveOptions Opcoes(System.IProgress<(double Percentual, string? Texto)>? p, double ini, double fim,
        System.Threading.CancellationToken ct) => new()
    {
        CancellationToken = ct,
        Progress = f => Rel(p, ini + (fim - ini) * f, "Gravando o arquivo…"),
    };

    private static ResultadoOperacao Resultado(string caminho, int paginas, List<string> avisos) => new()
    {
        Caminho = caminho,
        Paginas = paginas,
        Tamanho = new System.IO.FileInfo(caminho).Length,
        Avisos = avisos.ToArray(),
    };

    #region Juntar

    /// <summary>
    /// Junta vários PDFs em um só, na ordem em que aparecem. Com
    /// <paramref name="marcadoresPorArquivo"/>, cria um marcador na primeira página
    /// de cada arquivo.
    /// </summary>
    public static ResultadoOperacao Juntar(IReadOnlyList<string> arquivos, string saida,
        bool marcadoresPorArquivo,
        System.IProgress<(double Percentual, string? Texto)>? progress, System.Threading.CancellationToken ct)
    {
        if (arquivos == null || arquivos.Count == 0)
            throw new PdfException("Selecione ao menos um arquivo PDF para juntar.");

        var avisos = new List<string>();
        var abertos = new List<PdfDocument>();
        try
        {
            var b = new PdfBuilder();
            for (int i = 0; i < arquivos.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The first 80% of the bar is split evenly per file, e.g. with 4 files file 2
                // covers 20 to 40; the last 20% is for saving.
                double ini = 80.0 * i / arquivos.Count, fim = 80.0 * (i + 1) / arquivos.Count;
                Rel(progress, ini, $"Juntando arquivo {i + 1} de {arquivos.Count}…");
                var doc = Abrir(arquivos[i], avisos);
                abertos.Add(doc);
                int total = doc.PageCount;
                var novas = b.ImportPages(doc, Enumerable.Range(0, total), (f, t) =>
                {
                    // Progress is reported every 20 pages and on the last page, to limit UI
                    // updates.
                    if (f % 20 == 0 || f == t)
                        Rel(progress, ini + (fim - ini) * f / t, $"Juntando arquivo {i + 1} de {arquivos.Count}: copiando página {f} de {t}…");
                }, ct);
                if (marcadoresPorArquivo && novas.Count > 0)
                    b.AddOutline(System.IO.Path.GetFileNameWithoutExtension(arquivos[i]), novas[0]);
            }
            Rel(progress, 80, "Gravando o arquivo…");
            // Inputs stay open until the save, since imported pages may still read from them;
            // saving via a scratch file also allows the output to be one of the inputs.
            SalvarSubstituindo(b, saida, Opcoes(progress, 80, 100, ct), abertos);
            Rel(progress, 100, "Concluído.");
            return Resultado(saida, b.PageCount, avisos);
        }
        finally
        {
            // Documents already disposed by SalvarSubstituindo are disposed again here, so Dispose
            // must tolerate a second call.
            foreach (var d in abertos) d.Dispose();
        }
    }

    #endregion

    #region Dividir

    /// <summary>
    /// Divide um PDF em várias partes. Devolve os caminhos dos arquivos gerados.
    /// </summary>
    public static IReadOnlyList<string> Dividir(string arquivo, string pastaSaida, ModoDivisao modo, int valor, string intervalos,
        System.IProgress<(double Percentual, string? Texto)>? progress, System.Threading.CancellationToken ct)
        => DividirDetalhado(arquivo, pastaSaida, modo, valor, intervalos, progress, ct).Select(r => r.Caminho).ToList();

    /// <summary>
    /// Como <see cref="Dividir(string,string,ModoDivisao,int,string,System.IProgress{ValueTuple{double,string}},System.Threading.CancellationToken)"/>,
    /// mas devolvendo contagem de páginas e tamanho de cada arquivo gerado.
    /// </summary>
    public static IReadOnlyList<ResultadoOperacao> DividirDetalhado(string arquivo, string pastaSaida, ModoDivisao modo, int valor, string intervalos,
        System.IProgress<(double Percentual, string? Texto)>? progress, System.Threading.CancellationToken ct)
    {
        var avisos = new List<string>();
        Rel(progress, 0, "Abrindo o arquivo…");
        using var doc = Abrir(arquivo, avisos);
        int n = doc.PageCount;
        var grupos = PlanejarDivisao(n, modo, valor, intervalos);   // (etiqueta, páginas 1-based)

        System.IO.Directory.CreateDirectory(pastaSaida);
        string baseNome = System.IO.Path.GetFileNameWithoutExtension(arquivo);
        const int zeros = 2;
        // Part numbers are padded to at least 2 digits, wider if needed: 150 parts gives _parte001
        // to _parte150, so names sort in order.
        int digitos = System.Math.Max(zeros, grupos.Count.ToString(CultureInfo.InvariantCulture).Length);
        var resultados = new List<ResultadoOperacao>();
        var usados = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        int totalPaginas = grupos.Sum(g => g.Paginas.Count);
        int feitas = 0;

        for (int gi = 0; gi < grupos.Count; gi++)
        {
            ct.ThrowIfCancellationRequested();
            var (etiqueta, paginas) = grupos[gi];
            string sufixo = modo == ModoDivisao.Intervalos ? "_p" + etiqueta : "_parte" + (gi + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digitos, '0');
            string caminho = Desduplicar(System.IO.Path.Combine(pastaSaida, baseNome + sufixo + ".pdf"), usados);

            var b = new PdfBuilder();
            int baseFeitas = feitas;
            // Page numbers are 1-based in the plan and 0-based for ImportPages.
            b.ImportPages(doc, paginas.Select(p => p - 1), (f, t) =>
            {
                if (f % 20 == 0 || f == t)
                    Rel(progress, 95.0 * (baseFeitas + f) / System.Math.Max(1, totalPaginas), $"Parte {gi + 1} de {grupos.Count}: copiando página {f} de {t}…");
            }, ct);
            feitas += paginas.Count;
            // Unlike Juntar, this writes directly, since the output folder may be the input's
            // folder but the names carry a suffix.
            b.Save(caminho, new PdfSaveOptions { CancellationToken = ct });
            resultados.Add(Resultado(caminho, b.PageCount, avisos));
        }
        Rel(progress, 100, "Concluído.");
        return resultados;
    }

    /// <summary>
    /// Fatia de um PDF com <paramref name="n"/> páginas como o modo pede: lista de
    /// (etiqueta, páginas 1-based). Nos modos por partes e por página, as partes são
    /// consecutivas e cobrem o documento inteiro.
    /// </summary>
    public static List<(string Etiqueta, List<int> Paginas)> PlanejarDivisao(int n, ModoDivisao modo, int valor, string intervalos)
    {
        var grupos = new List<(string, List<int>)>();
        switch (modo)
        {
            case ModoDivisao.Partes:
                if (valor < 1)
                    throw new PdfException("Informe um número de partes maior que zero.");
                if (valor > n)
                    throw new PdfException($"O número de partes ({valor}) é maior que o número de páginas ({n}).");
                // The first n % valor parts get one extra page: 10 pages in 3 parts gives 1-4,
                // 5-7, 8-10.
                int baseTam = n / valor, sobra = n % valor, p = 1;
                for (int i = 0; i < valor; i++)
                {
                    int tam = baseTam + (i < sobra ? 1 : 0);
                    grupos.Add(($"{p}-{p + tam - 1}", Enumerable.Range(p, tam).ToList()));
                    p += tam;
                }
                break;
            case ModoDivisao.PaginasPorParte:
                if (valor < 1)
                    throw new PdfException("Informe uma quantidade de páginas por parte maior que zero.");
                for (int ini = 1; ini <= n; ini += valor)
                {
                    // tam is the part's length, not its last page; the final part may be shorter,
                    // e.g. 10 pages by 4 gives 1-4, 5-8, 9-10.
                    int tam = System.Math.Min(valor, n - ini + 1);
                    grupos.Add(($"{ini}-{ini + tam - 1}", Enumerable.Range(ini, tam).ToList()));
                }
                break;
            case ModoDivisao.CadaPagina:
                for (int i = 1; i <= n; i++) grupos.Add((i.ToString(CultureInfo.InvariantCulture), new List<int> { i }));
                break;
            case ModoDivisao.Intervalos:
                grupos = InterpretarIntervalos(intervalos, n);
                break;
        }
        return grupos;
    }

    /// <summary>
    /// Interpreta um texto de intervalos de página (ex.: "1-3; 7; 10-") – grupos
    /// separados por ";" ou quebra de linha, valores por "," e faixas por "-", com
    /// "-3" e "5-" abertos nas pontas – e devolve um grupo por campo, com etiqueta e
    /// páginas. Faixa com início maior que o fim é erro.
    /// </summary>
    public static List<(string Etiqueta, List<int> Paginas)> InterpretarIntervalos(string texto, int n)
    {
        if (string.IsNullOrWhiteSpace(texto))
            throw new PdfException("Informe os intervalos de páginas (ex.: 1-3, 5; 6-10; 11-).");

        var grupos = new List<(string, List<int>)>();
        // Either semicolons or line breaks separate groups; CR/LF pairs just give empty entries
        // that are skipped.
        foreach (string g in texto.Split([';', '\n', '\r'], System.StringSplitOptions.RemoveEmptyEntries))
        {
            string s = g.Trim();
            if (s.Length == 0) continue;
            var paginas = new List<int>();
            var etiquetas = new List<string>();
            foreach (string item in s.Split(','))
            {
                // En and em dashes count as hyphens and spaces are dropped, so "3 – 5" reads as
                // 3-5.
                string it = item.Trim().Replace('–', '-').Replace('—', '-').Replace(" ", "");
                if (it.Length == 0) continue;
                // Only the first hyphen splits; "1-2-3" sends "2-3" to LerPagina, which rejects
                // it.
                int hifen = it.IndexOf('-');
                int a, b;
                if (hifen < 0) { a = b = LerPagina(it, n, s); }
                else
                {
                    string soA = it[..hifen], soB = it[(hifen + 1)..];
                    a = soA.Length == 0 ? 1 : LerPagina(soA, n, s);
                    b = soB.Length == 0 ? n : LerPagina(soB, n, s);
                    if (a > b)
                        throw new PdfException($"Intervalo inválido \"{it}\": a página inicial é maior que a final.");
                }
                // Pages are not deduplicated, so "1-3,2" yields 1,2,3,2 and the part repeats page
                // 2.
                for (int p = a; p <= b; p++) paginas.Add(p);
                etiquetas.Add(a == b ? a.ToString(CultureInfo.InvariantCulture) : $"{a}-{b}");
            }
            if (paginas.Count > 0) grupos.Add((string.Join("_", etiquetas), paginas));
        }
        if (grupos.Count == 0)
            throw new PdfException("Nenhum intervalo de páginas válido foi informado.");
        return grupos;
    }

    private static int LerPagina(string s, int n, string grupo)
    {
        // NumberStyles.None accepts only digits, so signs, spaces and separators are refused.
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int v))
            throw new PdfException($"Intervalo inválido \"{grupo}\": \"{s}\" não é um número de página.");
        if (v < 1 || v > n)
            throw new PdfException($"A página {v} não existe (o documento tem {n} páginas).");
        return v;
    }

    /// <summary>Garante caminho novo, acrescentando " (2)", " (3)"… enquanto já tiver sido usado.</summary>
    private static string Desduplicar(string caminho, HashSet<string> usados)
    {
        string dir = System.IO.Path.GetDirectoryName(caminho) ?? "";
        string baseNome = System.IO.Path.GetFileNameWithoutExtension(caminho);
        string ext = System.IO.Path.GetExtension(caminho);
        string atual = caminho;
        // HashSet.Add returns false for a name already used in this run, so the loop tries " (2)",
        // " (3)" and so on; files already on disk are not checked.
        for (int i = 2; !usados.Add(atual); i++)
            atual = System.IO.Path.Combine(dir, $"{baseNome} ({i}){ext}");
        return atual;
    }

    #endregion

    #region União múltipla

    /// <summary>
    /// Gera um PDF para cada arquivo de <paramref name="ladoB"/>, combinando-o com os
    /// do <paramref name="ladoA"/>. Todos os arquivos de A aparecem em cada resultado,
    /// na ordem da lista.
    /// </summary>
    public static IReadOnlyList<string> UniaoMultipla(IReadOnlyList<string> ladoA, IReadOnlyList<string> ladoB,
        bool ladoAAntes, string pastaSaida,
        System.IProgress<(double Percentual, string? Texto)>? progress, System.Threading.CancellationToken ct)
        => UniaoMultiplaDetalhada(ladoA, ladoB, ladoAAntes, pastaSaida, progress, ct).Select(r => r.Caminho).ToList();

    /// <summary>
    /// Como <see cref="UniaoMultipla(IReadOnlyList{string},IReadOnlyList{string},bool,string,System.IProgress{ValueTuple{double,string}},System.Threading.CancellationToken)"/>,
    /// mas devolvendo contagem de páginas e tamanho de cada arquivo gerado.
    /// </summary>
    public static IReadOnlyList<ResultadoOperacao> UniaoMultiplaDetalhada(IReadOnlyList<string> ladoA, IReadOnlyList<string> ladoB,
        bool ladoAAntes, string pastaSaida,
        System.IProgress<(double Percentual, string? Texto)>? progress, System.Threading.CancellationToken ct)
    {
        if (ladoA == null || ladoA.Count == 0) throw new PdfException("Selecione ao menos um arquivo no lado A.");
        if (ladoB == null || ladoB.Count == 0) throw new PdfException("Selecione ao menos um arquivo no lado B.");

        System.IO.Directory.CreateDirectory(pastaSaida);
        var avisos = new List<string>();

        var docsA = new List<PdfDocument>();
        var resultados = new List<ResultadoOperacao>();
        var usados = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            for (int a = 0; a < ladoA.Count; a++)
            {
                Rel(progress, 0, $"Abrindo lado A: arquivo {a + 1} de {ladoA.Count}…");
                docsA.Add(Abrir(ladoA[a], avisos));
            }
            // A saída mora na pasta dos arquivos de entrada em muitos casos: nunca pode
            // sobrescrever um PDF de B nem de A que já esteja aberto aqui.
            var protegidos = new HashSet<string>(ladoA.Concat(ladoB).Select(a => System.IO.Path.GetFullPath(a)), System.StringComparer.OrdinalIgnoreCase);

            for (int b = 0; b < ladoB.Count; b++)
            {
                ct.ThrowIfCancellationRequested();
                double ini = 100.0 * b / ladoB.Count, fim = 100.0 * (b + 1) / ladoB.Count;
                Rel(progress, ini, $"Gerando arquivo {b + 1} de {ladoB.Count}…");

                // Each output starts from the shared A warnings plus its own B ones, so a B
                // warning does not leak into other outputs.
                var avisosArq = new List<string>(avisos);
                using var docB = Abrir(ladoB[b], avisosArq);
                var pb = new PdfBuilder();
                // The A documents are imported anew for every B file, so each output has its own
                // copy of A's pages.
                void ImportarA()
                {
                    foreach (var da in docsA)
                        pb.ImportPages(da, Enumerable.Range(0, da.PageCount), null, ct);
                }
                if (ladoAAntes) ImportarA();
                pb.ImportPages(docB, Enumerable.Range(0, docB.PageCount), null, ct);
                if (!ladoAAntes) ImportarA();

                string caminho = Desduplicar(System.IO.Path.Combine(pastaSaida, System.IO.Path.GetFileNameWithoutExtension(ladoB[b]) + ".pdf"), usados);
                // If the name clashes with an input, it falls back to "name (unido).pdf", still
                // run through Desduplicar.
                if (protegidos.Contains(System.IO.Path.GetFullPath(caminho)) || System.IO.Path.GetFullPath(caminho).Equals(System.IO.Path.GetFullPath(ladoB[b]), System.StringComparison.OrdinalIgnoreCase))
                    caminho = Desduplicar(System.IO.Path.Combine(pastaSaida, System.IO.Path.GetFileNameWithoutExtension(ladoB[b]) + " (unido).pdf"), usados);
                // Saving fills the second half of this file's slice; importing reports no
                // progress.
                pb.Save(caminho, Opcoes(progress, ini + (fim - ini) * 0.5, fim, ct));
                resultados.Add(Resultado(caminho, pb.PageCount, avisosArq));
            }
            Rel(progress, 100, "Concluído.");
            return resultados;
        }
        finally
        {
            foreach (var d in docsA) d.Dispose();
        }
    }

    #endregion

    #region Extrair páginas

    /// <summary>
    /// Cria um PDF com as páginas escolhidas do documento de origem, na ordem em que
    /// aparecem na lista (que pode repetir uma página).
    /// </summary>
    public static ResultadoOperacao ExtrairPaginas(string arquivo, IEnumerable<int> paginas, string saida,
        System.IProgress<(double Percentual, string? Texto)>? progress, System.Threading.CancellationToken ct)
    {
        var avisos = new List<string>();
        Rel(progress, 0, "Abrindo o arquivo…");
        using var doc = Abrir(arquivo, avisos);
        // A null sequence is treated like an empty one and hits the error below instead of
        // throwing on ToList.
        var lista = paginas?.ToList() ?? new List<int>();
        if (lista.Count == 0)
            throw new PdfException("Selecione ao menos uma página para extrair.");
        foreach (var p in lista)
            if (p < 1 || p > doc.PageCount)
                throw new PdfException($"A página {p} não existe (o documento tem {doc.PageCount} páginas).");

        var b = new PdfBuilder();
        b.ImportPages(doc, lista.Select(p => p - 1), (f, t) =>
        {
            if (f % 20 == 0 || f == t) Rel(progress, 80.0 * f / t, $"Copiando página {f} de {t}…");
        }, ct);
        SalvarSubstituindo(b, saida, Opcoes(progress, 80, 100, ct), new List<PdfDocument> { doc });
        Rel(progress, 100, "Concluído.");
        return Resultado(saida, b.PageCount, avisos);
    }

    #endregion

    private static void SalvarSubstituindo(PdfBuilder b, string saida, PdfSaveOptions op, List<PdfDocument> origens)
    {
        // Grava em rascunho ao lado do destino e só o troca depois de gravado: a saída
        // pode ser um dos arquivos de entrada, aberto agora no mesmo fluxo.
        string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(saida)) ?? ".";
        // The process id in the scratch name keeps two running instances from writing to the same
        // scratch file.
        string rasc = System.IO.Path.Combine(dir, $"{System.IO.Path.GetFileName(saida)}.talvibex-{System.Environment.ProcessId}.parcial");
        try
        {
            b.Save(rasc, op);
            // Sources are closed before the move, because the destination may be one of them and
            // cannot be replaced while open.
            foreach (var d in origens) d.Dispose();   // libera o arquivo antes de trocá-lo
            // The move overwrites the destination only after a full save, so a failed save leaves
            // the old file as it was.
            System.IO.File.Move(rasc, saida, true);
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
        {
            GravacaoSegura.TentarApagar(rasc);
            throw new PdfException($"Não foi possível gravar '{System.IO.Path.GetFileName(saida)}': o arquivo pode estar aberto em outro programa.", e);
        }
        catch
        {
            GravacaoSegura.TentarApagar(rasc);
            throw;
        }
    }

    /// <summary>Número de páginas de um PDF, sem mais nada (abre o arquivo só por isso).</summary>
    public static int ContarPaginas(string arquivo)
    {
        // This skips Abrir, so there is no file-exists check, name prefix or warnings, and a
        // zero-page file returns 0.
        using var doc = PdfDocument.Open(arquivo, ProvedorDeSenha?.Invoke(arquivo));
        return doc.PageCount;
    }
}
