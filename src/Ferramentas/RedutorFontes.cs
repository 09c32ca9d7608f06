using System.IO.Compression;
using Talvibex.Core.Fontes;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Ferramentas;


internal static class RedutorFontes
{
    /// <summary>
    /// Writes only when TALVIBEX_DEBUG_FONTES is exactly "1"; any other value, or none, keeps it
    /// silent.
    /// </summary>
    private static void D(string m)
    {
        if (Environment.GetEnvironmentVariable("TALVIBEX_DEBUG_FONTES") == "1") Console.Error.WriteLine("[fontes] " + m);
    }
    
    /// <summary>
    /// Reduz as fontes Type0 Identity embutidas aos CIDs que o conteúdo mostra: /W só com as
    /// larguras usadas e o FontFile2 não compartilhado trocado por um subconjunto, quando menor.
    /// Devolve a economia estimada em bytes; qualquer leitura incompleta deixa tudo intocado.
    /// </summary>
    internal static long Reduzir(PdfDocument doc, CancellationToken ct)
    {
        var e = new Estado { Doc = doc, Ct = ct };
        foreach (var pagina in doc.Pages)
        {
            ct.ThrowIfCancellationRequested();
            Percorrer(e, pagina.GetContentBytes(), pagina.Resources, 0);
            if (e.Falhou) { D("conteúdo ilegível: fontes intocadas"); return 0; }
        }
        var inseguras = new HashSet<int>();
        var refs = new Dictionary<int, int>();
        foreach (var num in doc.ObjectNumbers().ToList())
            Vasculhar(doc, doc.GetObject(num), e.MapasLidos, inseguras, refs, 0);
        Vasculhar(doc, doc.Trailer, e.MapasLidos, inseguras, refs, 0);

        long economia = 0;
        foreach (var (numFonte, cids) in e.Cids)
        {
            ct.ThrowIfCancellationRequested();
            if (inseguras.Contains(numFonte)) { D($"fonte {numFonte}: usada fora do conteúdo lido"); continue; }
            if (doc.GetObject(numFonte) is not PdfDictionary fonte || fonte.GetName("Subtype") != "Type0"
                || fonte.GetName("Encoding") is not ("Identity-H" or "Identity-V")) continue;
            // The descendant and its descriptor must belong to this font alone: their CIDs are
            // the ones collected for it.
            if (doc.Resolve(fonte["DescendantFonts"]) is not PdfArray { Count: > 0 } desc
                || !Exclusivo(desc[0], refs) || doc.Resolve(desc[0]) is not PdfDictionary cidFont) continue;
            economia += ReduzirLarguras(doc, cidFont, cids);

            if (cidFont.GetName("Subtype") != "CIDFontType2" || !Exclusivo(cidFont["FontDescriptor"], refs)
                || doc.Resolve(cidFont["FontDescriptor"]) is not PdfDictionary fd
                || fd["FontFile2"] is not PdfReference rff || refs.GetValueOrDefault(rff.Number) != 1
                || doc.GetObject(rff.Number) is not PdfStream ff) continue;
            if (LerMapa(doc, cidFont) is not { } mapa) continue;
            try
            {
                var sub = FonteTrueType.Carregar(ff.GetDecodedData()).Subconjunto(cids.Select(mapa));
                var comp = Deflate(sub);
                var antes = ff.RawLength;
                if (comp.Length >= antes) continue;
                ff.Dictionary.Remove("Length1");
                ff.SetData(comp, PdfName.Of("FlateDecode"), null);
                ff.Dictionary.Set("Length1", sub.Length);
                economia += antes - comp.Length;
                D($"fonte {numFonte}: {antes} -> {comp.Length} bytes");
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or PdfException
                                       or IndexOutOfRangeException or ArgumentException)
            { D($"fonte {numFonte}: {ex.Message}"); }
        }
        return economia;
    }

    // Direct objects belong to their parent; an indirect one only when referenced once.
    private static bool Exclusivo(PdfObject? o, Dictionary<int, int> refs) =>
        o is not PdfReference r || refs.GetValueOrDefault(r.Number) == 1;

    // ============================================================ a fonte
    
    private static long ReduzirLarguras(PdfDocument doc, PdfDictionary cidFont, HashSet<int> cids)
    {
        // A /W that is missing or not an array leaves the font untouched and reports nothing
        // saved.
        if (doc.Resolve(cidFont["W"]) is not PdfArray w) return 0;
    
        var larguras = new Dictionary<int, PdfObject>();
        var antes = (long)w.ToString()!.Length;
    
        // /W mixes two forms: "c [w1 w2 …]" gives widths from c onward, and "c1 c2 w" gives one
        // width to the whole range. Any other shape returns 0 before anything is changed.
        for (int i = 0; i < w.Count;)
        {
            if (PdfSerializer.AsNumber(doc.Resolve(w[i])) is not { } c0) return 0;
            if (i + 1 < w.Count && doc.Resolve(w[i + 1]) is PdfArray arr)
            {
                for (int k = 0; k < arr.Count; k++)
                    if (cids.Contains((int)c0 + k)) larguras[(int)c0 + k] = doc.Resolve(arr[k]);
                i += 2;
            }
            else if (i + 2 < w.Count && PdfSerializer.AsNumber(doc.Resolve(w[i + 1])) is { } c1)
            {
                var lg = doc.Resolve(w[i + 2]);
                // The 1,000,000 cap keeps a huge or reversed range from turning into a long loop.
                for (long c = (long)c0; c <= (long)c1 && c - (long)c0 < 1_000_000; c++)
                    if (cids.Contains((int)c)) larguras[(int)c] = lg;
                i += 3;
            }
            else return 0;
        }
    
        // Keys are sorted so that each run of consecutive CIDs becomes one "c [w…]" entry. For
        // example, CIDs {3,4,5,9} give [3 [w3 w4 w5] 9 [w9]].
        var ordenados = larguras.Keys.OrderBy(x => x);
        var lista = new List<PdfObject>();
        foreach (var grupo in Agrupar(ordenados))
        {
            lista.Add(new PdfInteger(grupo[0]));
            lista.Add(new PdfArray(grupo.Select(c => larguras[c])));
        }
    
        var novo = new PdfArray(lista);
        // The new array replaces /W only after the whole old one has parsed, so a malformed /W is
        // never half rewritten.
        cidFont.Set("W", novo);
        // This is an estimate from the serialized lengths, floored at zero when the rewrite comes
        // out longer.
        return Math.Max(0, antes - (long)novo.ToString()!.Length) / 3;   // entradas poupadas
    }
    
    // maiores sequências de cids consecutivos dentro do set ordenado
    private static IEnumerable<List<int>> Agrupar(IEnumerable<int> ordenados)
    {
        // Yields the sorted input in runs: 1,2,3,7,8 gives [1,2,3] and [7,8]. Empty input yields
        // nothing.
        List<int>? atual = null;
        foreach (var c in ordenados)
        {
            if (atual is { Count: > 0 } && c == atual[^1] + 1) atual.Add(c);
            else { if (atual != null) yield return atual; atual = [c]; }
        }
        if (atual != null) yield return atual;
    }
    
    private static byte[] Deflate(byte[] dados)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms readable after the zlib stream is disposed, and disposing is what
        // flushes the final block before ToArray.
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(dados);
        return ms.ToArray();
    }
    
    // ============================================================ a análise
    
    private sealed class Estado
    {
        public required PdfDocument Doc;
        public CancellationToken Ct;
        /// <summary>
        /// Keyed by the object number of the font reference, so the same font used under different
        /// resource names shares one set.
        /// </summary>
        public readonly Dictionary<int, HashSet<int>> Cids = [];
        /// <summary>
        /// Reference equality: two equal-looking dictionaries still count as different ones read.
        /// </summary>
        public readonly HashSet<PdfDictionary> MapasLidos = new(ReferenceEqualityComparer.Instance);
        public readonly HashSet<PdfStream> FormsLidos = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Once set, the walk stops and the collected CIDs should not be treated as complete.
        /// </summary>
        public bool Falhou;
        public long Operacoes;
    }
    
    // mapa CID → GID da fonte: identidade quando ausente ou /Identity, tabela de 2 bytes quando é stream.
    private static Func<int, int>? LerMapa(PdfDocument doc, PdfDictionary cidFont)
    {
        var o = doc.Resolve(cidFont["CIDToGIDMap"]);
        if (o is null || (o is PdfName { Value: "Identity" })) return c => c;   // é o caso comum
        if (o is not PdfStream ss) return null;
        var b = ss.GetDecodedData();
        // Each CID takes two big-endian bytes at offset 2·c. For example, CID 3 reads bytes 6 and
        // 7. A CID past the table maps to 0.
        return c => 2 * c + 1 < b.Length ? (b[2 * c] << 8) | b[2 * c + 1] : 0;
    }
    
    // Percorre o conteúdo registrando, por fonte, os cids mostrados; desce em padrões, type3 e forms.
    private static void Percorrer(Estado e, byte[] conteudo, PdfDictionary res, int prof)
    {
        var doc = e.Doc;
    
        // Only font dictionaries that were actually walked are recorded, so fonts reached
        // elsewhere can be told apart later.
        var fontes = doc.Resolve(res["Font"]) as PdfDictionary;
        if (fontes != null) e.MapasLidos.Add(fontes);
        // padrões de tipo 1: o conteúdo deles é varrido como o de um form, com seu próprio
        // Resources quando o têm.
        if (doc.Resolve(res["Pattern"]) is PdfDictionary patterns)
            foreach (var kv in patterns)
                if (doc.Resolve(kv.Value) is PdfStream pst && pst.Dictionary.GetInt("PatternType") == 1)
                    Form(e, pst, res, prof);
        // type3: o CharProcs inteiro é varrido, com os recursos da fonte ou, na falta deles,
        // os do conteúdo corrente.
        if (doc.Resolve(res["Font"]) is PdfDictionary fs)
            foreach (var kv in fs)
                if (doc.Resolve(kv.Value) is PdfDictionary f &&
                    f.GetName("Subtype") == "Type3" &&
                    doc.Resolve(f["Resources"]) is var gr &&
                    doc.Resolve(f["CharProcs"]) is PdfDictionary cp)
                {
                    var res2 = gr as PdfDictionary ?? res;
                    foreach (var g in cp)
                        if (doc.Resolve(g.Value) is PdfStream gs && e.FormsLidos.Add(gs))
                            Percorrer(e, gs.GetDecodedData(), res2, prof + 1);
                }
    
        int? fonte = null;                       // domínio do Tf corrente
        var pilha = new Stack<int?>();           // salva/restaura dentro de q…Q: quem está desenhado
                                                 // depois do Q volta a ser o que estava antes do q
    
        foreach (var op in PdfContentParser.Parse(conteudo, () => e.Falhou = true))
        {
            // Cancellation is checked only every 4096 operators to keep the hot loop cheap.
            if (++e.Operacoes % 4096 == 0) e.Ct.ThrowIfCancellationRequested();
            switch (op.Operator)
            {
                // Pushes beyond 4096 are ignored, and a Q with an empty stack keeps the current
                // font instead of throwing.
                case "q" when pilha.Count < 4096: pilha.Push(fonte); break;
                case "Q" when pilha.Count > 0: fonte = pilha.Pop(); break;
    
                case "Tf":
                    // A Tf that names no indirect font clears the font, so strings shown
                    // afterwards are not credited to the previous one.
                    fonte = null;
                    if (op.Operands.Count >= 2
                        && op.Operands[^2] is PdfName nf
                        && fontes?[nf.Value] is PdfReference rf)
                        fonte = rf.Number;
                    else if (op.Operands.Count >= 2) e.Falhou = true;   // Tf com operando ruim
                    break;
    
                case "Tj" or "'":
                    // For ' and " the string is the last operand, after any spacing numbers.
                    Registrar(e, fonte, op.Operands.Count > 0 ? op.Operands[^1] : null);
                    break;
                case "\"":
                    Registrar(e, fonte, op.Operands.Count > 0 ? op.Operands[^1] : null);
                    break;
                case "TJ":
                    if (op.Operands.Count > 0 && op.Operands[^1] is PdfArray arr)
                        foreach (var el in arr) Registrar(e, fonte, el);
                    break;
    
                // Form XObject: o corpo é conteúdo como outro qualquer, com seu próprio mapa de fontes.
                case "Do" when op.Operands.Count > 0
                            && op.Operands[^1] is PdfName dnome
                            && doc.Resolve(res["XObject"]) is PdfDictionary xo
                            && doc.Resolve(xo[dnome.Value]) is PdfStream xs
                            && xs.Dictionary.GetName("Subtype") == "Form":
                    Form(e, xs, res, prof);
                    break;
            }
            if (e.Falhou) break;
        }
    }
    
    private static void Form(Estado e, PdfStream fs, PdfDictionary resPai, int prof)
    {
        // The depth limit and the visited set together stop cycles of forms or patterns from
        // recursing forever.
        if (prof > 24 || !e.FormsLidos.Add(fs)) return;
        // A form without its own Resources inherits the caller's.
        var res = e.Doc.Resolve(fs.Dictionary["Resources"]) as PdfDictionary ?? resPai;
        Percorrer(e, fs.GetDecodedData(), res, prof + 1);
    }
    
    private static void Registrar(Estado e, int? fonte, PdfObject? s)
    {
        if (s is not PdfString ps || fonte is null) return;
        if (!e.Cids.TryGetValue(fonte.Value, out var set)) e.Cids[fonte.Value] = set = [];
        var b = ps.Value;
        // Codes are read as 2-byte big-endian values. An odd trailing byte is dropped: 5 bytes
        // give 2 codes.
        for (int i = 0; i + 1 < b.Length; i += 2) set.Add((b[i] << 8) | b[i + 1]);
    }
    
    // Desce por dicionários e arrays contando as referências a cada objeto; as referências
    // diretamente sob uma entrada /Font ainda não lida são marcadas como inseguras.
    private static void Vasculhar(PdfDocument doc, PdfObject? o, HashSet<PdfDictionary> lidos,
                                  HashSet<int> inseguras, Dictionary<int, int> refs, int prof)
    {
        // Depth over 40 stops the descent, so very deep or cyclic direct structures end.
        if (o is null || prof > 40) return;
        switch (o)
        {
            // Only the stream's dictionary is searched; its data is not parsed.
            case PdfStream st: Vasculhar(doc, st.Dictionary, lidos, inseguras, refs, prof + 1); return;
            case PdfDictionary d:
                foreach (var k in d.Keys)
                {
                    var v = d[k];
                    if (v is PdfReference rf) refs[rf.Number] = refs.GetValueOrDefault(rf.Number) + 1;
                    if (k == "Font" && doc.Resolve(v) is { } fontAlvo)
                    {
                        // Fonts in a dictionary that Percorrer never walked may be used by content
                        // that was not scanned, so those font references are marked unsafe.
                        if (fontAlvo is PdfDictionary fd && !lidos.Contains(fd))
                        {
                            foreach (var vv in fd)
                                if (vv.Value is PdfReference r2) inseguras.Add(r2.Number);
                        }
                        else if (fontAlvo is PdfArray fa)
                        {
                            foreach (var vi in fa)
                                if (vi is PdfReference r3) inseguras.Add(r3.Number);
                        }
                    }
                    if (v is PdfDictionary or PdfArray) Vasculhar(doc, v, lidos, inseguras, refs, prof + 1);
                }
                break;
            case PdfArray arr:
                foreach (var el in arr)
                {
                    if (el is PdfReference r) refs[r.Number] = refs.GetValueOrDefault(r.Number) + 1;
                    if (el is PdfDictionary or PdfArray) Vasculhar(doc, el, lidos, inseguras, refs, prof + 1);
                }
                break;
        }
    }
}
