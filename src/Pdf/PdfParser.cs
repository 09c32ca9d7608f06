using System;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Parser de objetos PDF sobre o lexer. Consome tokens e monta a árvore
/// de objetos (números/referências/arrays/dicionários). Tolerante a lixo.
/// </summary>
internal sealed class PdfParser
{
    /// <summary>Profundidade máxima de aninhamento (contra recursão-bomba).</summary>
    public const int MaxProfundidade = 256;

    /// <summary>
    /// Cap on items in one array, so a looping token stream cannot grow memory without limit.
    /// </summary>
    private const int MaxItensArray = 50_000_000; // nada chega perto disso — freio de memória

    public readonly PdfLexer L;
    private readonly PdfDocument _doc;

    /// <summary>
    /// Quando false, a sequência `num gen R` é lida como inteiros soltos,
    /// sem virar referência.
    /// </summary>
    public bool AllowReferences = true;

    public PdfParser(PdfLexer l, PdfDocument doc) { L = l; _doc = doc; }

    /// <summary>
    /// Pula tokens até o "["/"<<" aberto ser fechado — usado ao encontrar um nível
    /// interno de nesting na profundidade máxima (evita ler os filhos do aninhamento
    /// profundo como se fossem tokens do nível raso).
    /// </summary>
    private void PularAninhado()
    {
        // Starts at 1 because the opening bracket was already consumed. Array and dict brackets
        // are counted together without checking that they match.
        long depth = 1;
        while (depth > 0)
        {
            var t = L.Next();
            switch (t.Kind)
            {
                case TokKind.Eof: return;
                case TokKind.ArrayStart or TokKind.DictStart: depth++; break;
                case TokKind.ArrayEnd or TokKind.DictEnd: depth--; break;
                // Object-level keywords end the skip early and go back to the caller, so a
                // truncated body cannot swallow the next object.
                case TokKind.Keyword when t.Text is "endobj" or "stream" or "obj":
                    L.PushBack(t); return;
            }
        }
    }

    /// <summary>Lê um objeto COS completo (inclui resolução de referência "n g R").</summary>
    public PdfObject ParseObject(int prof = 0)
        => ParseFrom(L.Next(), prof);

    /// <summary>Parseia a partir do token já consumido.</summary>
    public PdfObject ParseFrom(Token t, int prof)
    {
        // Past the depth limit the object becomes null. Any nested brackets are skipped so its
        // children do not leak into the outer level.
        if (prof > MaxProfundidade)
        {
            if (t.Kind is TokKind.ArrayStart or TokKind.DictStart)
                PularAninhado();
            return PdfNull.Instance;
        }
        switch (t.Kind)
        {
            case TokKind.Eof:
                return PdfNull.Instance;

            case TokKind.Integer:
                // Two lookahead tokens make "n g R" a reference. When it does not match, they are
                // pushed back in reverse order so they come out again in their original order.
                if (AllowReferences && t.Int >= 0 && t.Int <= int.MaxValue)
                {
                    var g = L.Next();
                    if (g.Kind == TokKind.Integer && g.Int >= 0 && g.Int <= 65535)
                    {
                        var r = L.Next();
                        if (r.IsKeyword("R"))
                            return new PdfReference((int)t.Int, (int)g.Int);
                        L.PushBack(r);
                    }
                    L.PushBack(g);
                }
                return PdfInteger.Of(t.Int);

            case TokKind.Real: return new PdfReal(t.Real);
            case TokKind.String: return new PdfString(t.Bytes, false);
            case TokKind.HexString: return new PdfString(t.Bytes, true);
            case TokKind.Name: return PdfName.Of(t.Text);

            case TokKind.ArrayStart:
            {
                var arr = new PdfArray { Owner = _doc };
                for (int guard = 0; guard <= MaxItensArray; guard++)
                {
                    var tk = L.Next();
                    // End of data closes the array with what was read so far.
                    if (tk.Kind is TokKind.ArrayEnd or TokKind.Eof) break;
                    // "]" esquecido dentro de corpo truncado: keyword de outro objeto encerra
                    if (tk.Kind == TokKind.Keyword && tk.Text is "endobj" or "stream" or "endstream" or "startxref" or "obj" or "trailer" or "xref")
                    { L.PushBack(tk); break; }
                    // A stray ">>" is left for the enclosing dictionary to close itself.
                    if (tk.Kind == TokKind.DictEnd) { L.PushBack(tk); break; }
                    arr.Add(ParseFrom(tk, prof + 1));
                }
                return arr;
            }

            case TokKind.DictStart:
            {
                var dict = new PdfDictionary { Owner = _doc };
                for (;;)
                {
                    var k = L.Next();
                    if (k.Kind is TokKind.DictEnd or TokKind.Eof) break;
                    if (k.Kind == TokKind.Keyword && k.Text is "endobj" or "stream" or "endstream" or "startxref" or "obj" or "trailer" or "xref")
                    { L.PushBack(k); break; }
                    // A stray ']' inside a dictionary is dropped.
                    if (k.Kind == TokKind.ArrayEnd) continue;

                    // A non-name key is dropped, so the value that followed it is read as the next
                    // key.
                    if (k.Kind != TokKind.Name)
                    {
                        // Chave não-Name: descarta o token e tenta de novo.
                        continue;
                    }
                    var key = k.Text;

                    var v = L.Next();
                    // A key with no value before ">>" is stored as null. It is the only way a dict
                    // read here holds a null.
                    if (v.Kind == TokKind.DictEnd) { dict.Set(key, PdfNull.Instance); break; }
                    // "/Key endobj"/"/Key stream": valor ausente encerra o dict e
                    // devolve o keyword para o nível de cima
                    if (v.Kind == TokKind.Keyword && v.Text is "endobj" or "stream" or "endstream" or "obj")
                    { L.PushBack(v); break; }
                    var val = ParseFrom(v, prof + 1);
                    // Valor null/ausente: descarta mantendo o dict vivo.
                    if (val is PdfNull) continue;
                    dict.Set(key, val);
                }
                return dict;
            }

            case TokKind.Keyword:
                switch (t.Text)
                {
                    case "true": return PdfBoolean.True;
                    case "false": return PdfBoolean.False;
                    case "null": return PdfNull.Instance;
                    // Any other bare keyword comes back as an operator token, for callers such as
                    // content parsing.
                    default: return new PdfOperatorToken(t.Text);
                }

            default:
                return PdfNull.Instance;
        }
    }
}

/// <summary>Keyword interna (operadores de conteúdo, "R", "obj", construções internas).</summary>
internal sealed class PdfOperatorToken : PdfObject
{
    public string Text { get; }
    public PdfOperatorToken(string t) { Text = t; }
}
