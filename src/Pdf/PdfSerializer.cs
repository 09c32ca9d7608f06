/*
 * Turns PDF primitives into their PDF syntax bytes: Write recurses through arrays and
 * dictionaries, hands names, strings and reals to WriteName, WriteString and FormatReal, and
 * writes only the dictionary of a stream. ToBytes returns the complete output, while ToText
 * decodes at most 4000 bytes as Latin-1 for display and keeps whatever was written before a depth
 * error. Number and AsNumber convert between doubles and integer or real objects.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>Serialização de primitivas PDF em texto (para CLI, painel e diagnóstico).</summary>
public static class PdfSerializer
{
    /// <summary>Número preservando inteiro x decimal.</summary>
    public static PdfObject Number(double v) =>
        !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 9e15 && v == Math.Floor(v)
            ? PdfInteger.Of((long)v) : new PdfReal(v);

    /// <summary>Valor numérico de um objeto (null se não é número).</summary>
    public static double? AsNumber(PdfObject? o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => null,
    };

    /// <summary>Formata real com até 6 decimais aritméticos e sem notação científica (regra dos operadores de conteúdo).</summary>
    public static string FormatReal(double v)
    {
        // Values under 5e-7 in magnitude, NaN and infinities all print as 0, and magnitudes above
        // 1e15 are clamped to ±1e15 so the fixed-point format stays bounded.
        if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) < 5e-7) return "0";
        if (Math.Abs(v) > 1e15) v = Math.Sign(v) * 1e15;
        // Example: 1.23456789 rounds to 1.234568, 2.50 prints 2.5 and 3.0 prints 3, because '#'
        // drops trailing zeros.
        var s = Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
        // A negative value that rounds to zero formats as "-0", and it is written as 0 instead.
        return s == "-0" ? "0" : s;
    }

    /// <summary>Serializa qualquer primitiva em texto (dicionários aninhados, resumo para fluxos). Não reprocessa referências.</summary>
    public static string ToText(PdfObject o)
    {
        var ms = new MemoryStream();
        // Nesting deeper than 512 levels makes Write throw PdfException. The exception is
        // swallowed here, so the text written up to that point is still shown.
        try { Write(ms, o, 0); } catch (PdfException) { }
        // Latin1 maps each byte to one char, so the preview covers at most 4000 bytes, and an
        // ellipsis marks a cut.
        var txt = Encoding.Latin1.GetString(ms.GetBuffer(), 0, (int)Math.Min(ms.Length, 4000));
        return ms.Length > 4000 ? txt + "…" : txt;
    }

    /// <summary>Serializa em memória (usado para comparar igualdade de objetos na desduplicação).</summary>
    public static byte[] ToBytes(PdfObject o)
    {
        var ms = new MemoryStream();
        // Unlike ToText, errors propagate here and the output is never truncated.
        Write(ms, o, 0);
        return ms.ToArray();
    }

    private static void Ascii(Stream s, string t)
    {
        // Strings of up to 256 chars use a stack buffer. Each char is cast to a single byte, so
        // only chars below 0x100 come through intact.
        Span<byte> buf = t.Length <= 256 ? stackalloc byte[t.Length] : new byte[t.Length];
        for (int i = 0; i < t.Length; i++) buf[i] = (byte)t[i];
        s.Write(buf);
    }

    public static void Write(Stream s, PdfObject o) => Write(s, o, 0);

    /// <summary>
    /// prof counts nesting depth. Arrays, dictionaries and stream dictionaries recurse with prof +
    /// 1, and past 512 a PdfException is thrown instead of recursing further.
    /// </summary>
    internal static void Write(Stream s, PdfObject o, int prof)
    {
        if (prof > 512) throw new PdfException("Estrutura aninhada demais para gravação.");
        switch (o)
        {
            case PdfNull: Ascii(s, "null"); break;
            case PdfBoolean b: Ascii(s, b.Value ? "true" : "false"); break;
            case PdfInteger i: Ascii(s, i.Value.ToString(CultureInfo.InvariantCulture)); break;
            case PdfReal r: Ascii(s, FormatReal(r.Value)); break;
            case PdfName n: WriteName(s, n.Value); break;
            case PdfString str: WriteString(s, str); break;
            // References print as "num gen R", e.g. "12 0 R".
            case PdfReference r: Ascii(s, r.Number + " " + r.Generation + " R"); break;
            case PdfArray arr:
                s.WriteByte((byte)'[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) s.WriteByte((byte)' ');
                    Write(s, arr[i], prof + 1);
                }
                s.WriteByte((byte)']');
                break;
            case PdfDictionary d:
                Ascii(s, "<<");
                foreach (var kv in d)
                {
                    // Entries whose value is PdfNull are omitted, which PDF reads the same as an
                    // absent key.
                    if (kv.Value is PdfNull) continue;
                    WriteName(s, kv.Key);
                    // A space is needed only where the value would otherwise run into the name:
                    // numbers, references and booleans. Names, strings, arrays and dictionaries
                    // begin with a delimiter, so "/Length 42" but "/Type/Page".
                    bool inline = kv.Value is PdfInteger or PdfReal or PdfReference or PdfBoolean;
                    if (inline) s.WriteByte((byte)' ');
                    Write(s, kv.Value, prof + 1);
                }
                Ascii(s, ">>");
                break;
            case PdfStream st:
                // Only the stream's dictionary is written, never its data.
                Write(s, st.Dictionary, prof + 1);
                break;
            case PdfOperatorToken op:
                Ascii(s, op.Text);
                break;
            default:
                // Any other object type prints as null.
                Ascii(s, "null");
                break;
        }
    }

    /// <summary>Grava nome escapando tudo que não é caractere regular legível (#XX).</summary>
    public static void WriteName(Stream s, string name)
    {
        s.WriteByte((byte)'/');
        foreach (var ch in name)
        {
            // Chars above 0xFF are escaped as their UTF-8 bytes, e.g. U+20AC becomes #E2#82#AC,
            // while chars 0x80–0xFF become a single escaped byte.
            if (ch > 0xFF)
            {
                // preservação de ida e volta: cada byte UTF-8 como escape #XX
                foreach (var b in Encoding.UTF8.GetBytes(ch.ToString())) Hex2(s, b);
                continue;
            }
            int code = ch;
            // Control chars and space (below 0x21), bytes above 0x7E, '#' itself and PDF
            // delimiters are escaped, e.g. a space becomes #20.
            if (code < 0x21 || code > 0x7E || code == '#' || PdfLexer.IsDelim(code))
                Hex2(s, (byte)code);
            else
                s.WriteByte((byte)code);
        }
    }

    private static void Hex2(Stream s, byte b)
    {
        s.WriteByte((byte)'#');
        // The high nibble comes first, then the low one, in uppercase: 0x2F gives "#2F".
        s.WriteByte((byte)"0123456789ABCDEF"[b >> 4]);
        s.WriteByte((byte)"0123456789ABCDEF"[b & 0xF]);
    }

    public static void WriteString(Stream s, PdfString str)
    {
        var bytes = str.Value;
        int special = 0;
        foreach (var b in bytes)
            if (b < 32 && b != 9 && b != 10 && b != 13 || b > 126) special++;
        // Hex is used when requested or when more than a quarter of the bytes are special. For
        // example, 10 bytes with 3 special gives 12 > 10, so hex; with 2 special it gives 8, so
        // literal. An empty string is written as "()" unless IsHex is set.
        if (str.IsHex || special * 4 > bytes.Length)
        {
            s.WriteByte((byte)'<');
            foreach (var b in bytes)
            {
                s.WriteByte((byte)"0123456789abcdef"[b >> 4]);
                s.WriteByte((byte)"0123456789abcdef"[b & 0xF]);
            }
            s.WriteByte((byte)'>');
        }
        else
        {
            s.WriteByte((byte)'(');
            foreach (var b in bytes)
            {
                switch (b)
                {
                    // Newline, return and tab get short escapes. Parentheses and backslash are
                    // escaped so the literal's nesting and escapes parse back the same.
                    case (byte)'\n': s.WriteByte((byte)'\\'); s.WriteByte((byte)'n'); break;
                    case (byte)'\r': s.WriteByte((byte)'\\'); s.WriteByte((byte)'r'); break;
                    case (byte)'\t': s.WriteByte((byte)'\\'); s.WriteByte((byte)'t'); break;
                    case (byte)'(' or (byte)')' or (byte)'\\':
                        s.WriteByte((byte)'\\'); s.WriteByte(b); break;
                    default:
                        if (b < 32 || b > 126)
                        {   // octal de 3 dígitos sempre (evita leitura errada do dígito seguinte)
                            s.WriteByte((byte)'\\');
                            // Example: 0xE9 (233) gives \351, from 233>>6 = 3, (233>>3)&7 = 5 and
                            // 233&7 = 1.
                            s.WriteByte((byte)('0' + ((b >> 6) & 7)));
                            s.WriteByte((byte)('0' + ((b >> 3) & 7)));
                            s.WriteByte((byte)('0' + (b & 7)));
                        }
                        else s.WriteByte(b);
                        break;
                }
            }
            s.WriteByte((byte)')');
        }
    }
}
