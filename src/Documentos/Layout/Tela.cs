using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Talvibex.Core.Documentos;
using Talvibex.Core.Fontes;
using Talvibex.Core.Pdf;

namespace Talvibex.Core.Documentos.Layout;

/// <summary>Saída do desenho: um conteúdo PDF de página (operadores de gráficos + texto no sistema de coordenadas do PDF),
/// com origem no canto superior esquerdo da página (converte para o de baixo na hora).</summary>
internal sealed class Tela
{
    public double Altura { get; }
    public double Largura { get; }

    /// <summary>Camada de saída: 0 = fundo (antes do texto), 2 = frente (depois), 1 = principal.</summary>
    public int Camada { get; set; } = 1;

    private readonly StringBuilder _fundo = new();
    private readonly StringBuilder _ops = new();
    private readonly StringBuilder _frente = new();
    public readonly HashSet<string> Fontes = new();                 // recursos de fonte usados (ex: "/F1") para o dicionário de recursos da página
    public readonly Dictionary<string, PdfReference> Imagens = new(); // XObjects de imagem usados nesta página
    public readonly List<(double X, double Y, double L, double A, string Destino)> Links = new(); // anotações clicáveis

    /// <summary>
    /// Camada chooses the buffer. Any value other than 0 or 2 writes to the main layer.
    /// </summary>
    private StringBuilder O => Camada switch { 0 => _fundo, 2 => _frente, _ => _ops };

    public Tela(double largura, double altura) { Largura = largura; Altura = altura; }

    /// <summary>
    /// Numbers are written with invariant culture and at most 3 decimals, because PDF needs a '.'
    /// decimal separator. Values near zero are written as "0".
    /// </summary>
    private static string N(double v) => Math.Abs(v) < 0.0005 ? "0" : Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
    private static string C(Cor c) => $"{N(c.R / 255.0)} {N(c.G / 255.0)} {N(c.B / 255.0)}";

    public void Retangulo(double x, double y, double l, double a, Cor cor)
    {
        if (l <= 0 || a <= 0) return;
        // PDF y runs upward, so the rectangle's corner is Altura - y - a. For example, on an
        // 842-point page, y=100 and a=20 give 722.
        O.Append(C(cor)).Append(" rg ").Append(N(x)).Append(' ').Append(N(Altura - y - a)).Append(' ').Append(N(l)).Append(' ').Append(N(a)).Append(" re f\n");
    }

    public void Linha(double x1, double y1, double x2, double y2, Linha estilo)
    {
        if (!estilo.Visivel) return;
        StringBuilder o = O;
        // Each line sits inside q/Q so its colour, width and dash settings do not leak into later
        // drawing. The width is at least 0.25 points.
        o.Append("q ").Append(C(estilo.Cor)).Append(" RG ").Append(N(Math.Max(0.25, estilo.Espessura))).Append(" w 0 J ");
        if (estilo.Estilo == EstiloLinha.Pontilhada) o.Append("[").Append(N(estilo.Espessura)).Append(' ').Append(N(estilo.Espessura * 2)).Append("] 0 d 1 J ");
        else if (estilo.Estilo == EstiloLinha.Tracejada) o.Append("[").Append(N(estilo.Espessura * 4 + 2)).Append(' ').Append(N(estilo.Espessura * 2 + 1.5)).Append("] 0 d ");
        if (estilo.Estilo == EstiloLinha.Dupla)
        {
            double desl = Math.Max(0.25, estilo.Espessura / 3);
            // The two strokes of a double line are offset across the line's direction: vertically
            // for horizontal lines, horizontally otherwise.
            bool horiz = Math.Abs(y1 - y2) < Math.Abs(x1 - x2);
            double dx = horiz ? 0 : desl, dy = horiz ? desl : 0;
            o.Append(N(desl)).Append(" w ");
            o.Append(N(x1 - dx)).Append(' ').Append(N(Altura - (y1 - dy))).Append(" m ").Append(N(x2 - dx)).Append(' ').Append(N(Altura - (y2 - dy))).Append(" l S ");
            o.Append(N(x1 + dx)).Append(' ').Append(N(Altura - (y1 + dy))).Append(" m ").Append(N(x2 + dx)).Append(' ').Append(N(Altura - (y2 + dy))).Append(" l S Q\n");
            return;
        }
        o.Append(N(x1)).Append(' ').Append(N(Altura - y1)).Append(" m ").Append(N(x2)).Append(' ').Append(N(Altura - y2)).Append(" l S Q\n");
    }

    public void Contorno(double x, double y, double l, double a, Linha estilo)
    {
        Linha(x, y, x + l, y, estilo); Linha(x + l, y, x + l, y + a, estilo);
        Linha(x + l, y + a, x, y + a, estilo); Linha(x, y + a, x, y, estilo);
    }

    public void Imagem(string nome, PdfReference img, double x, double y, double l, double a)
    {
        Imagens[nome] = img;
        O.Append("q ").Append(N(l)).Append(" 0 0 ").Append(N(a)).Append(' ').Append(N(x)).Append(' ').Append(N(Altura - y - a)).Append(" cm /").Append(nome).Append(" Do Q\n");
    }

    /// <summary>Texto com fonte embutida (Type0/Identity-H, CIDs = glifos). <paramref name="extrasAposGlifo"/> acrescenta
    /// (em pontos) espaço após cada glifo; <paramref name="escalaH"/> comprime (ou estica) a fonte na horizontal;
    /// as mesmas medidas são usadas na quebra de linha.</summary>
    public void Texto(FaceUsada face, double tamanho, Cor cor, double x, double yBase,
        int[] glifos, double[]? extrasAposGlifo = null, bool negritoSint = false, bool italicoSint = false, double escalaH = 1)
    {
        if (glifos.Length == 0) return;
        Fontes.Add(face.Recurso);
        StringBuilder o = O;
        o.Append("BT /").Append(face.Recurso).Append(' ').Append(N(tamanho)).Append(" Tf ").Append(C(cor)).Append(" rg ");
        // Synthetic bold fills and strokes the glyphs (Tr 2) with a stroke 2.8% of the font size.
        // Tr is reset after ET.
        if (negritoSint) o.Append(C(cor)).Append(" RG 2 Tr ").Append(N(tamanho * 0.028)).Append(" w ");
        double itl = italicoSint ? 0.20 : 0.0;
        // The Tm matrix scales the text horizontally and shears it by 0.20 for synthetic italic.
        o.Append(N(escalaH)).Append(" 0 ").Append(N(itl)).Append(" 1 ").Append(N(x)).Append(' ').Append(N(Altura - yBase)).Append(" Tm ");
        FonteTrueType f = face.Fonte;
        // Converts font units into the thousandths of an em that TJ uses. For example, 2048 units
        // per em gives a factor of about 0.488.
        double u = 1000.0 / f.UnidadesPorEm;
        o.Append('[');
        o.Append('<');
        int? anterior = null;
        for (int i = 0; i < glifos.Length; i++)
        {
            if (anterior != null)
            {
                // kerning da fonte (em milésimos do TJ) + espaçamento extra (pontos) convertido em milésimos do texto.
                double kern = f.Kerning(anterior.Value, glifos[i]) * u;
                double extra = extrasAposGlifo != null ? extrasAposGlifo[i - 1] : 0;
                // In TJ a positive number moves the next glyph left, so the adjustment is negated.
                // Points are converted with /tamanho*1000 and divided by the horizontal scale.
                double ajuste = -(kern + extra / tamanho * 1000) / escalaH;
                if (Math.Abs(ajuste) > 0.05) o.Append("> ").Append(N(ajuste)).Append(" <");
            }
            // With Identity-H, each glyph id is written as 4 hex digits.
            o.Append(glifos[i].ToString("X4"));
            anterior = glifos[i];
        }
        o.Append(">] TJ ET");
        if (negritoSint) o.Append(" 0 Tr");
        o.Append('\n');
    }

    public byte[] Conteudo()
    {
        StringBuilder sb = new(_fundo.Length + _ops.Length + _frente.Length + 16);
        // The layers are joined in the order background, main, front, so shading is drawn beneath
        // text and borders.
        sb.Append(_fundo).Append(_ops).Append(_frente);
        // ASCII is enough because every operator, name and number written here is ASCII.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
