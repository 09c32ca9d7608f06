/*
 * Reads a font's cmap table to turn codepoints into glyph IDs and to report which codepoints a
 * font covers. The constructor scans the encoding records once and keeps the offset and format of
 * up to three subtables: the best-ranked Unicode one, the first Symbol (3,0) one and the first
 * MacRoman (1,0) one, all in formats 0, 4, 6 or 12. Glifo, Enumerar and Cobertura all resolve
 * single codepoints through Buscar, and FaixasBrutas supplies the candidate ranges that the last
 * two walk. Cobertura returns a flat array of start/end pairs that CoberturaContem searches.
 */
using System;
using System.Collections.Generic;

namespace Talvibex.Core.Fontes;

/// <summary>
/// Cmap mínimo para detectar cobertura e descobrir IDs de glifo. Só lê subtabelas de formato 0, 4, 6 e 12:
/// o melhor mapeamento Unicode (3,10 / 0,x / 3,1), o Symbol (3,0) e o MacRoman (1,0).
/// </summary>
internal sealed class TabelaCmap
{
    /// <summary>
    /// The whole buffer is kept, and every stored offset is absolute into it, not relative to the
    /// cmap start.
    /// </summary>
    private readonly byte[] _d;
    /// <summary>
    /// A value of -1 means no usable subtable of that kind was found, which is what the Tem*
    /// properties test.
    /// </summary>
    private readonly int _uniOff = -1, _simOff = -1, _macOff = -1;
    private readonly int _uniFmt, _simFmt, _macFmt;

    public bool TemUnicode => _uniOff >= 0;
    public bool TemSimbolo => _simOff >= 0;
    public bool TemMac     => _macOff >= 0;

    public TabelaCmap(byte[] dados, int inicio, int tamanho)
    {
        _d = dados;
        var s = (ReadOnlySpan<byte>)dados;
        // Clamping to the array length means a subtable is accepted only if its 4-byte header fits
        // inside both the declared table and the buffer.
        int fim = Math.Min(dados.Length, inicio + tamanho);
        // Encoding records begin at inicio + 4 and are 8 bytes each: platform, encoding, and a
        // 32-bit offset measured from the table start.
        int qtd = Bin.U16(s, inicio + 2);
        int melhorPrio = int.MaxValue;
        for (int i = 0; i < qtd; i++)
        {
            int reg = inicio + 4 + i * 8;
            // The scan stops at the first record that would run past the table end.
            if (reg + 8 > fim) break;
            int plat = Bin.U16(s, reg), enc = Bin.U16(s, reg + 2);
            int sub = inicio + (int)Bin.U32(s, reg + 4);
            if (sub < inicio || sub + 4 > fim) continue;
            int fmt = Bin.U16(s, sub);
            if (fmt != 0 && fmt != 4 && fmt != 6 && fmt != 12) continue;
            // A lower rank wins regardless of record order, so a font listing (3,1) before (3,10)
            // still ends up with (3,10). Non-Unicode pairs get -1.
            int prio = (plat, enc) switch
            {
                (3, 10) => 0, (0, 6) => 1, (0, 4) => 2, (3, 1) => 3,
                (0, 3) => 4, (0, 2) => 5, (0, 1) => 6, (0, 0) => 7,
                _ => -1,
            };
            if (prio >= 0 && prio < melhorPrio)
            {
                melhorPrio = prio;
                _uniOff = sub; _uniFmt = fmt;
            }
            else if (plat == 3 && enc == 0 && _simOff < 0) { _simOff = sub; _simFmt = fmt; }
            else if (plat == 1 && enc == 0 && _macOff < 0) { _macOff = sub; _macFmt = fmt; }
        }
    }

    /// <summary>Mapeia o codepoint para o GID. Se <paramref name="fallbacks"/>, cobre codepoint simbólico
    /// F0xx e MacRoman para fontes de símbolo. Retorna 0 (.notdef) se ausente.</summary>
    public int Glifo(int cp, bool fallbacks)
    {
        if (cp < 0) return 0;
        if (_uniOff >= 0)
        {
            int g = Buscar(_uniOff, _uniFmt, cp);
            // GID 0 (.notdef) counts as a miss, so the fallbacks still get a chance.
            if (g != 0) return g;
        }
        if (!fallbacks) return 0;
        if (_simOff >= 0)
        {
            int g = Buscar(_simOff, _simFmt, cp);
            if (g != 0) return g;
            // For symbol fonts the codepoint is also tried shifted into F000..F0FF and back: 0x41
            // is retried as 0xF041, and 0xF041 as 0x41.
            if (cp is >= 0x20 and <= 0xFF) { g = Buscar(_simOff, _simFmt, 0xF000 + cp); if (g != 0) return g; }
            if (cp is >= 0xF000 and <= 0xF0FF) { g = Buscar(_simOff, _simFmt, cp - 0xF000); if (g != 0) return g; }
        }
        // MacRoman is consulted only when the font has no Unicode subtable at all.
        if (_macOff >= 0 && _uniOff < 0)
        {
            int mac = Bin.MacRomanDeUnicode(cp);
            if (mac >= 0) return Buscar(_macOff, _macFmt, mac);
        }
        return 0;
    }

    private int Buscar(int off, int fmt, int cp)
    {
        var s = (ReadOnlySpan<byte>)_d;
        switch (fmt)
        {
            case 0:
                // Format 0 is a 256-entry byte array of GIDs after a 6-byte header.
                if (cp >= 256) return 0;
                return Bin.U8(s, off + 6 + cp);
            case 6:
            {
                // Example: with first = 32 and cnt = 95, cp 65 gives i = 33, which is read at off
                // + 10 + 66.
                int first = Bin.U16(s, off + 6), cnt = Bin.U16(s, off + 8);
                int i = cp - first;
                if (i < 0 || i >= cnt) return 0;
                return Bin.U16(s, off + 10 + 2 * i);
            }
            case 4:
            {
                if (cp > 0xFFFF) return 0;
                // After segCountX2 at +6 come endCode at +14, a 2-byte pad, and then the
                // startCode, idDelta and idRangeOffset arrays, each segX2 bytes long.
                int segX2 = Bin.U16(s, off + 6), segN = segX2 / 2;
                int endO = off + 14, startO = endO + segX2 + 2, deltaO = startO + segX2, rangeO = deltaO + segX2;
                int lo = 0, hi = segN - 1;
                // This lower-bound search finds the first segment whose endCode is at least cp.
                // When segN is 0 the loop never runs and the check below returns 0.
                while (lo < hi) { int m = (lo + hi) >> 1; if (Bin.U16(s, endO + 2 * m) < cp) lo = m + 1; else hi = m; }
                if (lo >= segN) return 0;
                int end = Bin.U16(s, endO + 2 * lo), start = Bin.U16(s, startO + 2 * lo);
                if (cp > end || cp < start) return 0;
                int delta = Bin.U16(s, deltaO + 2 * lo), rOff = Bin.U16(s, rangeO + 2 * lo);
                // The delta wraps modulo 65536: cp 0x41 with delta 0xFFE3 gives 0x24.
                if (rOff == 0) return (cp + delta) & 0xFFFF;
                // idRangeOffset counts from its own slot, so the glyph index lies rOff bytes past
                // that slot plus 2 bytes per step from start. A zero entry there stays .notdef.
                int glyf = Bin.U16(s, rangeO + 2 * lo + rOff + 2 * (cp - start));
                return glyf != 0 ? (glyf + delta) & 0xFFFF : 0;
            }
            case 12:
            {
                // Groups are 12 bytes (start char, end char, start glyph) from +16, and the
                // declared count is capped to what the buffer holds.
                uint grupos = Math.Min(Bin.U32(s, off + 12), (uint)((s.Length - off - 16) / 12));
                int lo = 0, hi = (int)grupos - 1;
                while (lo <= hi)
                {
                    int m = (lo + hi) >> 1;
                    int g = off + 16 + 12 * m;
                    uint sc = Bin.U32(s, g), ec = Bin.U32(s, g + 4);
                    if ((uint)cp < sc) hi = m - 1;
                    else if ((uint)cp > ec) lo = m + 1;
                    else return (int)Bin.U32(s, g + 8) + (cp - (int)sc);
                }
                return 0;
            }
            default: return 0;
        }
    }

    /// <summary>Itera todos os pares (codepoint, gid). Para MacRoman, traduz o índice 0..255 para
    /// o codepoint Unicode correspondente.</summary>
    public IEnumerable<(int cp, int gid)> Enumerar()
    {
        // The source is Unicode, else Symbol, and MacRoman only when neither exists.
        int off = _uniOff >= 0 ? _uniOff : _simOff;
        int fmt = _uniOff >= 0 ? _uniFmt : _simFmt;
        if (off < 0 && _macOff >= 0)
        {
            const string mac = Bin.MacRoman;
            for (int i = 0; i < 256; i++)
            {
                int gid = Buscar(_macOff, _macFmt, i);
                // Indexes below 128 are their own codepoint; higher ones take the character at i -
                // 128 in Bin.MacRoman.
                if (gid != 0) yield return (i < 128 ? i : mac[i - 128], gid);
            }
            yield break;
        }
        if (off < 0) yield break;
        // Raw ranges may contain unmapped codes, so each one is looked up and .notdef results are
        // dropped.
        foreach (var faixa in FaixasBrutas(off, fmt))
            for (int cp = faixa.ini; cp <= faixa.fim; cp++)
            {
                int gid = Buscar(off, fmt, cp);
                if (gid != 0) yield return (cp, gid);
            }
    }

    /// <summary>Fonte sem cmap Unicode, só com o cmap simbólico (3,0)?</summary>
    public bool SomenteSimbolo => _uniOff < 0 && _simOff >= 0;

    /// <summary>Faixas [ini..fim] de codepoints presentes na subtabela indicada.</summary>
    private List<(int ini, int fim)> FaixasBrutas(int off, int fmt)
    {
        var s = (ReadOnlySpan<byte>)_d;
        var r = new List<(int ini, int fim)>();
        switch (fmt)
        {
            case 0: r.Add((0, 255)); break;
            case 6:
            {
                int first = Bin.U16(s, off + 6), cnt = Bin.U16(s, off + 8);
                if (cnt > 0) r.Add((first, first + cnt - 1));
                break;
            }
            case 4:
            {
                int segX2 = Bin.U16(s, off + 6), segN = segX2 / 2;
                int endO = off + 14, startO = endO + segX2 + 2;
                for (int i = 0; i < segN; i++)
                {
                    int sc = Bin.U16(s, startO + 2 * i), ec = Bin.U16(s, endO + 2 * i);
                    // The 0xFFFF terminator segment and inverted segments are skipped.
                    if (sc == 0xFFFF || ec < sc) continue;
                    r.Add((sc, ec));
                }
                break;
            }
            case 12:
            {
                int grupos = (int)Math.Min(Bin.U32(s, off + 12), (uint)Math.Max(0, (s.Length - off - 16) / 12));
                for (int i = 0; i < grupos; i++)
                {
                    int g = off + 16 + 12 * i;
                    uint sc = Bin.U32(s, g), ec = Bin.U32(s, g + 4);
                    // Rejecting ends past 0x10FFFF keeps the int casts below in range.
                    if (sc > ec || ec > 0x10FFFF) continue;
                    r.Add(((int)sc, (int)ec));
                }
                break;
            }
        }
        return r;
    }

    /// <summary>
    /// Faixas (pares) de codepoints do mapeamento Unicode cujo glifo é não-.notdef. Ordenadas e fundidas;
    /// no formato 12 os grupos são usados inteiros, sem consultar cada codepoint.
    /// </summary>
    public int[] Cobertura()
    {
        // Only the Unicode subtable counts, so symbol-only or Mac-only fonts report no coverage.
        if (_uniOff < 0) return Array.Empty<int>();
        var lista = new List<int>();
        // Starting fimAtual at -2 keeps the first codepoint from being treated as adjacent to an
        // open range.
        int ini = -1, fimAtual = -2;
        var br = FaixasBrutas(_uniOff, _uniFmt);
        // Tuples sort by start and then by end, so merging can proceed left to right.
        br.Sort();
        foreach (var f in br)
        {
            if (_uniFmt == 12)
            {
                // Overlaps are trimmed and adjacent groups extended: (10,20) then (15,30) becomes
                // (10,30), and a following (12,18) is skipped.
                int a = Math.Max(f.ini, fimAtual + 1);
                if (a > f.fim) continue;
                if (a == fimAtual + 1) { fimAtual = f.fim; continue; }
                if (ini >= 0) { lista.Add(ini); lista.Add(fimAtual); }
                ini = a; fimAtual = f.fim;
                continue;
            }
            // Other formats test each codepoint, so a range with holes splits into several pairs.
            for (int cp = Math.Max(f.ini, fimAtual + 1); cp <= f.fim; cp++)
                if (Buscar(_uniOff, _uniFmt, cp) == 0) continue;
                else if (cp == fimAtual + 1) { fimAtual = cp; continue; }
                else { if (ini >= 0) { lista.Add(ini); lista.Add(fimAtual); } ini = fimAtual = cp; }
        }
        if (ini >= 0) { lista.Add(ini); lista.Add(fimAtual); }
        // The result has the shape [ini0, fim0, ini1, fim1, ...].
        return lista.ToArray();
    }

    /// <summary>Verifica se um cp está num par [ini..fim...] retornado por <see cref="Cobertura"/>.
    /// Como as faixas são disjuntas e ordenadas, busca binária O(log n).</summary>
    public static bool CoberturaContem(int[] faixas, int cp)
    {
        // The search runs over pair indexes. Example: [32,126,160,255] with cp 200 moves past pair
        // 0 and finds it inside pair 1.
        int a = 0, b = faixas.Length / 2 - 1;
        while (a <= b)
        {
            int m = (a + b) >> 1;
            if (cp < faixas[2 * m]) b = m - 1;
            else if (cp > faixas[2 * m + 1]) a = m + 1;
            else return true;
        }
        return false;
    }
}
