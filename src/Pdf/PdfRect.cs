namespace Talvibex.Core.Pdf;

/// <summary>
/// Retângulo em coordenadas PDF – pt, origem no canto inferior esquerdo (X1,Y1) e
/// canto superior direito (X2,Y2). Guarda as coordenadas em qualquer ordem e expõe
/// os lados normalizados (<see cref="X1"/> é sempre o da esquerda).
/// </summary>
public readonly record struct PdfRect : System.IEquatable<PdfRect>
{
    public static readonly PdfRect Letter = new(0, 0, 612, 792);
    public static readonly PdfRect A4 = new(0, 0, 595.276, 841.890);

    private readonly double x1, y1, x2, y2;

    public double X1 => x1;
    public double Y1 => y1;
    public double X2 => x2;
    public double Y2 => y2;

    public PdfRect(double x1, double y1, double x2, double y2)
    {
        // Sorting each axis here lets a dict array in either corner order give the same rect, so
        // Width and Height are never negative.
        this.x1 = System.Math.Min(x1, x2);
        this.x2 = System.Math.Max(x1, x2);
        this.y1 = System.Math.Min(y1, y2);
        this.y2 = System.Math.Max(y1, y2);
    }

    public double Width => X2 - X1;
    public double Height => Y2 - Y1;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Each upper bound is raised to at least the lower one, so disjoint rects give zero width or
    /// height (IsEmpty) instead of a swapped rect.
    /// </summary>
    public PdfRect Intersect(PdfRect o) => new(
        System.Math.Max(X1, o.X1), System.Math.Max(Y1, o.Y1),
        System.Math.Max(System.Math.Max(X1, o.X1), System.Math.Min(X2, o.X2)),
        System.Math.Max(System.Math.Max(Y1, o.Y1), System.Math.Min(Y2, o.Y2)));

    public PdfArray ToArray() => new(X1, Y1, X2, Y2);

    public static PdfRect? FromObject(PdfObject o, PdfDocument? doc)
    {
        if (doc != null) o = doc.Resolve(o);
        if (o is not PdfArray a || a.Count < 4) return null;
        var v = new double[4];
        for (int i = 0; i < 4; i++)
        {
            var n = PdfSerializer.AsNumber(doc != null ? doc.Resolve(a[i]) : a[i]);
            // NaN or infinite coordinates reject the whole array, since a rect built from them
            // would break Width and Intersect.
            if (n is null || double.IsNaN(n.Value) || double.IsInfinity(n.Value)) return null;
            v[i] = n.Value;
        }
        return new PdfRect(v[0], v[1], v[2], v[3]);
    }
}
