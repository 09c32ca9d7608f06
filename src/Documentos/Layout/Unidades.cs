/*
 * Defines the boxes that layout stacks vertically and the greedy split that fills a space from a
 * list of them. Pilhas.Dividir places boxes until one no longer fits, asks that box to split, and
 * leaves the rest for the next part. ContextoDesenho carries the page geometry and drawing target
 * that each box receives when drawn.
 */
namespace Talvibex.Core.Documentos.Layout;

internal sealed class ContextoDesenho
{
    public required Tela Tela { get; init; }
    public int NumeroPagina { get; init; }
    public int TotalPaginas { get; init; }
    public double LarguraPagina { get; init; }
    public double AlturaPagina { get; init; }
    public double MargemEsquerda { get; init; }
    public double MargemDireita { get; init; }
    public double MargemSuperior { get; init; }
    public double MargemInferior { get; init; }
    public required MotorLayout Motor { get; init; }
}

internal abstract class Caixa
{
    public double Altura { get; protected set; }
    public bool QuebraPaginaAntes { get; set; }
    public bool ManterComProxima { get; set; }
    public abstract void Desenhar(ContextoDesenho ctx, double x, double y);
    public virtual double EspacoAntesSuprimivel => 0;
    public virtual void SuprimirEspacoAntes() { }
    /// <summary>
    /// By default a box cannot be split, so all of it moves on to the next part.
    /// </summary>
    public virtual (Caixa? antes, Caixa? depois) Dividir(double disponivel, bool forcar) => (null, this);
    public virtual double AlturaMinimaInicial => Altura;
}

internal static class Pilhas
{
    public static double Altura(List<Caixa> itens) => itens.Sum(c => c.Altura);

    public static (List<Caixa> primeira, List<Caixa> resto) Dividir(List<Caixa> itens, double disponivel, bool forcar)
    {
        List<Caixa> saida = new(), resto = new();
        double usado = 0;
        int i = 0;
        for (; i < itens.Count; i++)
        {
            Caixa c = itens[i];
            // The 0.01 tolerance absorbs rounding. Heights 30, 40 and 50 with 75 available place
            // 30 and 40 (70 in total), then ask the 50 box to split into the remaining 5.
            if (usado + c.Altura <= disponivel + 0.01)
            {
                saida.Add(c);
                usado += c.Altura;
            }
            else
            {
                (Caixa? parte, Caixa? sobra) = c.Dividir(disponivel - usado, forcar || saida.Count == 0);
                if (parte != null)
                {
                    saida.Add(parte);
                    usado += parte.Altura;
                }
                if (sobra != null) resto.Add(sobra);
                i++;
                break;
            }
        }
        for (; i < itens.Count; i++) resto.Add(itens[i]);
        // If nothing could be placed despite forcing, the first remaining box is taken whole.
        if (saida.Count == 0 && forcar && resto.Count > 0)
        {
            saida.Add(resto[0]);
            resto.RemoveAt(0);
        }
        // The box that will start the next part drops its suppressible space before.
        if (resto.Count > 0) resto[0].SuprimirEspacoAntes();
        return (saida, resto);
    }
}

internal sealed class CaixaEspaco : Caixa
{
    public CaixaEspaco(double altura) => Altura = altura;
    public override void Desenhar(ContextoDesenho ctx, double x, double y) { }
}
