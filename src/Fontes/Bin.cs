namespace Talvibex.Core.Fontes;

/// <summary>Leitura e escrita big-endian das tabelas sfnt, etiquetas de tabela e soma de verificação.</summary>
internal static class Bin
{
    /// <summary>Characters of MacRoman codes 128..255 in order; codes below 128 map to themselves.</summary>
    internal const string MacRoman = "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»… ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

    public static readonly uint TagTtcf = Tag("ttcf"), TagOtto = Tag("OTTO"), TagTrue = Tag("true"),
        TagHead = Tag("head"), TagHhea = Tag("hhea"), TagHmtx = Tag("hmtx"), TagMaxp = Tag("maxp"),
        TagLoca = Tag("loca"), TagGlyf = Tag("glyf"), TagCmap = Tag("cmap"), TagPost = Tag("post"),
        TagName = Tag("name"), TagOS2 = Tag("OS/2"), TagCvt = Tag("cvt "), TagFpgm = Tag("fpgm"),
        TagPrep = Tag("prep"), TagGasp = Tag("gasp"), TagKern = Tag("kern"), TagGpos = Tag("GPOS");

    public static int U8(ReadOnlySpan<byte> d, int o) => d[o];
    public static int U16(ReadOnlySpan<byte> d, int o) => (d[o] << 8) | d[o + 1];
    public static short I16(ReadOnlySpan<byte> d, int o) => (short)U16(d, o);
    public static uint U32(ReadOnlySpan<byte> d, int o) => ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];

    public static void W16(Span<byte> d, int o, int v) { d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }
    public static void W32(Span<byte> d, int o, uint v) { W16(d, o, (int)(v >> 16)); W16(d, o + 2, (int)v); }

    public static uint Tag(string t) => ((uint)t[0] << 24) | ((uint)t[1] << 16) | ((uint)t[2] << 8) | t[3];

    public static string TagTexto(uint t) => new([(char)(t >> 24), (char)((t >> 16) & 0xFF), (char)((t >> 8) & 0xFF), (char)(t & 0xFF)]);

    /// <summary>TrueType table checksum: sum of big-endian uint32 words, the tail padded with zeros.</summary>
    public static uint Checksum(ReadOnlySpan<byte> d)
    {
        uint soma = 0;
        int i = 0;
        for (; i + 4 <= d.Length; i += 4) soma += U32(d, i);
        if (i < d.Length)
        {
            uint ult = 0;
            for (int k = 0; k < 4; k++) ult = (ult << 8) | (i + k < d.Length ? d[i + k] : 0u);
            soma += ult;
        }
        return soma;
    }

    /// <summary>MacRoman code of a Unicode codepoint, or -1 when it has none.</summary>
    public static int MacRomanDeUnicode(int cp)
    {
        if (cp is >= 0 and < 128) return cp;
        int i = cp is > 0 and <= 0xFFFF ? MacRoman.IndexOf((char)cp) : -1;
        return i < 0 ? -1 : 128 + i;
    }
}
