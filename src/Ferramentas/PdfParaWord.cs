using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Talvibex.Core.Imaging;
using Talvibex.Core.Render;

namespace Talvibex.Core.Ferramentas;

/// <summary>PDF → Word, aproveitando o motor de renderização (texto por caractere, imagens, fontes).</summary>
public static class PdfParaWord
{
    /// <param name="modo">
    /// Fiel: cada página é uma imagem de fundo (fidelidade visual total) com o texto
    /// por cima em posição absoluta. Fluido: texto reagrupado em parágrafos.
    /// Simples: parágrafos por linha (arquivo menor, sem formatação).
    /// </param>
    public static ResultadoPdfParaWord Converter(string entrada, string saida, ModoPdfParaWord modo,
        string? senha = null, IProgress<(double, string)>? progresso = null, CancellationToken ct = default)
    {
        using var doc = DocumentoRender.Abrir(entrada, senha);
        var docx = new EscritorDocx { Titulo = Path.GetFileNameWithoutExtension(entrada) };
        int semTexto = 0;
        var avisos = new List<string>();
        for (int p = 0; p < doc.Paginas; p++)
        {
            ct.ThrowIfCancellationRequested();
            progresso?.Report((100.0 * p / doc.Paginas, $"Página {p + 1} de {doc.Paginas}…"));
            var chars = doc.ExtrairTexto(p, out var l, out var a);
            var linhas = MontarLinhas(chars, a);
            if (linhas.Count == 0) semTexto++;
            switch (modo)
            {
                case ModoPdfParaWord.Fiel: PaginaFiel(doc, docx, p, linhas, l, a); break;
                case ModoPdfParaWord.Fluido: PaginaFluida(docx, linhas, l, a); break;
                default: PaginaSimples(docx, linhas, l, a); break;
            }
        }
        if (semTexto > 0 && modo != ModoPdfParaWord.Fiel)
            avisos.Add($"{semTexto} página(s) não têm texto (provavelmente digitalizadas); use o modo Fiel para manter as imagens.");
        else if (semTexto > 0)
            avisos.Add($"{semTexto} página(s) são imagem (digitalizadas): foram mantidas como imagem, sem texto editável.");
        progresso?.Report((98, "Gravando o documento Word…"));
        docx.Salvar(saida);
        progresso?.Report((100, "Concluído"));
        return new ResultadoPdfParaWord { Caminho = saida, Paginas = doc.Paginas, PaginasSemTexto = semTexto,
            Tamanho = new FileInfo(saida).Length, Avisos = avisos };
    }

    sealed class Linha
    {
        public double Base, X0, X1, Topo, Fundo, Tamanho;
        public List<CaracterePdf> Chars = new();
        public string Texto = "";
    }

    /// <summary>Agrupa caracteres em linhas (mesma base) e as ordena de cima para baixo.</summary>
    static List<Linha> MontarLinhas(List<CaracterePdf> chars, double alturaPagina)
    {
        // Drops characters whose code is 0, 2, 10, 13 or 65534, and any glyph that is not upright.
        // The angle is accepted near 0 or near 2π, with a tolerance of 0.05 rad on either side.
        var cs = chars.Where(c => c.Codigo is not (0 or 2 or 10 or 13 or 65534)
            && (Math.Abs(c.Angulo) < 0.05d || Math.Abs(c.Angulo - Math.PI * 2) < 0.05d)).ToList();
        var linhas = new List<Linha>();
        // The baseline is rounded to 0.1 so that glyphs on the same line sort left to right. Y
        // grows upward, so descending order goes from top to bottom.
        foreach (var c in cs.OrderByDescending(c => Math.Round(c.OrigemY, 1)).ThenBy(c => c.OrigemX))
        {
            // Without a font size, the glyph height stands in, with a floor of 4.
            double alt = c.Tamanho > 0 ? c.Tamanho : Math.Max(4, c.Topo - c.Baixo);
            Linha? alvo = null;
            // Only the last four lines are searched. A glyph joins one of them when its baseline
            // is within max(1.5, 0.35 × the larger size). For example, sizes 10 and 12 give a
            // tolerance of 4.2.
            for (int k = linhas.Count - 1; k >= Math.Max(0, linhas.Count - 4); k--)
                if (Math.Abs(linhas[k].Base - c.OrigemY) < Math.Max(1.5, 0.35 * Math.Max(alt, linhas[k].Tamanho)))
                { alvo = linhas[k]; break; }
            if (alvo == null) { alvo = new Linha { Base = c.OrigemY, Tamanho = alt }; linhas.Add(alvo); }
            alvo.Chars.Add(c);
            alvo.Tamanho = Math.Max(alvo.Tamanho, alt);
        }
        foreach (var l in linhas)
        {
            // A stable order: a space PDFium adds shares its X with the next glyph and must stay before it.
            l.Chars = l.Chars.OrderBy(c => c.OrigemX).ToList();
            // os espaços extremos são funcionais (alinhar, centralizar): separamo-los do miolo
            while (l.Chars.Count > 0 && char.IsWhiteSpace((char)Math.Min(l.Chars[0].Codigo, 0xFFFF))) l.Chars.RemoveAt(0);
            while (l.Chars.Count > 0 && char.IsWhiteSpace((char)Math.Min(l.Chars[^1].Codigo, 0xFFFF))) l.Chars.RemoveAt(l.Chars.Count - 1);
            if (l.Chars.Count == 0) continue;
            l.X0 = l.Chars.Min(c => c.Esquerda);
            l.X1 = l.Chars.Max(c => c.Direita);
            l.Topo = l.Chars.Max(c => c.Topo);
            l.Fundo = l.Chars.Min(c => c.Baixo);
            // Glyphs with no size of their own count with the line's largest size, which was
            // collected above.
            l.Tamanho = Mediana(l.Chars.Select(c => c.Tamanho > 0 ? c.Tamanho : l.Tamanho));
            l.Texto = TextoDe(l.Chars);
        }
        // A line whose characters were all spaces leaves Chars empty and skips the loop above, so
        // it is removed here.
        linhas.RemoveAll(l => l.Chars.Count == 0 || string.IsNullOrWhiteSpace(l.Texto));
        // The sort is needed again because lines were created in glyph order, while grouping can
        // extend an older line.
        linhas.Sort((a, b) => b.Base.CompareTo(a.Base));
        return linhas;
    }

    /// <summary>
    /// For an even count this takes the upper middle element, with no averaging. An empty input
    /// yields 11.
    /// </summary>
    static double Mediana(IEnumerable<double> v) { var a = v.OrderBy(x => x).ToArray(); return a.Length > 0 ? a[a.Length / 2] : 11; }

    /// <summary>Converte o código (genérico ou em área de símbolo Wingdings/Symbol) em texto.</summary>
    static string CharDe(CaracterePdf c)
    {
        // Codes from 0xF020 to 0xF0FF fall in the symbol-font private-use area. Wingdings is
        // chosen by font name, and any other font there is treated as Symbol.
        if (c.Codigo is >= 0xF020 and <= 0xF0FF)
        {
            var nomeFonte = c.Fonte.Contains("Wingdings", StringComparison.OrdinalIgnoreCase) ? "Wingdings" : "Symbol";
            return Documentos.Leitores.LeitoresComum.MapearSimbolo(((char)c.Codigo).ToString(), nomeFonte);
        }
        return Char(c.Codigo);
    }

    /// <summary>
    /// Surrogate halves and negative or out-of-range code points become an empty string rather than
    /// throwing.
    /// </summary>
    static string Char(int cp) => cp is >= 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF) ? char.ConvertFromUtf32(cp) : "";

    /// <summary>Texto da linha com espaços inferidos pelas lacunas entre caracteres.</summary>
    static string TextoDe(List<CaracterePdf> cs)
    {
        var sb = new StringBuilder();
        CaracterePdf? ant = null;
        foreach (var c in cs)
        {
            if (ant is { } a)
            {
                // No space is added when the text already ends in whitespace or the glyph itself
                // is a space. The && binds tighter than the ||.
                bool jaEspaco = sb.Length > 0 && char.IsWhiteSpace(sb[^1]) || c.Codigo == 32;
                // Example: at size 10, a gap over 2.2 inserts a space.
                if (!jaEspaco && c.Esquerda - a.Direita > 0.22 * Math.Max(4, c.Tamanho)) sb.Append(' ');
            }
            sb.Append(CharDe(c));
            ant = c;
        }
        return sb.ToString();
    }

    /// <summary>Trechos agrupando caracteres com a mesma formatação e tabulações nas grandes lacunas.</summary>
    static List<TrechoDocx> Trechos(Linha l, bool comTabs, double escalaFonte = 1.0)
    {
        var trechos = new List<TrechoDocx>();
        TrechoDocx? atual = null;
        CaracterePdf? ant = null;
        foreach (var c in l.Chars)
        {
            var fonte = c.Fonte;
            // The size is rounded to the nearest half point, since the Word size unit is half
            // points.
            double tam = Math.Round((c.Tamanho > 0 ? c.Tamanho : l.Tamanho) * escalaFonte * 2) / 2;
            bool tab = false, espaco = false;
            if (ant is { } a)
            {
                double gap = c.Esquerda - a.Direita;
                // A gap over 2.5 × size (25 at size 10) becomes a tab when tabs are enabled.
                // Otherwise, a gap over 0.22 × size becomes a space, unless either neighbour is
                // already a space.
                if (gap > 2.5 * Math.Max(4, tam) && comTabs) tab = true;
                else if (gap > 0.22 * Math.Max(4, tam) && c.Codigo != 32 && a.Codigo != 32) espaco = true;
            }
            // Setting atual to null forces a new run after the tab, so text never lands in the tab
            // run itself.
            if (tab) { trechos.Add(new TrechoDocx { Tab = true, Fonte = fonte, Tamanho = tam }); atual = null; }
            // A space PDFium adds between words has no font of its own (size 1, "Arial"): it joins the current run.
            if (c.Gerado && atual != null) { atual.Texto += CharDe(c); ant = c; continue; }
            // Sizes within 0.6 count as equal, so half-point rounding noise does not split runs.
            bool mesmo = atual != null && atual.Fonte == fonte && Math.Abs(atual.Tamanho - tam) < 0.6
                && atual.Negrito == c.Negrito && atual.Italico == c.Italico
                && atual.Cor == (c.R, c.G, c.B);
            if (!mesmo)
            {
                atual = new TrechoDocx { Fonte = fonte, Tamanho = tam, Negrito = c.Negrito, Italico = c.Italico,
                    Cor = (c.R, c.G, c.B) };
                trechos.Add(atual);
            }
            if (espaco && !tab) atual!.Texto += " ";
            atual!.Texto += CharDe(c);
            ant = c;
        }
        return trechos;
    }

    /// <summary>Página simples: um parágrafo por linha. Sem imagens nem âncoras.</summary>
    static void PaginaSimples(EscritorDocx docx, List<Linha> linhas, double l, double a)
    {
        // 56.7 pt margins on every side.
        docx.NovaSecao(l, a, 56.7, 56.7, 56.7, 56.7);
        Linha? ant = null;
        foreach (var linha in linhas)
        {
            var p = new ParagrafoDocx();
            // A baseline gap over 1.8 × the larger size is read as a paragraph break and gets 8 pt
            // before.
            if (ant != null && ant.Base - linha.Base > 1.8 * Math.Max(ant.Tamanho, linha.Tamanho)) p.EspacoAntes = 8;
            p.Trechos.Add(new TrechoDocx { Texto = linha.Texto, Fonte = "Calibri", Tamanho = 11 });
            docx.Paragrafo(p);
            ant = linha;
        }
    }

    /// <summary>Página fiel: fundo com a página renderizada; texto na posição exata (quadro absoluto).</summary>
    static void PaginaFiel(DocumentoRender doc, EscritorDocx docx, int indice, List<Linha> linhas,
        double lPag, double aPag)
    {
        docx.NovaSecao(lPag, aPag, 0, 0, 0, 0);
        // se a página tem texto, o fundo vai a 150 dpi e sem texto;
        // se não tem (digitalizada), renderiza a 200 dpi
        var fundo = doc.Renderizar(indice, linhas.Count == 0 ? 200 : 150, semTexto: linhas.Count > 0);
        // A page without text is never treated as blank, so its scan is always kept.
        bool branca = linhas.Count > 0 && Branca(fundo);
        string? rel = null;
        if (!branca)
        {
            // páginas sem fundo efetivo (fundo branco/vazio) ficam só com o texto; cores ausentes viram P&B para encolher o fundo
            var cor = ImageOps.ChromaRatio(fundo) < 0.002 ? ImageOps.ToGray(fundo) : fundo;
            var jpeg = JpegEncoder.Encode(cor, 82, subsample444: true, progressivo: true, dpi: fundo.DpiX);
            rel = docx.ImagemAncorada(jpeg, "jpeg", 0, 0, lPag, aPag, atras: true);
        }
        // An exact 1 pt line height keeps the anchor paragraph from pushing the positioned frames.
        docx.Paragrafo(new ParagrafoDocx { EntrelinhaExata = 1 }, rel);
        foreach (var l in linhas)
        {
            // PDF y runs upward and the frame top runs downward, so it is converted from the page
            // height.
            double top = aPag - l.Topo;
            double alt = Math.Max(l.Topo - l.Fundo, l.Tamanho * 1.15);
            // The width is widened by 12% plus 2 em so that font substitution does not wrap the
            // line, capped at the right page edge.
            double lar = Math.Min(lPag - l.X0, (l.X1 - l.X0) * 1.12 + l.Tamanho * 2);
            var p = new ParagrafoDocx
            {
                Quadro = (Math.Max(0, l.X0), Math.Max(0, top - l.Tamanho * 0.12), Math.Max(12, lar), alt),
                EntrelinhaExata = Math.Round(l.Tamanho * 1.18 * 2) / 2
            };
            var trechos = Trechos(l, comTabs: true);
            // tabulações onde há grande lacuna no texto original, medidas a partir do início da linha
            CaracterePdf? ant = null;
            foreach (var c in l.Chars)
            {
                if (ant is { } a && c.Esquerda - a.Direita > 2.5 * Math.Max(4, c.Tamanho))
                    p.Tabulacoes.Add(c.Esquerda - l.X0);
                ant = c;
            }
            p.Trechos.AddRange(trechos);
            docx.Paragrafo(p);
        }
    }

    /// <summary>Página totalmente branca (fundo vazio)? Amostragem ampla; fundos quase brancos contam como brancos.</summary>
    static bool Branca(Bitmap b)
    {
        var data = b.Data;
        // Every 97th byte is sampled. Any byte under 245 marks the page as non-blank.
        for (int i = 0; i < data.Length; i += 97)
            if (data[i] < 245) return false;
        return true;
    }

    /// <summary>
    /// Página fluida: sem fundo, margens derivadas da área do texto e texto reagrupado.
    /// Linhas do PDF viram parágrafos: começa um novo quando a distância entre linhas é grande,
    /// a margem, o corpo ou a centralização mudam, a linha anterior não encheu ou há início de item.
    /// </summary>
    static void PaginaFluida(EscritorDocx docx, List<Linha> linhas, double lPag, double aPag)
    {
        // A page with no text still gets a section with one empty paragraph, so the page count is
        // preserved.
        if (linhas.Count == 0) { docx.NovaSecao(lPag, aPag, 56.7, 56.7, 56.7, 56.7); docx.Paragrafo(new ParagrafoDocx()); return; }
        double mesq = linhas.Min(l => l.X0), mdir = linhas.Max(l => l.X1);
        double mtop = aPag - linhas.Max(l => l.Topo), mbot = linhas.Min(l => l.Fundo);
        // Margins come from the text extents, clamped between 18 pt and a third of the page.
        double ME = Math.Clamp(mesq, 18, lPag / 3), MD = Math.Clamp(lPag - mdir, 18, lPag / 3);
        double MS = Math.Clamp(mtop - 4, 18, aPag / 3), MI = Math.Clamp(mbot - 4, 18, aPag / 3);
        docx.NovaSecao(lPag, aPag, MS, MI, ME, MD);
        double larguraTexto = mdir - mesq;
        double centroTexto = (mesq + mdir) / 2;
        // agrupar linhas do PDF em parágrafos
        var grupos = new List<List<Linha>>();
        List<Linha>? g = null;
        for (int n = 0; n < linhas.Count; n++)
        {
            var l = linhas[n];
            bool novo;
            if (g == null) novo = true;
            else
            {
                var prev = g[^1];
                double dy = prev.Base - l.Base, passo = Math.Max(prev.Tamanho, l.Tamanho) * 1.2;
                // The next line continues the paragraph only if it sits below the previous one
                // within 1.45 × 1.2 × the size. For example, at size 10 the limit is 17.4 pt.
                bool mesmaLinha = dy > 0 && dy <= passo * 1.45;       // próxima linha normal
                bool mesmoMargem = Math.Abs(l.X0 - mesq) < 3 * l.Tamanho || Math.Abs(l.X0 - g[0].X0) < l.Tamanho;
                // A line counts as full when it reaches 78% of the text width. A short line ends
                // the paragraph.
                bool encheuAntes = prev.X1 > mesq + larguraTexto * 0.78;
                bool mesmoCorpo = Math.Abs(prev.Tamanho - l.Tamanho) < 1.2;
                // A line ending in a colon always ends the paragraph. A line ending in a semicolon
                // ends it only when it is short.
                bool acabouFrase = prev.Texto.TrimEnd().EndsWith(':') || (prev.Texto.TrimEnd().EndsWith(';') && !encheuAntes);
                bool inicioItem = l.Texto.Length > 1 && (l.Texto[0] is '-' or '–' or '•' or '▪' || (char.IsDigit(l.Texto[0]) && l.Texto.Length > 2 && l.Texto[1] is ')' or '.'));
                novo = !(mesmaLinha && mesmoMargem && encheuAntes && mesmoCorpo && !acabouFrase && !inicioItem
                         && !Centralizada(prev, centroTexto, larguraTexto));
            }
            if (novo) { g = new List<Linha>(); grupos.Add(g); }
            g!.Add(l);
        }
        Linha? anteriorP = null;
        foreach (var grupo in grupos)
        {
            var l0 = grupo[0];
            var p = new ParagrafoDocx();
            // recuo da primeira linha e da continuação, medidos em relação à margem esquerda da página
            double RE = Math.Max(0, (grupo.Count > 1 ? grupo[1].X0 : l0.X0) - mesq);
            p.RecuoEsquerdo = RE > 2 ? RE : 0;
            double rel = l0.X0 - mesq;
            if (grupo.Count > 1 && Math.Abs(rel - RE) > 2) p.RecuoPrimeira = rel - RE;
            else if (grupo.Count == 1) p.RecuoEsquerdo = rel > 2 ? rel : 0;
            if (Centralizada(l0, centroTexto, larguraTexto) && grupo.All(l => Centralizada(l, centroTexto, larguraTexto)))
            { p.Alinhamento = AlinhamentoDocx.Centro; p.RecuoEsquerdo = 0; p.RecuoPrimeira = 0; }
            else if (grupo.Count == 1 && l0.X0 > mesq + larguraTexto * 0.4 && Math.Abs(l0.X1 - mdir) < 6)
            { p.Alinhamento = AlinhamentoDocx.Direita; p.RecuoEsquerdo = 0; }
            else if (grupo.Count > 1 && grupo.Take(grupo.Count - 1).All(l => Math.Abs(l.X1 - mdir) < 8))
                p.Alinhamento = AlinhamentoDocx.Justificado;
            if (anteriorP != null)
            {
                // The space before is the baseline distance minus a normal 1.2 × size line step,
                // clamped to 0–72 pt.
                double gap = anteriorP.Base - l0.Base - Math.Max(anteriorP.Tamanho, l0.Tamanho) * 1.2;
                p.EspacoAntes = Math.Clamp(Math.Round(gap), 0, 72);
            }
            for (int i = 0; i < grupo.Count; i++)
            {
                var ts = Trechos(grupo[i], comTabs: true);
                if (i > 0 && p.Trechos.Count > 0)
                {
                    var prevT = p.Trechos[^1];
                    // A trailing hyphen after a letter, followed by a lowercase start, is joined
                    // across the line break. Otherwise a space separates the lines.
                    if (!prevT.Tab && prevT.Texto.EndsWith('-') && prevT.Texto.Length > 1 && char.IsLetter(prevT.Texto[^2])
                        && ts.Count > 0 && ts[0].Texto.Length > 0 && char.IsLower(ts[0].Texto[0]))
                        prevT.Texto = prevT.Texto[..^1]; // hífen de translineação: juntar
                    else if (!prevT.Tab && !prevT.Texto.EndsWith(' ')) prevT.Texto += " ";
                }
                p.Trechos.AddRange(ts);
            }
            docx.Paragrafo(p);
            anteriorP = grupo[^1];
        }
    }

    /// <summary>
    /// A line counts as centered when its midpoint lies within max(6, 3% of the width) of the text
    /// center and it spans under 85% of the width.
    /// </summary>
    static bool Centralizada(Linha l, double centro, double larguraTexto)
        => Math.Abs((l.X0 + l.X1) / 2 - centro) < Math.Max(6, larguraTexto * 0.03)
           && (l.X1 - l.X0) < larguraTexto * 0.85;
}
