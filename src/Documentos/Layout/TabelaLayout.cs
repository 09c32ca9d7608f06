
namespace Talvibex.Core.Documentos.Layout;

/// <summary>Uma linha de tabela preparada para o layout, com suas células.</summary>
internal sealed class LinhaLayout
{
    public double Altura, AlturaMinima;
    public bool Exata, Cabecalho, NaoDividir;
    public List<CelulaLayout> Celulas = new();
    /// <summary>
    /// A continuation row from a split keeps its flags, but its minimum height is reset, so the
    /// height is not enforced twice across pages.
    /// </summary>
    public LinhaLayout ClonarVazia() => new() { AlturaMinima = 0, Exata = Exata, Cabecalho = Cabecalho, NaoDividir = NaoDividir };
}

/// <summary>Uma célula de tabela preparada para o layout, com seu conteúdo e bordas.</summary>
internal sealed class CelulaLayout
{
    public required CelulaTabela Origem;
    public int Coluna;              // índice da coluna da célula
    public int Span = 1;            // colunas cobertas pela célula
    public int LinhasMescladas = 1; // linhas cobertas pela célula
    /// <summary>
    /// Continuation cells are covered by the cell above that starts the merge, which spans
    /// LinhasMescladas rows.
    /// </summary>
    public bool Continuacao;        // vmerge Continue: antecedida pela célula Restart acima
    public List<Caixa> Conteudo = new();
    public Bordas Bordas = new();
    /// <summary>
    /// Recomputed from the content on every read, so it always reflects the current boxes.
    /// </summary>
    public double AlturaConteudo => Pilhas.Altura(Conteudo);
}
