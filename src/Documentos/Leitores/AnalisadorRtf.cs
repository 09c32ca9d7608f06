/*
 * Node types for a parsed RTF tree; text nodes point into the source buffer by offset and length
 * instead of holding a copy.
 */
namespace Talvibex.Core.Documentos.Leitores;

internal abstract class NoRtf { }

internal sealed class GrupoRtf : NoRtf
{
    public readonly List<NoRtf> Itens = new List<NoRtf>();
}

internal sealed class PalavraRtf : NoRtf
{
    public string Nome = "";
    public bool TemParam;
    public int Param;
    /// <summary>
    /// Rebuilds the control-word form: Nome "b" gives \b, and with TemParam true and Param 0 it
    /// gives \b0.
    /// </summary>
    public override string ToString() => "\\" + Nome + (TemParam ? Param.ToString() : "");
}

internal sealed class SimboloRtf : NoRtf { public char C; }

/// <summary>Texto por offset no buffer — sem materializar string intermediária.</summary>
internal sealed class TextoRtf : NoRtf { public int Inicio; public int Tam; }
internal sealed class HexRtf : NoRtf { public byte B; }
