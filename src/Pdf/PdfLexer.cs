/*
 * Turns PDF bytes from a ByteSource into tokens. Next skips whitespace and comments, then chooses
 * a token kind from the first byte: delimiters, names, literal or hex strings, numbers, or bare
 * keywords. Bytes that cannot start a token are skipped. Up to four tokens can be pushed back, and
 * Next returns them before it reads any more input. Reading S at a position returns a negative
 * value at end of input, and every loop here stops on that value. TryReadObjHeader combines three
 * Next calls to recognise an object header.
 */
using System;
using System.IO;
using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Tokenizador PDF (ISO 32000-2 §7.2) sobre <see cref="ByteSource"/>.
/// Suporta voltar um token (PushBack), peek, e leitura com recuperação.
/// Segurança: limites em todos os loops de scan.
/// </summary>
internal sealed class PdfLexer
{
    public readonly ByteSource S;
    /// <summary>Posição do próximo byte a ser lido.</summary>
    public long Pos;

    /// <summary>
    /// Pushed-back tokens form a small stack, and _nVolta is its current depth.
    /// </summary>
    private int _nVolta;
    private readonly Token[] _volta = new Token[4];

    public PdfLexer(ByteSource s, long pos = 0) { S = s; Pos = pos; }

    /// <summary>
    /// These are the six PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
    /// </summary>
    public static bool IsWhite(int c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    public static bool IsDelim(int c) => c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%';
    /// <summary>
    /// The c &gt;= 0 test keeps the end-of-input value from counting as a regular byte.
    /// </summary>
    public static bool IsRegular(int c) => c >= 0 && !IsWhite(c) && !IsDelim(c);

    /// <summary>Reposiciona o scanner (limpa o buffer de PushBack).</summary>
    public void Seek(long pos) { Pos = pos; _nVolta = 0; }

    /// <summary>Devolve um token lido (até 4 níveis; excedentes são descartados).</summary>
    public void PushBack(Token t) { if (_nVolta < _volta.Length) _volta[_nVolta++] = t; }
    /// <summary>
    /// Peek uses one of the four pushback slots, so it counts against that limit.
    /// </summary>
    public Token Peek() { var t = Next(); PushBack(t); return t; }

    /// <summary>Posição de INÍCIO do último token devolvido (onde estava antes de Next()).</summary>
    public long TokenPos => _nVolta > 0 ? _volta[_nVolta - 1].Pos : Pos;

    /// <summary>
    /// A comment runs up to CR or LF but leaves that byte unread, and the next pass of the loop
    /// skips it as whitespace.
    /// </summary>
    public void SkipWhiteAndComments()
    {
        for (;;)
        {
            int c = S[Pos];
            if (c < 0) return;
            if (IsWhite(c)) { Pos++; continue; }
            if (c == '%')
            {
                while ((c = S[Pos]) >= 0 && c != '\n' && c != '\r') Pos++;
                continue;
            }
            return;
        }
    }

    public Token Next()
    {
        // Pushed-back tokens come out last-in first-out, and Pos is left unchanged.
        if (_nVolta > 0) return _volta[--_nVolta];
        for (;;)
        {
            SkipWhiteAndComments();
            long start = Pos;
            int c = S[Pos];
            // start is taken after whitespace is skipped, so Token.Pos points at the token's first
            // byte.
            var t = new Token { Pos = start };
            if (c < 0) { t.Kind = TokKind.Eof; return t; }

            switch (c)
            {
                case '[': Pos++; t.Kind = TokKind.ArrayStart; return t;
                case ']': Pos++; t.Kind = TokKind.ArrayEnd; return t;
                // Braces are not structural here: each becomes a one-character keyword.
                case '{': case '}': Pos++; t.Kind = TokKind.Keyword; t.Text = c == '{' ? "{" : "}"; return t;
                case '/': Pos++; t.Kind = TokKind.Name; t.Text = LerNome(); return t;
                case '(': Pos++; t.Kind = TokKind.String; t.Bytes = LerLiteral(); return t;
                case '<':
                    // One byte of lookahead separates "<<" from the start of a hex string.
                    if (S[Pos + 1] == '<') { Pos += 2; t.Kind = TokKind.DictStart; return t; }
                    Pos++; t.Kind = TokKind.HexString; t.Bytes = LerHex(); return t;
                case '>':
                    if (S[Pos + 1] == '>') { Pos += 2; t.Kind = TokKind.DictEnd; return t; }
                    Pos++; // '>' solto — descarta
                    continue;
                // A ')' with no matching '(' is dropped without producing a token.
                case ')': Pos++; continue;
                case '+': case '-': case '.': case '0': case '1': case '2': case '3':
                case '4': case '5': case '6': case '7': case '8': case '9':
                    if (LerNumero(ref t)) return t;
                    // "--1" e similares: tratar como keyword livre
                    Pos = start;
                    // Pos was reset to start, so the default branch reads the same bytes again as
                    // a keyword.
                    goto default;
                default:
                {
                    var sb = new StringBuilder();
                    // A run longer than 256 regular bytes is split, because the remaining bytes
                    // start the next keyword.
                    while (IsRegular(S[Pos]) && sb.Length < 256)
                    {
                        sb.Append((char)S[Pos]);
                        Pos++;
                    }
                    if (sb.Length == 0) { Pos++; continue; } // lixo isolado: avança
                    t.Kind = TokKind.Keyword;
                    t.Text = sb.ToString();
                    return t;
                }
            }
        }
    }

    // ------------------------------------------------------------------ números

    private bool LerNumero(ref Token t)
    {
        // p scans ahead of Pos, which is updated only on success. When the method returns false,
        // Pos still points at the token start.
        long p = Pos;
        bool neg = false;
        int c = S[p];
        while (c == '+' || c == '-')
        {
            // Each '-' flips the sign, so "+-5" gives -5.
            if (c == '-') neg = !neg;
            p++;
            c = S[p];
            if (p - Pos > 8) return false; // "+-+-" e similares: não é número
        }
        // A leading "--" is forced to negative: the two flips cancel out, then neg is set, so
        // "--5" gives -5.
        if (S[Pos] == '-' && S[Pos + 1] == '-') neg = true;

        long ip = 0;
        int ipDig = 0;
        bool real = false;
        double frac = 0, mult = 1;
        int fracDig = 0;
        bool overflow = false;
        // parte inteira também acumulada em double: usada quando o long estoura
        double inteiraGrande = 0;
        for (;;)
        {
            c = S[p];
            if (c is >= '0' and <= '9')
            {
                if (!real)
                {
                    // Once ip reaches 18 digits, a 19th digit could exceed the long range, so the
                    // integer part continues only in inteiraGrande. A 19-digit integer therefore
                    // becomes a Real token.
                    if (ip > 99_999_999_999_999_999L) overflow = true;
                    if (!overflow) ip = ip * 10 + (c - '0');
                    inteiraGrande = inteiraGrande * 10 + (c - '0');
                    ipDig++;
                }
                else if (fracDig < 18) { mult /= 10; frac += (c - '0') * mult; fracDig++; }
                p++;
            }
            else if (c == '.' && !real) { real = true; p++; }
            else break;
        }
        if (ipDig == 0 && fracDig == 0)
        {
            // só "." ou sinais: vale 0 quando seguido de delimitador
            if (!IsRegular(c) && p > Pos) { Pos = p; t.Kind = TokKind.Integer; t.Int = 0; return true; }
            return false;
        }

        // cauda: sinais, pontos e dígitos extras ("1.2.3", "5-3") são engolidos
        while (c is '-' or '+' or '.' or (>= '0' and <= '9')) { p++; c = S[p]; }
        // For "12abc" this returns false, and Next then reads the whole run as the keyword
        // "12abc".
        if (IsRegular(c) && (c < '0' || c > '9')) return false;

        Pos = p;
        if (real || overflow)
        {
            t.Kind = TokKind.Real;
            t.Real = (overflow ? inteiraGrande : ip) + frac;
            if (neg) t.Real = -t.Real;
        }
        else
        {
            t.Kind = TokKind.Integer;
            t.Int = neg ? -ip : ip;
        }
        return true;
    }

    // --------------------------------------------------------------- nomes/strings

    private string LerNome()
    {
        var sb = new StringBuilder();
        for (;;)
        {
            int c = S[Pos];
            // Names stop at 4096 characters, and any remaining regular bytes start a new token.
            if (!IsRegular(c) || sb.Length > 4096) break;
            if (c == '#')
            {
                // "#20" becomes a space. If '#' is not followed by two hex digits, it is kept as a
                // literal character.
                int h1 = Hex(S[Pos + 1]), h2 = Hex(S[Pos + 2]);
                if (h1 >= 0 && h2 >= 0) { sb.Append((char)(h1 * 16 + h2)); Pos += 3; continue; }
            }
            sb.Append((char)c); Pos++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns 0 to 15 for a hex digit and -1 otherwise; both LerNome and LerHex depend on that -1.
    /// </summary>
    public static int Hex(int c)
        => c is >= '0' and <= '9' ? c - '0'
         : c is >= 'a' and <= 'f' ? c - 'a' + 10
         : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;

    private byte[] LerLiteral()
    {
        var ms = new MemoryStream();
        // depth starts at 1 because Next has already consumed the opening '('. Balanced inner
        // parentheses are kept as content.
        int depth = 1;
        for (;;)
        {
            int c = S[Pos];
            // An unterminated string ends at end of input and returns whatever was collected.
            if (c < 0) break;
            Pos++;
            if (c == '(') { depth++; ms.WriteByte((byte)c); continue; }
            if (c == ')') { if (--depth == 0) break; ms.WriteByte((byte)c); continue; }
            // A bare CR or a CRLF pair is stored as a single LF.
            if (c == '\r') { if (S[Pos] == '\n') Pos++; ms.WriteByte((byte)'\n'); continue; }
            if (c != '\\') { ms.WriteByte((byte)c); continue; }
            c = S[Pos];
            if (c < 0) break;
            Pos++;
            switch (c)
            {
                case 'n': ms.WriteByte((byte)'\n'); break;
                case 'r': ms.WriteByte((byte)'\r'); break;
                case 't': ms.WriteByte((byte)'\t'); break;
                case 'b': ms.WriteByte(8); break;
                case 'f': ms.WriteByte(12); break;
                // A backslash before a line end is a line continuation and adds nothing to the
                // string.
                case '\r': if (S[Pos] == '\n') Pos++; break;
                case '\n': break;
                default:
                    // Takes up to three octal digits: "\101" gives 65. The byte cast keeps the low
                    // 8 bits, so "\777" (511) becomes 255.
                    if (c is >= '0' and <= '7')
                    {
                        int o = c - '0';
                        for (int k = 0; k < 2; k++)
                        {
                            int d = S[Pos];
                            if (d < '0' || d > '7') break;
                            o = o * 8 + (d - '0');
                            Pos++;
                        }
                        ms.WriteByte((byte)o);
                    }
                    else ms.WriteByte((byte)c);
                    break;
            }
            if (ms.Length > 64L << 20) break; // freio dos 64 MB
        }
        return ms.ToArray();
    }

    private byte[] LerHex()
    {
        var ms = new MemoryStream();
        int hi = -1;
        for (;;)
        {
            // Whitespace and any other non-hex bytes are ignored. For example, "<A B C>" gives the
            // bytes AB and C0.
            int c = S[Pos];
            if (c < 0) break;
            Pos++;
            if (c == '>') break;
            int h = Hex(c);
            if (h < 0) continue;
            if (hi < 0) hi = h;
            else { ms.WriteByte((byte)(hi * 16 + h)); hi = -1; }
        }
        if (hi >= 0) ms.WriteByte((byte)(hi * 16)); // último ímpar: lado alto
        return ms.ToArray();
    }

    // ----------------------------------------------------------- objetos indiretos

    /// <summary>Lê "n g obj". Após isso o parser de objetos toma o token seguinte.</summary>
    public bool TryReadObjHeader(out int num, out int gen)
    {
        // If it returns false, the tokens already consumed are not pushed back, so a caller that
        // wants to retry must Seek.
        num = gen = 0;
        var a = Next();
        if (a.Kind != TokKind.Integer || a.Int is < 0 or > int.MaxValue) return false;
        var b = Next();
        // The generation number must be between 0 and 65535.
        if (b.Kind != TokKind.Integer || b.Int is < 0 or > 65535) return false;
        var o = Next();
        if (!o.IsKeyword("obj"))
        {
            // "objfoo": keyword colada — aceita se começa com "obj"
            if (o.Kind == TokKind.Keyword && o.Text.StartsWith("obj", StringComparison.Ordinal))
                Pos = o.Pos + 3;
            else return false;
        }
        num = (int)a.Int;
        gen = (int)b.Int;
        return true;
    }
}
