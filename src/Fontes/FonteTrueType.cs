using System.Text;


namespace Talvibex.Core.Fontes;

/// <summary>
/// Fonte TrueType/OpenType carregada: métricas, cmap, kerning e
/// extração de subconjuntos para incorporação em PDF (FontFile2).
/// </summary>
public sealed class FonteTrueType
{
    private readonly byte[] _d;
    private readonly int _inicioFace;
    private readonly uint _versaoSfnt;
    private readonly Dictionary<uint, (int Off, int Len)> _tab = [];
    private readonly InfoFace _info;
    private readonly TabelaCmap _cmap;
    private readonly int _hmtxOff, _hmtxLen, _locaOff, _locaLen, _glyfOff, _glyfLen;

    private short? _capH, _xH;
    private readonly object _travaKern = new();
    // Kerning preparado: modo 0=nenhum, 1=GPOS, 2=kern; tudo em cache (glifoE,glifoD)->valor
    private int _modoKern = -1;
    private Dictionary<uint, short> _cacheKern;
    private List<List<int>> _lookupsKern;
    private List<(int St, int Tam, bool Override)> _subtabelasKern;

    /// <summary>Índice da face na coleção (0 = fonte única / TTF).</summary>
    public int IndiceColecao { get; }

    /// <summary>Caminho do arquivo, quando carregada de disco.</summary>
    public string Caminho { get; private set; }

    private FonteTrueType(byte[] dados, int indice)
    {
        _d = dados;
        IndiceColecao = indice;
        _inicioFace = LocalizarFace(dados, indice, out var total);
        ReadOnlySpan<byte> d = dados;
        _versaoSfnt = Bin.U32(d, _inicioFace);
        // The accepted versions are 0x00010000 (TrueType), OTTO (CFF) and 'true'.
        if (_versaoSfnt != 0x00010000 && _versaoSfnt != Bin.TagOtto && _versaoSfnt != Bin.TagTrue)
            throw new InvalidDataException("Arquivo de fonte inválido ou não suportado.");

        int numTab = Bin.U16(d, _inicioFace + 4);
        for (var i = 0; i < numTab; i++)
        {
            // Each directory record has 16 bytes (tag, checksum, offset, length), after the
            // 12-byte header.
            int rec = _inicioFace + 12 + (16 * i);
            if (rec + 16 > d.Length) break;
            uint tag = Bin.U32(d, rec);
            long off = Bin.U32(d, rec + 8);
            long len = Bin.U32(d, rec + 12);
            // Offsets outside the file are ignored, and lengths are clipped to the end of the
            // data. TryAdd keeps the first record when a tag repeats.
            if (off < d.Length) { len = Math.Min(len, d.Length - off); _tab.TryAdd(tag, ((int)off, (int)len)); }
        }
        if (!_tab.ContainsKey(Bin.TagHead)) throw new InvalidDataException("Fonte sem tabela 'head'.");
        _info = InfoFace.Ler(t => TabelaMem(t), t => _tab.ContainsKey(t));
        if (_tab.TryGetValue(Bin.TagCmap, out var c)) _cmap = new TabelaCmap(_d, c.Off, c.Len);
        (_hmtxOff, _hmtxLen) = _tab.GetValueOrDefault(Bin.TagHmtx);
        (_locaOff, _locaLen) = _tab.GetValueOrDefault(Bin.TagLoca);
        (_glyfOff, _glyfLen) = _tab.GetValueOrDefault(Bin.TagGlyf);
    }

    private static uint Tag(string t) => Bin.Tag(t);

    /// <summary>Carrega uma fonte TrueType de bytes (face única ou coleção TTC/OTC).</summary>
    public static FonteTrueType Carregar(byte[] arquivo, int indiceColecao = 0)
    {
        ArgumentNullException.ThrowIfNull(arquivo);
        if (arquivo.Length < 12) throw new InvalidDataException("Arquivo de fonte muito pequeno.");
        return new FonteTrueType(arquivo, indiceColecao);
    }

    /// <summary>Carrega uma fonte de um caminho de arquivo.</summary>
    public static FonteTrueType CarregarArquivo(string caminho, int indiceColecao = 0)
    {
        var fonte = Carregar(File.ReadAllBytes(caminho), indiceColecao);
        fonte.Caminho = caminho;
        return fonte;
    }

    /// <summary>Quantidade de faces no arquivo (1 para TTF/OTF, N para TTC/OTC).</summary>
    public static int ContarFaces(byte[] arquivo)
    {
        LocalizarFace(arquivo, 0, out int total);
        return total;
    }

    // Retorna o offset do início da face solicitada e a contagem de faces.
    internal static int LocalizarFace(ReadOnlySpan<byte> cab, int indice, out int totalFaces)
    {
        if (Bin.U32(cab, 0) == Bin.TagTtcf)
        {
            // The face count is capped at 100000 so a corrupt header cannot produce an absurd
            // total.
            totalFaces = (int)Math.Min(Bin.U32(cab, 8), 100000); // TTC: número de faces
            if (indice < 0 || indice >= totalFaces)
                throw new ArgumentOutOfRangeException(nameof(indice), $"Índice de face {indice} inexistente na coleção ({totalFaces} faces).");
            // The table after the count (offset 12) holds one 32-bit offset per face, measured
            // from the start of the file.
            return (int)Bin.U32(cab, 12 + (4 * indice));
        }
        totalFaces = 1;
        if (indice != 0) throw new ArgumentOutOfRangeException(nameof(indice), "Arquivo não é uma coleção (TTC); use índice 0.");
        return 0;
    }

    private ReadOnlyMemory<byte> TabelaMem(uint tag) => _tab.TryGetValue(tag, out var t) ? new ReadOnlyMemory<byte>(_d, t.Off, t.Len) : ReadOnlyMemory<byte>.Empty;
    private ReadOnlySpan<byte> Tabela(uint tag) => TabelaMem(tag).Span;

    /// <summary>Tabelas presentes na fonte, em formato de 4 caracteres.</summary>
    public IReadOnlyList<string> Tabelas => [.. _tab.Keys.Select(Bin.TagTexto).OrderBy(x => x, StringComparer.Ordinal)];

    // ---- identificação e métricas ----
    /// <summary>Família tipográfica da fonte (nome ID 16, ou nome ID 1 como fallback).</summary>
    public string Familia => _info.Familia;
    /// <summary>Subfamília tipográfica da fonte (nome ID 17, ou nome ID 2 como fallback).</summary>
    public string Subfamilia => _info.Subfamilia;
    /// <summary>Nome completo da fonte (nome ID 4).</summary>
    public string NomeCompleto => _info.NomeCompleto;
    /// <summary>Nome PostScript da fonte (nome ID 6).</summary>
    public string NomePostScript => _info.NomePostScript;
    /// <summary>Todos os nomes encontrados para a família (IDs 16 e 1, em ordem de prioridade).</summary>
    public IReadOnlyList<string> TodosNomesFamilia => _info.TodosNomesFamilia;
    /// <summary>Peso visual da fonte (ex.: 400 = normal, 700 = negrito).</summary>
    public int Peso => _info.Peso;
    /// <summary>Classe de largura da fonte (tabela OS/2), de 1 (ultracondensada) a 9 (ultraexpandida).</summary>
    public int ClasseLargura => _info.ClasseLargura;
    /// <summary>Indica se a fonte foi classificada como negrita.</summary>
    public bool Negrito => _info.Negrito;
    /// <summary>Indica se a fonte foi classificada como itálica.</summary>
    public bool Italico => _info.Italico;
    /// <summary>Indica se a fonte é de espaçamento fixo (monoespaçada).</summary>
    public bool Monoespacada => _info.Monoespacada;
    /// <summary>Indica se a fonte foi classificada como serifada.</summary>
    public bool Serifada => _info.Serifada;
    /// <summary>Quantidade de unidades por em do design da fonte (campo <c>unitsPerEm</c> da tabela head).</summary>
    public int UnidadesPorEm => _info.UnidadesPorEm;
    /// <summary>Ascendente tipográfico da fonte, em unidades de fonte (OS/2, com fallback pelo hhea).</summary>
    public short Ascendente => _info.Ascendente;
    /// <summary>Descendente tipográfico da fonte, em unidades de fonte (OS/2, com fallback pelo hhea; negativo).</summary>
    public short Descendente => _info.Descendente;
    /// <summary>Espaçamento extra entre linhas (lineGap), em unidades de fonte.</summary>
    public short EspacoEntreLinhas => _info.EspacoEntreLinhas;
    /// <summary>Ascendente Windows do OS/2 em unidades de fonte; cai no ascent do hhea se o OS/2 estiver zerado.</summary>
    public int WinAscent => _info.WinAscent == 0 && _info.WinDescent == 0 ? _info.HheaAsc : _info.WinAscent;
    /// <summary>Descendente Windows do OS/2 em unidades de fonte (positivo); cai no descent do hhea se o OS/2 estiver zerado.</summary>
    public int WinDescent => _info.WinAscent == 0 && _info.WinDescent == 0 ? -_info.HheaDesc : _info.WinDescent;
    /// <summary>Ângulo do itálico (tabela post); 0 quando fonte romana.</summary>
    public double AnguloItalico => _info.AnguloItalico;
    /// <summary>Caixa delimitadora da fonte (bounding box) em unidades de fonte: xMin, yMin, xMax, yMax.</summary>
    public (short XMin, short YMin, short XMax, short YMax) Caixa => (_info.XMin, _info.YMin, _info.XMax, _info.YMax);
    /// <summary>Quantidade de glifos da fonte (campo <c>numGlyphs</c> da tabela maxp).</summary>
    public int NumeroGlifos => _info.NumeroGlifos;
    /// <summary>Indica se a fonte traz contornos TrueType (glifos vetoriais).</summary>
    public bool ContornosTrueType => _info.ContornosTrueType;
    /// <summary>Indica se a fonte traz contornos CFF/CFF2 (glifos vetoriais).</summary>
    public bool ContornosCff => _info.ContornosCff;
    /// <summary>Indica se os bits de licença da fonte permitem incorporação em documentos.</summary>
    public bool PermiteIncorporar => _info.PermiteIncorporar;
    /// <summary>Indica se os bits de licença da fonte permitem criar subconjuntos (subset) embutidos em documentos.</summary>
    public bool PermiteSubconjunto => (_info.FsType & 0x0100) == 0;
    /// <summary>Bits de licença fsType da fonte (campo <c>fsType</c> da tabela OS/2), como valor bruto.</summary>
    public int TipoLicenca => _info.FsType;
    /// <summary>Indica se o cmap é de fonte simbólica (Symbol), mapeada em códigos PUA 0xF000–0xF0FF.</summary>
    public bool FonteSimbolo => _cmap?.SomenteSimbolo == true;
    /// <summary>Posição da linha de sublinhado (campo postscript.underlinePosition), em unidades de fonte; negativo abaixo.</summary>
    public short PosicaoSublinhado => _info.PosSublinhado;
    /// <summary>Espessura da linha de sublinhado (fallback 1/20 do UPM).</summary>
    public short EspessuraSublinhado => _info.EspSublinhado == 0 ? (short)Math.Max(1, UnidadesPorEm / 20) : _info.EspSublinhado;
    /// <summary>Posição da linha de tachado (fallback metade de AlturaX).</summary>
    public short PosicaoTachado => _info.PosTachado == 0 ? (short)(AlturaX / 2) : _info.PosTachado;
    /// <summary>Espessura da linha de tachado (fallback EspessuraSublinhado).</summary>
    public short EspessuraTachado => _info.EspTachado == 0 ? EspessuraSublinhado : _info.EspTachado;
    /// <summary>Altura da linha no modelo do Word: WinAscent+WinDescent+entrelinha externa ×tam/UPM.</summary>
    public double AlturaLinhaWord(double tamanhoPt) => UnidadesLinhaWord() / (double)UnidadesPorEm * tamanhoPt;

    /// <summary>
    /// Entrelinha externa do Word: max(0, hhea.lineGap − ((WinAsc+WinDesc) − (hhea.Asc−hhea.Desc)))
    /// em unidades de fonte; 0 quando o OS/2 não traz WinAscent/WinDescent.
    /// </summary>
    public int EntrelinhaExternaWord
    {
        get
        {
            int win = _info.WinAscent + _info.WinDescent;
            // Without Win metrics, the line height already comes from hhea, including its own gap,
            // so nothing extra is added.
            if (win <= 0) return 0; // sem métricas Win: a altura vem do hhea, que já inclui o gap
            int hhea = _info.HheaAsc - _info.HheaDesc;
            // The hhea gap is reduced by the amount the Win metrics already exceed the hhea
            // height. For example, win=2500, hhea asc−desc=2300 and gap=300 give 100.
            return Math.Max(0, _info.HheaGap - (win - hhea));
        }
    }

    // Altura da linha em unidades (WinAscent+WinDescent)+EntrelinhaExternaWord; fallback hhea, depois forma fixa.
    private int UnidadesLinhaWord()
    {
        int win = _info.WinAscent + _info.WinDescent;
        if (win > 0) return win + EntrelinhaExternaWord;
        int hhea = _info.HheaAsc - _info.HheaDesc + _info.HheaGap;
        // The final fallback ensures at least 1 unit, which avoids a zero line height.
        return hhea > 0 ? hhea : Math.Max(1, Ascendente - Descendente + EspacoEntreLinhas);
    }

    /// <summary>Ascendente no modelo do Word: WinAscent (fallback hhea.Asc, depois Ascendente) em pt.</summary>
    public double AscendenteWord(double tamanhoPt)
    {
        // The chain goes WinAscent, then hhea ascent, then Ascendente. Each step is used only when
        // the previous one is zero.
        int asc = _info.WinAscent > 0 ? _info.WinAscent : (_info.HheaAsc != 0 ? _info.HheaAsc : Ascendente);
        return asc / (double)UnidadesPorEm * tamanhoPt;
    }
    /// <summary>Altura aproximada da maiúscula: OS/2 CapHeight; fallback alto de 'H'; fallback frac 0.7.</summary>
    public short AlturaMaiuscula => _capH ??= _info.CapHeightOs2 > 0 ? _info.CapHeightOs2 : AlturaGlifo('H', 0.7);

    /// <summary>Altura aproximada do x: OS/2 xHeight; fallback alto de 'x'; fallback frac 0.5.</summary>
    public short AlturaX => _xH ??= _info.XHeightOs2 > 0 ? _info.XHeightOs2 : AlturaGlifo('x', 0.5);

    private short AlturaGlifo(int cp, double fracao)
    {
        int g = Glifo(cp);
        if (g > 0 && ContornosTrueType)
        {
            var (dOff, dLen) = DadosGlifo(g);
            // Bytes 8–9 of the glyph header are yMax, used as the height of 'H' or 'x'. This only
            // works for TrueType contours.
            if (dLen >= 10) return Bin.I16(_d, dOff + 8); // yMax
        }
        return (short)Math.Round(Ascendente * fracao);
    }

    /// <summary>Representação textual da fonte (nome completo, família, subfamília e peso).</summary>
    public override string ToString() => $"{NomeCompleto} ({Familia} / {Subfamilia}, peso {Peso})";

    // ---- cmap ----
    /// <summary>
    /// Retorna o glifo de <paramref name="codepoint"/> pelo <c>cmap</c>, com a delegação de fontes
    /// simbólicas à faixa PUA 0xF000–0xF0FF. Retorna 0 quando ausente (.notdef).
    /// </summary>
    public int Glifo(int codepoint) => _cmap?.Glifo(codepoint, true) ?? 0;
    /// <summary>
    /// Glifo de <paramref name="codepoint"/> sem a delegação de fontes simbólicas à faixa PUA.
    /// </summary>
    public int GlifoUnicode(int codepoint) => _cmap?.Glifo(codepoint, false) ?? 0;
    /// <summary>Indica se a fonte tem glifo real para <paramref name="codepoint"/> (0=ausente ou .notdef).</summary>
    public bool TemGlifo(int codepoint) => Glifo(codepoint) != 0;
    /// <summary>Enumera mapeamentos codepoint→glifo do cmap.</summary>
    public IEnumerable<(int Codepoint, int Glifo)> Mapeamentos() => _cmap != null ? _cmap.Enumerar() : [];
    internal int[] Cobertura() => _cmap?.Cobertura() ?? [];

    // ---- métricas ----
    /// <summary>Avanço horizontal do glifo em unidades de fonte (hmtx); vai além de numberOfHMetrics usando o último avanço.</summary>
    public int Avanco(int glifo)
    {
        int n = _info.NumberOfHMetrics;
        if (n <= 0 || glifo < 0) return 0;
        // Glyphs at or beyond numberOfHMetrics repeat the advance of the last long record (n-1),
        // as the hmtx format specifies.
        int g = Math.Min(glifo, n - 1);
        var hmtx = new ReadOnlySpan<byte>(_d, _hmtxOff, _hmtxLen);
        return Bin.U16(hmtx, 4 * g);
    }

    /// <summary>
    /// Largura de um texto em pontos tipográficos: soma dos avanços dos glifos escalados por
    /// tamanhoPt/UnidadesPorEm; caracteres ausentes usam .notdef. Se comKerning, soma o kerning
    /// entre pares.
    /// </summary>
    /// <param name="texto">Texto medido; pares substitutos são tratados como um único codepoint.</param>
    /// <param name="tamanhoPt">Tamanho da fonte em pontos tipográficos.</param>
    /// <param name="comKerning">Quando true, soma os ajustes de kerning do par entre glifos consecutivos.</param>
    /// <returns>Largura total do texto em pontos tipográficos.</returns>
    public double LarguraTexto(ReadOnlySpan<char> texto, double tamanhoPt, bool comKerning = true)
    {
        long totalUnidades = 0;
        int anterior = -1;
        for (int i = 0; i < texto.Length; i++)
        {
            int cp = texto[i];
            // A surrogate pair is combined into one codepoint. An isolated surrogate is measured
            // by its own value, which normally maps to .notdef.
            if (char.IsHighSurrogate(texto[i]) && i + 1 < texto.Length && char.IsLowSurrogate(texto[i + 1]))
            {
                cp = char.ConvertToUtf32(texto[i], texto[i + 1]); i++;
            }
            int gl = Glifo(cp);
            totalUnidades += Avanco(gl);
            // Kerning applies between the previous glyph and the current one, including .notdef.
            if (comKerning && anterior >= 0) totalUnidades += Kerning(anterior, gl);
            anterior = gl;
        }
        // For example, 5000 units at 12 pt and UPM 1000 gives 60 pt.
        return totalUnidades * tamanhoPt / UnidadesPorEm;
    }

    // ---- dados do glifo (tabela loca/glyf) ----
    internal (int Off, int Len) DadosGlifo(int g)
    {
        if (!ContornosTrueType || g < 0) return (0, 0);
        var loca = new ReadOnlySpan<byte>(_d, _locaOff, _locaLen);
        long ini, fim;
        if (_info.IndexToLocFormat == 0)
        {
            if ((2 * g) + 4 > loca.Length) return (0, 0);
            // In short format, loca stores offset/2. For example, a value of 0x0100 gives byte
            // 0x200.
            ini = Bin.U16(loca, 2 * g) * 2L; fim = Bin.U16(loca, (2 * g) + 2) * 2L;
        }
        else
        {
            if ((4 * g) + 8 > loca.Length) return (0, 0);
            ini = Bin.U32(loca, 4 * g); fim = Bin.U32(loca, (4 * g) + 4);
        }
        // An empty glyph (fim == ini) or an inverted range returns (0,0). The end is clipped to
        // glyf so a read never goes past the table.
        if (fim <= ini || ini >= _glyfLen) return (0, 0);
        fim = Math.Min(fim, _glyfLen);
        return (_glyfOff + (int)ini, (int)(fim - ini));
    }

    /// <summary>Bytes brutos do glifo no glyf (vazio se vazio/ausente).</summary>
    public ReadOnlySpan<byte> DadosGlifoBrutos(int glifo)
    {
        var (off, len) = DadosGlifo(glifo);
        return new ReadOnlySpan<byte>(_d, off, len);
    }

    // ---- helpers de métrica/codificação PDF ----
    /// <summary>Avanço horizontal dos glifos na escala PDF 1/1000: round(adv*1000/UPM), AwayFromZero.</summary>
    public int[] LargurasPdf(IEnumerable<int> glifos) => [.. glifos.Select(LarguraPdf)];

    /// <summary>
    /// For example, an advance of 1229 at UPM 2048 gives 600.1 → 600. Exact .5 values go up
    /// (AwayFromZero).
    /// </summary>
    private int LarguraPdf(int g) => (int)Math.Round(Avanco(g) * 1000.0 / UnidadesPorEm, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Array W (CIDFontType2): ids deduplicados e ordenados, ignorando g &lt; 0; cada faixa de ids
    /// consecutivos vira `CID [w1 w2 ...]`; vazio → "[]".
    /// </summary>
    public string ArrayW(IEnumerable<int> glifos)
    {
        var ids = glifos.Where(g => g >= 0).Distinct().OrderBy(g => g).ToList();
        var sb = new StringBuilder("[");
        int idx = 0;
        while (idx < ids.Count)
        {
            int fim = idx;
            while (fim + 1 < ids.Count && ids[fim + 1] == ids[fim] + 1) fim++;
            sb.Append(ids[idx]).Append(" [");
            for (int i = idx; i <= fim; i++)
            {
                if (i > idx) sb.Append(' ');
                sb.Append(LarguraPdf(ids[i]));
            }
            sb.Append("] ");
            idx = fim + 1;
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>CMap ToUnicode mínimo (bfchar/bfrange) a partir de glifo→texto.</summary>
    public string ToUnicodeCMap(IDictionary<int, string> glifoParaTexto) => GerarToUnicode(glifoParaTexto);

    internal static string GerarToUnicode(IDictionary<int, string> glifoParaTexto)
    {
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
          .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
          .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
          .Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

        var itens = glifoParaTexto
            .Where(kv => kv.Key >= 0 && kv.Key <= 0xFFFF && !string.IsNullOrEmpty(kv.Value))
            .OrderBy(kv => kv.Key)
            .ToList();

        var chars = new List<(int Glifo, string Texto)>();
        var ranges = new List<(int Lo, int Hi, int Cod)>();
        int i = 0;
        while (i < itens.Count)
        {
            int j = i;
            // bfrange: glifos consecutivos cujos códigos também avançam em 1, sem cruzar fronteira de 256.
            if (itens[i].Value.Length == 1 && !char.IsSurrogate(itens[i].Value[0]))
            {
                while (j + 1 < itens.Count)
                {
                    var a = itens[j]; var b = itens[j + 1];
                    if (b.Key != a.Key + 1) break;
                    // A bfrange may not cross a 256 boundary in its source codes. The start of the
                    // range fixes the high byte for every item.
                    if ((b.Key >> 8) != (itens[i].Key >> 8)) break;
                    if (b.Value.Length != 1 || char.IsSurrogate(b.Value[0])) break;
                    int ca = a.Value[0], cb = b.Value[0];
                    if (cb != ca + 1) break;
                    // The destination code also keeps the high byte of the first character.
                    // Otherwise, the incremented last byte would not represent the range.
                    if ((cb >> 8) != (itens[i].Value[0] >> 8)) break;
                    j++;
                }
            }
            // A range of a single item (j == i) becomes bfchar. For example, glyphs 5,6,7 →
            // 'a','b','c' become <0005> <0007> <0061>.
            if (j > i) ranges.Add((itens[i].Key, itens[j].Key, itens[i].Value[0]));
            else chars.Add((itens[i].Key, itens[i].Value));
            i = j + 1;
        }

        // The blocks are limited to 100 entries, the maximum allowed per beginbfchar/beginbfrange
        // section.
        for (int k = 0; k < chars.Count; k += 100)
        {
            int n = Math.Min(100, chars.Count - k);
            sb.Append(n).Append(" beginbfchar\n");
            for (int m = k; m < k + n; m++)
                sb.Append('<').Append(chars[m].Glifo.ToString("X4")).Append("> <")
                  .Append(Utf16Hex(chars[m].Texto)).Append(">\n");
            sb.Append("endbfchar\n");
        }
        for (int k = 0; k < ranges.Count; k += 100)
        {
            int n = Math.Min(100, ranges.Count - k);
            sb.Append(n).Append(" beginbfrange\n");
            for (int m = k; m < k + n; m++)
            {
                var r = ranges[m];
                sb.Append('<').Append(r.Lo.ToString("X4")).Append("> <").Append(r.Hi.ToString("X4"))
                  .Append("> <").Append(r.Cod.ToString("X4")).Append(">\n");
            }
            sb.Append("endbfrange\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    private static string Utf16Hex(string s)
    {
        var sb = new StringBuilder(s.Length * 4);
        // Each UTF-16 unit becomes 4 hex digits, so surrogate pairs come out as two units, as
        // ToUnicode expects.
        foreach (char c in s) sb.Append(((int)c).ToString("X4"));
        return sb.ToString();
    }

    // ---- kerning ----
    /// <summary>
    /// Ajuste de kerning do par de glifos (esquerdo, direito), em unidades de fonte; ids fora de
    /// 0..65535 retornam 0. Preferência GPOS (ajuste de par, tipo 2) sobre a tabela kern;
    /// cacheado por par, com valores limitados a Int16; nunca lança.
    /// </summary>
    public int Kerning(int glifoEsq, int glifoDir)
    {
        // Preparation is lazy, on first use. The double check inside PrepararKerning prevents two
        // threads from preparing at once.
        if (_modoKern < 0) PrepararKerning();
        if (_modoKern == 0 || glifoEsq < 0 || glifoDir < 0 || glifoEsq > 0xFFFF || glifoDir > 0xFFFF) return 0;
        // Each id is limited to 16 bits, so the key (left<<16|right) never collides. This is also
        // the sort order of the kern table pairs.
        uint chave = ((uint)glifoEsq << 16) | (uint)glifoDir;
        // The lock only covers the cache read. The table calculation runs outside it, so two
        // threads may compute the same pair, with the same result.
        lock (_travaKern)
            if (_cacheKern.TryGetValue(chave, out var cached)) return cached;
        int v;
        try { v = _modoKern == 1 ? KernGpos(glifoEsq, glifoDir) : KernTabela(glifoEsq, glifoDir); }
        catch (Exception) { v = 0; } // tabela malformada: sem kerning, nunca lançar
        // The value is clamped because the cache stores short and the sum of several lookups can
        // exceed Int16.
        v = Math.Clamp(v, short.MinValue, short.MaxValue);
        lock (_travaKern) _cacheKern[chave] = (short)v;
        return v;
    }

    /// <summary>Indica se a fonte tem kerning detectável (GPOS ou kern).</summary>
    public bool TemKerning { get { if (_modoKern < 0) PrepararKerning(); return _modoKern > 0; } }

    private void PrepararKerning()
    {
        lock (_travaKern)
        {
            if (_modoKern >= 0) return; // outra thread preparou enquanto esperávamos
            _cacheKern = [];
            try
            {
                _lookupsKern = LerLookupsGpos();
                // GPOS wins: the kern table is only read when no pair-adjustment lookup is found
                // in the kern feature.
                if (_lookupsKern.Count > 0) { _modoKern = 1; return; }
                _subtabelasKern = LerTabelaKern();
                _modoKern = _subtabelasKern.Count > 0 ? 2 : 0;
            }
            catch (Exception) { _modoKern = 0; }
        }
    }

    // Lookups de ajuste de par (tipo 2, inclusive via extensão tipo 9) da feature 'kern'.
    private List<List<int>> LerLookupsGpos()
    {
        var lista = new List<List<int>>();
        if (!_tab.TryGetValue(Bin.TagGpos, out var rel)) return lista;
        var d = _d; int b = rel.Off;
        int scriptList = b + Bin.U16(d, b + 4), featureList = b + Bin.U16(d, b + 6), lookupList = b + Bin.U16(d, b + 8);

        // primeiro os scripts DFLT/latn; se nenhum tiver LangSys, todos os scripts
        var indicesFeature = new HashSet<int>();
        int nScr = Bin.U16(d, scriptList);
        bool achou = false;
        // Level 0 only tries DFLT/latn. Level 1 runs over all scripts and only happens if level 0
        // found no LangSys.
        for (int nivel = 0; nivel < 2 && !achou; nivel++)
            for (int i = 0; i < nScr; i++)
            {
                int rec = scriptList + 2 + (6 * i);
                uint t = Bin.U32(d, rec);
                if (nivel == 0 && t != Bin.Tag("DFLT") && t != Bin.Tag("latn")) continue;
                int scr = scriptList + Bin.U16(d, rec + 4);
                int langDefRel = Bin.U16(d, scr);
                var relLangSys = new List<int>();
                if (langDefRel != 0) relLangSys.Add(scr + langDefRel);
                else if (Bin.U16(d, scr + 2) > 0) relLangSys.Add(scr + Bin.U16(d, scr + 4 + 4)); // primeiro LangSys
                foreach (int ls in relLangSys)
                {
                    int reqFeat = Bin.U16(d, ls + 2);
                    if (reqFeat != 0xFFFF) indicesFeature.Add(reqFeat);
                    int nIdx = Bin.U16(d, ls + 4);
                    for (int k = 0; k < nIdx; k++) indicesFeature.Add(Bin.U16(d, ls + 6 + (2 * k)));
                    achou = true;
                }
            }

        var indicesLookup = new SortedSet<int>();
        int nFeat = Bin.U16(d, featureList);
        uint tagKern = Bin.Tag("kern");
        foreach (int iFeature in indicesFeature)
        {
            // Indices beyond FeatureCount are ignored so they never read records outside the list.
            if (iFeature >= nFeat) continue;
            int rec = featureList + 2 + (6 * iFeature);
            if (Bin.U32(d, rec) != tagKern) continue;
            int fea = featureList + Bin.U16(d, rec + 4);
            int nl = Bin.U16(d, fea + 2);
            for (int k = 0; k < nl; k++) indicesLookup.Add(Bin.U16(d, fea + 4 + (2 * k)));
        }

        int nLook = Bin.U16(d, lookupList);
        foreach (int li in indicesLookup)
        {
            if (li >= nLook) continue;
            int lk = lookupList + Bin.U16(d, lookupList + 2 + (2 * li));
            int tipo = Bin.U16(d, lk), nSub = Bin.U16(d, lk + 4);
            var sts = new List<int>();
            for (int s = 0; s < nSub; s++)
            {
                int st = lk + Bin.U16(d, lk + 6 + (2 * s));
                int tipoEfetivo = tipo;
                // Extension (type 9) stores the real type at +2 and a 32-bit offset at +4,
                // relative to the extension subtable itself.
                if (tipo == 9) { tipoEfetivo = Bin.U16(d, st + 2); st += (int)Bin.U32(d, st + 4); }
                if (tipoEfetivo == 2) sts.Add(st);
            }
            if (sts.Count > 0) lista.Add(sts);
        }
        return lista;
    }

    private int KernGpos(int l, int r)
    {
        int soma = 0;
        foreach (var sts in _lookupsKern)
            foreach (int st in sts)
                if (AplicarPar(st, l, r, out int v)) { soma += v; break; }
        return soma;
    }

    /// <summary>
    /// Each bit set in the low byte of valueFormat is one 2-byte field of the ValueRecord. For
    /// example, vf=0x5 gives 4 bytes.
    /// </summary>
    private static int TamanhoValor(int vf) => 2 * System.Numerics.BitOperations.PopCount((uint)(vf & 0xFF));
    /// <summary>
    /// xAdvance comes after xPlacement and yPlacement. Its offset counts only the bits 0x1 and 0x2
    /// present.
    /// </summary>
    private static int DeslocXAdvance(int vf) => 2 * System.Numerics.BitOperations.PopCount((uint)(vf & 0x3));

    // ValueRecord do pair adjustment: xAdvance (0x4) vem depois de xPlacement(0x1)/yPlacement(0x2)
    private bool AplicarPar(int st, int l, int r, out int valor)
    {
        valor = 0;
        var d = _d;
        int format = Bin.U16(d, st);
        int cov = IndiceCobertura(d, st + Bin.U16(d, st + 2), l);
        if (cov < 0) return false;
        int vf1 = Bin.U16(d, st + 4), vf2 = Bin.U16(d, st + 6);
        int t1 = TamanhoValor(vf1), t2 = TamanhoValor(vf2);
        if (format == 1)
        {
            int nps = Bin.U16(d, st + 8);
            // A coverage index with no matching PairSet is treated as no kerning, not as an error.
            if (cov >= nps) return false;
            int ps = st + Bin.U16(d, st + 10 + (2 * cov));
            int qtd = Bin.U16(d, ps), tamReg = 2 + t1 + t2;
            int lo = 0, hi = qtd - 1;
            while (lo <= hi)
            {
                int meio = (lo + hi) >> 1, reg = ps + 2 + (meio * tamReg);
                int seg = Bin.U16(d, reg);
                if (seg < r) lo = meio + 1;
                else if (seg > r) hi = meio - 1;
                else
                {
                    if ((vf1 & 0x4) != 0) valor = Bin.I16(d, reg + 2 + DeslocXAdvance(vf1));
                    return true;
                }
            }
            return false;
        }
        if (format == 2)
        {
            int classe1 = ClasseGlifo(d, st + Bin.U16(d, st + 8), l);
            int classe2 = ClasseGlifo(d, st + Bin.U16(d, st + 10), r);
            int cls1 = Bin.U16(d, st + 12), cls2 = Bin.U16(d, st + 14);
            if (classe1 >= cls1 || classe2 >= cls2) return false;
            // Class1Records hold cls2 records of (t1+t2) bytes each. For example, classe1=2,
            // classe2=3, cls2=5 and a record size of 2 give 16+26.
            int vr = st + 16 + (((classe1 * cls2) + classe2) * (t1 + t2));
            if ((vf1 & 0x4) != 0) valor = Bin.I16(d, vr + DeslocXAdvance(vf1));
            return true;
        }
        return false;
    }

    private static int IndiceCobertura(ReadOnlySpan<byte> s, int c, int g)
    {
        int formato = Bin.U16(s, c), qtd = Bin.U16(s, c + 2);
        int lo = 0, hi = qtd - 1;
        if (formato == 1)
        {
            while (lo <= hi)
            {
                int meio = (lo + hi) >> 1, gl = Bin.U16(s, c + 4 + (2 * meio));
                if (gl < g) lo = meio + 1;
                else if (gl > g) hi = meio - 1;
                else return meio;
            }
        }
        else if (formato == 2)
        {
            while (lo <= hi)
            {
                int meio = (lo + hi) >> 1, reg = c + 4 + (6 * meio);
                int ini = Bin.U16(s, reg), fim = Bin.U16(s, reg + 2);
                if (g < ini) hi = meio - 1;
                else if (g > fim) lo = meio + 1;
                else return Bin.U16(s, reg + 4) + (g - ini); // startCoverageIndex
            }
        }
        return -1;
    }

    private static int ClasseGlifo(ReadOnlySpan<byte> s, int c, int g)
    {
        int formato = Bin.U16(s, c);
        if (formato == 1)
        {
            int gPrim = Bin.U16(s, c + 2), qtd = Bin.U16(s, c + 4), i = g - gPrim;
            // A glyph outside the class array falls into class 0, the implicit class of every
            // uncovered glyph.
            return i < 0 || i >= qtd ? 0 : Bin.U16(s, c + 6 + (2 * i));
        }
        if (formato == 2)
        {
            int qtd = Bin.U16(s, c + 2);
            int lo = 0, hi = qtd - 1;
            while (lo <= hi)
            {
                int meio = (lo + hi) >> 1, reg = c + 4 + (6 * meio);
                int ini = Bin.U16(s, reg), fim = Bin.U16(s, reg + 2);
                if (g < ini) hi = meio - 1;
                else if (g > fim) lo = meio + 1;
                else return Bin.U16(s, reg + 4);
            }
        }
        return 0;
    }

    // kern formato 0: subtables na ordem de aplicação acumulada; override (coverage 0x8) substitui
    private List<(int St, int Tam, bool Override)> LerTabelaKern()
    {
        var lista = new List<(int St, int Tam, bool Override)>();
        if (!_tab.TryGetValue(Bin.TagKern, out var t)) return lista;
        var d = _d; int b = t.Off, fim = t.Off + t.Len;
        if (Bin.U16(d, b) == 0)
        {
            int nTab = Bin.U16(d, b + 2);
            int p = b + 4;
            for (int i = 0; i < nTab && p + 6 <= fim; i++)
            {
                int comprimento = Bin.U16(d, p + 2), cov = Bin.U16(d, p + 4);
                int formato = cov >> 8;
                bool aplica = (cov & 0x1) != 0, horizontal = (cov & 0x2) != 0, minimo = (cov & 0x4) != 0;
                // Only format 0 subtables are kept, and only when they are horizontal (bit 0x1),
                // not cross-stream (0x2) and not minimum (0x4).
                if (formato == 0 && aplica && !horizontal && !minimo)
                    lista.Add((p + 6, Bin.U16(d, p + 6), (cov & 0x8) != 0));
                // A length below the header size would loop in place or go backwards, so reading
                // stops there.
                if (comprimento < 6) break;
                p += comprimento;
            }
        }
        else if (Bin.U32(d, b) == 0x00010000)
        {
            int nTab = (int)Bin.U32(d, b + 4);
            int p = b + 8;
            for (int i = 0; i < nTab && p + 8 <= fim; i++)
            {
                int comprimento = (int)Bin.U32(d, p), cov = Bin.U16(d, p + 4);
                int formato = cov & 0xFF, variacao = cov & 0xE000;
                // The Apple version (0x00010000) has a 32-bit header. Variation and cross-stream
                // bits (0xE000) exclude the subtable.
                if (formato == 0 && variacao == 0)
                    lista.Add((p + 8, Bin.U16(d, p + 8), false));
                if (comprimento < 8) break;
                p += comprimento;
            }
        }
        return lista;
    }

    private int KernTabela(int l, int r)
    {
        var d = _d;
        int efeito = 0;
        uint chave = (uint)((l << 16) | r);
        foreach (var (cabecalho, qtd, sobrescreve) in _subtabelasKern)
        {
            // The first pair starts 8 bytes after the format 0 header (nPairs plus three search
            // fields). Each pair has 6 bytes.
            int pares = cabecalho + 8;
            int lo = 0, hi = qtd - 1; // pares ordenados pela chave (left<<16|right)
            while (lo <= hi)
            {
                int meio = (lo + hi) >> 1, reg = pares + (6 * meio);
                uint q = Bin.U32(d, reg);
                if (q < chave) lo = meio + 1;
                else if (q > chave) hi = meio - 1;
                else
                {
                    int v = Bin.I16(d, reg + 4);
                    // Subtables apply in order. An override discards what previous subtables
                    // accumulated for this pair.
                    efeito = sobrescreve ? v : efeito + v; // override: substitui o valor acumulado
                    break;
                }
            }
        }
        return efeito;
    }

    // ---- subconjunto de fonte ----

    /// <summary>Gera um subconjunto TrueType (SFNT sem renumerar) com os glifos pedidos e seus componentes compostos.</summary>
    /// <param name="glifos">Ids de glifos a incluir; ids fora da faixa válida de 0 a NumeroGlifos-1 são ignorados.</param>
    /// <returns>Bytes de um SFNT TrueType com os glifos pedidos, .notdef (0) e os componentes compostos recursivos, preservando os ids de glifos; tabelas head, hhea, hmtx, maxp, loca, glyf, post (versão 3.0) e cmap reduzido aos mapeamentos do conjunto, mais cvt, fpgm, prep, gasp, name e OS/2 quando presentes na fonte original.</returns>
    /// <exception cref="NotSupportedException">Fonte sem contornos TrueType (somente bitmap ou CFF); para CFF use ProgramaCompleto().</exception>
    public byte[] Subconjunto(IEnumerable<int> glifos)
    {
        ArgumentNullException.ThrowIfNull(glifos);
        // Ids outside 0..NumeroGlifos-1 are dropped before the closure. The cmap is then reduced
        // to codes whose glyph was requested, keeping the first code seen for each.
        var pedidos = new HashSet<int>(glifos.Where(g => g >= 0 && g < NumeroGlifos));
        var mapa = new Dictionary<int, int>();
        if (pedidos.Count > 0)
            foreach (var (cp, gl) in Mapeamentos()) if (pedidos.Contains(gl)) mapa.TryAdd(cp, gl);
        return GerarSubconjunto(pedidos, mapa);
    }

    /// <summary>Variante com mapa codepoint→glifo explícito, que define os glifos incluídos e o cmap do subconjunto.</summary>
    /// <param name="codepointParaGlifo">Mapa codepoint→glifo; entradas com glifo ou codepoint fora da faixa válida são ignoradas.</param>
    /// <returns>Bytes de um SFNT TrueType com as mesmas tabelas de Subconjunto(glifos), montadas para os glifos e mapeamentos informados.</returns>
    public byte[] Subconjunto(IDictionary<int, int> codepointParaGlifo)
    {
        ArgumentNullException.ThrowIfNull(codepointParaGlifo);
        var mapa = codepointParaGlifo
            .Where(kv => kv.Value >= 0 && kv.Value < NumeroGlifos && kv.Key >= 0 && kv.Key <= 0x10FFFF)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The glyphs included are exactly the values of the filtered map; duplicate values
        // collapse into the HashSet.
        return GerarSubconjunto([.. mapa.Values], mapa);
    }

    // Subconjunto TrueType sem renumeração: glifos em ordem ascendente com os ids originais.
    // cmap gerado a partir do mapa codepoint→glifo reduzido.
    // Tabelas montadas por MontarSfnt (ordenação por tag, head.checkSumAdjustment, alinhamento de 4 bytes).
    private byte[] GerarSubconjunto(HashSet<int> pedidos, Dictionary<int, int> mapa)
    {
        if (!ContornosTrueType)
            throw new NotSupportedException(ContornosCff
                ? "Fonte com contornos CFF: subconjunto não suportado; incorpore ProgramaCompleto() como /FontFile3 /Subtype /OpenType."
                : "Fonte sem contornos vetoriais (somente bitmap); não pode ser incorporada.");

        // 1. conjunto fechado: .notdef + pedidos + componentes de compostos (recursivo)
        var conjunto = new SortedSet<int>();
        var pilha = new Stack<int>(pedidos);
        // .notdef (0) always enters, because PDF and renderers use glyph 0 for missing codes.
        pilha.Push(0);
        while (pilha.Count > 0)
        {
            int g = pilha.Pop();
            // !conjunto.Add both dedups and breaks cycles in compound glyphs that reference each
            // other. Math.Max(1, …) lets 0 pass even when numGlyphs is zero.
            if (g < 0 || g >= Math.Max(1, NumeroGlifos) || !conjunto.Add(g)) continue;
            foreach (int c in Componentes(g)) if (!conjunto.Contains(c)) pilha.Push(c);
        }
        // qtd counts up to the highest id kept, because ids are preserved. Glyphs not in the set
        // become empty entries (equal consecutive loca values).
        int qtd = conjunto.Max + 1;

        // 2. glyf e loca: ids preservados, lacunas vazias; padding para múltiplo de 4
        var glyf = new MemoryStream();
        var inicios = new long[qtd + 1];
        for (int g = 0; g < qtd; g++)
        {
            inicios[g] = glyf.Position;
            if (!conjunto.Contains(g)) continue;
            var (off, len) = DadosGlifo(g);
            if (len <= 0) continue;
            glyf.Write(_d, off, len);
            while (glyf.Position % 4 != 0) glyf.WriteByte(0);
        }
        inicios[qtd] = glyf.Position;
        // Short loca stores offset/2 in 16 bits, so it only covers glyf up to 0x1FFFE bytes.
        // Beyond that, the long format is required, and head.indexToLocFormat is set to match.
        bool locaLonga = glyf.Length > (0xFFFF * 2);
        var loca = new byte[(qtd + 1) * (locaLonga ? 4 : 2)];
        for (int i = 0; i <= qtd; i++)
        {
            if (locaLonga) Bin.W32(loca, 4 * i, (uint)inicios[i]);
            else Bin.W16(loca, 2 * i, (int)(inicios[i] / 2));
        }
        var glyfNovo = glyf.ToArray();
        if (glyfNovo.Length == 0) glyfNovo = [0, 0, 0, 0]; // nenhum dado de glifo: mínimo tolerado

        // 3. hmtx: avanços e LSBs do original nos ids presentes; avanços finais repetidos compactados
        int nHm = Math.Max(1, _info.NumberOfHMetrics);
        // advFinal is the advance of the highest glyph. Every id after the last long metric
        // inherits the advance of that last metric.
        int advFinal = Avanco(qtd - 1);
        int k = -1; // último glifo cujo advance difere do final
        // Scanning in reverse finds the highest present glyph whose advance differs from advFinal.
        // Absent glyphs are skipped because their advance is written as 0 and does not matter.
        foreach (int g in conjunto.Reverse()) if (Avanco(g) != advFinal) { k = g; break; }
        // nit = k+2 keeps one extra long metric to carry advFinal. For example, k=40 and qtd=100
        // give nit=42: ids 0–41 are long, and 42–99 store only the LSB. With k=-1, nit=1.
        int nit = Math.Min(qtd, k + 2);
        var hm = new byte[(nit * 4) + ((qtd - nit) * 2)];
        var hmtxOrig = new ReadOnlySpan<byte>(_d, _hmtxOff, _hmtxLen);
        for (int g = 0; g < qtd; g++)
        {
            bool existe = conjunto.Contains(g);
            // The LSB comes from the original font's leftSideBearing array when the id is at or
            // beyond the original numberOfHMetrics.
            int lsb = !existe ? 0 : g < nHm ? Bin.I16(hmtxOrig, (4 * g) + 2) : Bin.I16(hmtxOrig, (4 * nHm) + (2 * (g - nHm)));
            if (g < nit)
            {
                // Absent ids below nit get advance 0, except the last long metric, which must
                // carry advFinal for the ids that follow it.
                int adv = existe ? Avanco(g) : g == nit - 1 ? advFinal : 0; // última métrica longa carrega o avanço final
                Bin.W16(hm, 4 * g, adv);
                Bin.W16(hm, (4 * g) + 2, lsb);
            }
            else Bin.W16(hm, (4 * nit) + (2 * (g - nit)), lsb);
        }

        // 4. cabeçalhos: hhea.numberOfHMetrics = nit; maxp.numGlyphs = qtd; head.indexToLocFormat
        var hhea = Tabela(Bin.TagHhea).ToArray();
        // Offset 34 is hhea.numberOfHMetrics; it must equal nit, or readers would misinterpret hm.
        if (hhea.Length >= 36) Bin.W16(hhea, 34, nit);
        var maxp = Tabela(Bin.TagMaxp).ToArray();
        if (maxp.Length >= 6) Bin.W16(maxp, 4, qtd);
        var head = Tabela(Bin.TagHead).ToArray();
        if (head.Length < 54) throw new InvalidDataException("Tabela 'head' inválida.");
        // Offset 8 is checkSumAdjustment; it is zeroed so MontarSfnt can compute it over the final
        // file.
        Bin.W32(head, 8, 0); // recalculado por MontarSfnt
        // Offset 50 is head.indexToLocFormat: 0 means short loca and 1 means long loca.
        Bin.W16(head, 50, locaLonga ? 1 : 0);

        // 5. cmap: mapeamentos reduzidos ao conjunto, em (3,1); fonte simbólica grava (3,0) com 0xF000+x
        var cmap = GerarCmap(mapa, FonteSimbolo);

        // 6. post version 3.0: 32 bytes (sem nomes de glifo), mantendo o cabeçalho original
        var post = new byte[32];
        var postOrig = Tabela(Bin.TagPost);
        // A short or missing post leaves the remaining bytes zero.
        postOrig.Slice(0, Math.Min(32, postOrig.Length)).CopyTo(post);
        // Version 3.0 declares that there are no glyph names, so only the 32-byte header is
        // needed. The copied fields (italic angle, underline) stay as they are.
        Bin.W32(post, 0, 0x00030000);

        var tabelasNovas = new List<(uint, byte[])>
        {
            (Bin.TagHead, head), (Bin.TagHhea, hhea), (Bin.TagHmtx, hm), (Bin.TagMaxp, maxp),
            (Bin.TagLoca, loca), (Bin.TagGlyf, glyfNovo), (Bin.TagPost, post), (Bin.TagCmap, cmap),
        };
        var opcionais = new uint[] { Bin.TagCvt, Bin.TagFpgm, Bin.TagPrep, Bin.TagGasp, Bin.TagName, Bin.TagOS2 };
        // tabelas opcionais copiadas quando presentes na fonte original
        foreach (var tag in opcionais)
            if (_tab.ContainsKey(tag)) tabelasNovas.Add((tag, Tabela(tag).ToArray()));

        return MontarSfnt(0x00010000, tabelasNovas);
    }

    /// <summary>Subconjunto TrueType RENUMERADO: glifos ordenados por id original e remapeados de 0..N-1, sem cmap. Devolve o mapa original→novo para o emissor PDF calcular Widths/W/ToUnicode na ordem remapeada.</summary>
    /// <returns>Bytes de um SFNT TrueType com os glifos remapeados ("head", "hhea", "hmtx", "maxp", "loca", "glyf", "post") e o mapeamento de ids originais para os novos de 0 a N-1; componentes de compostos são renumerados. Inclui cvt, fpgm, prep, gasp e OS/2 quando presentes na fonte original.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="glifos"/> é nulo.</exception>
    /// <exception cref="NotSupportedException">Fonte sem contornos TrueType (somente bitmap ou CFF).</exception>
    public (byte[] Bytes, Dictionary<int, int> MapaOriginalParaNovo) SubconjuntoRenumerado(IEnumerable<int> glifos)
    {
        ArgumentNullException.ThrowIfNull(glifos);
        if (!ContornosTrueType) throw new NotSupportedException("Fonte sem contornos TrueType.");

        // 1. conjunto fechado com .notdef e componentes de compostos.
        var conjunto = new SortedSet<int>();
        var pilha = new Stack<int>(glifos.Where(g => g >= 0 && g < NumeroGlifos));
        pilha.Push(0);
        while (pilha.Count > 0)
        {
            int g = pilha.Pop();
            if (g < 0 || g >= Math.Max(1, NumeroGlifos) || !conjunto.Add(g)) continue;
            foreach (int c in Componentes(g)) if (!conjunto.Contains(c)) pilha.Push(c);
        }
        var ordenados = conjunto.ToList();

        // 2. mapa original -> novo: .notdef continua 0.
        var mapa = new Dictionary<int, int>(ordenados.Count);
        // The set is ascending and contains 0, so .notdef always receives the new id 0.
        for (int i = 0; i < ordenados.Count; i++) mapa[ordenados[i]] = i;

        // 3. glyf/loca com componentes recursivos renumerados.
        int qtd = ordenados.Count;
        var glyf = new MemoryStream();
        var inicios = new long[qtd + 1];
        for (int g = 0; g < qtd; g++)
        {
            inicios[g] = glyf.Position;
            var (off, len) = DadosGlifo(ordenados[g]);
            if (len <= 0) continue;
            var bytes = new byte[len];
            Buffer.BlockCopy(_d, off, bytes, 0, len);
            // A negative numberOfContours (first int16) marks a compound glyph. Its component ids
            // must follow the renumbering, or they would point to the wrong glyphs.
            if (len >= 10 && Bin.I16(bytes, 0) < 0) RenumerarComponentes(bytes, mapa);
            glyf.Write(bytes);
            while (glyf.Position % 4 != 0) glyf.WriteByte(0);
        }
        inicios[qtd] = glyf.Position;
        bool locaLonga = glyf.Length > (0xFFFF * 2);
        var loca = new byte[(qtd + 1) * (locaLonga ? 4 : 2)];
        for (int i = 0; i <= qtd; i++)
        {
            if (locaLonga) Bin.W32(loca, 4 * i, (uint)inicios[i]);
            else Bin.W16(loca, 2 * i, (int)(inicios[i] / 2));
        }
        var glyfNovo = glyf.ToArray();
        if (glyfNovo.Length == 0) glyfNovo = [0, 0, 0, 0];

        // 4. hmtx: tabela direta com advance+LSB por glifo novo.
        int nHm = Math.Max(1, _info.NumberOfHMetrics);
        var hmtxOrig = new ReadOnlySpan<byte>(_d, _hmtxOff, _hmtxLen);
        // Here every glyph gets a full long metric (numberOfHMetrics = qtd), so there is no
        // compression and no dependence on the final advance.
        var hm = new byte[qtd * 4];
        for (int i = 0; i < qtd; i++)
        {
            int og = ordenados[i];
            int lsb;
            if (og >= nHm)
            {
                int p = (4 * nHm) + (2 * (og - nHm));
                if (p + 2 > hmtxOrig.Length) lsb = 0; // glifo sem métrica própria: tolerado
                else lsb = Bin.I16(hmtxOrig, p);
            }
            else lsb = Bin.I16(hmtxOrig, (4 * og) + 2);
            Bin.W16(hm, 4 * i, Avanco(og));
            Bin.W16(hm, (4 * i) + 2, lsb);
        }

        // 5. cabeçalhos: hhea.numberOfHMetrics e maxp.numGlyphs usam o tamanho real do subconjunto.
        var hhea = Tabela(Bin.TagHhea).ToArray();
        // It must equal qtd because hm was written with 4 bytes per glyph.
        if (hhea.Length >= 36) Bin.W16(hhea, 34, qtd);
        var maxp = Tabela(Bin.TagMaxp).ToArray();
        if (maxp.Length >= 6) Bin.W16(maxp, 4, qtd);
        var head = Tabela(Bin.TagHead).ToArray();
        if (head.Length < 54) throw new InvalidDataException("Tabela 'head' inválida.");
        Bin.W32(head, 8, 0); // recalculado por MontarSfnt
        Bin.W16(head, 50, locaLonga ? 1 : 0);

        // 6. post v3.0: sem nomes de glifo, suficiente para PDF.
        var post = new byte[32];
        if (_tab.ContainsKey(Bin.TagPost))
        {
            var postOrig = Tabela(Bin.TagPost);
            postOrig.Slice(0, Math.Min(32, postOrig.Length)).CopyTo(post);
        }
        Bin.W32(post, 0, 0x00030000);

        // 7. monta SFNT sem cmap nem name; tabelas opcionais copiadas quando presentes.
        var tabelasNovas = new List<(uint, byte[])>
        {
            (Bin.TagHead, head), (Bin.TagHhea, hhea), (Bin.TagHmtx, hm), (Bin.TagMaxp, maxp),
            (Bin.TagLoca, loca), (Bin.TagGlyf, glyfNovo), (Bin.TagPost, post),
        };
        uint[] opcionais = [Bin.TagCvt, Bin.TagFpgm, Bin.TagPrep, Bin.TagGasp, Bin.TagOS2];
        foreach (var tag in opcionais)
            if (_tab.ContainsKey(tag)) tabelasNovas.Add((tag, Tabela(tag).ToArray()));

        return (MontarSfnt(0x00010000, tabelasNovas), mapa);
    }

    // Renumera o glyphIndex de cada componente de um glifo composto (glyf), in-place.
    private static void RenumerarComponentes(byte[] g, Dictionary<int, int> mapa)
    {
        int p = 10;
        while (p + 4 <= g.Length)
        {
            int flags = Bin.U16(g, p);
            int ci = Bin.U16(g, p + 2);
            // A component outside the map goes to 0 (.notdef). In practice the set is closed over
            // components, so this only happens with malformed data.
            Bin.W16(g, p + 2, mapa.TryGetValue(ci, out var novo) ? novo : 0);
            // Flag 0x0001 (ARG_1_AND_2_ARE_WORDS) means two int16 arguments instead of two bytes.
            // The 4 bytes before them are flags plus glyphIndex.
            p += 4 + ((flags & 0x0001) != 0 ? 4 : 2);
            // The transform follows the arguments: 0x0008 adds one F2Dot14 (2 bytes), 0x0040 adds
            // x/y scale (4 bytes), and 0x0080 adds a 2×2 matrix (8 bytes).
            if ((flags & 0x0008) != 0) p += 2; else if ((flags & 0x0040) != 0) p += 4; else if ((flags & 0x0080) != 0) p += 8;
            if ((flags & 0x0020) == 0) break;
        }
    }

    // Componentes de um glifo composto (glyf); vazio se simples.
    private IEnumerable<int> Componentes(int g)
    {
        var (off, len) = DadosGlifo(g);
        // The 10 bytes are the glyph header (numberOfContours plus bbox). A negative
        // numberOfContours indicates a compound glyph.
        if (len < 10 || Bin.I16(_d, off) >= 0) yield break; // não-composto
        int p = off + 10, fim = off + len;
        while (p + 4 <= fim)
        {
            int flags = Bin.U16(_d, p), c = Bin.U16(_d, p + 2);
            yield return c;
            p += 4 + ((flags & 0x0001) != 0 ? 4 : 2);
            if ((flags & 0x0008) != 0) p += 2;
            else if ((flags & 0x0040) != 0) p += 4;
            else if ((flags & 0x0080) != 0) p += 8;
            if ((flags & 0x0020) == 0) break; // MORE_COMPONENTS
        }
    }

    // cmap do subconjunto: Format 4 em (3,1), ou (3,0) para fontes simbólicas com cópia em 0xF000+x;
    // quando há códigos além do BMP (fonte não simbólica), acrescenta (3,10) Format 12 com todos os mapeamentos.
    private static byte[] GerarCmap(Dictionary<int, int> mapa, bool simbolo)
    {
        var pares = mapa.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList();
        if (simbolo) // Symbol: códigos 0x20..0xFF também mapeados em U+F020..F0FF
        {
            // Symbolic fonts are looked up in the F0xx range. Each code 0x20–0xFF also gets a copy
            // at 0xF000+x, unless the map already defines that key.
            var extras = pares.Where(p => p.Key >= 0x20 && p.Key <= 0xFF && !mapa.ContainsKey(0xF000 + p.Key))
                              .Select(p => (Key: 0xF000 + p.Key, p.Value)).ToList();
            pares = pares.Concat(extras).OrderBy(p => p.Key).Select(p => (p.Key, p.Value)).ToList();
        }
        // The code 0xFFFF is excluded so it does not collide with the mandatory final segment.
        var bmp = pares.Where(p => p.Key < 0xFFFF).ToList(); // segmento final 0xFFFF->0xFFFF não entra como par
        var segs = new List<(int Ini, int Fim, int Delta)>();
        foreach (var (cp, g) in bmp)
        {
            // The delta is computed mod 65536 because idDelta is added modulo 65536. For example,
            // cp 0x41 → g 3 gives delta 0xFFC2.
            int delta = (g - cp) & 0xFFFF;
            // Only consecutive codes with the same delta join a segment, so that glyph = code +
            // delta holds for the whole range with idRangeOffset 0.
            if (segs.Count > 0 && segs[^1].Fim == cp - 1 && segs[^1].Delta == delta) segs[^1] = (segs[^1].Ini, cp, delta);
            else segs.Add((cp, cp, delta));
        }
        // Format 4 requires a final segment ending at 0xFFFF. Delta 1 maps it to glyph 0.
        segs.Add((0xFFFF, 0xFFFF, 1));
        int k = segs.Count;
        int tam = 16 + (8 * k);
        var f4 = new byte[tam];
        Bin.W16(f4, 0, 4); Bin.W16(f4, 2, tam); Bin.W16(f4, 4, 0); Bin.W16(f4, 6, 2 * k);
        int pot = 1, log2 = 0;
        while (pot * 2 <= k) { pot *= 2; log2++; }
        // These are searchRange, entrySelector and rangeShift in units of 2×segCount. For k=5:
        // pot=4, giving 8, 2 and 10-8=2.
        Bin.W16(f4, 8, 2 * pot); Bin.W16(f4, 10, log2); Bin.W16(f4, 12, (2 * k) - (2 * pot));
        for (int i = 0; i < k; i++)
        {
            Bin.W16(f4, 14 + (2 * i), segs[i].Fim);
            Bin.W16(f4, 16 + (2 * k) + (2 * i), segs[i].Ini);
            Bin.W16(f4, 16 + (4 * k) + (2 * i), segs[i].Delta);
            Bin.W16(f4, 16 + (6 * k) + (2 * i), 0); // idRangeOffset 0 em todos: glyphId = ch + idDelta
        }
        byte[] f12 = null;
        // Format 12 repeats all mappings, including BMP ones, because readers that choose (3,10)
        // ignore the format 4 subtable.
        if (!simbolo && pares.Any(p => p.Key > 0xFFFF)) // Format 12 em (3,10) com todos os mapeamentos
        {
            var grps = new List<(int Ini, int Fim, int Gli)>();
            foreach (var (cp, g) in pares)
            {
                // A group grows while both the code and the glyph advance by 1. Format 12 stores
                // only the starting glyph.
                if (grps.Count > 0 && grps[^1].Fim == cp - 1 && grps[^1].Gli + (cp - grps[^1].Ini) == g) grps[^1] = (grps[^1].Ini, cp, grps[^1].Gli);
                else grps.Add((cp, cp, g));
            }
            f12 = new byte[16 + (12 * grps.Count)];
            Bin.W16(f12, 0, 12); Bin.W32(f12, 4, (uint)f12.Length); Bin.W32(f12, 12, (uint)grps.Count);
            for (int i = 0; i < grps.Count; i++)
            {
                Bin.W32(f12, 16 + (12 * i), (uint)grps[i].Ini);
                Bin.W32(f12, 20 + (12 * i), (uint)grps[i].Fim);
                Bin.W32(f12, 24 + (12 * i), (uint)grps[i].Gli);
            }
        }
        int nSub = f12 == null ? 1 : 2;
        int tamCmap = 4 + (8 * nSub);
        var saida = new byte[tamCmap + f4.Length + (f12?.Length ?? 0)];
        Bin.W16(saida, 0, 0); Bin.W16(saida, 2, nSub);
        // (3,1) Unicode BMP, ou (3,0) Symbol em fonte simbólica
        Bin.W16(saida, 4, 3); Bin.W16(saida, 6, !simbolo ? 1 : 0); Bin.W32(saida, 8, (uint)tamCmap);
        f4.CopyTo(saida, tamCmap);
        if (f12 != null)
        {
            // The second encoding record is written only when Format 12 exists. nSub was already
            // set to 2 so that tamCmap reserves its 8 bytes.
            Bin.W16(saida, 12, 3); Bin.W16(saida, 14, 10); Bin.W32(saida, 16, (uint)(tamCmap + f4.Length));
            f12.CopyTo(saida, tamCmap + f4.Length);
        }
        return saida;
    }

    /// <summary>Programa de fonte completo, para incorporar quando a fonte não aceita subconjunto.</summary>
    /// <returns>Cópia integral do arquivo original quando não é coleção; numa coleção TTC/OTC, um sfnt montado só com as tabelas desta face, com head.checkSumAdjustment recalculado.</returns>
    public byte[] ProgramaCompleto()
    {
        // A single face already starts at offset 0, so it can be copied whole. A collection needs
        // rebuilding because the face's table offsets point into the shared file.
        if (Bin.U32(_d, 0) != Bin.TagTtcf) return (byte[])_d.Clone();
        // coleções: remonta um sfnt apenas com as tabelas da face
        var tabelasFace = _tab.Select(kv => (kv.Key, Tabela(kv.Key).ToArray())).ToList();
        foreach (var t in tabelasFace)
            if (t.Key == Bin.TagHead && t.Item2.Length >= 12) Bin.W32(t.Item2, 8, 0);
        return MontarSfnt(_versaoSfnt, tabelasFace);
    }

    internal static byte[] MontarSfnt(uint versao, List<(uint Tag, byte[] Dados)> tabelas)
    {
        // diretório de tabelas ordenado por tag
        tabelas = tabelas.OrderBy(t => t.Tag).ToList();
        int n = tabelas.Count;
        int dir = 12 + (16 * n);
        // Each table is padded to a 4-byte boundary. For example, a 53-byte table takes 56 bytes;
        // (53+3)&~3 = 56. The padding bytes stay zero from the array allocation.
        long total = dir; foreach (var t in tabelas) total += (t.Dados.Length + 3) & ~3;
        var saida = new byte[total];
        Bin.W32(saida, 0, versao);
        Bin.W16(saida, 4, n);
        int pot = 1, log2 = 0;
        while (pot * 2 <= n) { pot *= 2; log2++; }
        // These are the directory binary-search fields. For n=11, pot=8 and log2=3, so
        // searchRange=128 and rangeShift=176-128=48.
        Bin.W16(saida, 6, pot * 16); Bin.W16(saida, 8, log2); Bin.W16(saida, 10, (n * 16) - (pot * 16));
        int cursor = dir;
        int headPos = -1;
        for (int i = 0; i < n; i++)
        {
            var (tag, dados) = tabelas[i];
            int rec = 12 + (16 * i);
            Bin.W32(saida, rec, tag);
            Bin.W32(saida, rec + 4, Bin.Checksum(dados));
            Bin.W32(saida, rec + 8, (uint)cursor);
            Bin.W32(saida, rec + 12, (uint)dados.Length);
            dados.CopyTo(saida, cursor);
            if (tag == Bin.TagHead) headPos = cursor;
            cursor += (dados.Length + 3) & ~3;
        }
        if (headPos >= 0)
        {
            // The sfnt rule is that the whole file's 32-bit word sum must equal 0xB1B0AFBA. The
            // field in head was zeroed before this sum, so the difference written here closes that
            // total.
            uint adj = 0xB1B0AFBA - Bin.Checksum(saida); // soma do arquivo deve fechar em 0xB1B0AFBA
            Bin.W32(saida, headPos + 8, adj);
        }
        return saida;
    }
}
