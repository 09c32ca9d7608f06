/*
 * Defines the DOCX reader's mutable property models: character and paragraph overlays, style and
 * conditional-style records, numbering definitions and per-level counters. RPDocx and PPDocx are
 * built by layering, where each Aplicar call overwrites only the fields its argument sets, so the
 * last layer applied wins. Clonar gives a caller a separate copy to layer onto, leaving the source
 * unchanged. Numbering data is kept as nine-slot arrays indexed by list level.
 */
using System.Xml.Linq;

namespace Talvibex.Core.Documentos.Leitores;

// ── Posição de tabulação: posição, tipo e carácter de preenchimento ────────────
internal readonly record struct OpTabDocx(double Pos, TipoTabulacao? Tipo, char Lider);

// ══ EXTENSÃO DOCX — campos: RPr, PPr, Estilo, Cond, NivelNum, NumAbstrato, Num ═══
/// <summary>Propriedades de carácter — sobreposições aditivas partilhadas entre docDefaults, estilos, estilos de
/// tabela e marcas directas. Tudo nulo = herdado do valor reduzido da cadeia; Alt = alternância cruzada.</summary>
internal sealed class RPDocx
{
    public string? Fonte, FonteAlt, Estilo;
    public double? Tam, Esp;
    public bool? B, I, U, Tach, Caps, Vers, Oculto;
    public Cor? Cor;
    public bool RealceDef, ShdDef;
    public Cor? Realce, Shd;
    public PosicaoVertical? Pos;

    /// <summary>
    /// Every field is a string or a value type, so this shallow copy shares no mutable state with
    /// the source.
    /// </summary>
    public RPDocx Clonar() => (RPDocx)MemberwiseClone();
    public void Aplicar(RPDocx o, bool alternar = false)
    {
        if (o.Fonte is not null) Fonte = o.Fonte;
        if (o.FonteAlt is not null) FonteAlt = o.FonteAlt;
        if (o.Tam.HasValue) Tam = o.Tam;
        if (o.Esp.HasValue) Esp = o.Esp;
        if (o.U.HasValue) U = o.U;
        if (o.Cor.HasValue) Cor = o.Cor;
        // The Def flag separates "set" from "unset": when the overlay sets it, Realce is copied
        // even if that value is null. The same holds for Shd.
        if (o.RealceDef) { RealceDef = true; Realce = o.Realce; }
        if (o.ShdDef) { ShdDef = true; Shd = o.Shd; }
        if (o.Pos.HasValue) Pos = o.Pos;
        // These flags go through Alt instead of plain overwriting. With alternar, a true overlay
        // flips the current value: B true becomes false, and B null becomes true. A false overlay
        // still sets false.
        B = Alt(B, o.B, alternar); I = Alt(I, o.I, alternar);
        Tach = Alt(Tach, o.Tach, alternar); Caps = Alt(Caps, o.Caps, alternar);
        Vers = Alt(Vers, o.Vers, alternar); Oculto = Alt(Oculto, o.Oculto, alternar);
    }
    /// <summary>
    /// Returns the current value when the overlay is unset, the negation when toggling a true
    /// overlay, and otherwise the overlay's value.
    /// </summary>
    private static bool? Alt(bool? atual, bool? novo, bool alternar)
        => !novo.HasValue ? atual : alternar && novo.Value ? !atual.GetValueOrDefault() : novo;
}

/// <summary>Propriedades de parágrafo, mesma partilha. Tabs acumulam.</summary>
internal sealed class PPDocx
{
    public Alinhamento? Jc;
    public double? Antes, Depois, AntesLinhas, DepoisLinhas;
    public bool? AntesAuto, DepoisAuto;
    public RegraEntrelinha? Regra;
    public double? Linha, Esq, Dir, Prim;
    public List<OpTabDocx>? Tabs;
    public bool? KeepNext, KeepLines, QuebraAntes, Viuvas, Contextual;
    public bool ShdDef;
    public Cor? Shd;
    public Dictionary<string, Linha?>? Bordas;   // chave "top"… "between"
    public int? NumId, Ilvl;
    public string? Estilo;                       // pStyle (estilos de tabela)
    public RPDocx? Marca;                        // rPr do mark-run do último parágrafo da célula
    public XElement? SectPr;                     // quebra de secção

    public PPDocx Clonar()
    {
        // MemberwiseClone would share Tabs and Bordas with the source, so both are copied. Marca
        // and SectPr stay shared references.
        var r = (PPDocx)MemberwiseClone();
        if (Tabs is not null) r.Tabs = new List<OpTabDocx>(Tabs);
        if (Bordas is not null) r.Bordas = new Dictionary<string, Linha?>(Bordas);
        return r;
    }
    /// <summary>
    /// Estilo, Marca and SectPr are not merged here, so the target keeps its own values.
    /// </summary>
    public void Aplicar(PPDocx o)
    {
        if (o.Jc.HasValue) Jc = o.Jc;
        if (o.Antes.HasValue) Antes = o.Antes;
        if (o.Depois.HasValue) Depois = o.Depois;
        if (o.AntesLinhas.HasValue) AntesLinhas = o.AntesLinhas;
        if (o.DepoisLinhas.HasValue) DepoisLinhas = o.DepoisLinhas;
        if (o.AntesAuto.HasValue) AntesAuto = o.AntesAuto;
        if (o.DepoisAuto.HasValue) DepoisAuto = o.DepoisAuto;
        // Linha and Regra move together. An overlay with Linha but no Regra resets Regra to the
        // enum's default value.
        if (o.Linha.HasValue) { Linha = o.Linha; Regra = o.Regra.GetValueOrDefault(); }
        if (o.Esq.HasValue) Esq = o.Esq;
        if (o.Dir.HasValue) Dir = o.Dir;
        if (o.Prim.HasValue) Prim = o.Prim;
        if (o.Tabs is not null)
        {
            // A new list is built instead of appending in place, so a list still shared with
            // another instance is not altered. Tabs accumulate, so two stops at the same Pos both
            // remain.
            Tabs = Tabs is null ? new List<OpTabDocx>() : new List<OpTabDocx>(Tabs);
            Tabs.AddRange(o.Tabs);
        }
        if (o.KeepNext.HasValue) KeepNext = o.KeepNext;
        if (o.KeepLines.HasValue) KeepLines = o.KeepLines;
        if (o.QuebraAntes.HasValue) QuebraAntes = o.QuebraAntes;
        if (o.Viuvas.HasValue) Viuvas = o.Viuvas;
        if (o.Contextual.HasValue) Contextual = o.Contextual;
        if (o.ShdDef) { ShdDef = true; Shd = o.Shd; }
        if (o.Bordas is not null)
        {
            // A copied dictionary is used for the same reason. Each side key in the overlay
            // replaces the target's entry, and a null entry is kept as an explicit value.
            Bordas = Bordas is null ? new Dictionary<string, Linha?>() : new Dictionary<string, Linha?>(Bordas);
            foreach (var kv in o.Bordas) Bordas[kv.Key] = kv.Value;
        }
        if (o.NumId.HasValue) NumId = o.NumId;
        if (o.Ilvl.HasValue) Ilvl = o.Ilvl;
    }
}

/// <summary>Ajuste de propriedades por condição (cnfStyle).</summary>
internal sealed class CondDocx
{
    public PPDocx P = new();
    public RPDocx R = new();
    public XElement? TblPr, TcPr;
}

internal sealed class EstiloDocx
{
    public string Id = "", Tipo = "paragraph";
    public string? Nome, BaseadoEm, Vinculo;
    public bool Padrao;
    public PPDocx P = new();
    public RPDocx R = new();
    public Dictionary<string, CondDocx> Cond = [];  // chave: firstRow, band1Horz…, nwCell…
    public XElement? TblPr, TrPr, TcPr;             // estilos de tabela e linha/célula (condicional)
}

internal sealed class NivelDocx
{
    public string Formato = "decimal", Texto = "", Sufixo = "tab";
    public int Inicio;
    public int? Reinicio;
    public bool Legal;
    public PPDocx? P;
    public RPDocx? R;
}

internal sealed class NumAbstratoDocx
{
    public string Id = "";
    public string? NumStyleLink;
    /// <summary>
    /// There is one slot per level, indexed 0–8. A slot stays null when that level is not defined.
    /// </summary>
    public NivelDocx?[] Niveis = new NivelDocx?[9];
}

internal sealed class NumDocx
{
    public string AbstratoId = "";
    public bool TemOverride;
    /// <summary>
    /// Both arrays are indexed by level, like Niveis, and a null slot means no override at that
    /// level.
    /// </summary>
    public int?[] InicioOverride = new int?[9];
    public NivelDocx?[] NivelOverride = new NivelDocx?[9];
}

/// <summary>Estado do contador: valores por nível e níveis usados.</summary>
internal sealed class ContadorDocx
{
    /// <summary>
    /// Both arrays use the same 0–8 level index as the numbering arrays.
    /// </summary>
    public readonly int[] Valor = new int[9];
    public readonly bool[] Usado = new bool[9];
}
