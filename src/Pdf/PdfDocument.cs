using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Percorre a tabela de referências cruzadas, recupera os objetos, descriptografa
/// quando o arquivo é protegido e oferece a página de entrada. Quando o arquivo está
/// estruturalmente danificado, reconstrói a tabela por varredura. Nenhum conteúdo do
/// arquivo é interpretado como instrução.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    private readonly FileSource _src;
    private readonly Stream _stream;
    private long _hdr;
    private long _shift;
    private PdfSecurityHandler? _sec;
    private List<PdfPage>? _pages;
    private readonly HashSet<int> _nosArvore = new();
    private Dictionary<int, XrefEntry> _xref = new();
    private readonly Dictionary<int, PdfObject?> _cache = new();
    private readonly HashSet<int> _carregando = new();
    private readonly Dictionary<int, bool> _objStmCarregado = new();

    /// <summary>Dicionário final do documento (Trailer fundido).</summary>
    public PdfDictionary Trailer { get; private set; } = new();

    /// <summary>Dicionário do catálogo (raiz).</summary>
    public PdfDictionary Catalog { get; private set; } = new();

    /// <summary>Versão do PDF declarada.</summary>
    public string Version { get; private set; } = "1.4";

    /// <summary>Indica se o documento está protegido por criptografia.</summary>
    public bool IsEncrypted => _sec != null;

    /// <summary>Indica se a estrutura do documento precisou ser reconstruída.</summary>
    public bool WasRepaired { get; private set; }

    /// <summary>Alertas sobre partes do arquivo que não puderam ser usadas como vieram.</summary>
    public IReadOnlyList<string> Warnings => _avisos;

    /// <summary>Caminho do arquivo, quando o documento veio dele.</summary>
    public string? FilePath { get; private set; }

    /// <summary>Tamanho do arquivo original, em bytes.</summary>
    public long FileLength => _src.Length;

    private PdfDocument(Stream s, bool leaveOpen)
    {
        _stream = s;
        _src = new FileSource(s, leaveOpen);
    }

    /// <summary>Abre o PDF a partir de um caminho de arquivo.</summary>
    /// <exception cref="PdfException">O arquivo não existe, não pode ser aberto ou não há permissão para lê-lo.</exception>
    public static PdfDocument Open(string path, string? password = null)
    {
        FileStream fs;
        try
        {
            // Compartilhamento total: permite ao próprio aplicativo (ou outro) acessar o
            // mesmo arquivo enquanto ele está aberto.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.RandomAccess);
        }
        catch (FileNotFoundException) { throw new PdfException("Arquivo não encontrado: " + Path.GetFileName(path)); }
        catch (DirectoryNotFoundException) { throw new PdfException("Pasta não encontrada: " + path); }
        catch (UnauthorizedAccessException) { throw new PdfException("Sem permissão para ler o arquivo " + Path.GetFileName(path) + "."); }
        catch (IOException e) { throw new PdfException("Não foi possível abrir " + Path.GetFileName(path) + ": " + e.Message, e); }
        try
        {
            var d = Open(fs, password);
            d.FilePath = path;
            return d;
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    /// <summary>Abre o PDF a partir de um fluxo pesquisável (o fluxo deve permanecer válido enquanto o documento for usado).</summary>
    public static PdfDocument Open(Stream seekableStream, string? password = null, bool leaveOpen = false)
    {
        var doc = new PdfDocument(seekableStream, leaveOpen);
        try { doc.Carregar(password); return doc; }
        catch (PdfException) { doc.Dispose(); throw; }
        catch (OutOfMemoryException) { doc.Dispose(); throw new PdfException("Memória insuficiente para abrir o PDF."); }
        catch (Exception e) when (e is not OperationCanceledException) { doc.Dispose(); throw new PdfException("O arquivo PDF está danificado e não pôde ser aberto.", e); }
    }

    private void Carregar(string? password)
    {
        if (_src.Length < 8) throw new PdfException("O arquivo está vazio ou não é um PDF.");
        // Localiza o cabeçalho no primeiro megabyte. Alguns geradores escrevem bytes antes dele.
        var hdr = Bytes.IndexOf(_src, "%PDF-"u8, 0, Math.Min(_src.Length, 1048576));
        if (hdr < 0)
        {
            // Cabeçalho ausente: aceita se parecer um corpo de objetos.
            if (Bytes.IndexOf(_src, " obj"u8, 0, Math.Min(_src.Length, 1048576)) < 0)
                throw new PdfException("O arquivo não é um PDF válido.");
            hdr = 0;
            Aviso("Cabeçalho %PDF ausente.");
        }
        else
        {
            // Versão
            var sb = new StringBuilder();
            // Reads at most 7 characters after "%PDF-" and keeps only digits and dots. Fewer than
            // 3 of them leave the default "1.4".
            for (long i = hdr + 5; i < hdr + 12; i++)
            {
                int c = _src[i];
                if (c is >= (byte)'0' and <= (byte)'9' or (byte)'.') sb.Append((char)c);
                else break;
            }
            if (sb.Length >= 3) Version = sb.ToString();
        }

        // O produtor do arquivo pode ter inserido ou retirado bytes antes do cabeçalho, e todas as
        // referências do arquivo passam a ser deslocadas por igual. A posição do cabeçalho é guardada
        // para que a diferença seja calculada uma vez e aplicada às referências antes de consultá-las.
        _hdr = hdr;
        bool usarTabela = false;
        // Any error while reading the table, other than PdfException and running out of memory, is
        // treated as a bad table and leads to reconstruction rather than failure.
        try { usarTabela = CarregarXref() && XrefPlausivel(); }
        catch (PdfException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { usarTabela = false; }
        if (!usarTabela) Reconstruir("tabela de referências cruzadas inválida");

        // Criptografia antes de ler qualquer fluxo
        ConfigurarSeguranca(password);

        // Sem catálogo alcançável pela tabela, a estrutura é reconstruída por varredura antes de
        // recorrer à procura do catálogo entre os objetos.
        var catalog = Resolve(Trailer["Root"]) as PdfDictionary;
        if (catalog == null && !_reconstruido)
        {
            Reconstruir("catálogo ausente");
            // Reconstruction replaces the trailer, and with it /Encrypt and /ID, so security is
            // set up again from the rebuilt trailer.
            ConfigurarSeguranca(password);
            catalog = Resolve(Trailer["Root"]) as PdfDictionary;
        }
        if (catalog == null && !ObjectNumbers().Any())
            throw new PdfException("O arquivo PDF está danificado: nenhum objeto foi encontrado.");
        catalog ??= ProcurarCatalogo()
            ?? throw new PdfException("O arquivo PDF está danificado: catálogo do documento não encontrado.");
        Catalog = catalog;

        // The catalog's /Version overrides the header only when it compares higher as an ordinal
        // string, e.g. "1.7" over "1.4".
        if (Catalog.GetName("Version") is { Length: >= 3 } v && string.CompareOrdinal(v, Version) > 0)
            Version = v;
    }

    private readonly List<string> _avisos = new();

    private void Aviso(string s) { if (_avisos.Count < 200 && !_avisos.Contains(s)) _avisos.Add(s); }

    private int _encryptNum = -1;

    private void ConfigurarSeguranca(string? password)
    {
        _sec = null;
        var encRef = Trailer["Encrypt"];
        if (encRef == null || encRef is PdfNull) return;
        if (encRef is PdfReference r) _encryptNum = r.Number;
        if (Resolve(encRef) is not PdfDictionary encDict)
        {
            Aviso("Dicionário de criptografia inválido; ignorado.");
            return;
        }
        var id = Array.Empty<byte>();
        if (Resolve(Trailer["ID"]) is PdfArray idArr && idArr.Count > 0 && Resolve(idArr[0]) is PdfString s)
            id = s.Value;
        _sec = PdfSecurityHandler.Create(encDict, id, password);
        // Objetos carregados antes do desbloqueio não são reaproveitados
        var keep = _encryptNum >= 0 && _cache.TryGetValue(_encryptNum, out var ce) ? ce : null;
        _cache.Clear();
        _objStmCarregado.Clear();
        if (keep != null) _cache[_encryptNum] = keep;
    }

    private long AcharStartXref()
    {
        // A 4 KB tail is tried first and a 1 MB tail second, so files with a large amount of
        // trailing data still find the last startxref.
        foreach (var janela in new long[] { 4096, 1048576 })
        {
            var ini = Math.Max(0, _src.Length - janela);
            var p = Bytes.LastIndexOf(_src, "startxref"u8, ini, _src.Length);
            if (p < 0) continue;
            var lx = new PdfLexer(_src, p + 9);
            var t = lx.Next();
            if (t.Kind == TokKind.Integer && t.Int >= 0) return t.Int;
        }
        return -1;
    }

    private bool CarregarXref()
    {
        var posicao = AcharStartXref();
        if (posicao < 0) return false;
        var vistos = new HashSet<long>();
        var trailers = new List<PdfDictionary>();
        int guarda = 0;
        // The /Prev chain is bounded twice: a repeated section position ends it, and so does a
        // limit of 2000 sections.
        while (posicao >= 0 && guarda++ < 2000)
        {
            var abs = LocalizarSecaoXref(posicao);
            if (abs < 0) return false;
            // A /Prev that points back at a section already read would loop forever, so the chain
            // stops there.
            if (!vistos.Add(abs)) break;
            PdfDictionary? td;
            var lx = new PdfLexer(_src, abs);
            if (lx.Peek().IsKeyword("xref"))
            {
                var antes = new HashSet<int>(_xref.Keys);
                td = LerTabelaXref(abs);
                if (td == null) return false;
                // A hybrid file adds a cross-reference stream through /XRefStm. It is read right
                // after the table, so for objects the table leaves undefined, its entries beat
                // older sections. Its own dictionary is not merged into the trailer.
                if (td.GetInt("XRefStm") is { } xs && xs > 0)
                {
                    var ta = LocalizarSecaoXref(xs);
                    if (ta >= 0 && vistos.Add(ta))
                    {
                        // Free entries of this same table give way to the stream's entries.
                        var livres = _xref.Where(kv => kv.Value.Type == 0 && !antes.Contains(kv.Key)).ToList();
                        foreach (var kv in livres) _xref.Remove(kv.Key);
                        LerXrefStream(ta);
                        foreach (var kv in livres) Definir(kv.Key, kv.Value);
                    }
                }
            }
            else
            {
                td = LerXrefStream(abs);
                if (td == null) return false;
            }
            trailers.Add(td);
            posicao = td.GetInt("Prev") is { } prev && prev >= 0 ? prev : -1;
        }
        Trailer = MesclarTrailers(trailers);
        Trailer.Owner = this;
        return Trailer.ContainsKey("Root");
    }

    private static PdfDictionary MesclarTrailers(IEnumerable<PdfDictionary> trailers)
    {
        var t = new PdfDictionary();
        foreach (var d in trailers)
            foreach (var (k, v) in d)
                if (k is not ("Prev" or "Type" or "XRefStm" or "W" or "Index" or "Filter" or "Length" or "DecodeParms" or "DL")
                    && !t.ContainsKey(k))
                    t.Set(k, v);
        return t;
    }

    /// <summary>Referência cruzada dada por startxref: a nossa indexação (após o cabeçalho real) ou a do arquivo.</summary>
    private long LocalizarSecaoXref(long pos)
    {
        // Tries the offset as written, then shifted by the header position; when only the shifted
        // one lands on an "xref" keyword or an object header, _shift adopts _hdr so later object
        // lookups start from the same correction.
        foreach (var p in new[] { pos, pos + _hdr })
            if (p >= 0 && p < _src.Length && EhSecaoXref(p))
            { if (p != pos) _shift = _hdr; return p; }
        // Last resort: the first "xref" keyword within 1024 bytes either side of the given offset,
        // accepted only if it really starts a section.
        var ini = Math.Max(0, pos - 1024);
        var fim = Math.Min(_src.Length, pos + 1024);
        var near = Bytes.IndexOf(_src, "xref"u8, ini, fim);
        return near >= 0 && EhSecaoXref(near) ? near : -1;
    }

    private bool EhSecaoXref(long p)
    {
        var lx = new PdfLexer(_src, p);
        var t = lx.Next();
        if (t.IsKeyword("xref")) return true;
        lx.Seek(p);
        return lx.TryReadObjHeader(out _, out _);
    }

    /// <summary>Quando duas seções definem o mesmo objeto, vence a mais recente (a primeira que aparece a partir do startxref).</summary>
    private int _maxNum;
    private void Definir(int num, XrefEntry e)
    {
        if (num < 0) return;
        // The first definition kept wins. Sections are read from startxref back through /Prev, so
        // newer entries arrive first and older ones for the same number are ignored. Free entries
        // never raise _maxNum.
        if (!_xref.ContainsKey(num)) { _xref[num] = e; if (num > _maxNum && e.Type != 0) _maxNum = num; }
    }

    private PdfDictionary? LerTabelaXref(long pos)
    {
        var lx = new PdfLexer(_src, pos);
        lx.Next(); // xref
        long primeiro = -1;
        long restantes = 0;
        bool pendente = false;
        int guarda = 0;
        while (guarda++ < 50_000_000)
        {
            var t = lx.Next();
            if (t.IsKeyword("trailer"))
            {
                var p = new PdfParser(lx, this);
                return p.ParseObject(0) as PdfDictionary;
            }
            if (t.Kind != TokKind.Integer) return null;
            var qt = lx.Next();
            if (qt.Kind != TokKind.Integer) return null;
            var kw = lx.Next();
            if (kw.Kind == TokKind.Keyword && (kw.Text == "n" || kw.Text == "f"))
            {
                if (primeiro < 0) return null;
                // Alguns geradores iniciam a subseção em 1 em vez de 0, mas a primeira linha é a
                // entrada livre do objeto 0 (deslocamento 0, geração 65535). Nessa situação, a
                // primeira linha é tomada como o zero e a tabela fica alinhada com o resto do arquivo.
                if (pendente && primeiro == 1 && kw.Text == "f"
                    && t.Int == 0 && qt.Int == 65535)
                {
                    primeiro = 0;
                }
                pendente = false;
                // Object numbers above int.MaxValue are still counted, so the rows after them keep
                // their numbering, but they are not stored.
                if (primeiro <= int.MaxValue)
                {
                    int num = (int)primeiro;
                    // An in-use entry with offset 0 is stored as free, because no object can start
                    // at byte 0 of the file.
                    if (kw.Text == "n" && t.Int > 0)
                        Definir(num, new XrefEntry { Type = 1, Offset = t.Int, Gen = (int)Math.Min(qt.Int, 65535) });
                    else Definir(num, new XrefEntry { Type = 0 });
                }
                primeiro++;
                restantes--;
            }
            else
            {
                // The third token was not n or f, so the two integers were a subsection header
                // ("start count"). The token is pushed back and read again as the start of the
                // next row.
                lx.PushBack(kw);
                primeiro = t.Int;
                restantes = qt.Int;
                pendente = true;
            }
        }
        return null;
    }

    private PdfDictionary? LerXrefStream(long pos)
    {
        if (ParseAt(pos, -1, out _, out _, false) is not PdfStream st) return null;
        var d = st.Dictionary;
        var wArr = d.Get<PdfArray>("W");
        if (wArr == null || wArr.Count < 3) return null;
        int w0 = (int)(wArr.GetNumber(0) ?? -1), w1 = (int)(wArr.GetNumber(1) ?? -1), w2 = (int)(wArr.GetNumber(2) ?? -1);
        if (w0 < 0 || w1 < 0 || w2 < 0 || w0 > 8 || w1 > 8 || w2 > 8) return null;
        int rec = w0 + w1 + w2;
        if (rec == 0) return null;
        byte[] data;
        try { data = st.GetDecodedData(); } catch (PdfException) { return null; }
        long size = d.GetInt("Size") ?? 0;
        var idx = d.Get<PdfArray>("Index");
        var secoes = new List<(long Inicio, long Contagem)>();
        if (idx != null && idx.Count >= 2)
            for (int i = 0; i + 1 < idx.Count; i += 2)
                secoes.Add(((long)(idx.GetNumber(i) ?? 0), (long)(idx.GetNumber(i + 1) ?? 0)));
        else secoes.Add((0, size > 0 ? size : data.Length / rec));

        int off = 0;
        foreach (var (inicio, contagem) in secoes)
        {
            for (long i = 0; i < contagem; i++)
            {
                // Truncated data stops the current subsection. Later subsections also stop at
                // once, because off is not reset.
                if (off + rec > data.Length) break;
                // A zero width for the type field means every record is type 1, following the
                // cross-reference stream convention.
                long tipo = w0 == 0 ? 1 : Campo(data, off, w0);
                long a = Campo(data, off + w0, w1);
                long b = Campo(data, off + w0 + w1, w2);
                off += rec;
                long num = inicio + i;
                if (num < 0 || num > int.MaxValue) continue;
                switch (tipo)
                {
                    case 0:
                        Definir((int)num, new XrefEntry { Type = 0 });
                        break;
                    case 1:
                        Definir((int)num, a > 0
                            ? new XrefEntry { Type = 1, Offset = a, Gen = (int)Math.Min(b, 65535) }
                            : new XrefEntry { Type = 0 });
                        break;
                    case 2:
                        // For type 2, a is the number of the object stream holding the object and
                        // b is its index inside that stream.
                        if (a > 0 && a <= int.MaxValue)
                            Definir((int)num, new XrefEntry { Type = 2, Offset = a, Gen = (int)Math.Min(b, int.MaxValue) });
                        break;
                }
            }
        }
        return d;
    }

    /// <summary>
    /// Big-endian: bytes 0x01 0x02 with w = 2 give 258. A width of 0 yields 0.
    /// </summary>
    private static long Campo(byte[] d, int o, int w) { long v = 0; for (int i = 0; i < w; i++) v = (v << 8) | d[o + i]; return v; }

    /// <summary>
    /// Confere se a tabela de referências cruzadas realmente corresponde ao arquivo. Um produtor que
    /// regrava o documento pode mover o início de todos os objetos, e nesse caso as posições da
    /// tabela ficam erradas. Aqui a raiz e uma amostra distribuída dos objetos são conferidas
    /// olhando o cabeçalho "N G obj" na posição indicada, e quando ele não está lá a tabela inteira
    /// é substituída pela varredura.
    /// </summary>
    private bool XrefPlausivel()
    {
        // Conferir a raiz e uma distribuição dos objetos é o bastante para pegar tabelas deslocadas,
        // sem precisar ler o documento inteiro.
        if (Trailer["Root"] is not PdfReference raiz) return false;
        var lista = _xref.Where(kv => kv.Value.Type == 1).Select(kv => kv.Key).OrderBy(k => k).ToList();
        var amostra = new List<int> { raiz.Number };
        if (lista.Count > 0)
        {
            // About 25 evenly spaced entries plus the first and last. Example: 1000 in-use objects
            // gives a step of 41.
            var passo = Math.Max(1, lista.Count / 24);
            for (int i = 0; i < lista.Count; i += passo) amostra.Add(lista[i]);
            amostra.Add(lista[^1]);
        }
        foreach (var num in amostra.Distinct())
        {
            if (!_xref.TryGetValue(num, out var e)) return false;
            if (e.Type == 1 && ConferirPosicao(num, e.Offset) < 0) return false;
            // A compressed object counts as plausible only if its container object is a type 1
            // entry. The container's own position is not checked here.
            if (e.Type == 2 && (!_xref.TryGetValue((int)e.Offset, out var c) || c.Type != 1)) return false;
        }
        return true;
    }

    /// <summary>
    /// Localiza o início real de um objeto mesmo quando a tabela indica a posição deslocada. O
    /// lugar só é confiado quando o cabeçalho é exatamente "N G obj" com o número esperado, de
    /// modo que uma posição errada continua sendo rejeitada.
    /// </summary>
    private long ConferirPosicao(int num, long off)
    {
        // Tenta a diferença já conhecida, a posição da tabela e a posição somada ao início do
        // cabeçalho; quando outra que não a conhecida confere, ela passa a ser a diferença usada.
        foreach (var c in new[] { off + _shift, off, off + _hdr })
            if (c >= 0 && c < _src.Length && new PdfLexer(_src, c).TryReadObjHeader(out var n, out _) && n == num)
            {
                // When a candidate other than off + _shift matches, the difference becomes the new
                // shift. Example: table offset 1000 and object found at 1012 gives _shift 12, so
                // the next lookup tries 1000 + 12 first.
                if (c != off + _shift) _shift = c - off;
                return c;
            }
        return -1;
    }

    private bool _reconstruido;
    private int _streamsComprimentoErrado;

    /// <summary>
    /// Reconstrói a tabela de referências cruzadas por varredura da estrutura de objetos.
    /// </summary>
    private void Reconstruir(string motivo)
    {
        if (_reconstruido) return;
        _reconstruido = true;
        WasRepaired = true;
        Aviso("Estrutura do PDF danificada (" + motivo + "); o arquivo foi reconstruído.");
        // A reconstrução lê o arquivo em janelas com sobreposição, para não cortar nenhum cabeçalho
        // ao meio, monta a tabela pelas posições encontradas e, por fim, reaproveita os trailers e
        // XRef streams que ainda existem no corpo.
        //
        // Os recortes são feitos por varredura de bytes e não por texto, porque os fluxos podem
        // conter qualquer byte; tratar os dados como texto corromperia posições e comprimentos.
        // A procura mantém só uma janela na memória (de tamanho fixo, independente do arquivo).
        var encontrado = new Dictionary<int, (long Off, int Gen, bool DentroDeFluxo)>();
        var streams = new List<(long Pos, PdfDictionary Dict)>();
        var ordem = new List<int>(); // ObjStm em ordem de posição, para a passada final
        // Catálogos encontrados, usados quando nenhum trailer aponta uma raiz válida.
        var catalogos = new List<(long Off, int Num)>();
        const int TamanhoJanela = 4 * 1024 * 1024;
        // Windows overlap by 64 bytes, and matches in the last 32 bytes of a non-final window are
        // left for the next window. That way no "N G obj" header is split between windows.
        const int Overlap = 64; // maior cabeçalho de objeto plausível ("4294967295 65535 obj")
        var janela = new byte[TamanhoJanela];
        long fimFluxo = -1; // fim dos dados do último fluxo lido; o que vem antes dele está dentro do fluxo
        long ultimaPos = -1; // última ocorrência já tratada
        var cabecalhos = new List<(long Pos, bool Trailer)>();
        for (long baseIni = 0; baseIni < _src.Length; baseIni += TamanhoJanela - Overlap)
        {
            int n = _src.Read(baseIni, janela, 0, TamanhoJanela);
            if (n <= 0) break;
            var d = janela.AsSpan(0, n);
            // Ocorrências nos últimos bytes de uma janela que não é a última ficam para a seguinte,
            // que as lê inteiras graças à sobreposição.
            bool ultima = baseIni + n >= _src.Length;
            int limite = ultima ? n : n - Overlap / 2;
            // Todas as ocorrências de "obj" e "trailer" da janela, em ordem de posição.
            cabecalhos.Clear();
            int p = 0;
            while (true)
            {
                int r = d[p..].IndexOf("obj"u8);
                if (r < 0) break;
                p += r;
                if (p < limite) cabecalhos.Add((baseIni + p, false));
                p += 3;
                if (p >= n) break;
            }
            p = 0;
            while (true)
            {
                int r = d[p..].IndexOf("trailer"u8);
                if (r < 0) break;
                p += r;
                if (p < limite) cabecalhos.Add((baseIni + p, true));
                p += 7;
                if (p >= n) break;
            }
            cabecalhos.Sort((a, b) => a.Pos.CompareTo(b.Pos));
            foreach (var (posicao, doTrailer) in cabecalhos)
            {
                // Because of the overlap the same match can appear in two windows. Positions at or
                // below the last one handled are skipped.
                if (posicao <= ultimaPos) continue;
                ultimaPos = posicao;
                if (doTrailer)
                {
                    // A "trailer" keyword inside stream data is ignored. Only a dictionary with
                    // /Root or /Size counts as a trailer candidate.
                    if (posicao >= fimFluxo)
                    try
                    {
                        var lx = new PdfLexer(_src, posicao + 7);
                        if (new PdfParser(lx, this).ParseObject(0) is PdfDictionary td
                            && (td.ContainsKey("Root") || td.ContainsKey("Size")))
                            streams.Add((posicao, td));
                    }
                    catch (PdfException) { }
                    continue;
                }
                var localPos = posicao - baseIni;
                var f2 = localPos + 3 < n ? janela[localPos + 3] : -1; // logo após o "obj"
                if (PdfLexer.IsRegular(f2)) continue; // "obj" de dentro de outra palavra
                // Leitura do cabeçalho "N G obj" voltando caractere a caractere
                int j = (int)localPos - 1;
                while (j >= 0 && PdfLexer.IsWhite(janela[j])) j--;
                int fimGen = j;
                while (j >= 0 && janela[j] is >= (byte)'0' and <= (byte)'9' && fimGen - j < 6) j--;
                if (j == fimGen || j < 0 || !PdfLexer.IsWhite(janela[j])) continue;
                int iGenIni = j + 1;
                while (j >= 0 && PdfLexer.IsWhite(janela[j])) j--;
                int fimNum = j;
                while (j >= 0 && janela[j] is >= (byte)'0' and <= (byte)'9' && fimNum - j < 11) j--;
                // A digit still sitting before the number run means the run was longer than 11
                // digits, so the match is rejected.
                if (j == fimNum || (j >= 0 && janela[j] is >= (byte)'0' and <= (byte)'9')) continue;
                int iNumIni = j + 1;
                long numero = long.Parse(Encoding.ASCII.GetString(janela, iNumIni, fimNum - iNumIni + 1));
                int gen = int.Parse(Encoding.ASCII.GetString(janela, iGenIni, fimGen - iGenIni + 1));
                if (numero <= 0 || numero > int.MaxValue) continue;
                long abs = baseIni + iNumIni;
                bool dentroDeFluxo = abs < fimFluxo;
                // Um cabeçalho achado dentro dos dados de um fluxo não substitui um encontrado fora deles.
                if (encontrado.TryGetValue((int)numero, out var prev) && dentroDeFluxo && !prev.DentroDeFluxo) continue;
                encontrado[(int)numero] = (abs, gen, dentroDeFluxo);
                // Headers inside stream data are recorded but not parsed, and they never move
                // fimFluxo.
                if (dentroDeFluxo) continue;
                // Só o tipo do dicionário e, quando há fluxo, o fim dos dados interessam aqui. O
                // dicionário é lido do próprio documento, a partir do "obj" encontrado acima.
                try
                {
                    var lx = new PdfLexer(_src, posicao + 3);
                    var ft = lx.Next();
                    if (ft.Kind != TokKind.DictStart) continue;
                    // The dictionary is parsed with no owner document, so no references are
                    // resolved while the scan is still building the table.
                    var dict = new PdfParser(lx, null).ParseFrom(ft, 0) as PdfDictionary;
                    if (dict == null) continue;
                    if (dict["Type"] is PdfName ty && ty.Value == "ObjStm") ordem.Add((int)numero);
                    if (dict["Type"] is PdfName ct && ct.Value == "Catalog") catalogos.Add((abs, (int)numero));
                    if (dict["Type"] is PdfName cr && cr.Value == "XRef") { dict.Owner = this; streams.Add((abs, dict)); }
                    // O fim dos dados do fluxo marca até onde os cabeçalhos achados estão dentro dele.
                    if (lx.Next().IsKeyword("stream"))
                    {
                        var ini = InicioDados(lx.Pos);
                        long fim = -1;
                        if (dict["Length"] is PdfInteger li && li.Value >= 0 && ini + li.Value <= _src.Length
                            && TemEndstream(ini + li.Value)) fim = ini + li.Value;
                        else fim = Bytes.IndexOf(_src, "endstream"u8, ini, _src.Length);
                        // From here to fim, any "obj" found is treated as stream data, not as a
                        // real object.
                        if (fim > ini) fimFluxo = fim;
                    }
                }
                catch (PdfException) { }
            }
        }
        var novo = new Dictionary<int, XrefEntry>();
        _maxNum = 0;
        foreach (var kv in encontrado)
        {
            novo[kv.Key] = new XrefEntry { Type = 1, Offset = kv.Value.Off, Gen = kv.Value.Gen };
            _maxNum = Math.Max(_maxNum, kv.Key);
        }
        _xref = novo;
        _shift = 0; // posições já absolutas
        // Objects cached as missing under the old table are dropped so they can be looked up again
        // with the rebuilt one. Objects that were found stay.
        foreach (var n in _cache.Where(kv => kv.Value is PdfNull).Select(kv => kv.Key).ToList()) _cache.Remove(n);
        _objStmCarregado.Clear();
        // Objetos guardados dentro de fluxos ObjStm. Cada um só substitui a entrada já encontrada
        // quando ela não está depois do próprio fluxo no arquivo.
        foreach (var stmNum in ordem)
        {
            if (!_xref.TryGetValue(stmNum, out var stmE) || stmE.Type != 1) continue;
            try
            {
                var (arr, _, _) = LerCabecalhoObjStm(stmNum);
                for (int i = 0; i < arr.Length; i++)
                {
                    int num = arr[i];
                    if (num <= 0 || num == stmNum) continue;
                    if (_xref.TryGetValue(num, out var cur))
                    {
                        long pos = cur.Type == 1 ? cur.Offset
                            : (_xref.TryGetValue((int)cur.Offset, out var sc) ? sc.Offset : -1);
                        // A direct object placed after the object stream in the file is taken as
                        // the newer version and kept.
                        if (pos > stmE.Offset) continue;
                    }
                    // In a type 2 entry, Offset holds the stream number and Gen holds the index,
                    // as in cross-reference streams.
                    _xref[num] = new XrefEntry { Type = 2, Offset = stmNum, Gen = i };
                    _maxNum = Math.Max(_maxNum, num);
                }
            }
            catch (PdfException) { }
        }
        var cands = streams.OrderByDescending(t => t.Pos).Select(t => t.Dict).ToList();

        // O trailer de um arquivo reconstruído vem dos trailers e XRef streams do próprio corpo, do
        // mais adiante no arquivo para o mais antigo, com prioridade aos que têm /Root. Se a raiz
        // não resolver, o catálogo mais adiante no corpo vira a raiz.
        var fundido = MesclarTrailers(cands.Where(d => d.ContainsKey("Root")).Concat(cands));
        fundido.Owner = this;
        if (Resolve(fundido["Root"]) is not PdfDictionary)
        {
            fundido.Remove("Root");
            // The catalog candidate furthest along in the file wins. It must have /Pages or be
            // typed as Catalog.
            foreach (var c in catalogos.OrderByDescending(x => x.Off))
            {
                if (GetObject(c.Num) is PdfDictionary cd && (cd.ContainsKey("Pages") || cd.IsType("Catalog")))
                {
                    fundido.Set("Root", new PdfReference(c.Num));
                    break;
                }
            }
        }
        Trailer = fundido;
    }

    private bool TemEndstream(long p)
    {
        // Up to 64 whitespace bytes are skipped. The check accepts "ends" (endstream) or "endo"
        // (endobj, when endstream is missing).
        for (int i = 0; i < 64 && PdfLexer.IsWhite(_src[p]); i++) p++;
        return _src[p] == (byte)'e' && _src[p + 1] == (byte)'n' && _src[p + 2] == (byte)'d' && (_src[p + 3] == (byte)'s' || _src[p + 3] == (byte)'o');
    }

    /// <summary>Último recurso: localiza /Type /Catalog no corpo (os objetos mais recentes vencem).</summary>
    private PdfDictionary? ProcurarCatalogo()
    {
        PdfDictionary? eRaiz = null;
        // Highest object number first, so the newest catalog wins.
        foreach (var num in ObjectNumbers().Reverse())
            if (GetObject(num) is PdfDictionary d && d.IsType("Catalog") && d.ContainsKey("Pages"))
            { eRaiz = d; Trailer.Set("Root", new PdfReference(num)); break; }
        if (eRaiz == null)
        {
            // Sem catálogo: aceita um /Pages de topo (sem Parent) como raiz
            foreach (var num in ObjectNumbers())
                if (GetObject(num) is PdfDictionary d && d.IsType("Pages") && d["Parent"] == null)
                { eRaiz = new PdfDictionary { Owner = this }.Set("Type", "Catalog").Set("Pages", new PdfReference(num)); break; }
            if (eRaiz == null)
                eRaiz = new PdfDictionary { Owner = this }.Set("Type", "Catalog");   // páginas recuperadas por VarrerPaginas()
            // The synthetic catalog gets a fresh number above every known one, and /Root points to
            // it.
            var num0 = AddObjectNumber(eRaiz);
            Trailer.Set("Root", new PdfReference(num0));
            Aviso("Catálogo do documento recriado.");
        }
        return eRaiz;
    }

    /// <summary>Números de objetos definidos pela tabela de referências cruzadas e já carregados.</summary>
    public IEnumerable<int> ObjectNumbers()
    {
        var s = new SortedSet<int>(_xref.Where(kv => kv.Value.Type != 0).Select(kv => kv.Key));
        // Objects added or replaced only in the cache are included. Numbers cached as missing are
        // left out.
        foreach (var k in _cache.Keys) if (_cache[k] is not PdfNull) s.Add(k);
        return s;
    }

    /// <summary>Resolve referências indiretas até o fim (cadeia de até 32 níveis, contra loops).</summary>
    public PdfObject Resolve(PdfObject? o)
    {
        for (int i = 0; i < 32; i++)
        {
            if (o == null) return PdfNull.Instance;
            if (o is not PdfReference r) return o;
            o = GetObject(r.Number);
        }
        return PdfNull.Instance;
    }

    /// <summary>Retorna o objeto pelo número (não resolve referência).</summary>
    public PdfObject GetObject(int number)
    {
        if (_cache.TryGetValue(number, out var cached)) return cached;
        if (!_xref.TryGetValue(number, out var e) || e.Type == 0) return PdfNull.Instance;
        // A number already being loaded means its load depends on itself, for example through a
        // stream /Length that refers back to it. Null is returned instead of recursing.
        if (!_carregando.Add(number)) return PdfNull.Instance; // referência circular
        try
        {
            PdfObject? obj = null;
            if (e.Type == 1)
            {
                var acertou = ConferirPosicao(number, e.Offset);
                // Segurança: se a posição não bate no arquivo, reconstrói a tabela uma vez
                if (acertou < 0 && !_reconstruido)
                {
                    Reconstruir($"objeto {number} fora do lugar");
                    if (_cache.TryGetValue(number, out cached)) return cached;
                    if (_xref.TryGetValue(number, out e) && e.Type == 1) acertou = ConferirPosicao(number, e.Offset);
                    else if (e.Type == 2) { _carregando.Remove(number); return GetObject(number); }
                }
                if (acertou >= 0)
                    obj = ParseAt(acertou, number, out _, out _, true);
            }
            else if (e.Type == 2)
            {
                CarregarObjStm((int)e.Offset);
                if (_cache.TryGetValue(number, out cached)) return cached;  // preenchido pelo objeto-stream
            }
            // Failures are cached as null too, so a broken object is not parsed again on every
            // access.
            obj ??= PdfNull.Instance;
            _cache[number] = obj;
            return obj;
        }
        catch (PdfException) { _cache[number] = PdfNull.Instance; return PdfNull.Instance; }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or FormatException or OverflowException or InvalidOperationException)
        { _cache[number] = PdfNull.Instance; return PdfNull.Instance; }
        finally { _carregando.Remove(number); }
    }

    /// <summary>Substitui o objeto de um número (usado pelo pipeline de modificação).</summary>
    public void ReplaceObject(int number, PdfObject newObj)
    {
        // A null replacement is stored as PdfNull. Numbers above _maxNum raise it, so AddObject
        // never reuses them.
        _cache[number] = newObj ?? PdfNull.Instance;
        if (number > _maxNum) _maxNum = number;
        SetOwner(newObj);
    }

    public PdfReference AddObject(PdfObject obj) => new(AddObjectNumber(obj));

    private int AddObjectNumber(PdfObject obj)
    {
        // The new number is above both _maxNum and every table key, including free entries, so it
        // cannot collide with an existing object.
        int next = Math.Max(_maxNum, _xref.Count == 0 ? 0 : _xref.Keys.Max()) + 1;
        _maxNum = next;
        _cache[next] = obj;
        return next;
    }

    private void SetOwner(PdfObject? o)
    {
        switch (o)
        {
            case PdfDictionary d when d.Owner == null: d.Owner = this; break;
            case PdfArray a when a.Owner == null: a.Owner = this; break;
            case PdfStream s when s.Dictionary.Owner == null: s.Dictionary.Owner = this; break;
        }
    }

    // ---------- Leitura dos objetos e fluxos ------------

    /// <summary>Lê um objeto indireto na posição indicada; para fluxos, registra a origem dos dados sem lê-los.</summary>
    private PdfObject? ParseAt(long pos, int expected, out int num, out int gen, bool decriptar)
    {
        var lx = new PdfLexer(_src, pos);
        if (!lx.TryReadObjHeader(out num, out gen)) return null;
        if (expected >= 0 && num != expected) return null;
        var parser = new PdfParser(lx, this);
        PdfObject obj = parser.ParseObject(0);
        // A bare operator token is not a valid object value and is stored as null.
        if (obj is PdfOperatorToken) obj = PdfNull.Instance;
        var kw = lx.Next();
        if (kw.IsKeyword("stream") && obj is PdfDictionary dict)
        {
            long inicio = InicioDados(lx.Pos);
            long comp = ComprimentoFluxo(dict, inicio, num);
            obj = new PdfStream(dict, new StreamOrigin { Doc = this, Offset = inicio, Length = comp, Num = num, Gen = gen });
        }
        // Strings in the encryption dictionary are never decrypted.
        if (decriptar && _sec != null && num != _encryptNum) DecriptarStrings(obj, num, gen, 0);
        return obj;
    }

    /// <summary>Início dos dados do fluxo: pula a quebra de linha exigida após "stream" (CR, CRLF ou LF).</summary>
    private long InicioDados(long p)
    {
        long i = p;
        while (_src[i] == 0x20 || _src[i] == 0x09) i++;   // alguns geradores põem espaço antes da quebra
        if (_src[i] == 0x0D) { i++; if (_src[i] == 0x0A) i++; return i; }
        if (_src[i] == 0x0A) return i + 1;
        // Convenção relaxada: alguns produtores escrevem "stream" diretamente nos dados.
        return p;
    }

    /// <summary>
    /// Comprimento dos dados do fluxo: usa /Length quando é confiável; caso contrário, procura "endstream".
    /// </summary>
    private long ComprimentoFluxo(PdfDictionary d, long ini, int num)
    {
        long? preferido = null;
        var lenObj = d["Length"];
        if (lenObj is PdfInteger li) preferido = li.Value;
        else if (lenObj is PdfReference r && r.Number != num && Resolve(r) is PdfInteger ri) preferido = ri.Value;
        // /Length is used only when it stays within the file and is followed by endstream or
        // endobj. A /Length that points to its own object is ignored.
        if (preferido is { } v && v >= 0 && ini + v <= _src.Length && TemEndstream(ini + v))
            return v;                       // /Length correto: uso direto, sem varrer o arquivo
        _streamsComprimentoErrado++;
        if (_streamsComprimentoErrado == 1) Aviso("Comprimento de fluxo incorreto corrigido.");
        var fim = Bytes.IndexOf(_src, "endstream"u8, ini, _src.Length);
        // The search for endobj stops at the endstream found, if there is one.
        var objEnd = Bytes.IndexOf(_src, "endobj"u8, ini, fim < 0 ? _src.Length : fim);
        // endobj antes de endstream indica fluxo sem o terminador (alguns produtores apagam "endstream").
        if (objEnd >= 0 && (fim < 0 || objEnd < fim)) fim = objEnd;
        if (fim < 0) fim = _src.Length;
        // EOL antes de endstream é separador, não dado.
        if (fim > ini && _src[fim - 1] == 0x0A) fim--;
        if (fim > ini && _src[fim - 1] == 0x0D) fim--;
        return fim - ini;
    }

    private void DecriptarStrings(PdfObject? o, int num, int gen, int prof)
    {
        if (prof > 64 || _sec == null) return;
        switch (o)
        {
            case PdfString s:
                if (_sec.StrMethod != CryptMethod.None)
                    s.Value = _sec.Decrypt(s.Value, num, gen, _sec.StrMethod);
                break;
            case PdfArray a:
                foreach (var item in a) DecriptarStrings(item, num, gen, prof + 1);
                break;
            case PdfDictionary d:
                // Signature dictionaries keep /Contents as written, and all their other strings
                // are still decrypted.
                bool assinatura = d.ContainsKey("ByteRange") &&
                    ((d["Type"] is PdfName t && (t.Value == "Sig" || t.Value == "DocTimeStamp")) || d.ContainsKey("Contents"));
                foreach (var (k, v) in d)
                    if (!(assinatura && k == "Contents"))    // /Contents de assinaturas são hex literais, não cifrados
                        DecriptarStrings(v, num, gen, prof + 1);
                break;
            case PdfStream s:
                DecriptarStrings(s.Dictionary, num, gen, prof + 1);
                break;
        }
    }

    // ---------- Fluxos de objetos (ObjStm) ------------

    /// <summary>Lê o cabeçalho de um fluxo de objetos: números, posições absolutas e os dados descomprimidos.</summary>
    private (int[] Nums, long[] Offs, byte[] Dados) LerCabecalhoObjStm(int stmNum)
    {
        if (GetObject(stmNum) is not PdfStream st) throw new PdfException("Fluxo de objetos ausente.");
        byte[] data = st.GetDecodedData();
        long num = st.Dictionary.GetInt("N") ?? 0, first = st.Dictionary.GetInt("First") ?? 0;
        // A /First outside the data is recomputed as the end of the leading run of integer pairs.
        if (first < 0 || first > data.Length) first = -1;   // /First inválido: calculado abaixo
        // /N is capped at 1,000000 entries. The loop also stops at /First or at the first token
        // that is not an integer.
        if (num < 0 || num > 1000000) num = 1000000;
        var lx = new PdfLexer(new ArraySource(data), 0);
        var nums = new List<int>(); var offs = new List<long>();
        if (first < 0)
        {
            // /First inválido: o cabeçalho vai do início dos dados até o fim da sequência de pares de inteiros
            long end = 0;
            while (true)
            {
                var a = lx.Next(); var b = lx.Next();
                if (a.Kind != TokKind.Integer || b.Kind != TokKind.Integer) break;
                end = lx.Pos;
            }
            lx.Seek(0);
            lx.SkipWhiteAndComments();
            first = end;
        }
        for (long i = 0; i < num; i++)
        {
            if (lx.TokenPos >= first) break;
            var qn = lx.Next(); var qo = lx.Next();
            if (qn.Kind != TokKind.Integer || qo.Kind != TokKind.Integer) break;
            // Offsets are relative to /First. Example: /First 40 and offset 12 puts the object at
            // byte 52 of the decoded data.
            nums.Add((int)Math.Clamp(qn.Int, 0, int.MaxValue)); offs.Add(first + qo.Int);
        }
        return (nums.ToArray(), offs.ToArray(), data);
    }

    private void CarregarObjStm(int stmNum)
    {
        if (_objStmCarregado.ContainsKey(stmNum)) return;
        // Marked before reading, so a failing stream is not tried again and a recursive lookup of
        // the same stream does not loop.
        _objStmCarregado[stmNum] = true;
        int[] nums; long[] offs; byte[] data;
        try { (nums, offs, data) = LerCabecalhoObjStm(stmNum); }
        catch (PdfException) { return; }
        var array = new ArraySource(data);
        for (int i = 0; i < nums.Length; i++)
        {
            var num = nums[i];
            // An object already in the cache is not overwritten, and neither is one whose table
            // entry points to a different stream.
            if (_cache.ContainsKey(num)) continue;      // não sobrepõe objeto já carregado
            if (_xref.TryGetValue(num, out var e) && (e.Type != 2 || e.Offset != stmNum)) continue;
            if (offs[i] < 0 || offs[i] >= data.Length) continue;
            try
            {
                var p = new PdfParser(new PdfLexer(array, offs[i]), this);
                var o = p.ParseObject(0);
                if (o is PdfOperatorToken) o = PdfNull.Instance;
                _cache[num] = o;
            }
            catch (PdfException) { _cache[num] = PdfNull.Instance; }
        }
    }

    // ---------- Fluxos para streams (nível baixo, com descriptografia) ------------

    internal CryptMethod StreamCrypt(PdfStream s)
    {
        var o = s.Origin;
        if (o == null) return CryptMethod.None;
        if (o.Crypt.HasValue) return o.Crypt.Value;
        if (_sec == null) return CryptMethod.None;
        var fd = s.Dictionary;
        var method = _sec.StmMethod;
        // Cross-reference streams are never encrypted. Metadata is left as it is when
        // EncryptMetadata is off. A Crypt filter in the first position picks the method by its
        // /Name, defaulting to Identity.
        if (fd.GetName("Type") == "XRef") method = CryptMethod.None;
        else if (fd.GetName("Type") == "Metadata" && !_sec.EncryptMetadata) method = CryptMethod.None;
        else if (o.Num == _encryptNum) method = CryptMethod.None;
        else
        {
            var filters = fd.Resolved("Filter");
            var parms = fd.Resolved("DecodeParms");
            if (filters is PdfName fn && fn.Value == "Crypt")
                method = _sec.MethodFor((Resolve(parms) as PdfDictionary)?.GetName("Name") ?? "Identity");
            else if (filters is PdfArray fa && fa.Count > 0 && Resolve(fa[0]) is PdfName fn2 && fn2.Value == "Crypt")
                method = _sec.MethodFor(Resolve(parms is PdfArray pa && pa.Count > 0 ? pa[0] : null) is PdfDictionary pd2 ? pd2.GetName("Name") ?? "Identity" : "Identity");
        }
        // The method is cached on the origin, so later reads skip this check.
        o.Crypt = method;
        return method;
    }

    internal byte[] ReadStreamRaw(PdfStream s, StreamOrigin o)
    {
        if (o.Length > int.MaxValue - 64) throw new PdfException("Fluxo grande demais para ser carregado na memória.");
        var data = new byte[o.Length];
        int n = _src.Read(o.Offset, data, 0, data.Length);
        // A short read, for example when the file is truncated, shrinks the buffer to the bytes
        // actually read before decryption.
        if (n < data.Length) Array.Resize(ref data, Math.Max(0, n));
        var m = StreamCrypt(s);
        if (m != CryptMethod.None && _sec != null) data = _sec.Decrypt(data, o.Num, o.Gen, m);
        return data;
    }

    internal Stream OpenStreamRaw(PdfStream s, StreamOrigin o)
    {
        Stream base_ = new TrechoStream(_src, o.Offset, o.Length);
        var m = StreamCrypt(s);
        if (m != CryptMethod.None && _sec != null) base_ = _sec.DecryptingStream(base_, o.Length, o.Num, o.Gen, m);
        return base_;
    }

    // ---------- Catálogo, páginas e metadados ------------------

    /// <summary>Dicionário de informações do documento (/Info), resolvido.</summary>
    public PdfDictionary? Info => Resolve(Trailer["Info"]) as PdfDictionary;

    /// <summary>As páginas do documento, na ordem em que aparecem.</summary>
    public IReadOnlyList<PdfPage> Pages => _pages ??= MontarPaginas();

    public int PageCount => Pages.Count;

    /// <summary>Números dos dicionários da árvore de páginas (intermediários e raiz), após a montagem.</summary>
    internal HashSet<int> PageTreeNodeNumbers()
    {
        _ = Pages; // a montagem preenche a lista de números no caminho
        return new HashSet<int>(_nosArvore);
    }

    private List<PdfPage> MontarPaginas()
    {
        var lista = new List<PdfPage>();
        bool usarVarredura = false;

        var raiz = Catalog["Pages"];
        var vistos = new HashSet<int>();
        var vistosDict = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);

        // Travessia iterativa: a árvore de páginas vem de fora do processo e pode se aninhar
        // quanto o documento quiser. Uma árvore descrita de forma patológica não pode derrubar a
        // pilha das threads da aplicação que abre o arquivo.
        var pilha = new Stack<(PdfObject? No, Herdados H, int Profundidade)>();
        if (raiz != null) pilha.Push((raiz, default, 0));
        else usarVarredura = true;

        while (pilha.Count > 0)
        {
            var (noObj, herdados, profundidade) = pilha.Pop();
            // Past depth 512, a node that appears twice, or a node that is not a dictionary, the
            // tree is treated as broken and the scan is tried as well.
            if (profundidade > 512) { usarVarredura = true; continue; }
            if (noObj is PdfReference rf && !vistos.Add(rf.Number)) { usarVarredura = true; continue; }
            if (Resolve(noObj) is not PdfDictionary no || !vistosDict.Add(no)) { usarVarredura = true; continue; }

            var tipo = no.GetName("Type");
            var kids = Resolve(no["Kids"]) as PdfArray;

            // Anything with /Kids that is not typed Page counts as an intermediate node.
            if (tipo == "Pages" || (tipo != "Page" && kids != null))
            {
                if (noObj is PdfReference rn) _nosArvore.Add(rn.Number);
                if (kids == null) { usarVarredura = true; continue; }
                var h = herdados.Com(no);
                // Children are pushed in reverse so they come off the stack in document order.
                for (int i = kids.Count - 1; i >= 0; i--) pilha.Push((kids[i], h, profundidade + 1));
                continue;
            }
            if (tipo != null && tipo != "Page") { usarVarredura = true; continue; } // ramo que não é página: ignora
            var h2 = herdados.Com(no);
            lista.Add(new PdfPage(this, lista.Count, noObj as PdfReference, no,
                h2.Resources, h2.MediaBox, h2.CropBox, h2.Rotate));
            if (lista.Count > 1_000_000) break; // trava de segurança
        }

        // Plano B: se a árvore parece quebrada, recupera as páginas varrendo os objetos pelo tipo.
        if (usarVarredura || lista.Count == 0)
        {
            var recuperadas = VarrerPaginas();
            // The scan result is used only when it finds more pages than the tree walk did.
            if (recuperadas.Count > lista.Count)
            {
                Aviso("Árvore de páginas danificada; páginas localizadas por varredura.");
                WasRepaired = true;
                return recuperadas;
            }
        }
        return lista;
    }

    /// <summary>Plano B para a árvore de páginas quebrada: procura todos os objetos /Type /Page.</summary>
    private List<PdfPage> VarrerPaginas()
    {
        var lista = new List<PdfPage>();
        // Páginas na ordem crescente dos números de objeto.
        foreach (var num in ObjectNumbers())
        {
            if (GetObject(num) is not PdfDictionary d || d.GetName("Type") != "Page") continue;
            // Atributos herdados: sobe a cadeia /Parent (depois desce da página até aqui, que tem prioridade)
            var cadeia = new List<PdfDictionary>();
            var vistos = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            var pai = Resolve(d["Parent"]) as PdfDictionary;
            var origem = d["Parent"];
            while (pai != null && vistos.Add(pai) && cadeia.Count < 256)
            {
                if (origem is PdfReference rPai) _nosArvore.Add(rPai.Number);
                cadeia.Add(pai); origem = pai["Parent"]; pai = Resolve(origem) as PdfDictionary;
            }
            var h = default(Herdados);
            // The parent chain is applied from the root down and the page last, so the nearest
            // definition of each attribute wins.
            for (int i = cadeia.Count - 1; i >= 0; i--) h = h.Com(cadeia[i]);
            h = h.Com(d);
            lista.Add(new PdfPage(this, lista.Count, new PdfReference(num), d,
                h.Resources, h.MediaBox, h.CropBox, h.Rotate));
        }
        return lista;
    }

    /// <summary>Números de todos os dicionários de página do documento.</summary>
    internal HashSet<int> PageObjectNumbers()
    {
        var s = new HashSet<int>();
        foreach (var p in Pages) if (p.Reference != null) s.Add(p.Reference.Number);
        return s;
    }

    private readonly record struct Herdados(PdfObject? Resources, PdfObject? MediaBox, PdfObject? CropBox, PdfObject? Rotate)
    {
        /// <summary>
        /// A key on this dictionary overrides the inherited value. A missing key keeps what the
        /// ancestors set.
        /// </summary>
        public Herdados Com(PdfDictionary d) => new(d["Resources"] ?? Resources, d["MediaBox"] ?? MediaBox, d["CropBox"] ?? CropBox, d["Rotate"] ?? Rotate);
    }

    // ---------- Detecção de assinaturas digitais ------------

    private bool? _assinado;

    /// <summary>
    /// Indica se o documento contém assinatura digital. Somente leitura: a resposta vem das
    /// permissões do catálogo, dos campos de assinatura do formulário ou dos dicionários de
    /// assinatura no corpo. O resultado é calculado uma vez.
    /// </summary>
    public bool HasDigitalSignatures => _assinado ??= DetectarAssinaturas();

    private bool DetectarAssinaturas()
    {
        try
        {
            // (a) Permissões de certificação (/Perms)
            if (Catalog["Perms"] is { } perms && Resolve(perms) is PdfDictionary pd && pd.Count > 0) return true;
            // (b) A seção /Fields do formulário, com o herdado do tipo do campo pai ("FT")
            if (Resolve(Catalog["AcroForm"]) is PdfDictionary form
                    && Resolve(form["Fields"]) is PdfArray campos)
            {
                var pilha = new Stack<(PdfObject No, string? FType, int Prof)>();
                foreach (var c in campos) pilha.Push((c, null, 0));
                var visitados = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                int guarda = 0;
                // Besides the visited set and the depth limit of 64, the walk stops after 100000
                // pops.
                while (pilha.Count > 0 && guarda++ < 100000)
                {
                    var (no, ftHeranca, prof) = pilha.Pop();
                    if (Resolve(no) is not PdfDictionary c || !visitados.Add(c) || prof > 64) continue;
                    var ft = c.GetName("FT") ?? ftHeranca;           // tipo herdado do campo pai
                    if (ft == "Sig" && c["V"] is { } v && Resolve(v) is PdfDictionary) return true;
                    if (Resolve(c["Kids"]) is PdfArray kids)
                        foreach (var k in kids) pilha.Push((k, ft, prof + 1));
                }
            }
            // Dicionários de assinatura do corpo: só percorridos em arquivos de até 64 MB que
            // contenham o texto /ByteRange.
            if (_src.Length < 64 * 1024 * 1024 && Bytes.IndexOf(_src, "/ByteRange"u8, 0, _src.Length) >= 0)
                foreach (var num in ObjectNumbers())
                {
                    if (GetObject(num) is PdfDictionary dd && dd.ContainsKey("ByteRange")
                            && (dd.GetName("Type") is "Sig" or "DocTimeStamp" || dd.ContainsKey("Contents")))
                        return true;
                }
        }
        catch (PdfException) { /* arquivo problemático: trata como sem assinatura */ }
        return false;
    }

    /// <summary>
    /// Grava este documento reescrito. Veja <see cref="PdfWriter.Rewrite(PdfDocument, string, PdfSaveOptions?)"/>.
    /// </summary>
    public void SaveRewritten(string path, PdfSaveOptions? options = null)
        => PdfWriter.Rewrite(this, path, options);

    /// <summary>Grava o documento reescrito diretamente em um fluxo. Veja <see cref="SaveRewritten(string, PdfSaveOptions?)"/>.</summary>
    public void SaveRewritten(Stream output, PdfSaveOptions? options = null)
        => PdfWriter.Rewrite(this, output, options);

    public void Dispose() => _src.Dispose();

    /// <summary>Fluxo só-leitura sobre um trecho do arquivo (para passar a decodificadores).</summary>
    private sealed class TrechoStream : Stream
    {
        private readonly FileSource _f;
        private long _pos;
        private readonly long _fim;
        /// <summary>
        /// The end is clamped to the file length, so a length that runs past the file is cut off
        /// there. Reading starts at the absolute position ini.
        /// </summary>
        public TrechoStream(FileSource f, long ini, long len) { _f = f; _pos = ini; _fim = Math.Min(f.Length, ini + len); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = (int)Math.Min(count, _fim - _pos);
            if (n <= 0) return 0;
            n = _f.Read(_pos, buffer, offset, n); _pos += n; return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _fim;
        public override long Position { get => _pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
