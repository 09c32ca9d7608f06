using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Talvibex.Core.Pdf;

// Aplicação das imagens: para cada imagem-objeto, coleta, em TODAS as páginas, a maior
// dimensão com que é desenhada (pt) pela percorrida do fluxo de conteúdo de cada página.
// A partir dela segue o DPI efetivo — o sinal que diz onde há folga para redimensionar.
public static class PdfImagePlacement
{
    // Profundidade máxima de formulários aninhados sob o percurso; acima disso o conteúdo
    // aninhado é ignorado (PDFs patológicos com cadeia de Do profunda não estouram pilha).
    private const int MaxProf = 12;

    // Percorre o fluxo de conteúdo de cada página — e também as aparências normais das
    // anotações —, pondo os operadores q/Q/cm numa pilha de matrizes e traduzindo cada `Do`
    // cuja imagem esteja nos /Resources na dimensão escalar da imagem sob o CTM vigente.
    // Formulários acionados por `Do` são percorridos recursivamente com a pilha zerada e a
    // /Matrix deles compondo sobre o CTM onde foram chamados; /Resources do formulário
    // substituem os do pai. Fluxo irrecuperável (PdfException) é ignorado; cancelamento
    // propaga. Um formulário já percorrido com a mesma matriz efetiva reaproveita o
    // resultado, e nunca entra em reentrância.
    //
    // Devolve, por objeto de imagem (usado ou não), o uso agregado das instâncias; máscaras
    // herdam a maior dimensão das imagens que as usam.
    public static IReadOnlyDictionary<int, ImageUsage> Analyze(PdfDocument doc, CancellationToken ct)
    {
        // Every image stream gets an entry, so images never drawn still come back with UseCount 0
        // and EffectiveDpi 0.
        var usos = new Dictionary<int, ImageUsage>();
        foreach (int n in doc.ObjectNumbers())
        {
            ct.ThrowIfCancellationRequested();
            // Only stream objects with /Subtype /Image count; forms and other streams are reached
            // later through `Do`.
            if (doc.GetObject(n) is not PdfStream s || s.Dictionary.GetName("Subtype") != "Image") continue;
            usos[n] = new ImageUsage { ObjectNumber = n,
                PixelWidth = (int)Math.Clamp(s.Dictionary.GetInt("Width") ?? 0L, 0L, int.MaxValue),
                PixelHeight = (int)Math.Clamp(s.Dictionary.GetInt("Height") ?? 0L, 0L, int.MaxValue) };
        }
        // Marca as imagens referenciadas como /SMask ou /Mask de outra imagem.
        foreach (ImageUsage u in usos.Values)
        {
            var d = ((PdfStream)doc.GetObject(u.ObjectNumber)).Dictionary;
            // Mask flags are set only when the mask is itself an image object known in usos; a
            // direct (non-reference) mask is not tracked.
            if (d["SMask"] is PdfReference smR && usos.TryGetValue(smR.Number, out var smU)) smU.UsedAsSMask = true;
            if (d["Mask"] is PdfReference mkR && usos.TryGetValue(mkR.Number, out var mkU)) mkU.UsedAsMask = true;
        }
        var ctx = new Contexto { Doc = doc, Usos = usos, Ct = ct };
        foreach (PdfPage pg in doc.Pages)
        {
            ct.ThrowIfCancellationRequested();
            // Aplicar records this page number for every placement found until the next page
            // starts.
            ctx.Pagina = pg.Index;
            var res = pg.Resources;
            try
            {
                var lista = new List<(int n, double wPt, double hPt)>();
                // Each page starts from the identity matrix, so sizes are in page user-space
                // points.
                Percorrer(ctx, pg.GetContentBytes(), res, M.I, 0, lista);
                // Placements are applied only after the whole page walk succeeds; a PdfException
                // mid-stream drops the whole page's list.
                Aplicar(ctx, lista);
            }
            catch (PdfException) { }                             // fluxo irrecuperável da página
            // Aparências de anotações também pintam; dimensiona-se como a anotação é na página.
            if (doc.Resolve(pg.Dictionary["Annots"]) is PdfArray anots)
                foreach (PdfObject a in anots)
                {
                    if (doc.Resolve(a) is not PdfDictionary ad) continue;
                    if (doc.Resolve(ad["AP"]) is not PdfDictionary ap) continue;
                    // An annotation without a readable /Rect is skipped, since its appearance
                    // cannot be sized on the page.
                    var rect = PdfRect.FromObject(ad["Rect"] ?? PdfNull.Instance, doc);
                    if (!rect.HasValue) continue;
                    var ns = doc.Resolve(ap["N"]); var cand = new List<PdfObject>();
                    if (ns is PdfStream) cand.Add(ap["N"]);
                    else if (ns is PdfDictionary states) foreach (var kv in states) cand.Add(kv.Value);
                    foreach (PdfObject n in cand)
                        if (doc.Resolve(n) is PdfStream fs)
                        {
                            var m = MatrizAparencia(doc, fs, rect.Value);
                            var soProprios = new List<(int n, double wPt, double hPt)>();
                            // The page resources are the fallback when the appearance has none.
                            // false skips reapplying /Matrix, which MatrizAparencia already folded
                            // in.
                            try { ExecutarForm(ctx, n, fs, res, m, 0, soProprios, false); }
                            catch (PdfException) { }
                            // Each appearance gets its own list, so a failing appearance does not
                            // discard what earlier ones found.
                            Aplicar(ctx, soProprios);
                        }
                }
        }
        foreach (ImageUsage u in usos.Values)                    // a máscara acompanha a imagem pintada
        {
            var d = ((PdfStream)doc.GetObject(u.ObjectNumber)).Dictionary;
            foreach (string key in new[] { "SMask", "Mask" })
                if (d[key] is PdfReference r && usos.TryGetValue(r.Number, out var m2) && u.UseCount > 0)
                {
                    m2.MaxDisplayWidthPt = Math.Max(m2.MaxDisplayWidthPt, u.MaxDisplayWidthPt);
                    m2.MaxDisplayHeightPt = Math.Max(m2.MaxDisplayHeightPt, u.MaxDisplayHeightPt);
                    foreach (int p in u.Pages) m2.Pages.Add(p);
                }
        }
        foreach (ImageUsage u in usos.Values)
        {
            // Zero size or zero pixel counts give 0 rather than dividing by zero or reporting an
            // infinite resolution.
            if (u.MaxDisplayWidthPt <= 1e-9 || u.MaxDisplayHeightPt <= 1e-9 || u.PixelWidth <= 0 || u.PixelHeight <= 0)
                { u.EffectiveDpi = 0; continue; }                             // degenerada/invisível
            // Points are 1/72 inch. For example, 600 px drawn 144 pt wide (2 in) gives 300 dpi.
            // The smaller axis value is the one reported.
            double dx = u.PixelWidth / (u.MaxDisplayWidthPt / 72), dy = u.PixelHeight / (u.MaxDisplayHeightPt / 72);
            u.EffectiveDpi = Math.Min(dx, dy);
        }
        return usos;
    }

    private static void Aplicar(Contexto ctx, List<(int n, double wPt, double hPt)> lista)
    {
        foreach (var (n, wPt, hPt) in lista)
            if (ctx.Usos.TryGetValue(n, out var u))
            {
                // UseCount counts placements, not distinct pages; Pages is a set.
                u.UseCount++; u.Pages.Add(ctx.Pagina);
                if (wPt > u.MaxDisplayWidthPt) u.MaxDisplayWidthPt = wPt;
                if (hPt > u.MaxDisplayHeightPt) u.MaxDisplayHeightPt = hPt;
            }
    }

    // Matriz da aparência: /Matrix (identidade se ausente) compondo sobre a transformação
    // que leva /BBox (pré-transformada) ao /Rect da anotação — encolhe/estica até caber.
    private static M MatrizAparencia(PdfDocument doc, PdfStream fs, PdfRect rect)
    {
        M m = LerMatriz(doc, fs.Dictionary["Matrix"]) ?? M.I;
        PdfRect bb = PdfRect.FromObject(fs.Dictionary["BBox"] ?? PdfNull.Instance, doc) ?? new PdfRect(0, 0, 1, 1);
        // pontos do bbox passados por Matrix → caixa alinhada aos eixos
        var pts = new[] { m.Ap(bb.X1, bb.Y1), m.Ap(bb.X2, bb.Y1), m.Ap(bb.X1, bb.Y2), m.Ap(bb.X2, bb.Y2) };
        double xMin = pts.Min(p => p.Item1), xMax = pts.Max(p => p.Item1), yMin = pts.Min(p => p.Item2), yMax = pts.Max(p => p.Item2);
        // A bbox that collapses to zero width or height on an axis keeps scale 1 there instead of
        // dividing by zero.
        double sx = xMax - xMin > 1e-9 ? rect.Width / (xMax - xMin) : 1, sy = yMax - yMin > 1e-9 ? rect.Height / (yMax - yMin) : 1;
        // Maps the transformed bbox corner (xMin, yMin) to the rect corner (X1, Y1), scaled to
        // fill the rect.
        var encaixe = new M(sx, 0, 0, sy, rect.X1 - xMin * sx, rect.Y1 - yMin * sy);
        // Applies /Matrix first, then the fit into the rect.
        return m.Mul(encaixe);
    }

    private static M? LerMatriz(PdfDocument doc, PdfObject? o)
    {
        // Fewer than six entries or a non-array makes callers fall back to identity.
        if (doc.Resolve(o) is not PdfArray a || a.Count < 6) return null;
        var v = new double[6];
        for (int i = 0; i < 6; i++)
        {
            var n = PdfSerializer.AsNumber(doc.Resolve(a[i]));
            if (n is null || double.IsNaN(n.Value) || double.IsInfinity(n.Value)) return null;   // evita propagar NaN/Inf na matriz
            v[i] = n.Value;
        }
        return new M(v[0], v[1], v[2], v[3], v[4], v[5]);
    }

    /// <summary>
    /// Missing, non-numeric or non-finite operands become 0, so one bad cm operand cannot poison
    /// the CTM with NaN.
    /// </summary>
    private static double Num(PdfObject? o) { var d = PdfSerializer.AsNumber(o) ?? 0; return double.IsNaN(d) || double.IsInfinity(d) ? 0 : d; }

    /// Percorre operadores (já decodificados) em busca de `Do` cuja imagem esteja nos
    /// /Resources, registrando a dimensão escalar da imagem no espaço do usuário da página —
    /// vetores unitários transformados pelo CTM. q/Q guardam o CTM numa pilha; cm compõe
    /// sobre o vigente. `Do` de formulário é seguido recursivamente (com /Resources próprios
    /// e limite de profundidade). O cancelamento é conferido a cada 4096 operadores.
    private static void Percorrer(Contexto ctx, byte[] conteudo, PdfDictionary res, M ctm0, int prof,
        List<(int n, double wPt, double hPt)> saida)
    {
        PdfDocument doc = ctx.Doc;
        var pilha = new Stack<M>();
        M ctm = ctm0;
        foreach (PdfContentOperation op in PdfContentParser.Parse(conteudo))
        {
            // A shared counter across pages and forms, so the check runs every 4096 operators
            // overall.
            if ((++ctx.Operacoes & 0xFFF) == 0) ctx.Ct.ThrowIfCancellationRequested();   // fluxo com milhões de operadores cancela no meio
            switch (op.Operator)
            {
                case "q":
                    // Past 4096 saved states, q is ignored, so a later Q restores an older matrix.
                    if (pilha.Count < 4096) pilha.Push(ctm);                            // hostil: não estoura memória
                    break;
                case "Q":
                    if (pilha.Count > 0) ctm = pilha.Pop();
                    break;
                case "cm" when op.Operands.Count >= 6:
                    // Only the last six operands are used, in case extra operands come before
                    // them.
                    var o = op.Operands; int b = o.Count - 6;
                    var concat = new M(Num(o[b]), Num(o[b + 1]), Num(o[b + 2]), Num(o[b + 3]), Num(o[b + 4]), Num(o[b + 5]));
                    // cm premultiplies: new CTM = cm × current, matching row-vector points.
                    ctm = concat.Mul(ctm);                                              // concatena sobre o CTM vigente
                    break;
                case "Do" when op.Operands.Count >= 1 && op.Operands[op.Operands.Count - 1] is PdfName nome:
                    // Names are looked up only in the current resource dictionary, which is the
                    // form's own inside a form.
                    PdfDictionary? xobj = doc.Resolve(res["XObject"]) as PdfDictionary;
                    if (xobj?[nome.Value] is { } rfc && doc.Resolve(rfc) is PdfStream fs)
                    {
                        string sub = fs.Dictionary.GetName("Subtype");
                        // Only indirect image references are recorded, because usage is keyed by
                        // object number.
                        if (sub == "Image" && rfc is PdfReference refn)
                            // Dimensão escalar no espaço do usuário da página — vetor
                            // unitário (largura na coluna de x, altura na de y) passado
                            // pelo CTM.
                            saida.Add((refn.Number, Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B), Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D)));
                        else if (sub == "Form")
                            ExecutarForm(ctx, rfc, fs, res, ctm, prof + 1, saida, true);
                    }
                    break;
            }
        }
    }

    // Executa um XObject Form (chamado por `Do`) como um mini-fluxo: /Matrix do form
    // compõe sobre o CTM vigente, /Resources do form substituem os do pai, e o percurso
    // não herda a pilha q/Q externa. Reentrância é podada por `ctx.EmAndamento` — um form
    // que se chama a si mesmo não é percorrido de novo.
    //
    // Memoização: chave = (n, parte linear da matriz efetiva) com as coordenadas × 1000
    // arredondadas — o form é decodificado/percorrido no máximo uma vez por chave e o
    // resultado é reaproveitado nas chamadas seguintes.
    private static void ExecutarForm(Contexto ctx, PdfObject refObj, PdfStream fs, PdfDictionary resPai,
        M ctm, int prof, List<(int n, double wPt, double hPt)> saida, bool aplicarMatrizForm)
    {
        if (prof > MaxProf) return;                                              // backstop do grafo patológico
        PdfDocument doc = ctx.Doc;
        // The form's /Matrix premultiplies the caller's CTM, in the same order as cm.
        M ctmEf = aplicarMatrizForm ? (LerMatriz(doc, fs.Dictionary["Matrix"]) ?? M.I).Mul(ctm) : ctm;
        int refn = refObj is PdfReference r ? r.Number : -1;
        // Translation is left out of the key: drawn sizes depend only on the linear part. Rounding
        // to 1/1000 merges matrices that differ by float noise.
        var chave = (refn, Q(ctmEf.A), Q(ctmEf.B), Q(ctmEf.C), Q(ctmEf.D));
        // A direct (non-reference) form gets refn −1 and is never memoized or guarded against
        // reentry; only MaxProf limits it.
        if (refn >= 0 && ctx.Memo.TryGetValue(chave, out List<(int n, double wPt, double hPt)>? hit))
            { saida.AddRange(hit); return; }                                     // mesma matriz efetiva → mesmas imagens, sem redecodificar
        // A form already on the current call chain is skipped. The finally block removes it, so
        // sibling calls can still enter it.
        if (refn >= 0 && !ctx.EmAndamento.Add(refn)) return;                     // reentrância
        try
        {
            PdfDictionary res = doc.Resolve(fs.Dictionary["Resources"]) as PdfDictionary ?? resPai;
            var imgs = new List<(int n, double wPt, double hPt)>();
            byte[] dados;
            try { dados = fs.GetDecodedData(); }
            catch (PdfException) { return; }                                    // fluxo irrecuperável: ignora-se e segue
            Percorrer(ctx, dados, res, ctmEf, prof, imgs);
            // A result is stored only after the walk completes; an exception leaves no memo entry.
            if (refn >= 0) ctx.Memo[chave] = imgs;
            saida.AddRange(imgs);
        }
        finally { if (refn >= 0) ctx.EmAndamento.Remove(refn); }
    }

    /// <summary>
    /// For example, 0.70710678 becomes 707.
    /// </summary>
    private static long Q(double v) => (long)Math.Round(v * 1000);

    private readonly record struct M(double A, double B, double C, double D, double E, double F)
    {
        public static readonly M I = new(1, 0, 0, 1, 0, 0);
        /// <summary>
        /// Row-vector product this × o: this transform applies first, then o.
        /// </summary>
        public M Mul(M o) => new(A * o.A + B * o.C, A * o.B + B * o.D, C * o.A + D * o.C, C * o.B + D * o.D, E * o.A + F * o.C + o.E, E * o.B + F * o.D + o.F);
        /// <summary>
        /// Maps a point with the row-vector convention [x y 1] × M, as in PDF.
        /// </summary>
        public (double, double) Ap(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
    }

    private sealed class Contexto
    {
        public required PdfDocument Doc;                                         // documento
        public required Dictionary<int, ImageUsage> Usos;                        // objeto da imagem → uso agregado
        public CancellationToken Ct;                                             // cancelamento do chamador
        public int Pagina;                                                       // página do percurso corrente
        // memoização do percurso de formulário por (refnum + parte linear da matriz efetiva
        // escalada por 1000 e arredondada):
        public readonly Dictionary<(int n, long a, long b, long c, long d), List<(int n, double wPt, double hPt)>> Memo = new();
        public readonly HashSet<int> EmAndamento = new();                         // formulários em andamento (poda reentrância)
        public long Operacoes;                                                    // operadores percorridos
    }
}
