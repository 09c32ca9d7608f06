using System.IO.Compression;
using System.Text;
using Talvibex.Core.Documentos;
using Talvibex.Core.Documentos.Leitores;
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Imaging;
using Talvibex.Core.Pdf;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Job 9: PDF to Word through PDFium and EscritorDocx, read back with LeitorDocx.</summary>
public class PdfParaWordTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("talvibex").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    const string Cheia = "Linha longa do texto que enche a caixa";

    /// <summary>
    /// Two text pages (Helvetica-Bold 16 title, Times-Roman 12 body, a wide gap) and one
    /// image-only page, 400 x 300 pt.
    /// </summary>
    private string CriarPdf(string nome, params string[] paginas)
    {
        var b = new PdfBuilder();
        PdfDictionary Fonte(string f) => new PdfDictionary().Set("Type", "Font").Set("Subtype", "Type1")
            .Set("BaseFont", f).Set("Encoding", "WinAnsiEncoding");
        var res = new PdfDictionary().Set("Font", new PdfDictionary()
            .Set("F1", b.Add(Fonte("Helvetica-Bold"))).Set("F2", b.Add(Fonte("Times-Roman"))));
        foreach (var p in paginas)
        {
            if (p.Length > 0) { b.AddPage(400, 300, Encoding.Latin1.GetBytes(p), res); continue; }
            // A scanned-looking page: grey paper with dark strokes, no text layer.
            var bmp = new Bitmap(200, 150, PixelFormat.Gray8);
            for (int i = 0; i < bmp.Data.Length; i++) bmp.Data[i] = (byte)(i / 200 % 10 < 2 && i % 200 is > 20 and < 180 ? 40 : 225);
            b.AddImagePage(b.AddImage(bmp, ImageEncoding.Flate), 400, 300);
        }
        var caminho = Path.Combine(_dir, nome);
        b.Save(caminho);
        return caminho;
    }

    private string PdfPadrao() => CriarPdf("in.pdf",
        "BT /F1 16 Tf 40 260 Td (Relatório) Tj ET " +
        $"BT /F2 12 Tf 40 230 Td ({Cheia}) Tj 0 -14 Td ({Cheia}) Tj 0 -14 Td (fim da ação.) Tj ET " +
        "BT /F2 12 Tf 40 170 Td (Outro parágrafo.) Tj ET",
        "BT /F2 12 Tf 40 260 Td (Nome) Tj 200 0 Td (Valor) Tj ET",
        "");

    private static List<Paragrafo> Paragrafos(Secao s) => s.Blocos.OfType<Paragrafo>().Where(p => p.TextoPlano().Length > 0).ToList();

    [Fact]
    public void Fiel_TextoEmQuadrosEFundoDaPaginaDigitalizada()
    {
        var saida = Path.Combine(_dir, "fiel.docx");
        var r = PdfParaWord.Converter(PdfPadrao(), saida, ModoPdfParaWord.Fiel);
        Assert.Equal((3, 1), (r.Paginas, r.PaginasSemTexto));
        Assert.Contains("são imagem", Assert.Single(r.Avisos));

        var doc = LeitorDocx.Ler(saida);
        Assert.Equal("in", doc.Titulo);
        Assert.Equal(3, doc.Secoes.Count);
        Assert.All(doc.Secoes, s => Assert.Equal((400.0, 300.0, 0.0, 0.0), (s.Pagina.Largura, s.Pagina.Altura, s.Pagina.MargemEsquerda, s.Pagina.MargemSuperior)));
        // One paragraph per PDF line, top to bottom, each with the exact line height of its size.
        var p1 = Paragrafos(doc.Secoes[0]);
        Assert.Equal(["Relatório", Cheia, Cheia, "fim da ação.", "Outro parágrafo."], p1.Select(p => p.TextoPlano()));
        var titulo = (Trecho)p1[0].Itens[0];
        Assert.Equal(("Helvetica", 16.0, true), (titulo.Props.Fonte, titulo.Props.Tamanho, titulo.Props.Negrito));
        Assert.Equal(("Times", 12.0, false), (((Trecho)p1[1].Itens[0]).Props.Fonte, ((Trecho)p1[1].Itens[0]).Props.Tamanho, ((Trecho)p1[1].Itens[0]).Props.Negrito));
        Assert.Equal((RegraEntrelinha.Exata, 14.0), (p1[1].Props.RegraEntrelinha, p1[1].Props.Entrelinha));
        // The wide gap (after the space PDFium adds) is a tab run with a stop where "Valor" starts.
        var linha = Assert.Single(Paragrafos(doc.Secoes[1]));
        Assert.Equal("Nome \tValor", linha.TextoPlano());
        Assert.InRange(Assert.Single(linha.Props.Tabulacoes).Posicao, 190, 215);
        // A white text page has no background; the scanned page keeps its image behind the text.
        Assert.All(doc.Secoes.Take(2), s => Assert.DoesNotContain(s.Blocos.OfType<Paragrafo>(), p => p.Flutuantes.Count > 0));
        var fundo = Assert.Single(doc.Secoes[2].Blocos.OfType<Paragrafo>().SelectMany(p => p.Flutuantes));
        Assert.Equal((true, 400.0, 300.0), (fundo.AtrasDoTexto, fundo.Largura, fundo.Altura));
        // 400 pt at 200 dpi, turned grey since the page has no colour.
        Assert.Equal((1111, 1), (JpegDecoder.ReadInfo(fundo.Imagem!).Width, JpegDecoder.ReadInfo(fundo.Imagem!).Components));
    }

    [Fact]
    public void Fluido_LinhasViramParagrafosSemImagens()
    {
        var saida = Path.Combine(_dir, "fluido.docx");
        var r = PdfParaWord.Converter(PdfPadrao(), saida, ModoPdfParaWord.Fluido);
        Assert.Equal(1, r.PaginasSemTexto);
        Assert.Contains("não têm texto", Assert.Single(r.Avisos));

        var doc = LeitorDocx.Ler(saida);
        Assert.Equal(3, doc.Secoes.Count);
        var ps = Paragrafos(doc.Secoes[0]);
        Assert.Equal(["Relatório", $"{Cheia} {Cheia} fim da ação.", "Outro parágrafo."], ps.Select(p => p.TextoPlano()));
        Assert.Equal(Alinhamento.Justificado, ps[1].Props.Alinhamento);
        Assert.True(ps[2].Props.EspacoAntes > 0);
        Assert.Equal(("Times", 12.0), (((Trecho)ps[1].Itens[0]).Props.Fonte, ((Trecho)ps[1].Itens[0]).Props.Tamanho));
        // Margins follow the text block: it starts 40 pt from the left edge.
        Assert.InRange(doc.Secoes[0].Pagina.MargemEsquerda, 39, 41);
        Assert.Equal("Nome \tValor", Assert.Single(Paragrafos(doc.Secoes[1])).TextoPlano());
        // The page without text still has its own (empty) page; no image anywhere.
        Assert.Empty(Paragrafos(doc.Secoes[2]));
        using var zip = ZipFile.OpenRead(saida);
        Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("word/media/"));
    }

    [Fact]
    public void Simples_UmParagrafoPorLinhaEmCalibri()
    {
        var saida = Path.Combine(_dir, "simples.docx");
        PdfParaWord.Converter(PdfPadrao(), saida, ModoPdfParaWord.Simples);
        var doc = LeitorDocx.Ler(saida);
        Assert.Equal(3, doc.Secoes.Count);
        Assert.Equal(56.7, doc.Secoes[0].Pagina.MargemSuperior, 1);
        var ps = Paragrafos(doc.Secoes[0]);
        Assert.Equal(["Relatório", Cheia, Cheia, "fim da ação.", "Outro parágrafo."], ps.Select(p => p.TextoPlano()));
        Assert.All(ps, p => Assert.Equal(("Calibri", 11.0), (((Trecho)p.Itens[0]).Props.Fonte, ((Trecho)p.Itens[0]).Props.Tamanho)));
        // Only a large baseline gap (over 1.8 x the size) opens a new block with 8 pt before.
        Assert.Equal([0.0, 8.0, 0.0, 0.0, 8.0], ps.Select(p => p.Props.EspacoAntes));
    }

    [Fact]
    public void Fluido_AgrupaLinhasEmOrdemDeLeituraJuntaHifenECortaItens()
    {
        // Drawn bottom up; the 8 pt "2" sits 3 pt above the baseline of its line; the last line
        // spaces its words by kerning, and PDFium adds each space at the X of the next word.
        var pdf = CriarPdf("regras.pdf",
            "BT /F2 12 Tf 40 140 Td [(palavras) -500 (postas) -500 (uma) -500 (a) -500 (uma) -500 (sem) -500 (espaço)] TJ ET " +
            "BT /F2 12 Tf 40 178 Td (- item dois) Tj ET BT /F2 12 Tf 40 192 Td (- item um) Tj ET " +
            $"BT /F2 12 Tf 40 206 Td (sor {Cheia}) Tj /F2 8 Tf 3 Ts (2) Tj ET " +
            $"BT /F2 12 Tf 40 220 Td ({Cheia} conver-) Tj ET");
        var saida = Path.Combine(_dir, "regras.docx");
        PdfParaWord.Converter(pdf, saida, ModoPdfParaWord.Fluido);
        var ps = Paragrafos(LeitorDocx.Ler(saida).Secoes[0]);
        // Full lines continue the paragraph, a hyphen before a lowercase start is joined, and an
        // item start opens a new paragraph even after a full line.
        Assert.Equal([$"{Cheia} conversor {Cheia}2", "- item um", "- item dois", "palavras postas uma a uma sem espaço"], ps.Select(p => p.TextoPlano()));
        Assert.Equal(8.0, ((Trecho)ps[0].Itens[^1]).Props.Tamanho);
    }

    [Fact]
    public void Fiel_FundoSoSemTextoEQuandoNaoEBranco()
    {
        var pdf = CriarPdf("fundos.pdf",
            "0.6 0.8 1 rg 0 0 400 300 re f 0 g BT /F2 12 Tf 40 260 Td (Texto sobre azul) Tj ET",
            " ");
        var saida = Path.Combine(_dir, "fundos.docx");
        var r = PdfParaWord.Converter(pdf, saida, ModoPdfParaWord.Fiel);
        Assert.Equal(1, r.PaginasSemTexto);
        var doc = LeitorDocx.Ler(saida);
        var imgs = doc.Secoes.Select(s => Assert.Single(s.Blocos.OfType<Paragrafo>().SelectMany(p => p.Flutuantes)).Imagem!).ToList();
        // The coloured page keeps a colour background at 150 dpi, drawn without its text, which
        // stays editable in a frame.
        var azul = JpegDecoder.Decode(imgs[0]);
        Assert.Equal((833, PixelFormat.Rgb24), (azul.Width, azul.Format));
        Assert.DoesNotContain(azul.Data, b => b < 100);
        Assert.Equal("Texto sobre azul", Assert.Single(Paragrafos(doc.Secoes[0])).TextoPlano());
        // A page with no text is kept as an image even when it is white.
        Assert.Equal(1111, JpegDecoder.ReadInfo(imgs[1]).Width);
    }
}
