/*
 * Tests the page operations on small PDFs built by hand. Each test writes its inputs with CriarPdf
 * into a temporary folder, runs one PdfOperacoes or PdfBuilder call, and reads the result back
 * with Textos, which turns each page into its marker text such as "A 2". Range parsing and split
 * planning are checked without files, and the encrypted-file test swaps the static ProvedorDeSenha
 * and restores it to null at the end.
 */
using System.Text;
using Talvibex.Core.Pdf;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Jobs 1-5: page operations through PdfOperacoes, on PDFs written here.</summary>
public class PdfOperacoesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talvibex").FullName;

    /// <summary>
    /// The recursive delete removes every file the test wrote, including subfolders.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes a PDF whose page i shows the text "{marca} i"; page 2 is object 7.</summary>
    internal static string CriarPdf(string dir, string nome, int paginas, string marca, string extraPagina1 = "")
    {
        // List index i holds object i + 1: the catalog is 1, slot 2 is filled once the page
        // numbers are known, and the font is 3.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<int>();
        for (int i = 1; i <= paginas; i++)
        {
            // Textos reads the text between the first '(' and ')', so a marker must not contain
            // parentheses.
            string c = $"BT /F1 24 Tf 72 700 Td ({marca} {i}) Tj ET";
            objs.Add($"<< /Length {c.Length} >>\nstream\n{c}\nendstream");
            // After the content stream is added, objs.Count is that stream's object number. Page i
            // gets content 2i + 2 and page 2i + 3, so page 1 is 5 and page 2 is 7.
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R {(i == 1 ? extraPagina1 : "")}>>");
            kids.Add(objs.Count);
        }
        // With two pages the Kids array reads "5 0 R 7 0 R".
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => $"{k} 0 R"))}] /Count {paginas} >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        // The file is Latin-1, one byte per character, so sb.Length is each object's byte offset.
        var offs = new List<int>();
        for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        // The section starts at object 0 and has Size entries, with the free-list head first.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, 'n' and a space
        // plus newline.
        foreach (int o in offs) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        string caminho = Path.Combine(dir, nome);
        File.WriteAllText(caminho, sb.ToString(), Encoding.Latin1);
        return caminho;
    }

    /// <summary>The page texts in order, read back through the library's own parser.</summary>
    private static List<string> Textos(string caminho)
    {
        using var doc = PdfDocument.Open(caminho);
        return Enumerable.Range(0, doc.PageCount).Select(i =>
        {
            string s = Encoding.Latin1.GetString(doc.Pages[i].GetContentBytes());
            int a = s.IndexOf('('), b = s.IndexOf(')');
            // The range excludes both parentheses.
            return s[(a + 1)..b];
        }).ToList();
    }

    [Fact]
    public void Juntar_ConcatenaNaOrdemECriaMarcadores()
    {
        var a = CriarPdf(_dir, "a.pdf", 2, "A");
        var b = CriarPdf(_dir, "b.pdf", 1, "B");
        var saida = Path.Combine(_dir, "j.pdf");
        // The flag is true, and the test expects an Outlines dictionary in the result.
        var r = PdfOperacoes.Juntar([a, b], saida, true, null, default);
        Assert.Equal(3, r.Paginas);
        Assert.Equal(["A 1", "A 2", "B 1"], Textos(saida));
        using var doc = PdfDocument.Open(saida);
        Assert.NotNull(doc.Catalog.Resolved("Outlines") as PdfDictionary);
    }

    [Fact]
    public void Dividir_PorPartesGeraArquivosConsecutivos()
    {
        var c = CriarPdf(_dir, "c.pdf", 5, "C");
        // Five pages in two parts give 3 and 2, so the second part holds pages 4 and 5.
        var r = PdfOperacoes.DividirDetalhado(c, Path.Combine(_dir, "d"), ModoDivisao.Partes, 2, "", null, default);
        Assert.Equal([3, 2], r.Select(x => x.Paginas));
        Assert.Equal(["C 4", "C 5"], Textos(r[1].Caminho));
    }

    [Fact]
    public void UniaoMultipla_CombinaCadaBComTodosOsA()
    {
        var a1 = CriarPdf(_dir, "a1.pdf", 1, "A1");
        var a2 = CriarPdf(_dir, "a2.pdf", 1, "A2");
        var b1 = CriarPdf(_dir, "b1.pdf", 1, "B1");
        var b2 = CriarPdf(_dir, "b2.pdf", 2, "B2");
        // Each B gets its own output. With true the A files come first, so depois[1], built from
        // b2, lists A1 and A2 before B2's two pages.
        var depois = PdfOperacoes.UniaoMultiplaDetalhada([a1, a2], [b1, b2], true, Path.Combine(_dir, "u"), null, default);
        Assert.Equal(2, depois.Count);
        Assert.Equal(["A1 1", "A2 1", "B2 1", "B2 2"], Textos(depois[1].Caminho));
        var antes = PdfOperacoes.UniaoMultiplaDetalhada([a1, a2], [b1], false, Path.Combine(_dir, "v"), null, default);
        // With false the B file comes before the A files.
        Assert.Equal(["B1 1", "A1 1", "A2 1"], Textos(antes[0].Caminho));
    }

    [Fact]
    public void UniaoMultipla_SaidaNaoSobrescreveUmBAindaNaoLido()
    {
        var a = CriarPdf(_dir, "a.pdf", 1, "A");
        var pasta = Directory.CreateDirectory(Path.Combine(_dir, "u")).FullName;
        var b1 = CriarPdf(_dir, "b.pdf", 1, "B1");
        // The output folder already holds a file with the same name as the first B input.
        var b2 = CriarPdf(pasta, "b.pdf", 2, "B2");
        var r = PdfOperacoes.UniaoMultiplaDetalhada([a], [b1, b2], true, pasta, null, default);
        // The second B must still be intact after the run.
        Assert.Equal(["B2 1", "B2 2"], Textos(b2));
        Assert.Equal(["A 1", "B2 1", "B2 2"], Textos(r[1].Caminho));
    }

    [Fact]
    public void ExtrairPaginas_MantemOrdemERepeticoes()
    {
        var c = CriarPdf(_dir, "c.pdf", 4, "C");
        var saida = Path.Combine(_dir, "e.pdf");
        // Page numbers are 1-based, and both order and duplicates are kept.
        var r = PdfOperacoes.ExtrairPaginas(c, [3, 1, 1], saida, null, default);
        Assert.Equal(3, r.Paginas);
        Assert.Equal(["C 3", "C 1", "C 1"], Textos(saida));
    }

    [Fact]
    public void ImportPages_CanceladoNaoDeixaLigacaoParaPaginaNaoCopiada()
    {
        // The link on page 1 targets object 7, which is page 2.
        var c = CriarPdf(_dir, "l.pdf", 2, "L", "/Annots [<< /Type /Annot /Subtype /Link /Rect [0 0 9 9] /Dest [7 0 R /Fit] >>] ");
        using var doc = PdfDocument.Open(c);
        var b = new PdfBuilder();
        using var cts = new CancellationTokenSource();
        // The progress callback cancels the token on its first call, so the import stops before
        // page 2 is copied.
        Assert.ThrowsAny<OperationCanceledException>(() => b.ImportPages(doc, [0, 1], (_, _) => cts.Cancel(), cts.Token));
        // Page 2 was never copied, so a later copy of page 1 drops its link instead of pointing at an empty slot.
        Assert.Null(((PdfDictionary)b.Get(b.ImportPage(doc, 0))!)["Annots"]);
    }

    [Fact]
    public void ContarPaginas_LeOArquivo()
    {
        Assert.Equal(4, PdfOperacoes.ContarPaginas(CriarPdf(_dir, "c.pdf", 4, "C")));
    }

    [Fact]
    public void XrefHibrido_ObjetoLivreNaTabelaVemDoXRefStm()
    {
        // Object 3 lies in object stream 4; the table lists it as free and the /XRefStm stream
        // gives its place, as hybrid writers do.
        var sb = new StringBuilder("%PDF-1.5\n");
        var offs = new int[6];
        void Obj(int n, string corpo) { offs[n] = sb.Length; sb.Append($"{n} 0 obj\n{corpo}\nendobj\n"); }
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        // The header "3 0 " is 4 characters long, which is why /First is 4.
        string pagina = "3 0 << /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] >>";
        Obj(4, $"<< /Type /ObjStm /N 1 /First 4 /Length {pagina.Length} >>\nstream\n{pagina}\nendstream");
        // With /W [1 1 1] the three bytes form one entry: type 2 (compressed), object stream 4,
        // index 0.
        Obj(5, "<< /Type /XRef /Size 6 /W [1 1 1] /Index [3 1] /Length 3 >>\nstream\n\x02\x04\x00\nendstream");
        int xref = sb.Length;
        sb.Append("xref\n0 6\n0000000000 65535 f \n");
        // Object 3 is listed as free here, so only the /XRefStm stream can locate it.
        for (int n = 1; n < 6; n++) sb.Append(n == 3 ? "0000000000 00000 f \n" : $"{offs[n]:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size 6 /Root 1 0 R /XRefStm {offs[5]} >>\nstartxref\n{xref}\n%%EOF\n");
        string caminho = Path.Combine(_dir, "hibrido.pdf");
        File.WriteAllText(caminho, sb.ToString(), Encoding.Latin1);

        var saida = Path.Combine(_dir, "h.pdf");
        Assert.Equal(1, PdfOperacoes.ExtrairPaginas(caminho, [1], saida, null, default).Paginas);
        using var doc = PdfDocument.Open(saida);
        // A width of 300 can only come from the page dictionary inside the object stream.
        Assert.Equal(300, doc.Pages[0].WidthPt);
    }

    [Fact]
    public void InterpretarIntervalos_GruposFaixasAbertasERepeticoes()
    {
        // Groups are split by ';' or a newline and items by ','. "9-" is open-ended and stops at
        // page 10, "-1" becomes page 1, and a group's items are joined with '_' in its label.
        var g = PdfOperacoes.InterpretarIntervalos("1-2, 2; 9-\n-1", 10);
        Assert.Equal(["1-2_2", "9-10", "1"], g.Select(x => x.Etiqueta));
        Assert.Equal([1, 2, 2], g[0].Paginas);
        Assert.Equal([9, 10], g[1].Paginas);
    }

    [Fact]
    public void InterpretarIntervalos_TextoInvalidoEhErro()
    {
        // A reversed range, a page beyond the count, a non-number and a text with no groups all
        // throw.
        Assert.Throws<PdfException>(() => PdfOperacoes.InterpretarIntervalos("3-1", 5));
        Assert.Throws<PdfException>(() => PdfOperacoes.InterpretarIntervalos("7", 5));
        Assert.Throws<PdfException>(() => PdfOperacoes.InterpretarIntervalos("a", 5));
        Assert.Throws<PdfException>(() => PdfOperacoes.InterpretarIntervalos(" ; ", 5));
    }

    [Fact]
    public void PlanejarDivisao_CadaModo()
    {
        // Ten pages in three parts give 4, 3 and 3, so the first part takes the remainder.
        Assert.Equal(["1-4", "5-7", "8-10"], PdfOperacoes.PlanejarDivisao(10, ModoDivisao.Partes, 3, "").Select(x => x.Etiqueta));
        // Four pages per part give 4, 4 and 2, so the last part is short.
        Assert.Equal(["1-4", "5-8", "9-10"], PdfOperacoes.PlanejarDivisao(10, ModoDivisao.PaginasPorParte, 4, "").Select(x => x.Etiqueta));
        Assert.Equal(3, PdfOperacoes.PlanejarDivisao(3, ModoDivisao.CadaPagina, 0, "").Count);
        Assert.Equal(["2-3"], PdfOperacoes.PlanejarDivisao(3, ModoDivisao.Intervalos, 0, "2-3").Select(x => x.Etiqueta));
        // Asking for more parts than there are pages throws.
        Assert.Throws<PdfException>(() => PdfOperacoes.PlanejarDivisao(3, ModoDivisao.Partes, 4, ""));
        // Zero pages per part also throws.
        Assert.Throws<PdfException>(() => PdfOperacoes.PlanejarDivisao(3, ModoDivisao.PaginasPorParte, 0, ""));
    }

    [Fact]
    public void Juntar_ListaVaziaEhErro()
    {
        Assert.Throws<PdfException>(() => PdfOperacoes.Juntar([], Path.Combine(_dir, "x.pdf"), false, null, default));
    }

    [Fact]
    public void ArquivosCifrados_AbremComASenhaERecusamASenhaErrada()
    {
        // Made with qpdf: RC4 128-bit (3 pages) and AES-256 (5 pages), user password "user".
        string rc4 = Path.Combine(AppContext.BaseDirectory, "Dados", "rc4.pdf");
        string aes = Path.Combine(AppContext.BaseDirectory, "Dados", "aes256.pdf");
        try
        {
            // The provider is static, which is why the finally block resets it.
            PdfOperacoes.ProvedorDeSenha = _ => "user";
            Assert.Equal(3, PdfOperacoes.ContarPaginas(rc4));
            var saida = Path.Combine(_dir, "j.pdf");
            PdfOperacoes.Juntar([rc4, aes], saida, false, null, default);
            PdfOperacoes.ProvedorDeSenha = null;
            // The last page of the merged file comes from the AES file.
            Assert.Equal("C pagina 5", Textos(saida)[^1]);
            // With no provider, opening an encrypted file throws PdfPasswordException.
            Assert.Throws<PdfPasswordException>(() => PdfOperacoes.ContarPaginas(aes));
            PdfOperacoes.ProvedorDeSenha = _ => "errada";
            Assert.Throws<PdfPasswordException>(() => PdfOperacoes.ContarPaginas(rc4));
        }
        finally { PdfOperacoes.ProvedorDeSenha = null; }
    }
}
