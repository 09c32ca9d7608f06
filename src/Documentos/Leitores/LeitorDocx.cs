using System.IO.Compression;

namespace Talvibex.Core.Documentos.Leitores;

#region Documentos auxiliares por parte (estado compartilhado entre fluxos)

/// <summary>Atributos de caractere (formatação direta, resolvida por run).</summary>
internal sealed class ChpDoc
{
    public int Ftc = -1, Iss, Hps = 20, Kul, Istd = 10, SimCar, PicLoc = -1;
    public int SimFtc = -1;                // fonte associada ao símbolo (<w:sym>)
    public bool B, I, Strike, Caps, SmallCaps, Vanish, Del, Spec, Obj, Ole2, Data;
    public Cor? Cor, Realce;
    public double Esp;

    /// <summary>
    /// A shallow copy is enough because every field is a value type or a reference that is replaced
    /// as a whole, never changed in place.
    /// </summary>
    public ChpDoc Clonar() => (ChpDoc)MemberwiseClone();
}

/// <summary>Atributos de parágrafo já resolvidos (estilo + numeração + diretos).</summary>
internal sealed class PapDoc
{
    public int Jc, DxaLeft, DxaRight, DxaLeft1, Antes, Depois, DyaLine = 240;
    public bool Mult = true, Keep, KeepFollow, PageBreakBefore, Viuvas;
    public int Itap, Ilvl, Ilfo, Istd;
    public bool InTable, Ttp;            // marca de fim de linha de tabela
    public bool InnerCell, InnerTtp;      // parágrafos/marcas aninhados dentro de outra célula
    public bool Contextual;               // w:contextualSpacing
    public Cor? Shd;
    public List<Tabulacao> Tabs = new();
    public Bordas? Bordas;

    public PapDoc Clonar()
    {
        // Tabs and Bordas are copied so that changes to the clone do not reach the parent's lists
        // and borders.
        var c = (PapDoc)MemberwiseClone();
        c.Tabs = new List<Tabulacao>(Tabs);
        c.Bordas = Bordas?.Clonar();
        return c;
    }
}

internal sealed class TapDoc
{
    public int DxaLeft, Altura;            // alturaMinima em twips (w:trHeight)
    public int Jc;                         // alinhamento da linha (w:jc da tblPr)
    public bool Cabecalho, NaoDividir;
    public Bordas? Bordas;
    public List<int> Centros = new();      // centros das colunas (twips)
    public List<(int Hmerge, int Vmerge, int VAlign, Bordas? Bordas)> Tcs = new();   // células: mesclagens, alinhamento vertical e bordas
    public int GapHalf = 108;              // metade do espaço entre células (twips)
    public int? PadL, PadR, PadT, PadB;    // margens internas da tabela (w:tblCellMar), twips
    public List<Cor?> Sombras = new();
    public Dictionary<int, int> VMerge = new();   // coluna → linhas restantes (mesclar vertical)
    public Dictionary<int, int> VAlign = new();   // coluna → alinhamento vertical
}
#endregion

#region API pública

/// <summary>Opções de compatibilidade do documento (informativas para o filtro).</summary>
public sealed class InfoDocx
{
    public int ModoCompatibilidade { get; set; }
    public bool EspacamentoCompatibilidade { get; set; }
    public bool CabecalhosParesImpares { get; set; }
    public bool HifenizacaoAutomatica { get; set; }
    public double TabulacaoPadrao { get; set; } = 36;         // pt (1,27 cm)
    public bool SemEspacamentoAutomaticoHtml { get; set; }
    public bool Strict { get; set; }
    public bool FlatOpc { get; set; }
    public int NotasNoFinal { get; set; }
}

/// <summary>Leitor DOCX (Open XML).</summary>
public static class LeitorDocx
{
    public static DocumentoFluxo Ler(string caminho) => Ler(caminho, out _);
    public static DocumentoFluxo Ler(string caminho, out InfoDocx info)
    {
        using var fs = File.OpenRead(caminho);
        return Ler(fs, out info);
    }

    public static DocumentoFluxo Ler(Stream zip) => Ler(zip, out _);

    public static DocumentoFluxo Ler(Stream zip, out InfoDocx info)
    {
        ArgumentNullException.ThrowIfNull(zip);

        // O pacote exige fluxo pesquisável.
        MemoryStream? buffer = null;
        Stream origem = zip;
        try
        {
            // Non-seekable input is copied in full into memory first, with no size limit, because
            // the package needs random access.
            if (!zip.CanSeek)
            {
                buffer = new MemoryStream();
                zip.CopyTo(buffer);
                buffer.Position = 0;
                origem = buffer;
            }

            using var pacote = PacoteDocx.Abrir(origem);
            var leitura = new LeituraDocx(pacote);
            var doc = leitura.Executar();
            // Info is assigned only after Executar succeeds. On an exception, the out parameter is
            // never returned.
            info = leitura.Info;
            return doc;
        }
        catch (InvalidDataException ex) when (ex.Data.Contains("talvibex.pt"))
        {
            throw;
        }
        catch (OutOfMemoryException)
        {
            // OutOfMemoryException is rethrown unchanged and not wrapped.
            throw;
        }
        catch (Exception ex)
        {
            throw PacoteDocx.Erro("Não foi possível ler o arquivo DOCX (arquivo corrompido ou inválido): " + ex.Message, ex);
        }
        finally
        {
            // The temporary buffer is disposed on every path, including after an exception.
            buffer?.Dispose();
        }
    }
}
#endregion
