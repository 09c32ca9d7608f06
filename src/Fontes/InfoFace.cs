/*
 * Builds an immutable summary of one font face from raw table bytes supplied by two delegates: one
 * returns a table's bytes by tag, the other reports whether a tag exists. Ler reads fixed OpenType
 * offsets of head, hhea, maxp, OS/2 and post through bounds-checked readers, then derives style
 * flags and metrics, falling back from one table to another where a value is zero. Names come from
 * LerNomes, which ranks records by platform and language so that each ID lists its best string
 * first. MacRoman handles the legacy Macintosh single-byte encoding.
 */
using System.Text;

namespace Talvibex.Core.Fontes;

/// <summary>
/// Identificação e métricas de uma face, lidas das tabelas head, hhea, maxp, OS/2, post e name.
/// Uma tabela ausente (ou curta demais) vale como zerada.
/// </summary>
internal sealed class InfoFace
{
    public string Familia { get; private init; } = "";
    public string Subfamilia { get; private init; } = "";
    public string NomeCompleto { get; private init; } = "";
    public string NomePostScript { get; private init; } = "";
    public IReadOnlyList<string> TodosNomesFamilia { get; private init; } = [];
    public int Peso { get; private init; }
    public int ClasseLargura { get; private init; }
    public bool Negrito { get; private init; }
    public bool Italico { get; private init; }
    public bool Monoespacada { get; private init; }
    public bool Serifada { get; private init; }
    public int UnidadesPorEm { get; private init; }
    public short Ascendente { get; private init; }
    public short Descendente { get; private init; }
    public short EspacoEntreLinhas { get; private init; }
    public int WinAscent { get; private init; }
    public int WinDescent { get; private init; }
    public short HheaAsc { get; private init; }
    public short HheaDesc { get; private init; }
    public short HheaGap { get; private init; }
    public double AnguloItalico { get; private init; }
    public short XMin { get; private init; }
    public short YMin { get; private init; }
    public short XMax { get; private init; }
    public short YMax { get; private init; }
    public int NumeroGlifos { get; private init; }
    public bool ContornosTrueType { get; private init; }
    public bool ContornosCff { get; private init; }
    public bool PermiteIncorporar { get; private init; }
    public int FsType { get; private init; }
    public short PosSublinhado { get; private init; }
    public short EspSublinhado { get; private init; }
    public short PosTachado { get; private init; }
    public short EspTachado { get; private init; }
    public short CapHeightOs2 { get; private init; }
    public short XHeightOs2 { get; private init; }
    public int NumberOfHMetrics { get; private init; }
    public short IndexToLocFormat { get; private init; }

    /// <summary>
    /// tabela should give an empty span for an absent table so that every read falls back to zero.
    /// tem is consulted only for the outline tables glyf, loca, CFF and CFF2. Offsets follow the
    /// OpenType layouts: for example, head 44 is macStyle, OS/2 62 is fsSelection and post 12 is
    /// isFixedPitch.
    /// </summary>
    public static InfoFace Ler(Func<uint, ReadOnlyMemory<byte>> tabela, Func<uint, bool> tem)
    {
        ReadOnlySpan<byte> head = tabela(Bin.TagHead).Span, hhea = tabela(Bin.TagHhea).Span,
            maxp = tabela(Bin.TagMaxp).Span, os2 = tabela(Bin.TagOS2).Span, post = tabela(Bin.TagPost).Span;

        int macStyle = U16(head, 44);
        int fsSel = U16(os2, 62);
        int upm = U16(head, 18);
        short hAsc = I16(hhea, 4), hDesc = I16(hhea, 6), hGap = I16(hhea, 8);
        short tAsc = I16(os2, 68), tDesc = I16(os2, 70), tGap = I16(os2, 72);
        // Typo metrics are used when OS/2 has them; otherwise hhea.
        bool typo = tAsc != 0 || tDesc != 0;
        int peso = U16(os2, 4);
        int fsType = U16(os2, 8);

        var nomes = LerNomes(tabela(Bin.TagName).Span);
        // Nome returns the first, highest-priority string for an ID, or an empty string when the
        // ID had no usable record.
        string Nome(int id) => nomes.TryGetValue(id, out var l) ? l[0] : "";
        var familias = new List<string>();
        // Typographic family (16) strings come before legacy family (1) strings, each in priority
        // order, with case-insensitive duplicates removed. For example, 16 = "Foo" and 1 = ["Foo
        // Light", "FOO"] gives ["Foo", "Foo Light"].
        foreach (int id in (int[])[16, 1])
            if (nomes.TryGetValue(id, out var l))
                foreach (string s in l)
                    if (!familias.Contains(s, StringComparer.OrdinalIgnoreCase)) familias.Add(s);

        // The typographic names 16 and 17 win when non-empty; otherwise Familia and Subfamilia
        // take 1 and 2.
        return new InfoFace
        {
            Familia = Nome(16) is { Length: > 0 } f16 ? f16 : Nome(1),
            Subfamilia = Nome(17) is { Length: > 0 } s17 ? s17 : Nome(2),
            NomeCompleto = Nome(4),
            NomePostScript = Nome(6),
            TodosNomesFamilia = familias,
            // Without OS/2 the weight follows the head bold bit.
            Peso = peso > 0 ? peso : (macStyle & 1) != 0 ? 700 : 400,
            ClasseLargura = U16(os2, 6) is > 0 and var w ? w : 5,
            // fsSelection bit 5 / macStyle bit 0 = bold; fsSelection bits 0 and 9 / macStyle bit 1 = italic or oblique.
            Negrito = (fsSel & 0x20) != 0 || (macStyle & 1) != 0,
            Italico = (fsSel & 0x201) != 0 || (macStyle & 2) != 0,
            Monoespacada = U32(post, 12) != 0 || (os2.Length >= 36 && os2[35] == 9),
            Serifada = Serifa(os2),
            UnidadesPorEm = upm > 0 ? upm : 1000,
            Ascendente = typo ? tAsc : hAsc,
            Descendente = typo ? tDesc : hDesc,
            EspacoEntreLinhas = typo ? tGap : hGap,
            WinAscent = U16(os2, 74),
            WinDescent = U16(os2, 76),
            HheaAsc = hAsc,
            HheaDesc = hDesc,
            HheaGap = hGap,
            // post.italicAngle is a 16.16 fixed-point number.
            AnguloItalico = (int)U32(post, 4) / 65536.0,
            XMin = I16(head, 36),
            YMin = I16(head, 38),
            XMax = I16(head, 40),
            YMax = I16(head, 42),
            NumeroGlifos = U16(maxp, 4),
            ContornosTrueType = tem(Bin.TagGlyf) && tem(Bin.TagLoca),
            ContornosCff = tem(Bin.Tag("CFF ")) || tem(Bin.Tag("CFF2")),
            // Bit 1 alone (restricted licence) forbids embedding; bits 2 and 3 (preview/print, editable) allow it.
            PermiteIncorporar = (fsType & 0x000E) != 0x0002,
            FsType = fsType,
            PosSublinhado = I16(post, 8),
            EspSublinhado = I16(post, 10),
            EspTachado = I16(os2, 26),
            PosTachado = I16(os2, 28),
            // sxHeight and sCapHeight exist from OS/2 version 2 on.
            XHeightOs2 = U16(os2, 0) >= 2 ? I16(os2, 86) : (short)0,
            CapHeightOs2 = U16(os2, 0) >= 2 ? I16(os2, 88) : (short)0,
            NumberOfHMetrics = U16(hhea, 34),
            IndexToLocFormat = I16(head, 50),
        };
    }

    /// <summary>
    /// Every field read goes through these helpers. An offset whose bytes do not fit returns 0
    /// instead of throwing, and I16 reinterprets the same 16 bits as signed, so 0xFFFF becomes -1.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> d, int o) => o + 2 <= d.Length ? Bin.U16(d, o) : 0;
    private static short I16(ReadOnlySpan<byte> d, int o) => (short)U16(d, o);
    private static uint U32(ReadOnlySpan<byte> d, int o) => o + 4 <= d.Length ? Bin.U32(d, o) : 0;

    // PANOSE Latin text (family 2) tells serif styles 2..10 from sans 11..13; else the IBM family
    // class: 1-5 and 7 are serif classes, 8 is sans serif.
    private static bool Serifa(ReadOnlySpan<byte> os2)
    {
        // Examples: bFamilyType 2 with bSerifStyle 11 returns false. A bSerifStyle of 0 or 1 falls
        // through to the class in the high byte of sFamilyClass, so 0x0805 gives class 8 and
        // returns false. A missing OS/2 gives class 0, also false.
        if (os2.Length >= 34 && os2[32] == 2 && os2[33] >= 2) return os2[33] <= 10;
        int classe = U16(os2, 30) >> 8;
        return classe is >= 1 and <= 5 or 7;
    }

    /// <summary>
    /// Name strings by name ID, best record first: Windows English (US), other Windows, Unicode,
    /// Macintosh Roman; duplicates dropped.
    /// </summary>
    private static Dictionary<int, List<string>> LerNomes(ReadOnlySpan<byte> d)
    {
        var achados = new List<(int Id, int Prio, string Texto)>();
        // n is the record count and armazem the string storage offset, read from name-table
        // offsets 2 and 4. The 12-byte records start at offset 6.
        int n = U16(d, 2), armazem = U16(d, 4);
        for (int i = 0; i < n; i++)
        {
            int r = 6 + (12 * i);
            // A record that runs past the buffer ends the scan, since every later record would
            // too. A string outside the buffer skips only its own record.
            if (r + 12 > d.Length) break;
            int plat = Bin.U16(d, r), enc = Bin.U16(d, r + 2), lang = Bin.U16(d, r + 4), id = Bin.U16(d, r + 6);
            int len = Bin.U16(d, r + 8), off = armazem + Bin.U16(d, r + 10);
            // Only the IDs that Ler looks up are kept.
            if (id is not (1 or 2 or 4 or 6 or 16 or 17) || off + len > d.Length) continue;
            var bytes = d.Slice(off, len);
            string texto;
            int prio;
            // Priority runs 0 for Windows US English (0x409), 1 for other Windows languages, 2 for
            // the Unicode platform, 3 for Mac Roman English (language 0) and 4 for other Mac
            // languages. Windows encodings 0, 1 and 10 and the Unicode platform are all read as
            // UTF-16 big-endian; other platform/encoding pairs are ignored.
            if (plat == 3 && enc is 0 or 1 or 10) { texto = Encoding.BigEndianUnicode.GetString(bytes); prio = lang == 0x409 ? 0 : 1; }
            else if (plat == 0) { texto = Encoding.BigEndianUnicode.GetString(bytes); prio = 2; }
            else if (plat == 1 && enc == 0) { texto = MacRoman(bytes); prio = lang == 0 ? 3 : 4; }
            else continue;
            // Padding NULs and spaces are trimmed, and a string left empty is not recorded. An ID
            // with only blank strings therefore counts as absent, and Ler falls back from 16/17 to
            // 1/2.
            texto = texto.Trim('\0', ' ');
            if (texto.Length > 0) achados.Add((id, prio, texto));
        }
        var res = new Dictionary<int, List<string>>();
        // OrderBy is stable, so equal priorities keep table order and each list starts with its
        // best string. A later case-insensitive duplicate, say "Bold" after "BOLD", is dropped.
        foreach (var (id, _, texto) in achados.OrderBy(a => a.Prio))
        {
            if (!res.TryGetValue(id, out var l)) res[id] = l = [];
            if (!l.Contains(texto, StringComparer.OrdinalIgnoreCase)) l.Add(texto);
        }
        return res;
    }

    private static string MacRoman(ReadOnlySpan<byte> b)
    {
        var sb = new StringBuilder(b.Length);
        // Bytes below 128 are ASCII. The upper half is looked up in Bin.MacRoman at c - 128, so
        // that table needs 128 entries.
        foreach (byte c in b) sb.Append(c < 128 ? (char)c : Bin.MacRoman[c - 128]);
        return sb.ToString();
    }
}
