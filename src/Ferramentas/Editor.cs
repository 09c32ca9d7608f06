/*
 * Plain data holders for DOCX content: a paragraph owns an ordered list of text runs along with
 * its layout settings, and each run carries its own text and character formatting.
 */
using System.Xml.Linq;

namespace Talvibex.Core.Ferramentas;

public sealed class TrechoDocx {
    public string Texto = "";
    public bool Negrito, Italico, Sublinhado;
    public (byte R, byte G, byte B) Cor = (0, 0, 0);
    public string Fonte = "Calibri";
    public double Tamanho = 11;
    public bool Tab;
}

public sealed class ParagrafoDocx {
    public List<TrechoDocx> Trechos { get; } = new();
    public AlinhamentoDocx Alinhamento = AlinhamentoDocx.Esquerda;
    public double RecuoEsquerdo, RecuoPrimeira;
    public double EspacoAntes, EspacoDepois;
    public double EntrelinhaExata;
    public List<double> Tabulacoes { get; } = new();
    public (double X, double Y, double Larg, double Alt)? Quadro;
    public bool QuebraPaginaAntes;
}
