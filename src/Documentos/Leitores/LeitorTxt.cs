/*
 * Reads plain text into a flowing document. The bytes are decoded by BOM, then by the pattern of
 * zero bytes, then as strict UTF-8, with Windows-1252 as the last choice. Each line becomes a
 * left-aligned paragraph in 10.5-pt Courier New, in one section with 2 cm margins and evenly
 * spaced left tab stops. Tabs, line breaks and form feeds become items or flags; other control
 * characters are dropped and counted in one warning.
 */
using System.Text;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>Leitor de texto puro com detecção de codificação e conversão fiel para <see cref="DocumentoFluxo"/>.</summary>
public static class LeitorTxt
{
    private const string Fonte = "Courier New";
    private const double Tamanho = 10.5;

    /// <summary>Lê um arquivo .txt do caminho informado.</summary>
    public static DocumentoFluxo Ler(string caminho)
    {
        using FileStream s = File.OpenRead(caminho);
        return Ler(s);
    }

    /// <summary>Lê texto simples a partir de um fluxo (codificação detectada automaticamente).</summary>
    public static DocumentoFluxo Ler(Stream s)
    {
        byte[] dados = LeitoresComum.LerTudo(s, 1073741824L);
        return LeitoresComum.Proteger("TXT", () => Converter(dados));
    }

    internal static string Decodificar(byte[] d, out string nomeCodificacao)
    {
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF)
        {
            nomeCodificacao = "UTF-8";
            return new UTF8Encoding(false).GetString(d, 3, d.Length - 3);
        }
        if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE)
        {
            nomeCodificacao = "UTF-16LE";
            // & ~1 drops an odd trailing byte so that only whole 16-bit units are decoded.
            return Encoding.Unicode.GetString(d, 2, (d.Length - 2) & ~1);
        }
        if (d.Length >= 2 && d[0] == 0xFE && d[1] == 0xFF)
        {
            nomeCodificacao = "UTF-16BE";
            return Encoding.BigEndianUnicode.GetString(d, 2, (d.Length - 2) & ~1);
        }
        if (d.Length >= 4)
        {
            // Without a BOM, at most the first 4096 bytes (an even count) are scanned for zero
            // bytes at even and odd offsets.
            int n = Math.Min(d.Length & ~1, 4096);
            int nulosPar = 0, nulosImpar = 0;
            for (int i = 0; i < n; i += 2)
            {
                if (d[i] == 0) nulosPar++;
                if (d[i + 1] == 0) nulosImpar++;
            }
            // ASCII text in UTF-16LE has zeros only at odd offsets. "AB" as 41 00 42 00 gives n =
            // 4 and a threshold of 4 / 2 × 0.4 = 0.8; there are two odd zeros and no even ones, so
            // the text is taken as UTF-16LE.
            if (nulosImpar > n / 2 * 0.4 && nulosPar == 0)
            {
                nomeCodificacao = "UTF-16LE";
                return Encoding.Unicode.GetString(d, 0, d.Length & ~1);
            }
            if (nulosPar > n / 2 * 0.4 && nulosImpar == 0)
            {
                nomeCodificacao = "UTF-16BE";
                return Encoding.BigEndianUnicode.GetString(d, 0, d.Length & ~1);
            }
        }
        try
        {
            // Throwing on invalid bytes sends malformed UTF-8 on to Windows-1252 instead of
            // producing replacement characters.
            UTF8Encoding estrito = new(false, true);
            nomeCodificacao = "UTF-8";
            return estrito.GetString(d);
        }
        catch (DecoderFallbackException) { }
        nomeCodificacao = "Windows-1252";
        return LeitoresComum.CodificacaoPorPagina(1252).GetString(d);
    }

    private static DocumentoFluxo Converter(byte[] dados)
    {
        string txt = Decodificar(dados, out string nome);
        DocumentoFluxo df = new();
        Secao sec = new();
        double m = 56.69291338582677; // 2 cm
        sec.Pagina = new Pagina
        {
            Largura = 595.3,
            Altura = 841.9,
            MargemSuperior = m,
            MargemInferior = m,
            MargemEsquerda = m,
            MargemDireita = m,
            DistanciaCabecalho = m / 2,
            DistanciaRodape = m / 2
        };
        df.Secoes.Add(sec);

        // Stops repeat every 50.4 across the usable width: 595.3 − 2 × 56.69 ≈ 481.9, so stops
        // fall at 50.4, 100.8 … 453.6, nine in all.
        double entrada = 50.4;
        double larguraUtil = sec.Pagina.Largura - 2 * m;
        List<Tabulacao> tabs = [];
        for (double p = entrada; p < larguraUtil; p += entrada)
            tabs.Add(new Tabulacao(p, TipoTabulacao.Esquerda));

        PropsTexto props = new() { Fonte = Fonte, Tamanho = Tamanho };
        int ocultos = 0;
        bool quebraPendente = false;

        StringBuilder sb = new();
        // Flushes pending characters as one run before any other item is added, so items keep the
        // file's order.
        void Descarregar(Paragrafo p)
        {
            if (sb.Length > 0)
            {
                p.Itens.Add(new Trecho(sb.ToString(), props.Clonar()));
                sb.Clear();
            }
        }
        Paragrafo NovoParagrafo()
        {
            Paragrafo p = new();
            p.Props = new PropsParagrafo
            {
                Alinhamento = Alinhamento.Esquerda,
                EspacoAntes = 0,
                EspacoDepois = 0,
                Entrelinha = 1,
                RegraEntrelinha = RegraEntrelinha.Multiplo,
                Tabulacoes = new List<Tabulacao>(tabs),
                QuebraPaginaAntes = quebraPendente
            };
            p.PropsMarca = props.Clonar();
            quebraPendente = false;
            return p;
        }

        Paragrafo par = NovoParagrafo();
        void FecharParagrafo()
        {
            Descarregar(par);
            sec.Blocos.Add(par);
            par = NovoParagrafo();
        }

        for (int i = 0; i < txt.Length; i++)
        {
            char c = txt[i];
            switch (c)
            {
                case '\uFEFF': break;
                case '\r':
                    // CR LF counts as a single paragraph end, and a lone CR also ends one.
                    if (i + 1 < txt.Length && txt[i + 1] == '\n') i++;
                    FecharParagrafo();
                    break;
                case '\n' or '\u0085' or '\u2029':
                    FecharParagrafo();
                    break;
                // Vertical tab and line separator break the line inside the same paragraph.
                case '\u000B' or '\u2028':
                    Descarregar(par);
                    par.Itens.Add(new QuebraLinha());
                    break;
                case '\t':
                    Descarregar(par);
                    par.Itens.Add(new Tab { Props = props.Clonar() });
                    break;
                case '\u000C':
                    Descarregar(par);
                    // A paragraph that already has content is closed first, and then the open
                    // paragraph is marked for a new page. On an empty line, the mark lands on that
                    // empty paragraph.
                    if (par.Itens.Count > 0)
                    {
                        sec.Blocos.Add(par);
                        par = NovoParagrafo();
                    }
                    par.Props.QuebraPaginaAntes = true;
                    break;
                default:
                    // C0 controls and the range 0x7F to 0x9F are skipped and counted.
                    if (c < ' ' || (c >= 0x7F && c < 0xA0))
                    {
                        ocultos++;
                        break;
                    }
                    sb.Append(c);
                    break;
            }
        }
        Descarregar(par);
        // The last paragraph is kept only if it has content or a page break. So "a" followed by
        // one newline gives one paragraph, not a trailing empty one.
        if (par.Itens.Count > 0 || par.Props.QuebraPaginaAntes) sec.Blocos.Add(par);
        // An empty file still gets one empty paragraph, so the section always has a block.
        if (sec.Blocos.Count == 0) sec.Blocos.Add(NovoParagrafo());
        if (ocultos > 0) df.Avisos.Add(ocultos + " caractere(s) de controle foram ignorados no arquivo de texto.");
        return df;
    }
}
