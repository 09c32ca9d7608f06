namespace Talvibex.Core.Pdf;

using System.Collections.Frozen;
using System.IO.Compression;
using Talvibex.Core.Imaging;

/// <summary>
/// Monta um PDF passo a passo: defina a árvore de páginas, adicione conteúdos, e <c>Save</c>.
/// </summary>
public sealed class PdfBuilder
{
    /// <summary>
    /// Object n lives at index n-1. A null entry is a reserved slot that must be filled with Set
    /// before Save. Add and Reserve only append, so numbers never shift while the builder is alive.
    /// </summary>
    internal readonly List<PdfObject> Objetos = []; // [n-1] = objeto n; nulo = reservado
    private readonly PdfReference _pagesRef;
    private readonly PdfReference _catalogRef;
    private readonly List<PdfReference> _paginas = [];
    private readonly List<(string Title, PdfReference PageRef)> _marcadores = [];
    private readonly List<PdfReference> _marcadorRefs = [];
    private PdfReference _outlinesRef;

    public PdfDictionary? Info { get; set; }

    public PdfBuilder()
    {
        // The page tree root and the catalog are reserved first, so they always get object numbers
        // 1 and 2. Pages can name /Parent before the tree itself is built in Save.
        _pagesRef = Reserve();
        _catalogRef = Reserve();
    }

    /// <summary>Adiciona um objeto e devolve a sua referência.</summary>
    public PdfReference Add(PdfObject obj)
    {
        Objetos.Add(obj ?? PdfNull.Instance);
        return new PdfReference(Objetos.Count, 0);
    }

    /// <summary>Reserva um slot (para objetos referenciados antes de existirem, ex. /Parent).</summary>
    public PdfReference Reserve()
    {
        Objetos.Add(null);
        return new PdfReference(Objetos.Count, 0);
    }

    /// <summary>Preenche um objeto reservado.</summary>
    public void Set(PdfReference r, PdfObject obj)
    {
        if (r.Number < 1 || r.Number > Objetos.Count)
            throw new ArgumentOutOfRangeException(nameof(r), "Referência não pertence a este documento.");
        Objetos[r.Number - 1] = obj ?? PdfNull.Instance;
    }

    /// <summary>Lê um objeto deste documento (depois do import, inclui as cópias).</summary>
    public PdfObject? Get(PdfReference r) =>
        r.Number >= 1 && r.Number <= Objetos.Count ? Objetos[r.Number - 1] : null;

    /// <summary>
    /// Contexts are keyed by reference identity, not by equality. Importing from the same source
    /// instance several times reuses one object map, so shared fonts and images are copied only
    /// once.
    /// </summary>
    private readonly Dictionary<PdfDocument, ImportContext> _ctx = new(ReferenceEqualityComparer.Instance);

    /// <summary>Importa uma página do doc fonte como página deste documento.</summary>
    public PdfReference ImportPage(PdfDocument src, int pageIndex)
        => ImportPages(src, [pageIndex])[0];

    /// <summary>
    /// Importa várias páginas do mesmo doc fonte, preservando o mapa de objetos — páginas que
    /// partilham recursos (fontes, imagens) não as duplicam. Referências a páginas fora do
    /// conjunto são removidas (nunca puxam o resto do documento); campos /Widget das páginas
    /// nele entram no /AcroForm do resultado, assim os formulários continuam preenchíveis.
    /// </summary>
    public IReadOnlyList<PdfReference> ImportPages(PdfDocument src, IEnumerable<int> pageIndexes)
        => ImportPages(src, pageIndexes, null, default);

    /// <summary>
    /// Como <see cref="ImportPages(PdfDocument,IEnumerable{int})"/>, com progresso por página
    /// (a que vai em curso, baseada em 1: <c>progresso(feitas, total)</c>) e cancelamento — a
    /// cópia percorre o grafo inteiro das páginas importadas, podendo demorar.
    /// </summary>
    public IReadOnlyList<PdfReference> ImportPages(PdfDocument src, IEnumerable<int> pageIndexes,
        Action<int, int>? progresso, CancellationToken ct)
    {
        var ctx = Contexto(src);
        var idx = pageIndexes.ToList();
        foreach (var i in idx)
            if (i < 0 || i >= src.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndexes),
                    $"Página {i + 1} não existe (o documento tem {src.PageCount} páginas).");

        // 1 passo: reservar todas as referências (antes de copiar, para poderem ligar).
        var refs = new List<PdfReference>(idx.Count);
        // All destinations are reserved before any copying starts. That way a link or field Kids
        // entry on page A that points to page B, later in the same batch, maps to B's new
        // reference instead of being dropped. PageMap keeps only the first mapping, so a page
        // index listed twice still resolves links to its first copy.
        foreach (var i in idx)
        {
            var r = Reserve(); refs.Add(r);
            var o = src.Pages[i].Reference;
            if (o is not null && !ctx.PageMap.ContainsKey(o.Number)) ctx.PageMap[o.Number] = r;
        }
        for (var i = 0; i < idx.Count; i++)
        {
            // Cancellation is checked between pages only. Pages that were already copied stay in
            // the document and in the page list; pages not copied leave PageMap, so later imports
            // do not link to their empty slots.
            if (ct.IsCancellationRequested)
                foreach (var k in ctx.PageMap.Where(kv => refs.IndexOf(kv.Value) >= i).Select(kv => kv.Key).ToList())
                    ctx.PageMap.Remove(k);
            ct.ThrowIfCancellationRequested();
            CopiarPagina(ctx, src.Pages[idx[i]], refs[i]);
            _paginas.Add(refs[i]);
            // Progress is 1-based. For 3 pages it reports (1,3), (2,3), (3,3), after each page has
            // been fully copied and drained.
            progresso?.Invoke(i + 1, idx.Count);
        }
        return refs;
    }

    // campos dos formulários das páginas importadas + recursos do AcroForm (fontes só referenciadas)
    private readonly List<PdfReference> _campos = [];
    private readonly HashSet<PdfReference> _camposSet = [];
    private PdfObject _acroDR, _acroDA;
    private readonly Queue<(ImportContext Ctx, PdfObject Obj, PdfReference Destino)> _fila = new();

    /// <summary>
    /// These keys are rebuilt by hand or dropped on purpose. Copying /Parent or /StructParents
    /// would drag in the source page tree or structure tree.
    /// </summary>
    private static readonly HashSet<string> ChavesPaginaEspeciais = new(StringComparer.Ordinal)
    { "Type", "Parent", "B", "StructParents", "Annots", "Resources", "MediaBox", "CropBox", "Rotate" };

    /// <summary>Contexto por documento fonte — um importador fica vivo a importar várias vezes.</summary>
    internal ImportContext Contexto(PdfDocument src, bool regrasDePagina = true)
    {
        if (!_ctx.TryGetValue(src, out var ctx))
        {
            ctx = new ImportContext { Src = src, RegrasDePagina = regrasDePagina };
            // PageNums is filled only under page rules. CopiarRef and CopiarKidsCampo use it to
            // tell page objects apart from everything else.
            if (regrasDePagina) ctx.PageNums = src.PageObjectNumbers();
            _ctx[src] = ctx;
        }
        return ctx;
    }

    /// <summary>Copia uma página do fonte pendurando-a na raiz /Pages indicada.</summary>
    internal PdfDictionary CopiarPaginaRegravada(ImportContext ctx, PdfPage p, PdfReference raiz)
    {
        var nova = new PdfDictionary();
        nova.Set("Type", new PdfName("Page"));
        nova.Set("Parent", raiz);
        foreach (var kv in p.Dictionary)
        {
            var k = kv.Key;
            // Rebuilt pages skip fewer keys than CopiarPagina. /Annots and /B are copied as they
            // stand here.
            if (k is "Type" or "Parent" or "Resources" or "MediaBox" or "CropBox" or "Rotate") continue;
            nova.Set(kv.Key, CopiarValor(ctx, kv.Value, 0));
        }
        var mb = p.MediaBox;
        nova.Set("MediaBox", mb.ToArray());
        // /CropBox is written only when the source had one and it differs from the MediaBox.
        if (p.CropBoxRaw is not null && p.CropBox != mb) nova.Set("CropBox", p.CropBox.ToArray());
        if (p.Rotate != 0) nova.Set("Rotate", p.Rotate);
        // Missing resources (ResourcesRaw already holds inherited ones) fall back to an empty
        // dictionary. Anything that is neither a dictionary nor a reference is not valid as
        // /Resources.
        PdfObject res = p.ResourcesRaw is not null ? CopiarValor(ctx, p.ResourcesRaw, 0) : null;
        nova.Set("Resources", res is PdfDictionary or PdfReference ? res : new PdfDictionary());
        // Draining here fills every slot reserved while copying, so no null entries are left
        // before the page is returned.
        Drenar();
        return nova;
    }

    /// <summary>Copia um objeto raiz do fonte e tudo o que dele depende.</summary>
    internal PdfObject CopiarRaiz(ImportContext ctx, PdfObject o)
    {
        if (o is null) return PdfNull.Instance;
        var r = CopiarValor(ctx, o, 0);
        Drenar();
        return r;
    }

    /// <summary>
    /// Streams and referenced objects are copied breadth-first through this queue rather than by
    /// recursion. Long chains of references therefore never grow the call stack. Each entry fills a
    /// slot that was reserved when the reference was first seen.
    /// </summary>
    private void Drenar()
    {
        while (_fila.Count > 0)
        {
            var (ctx, obj, destino) = _fila.Dequeue();
            Set(destino, CopiarCorpo(ctx, obj));
        }
    }

    private void CopiarPagina(ImportContext ctx, PdfPage p, PdfReference destino)
    {
        var src = ctx.Src;
        var nova = new PdfDictionary();
        nova.Set("Type", new PdfName("Page"));
        nova.Set("Parent", _pagesRef);
        foreach (var kv in p.Dictionary)
            if (!ChavesPaginaEspeciais.Contains(kv.Key))
                nova.Set(kv.Key, CopiarValor(ctx, kv.Value, 0));   // transportadas via import

        var mb = p.MediaBox;
        nova.Set("MediaBox", mb.ToArray());
        if (p.CropBoxRaw is not null && p.CropBox != mb) nova.Set("CropBox", p.CropBox.ToArray());
        if (p.Rotate != 0) nova.Set("Rotate", p.Rotate);

        PdfObject res = p.ResourcesRaw is not null ? CopiarValor(ctx, p.ResourcesRaw, 0) : null;
        nova.Set("Resources", res is PdfDictionary or PdfReference ? res : new PdfDictionary());

        // Anotações: para fora as que se referem a páginas de outro documento (um /Dest de um
        // link que aponta para outro doc deixaria a cópia presa a esse grafo); os widgets de
        // campo importados são registados para alimentar o /AcroForm.
        var widgets = new List<(PdfReference R, PdfDictionary A)>();
        if (src.Resolve(p.Dictionary["Annots"]) is PdfArray annots)
        {
            var keep = new PdfArray();
            foreach (var av in annots)
            {
                if (src.Resolve(av) is not PdfDictionary ad || !ManterAnotacao(ctx, ad)) continue;
                var novaAnot = CopiarValor(ctx, av, 0);
                // An annotation whose copy collapsed to null, such as a reference to a page that
                // was not copied, is left out of /Annots.
                if (novaAnot is PdfNull) continue;
                keep.Add(novaAnot);
                // Only indirect widgets are registered. A direct widget has no object number to
                // map into /Fields.
                if (ad.GetName("Subtype") == "Widget" && av is PdfReference ar)
                    widgets.Add((ar, ad));
            }
            if (keep.Count > 0) nova.Set("Annots", keep);
        }
        // The page is set before draining and before fields are registered. RegistrarCampo looks
        // up the field root in ctx.Map, and that map is only complete once the queue is empty.
        Set(destino, nova);
        Drenar();
        foreach (var (ar, ad) in widgets) RegistrarCampo(ctx, ar, ad);
    }

    /// <summary>Uma anotação da página importada é incluída apenas se não remover páginas copiadas.</summary>
    private static bool ManterAnotacao(ImportContext ctx, PdfDictionary ad)
    {
        var src = ctx.Src;
        // os links puxariam o grafo de páginas inteiro
        if (ad.GetName("Subtype") != "Link") return true;
        var dest = ad["Dest"];
        if (dest is null && src.Resolve(ad["A"]) is PdfDictionary act)
        {
            if (act.GetName("S") != "GoTo") return true;    // GoToR/JavaScript: imports seguros
            dest = act["D"];                                // e GoTo é mantido
            // A GoTo action with no /D has no target, so the link is dropped.
            if (dest is null) return false;                 // ação incompleta, sem alvo válido
        }
        if (dest is null) return true;

        dest = src.Resolve(dest);
        if (dest is PdfDictionary dd) dest = src.Resolve(dd["D"]);     // named dest (raro em Dest)
        // A link is kept only if its destination array starts with a page reference that belongs
        // to this import. Named string destinations fail this test and are dropped.
        return dest is PdfArray d && d.Count > 0 && d[0] is PdfReference pr
            && ctx.PageMap.ContainsKey(pr.Number);                      // aponta para uma página copiada
    }

    /// <summary>Widget import: se o campo (no topo da hierarquia) for copiado, junta ao AcroForm.</summary>
    private void RegistrarCampo(ImportContext ctx, PdfReference annotRef, PdfDictionary annot)
    {
        var src = ctx.Src;
        var root = annotRef; var rootD = annot;
        // The walk up the /Parent chain is capped at 32 steps, so a cyclic parent chain cannot
        // loop forever.
        for (var i = 0; i < 32; i++)
        {
            if (rootD["Parent"] is not PdfReference pr) break;
            if (src.Resolve(pr) is not PdfDictionary pd) break;
            root = pr; rootD = pd;
        }
        // If the top node has none of /FT, /T or /Kids, it is not a form field, so nothing is
        // registered.
        if (!rootD.ContainsKey("FT") && !rootD.ContainsKey("T") && !rootD.ContainsKey("Kids")) return;
        if (!ctx.Map.TryGetValue(root.Number, out var novo)) return;
        // The HashSet keeps /Fields free of duplicates when several widgets share one root field.
        // The list keeps the order in which fields were first seen.
        if (_camposSet.Add(novo)) _campos.Add(novo);

        // /DR and /DA are taken once per source document, and the first source that supplies them
        // wins.
        if (!ctx.CamposCapturados)                     // recursos só referenciados do AcroForm
        {
            ctx.CamposCapturados = true;
            if (src.Resolve(src.Catalog["AcroForm"]) is PdfDictionary af)
            {
                if (_acroDR is null && af["DR"] is not null) _acroDR = CopiarValor(ctx, af["DR"], 0);
                if (_acroDA is null && af["DA"] is not null) _acroDA = CopiarValor(ctx, af["DA"], 0);
                Drenar();
            }
        }
    }

    private PdfObject CopiarCorpo(ImportContext ctx, PdfObject obj)
    {
        if (obj is PdfStream s)
        {
            var d = CopiarDict(ctx, s.Dictionary, 0);
            // stream de doc encriptado: sai o filtro /Crypt do stream original
            if (s.Origin is not null && ctx.Src.IsEncrypted) RemoverFiltroCrypt(d);
            // /Length is dropped so the writer can set it from the actual data.
            d.Remove("Length");
            return s.ShareData(d);
        }
        return CopiarValor(ctx, obj, 0);
    }

    /// <summary>Retira um /Crypt do início dos filtros (e o respetivo /DecodeParms).</summary>
    private static void RemoverFiltroCrypt(PdfDictionary d)
    {
        var filtro = d["Filter"];
        if (filtro is PdfName n && n.Value == "Crypt")
        {
            d.Remove("Filter"); d.Remove("DecodeParms");
            return;
        }
        if (filtro is PdfArray a && a.Count > 0 && a[0] is PdfName f0 && f0.Value == "Crypt")
        {
            // DecodeParms is shifted the same way, so it stays aligned with the remaining filters.
            // For example, [/Crypt /FlateDecode] becomes /FlateDecode as a one-element array.
            var resto = new PdfArray(a.Skip(1));
            if (resto.Count == 0) d.Remove("Filter"); else d.Set("Filter", resto);
            if (d["DecodeParms"] is PdfArray dp && dp.Count > 0)
            {
                var rd = new PdfArray(dp.Skip(1));
                if (rd.Count == 0) d.Remove("DecodeParms"); else d.Set("DecodeParms", rd);
            }
        }
    }

    private PdfObject CopiarValor(ImportContext ctx, PdfObject v, int prof)
    {
        // Past 200 levels of directly nested arrays or dictionaries, the value becomes null
        // instead of overflowing the stack.
        if (prof > 200) return PdfNull.Instance;      // guarda de profundidade
        switch (v)
        {
            case PdfReference r:
                return CopiarRef(ctx, r);
            case PdfDictionary d:
                return CopiarDict(ctx, d, prof);
            case PdfArray arr:
                var na = new PdfArray();
                foreach (var e in arr) na.Add(CopiarValor(ctx, e, prof + 1));
                return na;
            case PdfStream st:
                var nr = Reserve();
                // Streams are never copied inline. Each one gets its own reserved object and a
                // queue entry.
                _fila.Enqueue((ctx, st, nr));
                return nr;
            case PdfOperatorToken:
                return PdfNull.Instance;
            default:
                return v;                                  // primitivos (string/número/bool/nome/null)
        }
    }

    private PdfObject CopiarRef(ImportContext ctx, PdfReference r)
    {
        var src = ctx.Src;
        // link de outra página: mapeia se já copiada, senão descarta (Null)
        if (ctx.RegrasDePagina && ctx.PageNums.Contains(r.Number))
            return ctx.PageMap.TryGetValue(r.Number, out var outp) ? outp : (PdfObject)PdfNull.Instance;

        // This lookup runs before GetObject, so shared objects and cycles resolve to the single
        // copy that already exists.
        if (ctx.Map.TryGetValue(r.Number, out var novo)) return novo;

        // nó da árvore de páginas original: substitui pela nossa raiz (cai aqui via /Kids ou /Parent)
        if (ctx.NovaRaizPaginas is not null && ctx.NosArvore.Contains(r.Number))
            return ctx.NovaRaizPaginas;

        var obj = src.GetObject(r.Number);
        if (obj is PdfNull) return PdfNull.Instance;     // objeto em falta/livre: não copiar
        // catálogo/estruturas, páginas e árvores de páginas não se copiam por referência
        if (ctx.RegrasDePagina && obj is PdfDictionary dd
                && dd.GetName("Type") is "Page" or "Pages" or "Catalog" or "StructTreeRoot" or "StructElem" or "Outlines")
            return PdfNull.Instance;
        var n = Reserve();
        // The mapping is recorded before the object is queued. A cycle that comes back to this
        // object then gets the same reference.
        ctx.Map[r.Number] = n;
        _fila.Enqueue((ctx, obj, n));
        return n;
    }

    private PdfDictionary CopiarDict(ImportContext ctx, PdfDictionary d, int prof)
    {
        var nd = new PdfDictionary();
        var regrasDePagina = ctx.RegrasDePagina;
        // assinatura digital: o valor /V não é copiado
        var assinado = regrasDePagina && d.GetName("FT") == "Sig";
        foreach (var kv in d)
        {
            if (regrasDePagina)
            {
                if (kv.Key is "StructParents" or "StructParent") continue;
                if (assinado && kv.Key == "V") continue;
                // kids de um campo: filtra os widgets de páginas não copiadas
                if (kv.Key == "Kids" && !d.IsType("Pages") && (d.ContainsKey("FT") || d.ContainsKey("T") || d.ContainsKey("Parent")))
                {
                    nd.Set("Kids", CopiarKidsCampo(ctx, kv.Value, prof)); continue;
                }
            }
            nd.Set(kv.Key, CopiarValor(ctx, kv.Value, prof + 1));
        }
        return nd;
    }

    /// <summary>
    /// Kids de um campo: widgets de páginas já copiadas ficam (serão registados como campo de
    /// formulário); widgets cuja página não foi copiada saem.
    /// </summary>
    private PdfObject CopiarKidsCampo(ImportContext ctx, PdfObject kids, int prof)
    {
        var src = ctx.Src;
        if (src.Resolve(kids) is not PdfArray arr) return CopiarValor(ctx, kids, prof + 1);
        var nk = new PdfArray();
        foreach (var k in arr)
        {
            // Kids whose /P is a source page outside this import are dropped. Kids with no /P, or
            // a /P that is not a page, are still copied.
            if (src.Resolve(k) is PdfDictionary kd && kd["P"] is PdfReference pr
                && ctx.PageNums.Contains(pr.Number) && !ctx.PageMap.ContainsKey(pr.Number))
                continue;                                  // widget noutra página, não copiada
            var c = CopiarValor(ctx, k, prof + 1);
            if (c is not PdfNull) nk.Add(c);
        }
        return nk;
    }

    /// <summary>
    /// Adiciona uma página com o conteúdo de página (operadores, sem BT/ET — é gerado pelo
    /// <see cref="PdfContent"/>).
    /// </summary>
    public PdfReference AddPage(double widthPt, double heightPt, byte[] contentStream,
        PdfDictionary? resources, int rotate = 0)
    {
        // The negated comparisons also reject NaN sizes.
        if (!(widthPt > 0) || !(heightPt > 0)) throw new ArgumentOutOfRangeException(nameof(widthPt), "Tamanho de página inválido.");
        var sref = Add(new PdfStream(new PdfDictionary(), contentStream ?? []));
        var page = new PdfDictionary()
            .Set("Type", PdfName.Page)
            .Set("Parent", _pagesRef)
            .Set("MediaBox", new PdfArray(0, 0, widthPt, heightPt))  // origem em (0,0): posições = PdfContent
            .Set("Resources", resources ?? new PdfDictionary())
            .Set("Contents", sref);
        // vista pedida (PDF 1.7 §7.7.3.3): múltiplo de 90°, normalizado para [0,360)
        var rot = ((rotate % 360) + 360) % 360 / 90 * 90;
        if (rot != 0) page.Set("Rotate", rot);
        var pref = Add(page);
        _paginas.Add(pref);
        return pref;
    }

    /// <summary>Adiciona uma página "foto": a imagem ocupa a página inteira.</summary>
    public PdfReference AddImagePage(PdfImageRef img, double widthPt, double heightPt, int rotate = 0)
    {
        var res = new PdfDictionary().Set("XObject", new PdfDictionary().Set("Im0", img.Reference));
        var content = System.Text.Encoding.ASCII.GetBytes(
            $"q {PdfSerializer.FormatReal(widthPt)} 0 0 {PdfSerializer.FormatReal(heightPt)} 0 0 cm /Im0 Do Q");
        return AddPage(widthPt, heightPt, content, res, rotate);
    }

    /// <summary>
    /// Imagem JPEG (baseline ou progressiva), embutida crua com /DCTDecode — sem recompressão.
    /// APP14 Adobe a transformar: JPEG guarda cores invertidas, reparadas com /Decode.
    /// </summary>
    public PdfImageRef AddJpegImage(byte[] jpegBytes)
    {
        Talvibex.Core.Imaging.JpegInfo info;
        try { info = Talvibex.Core.Imaging.JpegDecoder.ReadInfo(jpegBytes); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new PdfException("Imagem JPEG inválida.", ex); }

        var dict = new PdfDictionary()
            .Set("Type", PdfName.XObject)
            .Set("Subtype", PdfName.Image)
            .Set("Width", info.Width)
            .Set("Height", info.Height)
            .Set("BitsPerComponent", 8);
        switch (info.Components)
        {
            case 1: dict.Set("ColorSpace", PdfName.DeviceGray); break;
            case 3: dict.Set("ColorSpace", PdfName.DeviceRGB); break;
            case 4:
                dict.Set("ColorSpace", PdfName.DeviceCMYK);
                // Adobe-invertido: o valor após o decode inverso é 255−x
                if (info.AdobeInverted) dict.Set("Decode", new PdfArray(1, 0, 1, 0, 1, 0, 1, 0));
                break;
            default:
                throw new PdfException($"JPEG com {info.Components} componentes não é suportado.");
        }
        dict.Set("Filter", PdfName.DCTDecode);
        // /Length is known here, because the JPEG bytes are embedded unchanged.
        dict.Set("Length", jpegBytes.Length);
        var sref = Add(new PdfStream(dict, jpegBytes));
        return new PdfImageRef(sref, info.Width, info.Height);
    }

    /// <summary>
    /// Adiciona uma imagem. <see cref="ImageEncoding.Flate"/> guarda raster cru como
    /// FlateDecode+PNGPredictor (default e SMask); <see cref="ImageEncoding.Jpeg"/> comprime
    /// com Talvibex.Core.Imaging.JpegEncoder e usa /DCTDecode. Formatos: Gray8/Rgb24/Rgba32/Cmyk32.
    /// </summary>
    public PdfImageRef AddImage(Bitmap bmp, ImageEncoding enc, int jpegQuality = 85)
    {
        PdfReference? smask = null;
        var colorBmp = bmp;
        // RGBA is split into RGB colour data plus an 8-bit gray alpha plane. The alpha plane
        // becomes an /SMask only if some pixel is not fully opaque.
        if (bmp.Format == PixelFormat.Rgba32)
        {
            var g = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Gray8);
            var c = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Rgb24);
            var opaco = true;
            var src = bmp.Data;
            var gs = g.Data;
            var cs = c.Data;
            long n = (long)bmp.Width * bmp.Height;
            for (long k = 0; k < n; k++)
            {
                cs[k * 3] = src[k * 4];
                cs[k * 3 + 1] = src[k * 4 + 1];
                cs[k * 3 + 2] = src[k * 4 + 2];
                gs[k] = src[k * 4 + 3];
                if (gs[k] != 255) opaco = false;
            }
            colorBmp = c;
            // The SMask is always Flate-encoded, even when the colour data goes to JPEG.
            if (!opaco) smask = AddFlate(g, null).Reference;
        }
        if (enc == ImageEncoding.Jpeg)
        {
            var jpeg = JpegEncoder.Encode(colorBmp, Math.Clamp(jpegQuality, 1, 100), true, true, 0d);
            var result = AddJpegImage(jpeg);
            if (smask is not null && Get(result.Reference) is PdfStream s) s.Dictionary.Set("SMask", smask);
            return result;
        }
        return AddFlate(colorBmp, smask);
    }

    /// <summary>
    /// Flate + preditor PNG para bitmaps Gray8, Rgb24 e Cmyk32; cada linha testa os 5 filtros PNG
    /// e guarda o de menor soma de valores absolutos assinados.
    /// </summary>
    private PdfImageRef AddFlate(Bitmap b, PdfReference? smask)
    {
        var bpp = b.Format switch { PixelFormat.Gray8 => 1, PixelFormat.Rgb24 => 3, PixelFormat.Cmyk32 => 4, _ => throw new ArgumentException("Formato de imagem não suportado.") };
        var filtrado = PreditorPng(b.Data, b.Width, b.Height, bpp);
        var compacto = PdfFilters.Deflate(filtrado, CompressionLevel.SmallestSize);
        var dict = new PdfDictionary()
            .Set("Type", PdfName.XObject)
            .Set("Subtype", PdfName.Image)
            .Set("Width", b.Width)
            .Set("Height", b.Height)
            .Set("BitsPerComponent", 8)
            .Set("ColorSpace", bpp == 3 ? PdfName.DeviceRGB : bpp == 1 ? PdfName.DeviceGray : PdfName.DeviceCMYK);
        if (smask is not null) dict.Set("SMask", smask);
        dict.Set("Filter", PdfName.FlateDecode);
        // Predictor 15 tells readers that each row starts with its own PNG filter-type byte. That
        // matches the rows PreditorPng writes.
        dict.Set("DecodeParms", new PdfDictionary()
            .Set("Predictor", 15).Set("Colors", bpp).Set("BitsPerComponent", 8).Set("Columns", b.Width));
        return new PdfImageRef(Add(new PdfStream(dict, compacto)), b.Width, b.Height);
    }

    /// <summary>Preditor PNG, disponível também fora do PDF.</summary>
    public static byte[] PngPredictorEncode(byte[] src, int w, int h, int bytesPerPixel)
        => PreditorPng(src, w, h, bytesPerPixel);

    internal static byte[] PreditorPng(byte[] src, int w, int h, int bpp)
    {
        int stride = w * bpp;
        // Each output row is one filter-type byte followed by stride bytes. For example, w=10 and
        // bpp=3 gives 31 bytes per row.
        var dst = new byte[(long)(stride + 1) * h];
        var best = new byte[5][];
        for (var t = 0; t < 5; t++) best[t] = new byte[stride];
        var zero = new byte[stride];
        for (var y = 0; y < h; y++)
        {
            var cur = src.AsSpan(y * stride, stride);
            // The first row uses an all-zero row as "up", as PNG prescribes.
            var up = y > 0 ? src.AsSpan((y - 1) * stride, stride) : zero.AsSpan();
            var bestScore = long.MaxValue;
            int bestType = 0;
            for (var t = 0; t < 5; t++)
            {
                var buf = best[t];
                long score = 0;
                for (var x = 0; x < stride; x++)
                {
                    var a = x >= bpp ? cur[x - bpp] : 0;
                    var u = up[x];
                    var c = x >= bpp ? up[x - bpp] : 0;
                    int v = t switch
                    {
                        0 => cur[x],
                        1 => cur[x] - a,
                        2 => cur[x] - u,
                        3 => cur[x] - ((a + u) >> 1),
                        _ => cur[x] - PdfFilters.Paeth(a, u, c),
                    };
                    buf[x] = (byte)v;
                    // Each filtered byte is scored as a signed value, so 255 counts as 1 rather
                    // than 255. This favours rows with residuals near zero.
                    score += Math.Abs((int)(sbyte)(byte)v);
                    // Once a filter's score reaches the best so far, the rest of that row is
                    // skipped. Its partial buffer is never used.
                    if (score >= bestScore) break;             // already worse than the best so far
                }
                if (score < bestScore) { bestScore = score; bestType = t; }
            }
            var rowStart = (long)y * (stride + 1);
            dst[rowStart] = (byte)bestType;
            var dstRow = dst.AsSpan((int)rowStart + 1, stride);
            // The chosen filter is computed again rather than read from best[t], because that
            // buffer may hold only a partial row.
            for (var x = 0; x < stride; x++)
            {
                var a = x >= bpp ? cur[x - bpp] : 0;
                var u = up[x];
                var c = x >= bpp ? up[x - bpp] : 0;
                int v = bestType switch
                {
                    0 => cur[x], 1 => cur[x] - a, 2 => cur[x] - u,
                    3 => cur[x] - ((a + u) >> 1), _ => cur[x] - PdfFilters.Paeth(a, u, c)
                };
                dstRow[x] = (byte)v;
            }
        }
        return dst;
    }

    /// <summary>
    /// Imagem preto-e-branco 1bpp guardada com CCITT Group 4 (T.6) — muito mais compacta que
    /// qualquer raster.
    /// </summary>
    public PdfImageRef AddBitonalImage(Talvibex.Core.Imaging.Bitonal b)
    {
        var enc = Talvibex.Core.Imaging.Ccitt.EncodeG4(b);
        var dict = new PdfDictionary()
            .Set("Type", PdfName.XObject)
            .Set("Subtype", PdfName.Image)
            .Set("Width", b.Width)
            .Set("Height", b.Height)
            .Set("BitsPerComponent", 1)
            .Set("ColorSpace", PdfName.DeviceGray)
            .Set("Filter", PdfName.CCITTFaxDecode)
            .Set("DecodeParms", new PdfDictionary().Set("K", -1).Set("Columns", b.Width).Set("Rows", b.Height));
        return new PdfImageRef(Add(new PdfStream(dict, enc)), b.Width, b.Height);
    }

    /// <summary>Marcador simples para uma página.</summary>
    public void AddOutline(string title, PdfReference pageRef)
    {
        _marcadores.Add((title ?? "", pageRef));
    }

    /// <summary>Grava o PDF num ficheiro (monta a árvore de páginas antes).</summary>
    public void Save(string path, PdfSaveOptions? options = null) =>
        GravacaoSegura.Gravar(path, fs => Save(fs, options));

    /// <summary>Grava o PDF em qualquer stream (monta a árvore de páginas antes).</summary>
    public void Save(Stream output, PdfSaveOptions? options = null)
    {
        options ??= new PdfSaveOptions();
        // The page tree is rebuilt from _paginas on every Save, so pages added after one save
        // appear in the next.
        var kids = new PdfArray(_paginas);
        Set(_pagesRef, new PdfDictionary()
            .Set("Type", PdfName.Pages)
            .Set("Kids", kids)
            .Set("Count", _paginas.Count));
        var catalog = new PdfDictionary()
            .Set("Type", PdfName.Catalog)
            .Set("Pages", _pagesRef);

        if (_marcadores.Count > 0)
        {
            // Outline slots are reserved once and reused on later saves. Only bookmarks added
            // since then get new objects.
            _outlinesRef ??= Reserve();
            while (_marcadorRefs.Count < _marcadores.Count) _marcadorRefs.Add(Reserve());
            for (var i = 0; i < _marcadores.Count; i++)
            {
                var item = new PdfDictionary()
                    .Set("Title", PdfString.FromText(_marcadores[i].Title))
                    .Set("Parent", _outlinesRef);
                if (i > 0) item.Set("Prev", _marcadorRefs[i - 1]);
                if (i < _marcadores.Count - 1) item.Set("Next", _marcadorRefs[i + 1]);
                // Each bookmark shows its whole page, using /Fit.
                item.Set("Dest", new PdfArray { _marcadores[i].PageRef, PdfName.Fit });
                Set(_marcadorRefs[i], item);
            }
            Set(_outlinesRef, new PdfDictionary()
                .Set("Type", PdfName.Outlines)
                .Set("First", _marcadorRefs[0])
                .Set("Last", _marcadorRefs[_marcadores.Count - 1])
                .Set("Count", _marcadores.Count));
            catalog.Set("Outlines", _outlinesRef);
            catalog.Set("PageMode", "UseOutlines");
        }

        if (_campos.Count > 0)         // campos importados: só respondem se o AcroForm os listar
        {
            var af = new PdfDictionary().Set("Fields", new PdfArray(_campos));
            if (_acroDR is not null and not PdfNull) af.Set("DR", _acroDR);
            if (_acroDA is not null and not PdfNull) af.Set("DA", _acroDA);
            catalog.Set("AcroForm", af);
        }

        Set(_catalogRef, catalog);

        var info = options.Info ?? Info ?? PdfFileWriter.DefaultInfo();
        // /Info is added as the last object, which is what the RemoveAt in the finally block
        // relies on.
        var infoRef = Add(info);
        try
        {
            PdfFileWriter.WriteAll(output, Objetos, _catalogRef, infoRef, [], options);
        }
        finally
        {
            // The /Info object was appended just before writing. Removing it keeps object
            // numbering stable, so a later Save does not pile up a second /Info.
            Objetos.RemoveAt(Objetos.Count - 1); // o /Info não fica no documento depois de gravar
        }
    }

    public int PageCount => _paginas.Count;
    public IReadOnlyList<PdfReference> PageReferences => _paginas;
    public PdfReference PagesReference => _pagesRef;
}
