/*
 * Checks the RTF reader in two ways. The first test writes an .rtf file, converts it with
 * WordParaPdf.Converter and reads the PDF's text back through DocumentoRender. The others parse
 * RTF strings in memory with LeitorRtf and inspect the DocumentoFluxo tree: sections, blocks,
 * paragraphs, runs, fields, tables and warnings. The helpers flatten every section into one list
 * of blocks or paragraphs, so indices count across sections.
 */
using System.Text;
using Talvibex.Core.Documentos;
using Talvibex.Core.Documentos.Leitores;
using Talvibex.Core.Ferramentas;
using Talvibex.Core.Imaging;
using Talvibex.Core.Render;
using Xunit;

namespace Talvibex.Core.Tests;

/// <summary>Word to PDF (job 10) for .rtf input: ConversorRtf and the rules it rests on.</summary>
public sealed class RtfTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rtf").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Shared font table: f0 Times New Roman, f1 Arial and f2 Symbol. Each test splices it right
    /// after the header group.
    /// </summary>
    private const string Fontes = @"{\fonttbl{\f0\froman\fcharset0 Times New Roman;}{\f1\fswiss\fcharset0 Arial;}{\f2\fnil\fcharset2 Symbol;}}";

    private static DocumentoFluxo Ler(string rtf) => LeitorRtf.Ler(new MemoryStream(Encoding.ASCII.GetBytes(rtf)));

    private static List<Bloco> Blocos(DocumentoFluxo d) => d.Secoes.SelectMany(s => s.Blocos).ToList();

    private static List<Paragrafo> Paragrafos(DocumentoFluxo d) => Blocos(d).OfType<Paragrafo>().ToList();

    private static string Texto(Paragrafo p) => p.TextoPlano();

    [Fact]
    public void WordParaPdf_Rtf_TextoTabelaListaCabecalhoEQuebraDePagina()
    {
        string entrada = Path.Combine(_dir, "a.rtf"), saida = Path.Combine(_dir, "a.pdf");
        // The input has a decimal list (ls1) and a header whose PAGE field caches 9. It also has a
        // two-cell table and a \page before "Fim".
        File.WriteAllText(entrada, @"{\rtf1\ansi\ansicpg1252\deff0" + Fontes +
            @"{\*\listtable{\list{\listlevel\levelnfc0\levelstartat1{\leveltext\'02\'00.;}\fi-360\li720}\listid7}}" +
            @"{\*\listoverridetable{\listoverride\listid7\listoverridecount0\ls1}}" +
            @"\paperw11906\paperh16838\margl1440\margr1440\margt1440\margb1440\sectd" +
            @"{\header\pard\qc\f1\fs20 P\'e1gina {\field{\*\fldinst PAGE }{\fldrslt 9}}\par}" +
            @"\pard\f1\fs28\b Relat\'f3rio\b0\par" +
            @"\pard\ls1 Alfa\par\pard\ls1 Beta\par" +
            @"\trowd\trgaph108\cellx3000\cellx6000\pard\intbl Nome\cell Valor\cell\row" +
            @"\pard\page Fim\par}");

        var r = WordParaPdf.Converter(entrada, saida);

        // The \page before "Fim" is what forces the second page.
        Assert.Equal(2, r.Paginas);
        using var d = DocumentoRender.Abrir(saida);
        // Keeps only drawn characters and drops PDFium's inferred spaces. That is why the expected
        // strings read "Página1" and "1.Alfa" with no space.
        string Pagina(int i) => string.Concat(d.ExtrairTexto(i, out _, out _).Where(c => !c.Gerado).Select(c => char.ConvertFromUtf32(c.Codigo)));
        string p1 = Pagina(0), p2 = Pagina(1);
        // The header's PAGE field is evaluated per page (1 here, 2 below), not taken from its
        // cached result 9.
        foreach (var t in new[] { "Página1", "Relatório", "1.Alfa", "2.Beta", "Nome", "Valor" }) Assert.Contains(t, p1);
        Assert.Contains("Página2", p2);
        Assert.Contains("Fim", p2);
        Assert.DoesNotContain("Fim", p1);
    }

    [Fact]
    public void Texto_PaginaDeCodigoDaFonteEPuloDoUc()
    {
        // Document code page 1251; f1 is Central European (1250); f2 is Shift-JIS, a double-byte page.
        var d = Ler(@"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0\fcharset0 Arial;}{\f1\fcharset238 Arial;}{\f2\fcharset128 MS Mincho;}}" +
            @"\f0 \'cf\'f0 {\f1 \'9e}{\f2 \'82\'a0}\uc2\u8364\'80\'80 x\uc1\u8212? y{\u8220\'93}\'80\u-3913 ?{\f2\uc2\u21644 \'98\'61}\par}");

        Assert.Equal("Пр žあ€ x— y“Ђ\uF0B7和", Texto(Paragrafos(d).Single()));
    }

    [Fact]
    public void Tabela_GradeDeTodasAsLinhasMesclasERecuo()
    {
        // Row 1 has boundaries 2360 and 6360, and row 2 has 2360, 4360 and 6360. Rows 1 and 3
        // carry vertical and horizontal merge flags. Row 1's second cell holds a nested two-cell
        // table.
        var d = Ler(@"{\rtf1\ansi" + Fontes +
            @"\trowd\trleft360\clvmgf\cellx2360\cellx6360\pard\intbl A1\cell\pard\intbl\itap2 n1\nestcell n2\nestcell" +
            @"{\*\nesttableprops\trowd\cellx1000\cellx2000\nestrow}{\nonesttables\par}\pard\intbl\itap1 B1\cell\row" +
            @"\trowd\trleft360\clvmrg\cellx2360\cellx4360\cellx6360\pard\intbl\cell B2\cell C2\cell\row" +
            @"\trowd\trleft360\clmgf\cellx2360\clmrg\cellx4360\cellx6360\pard\intbl A3\cell\cell C3\cell\row" +
            @"\pard Depois\par}");

        var blocos = Blocos(d);
        var t = Assert.IsType<Tabela>(blocos[0]);
        Assert.Equal("Depois", Texto(Assert.IsType<Paragrafo>(blocos[1])));
        // The grid is the union of all rows' cell boundaries: 360, 2360, 4360 and 6360 twips. That
        // gives three columns of 2000 twips, which is 100 pt each.
        Assert.Equal(new[] { 100.0, 100, 100 }, t.Colunas);
        // \trleft360 is 360 / 20 = 18 pt.
        Assert.Equal(18, t.Recuo);
        // Row 1's second cell runs from 2360 to 6360, across two grid columns.
        Assert.Equal(new[] { 1, 2 }, t.Linhas[0].Celulas.Select(c => c.Mescla));
        Assert.Equal(new[] { 1, 1, 1 }, t.Linhas[1].Celulas.Select(c => c.Mescla));
        // In row 3, \clmgf followed by \clmrg collapses into one cell spanning two columns, so C3
        // is at index 1.
        Assert.Equal(new[] { 2, 1 }, t.Linhas[2].Celulas.Select(c => c.Mescla));
        Assert.Equal(MesclagemVertical.Inicio, t.Linhas[0].Celulas[0].MesclaVertical);
        Assert.Equal(MesclagemVertical.Continua, t.Linhas[1].Celulas[0].MesclaVertical);
        Assert.Equal("C3", Texto((Paragrafo)t.Linhas[2].Celulas[1].Blocos[0]));
        // A nested table is flattened into the outer cell, one paragraph per inner cell.
        Assert.Equal(new[] { "n1", "n2", "B1" }, t.Linhas[0].Celulas[1].Blocos.Cast<Paragrafo>().Select(Texto));
        Assert.Contains(d.Avisos, a => a.Contains("aninhadas"));
    }

    [Fact]
    public void Listas_NumeracaoPorNivelInicioSobrepostoMarcadorEPnAntigo()
    {
        // List 10 has a decimal level 0 and a lowercase-letter level 1 followed by a space
        // (\levelfollow1). List 20 is a bullet in \f2. Override ls3 restarts list 10 at 5, and the
        // last two paragraphs use old-style \pn upper roman numbering.
        var d = Ler(@"{\rtf1\ansi\deff0" + Fontes +
            @"{\*\listtable{\list{\listlevel\levelnfc0\levelstartat1{\leveltext\'02\'00.;}\fi-360\li720}" +
            @"{\listlevel\levelnfc4\levelfollow1\levelstartat1{\leveltext\'04\'00.\'01);}\fi-360\li1440}\listid10}" +
            @"{\list{\listlevel\levelnfc23{\leveltext\'01\'b7;}\f2\fi-360\li720}\listid20}}" +
            @"{\*\listoverridetable{\listoverride\listid10\listoverridecount0\ls1}{\listoverride\listid20\listoverridecount0\ls2}" +
            @"{\listoverride\listid10\listoverridecount1{\lfolevel\listoverridestartat\levelstartat5}\ls3}}" +
            @"\pard\ls1 a\par\pard\ls1\ilvl1 b\par\pard\ls1\ilvl1 c\par\pard x\par\pard\ls1 d\par\pard\ls1\ilvl1 e\par" +
            @"\pard\ls2 f\par\pard\ls3 g\par\pard\ls3 h\par" +
            @"\pard{\*\pn\pnlvlbody\pnucrm\pnstart1{\pntxta .}}i\par\pard{\*\pn\pnlvlbody\pnucrm\pnstart1{\pntxta .}}j\par}");

        var ps = Paragrafos(d);
        // Level 1 restarts at a) under each new level-0 item. Paragraph x, outside any list, gets
        // no label and does not reset the count, so d is 2. Override ls3 starts at 5.
        Assert.Equal(new[] { "1.\t", "1.a) ", "1.b) ", null, "2.\t", "2.a) ", "•\t", "5.\t", "6.\t", "I.\t", "II.\t" },
            ps.Select(p => p.RotuloLista));
        // The bullet's label font ends up as f0, Times New Roman, even though its level names \f2.
        Assert.Equal("Times New Roman", ps[6].PropsRotulo!.Fonte);
        // A list paragraph without its own indents takes its level's.
        Assert.Equal((72, -18), (ps[1].Props.RecuoEsquerdo, ps[1].Props.RecuoPrimeiraLinha));
    }

    [Fact]
    public void Campos_PaginaTotalHiperligacaoEResultadoEmCache()
    {
        // The instruction text of PAGE is bold, and NUMPAGES carries a \* switch. The HYPERLINK
        // target is quoted and contains a space, and DATE only has a cached result.
        var d = Ler(@"{\rtf1\ansi" + Fontes +
            @"\pard {\field{\*\fldinst {\b PAGE}}{\fldrslt 3}}/{\field{\*\fldinst NUMPAGES \\* MERGEFORMAT}{\fldrslt 9}} " +
            @"{\field{\*\fldinst HYPERLINK ""http://ex.org/a b"" }{\fldrslt {\ul s\'edtio}}} {\field{\*\fldinst DATE }{\fldrslt 01/02/03}}\par}");

        var itens = Paragrafos(d).Single().Itens;
        var campos = itens.OfType<Campo>().ToList();
        // Only PAGE and NUMPAGES become live Campo items; formatting in the instruction, here \b,
        // carries over to the field.
        Assert.Equal(new[] { TipoCampo.Pagina, TipoCampo.TotalPaginas }, campos.Select(c => c.Tipo));
        Assert.True(campos[0].Props.Negrito);
        var trechos = itens.OfType<Trecho>().ToList();
        // The DATE field keeps its cached text as a plain run. Runs concatenate as "/", " ",
        // "sítio", " ", "01/02/03".
        Assert.Equal("/ sítio 01/02/03", string.Concat(trechos.Select(t => t.Texto)));
        // The hyperlink's result run takes the quoted target, space included, as its Link.
        Assert.Equal("http://ex.org/a b", trechos.Single(t => t.Texto == "sítio").Props.Link);
        Assert.All(trechos.Where(t => t.Texto != "sítio"), t => Assert.Null(t.Props.Link));
    }

    [Fact]
    public void Secoes_QuebrasPaginaCabecalhosENumeracao()
    {
        // Section 1 has a separate first-page header. Section 2 uses \sbknone and restarts
        // numbering at 5. Section 3 is landscape and starts with \page followed by a table.
        var d = Ler(@"{\rtf1\ansi" + Fontes + @"\paperw11906\paperh16838" +
            @"\sectd\titlepg{\header\pard H\par}{\headerf\pard H1\par}\pard um\par\page\pard dois\par" +
            @"\sect\sectd\sbknone\pgnrestart\pgnstarts5\pard tres\page\par" +
            @"\sect\sectd\lndscpsxn\pard\page\trowd\cellx2000\pard\intbl c\cell\row\pard quatro\par}");

        Assert.Equal(3, d.Secoes.Count);
        var (s0, s1, s2) = (d.Secoes[0], d.Secoes[1], d.Secoes[2]);
        // Section 2's \sbknone is the only section that does not start a new page.
        Assert.Equal((true, false, true), (s0.ComecaEmPaginaNova, s1.ComecaEmPaginaNova, s2.ComecaEmPaginaNova));
        Assert.True(s0.PrimeiraDiferente);
        Assert.Equal("H1", Texto((Paragrafo)s0.CabecalhoPrimeira!.Single()));
        // A section without its own header keeps the previous one.
        Assert.Equal("H", Texto((Paragrafo)s1.Cabecalho!.Single()));
        Assert.Equal(5, s1.NumeroInicial);
        Assert.Null(s0.NumeroInicial);
        // Landscape swaps the paper size: 16838 / 20 = 841.9 pt wide and 11906 / 20 = 595.3 pt
        // high.
        Assert.Equal((841.9, 595.3), (s2.Pagina.Largura, s2.Pagina.Altura));
        // \page before any text breaks before the paragraph; inside text it is an inline break.
        Assert.True(((Paragrafo)s0.Blocos[1]).Props.QuebraPaginaAntes);
        // In "tres\page" the break follows text, so it stays inline as the item after the "tres"
        // run.
        Assert.IsType<QuebraPagina>(((Paragrafo)s1.Blocos[0]).Itens[1]);
        // A \page with no text before it and a table after it becomes its own block ahead of the
        // table.
        Assert.IsType<QuebraPaginaBloco>(s2.Blocos[0]);
        Assert.IsType<Tabela>(s2.Blocos[1]);
    }

    [Fact]
    public void Imagens_PngComTamanhoPedidoEMetarquivoComAviso()
    {
        // The PNG is 4 x 2 px, requested as 1440 x 720 twips, with 50 % horizontal scaling. Two
        // WMF pictures follow.
        var png = PngEncoder.Encode(new Bitmap(4, 2, PixelFormat.Rgb24), System.IO.Compression.CompressionLevel.Fastest, 96);
        var d = Ler(@"{\rtf1\ansi" + Fontes + @"\pard {\*\shppict{\pict\pngblip\picw4\pich2\picwgoal1440\pichgoal720\picscalex50\picscaley100 " +
            Convert.ToHexString(png) + @"}}{\nonshppict{\pict\wmetafile8 0100}}{\pict\wmetafile8 0100}\par}");

        var img = Paragrafos(d).Single().Itens.OfType<ImagemInline>().Single();
        Assert.Equal(png, img.Dados);
        // 1440 twips is 72 pt, halved by \picscalex50 to 36; 720 twips is 36 pt at 100 %.
        Assert.Equal((36, 36), (img.Largura, img.Altura));
        // The PNG is the only inline image, its bytes kept unchanged; the metafile pictures leave
        // a warning naming WMF instead.
        Assert.Contains(d.Avisos, a => a.Contains("WMF"));
    }

    [Fact]
    public void Truncado_AvisaIncompletoEGuardaOTextoLido()
    {
        // The input stops inside an open bold group with no closing braces.
        var d = Ler(@"{\rtf1\ansi" + Fontes + @"\pard um\par\trowd\cellx2000\pard\intbl c\cell\row\pard{\b dois tr");

        Assert.StartsWith("Arquivo RTF incompleto", d.Avisos[0]);
        var blocos = Blocos(d);
        // Everything read before the cut survives: the paragraph, the table and the partial "dois
        // tr".
        Assert.Equal(3, blocos.Count);
        Assert.IsType<Tabela>(blocos[1]);
        Assert.Equal("dois tr", Texto((Paragrafo)blocos[2]));
    }
}
