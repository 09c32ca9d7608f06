namespace Talvibex.Core.Pdf;

/// <summary>Uma página de um PDF: dicionário + conteúdo.</summary>
public sealed class PdfPage {
    public PdfDocument Document { get; }
    public int Index { get; }
    public PdfReference Reference { get; }
    public PdfDictionary Dictionary { get; }

    /// <summary>Atributos possivelmente herdados (resolvidos lazy na 1ª consulta: o objeto
    /// MediaBox/Resources/etc. herdado de nós ancestrais pode estar atrás de xref stream).</summary>
    internal PdfObject ResourcesRaw { get; }
    internal PdfObject MediaBoxRaw { get; }
    internal PdfObject CropBoxRaw { get; }
    internal PdfObject RotateRaw { get; }

    internal PdfPage(PdfDocument doc, int index, PdfReference r, PdfDictionary d,
                     PdfObject res, PdfObject mb, PdfObject cb, PdfObject rot) {
        Document = doc;
        Index = index;
        Reference = r;
        Dictionary = d;
        ResourcesRaw = res;
        MediaBoxRaw = mb;
        CropBoxRaw = cb;
        RotateRaw = rot;
    }

    /// <summary>MediaBox (herdado). Padrão: Letter se ausente ou inválida.</summary>
    public PdfRect MediaBox =>
        (MediaBoxRaw is null ? null : PdfRect.FromObject(MediaBoxRaw, Document)) is { IsEmpty: false } b ? b : PdfRect.Letter;

    /// <summary>CropBox (herdada); limitada à MediaBox.</summary>
    public PdfRect CropBox {
        get {
            PdfRect mb = MediaBox;
            // A CropBox that is absent or unparsable falls back to the MediaBox itself.
            if ((CropBoxRaw is null ? null : PdfRect.FromObject(CropBoxRaw, Document)) is not PdfRect cb) return mb;
            PdfRect i = cb.Intersect(mb);
            // A CropBox lying wholly outside the MediaBox leaves an empty intersection, so the
            // full MediaBox is used instead.
            return i.IsEmpty ? mb : i;
        }
    }

    /// <summary>Rotate normalizado para 0/90/180/270.</summary>
    public int Rotate {
        get {
            double? r = PdfSerializer.AsNumber(Document.Resolve(RotateRaw));
            // Absent, NaN or huge values read as 0; the bound keeps the double-to-int cast below
            // from overflowing.
            if (r is null || double.IsNaN(r.Value) || Math.Abs(r.Value) > 1_000_000) return 0;
            // Rounds to the nearest multiple of 90, then folds negatives into 0..359: -90 gives
            // 270, 450 gives 90.
            return (((int)Math.Round(r.Value / 90.0) * 90) % 360 + 360) % 360;
        }
    }

    /// <summary>Resources resolvidos (herdados). Nunca null; vazio se ausente.</summary>
    public PdfDictionary Resources =>
        Document.Resolve(ResourcesRaw) as PdfDictionary ?? new PdfDictionary { Owner = Document };

    /// <summary>Largura visual do CropBox, levando em conta a rotação.</summary>
    public double WidthPt => Rotate is 90 or 270 ? CropBox.Height : CropBox.Width;

    /// <summary>Altura visual do CropBox, levando em conta a rotação.</summary>
    public double HeightPt => Rotate is 90 or 270 ? CropBox.Width : CropBox.Height;

    /// <summary>
    /// Conteúdo(s) da página decodificado(s) e concatenado(s). Aceita um fluxo único ou array de fluxos.
    /// </summary>
    public byte[] GetContentBytes() {
        PdfObject c = Document.Resolve(Dictionary["Contents"]);
        var ms = new MemoryStream();
        if (c is PdfStream s) Anexar(ms, s);
        else if (c is PdfArray arr) {
            for (int i = 0; i < arr.Count; i++)
                if (Document.Resolve(arr[i]) is PdfStream si) {
                    // A newline between streams keeps a token at the end of one stream from fusing
                    // with the first token of the next.
                    if (ms.Length > 0) ms.WriteByte((byte)'\n');
                    Anexar(ms, si);
                }
        }
        return ms.ToArray();
    }

    private static void Anexar(MemoryStream ms, PdfStream s) {
        // Only PdfException is swallowed, so an unreadable stream drops out of the page while
        // other exceptions still propagate.
        try { ms.Write(s.GetDecodedData()); }
        catch (PdfException) { /* fluxo ilegível: segue sem ele, não derruba a página */ }
    }
}
