using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvibex.Core.Documentos.Leitores;

// ---------------------------------------------------------------------------
// RTF — tokenizador em árvore de grupos e estruturas de estado do interpretador
// (caractere, parágrafo, tabela, fontes, estilos, listas e seção).
// ---------------------------------------------------------------------------

/// <summary>Tokenizador de RTF em árvore de grupos.</summary>
internal static class AnalisadorRtf
{

    /// <summary>Aninhamento de grupos acima disto é arquivo malformado/malicioso.</summary>
    public const int ProfundidadeMaxima = 400;


    /// <summary>Tokeniza o RTF em uma árvore {raiz}. Grupo ausente (EOF sem '}') marca incompleto.</summary>
    public static GrupoRtf Analisar(byte[] d, out bool incompleto)
    {
        // ancorado no {\rtf logo depois do BOM/espaços
        int p = 0;
        // A UTF-8 byte order mark is skipped before the header is checked.
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF)
        {
            p = 3;
        }

        // Leading spaces, CR, LF, tab and NUL bytes are tolerated before the header.
        while (p < d.Length && (d[p] == ' ' || d[p] == '\r' || d[p] == '\n' || d[p] == '\t' || d[p] == 0))
        {
            p++;
        }

        // Only the five bytes {\rtf are required. Whatever follows, such as the version digit, is
        // tokenized as a normal control word.
        if (p + 5 > d.Length || d[p] != (byte)'{' || d[p + 1] != (byte)'\\' || d[p + 2] != (byte)'r' || d[p + 3] != (byte)'t' || d[p + 4] != (byte)'f')
        {
            throw LeitoresComum.Erro("Arquivo RTF inválido: cabeçalho {\\rtf ausente.", null);
        }

        // The root node stands for the outer {\rtf group itself. The word rtf and its version
        // become its first items, and the root's '}' is the one that ends the scan.
        p++; // pula '{', já validada a palavra rtf

        var raiz = new GrupoRtf();
        var pilha = new Stack<GrupoRtf>();
        GrupoRtf atual = raiz;
        incompleto = false;
        int n = d.Length;
        bool fim = false;

        while (p < n && !fim)
        {
            byte b = d[p];
            switch (b)
            {
                case (byte)'{':
                    // The check runs before the push. pilha holds the ancestors of atual, so at
                    // most 400 groups nest inside the root before an exception is thrown.
                    if (pilha.Count >= ProfundidadeMaxima)
                    {
                        throw LeitoresComum.Erro("Arquivo RTF inválido: aninhamento de grupos excessivo.", null);
                    }

                    var g = new GrupoRtf();
                    atual.Itens.Add(g);
                    pilha.Push(atual);
                    atual = g;
                    p++;
                    break;

                case (byte)'}':
                    p++;
                    // An empty stack means this brace closes the root. Bytes after it are never
                    // read.
                    if (pilha.Count == 0)
                    {
                        // fechou a raiz: ignora o resto
                        fim = true;
                    }
                    else
                    {
                        atual = pilha.Pop();
                    }

                    break;

                case (byte)'\r':
                case (byte)'\n':
                    p++; // CR/LF puros do arquivo não valem nada
                    break;

                case (byte)'\\':
                    p = LerControle(d, p, atual);
                    break;

                default:
                    // corrida de texto: até fim ou próximo delimitador (CR/LF encerram a corrida)
                    int ini = p;
                    // The run stops at every delimiter, so CR/LF split the text into separate
                    // TextoRtf nodes. Only offsets into d are stored, and decoding is left to the
                    // interpreter.
                    while (p < n && d[p] != '\\' && d[p] != '{' && d[p] != '}' && d[p] != '\r' && d[p] != '\n')
                    {
                        p++;
                    }

                    atual.Itens.Add(new TextoRtf { Inicio = ini, Tam = p - ini });
                    break;
            }
        }

        // If the input runs out while groups are still open, the tree built so far is still
        // returned, with its unclosed groups, and the caller is told through incompleto.
        if (!fim)
        {
            incompleto = true;
        }

        return raiz;
    }

    private static bool Letra(byte b) => b >= 'a' && b <= 'z' || b >= 'A' && b <= 'Z';

    private static int Hex(byte b)
    {
        if (b >= '0' && b <= '9')
        {
            return b - '0';
        }

        if (b >= 'a' && b <= 'f')
        {
            return b - 'a' + 10;
        }

        if (b >= 'A' && b <= 'F')
        {
            return b - 'A' + 10;
        }

        return -1;
    }

    /// <summary>Lê um controle começando em d[p] == '\'. Retorna a posição depois dele.</summary>
    private static int LerControle(byte[] d, int p, GrupoRtf atual)
    {
        int n = d.Length;
        p++; // pula a barra
        // A backslash as the final byte is dropped without adding any node.
        if (p >= n)
        {
            return p;
        }

        byte b = d[p];
        if (Letra(b))
        {
            int ini = p;
            // Names are capped at 32 letters. Any letters after that are read on the next pass as
            // text, not as part of this word.
            while (p < n && Letra(d[p]) && p - ini < 32)
            {
                p++;
            }

            string nome = System.Text.Encoding.ASCII.GetString(d, ini, p - ini);
            var w = new PalavraRtf { Nome = nome };
            if (p < n && (d[p] == '-' || d[p] >= '0' && d[p] <= '9'))
            {
                bool neg = d[p] == '-';
                if (neg)
                {
                    p++;
                }

                // acumula em long para saturar em ±2147483647 em vez de envolver em 2³²
                long acc = 0;
                int dig = 0;
                while (p < n && d[p] >= '0' && d[p] <= '9')
                {
                    // Twelve digits stay below 10^12, so acc never overflows long. The loop still
                    // advances p so that extra digits never leak into the text.
                    if (dig < 12)
                    {
                        acc = acc * 10 + (d[p] - '0');
                    }

                    dig++;
                    p++;
                }

                if (neg)
                {
                    acc = -acc;
                }

                // A lone '-' with no digits leaves TemParam false and Param 0, and the '-' has
                // already been consumed.
                w.TemParam = dig > 0;
                // Digits past the twelfth are consumed but not added, so the value is clamped
                // rather than wrapped. For example, \fs99999999999999 yields 2147483647, and
                // \li-5000000000 yields int.MinValue.
                w.Param = (int)Math.Clamp(acc, int.MinValue, int.MaxValue);
            }

            // Only one space is swallowed as the delimiter. A second space stays in the stream and
            // starts a text run.
            if (p < n && d[p] == ' ')
            {
                p++; // o espaço delimitador some
            }

            // \bin without a number is kept as an ordinary word, and the bytes that follow are
            // tokenized normally.
            if (nome == "bin" && w.TemParam)
            {
                // bytes brutos logo a seguir (\binN): pula o payload inteiro sem
                // interpretar como tokens; a leitura continua após os bytes.
                int sz = (int)Math.Clamp((long)w.Param, 0, n - p);
                atual.Itens.Add(new BinRtf { Inicio = p, Tam = sz });
                return p + sz;
            }

            atual.Itens.Add(w);
            return p;
        }

        if (b == '\'')
        {
            // \'hh caractere hex
            if (p + 2 >= n)
            {
                return n;
            }

            int h = Hex(d[p + 1]);
            int k = Hex(d[p + 2]);
            if (h >= 0 && k >= 0)
            {
                // Two hex digits combine high nibble first. For example, \'e9 becomes byte 0xE9
                // with no charset decoding here.
                atual.Itens.Add(new HexRtf { B = (byte)((h << 4) | k) });
                return p + 3;
            }

            // With bad hex, only the backslash and the apostrophe are consumed. The two following
            // bytes are reread as ordinary input.
            return p + 1;
        }

        // A backslash followed by a raw CR or LF is treated as a paragraph break, unlike bare
        // CR/LF, which the main loop discards.
        if (b == '\r' || b == '\n')
        {
            // quebra de linha literal após a barra == \par
            atual.Itens.Add(new PalavraRtf { Nome = "par" });
            return p + 1;
        }

        // símbolo isolado: \~ \_ \- e caracteres escapados
        atual.Itens.Add(new SimboloRtf { C = (char)b });
        return p + 1;
    }
}

/// <summary>Bloco de <c>\binN</c>: payload arbitrário que pula a análise de tokens.</summary>
internal sealed class BinRtf : NoRtf
{

    /// <summary>Offset dos bytes no arquivo original.</summary>
    public int Inicio;

    /// <summary>Tamanho do payload em bytes.</summary>
    public int Tam;
}


// ---------------------------------------------------------------------------
// Estado do interpretador: propriedades de caractere, parágrafo, tabela e seção,
// cada uma com cópia (Clonar) para salvar/restaurar ao entrar e sair de grupos.
// ---------------------------------------------------------------------------

internal sealed class CarRtf
{

    /// <summary>Índice na fonttbl; -1 = herda o padrão do documento.</summary>
    public int F = -1;

    /// <summary>Tamanho em meios-pontos (24 = 12pt).</summary>
    public int Fs = 24;

    /// <summary>
    /// A memberwise copy suffices here because every field is a value type or a string.
    /// </summary>
    public CarRtf Clonar() => (CarRtf)MemberwiseClone();
    public bool B, I, Ul, Strike, Caps, Scaps, V, Excluido;
    public int Hl = -1, Cb = -1, Cf;
    public PosicaoVertical Pos;
    public double Esp;
    public string Link;
}

/// <summary>Propriedades de parágrafo vigentes no controle.</summary>
internal sealed class ParRtf
{

    /// <summary>Alinhamento inicial.</summary>
    public Alinhamento Al;

    /// <summary>Recuos em twips: esquerda, direita e primeira linha.</summary>
    public int Li, Ri, Fi;

    /// <summary>Espaçamentos em twips.</summary>
    public int Sb, Sa, Sl;

    /// <summary>TRUE se o espaçamento é múltiplo do tamanho do caractere.</summary>
    public bool SlMult;

    /// <summary>Flags de paginação.</summary>
    public bool KeepN, Keep, PageBB, Viuvas, Contextual;

    /// <summary>Tipo de tabulação vigente no parágrafo.</summary>
    public TipoTabulacao TabTipo;

    /// <summary>Líder vigente no parágrafo.</summary>
    public char TabLider;

    /// <summary>Parágrafo dentro de tabela (\intbl).</summary>
    public bool InTbl;

    public List<Tabulacao> Tabs = new List<Tabulacao>();
    public Bordas Bordas;
    public int Shading;
    public int Cbpat = -1, Cfpat = -1;
    public int Itap, Ls, Ilvl;
    public int S;
    public PnRtf Pn;

    /// <summary>deep-copy para snapshot em \s</summary>
    public ParRtf Clonar()
    {
        // Tabs gets a new list and Bordas is cloned, so changes inside a group do not alter the
        // saved copy. The Tabulacao items and Pn are shared by reference.
        var p = (ParRtf)MemberwiseClone();
        p.Tabs = new List<Tabulacao>(Tabs);
        p.Bordas = Bordas?.Clonar();
        return p;
    }
}

/// <summary>\*\pn antigo: marcador de lista do parágrafo.</summary>
internal sealed class PnRtf
{
    public int Nivel;
    public string Tipo = "dec";
    public int Inicio = 1;
    public int Fonte = -1;
    public string Antes = "", Depois = "";
}

internal sealed class EstadoRtf
{

    /// <summary>Alvo das bordas sendo montadas.</summary>
    public AlvoBordaRtf Alvo;

    public CarRtf Car = new CarRtf();

    public ParRtf Par = new ParRtf();

    /// <summary>chars de fallback após \u (\ucN)</summary>
    public int Uc = 1;

    /// <summary>deep-copy para snapshot em \s</summary>
    public EstadoRtf Clonar() => new EstadoRtf { Car = Car.Clonar(), Par = Par.Clonar(), Uc = Uc, Alvo = Alvo };
}

/// <summary>Definição de célula da linha de tabela.</summary>
internal sealed class DefCelRtf
{

    /// <summary>Fronteira direita da célula em twips.</summary>
    public int Direita;

    /// <summary>Houve ao menos uma borda na definição.</summary>
    public bool TemBordas;
    public Bordas Bordas = new Bordas();
    public int Cbpat = -1, Cfpat = -1;
    public int Shd;
    public bool Mgf, Mrg, VMgf, VMrg;
    public AlinhamentoVertical Va;

    /// <summary>deep-copy para o pendente da linha</summary>
    public DefCelRtf Clonar()
    {
        // Bordas is cloned, so a finished cell does not share borders with the next pending cell.
        var c = (DefCelRtf)MemberwiseClone();
        c.Bordas = Bordas.Clonar();
        return c;
    }
}

/// <summary>Acumuladores da definição de linha: células completas + célula aberta + props da linha.</summary>
internal sealed class DefLinhaRtf
{
    public int TrLeft, Rh;
    public int TrGaph = 108;
    public Bordas TabBordas = new Bordas();

    /// <summary>margens internas opcionais</summary>
    public int? PadL, PadR, PadT, PadB;

    /// <summary>definições de célula fechadas</summary>
    public List<DefCelRtf> Cels = new List<DefCelRtf>();

    /// <summary>célula em montagem</summary>
    public DefCelRtf Pend = new DefCelRtf();

    /// <summary>Flags da linha: cabeçalho e manter junta.</summary>
    public bool Hdr, Keep;
    public Alinhamento Al;

    /// <summary>deep-copy para a pilha de grupos e o seed da próxima def</summary>
    public DefLinhaRtf Clonar()
    {
        var d = (DefLinhaRtf)MemberwiseClone();
        d.TabBordas = TabBordas.Clonar();
        // Each cell definition is cloned, so later edits to one row's cells stay out of the saved
        // definition.
        d.Cels = Cels.
                Select(x => x.
                Clonar()).
                ToList();
        d.Pend = Pend.Clonar();
        return d;
    }
}

/// <summary>
/// Construtor da história RTF: parágrafo atual, blocos e tabela aberta
/// (linhas, células da linha e célula atual).
/// </summary>
internal sealed class HistoriaRtf
{
    public Paragrafo Par;
    public List<Bloco> Blocos = new List<Bloco>();
    public bool QuebraPendente, EmTabela;
    public string Rotulo;
    public PropsTexto PropsRotulo;

    /// <summary>linhas da tabela aberta: células + definição (bordas/sombreamento)</summary>
    public List<(List<CelulaTabela> Cels, DefLinhaRtf Def)> Linhas = new List<(List<CelulaTabela> Cels, DefLinhaRtf Def)>();

    public List<CelulaTabela> CelsLinha = new List<CelulaTabela>();
    public List<Bloco> CelulaAtual = new List<Bloco>();

    /// <summary>Definição acumulada para a próxima linha.</summary>
    public DefLinhaRtf Def = new DefLinhaRtf();
}

internal sealed class FonteRtf
{
    public int Cp;
    public int Charset = -1;
    public string Nome = "";
}

internal sealed class EstiloRtf
{
    public int Num;
    public bool Caractere;
    public int? Base;
    public string Nome = "";
    public List<PalavraRtf> Palavras = new List<PalavraRtf>();
}

internal sealed class NivelRtf
{
    public int Nfc;
    public int Seguir;
    public bool Legal, NaoReiniciar;
    public int Inicio = 1;
    public string Texto = "";
    public List<PalavraRtf> Props = new List<PalavraRtf>();
}

internal sealed class ListaRtf
{
    public int Id;
    public List<NivelRtf> Niveis = new List<NivelRtf>();
}

/// <summary>Geometria da seção corrente: tamanho de página, margens, posições no topo/pé e flags.</summary>
internal sealed class SecaoRtfProps
{
    /// <summary>
    /// The default size is in twips: 12240 x 15840 at 1440 per inch is 8.5 x 11 inches.
    /// </summary>
    public int W = 12240, H = 15840;
    /// <summary>
    /// The margins are 1800 twips = 1.25 in left and right, and 1440 = 1 in top and bottom.
    /// </summary>
    public int ML = 1800, MR = 1800, MT = 1440, MB = 1440;
    /// <summary>
    /// The header and footer sit 720 twips = 0.5 in from the page edge.
    /// </summary>
    public int HdrY = 720, FtrY = 720;
    public bool Paisagem;
    public bool TituloPg;
    public bool PgnRestart;

    /// <summary>Sem quebra entre esta e a seção anterior (\sbknone).</summary>
    public bool SemQuebra;
    public int PgnStart = 1;
    public SecaoRtfProps Clonar() => (SecaoRtfProps)MemberwiseClone();
}
