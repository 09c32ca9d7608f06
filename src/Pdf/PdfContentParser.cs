using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>Operação de um content stream: operadores + operandos (já convertidos em objetos PdF).</summary>
public sealed class PdfContentOperation
{
    public string Operator { get; }
    public IReadOnlyList<PdfObject> Operands { get; }

    /// <summary>Para o operador <c>BI</c>: o dicionário da imagem embutida entre <c>BI</c> e <c>ID</c>.</summary>
    public PdfDictionary? InlineImageDictionary { get; init; }

    /// <summary>Para o operador <c>BI</c>: os dados crus da imagem entre <c>ID</c> e <c>EI</c>.</summary>
    public byte[]? InlineImageData { get; init; }

    /// <summary>Posição (no stream de conteúdo decodificado) onde a operação começa — para localizar o
    /// ponto certo da inserção durante uma edição textual.</summary>
    public long Offset { get; init; }

    public PdfContentOperation(string op, IReadOnlyList<PdfObject> operands)
    {
        Operator = op;
        Operands = operands;
    }
}

/// <summary>Lexer exposto sobre um buffer de conteúdo — usa o lexer/parser de objetos (operadores viram
/// <see cref="PdfOperatorToken"/>).</summary>
public sealed class PdfContentLexer
{
    internal readonly PdfLexer L;

    public PdfContentLexer(byte[] content)
    {
        L = new PdfLexer(new ArraySource(content), 0);
    }

    public long Position { get => L.Pos; set => L.Seek(value); }
}

public static class PdfContentParser
{
    /// <summary>Parseia operações de um content stream. Referências indiretas ficam desligadas:
    /// ‘1 0 R’ no texto não é uma referência indireta de verdade.</summary>
    public static IEnumerable<PdfContentOperation> Parse(byte[] content) => Parse(content, null);

    // Um content stream "normal" tem centenas/milhares de operadores. Cap em 10.000 operandos por
    // operador impede que um stream malicioso cheio de operandos sem operador faça o List<PdfObject>
    // crescer indefinidamente e estourar a memória.
    private const int MaxOperandos = 10_000;

    /// <summary>Parseia um content stream.</summary>
    /// <remarks>Chaves <c>{</c>/<c>}</c> e <c>]</c>/<c>&gt;&gt;</c> órfãos são ignorados, e operandos além do
    /// limite são descartados. Se o parser de objetos rejeita um operando, <paramref name="aoFalhar"/>
    /// registra a ocorrência e o parse termina.</remarks>
    public static IEnumerable<PdfContentOperation> Parse(byte[] content, Action? aoFalhar)
    {
        var lx = new PdfContentLexer(content).L;
        // Disabling references keeps "1 0 R" from being read as an indirect reference; R becomes a
        // plain operator.
        var parser = new PdfParser(lx, null) { AllowReferences = false };
        var operandos = new List<PdfObject>();
        long inicio = 0;

        while (true)
        {
            var t = lx.Next();
            if (t.Kind == TokKind.Eof) break;

            // true/false/null arrive as keywords but are operand values, not operators.
            if (t.Kind == TokKind.Keyword &&
                t.Text is not ("true" or "false" or "null"))
            {
                if (t.Text == "BI")
                {
                    // Imagem embutida: os bytes crus entre ID e EI não podem virar operandos.
                    PdfContentOperation? bi;
                    try
                    {
                        bi = LerImagemEmbutida(lx, parser, content, t.Pos);
                    }
                    catch (PdfException)
                    {
                        aoFalhar?.Invoke();
                        yield break;
                    }
                    // Operands accumulated before BI do not belong to the image and are discarded.
                    operandos.Clear();
                    if (bi is not null)
                        yield return bi;
                    continue;
                }

                if (t.Text is "{" or "}")
                {
                    // Chaves de função PostScript não são operadores de conteúdo.
                    continue;
                }

                // ToArray copies the operands because the list is reused on the next operator.
                yield return new PdfContentOperation(t.Text, operandos.ToArray()) { Offset = operandos.Count > 0 ? inicio : t.Pos };
                operandos.Clear();
                continue;
            }

            // `]`/`>>` órfãos são ignorados.
            if (t.Kind is TokKind.ArrayEnd or TokKind.DictEnd)
                continue;

            PdfObject obj;
            try
            {
                obj = parser.ParseFrom(t, 0);
            }
            catch (PdfException)
            {
                // Operando malformado: avisa quem chamou e encerra o parse.
                aoFalhar?.Invoke();
                // The stream ends at the first malformed operand; operations already yielded stay
                // valid.
                yield break;
            }

            // Operator tokens returned by the object parser are not operands and are dropped.
            if (obj is PdfOperatorToken) continue;
            // Once the cap is reached further operands are silently discarded; parsing continues
            // until the next operator.
            if (operandos.Count == 0) inicio = t.Pos;
            if (operandos.Count < MaxOperandos) operandos.Add(obj);
        }
    }

    /// <summary>Consome uma imagem embutida e devolve a operação <c>BI</c> já com os dados separados.</summary>
    /// <remarks>Lê os pares chave/valor do dicionário até o <c>ID</c>, acha o fim dos dados (ver
    /// <see cref="AcharEI"/>) e posiciona o lexer depois do <c>EI</c>. Devolve <c>null</c> se o stream
    /// acaba antes do <c>ID</c>.</remarks>
    private static PdfContentOperation? LerImagemEmbutida(PdfLexer lx, PdfParser parser, byte[] c, long posBI)
    {
        var dict = new PdfDictionary();
        while (true)
        {
            var k = lx.Next();
            if (k.Kind == TokKind.Eof) return null;
            if (k.IsKeyword("ID")) break;
            if (k.Kind != TokKind.Name) continue;

            var v = lx.Next();
            if (v.IsKeyword("ID")) break; // chave sem valor — fim do dicionário
            var obj = parser.ParseFrom(v, 0);
            if (obj is not PdfNull and not PdfOperatorToken) dict.Set(k.Text, obj);
        }

        // `ID` é seguido de UM byte de espaço; os dados começam logo depois.
        var ini = lx.Pos;
        // Only one whitespace byte is skipped: any further whitespace belongs to the binary data.
        if (ini < c.Length && PdfLexer.IsWhite(c[ini])) ini++;

        // The data span runs from just after ID to the start of the whitespace before EI, so that
        // whitespace is excluded from the image bytes.
        var fim = AcharEI(c, ini, dict);
        // Math.Max guards the case where the EI index lies before ini, giving empty data instead
        // of a negative length.
        var data = c.AsSpan((int)ini, (int)Math.Max(0, fim - ini)).ToArray();

        // Pula os espaços antes do `EI` e o próprio `EI`.
        var cont = fim;
        while (cont < c.Length && PdfLexer.IsWhite(c[cont])) cont++;
        // EI is consumed only when actually present; at end of text the lexer simply resumes at
        // fim.
        if (cont + 1 < c.Length && c[cont] == (byte)'E' && c[cont + 1] == (byte)'I') cont += 2;
        lx.Seek(cont);

        return new PdfContentOperation("BI", Array.Empty<PdfObject>())
        {
            InlineImageDictionary = dict,
            InlineImageData = data,
            Offset = posBI,
        };
    }

    /// <summary>Tamanho dos dados de uma imagem inline SEM filtros, pelo próprio dicionário;
    /// &lt;0 quando impossível afirmar.</summary>
    /// <returns>&lt;0 quando há filtro ou largura/altura ausente ou inválida.</returns>
    private static long TamanhoEsperado(PdfDictionary d)
    {
        // With a filter the encoded size cannot be derived from W/H, so the caller must use
        // another strategy.
        if (d.ContainsKey("F") || d.ContainsKey("Filter")) return -1;
        var w = d["W"] ?? d["Width"];
        long wl = w is PdfInteger iw ? iw.Value : -1;
        var h = d["H"] ?? d["Height"];
        long hl = h is PdfInteger ih ? ih.Value : -1;
        if (wl <= 0 || hl <= 0) return -1;
        var im = d["IM"] ?? d["ImageMask"];
        bool mask = im is PdfBoolean pb && pb.Value;
        // ImageMask sempre tem 1 bit por amostra e uma só componente.
        long bpc = mask ? 1 : (d["BPC"] ?? d["BitsPerComponent"]) is PdfInteger ib ? ib.Value : 8;
        var cs = d["CS"] ?? d["ColorSpace"];
        int n = !mask && cs is PdfName csn ? csn.Value switch
        {
            "RGB" or "DeviceRGB" or "CalRGB" => 3,
            "CMYK" or "DeviceCMYK" => 4,
            _ => 1,
        } : 1;
        // Each row is padded to a whole byte before multiplying by the height, e.g. W=10, 1
        // component, BPC=1: (10+7)/8 = 2 bytes per row, H=5 gives 10.
        return (wl * n * bpc + 7) / 8 * hl;
    }

    /// <summary>Acha o fim do fluxo de imagem: pelo <c>/L</c>, se ele aponta para um <c>EI</c> válido; senão
    /// pelo tamanho calculado do dicionário; senão na primeira candidata seguida de operador real.</summary>
    /// <returns>O índice do início do <c>EI</c>, já recuado sobre o espaço que o precede. Havendo candidatas
    /// sem operador depois, a primeira delas; não havendo nenhuma, o fim do texto.</returns>
    private static long AcharEI(byte[] c, long ini, PdfDictionary d)
    {
        // /L is trusted only if an EI with a valid terminator really follows at ini+L; otherwise
        // fall back to the computed size.
        if ((d["L"] ?? d["Length"]) is PdfInteger li && li.Value >= 0 &&
            ini + li.Value <= c.Length && EIValido(c, ini + li.Value, pularBranco: true))
            return ini + li.Value;
        var esperado = TamanhoEsperado(d);
        if (esperado >= 0 && ini + esperado <= c.Length)
        {
            var q = ini + esperado;
            // Tries the exact size and up to two extra bytes, tolerating stray padding before the
            // EI.
            for (var i = 0; i < 3 && q + i <= c.Length; i++)
                if (EIValido(c, q + i, pularBranco: true))
                    return q + i;
        }

        long fallback = -1;
        for (var i = ini; i + 1 < c.Length; i++)
        {
            if (c[i] != (byte)'E' || c[i + 1] != (byte)'I') continue;
            // A candidata precisa de branco antes (ou estar no início dos dados) e de branco ou
            // delimitador depois.
            if (i > ini && !PdfLexer.IsWhite(c[i - 1])) continue;
            if (i + 2 < c.Length && !PdfLexer.IsWhite(c[i + 2]) && !PdfLexer.IsDelim(c[i + 2])) continue;
            // Steps back one byte so the whitespace preceding EI stays out of the data.
            var start = i > ini ? i - 1 : i;
            // Keeps the first syntactically valid candidate in case none is followed by operators.
            fallback = fallback < 0 ? start : fallback;
            // Binary data can contain "EI" by chance; a candidate is accepted only if what follows
            // looks like content text.
            if (SeguidoDeOperadores(c, i + 2)) return start;
        }
        // With no candidate at all, the data runs to the end of the text.
        return fallback >= 0 ? fallback : c.Length;
    }

    /// <summary>Se no offset há um <c>EI</c> utilizável, não seguido de caractere regular.</summary>
    /// <param name="pularBranco"><c>true</c> para pular os espaços antes do <c>EI</c>.</param>
    private static bool EIValido(byte[] c, long p, bool pularBranco)
    {
        while (pularBranco && p < c.Length && PdfLexer.IsWhite(c[p])) p++;
        // EI must not be followed by a regular character, otherwise it is the start of a longer
        // word like EIX.
        return p + 1 < c.Length &&
               c[p] == (byte)'E' && c[p + 1] == (byte)'I' &&
               (p + 2 >= c.Length || !PdfLexer.IsRegular(c[p + 2]));
    }

    // Depois de um `EI` verdadeiro vem conteúdo textual: sem bytes binários nem de controle nos próximos
    // 96 bytes, e o primeiro operador não pode ser uma palavra-chave longa desconhecida.
    private static bool SeguidoDeOperadores(byte[] c, long p)
    {
        var span = (int)Math.Min(c.Length - p, 96);
        if (span <= 0) return true;
        for (var i = 0; i < span; i++)
        {
            var b = c[p + i];
            // Any byte outside printable ASCII or whitespace indicates we are still inside binary
            // data.
            if (b > 127 || (b < 32 && !PdfLexer.IsWhite(b))) return false;
        }
        var reader = new PdfLexer(new ArraySource(c, (int)p, span), 0);
        var operadores = 0;
        for (var k = 0; k < 6; k++)
        {
            var t = reader.Next();
            if (t.Kind == TokKind.Eof) return true;
            // A keyword longer than three characters other than true/false/null is not a plausible
            // content operator.
            if (t.Kind == TokKind.Keyword && t.Text.Length > 3 &&
                t.Text is not ("true" or "false" or "null")) return false;
            if (t.Kind != TokKind.Keyword) continue;
            // One real operator is enough to confirm the candidate; up to six tokens are examined
            // before accepting anyway.
            if (++operadores >= 1) return true;
        }
        return true;
    }

    /// <summary>Serializa operações de volta num content stream (operandos na forma normal do PDF).</summary>
    public static byte[] Serialize(IEnumerable<PdfContentOperation> ops)
    {
        var ms = new MemoryStream();
        foreach (var op in ops)
        {
            if (op.Operator == "BI")
            {
                ms.Write("BI"u8);
                if (op.InlineImageDictionary is not null)
                {
                    foreach (var (k, v) in op.InlineImageDictionary)
                    {
                        ms.WriteByte((byte)' ');
                        PdfSerializer.WriteName(ms, k);
                        ms.WriteByte((byte)' ');
                        PdfSerializer.Write(ms, v);
                    }
                }
                ms.Write(" ID "u8);
                if (op.InlineImageData is not null) ms.Write(op.InlineImageData);
                // Whitespace on both sides separates the data from EI so a later parse recognizes
                // the terminator.
                ms.Write("\nEI\n"u8);
                continue;
            }

            foreach (var o in op.Operands)
            {
                PdfSerializer.Write(ms, o);
                ms.WriteByte((byte)' ');
            }
            ms.Write(Encoding.ASCII.GetBytes(op.Operator));
            ms.WriteByte((byte)'\n');
        }
        return ms.ToArray();
    }
}
