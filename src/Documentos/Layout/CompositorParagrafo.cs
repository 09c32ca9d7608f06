/*
 * Lays out one paragraph as lines of positioned items and splits those lines into page parts.
 * Compor tokenizes the paragraph's inlines, with the list label first. It then repeatedly calls
 * Preencher, which fills one line from the shared token list starting at the index returned by the
 * previous call, and measures each finished line with Metricas. Lines that ended on a page or
 * column break become cut points, and each resulting CaixaParagrafo gets spacing, break and keep
 * flags according to whether it is the first or last part. Token widths come from the engine's
 * font measurer, and QuebrarForcado can replace a token in the list with its unplaced remainder,
 * so the list changes while lines are filled.
 */
using Talvibex.Core.Fontes;

namespace Talvibex.Core.Documentos.Layout;

/// <summary>
/// Tokeniza o parágrafo, mede os tokens com a fonte e preenche linhas até atingir a largura, respeitando
/// tabulações com líderes, quebras manuais e quebras de página. Devolve as partes do parágrafo (uma por página).
/// </summary>
internal sealed class CompositorParagrafo
{
    /// <summary>
    /// The engine supplies font styles (Estilo), the measurer (Fontes) and the default tab interval
    /// used by ProximaTab.
    /// </summary>
    private readonly MotorLayout _m;
    public CompositorParagrafo(MotorLayout m) => _m = m;

    public List<CaixaParagrafo> Compor(Paragrafo par, double largura)
    {
        PropsParagrafo pp = par.Props;
        List<Token> tokens = Tokenizar(par);
        var linhas = new List<LinhaTexto>();
        var fimDePagina = new List<int>();                     // índices (em `linhas`) onde termina uma página
        // The first-line indent is added only on the first line; a negative value gives a hanging
        // first line, and the clamp below stops it from starting left of the margin.
        double e = pp.RecuoEsquerdo, d = pp.RecuoDireito, pl = pp.RecuoPrimeiraLinha;
        int i = 0;
        bool primeira = true;
        do
        {
            var linha = new LinhaTexto();
            double x0 = e + (primeira ? pl : 0);
            if (x0 < 0) x0 = 0;
            linha.XInicio = x0;
            // The floor of 10 keeps room positive, e.g. area 100, right indent 20 and start 90
            // give 10 instead of -10.
            linha.LarguraDisponivel = Math.Max(10, largura - d - x0);
            bool quebra = false;
            // Preencher returns the index of the first token it did not consume; the do-while
            // yields at least one line even when there are no tokens.
            i = Preencher(linha, tokens, i, pp, largura, primeira, out quebra);
            Metricas(linha, par);
            linhas.Add(linha);
            // Stores the index of a line that ended on a page or column break, so Compor can cut
            // there.
            if (quebra) fimDePagina.Add(linhas.Count - 1);
            primeira = false;
        }
        while (i < tokens.Count);
        // Only the paragraph's final line is flagged, not the last line of each page part.
        linhas[^1].Ultima = true;

        // particiona em páginas pelos pontos de quebra manual
        var paginas = new List<CaixaParagrafo>();
        int inicio = 0;
        var cortes = fimDePagina.Append(linhas.Count - 1).Distinct();
        foreach (int fim in cortes)
        {
            var cx = new CaixaParagrafo { Props = pp, LarguraArea = largura };
            cx.Linhas.AddRange(linhas.Skip(inicio).Take(fim - inicio + 1));
            if (cx.Linhas.Count > 0)
            {
                paginas.Add(cx); inicio = fim + 1;
                if (inicio >= linhas.Count) break;
            }
        }
        // ¶ final logo após uma quebra manual gera linha vazia no começo da página seguinte
        if (fimDePagina.Count > 0 && fimDePagina[^1] == linhas.Count - 1)
        {
            // Because Distinct merged the trailing cut, this extra part holds one empty line
            // measured with the paragraph mark's font.
            var cx = new CaixaParagrafo { Props = pp, LarguraArea = largura };
            var vazio = new LinhaTexto(); Metricas(vazio, par); vazio.Ultima = true;
            cx.Linhas.Add(vazio);
            paginas.Add(cx);
        }
        // Space before goes only to the first part and space after only to the last; every part
        // after the first starts on a new page.
        for (int k = 0; k < paginas.Count; k++)
        {
            var cx = paginas[k];
            cx.Primeira = k == 0;
            cx.UltimaParte = k == paginas.Count - 1;
            cx.EspacoAntes = k == 0 ? pp.EspacoAntes : 0;
            cx.EspacoDepois = k == paginas.Count - 1 ? pp.EspacoDepois : 0;
            cx.QuebraPaginaAntes = k > 0 || pp.QuebraPaginaAntes;
            cx.ManterComProxima = pp.ManterComProximo && k == paginas.Count - 1;
            // Any border set adds a fixed padding of 3.
            cx.PaddingBorda = pp.Bordas != null ? 3 : 0;
            if (k == 0)
            {
                // quadros flutuantes largos que empurram o texto (imagem na 1ª coluna, etc.) reservam a
                // parte inferior de sua área antes que o próprio parágrafo ocupe o lugar
                cx.Flutuantes = par.Flutuantes;
                // The reserve is the largest max(0, Y) + Altura among paragraph-relative floats
                // that push text, are not behind it, and span at least half the area. It is 0 when
                // none qualify, e.g. Y = -5 and Altura 40 give 40, and Y = 10 gives 50.
                cx.ReservaFlutuante = par.Flutuantes
                    .Where(f => f.EmpurraTexto && !f.AtrasDoTexto &&
                                f.RefY == ReferenciaVertical.Paragrafo && f.Largura >= largura * 0.5)
                    .Select(f => Math.Max(0, f.Y) + f.Altura).DefaultIfEmpty(0).Max();
            }
            // Runs after all flags and the reserve are set on the part.
            cx.Recalcular();
        }
        return paginas;
    }

    /// <summary>
    /// Label tokens are built with semQuebra, so the label has no break points, and its tab cannot
    /// break either. Hidden or empty runs produce no tokens.
    /// </summary>
    private List<Token> Tokenizar(Paragrafo par)
    {
        var lista = new List<Token>();
        if (!string.IsNullOrEmpty(par.RotuloLista))
        {
            // The label uses its own formatting, else the first text run's, else the paragraph
            // mark's.
            PropsTexto? pr = par.PropsRotulo ?? PrimeiroProps(par) ?? par.PropsMarca;
            // All trailing tabs are trimmed from the label text, but at most one Tab token is
            // added for them.
            string rot = par.RotuloLista; bool temTab = rot.EndsWith('\t'); string txt = rot.TrimEnd('\t');
            AdicionarTexto(lista, txt, pr, semQuebra: true);
            if (temTab) lista.Add(new Token { T = Token.Tipo.Tab, Props = pr, Estilo = _m.Estilo(pr), QuebraDepois = false });
        }
        foreach (Inline it in par.Itens)
        {
            switch (it)
            {
                case Trecho t when !t.Props.Oculto && t.Texto.Length > 0: AdicionarTexto(lista, t.Texto, t.Props, false); break;
                case Tab tab: lista.Add(new Token { T = Token.Tipo.Tab, Props = tab.Props, Estilo = _m.Estilo(tab.Props), QuebraDepois = true }); break;
                // Breaks and images carry the previous token's formatting so line metrics have a
                // font to use.
                case QuebraLinha qb: lista.Add(new Token { T = Token.Tipo.Quebra, Props = PropsAnterior(lista, par) }); break;
                // A column break is treated exactly like a page break.
                case QuebraPagina or QuebraColuna:
                    lista.Add(new Token { T = Token.Tipo.QuebraPagina, Props = PropsAnterior(lista, par) }); break;
                case ImagemInline img:
                    lista.Add(new Token { T = Token.Tipo.Imagem, Imagem = img, Largura = img.Largura, QuebraDepois = true, Props = PropsAnterior(lista, par) }); break;
                case Campo c:
                    EstiloFonte est = _m.Estilo(c.Props);
                    double tam = TamanhoEfetivo(c.Props);
                    // The field's width is reserved as the measured width of "99" in the field's
                    // style and effective size.
                    double lar = _m.Fontes.Segmentar(c.Tipo == TipoCampo.Pagina ? "99" : "99", est, tam, 0, c.Props.Negrito).Sum(s => s.Largura);
                    lista.Add(new Token { T = Token.Tipo.Campo, Campo = c, Props = c.Props, Estilo = est, Largura = lar, Tamanho = tam });
                    break;
            }
        }
        return lista;
    }

    /// <summary>
    /// Returns null when the paragraph has no text run.
    /// </summary>
    private static PropsTexto? PrimeiroProps(Paragrafo p) => p.Itens.OfType<Trecho>().FirstOrDefault()?.Props;

    /// <summary>Formatação da corrida precedente (para o código de página, que herda a do trecho)</summary>
    private static PropsTexto PropsAnterior(List<Token> l, Paragrafo par)
        => l.Count > 0 ? l[^1].Props : (PrimeiroProps(par) ?? par.PropsMarca);

    /// <summary>Tamanho efetivo considerando sobrescrito/subscrito (proporção ~2/3)</summary>
    public static double TamanhoEfetivo(PropsTexto p)
        => p.Posicao != PosicaoVertical.Normal ? p.Tamanho * 0.65 : p.Tamanho;

    /// <summary>
    /// Splits text into tokens. Each '\n' or '\v' becomes a line break, each '\t' a tab, each '\f'
    /// a page break, each run of one repeated space character a space token, and everything else
    /// word tokens.
    /// </summary>
    private void AdicionarTexto(List<Token> lista, string texto, PropsTexto p, bool semQuebra)
    {
        // fonte Símbolo do Word: ASCII de 0x20–0xFF representa glifos na própria fonte
        if (Leitores.LeitoresComum.FonteSimbolo(p.Fonte)) texto = Leitores.LeitoresComum.MapearSimbolo(texto, p.Fonte);

        // Uppercasing uses pt-BR culture rules.
        if (p.Maiusculas) texto = texto.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

        // letras minúsculas do texto são exibidas em maiúsculas um pouco menores (maiúsculas versais)
        if (p.Versalete)
        {
            // Small caps splits the text into maximal runs of lowercase and non-lowercase letters
            // and recurses on each with Versalete cleared, which ends the recursion. Example:
            // "Abc" gives "A" at full size and "BC" at 80% size.
            int i0 = 0;
            // Reaching i == texto.Length flushes the last run; empty text produces no tokens.
            for (int i = 1; i <= texto.Length; i++)
                if (i == texto.Length || char.IsLower(texto[i]) != char.IsLower(texto[i0]))
                {
                    string trecho = texto[i0..i];
                    if (char.IsLower(trecho[0]))
                    {
                        var q = p.Clonar(); q.Versalete = false; q.Tamanho = p.Tamanho * 0.80;
                        AdicionarTexto(lista, trecho.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-BR")), q, semQuebra);
                    }
                    else
                    {
                        var q = p.Clonar(); q.Versalete = false;
                        AdicionarTexto(lista, trecho, q, semQuebra);
                    }
                    i0 = i;
                }
            return;
        }

        EstiloFonte est = _m.Estilo(p);
        double tam = TamanhoEfetivo(p);
        // A superscript is shifted up (negative) by a third of the nominal size and a subscript
        // down by 14%. At size 12 that is -3.96 and 1.68; Metricas adds these to ascent or
        // descent.
        double desloc = p.Posicao switch
        {
            PosicaoVertical.Sobrescrito => -p.Tamanho * 0.33,
            PosicaoVertical.Subscrito => p.Tamanho * 0.14,
            _ => 0
        };
        int a = 0;
        while (a < texto.Length)
        {
            char ch = texto[a];
            if (ch == '\n' || ch == '\v') { lista.Add(new Token { T = Token.Tipo.Quebra, Props = p }); a++; continue; }
            if (ch == '\t') { lista.Add(new Token { T = Token.Tipo.Tab, Props = p, Estilo = est, QuebraDepois = true }); a++; continue; }
            if (ch == '\f') { lista.Add(new Token { T = Token.Tipo.QuebraPagina, Props = p }); a++; continue; }
            if (ch == ' ' || ch == '\u2002' || ch == '\u2003' || ch == '\u2009' || ch == '\u3000')
            {
                int f = a;
                while (f < texto.Length && texto[f] == ch) f++;
                var t = NovoToken(Token.Tipo.Espaco, texto[a..f], p, est, tam, desloc);
                // Spaces are break points except inside the list label.
                t.QuebraDepois = !semQuebra;
                lista.Add(t);
                a = f;
                continue;
            }
            // palavra OU agrupamento de ideogramas CJK, cada um quebráveis (idem Writer)
            int fim = a;
            // A word ends at a space, tab or break character. It also ends right after a CJK
            // character, or after '-', '/', '–' or '—' that is not its first character and is
            // followed by a letter or digit. Example: "bem-vindo" gives "bem-" and "vindo", while
            // "-5" stays whole.
            do
            {
                fim++;
                char ch2 = texto[fim - 1];
                bool hifen = ch2 is '-' or '/' or '–' or '—';
                if (hifen && fim - a > 1 && fim < texto.Length && char.IsLetterOrDigit(texto[fim])
                    || IdeografiaCjk(texto[fim - 1])) break;   // separador interno ou CJK (quebráveis)
            }
            while (fim < texto.Length && !(texto[fim] is '\n' or '\v' or '\f' or ' ' or '\u2002' or '\u2003' or '\u2009' or '\u3000' or '\t'));
            bool hifenFim = texto[fim - 1] is '-' or '/' or '–' or '—'   // hífen/barra quebráveis após a 1ª letra
                         || IdeografiaCjk(texto[fim - 1]);               // e cada ideograma CJK também
            var tk = NovoToken(Token.Tipo.Texto, texto[a..fim], p, est, tam, desloc);
            // A word may break after itself only when it ended on such a separator and text
            // follows it in this run; otherwise a break comes from a following space or tab.
            tk.QuebraDepois = !semQuebra && fim < texto.Length && hifenFim;
            lista.Add(tk);
            a = fim;
        }
    }

    /// <summary>Caracteres de escrita ideográfica (CJK): cada um é uma unidade que pode quebrar linha.</summary>
    private static bool IdeografiaCjk(char c)
        => (c >= '\u2E80' && c <= '\u9FFF')        // CJK unificado, kana, bopomofo, radicais, etc.
        || (c >= '\uAC00' && c <= '\uD7AF')        // hangul
        || (c >= '\uF900' && c <= '\uFAFF');       // compatibilidade CJK

    /// <summary>
    /// Measures with the run's letter spacing and bold flag; the token width is the sum of its
    /// segment widths.
    /// </summary>
    private Token NovoToken(Token.Tipo tipo, string texto, PropsTexto p, EstiloFonte est, double tam, double desloc)
    {
        var segs = _m.Fontes.Segmentar(texto, est, tam, p.Espacamento, p.Negrito);
        return new Token
        {
            T = tipo, Texto = texto, Props = p, Estilo = est, Segmentos = segs, Tamanho = tam,
            DeslocamentoBase = desloc, Largura = segs.Sum(s => s.Largura),
        };
    }

    /// <summary>Agrupa texto + espaços seguintes (agrupamento "palavra + espaço" do Writer)</summary>
    private static (int fim, double larguraDentro, double larguraComEspacos) Grupo(List<Token> t, int i)
    {
        // Collects consecutive text, field and image tokens, stopping after the first one that
        // allows a break, then any following spaces. Example: "bem-", "vindo" gives a group of
        // just "bem-", whose QuebraDepois ends it.
        double dentro = 0, comEsp = 0;
        int j = i;
        while (j < t.Count && t[j].T is Token.Tipo.Texto or Token.Tipo.Campo or Token.Tipo.Imagem)
        {
            dentro += (t[j]).Largura;
            j++;
            if (t[j - 1].QuebraDepois) break;
        }
        // Preencher uses only the end index and inner width. Trailing spaces are then placed by
        // its Espaco case without a width check, so they may run past the limit.
        while (j < t.Count && t[j].T == Token.Tipo.Espaco) { comEsp += t[j].Largura; j++; }
        return (j, dentro, comEsp);
    }

    /// <summary>Preenche uma linha; retorna o índice do próximo token ainda não consumido.</summary>
    private int Preencher(LinhaTexto linha, List<Token> t, int i, PropsParagrafo props, double larguraArea,
                          bool primeiraLinha, out bool quebraPagina)
    {
        // x is measured from XInicio. temCoisa records whether anything is on the line yet: the
        // first group is placed even when it is too wide.
        quebraPagina = false;
        double x = 0;                              // posição na linha (relativa ao XInicio)
        double limite = linha.LarguraDisponivel;
        bool temCoisa = false;

        while (i < t.Count)
        {
            Token tk = t[i];
            switch (tk.T)
            {
                // The break token is consumed, so the next line starts after it.
                case Token.Tipo.Quebra:
                    linha.TerminaComQuebraManual = true;
                    return i + 1;
                // Consumed like a line break, but it also tells Compor to end the page part after
                // this line.
                case Token.Tipo.QuebraPagina:
                    quebraPagina = true;
                    return i + 1;
                case Token.Tipo.Tab:
                {
                    // Tab stops are measured from the margin, so the line's start offset is added
                    // to x.
                    double xAbs = linha.XInicio + x;
                    // tabulação decimal: o alinhamento decimal vale para todo o trecho até a próxima tab
                    var (pos, tipo, prench) = ProximaTab(props, xAbs, primeiraLinha, larguraArea);
                    // Right, center and decimal stops need the width of the text up to the next
                    // tab or break; for decimal stops this counts only up to the separator.
                    double larAteFim = 0;
                    if (tipo is TipoTabulacao.Centro or TipoTabulacao.Direita or TipoTabulacao.Decimal)
                        larAteFim = LarguraAteProximaTab(t, i + 1, tipo == TipoTabulacao.Decimal);
                    // Example: a right stop at 200 with 50 of following text gives 150, and a
                    // center stop gives 175.
                    double alvo = tipo switch
                    {
                        TipoTabulacao.Centro => pos - larAteFim / 2,
                        TipoTabulacao.Direita or TipoTabulacao.Decimal => pos - larAteFim,
                        _ => pos
                    };
                    // Text wider than the room before the stop makes the tab zero-width instead of
                    // moving left.
                    alvo = Math.Max(alvo, xAbs);              // nunca retrocede
                    // A left stop beyond the room (0.5 tolerance) on a non-empty line ends the
                    // line and leaves the tab for the next one. Other stop types are placed even
                    // past the limit.
                    if (alvo - linha.XInicio > limite + 0.5 && temCoisa && tipo == TipoTabulacao.Esquerda) return i;
                    // The tab item fills the gap to the target and carries the leader character.
                    var itTab = new ItemTab { X = x, Largura = Math.Max(0, alvo - xAbs), Preenchimento = prench,
                        Props = tk.Props, Estilo = tk.Estilo ?? _m.Estilo(tk.Props) };
                    linha.Itens.Add(itTab);
                    x += itTab.Largura;
                    temCoisa = true;
                    i++;
                    break;
                }
                // Space tokens are placed without checking the limit.
                case Token.Tipo.Espaco:
                    Adicionar(linha, tk, ref x);
                    i++;
                    break;
                default:
                {
                    var (fim, dentro, comEsp) = Grupo(t, i);
                    // tokens do grupo até o primeiro espaço
                    int j2 = i;
                    while (j2 < fim && t[j2].T != Token.Tipo.Espaco) j2++;
                    // A group that fits within 0.01, or lands on an empty line, is placed;
                    // anything else ends the line, and the group starts the next one.
                    if (x + dentro <= limite + 0.01 || !temCoisa)
                    {
                        // Only a group too wide for an empty line is split inside a word.
                        if (x + dentro > limite + 0.01 && !temCoisa)
                        {
                            // palavra maior que a linha: quebra no meio
                            return QuebrarForcado(linha, t, i, j2, ref x, limite);
                        }
                        // Because Grupo places spaces after the text tokens, j2 is the end of the
                        // group's non-space part.
                        for (int k = i; k < j2; k++) Adicionar(linha, t[k], ref x);
                        temCoisa = true;
                        i = j2;
                    }
                    else return i;                                  // não cabe: fecha a linha
                    break;
                }
            }
        }
        // Reached when the tokens run out before the line fills.
        return i;
    }

    /// <summary>Quebra o token de texto na fronteira de caractere que ainda cabe (linha vazia não cabe a palavra inteira)</summary>
    private int QuebrarForcado(LinhaTexto linha, List<Token> t, int i, int fim, ref double x, double lim)
    {
        // Tokens that are not text, or that still fit, are placed whole. The first text token that
        // overflows is cut to its longest prefix that fits, and the method returns right after the
        // cut. Any later tokens of the group go to the next line.
        for (int k = i; k < fim; k++)
        {
            Token tk = t[k];
            if (tk.T != Token.Tipo.Texto || x + tk.Largura <= lim)
            {
                Adicionar(linha, tk, ref x);
                continue;
            }
            // n holds the longest prefix length measured to fit; a prefix that does not fit stops
            // the search only once some prefix has fit.
            int n = 0;
            var est = tk.Estilo!;
            for (int q = 1; q <= tk.Texto.Length; q++)
            {
                // Skipping low surrogates keeps every cut off the middle of a surrogate pair.
                if (q < tk.Texto.Length && char.IsLowSurrogate(tk.Texto[q])) continue;
                // Each candidate prefix is segmented and measured again, so cost grows with the
                // square of the word length.
                if (x + _m.Fontes.Segmentar(tk.Texto[..q], est, tk.Tamanho, tk.Props.Espacamento, tk.Props.Negrito).Sum(s => s.Largura) > lim && n > 0) break;
                n = q;
            }
            // When nothing fits, one character (or one surrogate pair) is still placed, so every
            // call makes progress.
            if (n == 0) n = Math.Min(tk.Texto.Length, char.IsHighSurrogate(tk.Texto[0]) ? 2 : 1);
            var parte = NovoToken(Token.Tipo.Texto, tk.Texto[..n], tk.Props, est, tk.Tamanho, tk.DeslocamentoBase);
            Adicionar(linha, parte, ref x);
            if (n < tk.Texto.Length)
            {
                var resto = NovoToken(Token.Tipo.Texto, tk.Texto[n..], tk.Props, est, tk.Tamanho, tk.DeslocamentoBase);
                resto.QuebraDepois = tk.QuebraDepois;
                // The remainder replaces the token in the shared list and keeps its break-after
                // flag, so the next line resumes from it.
                t[k] = resto;
                return k;                                   // resto volta para a próxima linha
            }
            return k + 1;
        }
        // Reached only when every token up to fim was placed whole.
        return fim;
    }

    /// <summary>
    /// Each segment becomes one item at the running x, which advances by its width. Tabs and breaks
    /// add nothing here, since tabs are placed by Preencher.
    /// </summary>
    private void Adicionar(LinhaTexto linha, Token tk, ref double x)
    {
        switch (tk.T)
        {
            case Token.Tipo.Texto:
            case Token.Tipo.Espaco:
                foreach (Segmento s in tk.Segmentos)
                {
                    linha.Itens.Add(new ItemTexto
                    {
                        X = x, Largura = s.Largura, Seg = s, Props = tk.Props, Estilo = tk.Estilo!,
                        Tamanho = tk.Tamanho, DeslocamentoBase = tk.DeslocamentoBase,
                        EhEspaco = tk.T == Token.Tipo.Espaco, Espacamento = tk.Props.Espacamento
                    });
                    x += s.Largura;
                }
                break;
            case Token.Tipo.Imagem:
                linha.Itens.Add(new ItemImagem { X = x, Largura = tk.Imagem!.Largura, Imagem = tk.Imagem, AlturaImg = tk.Imagem.Altura });
                x += tk.Imagem.Largura;
                break;
            case Token.Tipo.Campo:
                linha.Itens.Add(new ItemCampo { X = x, Largura = tk.Largura, Campo = tk.Campo!, Estilo = tk.Estilo!, Tamanho = tk.Tamanho });
                x += tk.Largura;
                break;
        }
    }

    /// <summary>
    /// Sums widths up to the next tab or break. For a decimal stop it adds only the share of the
    /// first text token before its first ',' or '.', in proportion to character count. Example:
    /// "12,50" 30 wide gives 30 × 2 / 5 = 12.
    /// </summary>
    private static double LarguraAteProximaTab(List<Token> t, int i, bool decimalTab)
    {
        double larg = 0;
        for (; i < t.Count; i++)
        {
            Token tk = t[i];
            if (tk.T is Token.Tipo.Tab or Token.Tipo.Quebra or Token.Tipo.QuebraPagina) break;
            if (decimalTab && tk.T == Token.Tipo.Texto)
            {
                int p = tk.Texto.IndexOfAny(new[] { ',', '.' });
                if (p >= 0)
                {
                    larg += tk.Largura * p / Math.Max(1, tk.Texto.Length);
                    break;
                }
            }
            larg += tk.Largura;
        }
        return larg;
    }

    /// <summary>Devolve a posição alvo (relativa à margem), o tipo de tabulação e o preenchimento da próxima tab</summary>
    private (double pos, TipoTabulacao tipo, char prench) ProximaTab(PropsParagrafo p, double x, bool primeiraLinha, double larguraArea)
    {
        // Picks the first defined stop more than 0.5 beyond x, in ascending position. On the first
        // line of a hanging indent, the left indent acts as an extra left stop when it comes
        // before that stop.
        foreach (Tabulacao tb in p.Tabulacoes.OrderBy(t => t.Posicao))
            if (tb.Posicao > x + 0.5)
            {
                if (primeiraLinha && p.RecuoPrimeiraLinha < 0 && p.RecuoEsquerdo > x + 0.5 && p.RecuoEsquerdo < tb.Posicao)
                    return (p.RecuoEsquerdo, TipoTabulacao.Esquerda, '\0');
                return (tb.Posicao, tb.Tipo, tb.Preenchimento);
            }
        // 1ª linha com recuo à esquerda maior depois: "tab" que alinha com o recuo
        if (primeiraLinha && p.RecuoPrimeiraLinha < 0 && p.RecuoEsquerdo > x + 0.5)
            return (p.RecuoEsquerdo, TipoTabulacao.Esquerda, '\0');
        // tabulações padrão (36 pt quando não definidas)
        double def = _m.TabulacaoPadrao > 1 ? _m.TabulacaoPadrao : 36;
        // Default stops are the multiples of def strictly beyond x; the 1e-6 keeps x on a multiple
        // from matching itself. With def 36, x 0 gives 36, and both x 36 and x 40 give 72.
        double pos2 = (Math.Floor(x / def + 1e-6) + 1) * def;
        return (pos2, TipoTabulacao.Esquerda, '\0');
    }

    /// <summary>Ascendente e alturas da linha; espaçamento entre linhas conforme a regra do parágrafo.</summary>
    private void Metricas(LinhaTexto l, Paragrafo par)
    {
        // Text uses its nominal size, not the reduced effective size. A superscript's upward shift
        // raises the ascent, a subscript's shift deepens the descent, and images add their height
        // to the ascent only.
        double asc = 0, desc = 0;
        bool algoTexto = false;
        foreach (ItemLinha it in l.Itens)
        {
            switch (it)
            {
                case ItemTexto txt:
                    var f = txt.Estilo.Face;
                    double tam = txt.Props.Tamanho;
                    double ascTam = f.AscendenteWord(tam);
                    double altTam = f.AlturaLinhaWord(tam);
                    asc = Math.Max(asc, ascTam - Math.Min(0, txt.DeslocamentoBase));
                    desc = Math.Max(desc, altTam - ascTam + Math.Max(0, txt.DeslocamentoBase));
                    algoTexto = true;
                    break;
                case ItemTab tb:
                    var ft = tb.Estilo.Face;
                    double asct = ft.AscendenteWord(tb.Props.Tamanho);
                    asc = Math.Max(asc, asct);
                    desc = Math.Max(desc, ft.AlturaLinhaWord(tb.Props.Tamanho) - asct);
                    break;
                case ItemCampo ic:
                    var fc = ic.Estilo.Face;
                    double ascC = fc.AscendenteWord(ic.Campo.Props.Tamanho);
                    asc = Math.Max(asc, ascC);
                    desc = Math.Max(desc, fc.AlturaLinhaWord(ic.Campo.Props.Tamanho) - ascC);
                    algoTexto = true;
                    break;
                case ItemImagem im:
                    asc = Math.Max(asc, im.AlturaImg);
                    break;
            }
        }
        // linha vazia: usa a fonte da marca (a do parágrafo) para a altura
        if (!algoTexto)
        {
            // A line with no text or field takes its descent from the mark font. It also takes its
            // ascent only when it is empty or holds only tabs, so an image line keeps the image
            // height.
            PropsTexto pm = par.PropsMarca;
            EstiloFonte em = _m.Estilo(pm);
            double ascM = em.Face.AscendenteWord(pm.Tamanho);
            double altM = em.Face.AlturaLinhaWord(pm.Tamanho);
            if (l.Itens.Count == 0 || l.Itens.All(i => i is ItemTab)) asc = Math.Max(asc, ascM);
            desc = Math.Max(desc, altM - ascM);
        }
        l.Ascendente = asc;
        l.Descendente = desc;
        double nat = asc + desc;     // altura natural da linha
        PropsParagrafo pp = par.Props;
        switch (pp.RegraEntrelinha)
        {
            // An exact height can clip a tall line. When it leaves extra room, the baseline rises
            // by 20% of that room. Example: ascent 11, descent 3 and height 20 give a base of
            // 15.8, with 4.8 of the 6 extra points above the text.
            case RegraEntrelinha.Exata:
                l.Altura = pp.Entrelinha > 0 ? pp.Entrelinha : nat;
                l.Base = l.Altura - desc;
                if (l.Altura >= nat) l.Base = l.Altura - desc - (l.Altura - nat) * 0.2;
                break;
            // The line height is the larger of the natural height and the set height, and the
            // extra room goes above the text.
            case RegraEntrelinha.NoMinimo:
                l.Altura = Math.Max(nat, pp.Entrelinha);
                l.Base = l.Altura - desc;
                break;
            // Entrelinha is a multiplier here, taken as 1 when not positive. Example: natural 14 ×
            // 1.5 gives 21. Lines without text or a field keep their natural height unless they
            // are completely empty.
            default:
                double fator = pp.Entrelinha > 0 ? pp.Entrelinha : 1.0;
                l.Altura = algoTexto ? nat * fator : nat;
                if (algoTexto == false && l.Itens.Count == 0) l.Altura = nat * fator;
                l.Base = l.Altura - desc;
                break;
        }
    }
}
