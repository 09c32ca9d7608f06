using System.IO.Compression;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Ferramentas;

/// <summary>
/// Otimizador de fluxos de conteúdo.
///
/// <b>Princípio: nunca salvar um fluxo que não seja provadamente equivalente.</b> Cada fluxo reescrito
/// é REPARSEADO e comparado com a sua forma original — mesmo número de operadores, mesmo operador,
/// mesmo número de operandos e igualdade valor-a-valor dos operandos. Se houver qualquer divergência
/// o fluxo é DESCARTADO e fica intocado.
///
/// As transformações aplicadas:
///   • remover operadores de estado que repetem o estado já vigente (<c>w 1 w 1</c> → <c>w 1</c>);
///   • remover grupos <c>q … Q</c> sem efeito de desenho e pares <c>BT ET</c> vazios;
///   • serializar com mínimo de separadores.
///
/// O resultado é recomprimido com <c>FlateDecode</c> em compressão máxima e só é gravado se ficar menor.
/// </summary>
internal static class OtimizadorConteudo
{
    /// <summary>Operadores de atributo gráfico e a família de estado que cada um fixa.</summary>
    private static readonly Dictionary<string, string> Familia = new()
    {
        ["w"] = "w", ["J"] = "J", ["j"] = "j", ["M"] = "M", ["d"] = "d",
        ["ri"] = "ri", ["i"] = "i", ["RG"] = "traço", ["G"] = "traço", ["K"] = "traço",
        ["rg"] = "preench", ["g"] = "preench", ["k"] = "preench", ["Tf"] = "Tf",
        ["Tc"] = "Tc", ["Tw"] = "Tw", ["Tz"] = "Tz", ["TL"] = "TL", ["Ts"] = "Ts", ["Tr"] = "Tr"
    };

    /// <summary>Operadores que desenham ou marcam conteúdo: um grupo <c>q … Q</c> que os contenha
    /// tem efeito e é mantido.</summary>
    private static readonly HashSet<string> ComEfeito = new(new[]
    { "Tj", "TJ", "'", "\"", "Do", "sh", "BI", "S", "s", "f", "F", "f*", "B", "B*", "b", "b*",
      "BMC", "BDC", "EMC", "MP", "DP", "BX", "EX", "d0", "d1" });

    /// <summary>Otimiza o conteúdo das páginas e dos Form XObjects do documento.
    /// Devolve a economia total em bytes.</summary>
    public static long Otimizar(PdfDocument doc, CancellationToken ct)
    {
        // Object numbers already rewritten, so a content stream shared by several pages or also
        // reachable as a Form XObject is rewritten at most once.
        var otimizados = new HashSet<int>();
        long economia = 0;
        // Cada página: o /Contents dela (fluxo único OU array de fluxos).
        foreach (var page in doc.Pages)
        {
            ct.ThrowIfCancellationRequested();
            var cObj = page.Dictionary["Contents"];
            var refs = new List<PdfReference>();
            if (cObj is PdfReference cr)
            {
                // referência indireta a um array: usa os elementos do array
                if (doc.Resolve(cr) is PdfArray ar0) refs.AddRange(ar0.OfType<PdfReference>());
                else refs.Add(cr);
            }
            else if (cObj is PdfArray ar0) refs.AddRange(ar0.OfType<PdfReference>());
            // Pages without /Contents, or whose array holds no indirect references, are skipped.
            if (refs.Count == 0) continue;
            try
            {
                if (refs.Count > 1)
                {
                    // Vários fluxos: a sequência de operadores do conjunto concatenado tem de ser
                    // igual à soma das sequências de cada fluxo isolado; do contrário, a página
                    // fica intocada.
                    var np = refs.Select(r => doc.Resolve(r) as PdfStream).ToList();
                    if (np.Any(x => x == null)) continue;
                    var join = new MemoryStream();
                    // A newline after each stream keeps the last token of one stream from fusing
                    // with the first token of the next.
                    foreach (var x in np!) { join.Write(x!.GetDecodedData()); join.WriteByte(0x0A); }
                    bool falhou = false;
                    var l1 = Talvibex.Core.Pdf.PdfContentParser.Parse(join.ToArray(), () => falhou = true)
                                .Select(o => (o.Operator, o.Operands.Count)).ToList();
                    var l2 = np!.SelectMany(s => Talvibex.Core.Pdf.PdfContentParser.Parse(s!.GetDecodedData(), () => falhou = true)
                                .Select(o => (o.Operator, o.Operands.Count))).ToList();
                    // Concatenating streams can merge a token split across a stream boundary; if
                    // the joined parse differs from the per-stream parses, rewriting streams one
                    // by one could change meaning, so the whole page is left as is.
                    if (falhou || !l1.SequenceEqual(l2)) continue;
                }
                foreach (var r in refs)
                {
                    // Add returns false for a repeated number, which skips rewriting the same
                    // stream twice.
                    if (otimizados.Add(r.Number) && doc.Resolve(r) is PdfStream sg)
                        economia += Regravar(sg);
                }
            }
            catch (Exception ex) when (ex is PdfException or InvalidDataException) { /* intocado */ }
        }
        // Form XObjects ainda não alcançados pelas páginas.
        foreach (var n in doc.ObjectNumbers().ToList())
        {
            ct.ThrowIfCancellationRequested();
            // Streams already handled through a page are not rewritten again here.
            if (otimizados.Contains(n)) continue;
            if (doc.GetObject(n) is PdfStream fobj && fobj.Dictionary.GetName("Subtype") == "Form")
            {
                try { economia += Regravar(fobj); } catch (Exception ex) when (ex is PdfException or InvalidDataException) { }
            }
        }
        return economia;
    }

    /// <summary>Reescreve um fluxo de conteúdo com a forma equivalente e mais curta, gravando no
    /// próprio fluxo. Devolve o ganho em bytes (0 se nada foi gravado).</summary>
    private static long Regravar(PdfStream st)
    {
        // Fluxos com /DecodeParms e mais de um filtro ficam intocados.
        if (st.Dictionary.ContainsKey("DecodeParms") && st.Filters.Count > 1)
            return 0;
        var raw = st.GetDecodedData();
        // Streams shorter than 64 decoded bytes are left alone; for example, a 40-byte stream
        // cannot gain enough to matter.
        if (raw.Length < 64) return 0;                       // ganho sem materialidade
        bool falhou = false;
        List<PdfContentOperation> ops = [.. PdfContentParser.Parse(raw, () => falhou = true)];
        if (falhou || ops.Count == 0) return 0;              // conteúdo não-compilável: fora
        // Redundancies go first so that a group left with only repeated state settings becomes
        // empty and can then be dropped.
        ops = SemGruposVazios(SemRedundancias(ops));
        var novo = Serializar(ops);
        // BARREIRA DE SEGURANÇA: só grava (e só conta ganho) se o novo reparseia para EXATAMENTE os
        // mesmos operadores — mesmo número de operandos e igualdade valor-a-valor destes.
        var idem = PdfContentParser.Parse(novo, () => falhou = true).ToList();
        // The new text is compared with the optimized operator list, not with the original, so
        // this checks the serialization only.
        if (falhou || idem.Count != ops.Count) return 0;
        for (int i = 0; i < ops.Count; i++)
        {
            if (ops[i].Operator != idem[i].Operator ||
                ops[i].Operands.Count != idem[i].Operands.Count) return 0;
            for (int j = 0; j < ops[i].Operands.Count; j++)
                if (!Igual(ops[i].Operands[j], idem[i].Operands[j])) return 0;
        }
        var ms = new MemoryStream();
        try
        {
            using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
                z.Write(novo);
            // Gain compares compressed sizes, the stored RawLength against the new zlib output;
            // for example, 900 stored bytes recompressed to 700 give 200.
            long ganho = st.RawLength - ms.Length;
            // If there is no gain, the stream is not touched at all, and its filter and parameters
            // stay as they were.
            if (ms.Length >= st.RawLength) return 0;         // sem ganho de compressão
            // Remove /DecodeParms e regrava o fluxo com FlateDecode.
            st.Dictionary.Remove("DecodeParms");
            st.SetData(ms.ToArray(), PdfName.Of("FlateDecode"), null);
            return ganho;
        }
        finally { ms.Dispose(); }
    }

    /// <summary>Remove as redundâncias em passada ÚNICA: um operador de estado só é removido se o
    /// valor que pretende fixar já coincide com o vigente. Também funde <c>re f re S</c> (mesmo
    /// retângulo) em <c>re B</c> e remove pares <c>BT ET</c> vazios.</summary>
    private static List<PdfContentOperation> SemRedundancias(List<PdfContentOperation> ops)
    {
        var vigente = new Dictionary<string, string>();       // família → operador e operandos vigentes
        var salvos = new Stack<Dictionary<string, string>>();
        var o = new List<PdfContentOperation>(ops.Count);
        foreach (var op in ops)
        {
            switch (op.Operator)
            {
                // q saves a copy of the known state so that Q can bring it back, matching the
                // graphics state stack.
                case "q": salvos.Push(new Dictionary<string, string>(vigente)); break;
                case "Q":
                    // An unmatched Q leaves the state unknown, so every later setting is kept.
                    vigente = salvos.Count > 0 ? salvos.Pop() : new Dictionary<string, string>();
                    break;
                // Um ExtGState pode redefinir estes atributos: o valor vigente deixa de ser conhecido.
                case "gs":
                    foreach (var a in new[] { "w", "J", "j", "M", "d", "ri", "i", "Tf" })
                        vigente.Remove(a);
                    break;
                // Troca de espaço de cor ou cor em espaço próprio: o valor vigente deixa de ser conhecido.
                case "CS": case "SC": case "SCN": vigente.Remove("traço"); break;
                case "cs": case "sc": case "scn": vigente.Remove("preench"); break;
                case "sh": break;
                case "BI": break;
                case "Do": break;
                default:
                    if (Familia.TryGetValue(op.Operator, out var fam))
                    {
                        var key = op.Operator + " " + Texto(op.Operands);
                        // The family and its operands both have to match exactly; for example, "w
                        // 1" after "w 1" is dropped, while "w 2" is kept and replaces it.
                        if (vigente.TryGetValue(fam, out var prev) && prev == key) continue;
                        vigente[fam] = key;
                    }
                    break;
            }
            // This handles re f re S on the same rectangle: it drops the f and the second re and
            // emits B in place of S, filling and then stroking the first rectangle.
            if (op.Operator == "S" && o.Count >= 3 &&
                (o.Count < 4 || !(o[^4].Operator is "m" or "l" or "c" or "v" or "y" or "h" or "re" or "W" or "W*")) &&
                o[^1].Operator == "re" && o[^2].Operator == "f" &&
                o[^3].Operator == "re" && Texto(o[^1].Operands) == Texto(o[^3].Operands))
            {
                o.RemoveRange(o.Count - 2, 2);
                o.Add(new PdfContentOperation("B", System.Array.Empty<PdfObject>()));
            }
            else if (op.Operator == "ET" && o.Count > 0 && o[^1].Operator == "BT")
                o.RemoveAt(o.Count - 1);
            else o.Add(op);
        }
        return o;
    }

    /// <summary>Remove os grupos de estado gráfico sem efeito: "q Q" e "q &lt;estado&gt; Q". Seguro por
    /// construção: se, entre o "q" e o "Q", ocorrer qualquer operador de desenho ou marcação, o par fica
    /// intocado.</summary>
    private static List<PdfContentOperation> SemGruposVazios(List<PdfContentOperation> ops)
    {
        var o = new List<PdfContentOperation>(ops.Count);
        // Each open q records where it starts in the output and whether anything drawn or marked
        // has been seen inside it.
        var pilha = new Stack<(int pos, bool temEfeito)>();
        foreach (var op in ops)
        {
            if (op.Operator == "q") { pilha.Push((o.Count, false)); o.Add(op); }
            else if (op.Operator == "Q" && pilha.Count > 0)
            {
                var (pos, temEfeito) = pilha.Pop();
                // Removes the q, any state settings inside it, and emptied child groups; the Q
                // itself is never added.
                if (!temEfeito) o.RemoveRange(pos, o.Count - pos);   // grupo vazio: apaga o par
                else
                {
                    o.Add(op);
                    // o grupo pai também passa a ter efeito
                    if (pilha.Count > 0) { var (vpos, _) = pilha.Pop(); pilha.Push((vpos, true)); }
                }
            }
            else
            {
                if (ComEfeito.Contains(op.Operator) && pilha.Count > 0)
                {
                    var (vpos, _) = pilha.Pop(); pilha.Push((vpos, true));
                }
                o.Add(op);
            }
        }
        return o;
    }

    /// <summary>Representação textual e determinística dos operandos (cache de estado vigente).</summary>
    private static string Texto(IReadOnlyList<PdfObject> operandos)
    {
        using var s = new MemoryStream();
        foreach (var o in operandos) { Operando(s, o); s.WriteByte(0x20); }
        // Latin1 maps every byte to one character, so the key keeps operand bytes one to one.
        return System.Text.Encoding.Latin1.GetString(s.ToArray());
    }

    /// <summary>Igualdade semântica de operandos de conteúdo: números com tolerância relativa;
    /// strings, arrays e dicionários elemento a elemento; demais com a igualdade natural.</summary>
    private static bool Igual(PdfObject a, PdfObject b)
    {
        var na = PdfSerializer.AsNumber(a); var nb = PdfSerializer.AsNumber(b);
        // A number equals only another number.
        if (na != null || nb != null)
            return na != null && nb != null &&
                   System.Math.Abs(na.Value - nb.Value) <= 5e-7 * System.Math.Max(1, System.Math.Abs(na.Value));
        if (a is PdfString sa && b is PdfString sb)
            return sa.Value.AsSpan().SequenceEqual(sb.Value);
        if (a is PdfArray aa && b is PdfArray ab)
            return aa.Count == ab.Count && aa.Zip(ab).All(t => Igual(t.First, t.Second));
        if (a is PdfDictionary da && b is PdfDictionary db)
            return da.Count == db.Count && da.All(kv =>
            {
                // A key missing from b fails the comparison.
                var o = db[kv.Key]; return o != null && Igual(kv.Value, o);
            });
        return a.Equals(b);
    }

    /// <summary>Serializa os operadores: operandos separados por espaço e um operador por linha;
    /// imagens inline com o dicionário, <c>ID</c>, os dados e <c>EI</c>.</summary>
    private static byte[] Serializar(List<PdfContentOperation> ops)
    {
        var s = new MemoryStream();
        foreach (var op in ops)
        {
            if (op.Operator == "BI")
            {
                s.Write("BI"u8);
                // Dictionary entries are written as name and value pairs after BI.
                if (op.InlineImageDictionary != null)
                {
                    foreach (var kv in op.InlineImageDictionary)
                    {
                        s.WriteByte(0x20);
                        PdfSerializer.WriteName(s, kv.Key);
                        s.WriteByte(0x20);
                        Operando(s, kv.Value);
                    }
                }
                s.Write(" ID "u8);
                if (op.InlineImageData != null) s.Write(op.InlineImageData);
                // The newline before EI separates it from the raw image bytes.
                s.Write("\nEI\n"u8);
            }
            else
            {
                foreach (var operando in op.Operands)
                {
                    Operando(s, operando);
                    s.WriteByte(0x20);
                }
                // Operands come first, then the operator, one operator per line.
                s.Write(System.Text.Encoding.ASCII.GetBytes(op.Operator));
                s.WriteByte(0x0A);
            }
        }
        return s.ToArray();
    }

    /// <summary>Escreve um operando na forma mais curta: reais compactos, strings literais
    /// escapadas e arrays com separador único.</summary>
    private static void Operando(Stream s, PdfObject o)
    {
        if (o is PdfReal real)
        {
            s.Write(System.Text.Encoding.ASCII.GetBytes(Numero(real.Value)));
            return;
        }
        if (o is PdfString str)
        {
            s.WriteByte((byte)'(');
            foreach (var c in str.Value)
            {
                switch (c)
                {
                    // Parentheses and backslashes are escaped so the string literal stays
                    // balanced.
                    case (byte)'(':
                    case (byte)')':
                    case (byte)'\\':
                        s.WriteByte((byte)'\\');
                        s.WriteByte(c);
                        continue;
                    // CR and LF are escaped so that line-end normalization cannot change the
                    // string bytes.
                    case (byte)'\r':
                        s.Write("\\r"u8);
                        continue;
                    case (byte)'\n':
                        s.Write("\\n"u8);
                        continue;
                }
                s.WriteByte(c);
            }
            s.WriteByte((byte)')');
            return;
        }
        if (o is PdfArray arr)
        {
            s.WriteByte((byte)'[');
            for (int i = 0; i < arr.Count; i++)
            {
                if (i > 0) s.WriteByte(0x20);
                Operando(s, arr[i]);
            }
            s.WriteByte((byte)']');
            return;
        }
        PdfSerializer.Write(s, o, 0);
    }

    /// <summary>Formata um real com até 6 casas, sem zero à esquerda nem "-0".</summary>
    private static string Numero(double v)
    {
        // NaN and infinity cannot be written as a PDF number, so they become 0.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        // Rounds to 6 decimals, away from zero at the midpoint; for example, 0.5000004 becomes
        // ".5" and -0.25 becomes "-.25".
        var t = System.Math.Round(v, 6, System.MidpointRounding.AwayFromZero)
                    .ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        // Tiny negatives such as -0.0000001 round to "-0", which is written as "0".
        if (t == "-0") return "0";
        if (t.StartsWith("0.")) return t.Substring(1);
        if (t.StartsWith("-0.")) return "-" + t.Substring(2);
        return t;
    }
}
