/*
 * Converts a binary compound-file .doc into a DocumentoFluxo of sections, paragraphs, tables,
 * fields, images and floating shapes. Converter reads the WordDocument stream and its FIB, chooses
 * a table stream, and then loads state in a fixed order: pieces into a CP-indexed character array,
 * then fonts, styles, FKP runs, lists and drawing tables. MontarDocumento runs last and walks each
 * section's CP range, building blocks through Processar and ConstruirParagrafo. Formatting is
 * layered from style, list level, direct FKP sprms and the piece grpprl, and the results are
 * cached by run and piece keys. An older FIB (nFib 0x0065-0x00C0) takes a separate text-only path,
 * and Aviso records each warning message once.
 */
using System.Buffers.Binary;
using System.Text;
using Talvibex.Core.Documentos;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>
/// Leitura de documentos do Microsoft Word em formato OLE binário (.doc). Lê o FIB, a
/// tabela de peças, os FKPs de caracteres e parágrafos, estilos, listas, seções, tabelas,
/// campos (PAGE/NUMPAGES e hiperligações), imagens (PICF e BStore) e formas flutuantes.
/// Documentos do Word 6/95 têm apenas o texto importado.
/// </summary>
internal sealed class ConversorDoc
{
    /// <summary>
    /// Raw bytes of the compound file. Nothing is parsed until Converter runs.
    /// </summary>
    private readonly byte[] _arquivo;
    /// <summary>
    /// Assigned at the start of Converter. Every reader that opens streams runs after that
    /// assignment.
    /// </summary>
    private CompoundFile _cf = null!;
    /// <summary>
    /// WordDocument stream. Piece fc offsets, FKP pages (512-byte units), SEPX offsets and delayed
    /// BStore blips all index into it.
    /// </summary>
    private byte[] _wd = Array.Empty<byte>();
    /// <summary>
    /// Table stream (0Table or 1Table). Every FcLcb position resolved through Tabela points into
    /// this array, and it stays empty on the text-only path.
    /// </summary>
    private byte[] _tb = Array.Empty<byte>();
    /// <summary>
    /// Data stream, or null when the compound file has none. Only Imagem reads it, at the PICF
    /// offset taken from the CHP.
    /// </summary>
    private byte[]? _dataStream;
    private readonly DocumentoFluxo _doc = new();
    /// <summary>
    /// Message texts already reported, so repeated conditions add a single entry to _doc.Avisos.
    /// </summary>
    private readonly HashSet<string> _avisos = new();
    private int _nFib;
    /// <summary>
    /// Number of 8-byte (pos, tam) pairs in rgFcLcb. FcLcb answers (0,0) for any index at or beyond
    /// it.
    /// </summary>
    private int _cbRgFcLcb;
    private int _offRgFcLcb;
    /// <summary>
    /// Set on the older path from the stream's first word. It decides between UTF-16 and 8-bit text
    /// when piece descriptors carry no compression bit.
    /// </summary>
    private bool _word95Unicode;
    /// <summary>
    /// Story lengths from rgLw. The stories follow each other in CP space in this order: main text,
    /// footnotes, headers, annotations, endnotes, textboxes, header textboxes. Base CPs are derived
    /// by summing them.
    /// </summary>
    private int _ccpText;
    private int _ccpFtn;
    private int _ccpHdd;
    private int _ccpAtn;
    private int _ccpEdn;
    private int _ccpTxbx;
    private int _ccpHdrTxbx;
    /// <summary>
    /// Both counters are incremented together at each footnote reference. _numNota supplies the
    /// superscript number and _notas the count in the final warning.
    /// </summary>
    private int _notas;
    private int _numNota;
    /// <summary>
    /// Current nesting of textbox stories built by Desenho, capped at 3 so a shape whose text
    /// anchors itself cannot recurse without end.
    /// </summary>
    private int _profCaixa;

    /// <summary>
    /// Pieces in PlcPcd order. IndicePeca's binary search relies on them being ascending and
    /// non-overlapping in CP.
    /// </summary>
    private readonly List<Peca> _pecas = new();
    /// <summary>
    /// Decoded text of every story, indexed by CP and sized to the largest piece end. CPs covered
    /// by no piece stay '\0'.
    /// </summary>
    private char[] _texto = Array.Empty<char>();
    /// <summary>
    /// Grpprls from the Prc entries of the CLX, kept in file order so that prm &gt;&gt; 1 selects
    /// one in GrpprlPeca.
    /// </summary>
    private readonly List<byte[]> _grpprlsClx = new();
    /// <summary>
    /// Code page for 8-bit text. It stays 1252 unless the older path detects another one.
    /// </summary>
    private int _cpTexto = 1252;

    private readonly List<string> _fontes = new();
    private EstiloDoc?[] _estilos = Array.Empty<EstiloDoc?>();
    /// <summary>
    /// Default font index from the stylesheet header, or -1 when the stylesheet is missing or too
    /// short. Used as the root font of every style chain and as the second fallback in NomeFonte.
    /// </summary>
    private int _ftcPadrao = -1;
    /// <summary>
    /// Fully inherited CHP and PAP per istd. Callers clone these shared objects before changing
    /// them.
    /// </summary>
    private readonly Dictionary<int, ChpDoc> _cacheChpEstilo = new();
    private readonly Dictionary<int, PapDoc> _cachePapEstilo = new();

    /// <summary>
    /// Character and paragraph FKP runs, sorted by FcIni after loading so Buscar can bisect them.
    /// </summary>
    private readonly List<Corrida> _chpx = new();
    private readonly List<Corrida> _papx = new();
    /// <summary>
    /// Key is (PAPX run index, piece index), so every paragraph sharing both gets the same PapDoc
    /// instance.
    /// </summary>
    private readonly Dictionary<(int, int), PapDoc> _cachePap = new();
    /// <summary>
    /// Key adds the paragraph istd because the base CHP depends on the paragraph style as well as
    /// on the run and the piece.
    /// </summary>
    private readonly Dictionary<(int, int, int), (ChpDoc Chp, PropsTexto Props)> _cacheChp = new();

    private readonly Dictionary<int, ListaDoc> _listasPorId = new(); // lsid -> ListaDoc
    private readonly List<(int Lsid, Dictionary<int, int> Start)> _lfos = new(); // lfo -> (lsid, startOverride)
    /// <summary>
    /// Ativo[level] false means the next item at that level restarts from the level's Inicio
    /// instead of incrementing.
    /// </summary>
    private readonly Dictionary<int, (int[] Valor, bool[] Ativo)> _contadoresLista = new(); // por lsid
    private readonly Dictionary<(int Ilfo, int Ilvl), int> _contadoresLfo = new();          // overrides ativos

    /// <summary>
    /// Fields still open, innermost on top. It persists across paragraphs so a field can span
    /// paragraph marks, is cleared per section, and is saved and restored around Historia.
    /// </summary>
    private readonly Stack<CampoDoc> _campos = new();
    /// <summary>
    /// Built header, footer and textbox stories keyed by CP range. Sections that inherit or repeat
    /// a range receive the same block list.
    /// </summary>
    private readonly Dictionary<(int, int), List<Bloco>> _cacheHist = new();

    /// <summary>
    /// One entry per FBSE in stream order, so pib N is entry N-1. Dados holds an embedded bitmap;
    /// otherwise Off and Tam locate a delayed blip in WordDocument.
    /// </summary>
    private readonly List<(byte[]? Dados, long Off, int Tam)> _bstore = new();
    private readonly Dictionary<int, int> _pibPorSpid = new();           // spid do shape -> pib
    private readonly Dictionary<int, (int PosH, int PosRelH, int PosV, int PosRelV)> _posPorSpid = new();
    private readonly Dictionary<int, (int Spid, int Esq, int Topo, int Dir, int Base, int Flags)> _fspaMain = new(); // CP do \x08
    /// <summary>
    /// Keys are CPs relative to the start of the header story, which is how Desenho looks them up.
    /// </summary>
    private readonly Dictionary<int, (int Spid, int Esq, int Topo, int Dir, int Base, int Flags)> _fspaHdr = new();
    /// <summary>
    /// Absolute CP range of each shape's textbox text, already offset by the textbox story base.
    /// </summary>
    private readonly Dictionary<int, (int Ini, int Fim)> _txbxPorSpid = new();

    // Índices de pares (pos, tam) no rgFcLcb do FIB (nFib >= 0x00C1) usados neste leitor.
    private const int IxStshf = 0x001;
    /// <summary>
    /// Converter demands at least 0x22 pairs, so IxClx (0x021) and every lower index always exist.
    /// Higher ones, such as IxPlfLst and IxPlfLfo, may fall past _cbRgFcLcb and then read as (0,0),
    /// which their readers treat as absent.
    /// </summary>
    private const int IxPlcfSed = 0x006;
    private const int IxPlcfHdd = 0x00B;
    private const int IxPlcfBteChpx = 0x00C;
    private const int IxPlcfBtePapx = 0x00D;
    private const int IxSttbfFfn = 0x00F;
    private const int IxClx = 0x021;
    private const int IxPlcSpaMom = 0x028;
    private const int IxPlcSpaHdr = 0x029;
    private const int IxDggInfo = 0x032;
    private const int IxPlfLst = 0x049;
    private const int IxPlfLfo = 0x04A;

    /// <summary>
    /// Only keeps the bytes and calls the shared encoding registration. All parsing waits for
    /// Converter.
    /// </summary>
    public ConversorDoc(byte[] arquivo)
    {
        _arquivo = arquivo;
        LeitoresComum.RegistrarCodificacoes();
    }

    /// <summary>
    /// HashSet.Add returns false for a repeat, so each distinct message reaches the document once
    /// however often the condition occurs.
    /// </summary>
    private void Aviso(string s) { if (_avisos.Add(s)) _doc.Avisos.Add(s); }

    // ------------------------------------------------------------------ Primitivas

    private static int I32(byte[] b, int o) =>
        o < 0 || o + 4 > b.Length ? 0 : BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));

    /// <summary>
    /// Like I32, these readers return zero instead of throwing when the range starts before the
    /// buffer or runs past its end, so truncated structures decode as zero fields.
    /// </summary>
    private static uint U32(byte[] b, int o) =>
        o < 0 || o + 4 > b.Length ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));

    private static ushort U16(byte[] b, int o) =>
        o < 0 || o + 2 > b.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));

    private static short I16(byte[] b, int o) =>
        o < 0 || o + 2 > b.Length ? (short)0 : BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o));

    /// <summary>
    /// The unsigned cast turns a negative offset into a huge value, so one comparison rejects both
    /// ends.
    /// </summary>
    private static byte U8(byte[] b, int o) => (uint)o >= (uint)b.Length ? (byte)0 : b[o];

    /// <summary>
    /// Pair i sits at _offRgFcLcb + 8*i, holding a position and then a size. For example, IxClx
    /// (0x021) reads offset _offRgFcLcb + 264. Negative values collapse to (0,0).
    /// </summary>
    private (int Pos, int Tam) FcLcb(int i)
    {
        if (i >= _cbRgFcLcb) return (0, 0);
        int o = _offRgFcLcb + i * 8;
        int pos = I32(_wd, o), tam = I32(_wd, o + 4);
        return pos < 0 || tam < 0 ? (0, 0) : (pos, tam);
    }

    /// <summary>
    /// Returns a copy of the table-stream slice for one FcLcb pair, or null when the size is zero
    /// or the slice would run past the table stream.
    /// </summary>
    private byte[]? Tabela(int indice)
    {
        var (pos, tam) = FcLcb(indice);
        return tam <= 0 || pos < 0 || (long)pos + tam > _tb.Length
            ? null
            : _tb.AsSpan(pos, tam).ToArray();
    }

    // ------------------------------------------------------------------ Entrada

    public DocumentoFluxo Converter()
    {
        // Opens the compound file. When there is no WordDocument stream, the other checks exist
        // only to pick a more specific refusal message.
        _cf = new CompoundFile(_arquivo);
        var wd = _cf.Ler("WordDocument");
        if (wd is null)
        {
            if (_cf.Existe("Workbook") || _cf.Existe("Book"))
                throw LeitoresComum.NaoSuportado("O arquivo é uma planilha do Excel, não um documento do Word.");
            if (_cf.Existe("PowerPoint Document"))
                throw LeitoresComum.NaoSuportado("O arquivo é uma apresentação do PowerPoint, não um documento do Word.");
            if (_cf.Existe("EncryptedPackage"))
                throw LeitoresComum.NaoSuportado("Documento protegido por senha não é suportado.");
            throw LeitoresComum.NaoSuportado("O arquivo OLE não contém um documento do Word (fluxo WordDocument ausente).");
        }
        _wd = wd;
        // Streams shorter than 68 bytes are rejected before any FIB field is read.
        if (_wd.Length < 68) throw LeitoresComum.Erro("Documento .doc inválido: FIB truncado.");

        var magic = U16(_wd, 0);
        // nFib alone chooses between the full reader and the text-only path below.
        _nFib = U16(_wd, 2);
        var flags = U16(_wd, 10);
        // Bit 0x0100 of the flags word at offset 10 leads to the password refusal on both paths.
        if ((flags & 0x0100) != 0) throw LeitoresComum.NaoSuportado("Documento .doc protegido por senha não é suportado.");
        // Runs before the branch, so title and author are filled for both paths. It swallows its
        // own errors.
        LerResumo();

        if (_nFib < 0x00C1)
        {
            if (_nFib < 0x0065) throw LeitoresComum.NaoSuportado("Documento do Word anterior à versão 6.0 não é suportado.");
            return LerWord95(flags);
        }
        // The magic value is checked only on this path, and a mismatch only adds a warning.
        if (magic != 0xA5EC) Aviso("Identificador do FIB incomum; leitura em modo tolerante.");

        // Bit 0x0200 selects 1Table. If the selected stream is missing, the other one is tried
        // before giving up.
        bool usar1 = (flags & 0x0200) != 0;
        _tb = _cf.Ler(usar1 ? "1Table" : "0Table")
            ?? _cf.Ler(usar1 ? "0Table" : "1Table")
            ?? throw LeitoresComum.Erro("Documento .doc inválido: fluxo de tabela ausente.");
        // May be null. Inline pictures then produce a warning instead of failing the conversion.
        _dataStream = _cf.Ler("Data");

        // FIB: cabeçalho fixo de 32 bytes, rgW (csw palavras), rgLw (cslw inteiros, com as
        // contagens de caracteres) e rgFcLcb (pares pos, tam).
        int p = 32;
        // Walks the variable FIB. After the 32-byte base come csw words of rgW. For example, csw =
        // 14 moves p to 32 + 2 + 28 = 62, cslw is read there, and rgLw starts at 64.
        int csw = U16(_wd, p); p += 2 + csw * 2;
        int cslw = U16(_wd, p); p += 2;
        // ccp marks the start of rgLw. The story lengths are its 4-byte entries 3, 4, 5, 7, 8, 9
        // and 10, so with rgLw at 64 the main-text count is read at 76.
        int ccp = p;
        _ccpText = I32(_wd, ccp + 3 * 4);
        _ccpFtn = I32(_wd, ccp + 4 * 4);
        _ccpHdd = I32(_wd, ccp + 5 * 4);
        _ccpAtn = I32(_wd, ccp + 7 * 4);
        _ccpEdn = I32(_wd, ccp + 8 * 4);
        _ccpTxbx = I32(_wd, ccp + 9 * 4);
        _ccpHdrTxbx = I32(_wd, ccp + 10 * 4);
        p += cslw * 4;
        // After rgLw comes cbRgFcLcb, the pair count, and the pair array starts right after it.
        // FcLcb computes every index from _offRgFcLcb.
        _cbRgFcLcb = U16(_wd, p); p += 2;
        _offRgFcLcb = p;
        // The pair array must fit in the stream and hold at least 0x22 pairs. That floor is what
        // makes the CLX index safe to read.
        if (_cbRgFcLcb < 0x22 || _offRgFcLcb + _cbRgFcLcb * 8 > _wd.Length)
            throw LeitoresComum.Erro("Documento .doc inválido: FIB incompleto.");
        if (_ccpText < 0 || _ccpFtn < 0 || _ccpHdd < 0)
            throw LeitoresComum.Erro("Documento .doc inválido: contagens de caracteres negativas.");

        // Order matters: LerPecas fills _texto and _pecas, which FKP lookups and assembly depend
        // on. LerEstilos sets the default font that ChpEstilo uses. The list and drawing tables
        // must be loaded before MontarDocumento consumes them lazily.
        LerPecas();
        LerFontes();
        LerEstilos();
        LerFkps();
        LerListas();
        LerDesenhos();
        MontarDocumento();
        return _doc;
    }

    // ------------------------------------------------------------------ Peças e texto

    /// <summary>Página de código de uma localidade, pelo LID do documento.</summary>
    private static int CpPorLid(int lid) => (lid & 0x3FF) switch
    {
        0x02 or 0x19 or 0x22 or 0x23 or 0x2F => 1251,   // ru, bg, be, uk, mk
        0x05 or 0x0E or 0x15 or 0x18 or 0x1A or 0x1B or 0x1C or 0x24 => 1250,  // cz, hu, pl, ro, hr, sk, sl, sq
        0x08 => 1253,                                    // el
        0x1F => 1254,                                    // tr
        0x0D => 1255,                                    // he
        0x01 => 1256,                                    // ar
        0x25 or 0x26 or 0x27 => 1257,                    // et, lv, lt
        0x2A => 1258,                                    // vi
        0x1E => 874,                                     // th
        0x11 => 932,                                     // ja
        0x04 => (lid is 0x404 or 0x0C04) ? 950 : 936,    // zh (Taiwan/Hong Kong = Big5)
        0x12 => 949,                                     // ko
        _ => 1252,
    };

    /// <summary>
    /// Peças de texto (CLX): Prcs (grpprls) seguidas da tabela de peças. Cada PCD tem
    /// fc de 4 bytes, com o bit de compressão (texto de 8 bits) no bit 30, e o prm indexa
    /// os grpprls do Clx. fc compactado é dividido por dois.
    /// </summary>
    private void LerPecas(byte[]? clx = null, bool word95 = false)
    {
        // The full path reads the CLX from the table stream, while the older path passes its own
        // slice of WordDocument.
        clx ??= Tabela(IxClx);
        if (clx is null) throw LeitoresComum.Erro("Documento .doc inválido: tabela de peças (CLX) ausente.");
        // The CLX is zero or more Prc entries followed by exactly one Pct. An unknown tag or a
        // truncated Prc stops the scan, and then the missing Pct raises the error below.
        int i = 0;
        byte[]? pct = null;
        while (i < clx.Length)
        {
            byte clxt = clx[i];
            if (clxt == 0x01) // Prc: Clxt + cbGrpprl + grpprl
            {
                int cb = U16(clx, i + 1);
                if (i + 3 + cb > clx.Length) break;
                // Each grpprl's position in _grpprlsClx is the index a piece's prm refers to.
                _grpprlsClx.Add(clx.AsSpan(i + 3, cb).ToArray());
                i += 3 + cb;
            }
            else if (clxt == 0x02) // Pct: Clxt + lcb (4) + PlcPcd
            {
                int lcb = I32(clx, i + 1);
                if (lcb <= 0 || (long)i + 5 + lcb > clx.Length) throw LeitoresComum.Erro("Documento .doc inválido: tabela de peças corrompida.");
                pct = clx.AsSpan(i + 5, lcb).ToArray();
                // Anything after the Pct is ignored.
                break;
            }
            else break;
        }
        if (pct is null) throw LeitoresComum.Erro("Documento .doc inválido: tabela de peças ausente.");

        // PlcPcd holds n+1 CPs of 4 bytes followed by n PCDs of 8 bytes, so n = (size - 4) / 12.
        // For example, 28 bytes give 2 pieces: 12 bytes of CPs and 16 of descriptors.
        int nPiec = (pct.Length - 4) / 12;
        if (nPiec <= 0) throw LeitoresComum.Erro("Documento .doc inválido: tabela de peças vazia.");

        int maxCp = 0;
        for (int k = 0; k < nPiec; k++)
        {
            // Piece k covers [cp k, cp k+1). Ranges that are negative, reversed or longer than 64M
            // characters are skipped with a warning, which leaves a gap in CP space.
            int cpIni = I32(pct, k * 4);
            int cpFim = I32(pct, (k + 1) * 4);
            if (cpIni < 0 || cpFim < cpIni || cpFim - cpIni > 64 * 1024 * 1024)
            {
                Aviso("Peças de texto inválidas foram ignoradas.");
                continue;
            }
            // Descriptors follow the CP array. The 4-byte fc is at +2 and prm at +6.
            int dPcd = (nPiec + 1) * 4 + k * 8;
            var fcCompacto = U32(pct, dPcd + 2);
            // Bit 30 marks 8-bit text. The fc is masked to 30 bits and halved, so 0x40000800 gives
            // 0x800 = 2048, which becomes byte offset 1024. Unset bits keep the fc as a UTF-16
            // byte offset.
            bool comp = (fcCompacto & 0x40000000) != 0;
            long fc = fcCompacto & 0x3FFFFFFF;
            if (comp) fc /= 2;
            else if (word95) comp = !_word95Unicode; // Word 6/95: sem bit de compressão, vale o formato do documento
            _pecas.Add(new Peca { CpIni = cpIni, CpFim = cpFim, Fc = fc, Comp = comp, Prm = U16(pct, dPcd + 6) });
            maxCp = Math.Max(maxCp, cpFim);
        }
        // The text buffer is sized by the largest piece end, not the sum of lengths. A cap of 128M
        // characters bounds that allocation.
        if (maxCp > 128 * 1024 * 1024) throw LeitoresComum.Erro("Documento .doc inválido: texto grande demais.");
        _texto = new char[maxCp];

        var codificacao = LeitoresComum.CodificacaoPorPagina(_cpTexto);
        foreach (var pc in _pecas)
        {
            int len = pc.CpFim - pc.CpIni;
            // Compressed pieces decode len bytes with the document code page. If a multi-byte code
            // page yields fewer characters than len, the remaining CPs of the piece stay '\0'.
            // Bytes past the stream end are not read.
            if (pc.Comp)
            {
                long fim = Math.Min(pc.Fc + len, _wd.Length);
                int disp = (int)Math.Max(0, fim - pc.Fc);
                if (disp > 0)
                {
                    string txt = codificacao.GetString(_wd, (int)pc.Fc, disp);
                    txt.CopyTo(0, _texto, pc.CpIni, Math.Min(txt.Length, len));
                }
            }
            else
            {
                // Uncompressed pieces take 2 bytes per CP and stop at the stream end, leaving the
                // rest of the piece as '\0'.
                for (int k = 0; k < len; k++)
                {
                    long o = pc.Fc + 2L * k;
                    if (o + 2 > _wd.Length) break;
                    _texto[pc.CpIni + k] = (char)U16(_wd, (int)o);
                }
            }
        }
    }

    /// <summary>Localiza a piece que contém o cp (busca binária; pieces cobrem o texto sem buracos).</summary>
    private int IndicePeca(int cp)
    {
        // Bisects the piece ranges. The result is -1 when the CP falls in a gap left by a skipped
        // piece or outside all pieces.
        int lo = 0, hi = _pecas.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            var pc = _pecas[mid];
            if (cp < pc.CpIni) hi = mid - 1;
            else if (cp >= pc.CpFim) lo = mid + 1;
            else return mid;
        }
        return -1;
    }

    /// <summary>
    /// Turns a CP into a WordDocument byte offset: 1 byte per character for compressed pieces, 2
    /// otherwise. For example, an uncompressed piece at CP 100 with Fc 4096 maps CP 110 to 4116.
    /// FKP runs are keyed by these offsets, not by CPs.
    /// </summary>
    private long FcDe(int cp, out int peca)
    {
        peca = IndicePeca(cp);
        if (peca < 0) return -1;
        var pc = _pecas[peca];
        return pc.Comp ? pc.Fc + (cp - pc.CpIni) : pc.Fc + 2L * (cp - pc.CpIni);
    }

    /// <summary>
    /// Out-of-range CPs read as '\0', which never matches the mark characters the callers test for.
    /// </summary>
    private char Car(int cp) => cp < 0 || cp >= _texto.Length ? '\0' : _texto[cp];

    // ------------------------------------------------------------------ Word 6/95 (.doc pré-Word 97)

    private DocumentoFluxo LerWord95(ushort flags)
    {
        // nFib 0x0065-0x00C0 (Word 6/95): o texto vem do intervalo fcMin/fcMac do fluxo
        // WordDocument (ou da tabela de peças, no formato complexo); a página de código vem
        // do lid do FIB ou do conjunto de caracteres predominante na tabela de fontes.
        int fcMin = I32(_wd, 24), fcMac = I32(_wd, 28);
        // The text length at offset 52 limits how much text is taken in both branches below.
        int ccp = I32(_wd, 52);
        // Starts from the code page implied by the language id at offset 6. The font table and the
        // byte heuristic may replace it.
        _cpTexto = CpPorLid(U16(_wd, 6));

        // In this format the font table lives in WordDocument at the position and size found at
        // offsets 208 and 212.
        int fcFfn = I32(_wd, 208), lcbFfn = I32(_wd, 212);
        if (fcFfn > 0 && lcbFfn > 2 && (long)fcFfn + lcbFfn <= _wd.Length)
        {
            var charsets = new Dictionary<int, int>();
            // Skips the 2-byte table header. Each FFN record begins with its size byte (the record
            // spans size + 1 bytes) and carries the charset at +4.
            int p = fcFfn + 2, fimFfn = fcFfn + lcbFfn;
            while (p + 6 <= fimFfn)
            {
                int cbFfn = _wd[p];
                int chs = _wd[p + 4];
                if (chs is not (<= 2 or 255)) charsets[chs] = charsets.GetValueOrDefault(chs) + 1; // ANSI, padrão e símbolo não decidem
                // A zero size byte ends the scan, since p would otherwise stop advancing.
                if (cbFfn == 0) break;
                p += cbFfn + 1;
            }
            // The most frequent charset among the counted fonts picks the code page, and the
            // current page is passed as the fallback.
            if (charsets.Count > 0)
                _cpTexto = LeitoresComum.CpDeCharset(charsets.OrderByDescending(x => x.Value).First().Key, _cpTexto);
        }

        // A first word of 0xA699 marks UTF-16 text, which also skips the byte heuristic below.
        _word95Unicode = U16(_wd, 0) == 0xA699;
        // Runs only when the code page is still 1252 and the text is 8-bit. It samples up to 64
        // KiB, counting bytes of 0xC0 and above plus ASCII letters. For example, 100 letter bytes
        // of which 60 are high gives 60 > 50, so 1251 is chosen.
        if (_cpTexto == 1252 && !_word95Unicode && fcMac > fcMin && fcMac <= _wd.Length)
        {
            int alto = 0, letraM = 0;
            for (int k = fcMin; k < fcMac && k < fcMin + 65536; k++)
            {
                byte c = _wd[k];
                if (c >= 0xC0) { alto++; letraM++; }
                else if ((c | 0x20) is >= (byte)'a' and <= (byte)'z') letraM++;
            }
            if (letraM > 20 && alto > letraM * 0.5) _cpTexto = 1251;
        }

        string texto;
        // Flag bit 0x0004 selects the piece-table layout. Otherwise the text is one contiguous
        // range between fcMin and fcMac.
        if ((flags & 0x0004) != 0)
        {
            // Formato complexo (salvamento rápido): o texto vem da tabela de peças, cuja
            // posição e tamanho estão nos offsets 352/356 do FIB.
            int fcPct = I32(_wd, 352), lcbPct = I32(_wd, 356);
            if (fcPct <= 0 || lcbPct <= 0 || (long)fcPct + lcbPct > _wd.Length)
                throw LeitoresComum.Erro("Documento do Word 6/95 inválido: tabela de peças ausente.");
            // word95: true makes LerPecas take compression from _word95Unicode, which has already
            // been set above.
            LerPecas(_wd.AsSpan(fcPct, lcbPct).ToArray(), word95: true);
            // A positive text count trims the decoded buffer. Otherwise the whole buffer is used.
            int lim = ccp > 0 ? Math.Min(ccp, _texto.Length) : _texto.Length;
            texto = new string(_texto, 0, lim);
        }
        else
        {
            if (fcMin <= 0 || fcMac <= fcMin || fcMac > _wd.Length)
                throw LeitoresComum.Erro("Documento do Word 6/95 inválido.");
            int len = fcMac - fcMin;
            if (ccp > 0 && ccp < len) len = ccp;
            // len & ~1 drops an odd trailing byte so UTF-16 decoding gets whole code units. For
            // example, 7 becomes 6 bytes, which is 3 characters.
            texto = _word95Unicode
                ? Encoding.Unicode.GetString(_wd, fcMin, len & ~1)
                : LeitoresComum.CodificacaoPorPagina(_cpTexto).GetString(_wd, fcMin, len);
        }
        // Campos do Word 6/95: delimitados por 13h-15h na própria sequência de texto;
        // as instruções são removidas e o resultado é mantido.
        var sbTexto = new StringBuilder(texto.Length);
        // Each open field holds false while in its instruction and true after its separator. A
        // character is kept only when no field is open or the innermost one is in its result. For
        // example, a + 0x13 PAGE 0x14 ' 3' 0x15 + b becomes "a 3b".
        var campos = new Stack<bool>();
        foreach (char ch in texto)
        {
            if (ch == 0x13) campos.Push(false);
            else if (ch == 0x14) { if (campos.Count > 0) { campos.Pop(); campos.Push(true); } }
            else if (ch == 0x15) { if (campos.Count > 0) campos.Pop(); }
            else if (campos.Count == 0 || campos.Peek())
                sbTexto.Append(ch == 0x07 || ch == 0x0C ? '\r' : ch);
        }
        // Cell marks (0x07) and page breaks (0x0C) were turned into '\r', so they split paragraphs
        // below.
        texto = sbTexto.ToString();
        // Added directly rather than through Aviso. This path returns right after, so it appears
        // once.
        _doc.Avisos.Add("Documento do Word 6/95: apenas o texto foi importado, sem formatação.");

        // Each '\r'-separated line becomes a paragraph in one section, with fixed Times New Roman
        // 12 pt formatting.
        var sec = new Secao();
        var chpPad = new PropsTexto { Fonte = "Times New Roman", Tamanho = 12 };
        foreach (var linha in texto.Split('\r'))
        {
            var par = new Paragrafo { PropsMarca = chpPad.Clonar() };
            var sb = new StringBuilder();
            foreach (char ch in linha)
            {
                // Tabs and 0x0B line breaks flush the pending text before adding their own item,
                // so item order follows the text.
                if (ch == '\t')
                {
                    if (sb.Length > 0) { par.Itens.Add(new Trecho(sb.ToString(), chpPad.Clonar())); sb.Clear(); }
                    par.Itens.Add(new Tab { Props = chpPad.Clonar() });
                }
                else if (ch == 0x0B)
                {
                    if (sb.Length > 0) { par.Itens.Add(new Trecho(sb.ToString(), chpPad.Clonar())); sb.Clear(); }
                    par.Itens.Add(new QuebraLinha());
                }
                else if (ch >= 0x20 || ch == 0xA0) sb.Append(ch);
            }
            if (sb.Length > 0) par.Itens.Add(new Trecho(sb.ToString(), chpPad.Clonar()));
            sec.Blocos.Add(par);
        }
        // O \r final não abre um parágrafo novo.
        if (sec.Blocos.Count > 1 && ((Paragrafo)sec.Blocos[^1]).Itens.Count == 0) sec.Blocos.RemoveAt(sec.Blocos.Count - 1);
        // A split of text ending in '\r' leaves an empty last line, for example "a\r" gives "a"
        // and "", and that line was removed above. An empty document still gets one paragraph.
        if (sec.Blocos.Count == 0) sec.Blocos.Add(new Paragrafo());
        _doc.Secoes.Add(sec);
        return _doc;
    }

    private void LerResumo()
    {
        // Reads title and author from the summary property set. Any exception is swallowed, so a
        // damaged summary never stops conversion.
        try
        {
            var si = _cf.Ler("\u0005SummaryInformation");
            // Requires at least one property set (count at offset 24) and reads the first set's
            // offset from 44.
            if (si is null || si.Length < 48 || I32(si, 24) < 1) return;
            int setPos = I32(si, 44);
            if (setPos < 0 || setPos + 8 > si.Length) return;
            // At most 200 entries are read. Each entry is a PID plus an offset relative to the set
            // start, stored here as an absolute position.
            int nProps = I32(si, setPos + 4);
            int cp = 1252;
            var props = new Dictionary<int, int>();
            for (int k = 0; k < nProps && k < 200; k++)
            {
                int pid = I32(si, setPos + 8 + k * 8), posProp = I32(si, setPos + 12 + k * 8);
                props[pid] = setPos + posProp;
            }
            // PID 1 of type 2 (a 16-bit integer) holds the code page used for 8-bit strings.
            // Otherwise 1252 applies.
            if (props.TryGetValue(0x0001, out int prop) && U16(si, prop) == 0x2)
                cp = U16(si, prop + 4);
            // Type 31 strings count UTF-16 characters, so tam * 2 bytes are decoded, clamped to
            // the stream. Other types are decoded as tam bytes in the set's code page, with 1200
            // mapped to 1252. Trailing NULs and spaces are trimmed, and an empty result becomes
            // null.
            string? Str(int pid)
            {
                if (!props.TryGetValue(pid, out int p) || p + 8 > si.Length) return null;
                int tipo = I32(si, p), tam = I32(si, p + 4);
                if (tam <= 0 || (long)p + 8 + tam > si.Length) return null;
                string s = tipo == 31
                    ? Encoding.Unicode.GetString(si, p + 8, Math.Min(tam * 2, si.Length - p - 8))
                    : LeitoresComum.CodificacaoPorPagina(cp == 1200 ? 1252 : cp).GetString(si, p + 8, tam);
                s = s.TrimEnd('\0').Trim();
                return s.Length > 0 ? s : null;
            }
            // PIDs 2 and 4 of the summary set are the title and author properties.
            _doc.Titulo = Str(0x02);
            _doc.Autor = Str(0x04);
        }
        catch (Exception) { }
    }

    // ------------------------------------------------------------------ SPRMs

    /// <summary>
    /// Tamanho do operando de uma sprm, pelo campo spra (bits 13-15); nos tamanhos
    /// variáveis, o próprio operando informa o comprimento.
    /// </summary>
    private static int TamanhoOperando(ushort sprm, byte[] buf, int op, int fim)
    {
        // The top 3 bits of the sprm give the operand size. For example, 0x4A43 >> 13 = 2 means 2
        // bytes, 0x6A03 >> 13 = 3 means 4 bytes, and 0xD608 >> 13 = 6 means the size comes from
        // the operand itself.
        switch (sprm >> 13)
        {
            case 0: case 1: return 1;
            case 2: case 4: case 5: return 2;
            case 3: return 4;
            case 7: return 3;
        }
        if (sprm == 0xD608 || sprm == 0xD606) // sprmTDefTable/sprmTDefTable10: tamanho em 2 bytes
        {
            if (op + 2 > fim) return fim - op;
            // The size is the stored 16-bit count plus one. When even the count is cut off, only
            // the bytes left are claimed, and Sprms stops when that is zero.
            return U16(buf, op) + 1;
        }
        if (sprm == 0xC615) // sprmPChgTabs: cb == 255 indica tamanho pelas listas de tabulações
        {
            // With cb = 255 the size is rebuilt from the lists: for example, ctc = 2 and cbTc = 3
            // give 2 + 8 + 1 + 9 = 20 bytes.
            int cb = U8(buf, op);
            if (cb != 0xFF) return cb + 1;
            int ctc = U8(buf, op + 1);
            int cbTc = U8(buf, op + 2 + 4 * ctc);
            return 2 + 4 * ctc + 1 + 3 * cbTc;
        }
        // Every other variable sprm starts with a 1-byte count that does not include itself.
        return U8(buf, op) + 1; // cb
    }

    private static IEnumerable<(ushort Sprm, int Op, int Tam)> Sprms(byte[] buf, int ini, int len)
    {
        // Yields (sprm, operand offset, operand size) over [ini, ini+len), clamped to the buffer.
        // For example, bytes 35 08 01 43 4A 18 00 yield (0x0835, 2, 1) and then (0x4A43, 5, 2).
        int p = ini, fim = Math.Min(buf.Length, ini + len);
        while (p + 2 <= fim)
        {
            ushort sprm = U16(buf, p);
            int op = p + 2;
            if (op > fim) yield break;
            // A zero size or an operand that would cross the end stops the walk, so damaged
            // grpprls are cut short instead of throwing.
            int tam = TamanhoOperando(sprm, buf, op, fim);
            if (tam <= 0 || op + tam > fim) yield break;
            yield return (sprm, op, tam);
            p = op + tam;
        }
    }

    /// <summary>
    /// Palette indexed by the ico value. Index 0 is null, so it leaves the color unset and PropsDe
    /// falls back to black.
    /// </summary>
    private static readonly Cor?[] Ico =
    {
        null, new(0x00, 0x00, 0x00), new(0x00, 0x00, 0xFF), new(0x00, 0xFF, 0xFF), new(0x00, 0xFF, 0x00),
        new(0xFF, 0x00, 0xFF), new(0xFF, 0x00, 0x00), new(0xFF, 0xFF, 0x00), new(0xFF, 0xFF, 0xFF),
        new(0x00, 0x00, 0x80), new(0x00, 0x80, 0x80), new(0x00, 0x80, 0x00), new(0x80, 0x00, 0x80),
        new(0x80, 0x00, 0x00), new(0x80, 0x80, 0x00), new(0x80, 0x80, 0x80), new(0xC0, 0xC0, 0xC0),
    };

    /// <summary>
    /// Any value outside the 17 entries yields null, the same as index 0.
    /// </summary>
    private static Cor? CorIco(int i) => i >= 0 && i < Ico.Length ? Ico[i] : null;

    /// <summary>
    /// Reads 4 bytes as R, G, B plus a flag byte. A flag of 0xFF, or a read past the end, returns
    /// null.
    /// </summary>
    private static Cor? CorRef(byte[] b, int o)
    {
        if (o + 4 > b.Length || b[o + 3] == 0xFF) return null;
        return new Cor(b[o], b[o + 1], b[o + 2]);
    }

    /// <summary>
    /// Toggle operands: 0 and 1 are absolute, 0x80 copies the base value and 0x81 inverts it. Any
    /// other value counts as on when nonzero. For example, a bold base with operand 0x81 yields not
    /// bold.
    /// </summary>
    private static bool Alternar(byte v, bool baseVal) => v switch
    {
        0 => false, 1 => true, 0x80 => baseVal, 0x81 => !baseVal, _ => v != 0,
    };

    /// <summary>SPRMs de caractere aplicadas ao CHP.</summary>
    private void AplicarChp(ChpDoc c, ChpDoc estilo, ushort sprm, byte[] b, int op, int len)
    {
        // estilo is the base the toggles resolve against. Callers pass the parent style's CHP so
        // an inherited toggle flips relative to it.
        switch (sprm)
        {
            case 0x0835: c.B = Alternar(b[op], estilo.B); break;
            case 0x0836: c.I = Alternar(b[op], estilo.I); break;
            case 0x0837: case 0x2A53: c.Strike = Alternar(b[op], estilo.Strike); break;  // (d)Fstrike
            case 0x083A: c.SmallCaps = Alternar(b[op], estilo.SmallCaps); break;
            case 0x083B: c.Caps = Alternar(b[op], estilo.Caps); break;
            case 0x083C: c.Vanish = Alternar(b[op], estilo.Vanish); break;
            case 0x0800: c.Del = b[op] != 0; break;      // Fdel: trecho excluído (riscado)
            case 0x0855: c.Spec = b[op] != 0; break;                                     // Fspec
            case 0x0856: c.Obj = b[op] != 0; break;                                      // Fobj
            case 0x080A: c.Ole2 = b[op] != 0; break;                                     // Fole2
            case 0x0806: c.Data = b[op] != 0; break;                                     // Fdata
            case 0x2A3E: c.Kul = b[op]; break;
            case 0x4A43:
            {
                // Half-points are accepted only from 1 to 3299. For example, 24 becomes 12 pt in
                // PropsDe, while 0 or out-of-range values keep the previous size.
                int hps = U16(b, op);
                if (hps is > 0 and < 3300) c.Hps = hps; // sprmCHps
                break;
            }
            // 0x4A4F always sets the font, but 0x4A3D only fills it when none is set. The result
            // therefore depends on which of the two appears first.
            case 0x4A4F: c.Ftc = U16(b, op); break;
            case 0x4A3D: if (c.Ftc < 0) c.Ftc = U16(b, op); break;
            // Both sprms write the same field, so the later of an ico color and an RGB color wins.
            case 0x2A42: c.Cor = CorIco(b[op]); break;
            case 0x6870: c.Cor = CorRef(b, op); break;
            case 0x2A0C: c.Realce = CorIco(b[op]); break;
            case 0x2A48: c.Iss = b[op]; break;
            case 0x4845:
            {
                // sprmCHpsPos: positiva = sobrescrito; negativa = subscrito.
                short p = I16(b, op);
                c.Iss = p > 0 ? 1 : p < 0 ? 2 : c.Iss;
                break;
            }
            // The operand is in twips and is divided by 20 for points. For example, 40 becomes 2
            // pt.
            case 0x8840: c.Esp = I16(b, op) / 20.0; break; // dxaSpace
            // Keeps the PICF offset inside the Data stream. Imagem reads it when a special 0x01
            // character is met.
            case 0x6A03: c.PicLoc = I32(b, op); break;   // Fcpicture: offset no fluxo Data
            // Font index and character code for a symbol; ConstruirParagrafo substitutes them for
            // the text character.
            case 0x6A09: c.SimFtc = U16(b, op); c.SimCar = U16(b, op + 2); break;
            case 0xCA71: // sprmCShd: sombreamento do trecho
              // Only operands of 11 bytes or more are read. The color at op + 5 becomes the
              // highlight unless it is white, so white shading leaves any earlier highlight in
              // place.
              if (len >= 11 && CorRef(b, op + 5) is { } corRef && corRef != Cor.Branco) c.Realce = corRef;
              break;
            case 0x2A33: // sprmCPlain: volta às propriedades do estilo
            {
                // Resets the formatting fields to the style but restores Istd. Flags that
                // CopiarChp does not copy, such as Spec, Del, PicLoc and the symbol fields,
                // survive the reset.
                int istd = c.Istd;
                CopiarChp(estilo, c);
                c.Istd = istd;
                break;
            }
            case 0x0838: case 0x0839: break; // sprmCFOutline/sprmCFShadow (ignoradas)
        }
    }

    /// <summary>
    /// Copies only the visible formatting fields: font, size, underline, vertical position,
    /// toggles, colors and spacing.
    /// </summary>
    private static void CopiarChp(ChpDoc de, ChpDoc para)
    {
        para.Ftc = de.Ftc; para.Hps = de.Hps; para.Kul = de.Kul; para.Iss = de.Iss;
        para.B = de.B; para.I = de.I; para.Strike = de.Strike; para.Caps = de.Caps;
        para.SmallCaps = de.SmallCaps; para.Vanish = de.Vanish;
        para.Cor = de.Cor; para.Realce = de.Realce; para.Esp = de.Esp;
    }

    /// <summary>
    /// 4-byte BRC80: width in eighths of a point, type, ico color. Both first bytes being 0xFF, or
    /// type 0, means no line. Width is clamped to 0.25-6 pt, so 4 gives 0.5 and 1 is raised to
    /// 0.25.
    /// </summary>
    private static Linha LinhaBrc80(byte[] b, int o)
    {
        if (o + 4 > b.Length) return Linha.Nenhuma;
        byte esp8 = b[o], tipo = b[o + 1], cor = b[o + 2];
        if ((esp8 == 0xFF && tipo == 0xFF) || tipo == 0) return Linha.Nenhuma; // nil
        double esp = Math.Clamp(esp8 / 8.0, 0.25, 6);
        return new(esp, CorIco(cor) ?? Cor.Preto, EstiloBrc(tipo));
    }

    /// <summary>
    /// 8-byte BRC: RGB color in the first 4 bytes, width at +4 and type at +5, with the same
    /// clamping and "no line" rules as LinhaBrc80.
    /// </summary>
    private static Linha LinhaBrc(byte[] b, int o)
    {
        if (o + 8 > b.Length) return Linha.Nenhuma;
        byte esp8 = b[o + 4], tipo = b[o + 5];
        if ((esp8 == 0xFF && tipo == 0xFF) || tipo == 0) return Linha.Nenhuma;
        double esp = Math.Clamp(esp8 / 8.0, 0.25, 6);
        return new(esp, CorRef(b, o) ?? Cor.Preto, EstiloBrc(tipo));
    }

    /// <summary>
    /// Line type codes fall into four styles, and any code not listed is drawn as a single line.
    /// </summary>
    private static EstiloLinha EstiloBrc(byte t) => t switch
    {
        3 or 10 or 11 or 12 or 13 or 14 or 15 or 16 or 17 or 18 or 19 or 20 or 21 => EstiloLinha.Dupla,
        6 or 22 => EstiloLinha.Pontilhada,
        7 or 8 or 9 => EstiloLinha.Tracejada,
        255 => EstiloLinha.Nenhuma,
        _ => EstiloLinha.Simples,
    };

    /// <summary>SPRMs de parágrafo.</summary>
    private void AplicarPap(PapDoc p, ushort sprm, byte[] b, int op, int len)
    {
        // Each case overwrites or adjusts one field, so precedence comes entirely from the order
        // in which PapEm and PapEstilo feed grpprls in.
        switch (sprm)
        {
            case 0x4600: p.Istd = U16(b, op); break;         // sprmPIstd
            case 0x2403: case 0x2461: p.Jc = b[op]; break;   // sprmPJc80/sprmPJc
            case 0x2405: p.Keep = b[op] != 0; break;
            case 0x2406: p.KeepFollow = b[op] != 0; break;
            case 0x2407: p.PageBreakBefore = b[op] != 0; break;
            // The level is capped at 8 so it always indexes the 9-slot counter arrays.
            case 0x260A: p.Ilvl = Math.Min((int)b[op], 8); break; // sprmPIlvl
            case 0x460B: p.Ilfo = I16(b, op); break;              // sprmPIlfo
            case 0x840E: case 0x845D: p.DxaRight = I16(b, op); break;
            case 0x840F: case 0x845E: p.DxaLeft = I16(b, op); break;
            case 0x8411: case 0x8460: p.DxaLeft1 = I16(b, op); break;
            // Adds to the current left indent and clamps at zero. For example, 360 with an operand
            // of -720 becomes 0.
            case 0x4610: p.DxaLeft += I16(b, op); if (p.DxaLeft < 0) p.DxaLeft = 0; break; // sprmPNest80
            // The line value and the multiple flag go to LeitoresComum.Entrelinha when paragraph
            // properties are built.
            case 0x6412: p.DyaLine = I16(b, op); p.Mult = I16(b, op + 2) != 0; break;
            case 0xA413: p.Antes = U16(b, op); break;
            case 0xA414: p.Depois = U16(b, op); break;
            // InTable also raises a zero depth to 1, and 0x6649 sets InTable for any positive
            // depth. This keeps the two fields consistent whichever sprm appears.
            case 0x2416: p.InTable = b[op] != 0; if (p.InTable && p.Itap == 0) p.Itap = 1; break;
            case 0x2417: p.Ttp = b[op] != 0; break;
            case 0x6649: p.Itap = I32(b, op); if (p.Itap > 0) p.InTable = true; break;
            case 0x664A: p.Itap += I32(b, op); break; // sprmPDtap
            case 0x244B: p.InnerCell = b[op] != 0; break;
            case 0x244C: p.InnerTtp = b[op] != 0; break;
            case 0x2431: p.Viuvas = b[op] != 0; break;
            case 0x246D: p.Contextual = b[op] != 0; break;
            case 0x442D:
            {
                // Bits 5-9 of the shading word select a palette entry, and zero clears the
                // shading.
                int shd = U16(b, op);
                int pat = shd >> 5 & 31;
                p.Shd = pat == 0 ? null : CorIco(pat);
                break;
            }
            // Only operands of 11 bytes or more are read; the color at op + 5 replaces the
            // shading, and an auto color clears it.
            case 0xC64D:
                if (len >= 11)
                {
                    p.Shd = CorRef(b, op + 5);
                }
                break;
            case 0x6424: p.Bordas ??= new(); p.Bordas.Superior = LinhaBrc80(b, op); break;
            case 0x6425: p.Bordas ??= new(); p.Bordas.Esquerda = LinhaBrc80(b, op); break;
            case 0x6426: p.Bordas ??= new(); p.Bordas.Inferior = LinhaBrc80(b, op); break;
            case 0x6427: p.Bordas ??= new(); p.Bordas.Direita = LinhaBrc80(b, op); break;
            // These operands start with a size byte, so the 8-byte BRC is read from op + 1.
            case 0xC64E: p.Bordas ??= new(); p.Bordas.Superior = LinhaBrc(b, op + 1); break;
            case 0xC64F: p.Bordas ??= new(); p.Bordas.Esquerda = LinhaBrc(b, op + 1); break;
            case 0xC650: p.Bordas ??= new(); p.Bordas.Inferior = LinhaBrc(b, op + 1); break;
            case 0xC651: p.Bordas ??= new(); p.Bordas.Direita = LinhaBrc(b, op + 1); break;
            // Both tab sprms share one parser. Only 0xC615 carries a close-tolerance list after
            // the deletions.
            case 0xC60D: case 0xC615: AplicarTabs(p, b, op, len, comFechamento: sprm == 0xC615); break;
        }
    }

    private static void AplicarTabs(PapDoc p, byte[] b, int op, int len, bool comFechamento)
    {
        // Operand layout: size byte, deletion count and 2-byte positions in twips (for 0xC615
        // followed by as many 2-byte tolerances), then addition count, positions and one
        // descriptor byte per tab.
        int q = op + 1, fimOp = op + len;
        if (q >= fimOp) return;
        int itbdDel = b[q++];
        var remover = new List<int>();
        for (int k = 0; k < itbdDel && q + 2 <= fimOp; k++, q += 2) remover.Add(I16(b, q));
        // The tolerance values are skipped. Deleted positions match existing tabs within 0.5 pt
        // instead.
        if (comFechamento) q += 2 * itbdDel;
        if (q >= fimOp) { Remover(); return; }
        int itbdAdd = b[q++];
        // pos0 starts the added positions and desc0 their descriptor bytes, which follow all
        // positions.
        int pos0 = q, desc0 = q + 2 * itbdAdd;
        Remover();
        for (int k = 0; k < itbdAdd && desc0 + k < fimOp; k++)
        {
            int pos = I16(b, pos0 + 2 * k);
            byte desc = b[desc0 + k];
            // Bits 0-2 give the alignment and bits 3-5 the leader. For example, 0x0A gives right
            // alignment with a '.' leader.
            int tbd = desc & 0x07;
            int lider = desc >> 3 & 0x07;
            // Type 4 tabs are skipped instead of being added.
            if (tbd == 4) continue; // tabulação de barra: linha vertical no texto, não tab de parágrafo
            var te = tbd switch { 1 => TipoTabulacao.Centro, 2 => TipoTabulacao.Direita, 3 => TipoTabulacao.Decimal, _ => TipoTabulacao.Esquerda };
            char l = lider switch { 1 or 5 => '.', 2 => '-', 3 or 4 => '_', _ => '\0' };
            // Adding at an existing position replaces that tab. For example, 1440 twips becomes a
            // tab at 72 pt.
            p.Tabs.RemoveAll(t => Math.Abs(t.Posicao - pos / 20.0) < 0.5);
            p.Tabs.Add(new Tabulacao(pos / 20.0, te, l));
        }
        // Kept sorted by position, whatever order the sprms added the tabs in.
        p.Tabs.Sort((x, y) => x.Posicao.CompareTo(y.Posicao));
        void Remover() { foreach (int pos in remover) p.Tabs.RemoveAll(t => Math.Abs(t.Posicao - pos / 20.0) < 0.5); remover.Clear(); }
    }

    /// <summary>SPRMs de tabela (TAP): larguras de célula e parâmetros de linha.</summary>
    private void AplicarTap(TapDoc t, ushort sprm, byte[] b, int op, int len)
    {
        switch (sprm)
        {
            case 0xD608: case 0xD606:    // sprmTDefTable / sprmTDefTable10
            {
                // After the 2-byte size comes the cell count (capped at 63), then count + 1
                // boundaries in twips, then a 20-byte descriptor per cell. For example, count 2
                // with boundaries 0, 2880 and 5760 describes two cells of 144 pt.
                int q = op + 2, fim = op + len, nd = U8(b, q++);
                if (nd > 63) nd = 63;
                t.Centros.Clear(); t.Tcs.Clear();
                for (int k = 0; k <= nd && q + 2 <= fim; k++, q += 2) t.Centros.Add(I16(b, q));
                // Tcs always ends with one entry per cell. Descriptors cut off by the operand end
                // become zeros with no borders.
                for (int k = 0; k < nd; k++)
                {
                    if (q + 20 <= fim)
                    {
                        ushort flags = U16(b, q);
                        var bordas = new Bordas { Superior = LinhaBrc80(b, q + 4), Esquerda = LinhaBrc80(b, q + 8), Inferior = LinhaBrc80(b, q + 12), Direita = LinhaBrc80(b, q + 16) };
                        // From the descriptor flags: bits 0-1 horizontal merge, bits 5-6 vertical
                        // merge and bits 7-8 vertical alignment. The four BRC80 borders sit at +4,
                        // +8, +12 and +16.
                        t.Tcs.Add((flags & 3, flags >> 5 & 3, flags >> 7 & 3, bordas));
                        q += 20;
                    }
                    else t.Tcs.Add((0, 0, 0, null));
                }
                break;
            }
            // Values are in twips. FecharTabela divides them by 20 and uses GapHalf as the cell
            // margin when no padding is set.
            case 0x9601: t.DxaLeft = I16(b, op); break;      // sprmTDxaLeft
            case 0x9602: t.GapHalf = I16(b, op); break;      // sprmTDxaGapHalf
            case 0x3404: t.Cabecalho = b[op] != 0; break;    // sprmTTableHeader
            case 0x3403: case 0x3466: t.NaoDividir = b[op] != 0; break; // fCantSplit/fCantSplit90
            // A negative height marks an exact height. FecharTabela keeps the absolute value as
            // the minimum and sets AlturaExata.
            case 0x9407: t.Altura = I16(b, op); break;               // dyaRowHeight
            case 0x5400: case 0x548A: t.Jc = U16(b, op); break;
            case 0xD605:
                // Six BRC80 values after the size byte: outer top, left, bottom, right, then inner
                // horizontal and inner vertical.
                if (len >= 25) t.Bordas = new Bordas { Superior = LinhaBrc80(b, op + 1), Esquerda = LinhaBrc80(b, op + 5), Inferior = LinhaBrc80(b, op + 9), Direita = LinhaBrc80(b, op + 13), InternaHorizontal = LinhaBrc80(b, op + 17), InternaVertical = LinhaBrc80(b, op + 21) };
                break;
            case 0xD613:
                if (len >= 49) t.Bordas = new Bordas { Superior = LinhaBrc(b, op + 1), Esquerda = LinhaBrc(b, op + 9), Inferior = LinhaBrc(b, op + 17), Direita = LinhaBrc(b, op + 25), InternaHorizontal = LinhaBrc(b, op + 33), InternaVertical = LinhaBrc(b, op + 41) };
                break;
            case 0xD609: // sprmTDefTableShd80: sombreamento por célula (padrão ico)
            {
                // One 2-byte word per cell, in cell order, with the palette entry taken from bits
                // 5-9.
                t.Sombras.Clear();
                var ico = new List<Cor?>();
                for (int k = op + 1; k + 2 <= op + len; k += 2) ico.Add(CorIco(U16(b, k) >> 5 & 31));
                t.Sombras.AddRange(ico);
                break;
            }
            case 0xD612: // sprmTDefTableShd: sombreamento por célula (cor RGB)
            {
                t.Sombras.Clear();
                // 10-byte entries with the color at +4. White, like auto, gives a cell without
                // shading.
                for (int k = op + 1; k + 10 <= op + len; k += 10)
                { var c = CorRef(b, k + 4); t.Sombras.Add(c is { } cc && cc != Cor.Branco ? cc : null); }
                break;
            }
            case 0xD62B: // sprmTVertMerge
                // Byte 1 is the cell index and byte 2 the merge value. FecharLinha and
                // FecharTabela let it override the descriptor's merge bits.
                if (len >= 3) t.VMerge[b[op + 1]] = b[op + 2];
                break;
            case 0xD62C: // sprmTVertAlign
            {
                // Applies byte 3 to cells [byte 1, byte 2), stopping at 64.
                if (len >= 4) for (int k = b[op + 1]; k < b[op + 2] && k < 64; k++) t.VAlign[k] = b[op + 3];
                break;
            }
            case 0xD634: // sprmTCellPadding
                if (len >= 7)
                {
                    // Byte 3 is a side mask (1 top, 2 left, 4 bottom, 8 right) and the value at +5
                    // is in twips.
                    byte w = b[op + 3]; int val = I16(b, op + 5);
                    if ((w & 1) != 0) t.PadT = val;
                    if ((w & 2) != 0) t.PadL = val;
                    if ((w & 4) != 0) t.PadB = val;
                    if ((w & 8) != 0) t.PadR = val;
                }
                break;
        }
    }

    // ------------------------------------------------------------------ Fontes

    private void LerFontes()
    {
        var tb = Tabela(IxSttbfFfn);
        if (tb is null || tb.Length < 4) return;
        int n, p = 0;
        // The first word is the entry count, unless it is 0xFFFF, in which case the real count
        // follows it. A 2-byte extra-data size is skipped afterwards.
        n = U16(tb, 0);
        p = 2;
        if (n == 0xFFFF) { n = U16(tb, 2); p = 4; } // SttbfExtend (Word 2000+): cData=0xFFFF, depois cData real
        p += 2; // cbExtra
        for (int k = 0; k < n && p < tb.Length; k++)
        {
            // Each FFN is a size byte followed by that many bytes, and the position in _fontes
            // equals the ftc index used by CHPs.
            int cbFfn = tb[p];
            int ffn = p + 1;
            string nome = "";
            // The UTF-16 name starts 39 bytes into the record and runs to a NUL or the record end.
            // Records shorter than 40 bytes keep an empty name, which NomeFonte skips.
            if (ffn + 39 < tb.Length && cbFfn >= 40)
            {
                int ch = ffn + 39;
                var sb = new StringBuilder();
                while (ch + 1 < tb.Length && ch + 1 < ffn + cbFfn + 1)
                {
                    char c = (char)U16(tb, ch);
                    if (c == 0) break;
                    sb.Append(c); ch += 2;
                }
                nome = sb.ToString();
            }
            _fontes.Add(nome);
            // Advances by the record size even when no name was read, so later indices stay
            // aligned.
            p = ffn + cbFfn;
        }
    }

    private string NomeFonte(int ftc)
    {
        // Falls back from the requested font to the stylesheet default and then to Times New
        // Roman, skipping empty names at each step.
        if (ftc >= 0 && ftc < _fontes.Count && _fontes[ftc].Length > 0) return _fontes[ftc];
        if (_ftcPadrao >= 0 && _ftcPadrao < _fontes.Count && _fontes[_ftcPadrao].Length > 0) return _fontes[_ftcPadrao];
        return "Times New Roman";
    }

    // ------------------------------------------------------------------ Estilos

    private void LerEstilos()
    {
        var tb = Tabela(IxStshf);
        if (tb is null || tb.Length < 4) return;
        // The header starts with its own size at 0, then the style count at 2 and the base STD
        // size at 4. Styles begin after 2 + header size.
        int cbStdf = U16(tb, 0), cstd = U16(tb, 2), cbBase = U16(tb, 4);
        if (cbStdf >= 14) _ftcPadrao = U16(tb, 14); // Stshif.ftcAsci
        // The count is capped at 4096 and the base size floored at 10, the offset where the name
        // is expected.
        if (cstd > 4096) cstd = 4096;
        if (cbBase < 10) cbBase = 10;
        _estilos = new EstiloDoc?[cstd];
        int p = 2 + cbStdf, fimTb = tb.Length;
        for (int k = 0; k < cstd && p + 2 <= fimTb; k++)
        {
            // Each entry is a 2-byte size plus the STD. A zero size leaves a null slot so istd
            // values keep their positions.
            int cb = U16(tb, p);
            int ini = p + 2;
            p = ini + cb;
            if (cb == 0 || ini + cb > fimTb) continue; // sem estilo na posição
            var e = new EstiloDoc();
            // The low 4 bits give the style kind and the upper 12 bits the base istd. 4095 means
            // no base, and that is also the default for Base.
            ushort codigo = U16(tb, ini + 2);
            e.Stk = codigo & 0x0F;
            e.Base = codigo >> 4;
            // The low 4 bits of the word at +4 count the property blocks that follow the name.
            int cupx = U16(tb, ini + 4) & 0x0F;
            // The name is a count, that many UTF-16 characters and a NUL. The property blocks
            // start after it.
            int pNome = ini + cbBase;
            int ccNome = U16(tb, pNome);
            if (pNome + 2 + ccNome * 2 <= ini + cb) e.Nome = Encoding.Unicode.GetString(tb, pNome + 2, ccNome * 2);
            pNome += 2 + ccNome * 2 + 2; // terminador \0
            for (int u = 0; u < cupx && pNome + 2 <= ini + cb; u++)
            {
                if ((pNome - ini & 1) != 0) pNome++; // alinhamento em WORD
                int cbUpx = U16(tb, pNome);
                int upxIni = pNome + 2;
                if (upxIni + cbUpx > ini + cb) break;
                // Which block holds paragraph or character properties depends on the kind:
                // paragraph styles have PAPX then CHPX, character styles CHPX only, and table
                // styles use blocks 1 and 2. For kind 4 every block is taken as PAPX, so the last
                // one wins.
                bool principal = e.Stk == 1 && u == 0 || e.Stk == 3 && u == 1 || e.Stk == 4;
                bool chp = e.Stk == 1 && u == 1 || e.Stk == 2 && u == 0 || e.Stk == 3 && u == 2;
                // The first 2 bytes of a paragraph block are an istd. They are kept apart so Papx
                // holds only sprms.
                if (principal && cbUpx >= 2)
                { e.IstdPapx = U16(tb, upxIni); e.Papx = tb.AsSpan(upxIni + 2, cbUpx - 2).ToArray(); }
                else if (chp) e.Chpx = tb.AsSpan(upxIni, cbUpx).ToArray();
                pNome = upxIni + cbUpx;
            }
            _estilos[k] = e;
        }
    }

    /// <summary>
    /// Negative or out-of-range istd values return null through a single unsigned comparison.
    /// </summary>
    private EstiloDoc? Estilo(int istd) => (uint)istd < _estilos.Length ? _estilos[istd] : null;

    /// <summary>CHP com estilo na base (herança recursiva, com cache).</summary>
    private ChpDoc ChpEstilo(int istd, int prof = 0)
    {
        // Cached by istd alone. The depth argument only guards recursion while the entry is first
        // built.
        if (_cacheChpEstilo.TryGetValue(istd, out var c)) return c;
        var est = Estilo(istd);
        // Unknown styles, or chains deeper than 20, get an empty CHP with the default font, which
        // also ends base cycles.
        if (est is null || prof > 20) { c = new ChpDoc { Ftc = _ftcPadrao }; }
        else
        {
            // A base of 4095, or one pointing to itself, starts from the root CHP. Otherwise the
            // parent's inherited CHP is cloned and this style's sprms are applied with toggles
            // resolved against the parent.
            var pai = est.Base == 4095 || est.Base == istd ? new ChpDoc { Ftc = _ftcPadrao } : ChpEstilo(est.Base, prof + 1);
            c = pai.Clonar();
            if (est.Chpx is not null)
                foreach (var (sprm, op, len) in Sprms(est.Chpx, 0, est.Chpx.Length))
                    AplicarChp(c, pai, sprm, est.Chpx, op, len);
        }
        _cacheChpEstilo[istd] = c;
        return c;
    }

    private PapDoc PapEstilo(int istd, int prof = 0)
    {
        if (_cachePapEstilo.TryGetValue(istd, out var p)) return p;
        var est = Estilo(istd);
        if (est is null || prof > 20) { p = new PapDoc(); }
        else
        {
            // Same inheritance as ChpEstilo, built from the paragraph sprms of each style.
            var pai = est.Base == 4095 || est.Base == istd ? new PapDoc() : PapEstilo(est.Base, prof + 1);
            p = pai.Clonar();
            if (est.Papx is not null)
                foreach (var (sprm, op, len) in Sprms(est.Papx, 0, est.Papx.Length))
                    AplicarPap(p, sprm, est.Papx, op, len);
        }
        // Istd is forced to the requested style so PropsParagrafoDe can name it, whatever the
        // parent chain left there.
        p.Istd = istd;
        _cachePapEstilo[istd] = p;
        return p;
    }

    // ------------------------------------------------------------------ FKPs de formatação

    private void LerFkps()
    {
        // Character and paragraph runs come from their own bin tables. Pages may be listed in any
        // order, so both lists are sorted by start offset afterwards.
        LerPlcBte(IxPlcfBteChpx, papx: false);
        LerPlcBte(IxPlcfBtePapx, papx: true);
        _chpx.Sort((a, b) => a.FcIni.CompareTo(b.FcIni));
        _papx.Sort((a, b) => a.FcIni.CompareTo(b.FcIni));
    }

    private void LerPlcBte(int indice, bool papx)
    {
        var tb = Tabela(indice);
        if (tb is null || tb.Length < 8)
        {
            Aviso("Formatação do documento ausente ou corrompida.");
            return;
        }
        // The bin table holds n+1 offsets and n 4-byte page numbers, so n = (size - 4) / 8.
        int nFkp = (tb.Length - 4) / 8;
        var vistos = new HashSet<uint>();
        for (int k = 0; k < nFkp; k++)
        {
            // Only the low 22 bits are the page number, and a page listed twice is read once.
            uint pn = U32(tb, (nFkp + 1) * 4 + k * 4) & 0x003FFFFF;
            if (!vistos.Add(pn)) continue;
            // Each FKP is 512 bytes at page * 512 in WordDocument. For example, page 3 starts at
            // 1536. Pages past the stream end are skipped.
            long pos = pn * 512L;
            if (pos + 512 > _wd.Length) continue;
            var fkp = _wd.AsSpan((int)pos, 512).ToArray();
            // The last byte holds the run count. The offset array plus the per-run bytes (1 for
            // characters, 13 for paragraphs) must fit in 511 bytes; for example, 20 paragraph runs
            // need 84 + 260 = 344.
            int crun = fkp[511];
            if (crun == 0) continue;
            if (4 * (crun + 1) + crun * (papx ? 13 : 1) > 511) continue; // FKP corrompido
            for (int j = 0; j < crun; j++)
            {
                // Run j covers [fc j, fc j+1) in byte offsets. Empty or reversed ranges are
                // dropped.
                long fcIni = U32(fkp, j * 4);
                long fcFim = U32(fkp, (j + 1) * 4);
                if (fcFim <= fcIni) continue;
                var corrida = new Corrida { FcIni = fcIni, FcFim = fcFim };
                if (!papx)
                {
                    // The offset byte counts 2-byte words. Zero keeps the run with Buf null, so it
                    // gets only style formatting.
                    int rgb = fkp[4 * (crun + 1) + j] * 2; // BYTE *2
                    if (rgb > 0 && rgb < 511)
                    {
                        // The CHPX is a size byte followed by its grpprl. Buf points to the shared
                        // 512-byte page instead of a copy.
                        int cb = fkp[rgb];
                        if (rgb + 1 + cb <= 511) { corrida.Buf = fkp; corrida.Off = rgb + 1; corrida.Len = cb; }
                    }
                    _chpx.Add(corrida);
                }
                else
                {
                    // Each paragraph run has a 13-byte entry whose first byte is the word offset
                    // of its PAPX.
                    int rgb = fkp[4 * (crun + 1) + j * 13] * 2;
                    if (rgb > 0 && rgb < 511)
                    {
                        int cb = fkp[rgb];
                        int pos2 = rgb + 1;
                        int cb2;
                        if (cb == 0) // cb == 0: o byte seguinte traz o tamanho em palavras
                        {
                            cb = U8(fkp, rgb + 1);
                            pos2 = rgb + 2;
                            cb2 = 2 * cb;
                        }
                        else
                            cb2 = 2 * cb - 1;
                        // A non-zero cb gives 2*cb - 1 bytes. For example, cb = 5 gives 9 bytes: a
                        // 2-byte istd and a 7-byte grpprl.
                        if (cb2 >= 2 && pos2 + cb2 <= 511)
                        {
                            // The leading istd selects the paragraph style, and the sprms follow
                            // it.
                            corrida.Istd = U16(fkp, pos2);
                            corrida.Buf = fkp; corrida.Off = pos2 + 2; corrida.Len = cb2 - 2;
                        }
                    }
                    // Runs without a usable PAPX are still added, with istd 0 and no sprms.
                    _papx.Add(corrida);
                }
            }
        }
    }

    /// <summary>Localiza a corrida que contém o FC, por busca binária (ordenadas por início).</summary>
    private static int Buscar(List<Corrida> l, long fc)
    {
        // Finds the run whose [FcIni, FcFim) holds fc, or returns -1 when fc lies in a gap between
        // runs.
        int lo = 0, hi = l.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (fc < l[mid].FcIni) hi = mid - 1;
            else if (fc >= l[mid].FcFim) lo = mid + 1;
            else return mid;
        }
        return -1;
    }

    private byte[]? GrpprlPeca(int peca)
    {
        if (peca < 0) return null;
        ushort prm = _pecas[peca].Prm;
        // Only the form with the low bit set refers to a Prc grpprl. The other form yields no
        // piece formatting here.
        if ((prm & 1) == 0) return null; // prm sem índice de grpprl
        // The index is prm >> 1. For example, prm 5 selects grpprl 2, and indices past the list
        // give null.
        int i = prm >> 1;
        return i < _grpprlsClx.Count ? _grpprlsClx[i] : null;
    }

    /// <summary>PAP do parágrafo: estilo, nível de lista, PAPX direto e grpprl da peça.</summary>
    private PapDoc PapEm(int cpFim, out TapDoc? tap)
    {
        // A cached entry carries no TapDoc. Paragraphs ending in 0x07 therefore always rebuild,
        // because table marks need the TAP, while all others reuse the PapDoc shared for their run
        // and piece.
        tap = null;
        long fc = FcDe(cpFim, out int peca);
        int idx = fc < 0 ? -1 : Buscar(_papx, fc);
        var chave = (idx, peca);
        bool marca = Car(cpFim) == 0x07; // marca de célula/fim de linha de tabela
        if (!marca && _cachePap.TryGetValue(chave, out var pc)) return pc;

        // The style comes from the PAPX run, or istd 0 when the mark's offset falls in no run.
        int istd = idx >= 0 ? _papx[idx].Istd : 0;
        var pap = PapEstilo(istd).Clonar();
        // The clone of the cached style PAP gets its own copy, so the steps below never alter the
        // cache.
        pap.Istd = istd;
        var prlPeca = GrpprlPeca(peca);
        // Ordem: estilo (já), nível da lista, PAPX direto, grpprl da peça.
        if (idx >= 0 && _papx[idx].Buf is not null)
        {
            var c = _papx[idx];
            // A first pass reads only the level and list sprms on a scratch copy. The list level's
            // indents can then go in before the direct sprms, so explicit indents still win.
            var direto = pap.Clonar();
            foreach (var (sprm, op, len) in Sprms(c.Buf!, c.Off, c.Len))
            {
                if (sprm is 0x260A or 0x460B) // sprmPIlvl/sprmPIlfo do PAPX direto
                    AplicarPap(direto, sprm, c.Buf!, op, len);
            }
            // Uses the list named by the direct PAPX if any, else the one inherited from the
            // style. For example, level indent 720 followed by direct 360 leaves 360.
            if (direto.Ilfo > 0) AplicarPapNivel(pap, direto.Ilfo, direto.Ilvl);
            else if (pap.Ilfo > 0) AplicarPapNivel(pap, pap.Ilfo, pap.Ilvl);
            // All direct sprms now apply over style and level, including the list sprms read in
            // the first pass.
            foreach (var (sprm, op, len) in Sprms(c.Buf!, c.Off, c.Len)) AplicarPap(pap, sprm, c.Buf!, op, len);

            // A TapDoc is built only for row-end paragraphs or 0x07 marks, from the same direct
            // sprms. Other paragraphs return tap as null.
            if ((pap.Ttp || pap.InnerTtp) || marca)
            {
                tap = new TapDoc();
                foreach (var (sprm, op, len) in Sprms(c.Buf!, c.Off, c.Len)) AplicarTap(tap, sprm, c.Buf!, op, len);
            }
        }
        else if (pap.Ilfo > 0) AplicarPapNivel(pap, pap.Ilfo, pap.Ilvl);
        // The piece grpprl goes last, so it overrides everything above and also reaches the TAP
        // when one exists.
        if (prlPeca is not null)
            foreach (var (sprm, op, len) in Sprms(prlPeca, 0, prlPeca.Length))
            {
                AplicarPap(pap, sprm, prlPeca, op, len);
                if (tap is not null) AplicarTap(tap, sprm, prlPeca, op, len);
            }

        // Marks ending in 0x07 stay out of the cache so their TAP is rebuilt on each call.
        if (!marca) _cachePap[chave] = pap;
        return pap;
    }

    private (ChpDoc Chp, PropsTexto Props) ChpEm(int cp, int istdPar)
    {
        // Same lookup as PapEm, by the byte offset of this CP among the character runs.
        long fc = FcDe(cp, out int peca);
        int idx = fc < 0 ? -1 : Buscar(_chpx, fc);
        // The key includes the paragraph style because the starting CHP comes from it.
        var chave = (idx, peca, istdPar);
        if (_cacheChp.TryGetValue(chave, out var ch)) return ch;

        var baseChp = ChpEstilo(istdPar).Clonar();
        var c = baseChp.Clonar();
        c.Istd = 10;
        byte[]? buf = null; int off = 0, len = 0;
        if (idx >= 0 && _chpx[idx].Buf is not null)
        {
            buf = _chpx[idx].Buf!; off = _chpx[idx].Off; len = _chpx[idx].Len;
        }
        // Estilo de caractere (sprmCIstd): aplicado antes do restante (o CHPX direto prevalece)
        var baseAplicada = baseChp;
        // A first pass looks only for sprmCIstd. A character style (kind 2) with sprms is applied
        // over the paragraph style's CHP and becomes the base for the direct toggles. If several
        // appear, the last one wins.
        if (buf is not null)
            foreach (var (sprm, op, tam) in Sprms(buf, off, len))
            {
                if (sprm != 0x4A30) continue;
                int istd = U16(buf, op);
                var est = Estilo(istd);
                if (est is not null && est.Stk == 2 && est.Chpx is not null)
                {
                    var baseMais = baseChp.Clonar();
                    foreach (var (s2, o2, l2) in Sprms(est.Chpx, 0, est.Chpx.Length))
                        AplicarChp(baseMais, baseChp, s2, est.Chpx, o2, l2);
                    c = baseMais;
                    baseAplicada = baseMais;
                }
            }
        // The second pass applies every direct sprm. The 0x4A30 entries reach AplicarChp too, but
        // it has no case for them.
        if (buf is not null)
            foreach (var (sprm, op, len2) in Sprms(buf, off, len))
                AplicarChp(c, baseAplicada, sprm, buf, op, len2);
        // Grpprl da peça (Clx) por último.
        var prlPeca = GrpprlPeca(peca);
        if (prlPeca is not null)
            foreach (var (sprm, op, len2) in Sprms(prlPeca, 0, prlPeca.Length))
                AplicarChp(c, baseAplicada, sprm, prlPeca, op, len2);
        // The converted PropsTexto is cached with the CHP, so runs sharing a key share one
        // PropsTexto instance.
        var props = PropsDe(c);
        _cacheChp[chave] = (c, props);
        return (c, props);
    }

    /// <summary>
    /// Half-points are halved, so 24 becomes 12 pt. A missing color becomes black, and Iss 1 or 2
    /// selects superscript or subscript.
    /// </summary>
    private PropsTexto PropsDe(ChpDoc c) => new()
    {
        Fonte = NomeFonte(c.Ftc), Tamanho = c.Hps / 2.0,
        Negrito = c.B, Italico = c.I, Sublinhado = c.Kul != 0, Tachado = c.Strike,
        Maiusculas = c.Caps, Versalete = c.SmallCaps, Oculto = c.Vanish,
        Cor = c.Cor ?? Cor.Preto, Realce = c.Realce,
        Posicao = c.Iss == 1 ? PosicaoVertical.Sobrescrito : c.Iss == 2 ? PosicaoVertical.Subscrito : PosicaoVertical.Normal,
        Espacamento = c.Esp,
    };

    private PropsParagrafo PropsParagrafoDe(PapDoc p)
    {
        var pp = new PropsParagrafo();
        // Jc 1 centers and 2 aligns right. Values 3 through 9 all map to justified, and anything
        // else is left.
        pp.Alinhamento = p.Jc switch { 1 => Alinhamento.Centro, 2 => Alinhamento.Direita, 3 or 4 or 5 or 6 or 7 or 8 or 9 => Alinhamento.Justificado, _ => Alinhamento.Esquerda };
        // Spacing and indents are in twips and are divided by 20. For example, 240 before becomes
        // 12 pt.
        pp.EspacoAntes = p.Antes / 20.0; pp.EspacoDepois = p.Depois / 20.0;
        pp.RecuoEsquerdo = p.DxaLeft / 20.0; pp.RecuoDireito = p.DxaRight / 20.0;
        pp.RecuoPrimeiraLinha = p.DxaLeft1 / 20.0;
        pp.Tabulacoes = new List<Tabulacao>(p.Tabs);
        pp.ManterComProximo = p.KeepFollow; pp.ManterLinhasJuntas = p.Keep;
        pp.QuebraPaginaAntes = p.PageBreakBefore; pp.ControleViuvas = p.Viuvas;
        pp.Sombreamento = p.Shd;
        pp.EspacamentoContextual = p.Contextual;
        // Borders are copied only when at least one side is set. Otherwise the paragraph has none.
        pp.Bordas = p.Bordas is { Alguma: true } ? p.Bordas.Clonar() : null;
        pp.Estilo = Estilo(p.Istd)?.Nome;
        LeitoresComum.Entrelinha(pp, p.DyaLine, p.Mult);
        return pp;
    }

    // ------------------------------------------------------------------ Listas (multilevel = "numeração" do Word)

    /// <summary>Lê um nível de lista (LVLF + grpprlPapx + grpprlChpx + xst) e avança a posição.</summary>
    private NivelDoc? LerNivel(byte[] t, ref int p)
    {
        // Fixed 28-byte header: start value at 0, number format at 4, flag byte at 5 (4 legal, 8
        // no restart), follow character at 15, and the CHPX and PAPX sizes at 24 and 25.
        if (p + 28 > t.Length) return null;
        var nv = new NivelDoc
        {
            Inicio = I32(t, p), Nfc = t[p + 4],
            Legal = (t[p + 5] & 4) != 0, NaoReiniciar = (t[p + 5] & 8) != 0,
            Seguir = t[p + 15],
        };
        int cbChpx = t[p + 24], cbPapx = t[p + 25];
        p += 28;
        // The PAPX comes before the CHPX in the data, even though the CHPX size is read first.
        if (p + cbPapx + cbChpx > t.Length) return null;
        nv.Papx = t.AsSpan(p, cbPapx).ToArray();
        p += cbPapx;
        nv.Chpx = t.AsSpan(p, cbChpx).ToArray();
        p += cbChpx;
        int cch = U16(t, p);
        p += 2;
        // The level text is a 2-byte count of UTF-16 characters. More than 256, or text past the
        // end, returns null with p left where it stopped.
        if (cch > 256 || p + cch * 2 > t.Length) return null;
        nv.Texto = Encoding.Unicode.GetString(t, p, cch * 2);
        p += cch * 2;
        return nv;
    }

    /// <summary>Definições de listas (PlfLst e seus níveis) e instâncias (PlfLfo com overrides de início).</summary>
    private void LerListas()
    {
        // Any exception during list parsing is turned into one warning. The lists read so far stay
        // usable.
        try
        {
            var (posLst, tamLst) = FcLcb(IxPlfLst);
            if (tamLst > 2 && (long)posLst + tamLst <= _tb.Length)
            {
                // A count and then 28-byte list records. Each gives the list id at offset 0 and,
                // in bit 0 of byte 26, whether the list has a single level.
                int cLst = I16(_tb, posLst);
                int p = posLst + 2;
                var defs = new List<(int Lsid, bool Simples)>();
                for (int k = 0; k < cLst && p + 28 <= _tb.Length; k++, p += 28)
                    defs.Add((I32(_tb, p), (_tb[p + 26] & 1) != 0));
                // The level records start right after the list records and follow each other in
                // list order: 1 level for single-level lists, 9 for others.
                p = posLst + tamLst; // os níveis seguem a PlfLst
                foreach (var (lsid, simples) in defs)
                {
                    int n = simples ? 1 : 9;
                    var lista = new ListaDoc { Lsid = lsid, Niveis = new NivelDoc?[n] };
                    for (int k = 0; k < n; k++)
                    {
                        var nv = LerNivel(_tb, ref p);
                        // A broken level pushes p far past the stream, so every later list also
                        // fails and the loop ends.
                        if (nv is null) { p = 0x3FFFFFFF; break; }
                        lista.Niveis[k] = nv;
                    }
                    // A list is registered only when every level was read. Paragraphs pointing at
                    // a partial list get no label.
                    if (lista.Niveis.All(x => x is not null)) _listasPorId[lsid] = lista;
                    if (p >= _tb.Length) break;
                }
            }

            var (posLfo, tamLfo) = FcLcb(IxPlfLfo);
            if (tamLfo >= 4 && (long)posLfo + tamLfo <= _tb.Length)
            {
                // A 4-byte count, capped at 10000 (negative becomes 0), then 16-byte records with
                // the list id at 0 and the override count at byte 12.
                int nLfo = I32(_tb, posLfo);
                if (nLfo < 0 || nLfo > 10000) nLfo = 0;
                int p = posLfo + 4;
                var nOverrides = new List<int>();
                for (int k = 0; k < nLfo && p + 16 <= _tb.Length; k++, p += 16)
                {
                    _lfos.Add((I32(_tb, p), new Dictionary<int, int>()));
                    nOverrides.Add(_tb[p + 12]);
                }
                // The override data follows all records, one block per record in the same order.
                // Each block starts with 4 skipped bytes.
                for (int k = 0; k < nOverrides.Count && p + 4 <= _tb.Length; k++)
                {
                    p += 4;
                    for (int j = 0; j < nOverrides[k] && p + 8 <= _tb.Length; j++)
                    {
                        int inicio = I32(_tb, p);
                        uint fl = U32(_tb, p + 4);
                        // Each 8-byte override holds a start value and flags: the level in bits
                        // 0-3, 0x10 for a start override and 0x20 when a full level record
                        // follows.
                        int ilvl = (int)fl & 0x0F;
                        bool temInicio = (fl & 0x10) != 0;
                        bool temFormato = (fl & 0x20) != 0;
                        p += 8;
                        // Only start overrides are kept, keyed by level. Format overrides are read
                        // only to step past them, and a broken one ends that record's overrides.
                        if (temInicio) _lfos[k].Start[ilvl] = inicio;
                        if (temFormato && LerNivel(_tb, ref p) is null) break;
                    }
                }
            }
        }
        catch (Exception)
        {
            Aviso("Definições de listas corrompidas foram ignoradas.");
        }
    }

    private NivelDoc? Nivel(int ilfo, int ilvl, out ListaDoc? lista)
    {
        lista = null;
        // The list override index is 1-based, so ilfo N reads _lfos[N-1]. Zero, negative or
        // too-large values give no level.
        if (ilfo <= 0 || ilfo > _lfos.Count) return null;
        if (!_listasPorId.TryGetValue(_lfos[ilfo - 1].Lsid, out lista)) return null;
        // Levels beyond the list's size fall back to its last level, which is level 0 for
        // single-level lists.
        return lista.Niveis[Math.Min(ilvl, lista.Niveis.Length - 1)];
    }

    /// <summary>Aplica o PAPX do nível de uma lista ao parágrafo (recuos e tabulações), como faz o Word.</summary>
    private void AplicarPapNivel(PapDoc p, int ilfo, int ilvl)
    {
        // Only the level's paragraph sprms are applied, so the level can set indents and tabs.
        var nv = Nivel(ilfo, ilvl, out _);
        if (nv?.Papx is null) return;
        foreach (var (sprm, op, len) in Sprms(nv.Papx, 0, nv.Papx.Length))
            AplicarPap(p, sprm, nv.Papx, op, len);
    }

    /// <summary>Calcula o rótulo do parágrafo a partir da lista e níveis (multilevel), marcando-o.</summary>
    private void RotuloLista(Paragrafo par, PapDoc p, int istdPar)
    {
        // Override index 0 or 0xF801 gives no label, and the counters are not touched.
        if (p.Ilfo <= 0 || p.Ilfo == 0xF801) return;
        var nv = Nivel(p.Ilfo, p.Ilvl, out var lista);
        if (nv is null || lista is null) { Aviso("Parágrafos de lista sem definição de lista ficaram sem rótulo."); return; }
        int ilvl = Math.Min(p.Ilvl, lista.Niveis.Length - 1);
        // Start overrides of this list instance, keyed by level.
        var ini = _lfos[p.Ilfo - 1].Start;

        // Counters are kept per list id, not per instance, so numbering continues across instances
        // of the same list unless a level has a start override.
        if (!_contadoresLista.TryGetValue(lista.Lsid, out var ct))
        {
            ct = (new int[9], new bool[9]);
            _contadoresLista[lista.Lsid] = ct;
        }
        // Gives the number shown for level nl: an override level reads its instance counter (or
        // the override start), and other levels read the shared counter when active, else the
        // level start.
        int Valor(int nl)
        {
            // Level override ativo: o nível usa seu próprio início enquanto estiver em vigor.
            if (ini.TryGetValue(nl, out var ov))
                return _contadoresLfo.TryGetValue((p.Ilfo, nl), out var cur2) ? cur2 : ov;
            return ct.Ativo[nl] ? ct.Valor[nl] : lista.Niveis[nl]!.Inicio;
        }

        // An override level starts at the override value and then counts up per instance. For
        // example, start 5 numbers the items 5, 6, 7.
        if (ini.TryGetValue(ilvl, out int over))
        { _contadoresLfo[(p.Ilfo, ilvl)] = _contadoresLfo.TryGetValue((p.Ilfo, ilvl), out var cur) ? cur + 1 : over; }
        else
        {
            // Without an override, an inactive level restarts at its start value and an active one
            // increments.
            if (!ct.Ativo[ilvl]) ct.Valor[ilvl] = lista.Niveis[ilvl]!.Inicio;
            else ct.Valor[ilvl]++;
            ct.Ativo[ilvl] = true;
        }
        // Deeper levels are reset unless they are marked not to restart. For example, after 1.,
        // 1.1 and 2., the next item at level 1 shows 2.1.
        for (int k = ilvl + 1; k < 9; k++)
            if (k >= lista.Niveis.Length || !(lista.Niveis[k]?.NaoReiniciar ?? false)) { ct.Ativo[k] = false; _contadoresLfo.Remove((p.Ilfo, k)); }

        // Legal numbering shows every level except the current one as decimal.
        string NumParaTexto(int k) => LeitoresComum.Numerar(Valor(k), nv.Legal && k != ilvl ? "1" : LeitoresComum.FormatoNfc(lista.Niveis[k]!.Nfc));

        // The level text holds placeholders for each level's number. An empty result leaves the
        // paragraph without a label.
        string rotulo = LeitoresComum.TextoNivel(nv.Texto, lista.Niveis.Length, NumParaTexto);
        if (rotulo.Length == 0) return;

        // The label starts from the paragraph style's CHP. The level's sprms are applied with
        // toggles resolved against an unchanged copy of it.
        var chpNv = ChpEstilo(istdPar).Clonar();
        var chpTrecho = chpNv.Clonar();
        if (nv.Chpx is not null)
            foreach (var (sprm, op, len) in Sprms(nv.Chpx, 0, nv.Chpx.Length))
                AplicarChp(chpNv, chpTrecho, sprm, nv.Chpx, op, len);
        // Size and bold come from the level only when its sprms set them. Otherwise they follow
        // the paragraph mark, and underline and hidden are always cleared.
        var propsNv = PropsDe(chpNv);
        // Chpx do nível tem prioridade (Wingdings etc.); marca de parágrafo só nas lacunas.
        propsNv.Tamanho = nv.Chpx is not null && Sprms(nv.Chpx, 0, nv.Chpx.Length).Any(s => s.Sprm == 0x4A43)
            ? propsNv.Tamanho : par.PropsMarca.Tamanho;
        propsNv.Negrito = nv.Chpx is not null && Sprms(nv.Chpx, 0, nv.Chpx.Length).Any(s => s.Sprm == 0x0835)
            ? propsNv.Negrito : par.PropsMarca.Negrito;
        propsNv.Sublinhado = false;
        propsNv.Oculto = false;

        // Symbol fonts, or characters in the 0xF000-0xF0FF range, are mapped to ordinary
        // characters, and the label then uses the mark's font.
        if (LeitoresComum.FonteSimbolo(propsNv.Fonte) || rotulo.Any(x => x is >= '\xF000' and <= '\xF0FF'))
        {
            rotulo = LeitoresComum.MapearSimbolo(rotulo, propsNv.Fonte);
            propsNv.Fonte = par.PropsMarca.Fonte;
        }

        // The follow value adds a space for 1, nothing for 2, and a tab for any other value.
        par.RotuloLista = rotulo + nv.Seguir switch { 1 => " ", 2 => "", _ => "\t" };
        par.PropsRotulo = propsNv;
    }

    // ------------------------------------------------------------------ Seções e página

    private List<SecDoc> LerSecoes()
    {
        // Each section table entry holds n+1 CPs and n 12-byte records, with the property offset
        // into WordDocument at +2. Sections starting at or past the main text are skipped.
        var l = new List<SecDoc>();
        var plc = Tabela(IxPlcfSed);
        if (plc is not null && plc.Length >= 16)
        {
            int n = (plc.Length - 4) / 16;
            for (int k = 0; k < n; k++)
            {
                int ini = I32(plc, k * 4), fim = I32(plc, (k + 1) * 4);
                if (ini < 0 || fim <= ini || ini >= _ccpText) continue;
                var s = new SecDoc { CpIni = ini, CpFim = Math.Min(fim, _ccpText) };
                int d = (n + 1) * 4 + k * 12;
                int fc = I32(plc, d + 2);
                if (fc > 0 && fc + 2 <= _wd.Length)
                {
                    // The properties are a 2-byte size and then sprms. Fields not found keep the
                    // SecDoc defaults, for example 12240 twips of width, which is 612 pt.
                    int cb = I16(_wd, fc);
                    if (cb > 0 && fc + 2 + cb <= _wd.Length)
                    {
                        foreach (var (sprm, op, len) in Sprms(_wd, fc + 2, cb))
                        {
                            switch (sprm)
                            {
                                // Page size and margins are in twips. Top and bottom margins are
                                // read signed, the others unsigned.
                                case 0xB01F: s.W = U16(_wd, op); break;        // xaPage
                                case 0xB020: s.H = U16(_wd, op); break;        // yaPage
                                case 0xB021: s.ML = U16(_wd, op); break;       // dxaLeft
                                case 0xB022: s.MR = U16(_wd, op); break;       // dxaRight
                                case 0x9023: s.MT = I16(_wd, op); break;       // dyaTop
                                case 0x9024: s.MB = I16(_wd, op); break;       // dyaBottom
                                case 0xB017: s.HdrTop = U16(_wd, op); break;   // dyaHdrTop
                                case 0xB018: s.HdrBottom = U16(_wd, op); break;// dyaHdrBottom
                                case 0x3009: s.Bkc = _wd[op]; break;           // bkc
                                case 0x300A: s.TituloPg = _wd[op] != 0; break; // fTitlePage
                                case 0x3011: s.Restart = _wd[op] != 0; break;  // fPgnRestart
                                case 0x501C: s.PgnStart = U16(_wd, op); break; // pgnStart
                            }
                        }
                    }
                }
                l.Add(s);
            }
        }
        // After sorting, the bounds are rebuilt: the first section starts at 0, each one ends
        // where the next begins, and the last ends at the text length. For example, [0,100) and
        // [90,300) with 250 characters become [0,90) and [90,250).
        l.Sort((a, b) => a.CpIni.CompareTo(b.CpIni));
        if (l.Count == 0) l.Add(new SecDoc { CpIni = 0, CpFim = _ccpText });
        // Robustez: sobreposições ou lacunas nos limites são reparadas.
        l[0].CpIni = 0;
        for (int k = 0; k + 1 < l.Count; k++) l[k].CpFim = l[k + 1].CpIni;
        l[^1].CpFim = _ccpText;
        // Sections left empty are removed. If none remain, one section covers the whole text.
        l.RemoveAll(s => s.CpFim <= s.CpIni);
        if (l.Count == 0) l.Add(new SecDoc { CpIni = 0, CpFim = _ccpText });
        return l;
    }

    // ------------------------------------------------------------------ Montagem do documento

    private void MontarDocumento()
    {
        // Every section resolves its header and footer from the same list of absolute CPs.
        var secs = LerSecoes();
        var hdd = LerHdd();
        Secao? prev = null;
        int indice = 0;

        // Cabeçalho ou rodapé da seção (tipos 0..5, após os 6 separadores de notas); vazio herda o anterior.
        List<Bloco>? Hist(int tipo, List<Bloco>? herdado)
        {
            // The first 6 entries belong to the note separators, then 6 per section in order. Type
            // t of section s uses entries 6 + 6s + t and the one after it. For example, section 1,
            // type 3 reads entries 15 and 16.
            int i = 6 + indice * 6 + tipo;
            // An empty range returns what was passed in, which makes a section reuse the previous
            // section's blocks.
            if (i + 1 < hdd.Count && hdd[i + 1] > hdd[i]) return Historia(hdd[i], hdd[i + 1]);
            return herdado;
        }

        foreach (var s in secs)
        {
            var sec = new Secao();
            sec.Pagina = LeitoresComum.PaginaTwips(s.W, s.H, s.ML, s.MR, s.MT, s.MB, s.HdrTop, s.HdrBottom);
            // The first section always starts a new page, and later ones do unless their break
            // kind is 0.
            sec.ComecaEmPaginaNova = indice == 0 || s.Bkc != 0;
            if (s.Restart) sec.NumeroInicial = s.PgnStart;
            sec.PrimeiraDiferente = s.TituloPg;
            // Types 1 and 3 are tried first and inherit from the previous section. Types 0 and 2
            // serve as fallbacks without inheritance.
            sec.Cabecalho = Hist(1, prev?.Cabecalho) ?? Hist(0, null);
            sec.Rodape = Hist(3, prev?.Rodape) ?? Hist(2, null);
            // First-page header and footer are filled only when the section asks for them, and
            // default to an empty block list.
            if (s.TituloPg) { sec.CabecalhoPrimeira = Hist(4, prev?.CabecalhoPrimeira) ?? new(); sec.RodapePrimeira = Hist(5, prev?.RodapePrimeira) ?? new(); }
            // Open fields from one section are not carried into the next.
            _campos.Clear();
            var m = new Montador();
            Processar(s.CpIni, s.CpFim, m, principal: true);
            sec.Blocos.AddRange(m.Destino);
            if (sec.Blocos.Count == 0) sec.Blocos.Add(new Paragrafo());
            _doc.Secoes.Add(sec);
            prev = sec;
            indice++;
        }
        // Footnote text is never imported. One warning gives the number of references kept.
        if (_notas > 0) Aviso($"{_notas} nota(s) de rodapé tiveram o texto omitido (apenas a chamada foi mantida).");
    }

    /// <summary>Textos (rodapé, cabeçalho...) da PLC de cabeçalhos, com cps absolutos.</summary>
    private List<int> LerHdd()
    {
        var l = new List<int>();
        var plc = Tabela(IxPlcfHdd);
        if (plc is null || _ccpHdd <= 0) return l;
        // Header CPs are relative to the header story, which starts after the main text and
        // footnotes. Each one is clamped to the story length and made absolute. For example, with
        // 1000 and 50 characters, 20 becomes 1070.
        int baseCp = _ccpText + _ccpFtn;
        for (int k = 0; k + 4 <= plc.Length; k += 4)
        {
            int cp = I32(plc, k);
            l.Add(Math.Clamp(cp, 0, _ccpHdd) + baseCp);
        }
        return l;
    }

    /// <summary>Blocos de um intervalo do story (cabeçalhos/rodapés); cacheados por intervalo.</summary>
    private List<Bloco> Historia(int a, int b)
    {
        // The cache uses the range as requested, before the end is clamped to the text length.
        if (_cacheHist.TryGetValue((a, b), out var h)) return h;
        b = Math.Min(b, _texto.Length);
        var m = new Montador();
        // The body's open fields are set aside while the story is built and then restored. ToArray
        // lists the top first, so pushing in reverse rebuilds the original order.
        var guardados = _campos.ToArray();
        _campos.Clear();
        Processar(a, b, m, principal: false);
        _campos.Clear();
        foreach (var c in guardados.Reverse()) _campos.Push(c);
        // Each story ends with its own paragraph mark. The empty paragraph it leaves is dropped
        // when other blocks exist.
        if (m.Destino.Count > 1 && m.Destino[^1] is Paragrafo ult && ult.Itens.Count == 0 && ult.Flutuantes.Count == 0)
            m.Destino.RemoveAt(m.Destino.Count - 1); // \r final de cada story
        _cacheHist[(a, b)] = m.Destino;
        return m.Destino;
    }

    /// <summary>
    /// Percorre [cpIni, cpFim) reconhecendo marcas de parágrafo, célula e fim de linha
    /// de tabela. Conteúdo após a última marca (story sem \r final) também é emitido.
    /// </summary>
    private void Processar(int cpIni, int cpFim, Montador m, bool principal)
    {
        // Cuts [cpIni, cpFim) into paragraphs at '\r' or 0x07 and, in the main text, at a form
        // feed that is the range's last character. Text after the last mark still forms a
        // paragraph.
        int p = cpIni;
        // Limits the loop to ten million paragraphs.
        int guarda = 0;
        while (p < cpFim && guarda++ < 10_000_000)
        {
            // Fim do parágrafo: marca 0x0D, marca de célula 0x07 ou, no texto principal,
            // uma quebra de página no último caractere.
            int v = p;
            for (; v < cpFim; v++)
            {
                char ch = _texto[v];
                if (ch == '\r' || ch == (char)0x07 || (principal && ch == '\f' && v == cpFim - 1)) break;
            }
            // A range without a final mark uses its last CP to look up paragraph properties.
            int cpMarca = Math.Min(v, cpFim - 1);
            bool semMarca = v >= cpFim;

            var pap = PapEm(cpMarca, out var tap);
            // Content without a mark never joins a table, even when its properties say it is in
            // one.
            bool intabela = pap.InTable && pap.Itap >= 1 && !semMarca;

            // An outer row ends at a paragraph flagged as row end, or at a 0x07 standing alone at
            // the paragraph start whose TAP has cell boundaries. Its text is not emitted.
            if (intabela && pap.Itap == 1 && (pap.Ttp ||
                (Car(v) == 0x07 && tap is { Centros.Count: > 0 } && v == p)))
            { FecharLinha(m, tap); p = v + 1; continue; }
            // Row ends of nested tables are dropped with a warning, so their cells flow into the
            // outer cell.
            if (intabela && pap.Itap >= 2 && pap.InnerTtp)
            { Aviso("Tabelas aninhadas foram achatadas na célula externa."); p = v + 1; continue; }

            // The paragraph is built before it is known where it goes. Field state and list
            // counters therefore advance in text order.
            var par = ConstruirParagrafo(p, v, cpMarca, pap, semMarca, m);

            if (intabela)
            {
                if (pap.Itap >= 2) Aviso("Tabelas aninhadas foram achatadas na célula externa.");
                m.EmTabela = true;
                m.Celula.Add(par);
                // A 0x07 at depth 1 ends a cell. Cells past 64 in a row are discarded, though
                // their paragraphs are still cleared from the pending cell.
                if (Car(v) == 0x07 && pap.Itap == 1)
                {
                    var cel = new CelulaTabela();
                    cel.Blocos.AddRange(m.Celula);
                    m.Celula = new List<Bloco>();
                    // The deferred label list of the cell moves into the row in the same order, so
                    // FecharLinha can pair labels with cells by index.
                    if (m.CelsLinha.Count < 64) m.CelsLinha.Add(cel);
                    m.RotLinha.Add(m.RotCelula);
                    m.RotCelula = new List<(Paragrafo, PapDoc)>();
                }
            }
            else
            {
                // The first paragraph outside the table closes it before being added.
                if (m.EmTabela) FecharTabela(m);
                // Content without a mark is kept only if it has items or shapes, or if nothing has
                // been emitted yet.
                if (!semMarca || par.Itens.Count > 0 || par.Flutuantes.Count > 0 || m.Destino.Count == 0)
                    m.Destino.Add(par);
            }
            p = v + 1;
        }
        // A story that ends inside a table still closes it.
        if (m.EmTabela) FecharTabela(m);
    }

    private void FecharLinha(Montador m, TapDoc? tap)
    {
        // Conteúdo pendente vira a última célula da linha.
        if (m.Celula.Count > 0)
        {
            // Content collected since the last cell mark becomes the final cell of the row.
            var cel = new CelulaTabela();
            cel.Blocos.AddRange(m.Celula);
            m.Celula = new List<Bloco>();
            m.CelsLinha.Add(cel);
            m.RotLinha.Add(m.RotCelula);
            m.RotCelula = new List<(Paragrafo, PapDoc)>();
        }
        // Rótulos das células na ordem de leitura, ignorando células verticalmente
        // mescladas (continuadas).
        for (int ci = 0; ci < m.RotLinha.Count; ci++)
        {
            // Labels are computed here, in cell order, once the row is complete. Cells continuing
            // a vertical merge (value 1 or 2) are skipped and never advance a counter. The VMerge
            // sprm overrides the descriptor bits.
            int vm = tap is not null && ci < tap.Tcs.Count ? tap.Tcs[ci].Vmerge : 0;
            if (tap?.VMerge.TryGetValue(ci, out var vmr) == true) vm = vmr;
            if (vm is 1 or 2) continue;
            foreach (var (par, pap) in m.RotLinha[ci]) RotuloLista(par, pap, pap.Istd);
        }
        m.RotLinha.Clear();
        // The table stays open after a row. Only a paragraph outside the table, or the end of the
        // story, closes it.
        m.EmTabela = true;
        m.Linhas.Add((m.CelsLinha, tap));
        m.CelsLinha = new List<CelulaTabela>();
    }

    private void FecharTabela(Montador m)
    {
        // Pending content without a row end becomes a row that reuses the last row's TAP.
        m.EmTabela = false;
        // Linha parcial sem o fim de linha final: ainda assim pertence à tabela.
        if (m.Celula.Count > 0 || m.CelsLinha.Count > 0) FecharLinha(m, m.Linhas.Count > 0 ? m.Linhas[^1].Tap : null);
        // The rows are swapped out before the build, so Linhas starts empty for the next table.
        var linhasTmp = m.Linhas; m.Linhas = new();
        if (linhasTmp.Count == 0) return;

        // Grade de colunas: a partir dos limites de célula (TDefTable) de cada linha; na
        // ausência deles, colunas de largura fixa.
        var novoCentros = new List<List<int>>();
        var todos = new List<int>();
        foreach (var (celsL, tp) in linhasTmp)
        {
            // Each row's cell boundaries, or evenly spaced defaults when its TAP has none, are
            // merged into one shared column grid.
            var cent = LeitoresComum.LimitesLinha(tp?.Centros, celsL.Count);
            novoCentros.Add(cent);
            todos.AddRange(cent);
        }
        var grade = LeitoresComum.GradeColunas(todos);
        int Ix(int limite) => LeitoresComum.IndiceGrade(grade, limite);

        var t = new Tabela();
        // Column widths are differences between grid lines, in points. For example, lines at 0,
        // 2880 and 5760 twips give two columns of 144 pt.
        for (int k = 1; k < grade.Count; k++) t.Colunas.Add((grade[k] - grade[k - 1]) / 20.0);
        var tap0 = linhasTmp[0].Tap;
        if (tap0 is not null)
        {
            // Alignment, borders and margins come from the first row's TAP alone. An indent
            // applies only to left-aligned tables, taken from the first grid line.
            t.Alinhamento = tap0.Jc switch { 1 => Alinhamento.Centro, 2 => Alinhamento.Direita, _ => Alinhamento.Esquerda };
            t.Recuo = t.Alinhamento == Alinhamento.Esquerda ? grade[0] / 20.0 : 0;
            if (tap0.Bordas is not null) t.Bordas = tap0.Bordas.Clonar();
            // Padding wins over GapHalf for the side margins. Top and bottom default to 0.
            t.MargemCelulaEsquerda = (tap0.PadL ?? tap0.GapHalf) / 20.0;
            t.MargemCelulaDireita = (tap0.PadR ?? tap0.GapHalf) / 20.0;
            t.MargemCelulaSuperior = (tap0.PadT ?? 0) / 20.0;
            t.MargemCelulaInferior = (tap0.PadB ?? 0) / 20.0;
        }
        for (int li = 0; li < linhasTmp.Count; li++)
        {
            var (celsL, tp) = linhasTmp[li];
            var cent = novoCentros[li];
            var lin = new LinhaTabela();
            if (tp is not null)
            {
                lin.Cabecalho = tp.Cabecalho;
                lin.NaoDividir = tp.NaoDividir;
                // A height of -400 gives a 20 pt minimum marked exact. A positive value is only a
                // minimum.
                lin.AlturaMinima = Math.Abs(tp.Altura) / 20.0;
                lin.AlturaExata = tp.Altura < 0;
            }
            // Recuo da esquerda até o início da primeira célula.
            int ci0 = Ix(cent[0]);
            // When a row starts to the right of the first grid line, a borderless filler cell
            // spans the columns before it.
            if (ci0 > 0) lin.Celulas.Add(new CelulaTabela { Mescla = ci0, Bordas = new Bordas() });
            // The row gets as many cells as it has content or boundaries. Missing cells get an
            // empty paragraph.
            int n = Math.Max(celsL.Count, cent.Count - 1);
            for (int ci = 0; ci < n; ci++)
            {
                var cel = ci < celsL.Count ? celsL[ci] : new CelulaTabela();
                if (cel.Blocos.Count == 0) cel.Blocos.Add(new Paragrafo());
                int esq = Ix(cent[ci]), dir = Ix(cent[ci + 1]);
                // A cell spans the grid columns between its two boundaries, at least one.
                int mescla = Math.Max(1, dir - esq);
                var (tcgLeft, tcgVm, tcgVAlign, tcgBordas) = tp is not null && ci < tp.Tcs.Count
                    ? tp.Tcs[ci] : (0, 0, 0, (Bordas?)null);
                if (tp?.VMerge.TryGetValue(ci, out int vm) == true) tcgVm = vm;
                if (tp?.VAlign.TryGetValue(ci, out int va) == true) tcgVAlign = va;
                // A horizontal merge value of 2 adds this cell's span to the previous cell and
                // drops its content.
                if (tcgLeft == 2 && lin.Celulas.Count > 0)       // continuação de mescla horizontal
                    lin.Celulas[^1].Mescla += mescla;
                else
                {
                    cel.Mescla = mescla;
                    // Vertical merge value 3 starts a merge and 1 or 2 continue it. The VMerge
                    // sprm overrides the descriptor.
                    cel.MesclaVertical = tcgVm == 3 ? MesclagemVertical.Inicio : tcgVm is 1 or 2 ? MesclagemVertical.Continua : MesclagemVertical.Nenhuma;
                    cel.AlinhamentoVertical = tcgVAlign switch { 1 => AlinhamentoVertical.Centro, 2 => AlinhamentoVertical.Base, _ => AlinhamentoVertical.Topo };
                    if (tcgBordas is { Alguma: true }) cel.Bordas = tcgBordas;
                    if (tp is not null && ci < tp.Sombras.Count) cel.Sombreamento = tp.Sombras[ci];
                    // Width runs from the left boundary to the right one, with the right index
                    // clamped to the last grid line.
                    cel.Largura = (grade[Math.Min(dir, grade.Count - 1)] - grade[esq]) / 20.0;
                    lin.Celulas.Add(cel);
                }
            }
            // Total de colunas da tabela cresce até cobrir as células mescladas da linha.
            while (lin.Celulas.Sum(c => c.Mescla) > t.Colunas.Count) t.Colunas.Add(72);
            // Columns of 72 pt are added until the grid covers the widest row span, keeping spans
            // within the column count.
            t.Linhas.Add(lin);
        }
        // Quebra de página pendente antes da tabela.
        if (m.QuebraPendente) { m.Destino.Add(new QuebraPaginaBloco()); m.QuebraPendente = false; }
        // A pending page break is placed as a block before the table, since a table has no
        // break-before property.
        m.Destino.Add(t);
    }

    private Paragrafo ConstruirParagrafo(int ini, int fim, int cpMarca, PapDoc pap, bool semMarca, Montador m)
    {
        // Paragraph properties come from the PAP, and the mark's character formatting from the CHP
        // at the mark CP.
        var par = new Paragrafo { Props = PropsParagrafoDe(pap) };
        // The mark properties are cloned because ChpEm returns a cached instance shared by other
        // runs.
        par.PropsMarca = ChpEm(cpMarca, pap.Istd).Props.Clonar();
        // Quebra de página pendente passa para este parágrafo.
        if (m.QuebraPendente) { par.Props.QuebraPaginaAntes = true; m.QuebraPendente = false; }
        var sb = new StringBuilder();
        PropsTexto? atual = null;

        // Flushes the accumulated text as one run with the current properties. Every break, tab,
        // field mark and object calls it first so item order follows the text.
        void Desc()
        {
            if (sb.Length == 0) return;
            par.Itens.Add(new Trecho(sb.ToString(), atual!.Clonar()));
            sb.Clear();
        }

        for (int k = ini; k < fim; k++)
        {
            char ch = _texto[k];
            var (chp, props) = ChpEm(k, pap.Istd);
            // Deleted characters are skipped before any field handling, so a deleted field mark
            // neither opens nor closes a field.
            if (chp.Del) continue; // trecho excluído

            // ---- Campos: início (\x13), separador (\x14) e fim (\x15) ----
            if (ch == '\x13') { Desc(); _campos.Push(new CampoDoc()); continue; }
            // At the separator, the innermost field's instruction is complete and is interpreted
            // before its result text begins.
            if (ch == '\x14')
            {
                Desc();
                if (_campos.Count > 0)
                {
                    var c = _campos.Peek(); c.Separado = true;
                    TratarInstrucao(c, par, props, false);
                }
                continue;
            }
            // Fields with no separator are interpreted at their end, with semResultado true, which
            // lets button fields show their display text.
            if (ch == '\x15')
            {
                Desc();
                if (_campos.Count > 0)
                {
                    var c = _campos.Pop();
                    // Unbalanced ends with no open field are ignored.
                    if (!c.Separado) TratarInstrucao(c, par, props, true);
                }
                continue;
            }
            // While any enclosing field is still in its instruction, the character never reaches
            // the output. It is added to the innermost instruction only when that field itself has
            // no separator yet.
            if (_campos.Count > 0)
            {
                bool emInstrucao = false, semResultado = false;
                foreach (var c in _campos)
                { if (!c.Separado) emInstrucao = true; if (c.Suprimir) semResultado = true; }
                if (emInstrucao)
                {
                    // Guarda limitada: instruções longas demais são truncadas.
                    var top = _campos.Peek();
                    // Instructions stop growing at 2000 characters.
                    if (!top.Separado && top.Instr.Length < 2000) top.Instr.Append(ch);
                    continue;
                }
                // Result text of a suppressed field (PAGE and similar) is dropped, because a Campo
                // item replaced it.
                if (semResultado) continue;
            }
            string? link = null;
            // The innermost field with a link wins, since enumerating a Stack starts at the top.
            foreach (var c in _campos) if (c.Link is not null) { link = c.Link; break; }
            if (link is not null) { props = props.Clonar(); props.Link = link; }

            // Control characters are turned into items or dropped. Only the two hyphen codes
            // continue as text.
            if (ch < 0x20 || ch == 0x7F)
            {
                switch (ch)
                {
                    case '\t': Desc(); par.Itens.Add(new Tab { Props = props.Clonar() }); continue;
                    case '\x0B': Desc(); par.Itens.Add(new QuebraLinha()); continue;
                    case '\f':
                        Desc();
                        // A page break at the very start of a paragraph becomes a break-before
                        // property instead of an item.
                        if (par.Itens.Count == 0) { par.Props.QuebraPaginaAntes = true; continue; }
                        par.Itens.Add(new QuebraPagina());
                        continue;
                    case '\x0E': Desc(); par.Itens.Add(new QuebraColuna()); continue;
                    case '\x1E': ch = '‑'; break;   // hífen protegido
                    case '\x1F': ch = '\xAD'; break; // hífen discricionário
                    // Pictures and drawings are read only when the CHP marks the character as
                    // special. Plain 0x01 or 0x08 characters are dropped.
                    case '\x01': Desc(); if (chp.Spec) Imagem(chp, par); continue; // foto-objeto
                    case '\x08': Desc(); if (chp.Spec) Desenho(k, par); continue;  // desenho (FSPA)
                    // A special 0x02 becomes a superscript number that counts up through the whole
                    // document. The note text itself is not imported.
                    case '\x02': if (chp.Spec)  // chamada de nota (o texto ficou no fluxo de notas)
                                 { _notas++; _numNota++; Desc(); var pn = props.Clonar(); pn.Posicao = PosicaoVertical.Sobrescrito; par.Itens.Add(new Trecho(_numNota.ToString(), pn)); } continue;
                    default: continue;
                }
            }
            if (chp.Spec && ch < 0x20) continue;
            // The symbol code replaces the character when the run is special or the character is
            // '('. Symbol-font or 0xF000+ codes are first mapped, and the replacement applies only
            // when the mapping gives one character.
            if (chp.SimCar != 0 && (chp.Spec || ch == '('))
            {
                string simFonte = NomeFonte(chp.SimFtc);
                var simbolo = ((char)chp.SimCar).ToString();
                simbolo = LeitoresComum.FonteSimbolo(simFonte) || chp.SimCar >= 0xF000
                    ? LeitoresComum.MapearSimbolo(simbolo, simFonte) : simbolo;
                if (simbolo.Length == 1) ch = simbolo[0];
            }
            // A new run starts only when the properties change. The reference check first takes
            // advantage of cached PropsTexto instances being shared.
            if (atual is null || (!ReferenceEquals(atual, props) && !LeitoresComum.MesmasProps(atual, props)))
            {
                Desc();
                atual = props;
            }
            sb.Append(ch);
        }
        Desc();

        // Inside tables, labels are deferred to FecharLinha so numbering follows cell order.
        // Elsewhere they are computed at once.
        if (!(pap.InTable && pap.Itap >= 1 && m.AdiarRotulos)) RotuloLista(par, pap, pap.Istd);
        else m.RotCelula.Add((par, pap));
        return par;
    }

    // ------------------------------------------------------------------ Campos e hiperligações

    private void TratarInstrucao(CampoDoc f, Paragrafo par, PropsTexto props, bool semResultado)
    {
        // The first whitespace-separated token, upper-cased, names the field.
        string instr = f.Instr.ToString().Trim();
        var tok = instr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string nome = tok.Length > 0 ? tok[0].ToUpperInvariant() : "";
        // PAGE becomes a page-number field, while NUMPAGES and SECTIONPAGES both become total
        // pages. The field is marked so its cached result is dropped.
        if (nome == "PAGE" || nome == "NUMPAGES" || nome == "SECTIONPAGES")
        {
            var p2 = props.Clonar(); p2.Link = null;
            par.Itens.Add(new Campo { Tipo = nome == "PAGE" ? TipoCampo.Pagina : TipoCampo.TotalPaginas, Props = p2 });
            // A hyperlink destination stays on the field, so result characters pick it up as their
            // link. When none is found the previous value is kept.
            f.Suprimir = true;
        }
        else if (nome == "HYPERLINK")
            f.Link = LeitoresComum.DestinoHyperlink(instr, tok) ?? f.Link;
        else if ((nome == "MACROBUTTON" || nome == "GOTOBUTTON") && semResultado && tok.Length > 2)
            par.Itens.Add(new Trecho(string.Join(" ", tok.Skip(2)), props.Clonar()));
    }

    // ------------------------------------------------------------------ Imagens

    /// <summary>Blip OfficeArt: cabeçalho (8 bytes) + UID (1 ou 2) + tag (1 byte) + dados da imagem.</summary>
    private static byte[]? DadosBlip(byte[] b, int off, int fim)
    {
        // Returns image bytes from one blip record, or null for types other than the four bitmap
        // kinds.
        if (off + 8 > fim) return null;
        // The instance is the upper 12 bits of the first word. For each type, the listed instance
        // values mean the record carries a second 16-byte UID.
        int inst = U16(b, off) >> 4;
        int tipo = U16(b, off + 2);
        long tam = U32(b, off + 4);
        // The record end is clamped to the given limit.
        long fim2 = Math.Min(fim, off + 8 + tam);
        int uids;
        switch (tipo)
        {
            case 0xF01D: case 0xF02A: uids = inst is 0x46B or 0x6E3 ? 2 : 1; break; // JPEG
            case 0xF01E: uids = inst == 0x6E1 ? 2 : 1; break; // PNG
            case 0xF01F: uids = inst == 0x7A9 ? 2 : 1; break; // DIB
            case 0xF029: uids = inst == 0x6E5 ? 2 : 1; break; // TIFF
            default: return null;
        }
        // Data starts after the 8-byte header, the UIDs and one tag byte. For example, a one-UID
        // PNG starts at off + 25.
        int d = off + 8 + 16 * uids + 1;
        if (d >= fim2) return null;
        var im = b.AsSpan(d, (int)(fim2 - d)).ToArray();
        // DIB data is wrapped as BMP. Other types are kept only when TipoImagem recognizes the
        // bytes.
        if (tipo == 0xF01F) return LeitoresComum.DibParaBmp(im);
        return LeitoresComum.TipoImagem(im) is not null ? im : null;
    }

    private static bool EhBlip(int tipo) => tipo >= 0xF018 && tipo <= 0xF117;

    /// <summary>Procura um blip bitmap (JPEG/PNG/DIB/TIFF) nos registros OfficeArt, entrando nos contêineres.</summary>
    private byte[]? ProcurarBlip(byte[] b, int off, int fim, int prof, ref bool metarquivo)
    {
        // Depth above 10 and more than 10000 records per level end the search.
        if (prof > 10) return null;
        int guarda = 0;
        while (off + 8 <= fim && guarda++ < 10_000)
        {
            ushort v = U16(b, off);
            ushort rec = (ushort)(U16(b, off + 2) & 0xFFFF);
            long len = U32(b, off + 4);
            long fimReg = Math.Min(fim, off + 8 + len);
            // Records whose low version nibble is 0xF are containers, and the search descends into
            // them.
            if ((v & 0xF) == 0xF)
            {
                var emCont = ProcurarBlip(b, off + 8, (int)fimReg, prof + 1, ref metarquivo);
                if (emCont is not null) return emCont;
            }
            else if (rec == 0xF007) // FBSE: blip embutido após o registro de 36 bytes e o nome
            {
                // An FBSE carries a 36-byte body whose byte 33 is the name length. The embedded
                // blip follows the name.
                int cbNome = U8(b, off + 8 + 33);
                int dados = off + 8 + 36 + cbNome;
                if (dados + 8 <= fimReg)
                {
                    if (DadosBlip(b, dados, (int)fimReg) is { } m1) return m1;
                    // Metafile blips set the flag so the caller can report why no image was found.
                    if (U16(b, dados + 2) is 0xF01A or 0xF01B or 0xF01C) metarquivo = true; // EMF/WMF/PICT
                }
            }
            else if (EhBlip(rec))
            {
                // Bitmap vale como imagem; metarquivo (EMF/WMF/PICT) não é suportado.
                if (DadosBlip(b, off, (int)fimReg) is { } m) return m;
                if (rec is 0xF01A or 0xF01B or 0xF01C) metarquivo = true;
            }
            // A record reaching past the limit ends the scan.
            if (off + 8 + (long)len > fim) break;
            off = (int)(off + 8 + len);
        }
        return null;
    }

    /// <summary>
    /// Imagem de um FBSE do BStore (pib começa em 1): blip embutido ou, na falta dele,
    /// o blip no offset foDelay do fluxo WordDocument.
    /// </summary>
    private byte[]? ImagemBStore(int pib)
    {
        // pib is 1-based and indexes the FBSE list in stream order.
        if (pib <= 0 || pib > _bstore.Count) return null;
        var (dados, off, tam) = _bstore[pib - 1];
        if (dados is not null) return dados;
        // Without an embedded blip, the search runs over the delayed offset in WordDocument across
        // max(8, size) + 8 bytes.
        if (off > 0 && off + 8 <= _wd.Length)
        {
            bool m = false;
            return ProcurarBlip(_wd, (int)off, (int)Math.Min(_wd.Length, off + Math.Max(8, tam) + 8), 0, ref m);
        }
        return null;
    }

    /// <summary>Imagem em linha (PICF no fluxo Data): blip após o cabeçalho, com o tamanho desejado.</summary>
    private void Imagem(ChpDoc chp, Paragrafo par)
    {
        // The PICF sits at PicLoc in the Data stream, and at least 0x44 bytes must remain there.
        var data = _dataStream;
        int pos = chp.PicLoc;
        if (data is null || pos < 0 || pos + 0x44 > data.Length)
        {
            if (chp.Ole2) Aviso("Objetos OLE incorporados foram ignorados.");
            else Aviso("Imagens sem dados (fluxo Data ausente) foram ignoradas.");
            return;
        }
        int lcb = I32(data, pos);
        // lcb is the total picture size, cbHeader the header size and mfp the mapping mode. An lcb
        // smaller than 0x44 or past the stream is replaced by the rest of the stream.
        int cbHeader = U16(data, pos + 4);
        short mfp = I16(data, pos + 6);
        if (lcb < 0x44 || (long)pos + lcb > data.Length) lcb = data.Length - pos;

        // Tamanho desejado (dxaGoal/dyaGoal, em twips) e escala (mx/my, em milésimos).
        int dxaGoal = I16(data, pos + 28), dyaGoal = I16(data, pos + 30);
        int mx = U16(data, pos + 32), my = U16(data, pos + 34);

        // O blip começa após o cabeçalho PICF (em MM_SHAPEFILE, também após o nome do arquivo).
        int blipIni = pos + Math.Max(cbHeader, 0x44);
        // In mode 0x66 a length-prefixed name sits before the blip and is skipped.
        if (mfp == 0x66) blipIni += 1 + U8(data, blipIni);
        bool wmf = false;
        byte[]? img = ProcurarBlip(data, blipIni, pos + lcb, 0, ref wmf);
        // If no blip record is found, the bytes are scanned for a PNG or JPEG signature, and
        // everything from there to the picture end is taken as the image.
        if (img is null)
            for (int i = blipIni; i + 8 < pos + lcb; i++)
                if ((data[i] == 0x89 && data[i + 1] == 'P' && data[i + 2] == 'N' && data[i + 3] == 'G') ||
                    (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF))
                { img = data.AsSpan(i, pos + lcb - i).ToArray(); break; }
        // The warning names metafiles when one was seen, otherwise an unsupported format.
        if (img is null) { Aviso(wmf ? "Imagens WMF/EMF (metarquivos) do .doc foram ignoradas." : "Imagens em formato não suportado foram ignoradas."); return; }

        // Goal size in twips times scale in thousandths, divided by 20 for points. For example,
        // 2880 at scale 500 gives 72 pt. A zero scale counts as 1000.
        double largura = dxaGoal * (mx > 0 ? mx : 1000) / 1000.0 / 20.0;
        double altura = dyaGoal * (my > 0 ? my : 1000) / 1000.0 / 20.0;
        // Zero, negative or over 14400 pt sizes fall back to the image's natural size.
        if (largura <= 0 || altura <= 0 || largura > 14400 || altura > 14400)
        {
            (largura, altura) = LeitoresComum.TamanhoNatural(img);
        }
        par.Itens.Add(new ImagemInline { Dados = img, Largura = largura, Altura = altura });
    }

    // ------------------------------------------------------------------ OfficeArt: desenhos flutuantes

    /// <summary>
    /// Tabelas de desenho: o DggInfo traz o BStore (FBSEs) e as propriedades das formas;
    /// PlcSpa ancora cada FSPA ao CP do \x08; as PLCs de caixas de texto ligam cada forma
    /// ao seu texto.
    /// </summary>
    private void LerDesenhos()
    {
        try
        {
            // The drawing group comes first, because it fills the BStore list and the per-shape
            // maps that Desenho uses with the anchors.
            var dgg = Tabela(IxDggInfo);
            if (dgg is not null) LerDgg(dgg, 0, dgg.Length, 0);
            LerSpa(IxPlcSpaMom, _fspaMain);
            LerSpa(IxPlcSpaHdr, _fspaHdr);
            // Textbox text follows the main text, footnotes, headers, annotations and endnotes,
            // and header textboxes follow the main textboxes.
            int baseTxbx = _ccpText + _ccpFtn + _ccpHdd + _ccpAtn + _ccpEdn;
            LerTxbx(0x38, baseTxbx, _ccpTxbx);
            LerTxbx(0x3A, baseTxbx + _ccpTxbx, _ccpHdrTxbx);
        }
        catch (Exception)
        {
            Aviso("Dados de desenho (OfficeArt) corrompidos foram ignorados.");
        }
    }

    /// <summary>
    /// Caixas de texto: cada FTXBXS da PLC liga um intervalo de texto (relativo à base
    /// do story) ao spid da forma.
    /// </summary>
    private void LerTxbx(int indice, int baseCp, int ccp)
    {
        var plc = Tabela(indice);
        // Holds n+1 CPs and n 22-byte records, so n = (size - 4) / 26. For example, 56 bytes give
        // 2 entries.
        if (plc is null || ccp <= 0 || plc.Length < 30) return;
        int n = (plc.Length - 4) / 26;
        for (int k = 0; k < n; k++)
        {
            int ini = I32(plc, k * 4), fim = I32(plc, (k + 1) * 4);
            // The shape id sits at +14 of each 22-byte record.
            int spid = I32(plc, (n + 1) * 4 + k * 22 + 14);
            if (ini < 0 || fim <= ini || fim > ccp) continue;
            // Ranges are relative to the story start and must end within its length. The first
            // range listed for a shape wins.
            _txbxPorSpid.TryAdd(spid, (baseCp + ini, baseCp + fim));
        }
    }

    private void LerDgg(byte[] b, int off, int fim, int prof)
    {
        // Recursion stops past depth 12, and each level reads at most 100000 records.
        if (prof > 12) return;
        int guarda = 0;
        while (off + 8 <= fim && guarda++ < 100_000)
        {
            ushort v = U16(b, off);
            ushort rec = (ushort)(U16(b, off + 2) & 0xFFFF);
            long len = U32(b, off + 4);
            long fimReg = Math.Min(fim, off + 8 + len);
            if (rec == 0xF007) // FBSE do BStore
            {
                // From the FBSE body: size at +20, delayed offset at +28, name length at +33. Its
                // position in _bstore is the pib minus one.
                int cbFbse = U8(b, off + 8 + 33);
                long foDelay = U32(b, off + 8 + 28);
                int tam = I32(b, off + 8 + 20);
                int d = off + 8 + 36 + cbFbse;
                byte[]? dados = d + 8 <= fimReg ? DadosBlip(b, d, (int)fimReg) : null;
                _bstore.Add((dados, foDelay, tam));
            }
            else if (rec == 0xF004) // SpContainer: FSP (spid) e propriedades da forma
            {
                // Values stay -1 when a shape does not set them, and Desenho treats negative
                // positions as absent.
                int spid = -1, pib = -1, posH = -1, posRelH = -1, posV = -1, posRelV = -1;
                int i = off + 8;
                int gi = 0;
                while (i + 8 <= fimReg && gi++ < 1000)
                {
                    ushort tIns = U16(b, i + 2);
                    long len2 = U32(b, i + 4);
                    if (tIns == 0xF00A) spid = I32(b, i + 8); // FSP
                    else if (tIns is 0xF00B or 0xF121 or 0xF122) // OPT, SecondaryOPT, TertiaryOPT
                    {
                        // The instance field counts 6-byte properties: a 2-byte id whose low 14
                        // bits are kept, then a 4-byte value.
                        int cins = U16(b, i) >> 4;
                        for (int k = 0; k < cins && i + 8 + k * 6 + 6 <= fimReg; k++)
                        {
                            int prop = U16(b, i + 8 + k * 6) & 0x3FFF;
                            int val = I32(b, i + 8 + k * 6 + 2);
                            switch (prop)
                            {
                                case 0x104: pib = val; break;     // pib
                                case 0x38F: posH = val; break;    // posH
                                case 0x390: posRelH = val; break; // posRelH
                                case 0x391: posV = val; break;    // posV
                                case 0x392: posRelV = val; break; // posRelV
                            }
                        }
                    }
                    else if ((U16(b, i) & 0xF) == 0xF)
                        LerDgg(b, i, (int)Math.Min(fimReg, i + 8 + len2), prof + 1);
                    i = (int)Math.Min(fimReg, i + 8 + len2);
                }
                // A shape is linked to an image only for a positive pib. Position data is kept for
                // every shape with an id.
                if (spid >= 0 && pib > 0) _pibPorSpid[spid] = pib;
                if (spid >= 0) _posPorSpid[spid] = (posH, posRelH, posV, posRelV);
            }
            else if ((v & 0xF) == 0xF)
                LerDgg(b, off + 8, (int)fimReg, prof + 1);
            // Moves to the end of the record, clamped to the limit.
            off = (int)fimReg;
            // At the top level, one stray byte before a record of type 0xF002 is skipped.
            if (prof == 0 && off < fim && off + 9 <= fim && // byte de preenchimento entre registros de topo
                U16(b, off + 3) == 0xF002 && b[off] <= 1) off++;
        }
    }

    private void LerSpa(int indice, Dictionary<int, (int Spid, int Esq, int Topo, int Dir, int Base, int Flags)> destino)
    {
        var plc = Tabela(indice);
        if (plc is null || plc.Length < 30) return;
        // Holds n+1 CPs and n 26-byte records, so one anchor needs 34 bytes. The key is the anchor
        // CP, and a later duplicate replaces an earlier one.
        int n = (plc.Length - 4) / 30;
        for (int k = 0; k < n; k++)
        {
            int cp = I32(plc, k * 4);
            int d = (n + 1) * 4 + k * 26;
            // Each record holds shape id, left, top, right and bottom as 4-byte values, then a
            // flags word at +20.
            destino[cp] = (I32(plc, d), I32(plc, d + 4), I32(plc, d + 8), I32(plc, d + 12), I32(plc, d + 16), U16(plc, d + 20));
        }
    }

    /// <summary>
    /// Forma flutuante ancorada no \x08: imagem do BStore ou, na falta dela, o texto da
    /// caixa de texto ligada à forma.
    /// </summary>
    private void Desenho(int cp, Paragrafo par)
    {
        (int Spid, int Esq, int Topo, int Dir, int Base, int Flags) sp;
        // Main-text anchors use main-text CPs. Any other CP is made relative to the header story
        // and looked up among the header anchors.
        if (cp < _ccpText) { if (!_fspaMain.TryGetValue(cp, out sp)) { Aviso("Objetos de desenho sem âncora foram ignorados."); return; } }
        else
        {
            int cpHdr = cp - _ccpText - _ccpFtn;
            if (!_fspaHdr.TryGetValue(cpHdr, out sp)) { Aviso("Objetos de desenho sem âncora foram ignorados."); return; }
        }
        byte[]? img = null;
        List<Bloco>? corpo = null;
        // An image from the BStore is preferred, and textbox text is used only when no image was
        // decoded.
        if (_pibPorSpid.TryGetValue(sp.Spid, out int pib))
        {
            img = ImagemBStore(pib);
            if (img is null) Aviso("Imagens flutuantes em formato não suportado foram ignoradas.");
        }
        // The textbox story is built through Historia with nesting capped at 3, and the depth
        // counter is restored even if building fails.
        if (img is null && _txbxPorSpid.TryGetValue(sp.Spid, out var txbx) && txbx.Fim <= _texto.Length && _profCaixa < 3)
        { _profCaixa++; try { corpo = Historia(txbx.Ini, txbx.Fim); } finally { _profCaixa--; } }
        if (img is null && corpo is null) { Aviso("Formas de desenho flutuantes sem imagem ou texto foram ignoradas."); return; }

        // From the anchor flags: bits 1-2 horizontal reference, bits 3-4 vertical reference, bits
        // 5-8 wrap kind.
        int refH = sp.Flags >> 1 & 3, refV = sp.Flags >> 3 & 3, wr = sp.Flags >> 5 & 0x0F;
        bool abaixo = (sp.Flags & 0x4000) != 0; // fBelowText
        // The rectangle is in twips and is converted to points, with width and height at least 1
        // pt.
        var f = new Flutuante
        {
            Imagem = img, Conteudo = corpo,
            X = sp.Esq / 20.0, Y = sp.Topo / 20.0, Largura = Math.Max(1, (sp.Dir - sp.Esq) / 20.0), Altura = Math.Max(1, (sp.Base - sp.Topo) / 20.0),
            RefX = refH == 1 ? ReferenciaHorizontal.Margem : refH == 0 ? ReferenciaHorizontal.Pagina : ReferenciaHorizontal.Coluna,
            RefY = refV == 1 ? ReferenciaVertical.Margem : refV == 0 ? ReferenciaVertical.Pagina : ReferenciaVertical.Paragrafo,
            // wr = 3: sem quebra de texto (a forma fica sobre ou atrás do texto)
            AtrasDoTexto = wr == 3 && abaixo,
            EmpurraTexto = wr != 3,
        };
        // Shape position properties, when set, replace the anchor's references. Their codes map
        // differently: 0 means margin here but page in the anchor flags.
        if (_posPorSpid.TryGetValue(sp.Spid, out var pos))
        {
            if (pos.PosRelH >= 0) f.RefX = pos.PosRelH switch { 0 => ReferenciaHorizontal.Margem, 1 => ReferenciaHorizontal.Pagina, _ => ReferenciaHorizontal.Coluna };
            if (pos.PosRelV >= 0) f.RefY = pos.PosRelV switch { 0 => ReferenciaVertical.Margem, 1 => ReferenciaVertical.Pagina, _ => ReferenciaVertical.Paragrafo };
            // Alignment codes become left, center, right, top or bottom strings, and unknown codes
            // leave it null.
            f.AlinhamentoX = pos.PosH switch { 1 or 4 => "left", 2 => "center", 3 or 5 => "right", _ => null };
            f.AlinhamentoY = pos.PosV switch { 1 => "top", 2 => "center", 3 => "bottom", _ => null };
        }
        par.Flutuantes.Add(f);
    }

    // ------------------------------------------------------------------ Tipos auxiliares

    private sealed class EstiloDoc
    {
        /// <summary>
        /// Index of the base style, or 4095 when there is none.
        /// </summary>
        public int Stk;            // tipo de estilo (1 parágrafo, 2 caractere, 3 tabela, 4 lista)
        public byte[]? Papx;       // grpprl de estilo de parágrafo
        /// <summary>
        /// istd read from the start of the paragraph block.
        /// </summary>
        public int IstdPapx;
        public byte[]? Chpx;       // grpprl de estilo de caractere
        public int Base = 4095;
        public string Nome = "";
    }

    /// <summary>Definição de um nível de lista (LVL): contador, formato e textos de exibição.</summary>
    private sealed class NivelDoc
    {
        /// <summary>
        /// Counter value for the first item, and the value restored whenever the level restarts.
        /// </summary>
        public int Inicio = 1;
        public int Nfc;               // 0 decimal, 1/2 romanos, 3/4 letras, 22 com zero, 23 marcador
        public int Seguir;            // 0=tab 1=espaço 2=nada
        public bool Legal, NaoReiniciar;
        public string Texto = "";     // \x00-\x08 marcam o número de cada nível
        /// <summary>
        /// Level sprms: AplicarPapNivel applies the paragraph ones and RotuloLista uses the
        /// character ones for the label.
        /// </summary>
        public byte[]? Papx;
        public byte[]? Chpx;
    }

    private sealed class ListaDoc
    {
        /// <summary>
        /// Identifier that list overrides refer to and that keys the shared counters.
        /// </summary>
        public int Lsid;
        public NivelDoc?[] Niveis = Array.Empty<NivelDoc?>(); // 9 posições (lista simples: 1)
    }

    private sealed class SecDoc
    {
        /// <summary>
        /// Section range in main-text CPs, made contiguous by LerSecoes.
        /// </summary>
        public int CpIni, CpFim;
        /// <summary>
        /// Defaults in twips when the section properties do not set them: a 612 x 792 pt page, with
        /// 90 pt side and 72 pt top and bottom margins.
        /// </summary>
        public int W = 12240, H = 15840, ML = 1800, MR = 1800, MT = 1440, MB = 1440;
        public int HdrTop = 720, HdrBottom = 720;
        public int Bkc = 2; // 0 = contínua, 1 = coluna, 2 = nova página, 3 = página par, 4 = página ímpar
        public bool TituloPg;
        /// <summary>
        /// When set, NumeroInicial of the section is PgnStart.
        /// </summary>
        public bool Restart;
        public int PgnStart = 1;
    }

    private sealed class Montador
    {
        /// <summary>
        /// True while rows are collected. Processar closes the table when a paragraph outside it
        /// arrives.
        /// </summary>
        public bool EmTabela;
        public bool QuebraPendente;
        /// <summary>
        /// Blocks outside tables, in order. Linhas holds finished rows of the open table, CelsLinha
        /// the cells of the current row and Celula the blocks of the current cell.
        /// </summary>
        public List<Bloco> Destino = new();
        public List<(List<CelulaTabela> Celulas, TapDoc? Tap)> Linhas = new();
        public List<CelulaTabela> CelsLinha = new();
        public List<Bloco> Celula = new();

        // Rótulos de listas dentro de tabelas: coletados e aplicados em ordem de leitura,
        // linha a linha (as células de uma linha são processadas antes da marca de fim de linha).
        public bool AdiarRotulos = true;
        /// <summary>
        /// Deferred labels of the current cell and of the current row, indexed by cell in the same
        /// order as CelsLinha.
        /// </summary>
        public List<(Paragrafo Par, PapDoc Pap)> RotCelula = new();
        public List<List<(Paragrafo Par, PapDoc Pap)>> RotLinha = new();
    }

    private sealed class CampoDoc
    {
        public bool Separado;   // passado o \x14 (texto é o resultado em cache)
        public bool Suprimir;   // PAGE/NUMPAGES: resultado omitido na importação
        /// <summary>
        /// Hyperlink destination set when the instruction is read. Result characters inherit it.
        /// </summary>
        public string? Link;
        /// <summary>
        /// Instruction text collected up to 2000 characters, read when the separator or end
        /// arrives.
        /// </summary>
        public StringBuilder Instr = new();
    }

    private struct Corrida
    {
        /// <summary>
        /// Byte range [FcIni, FcFim) in WordDocument covered by the run.
        /// </summary>
        public long FcIni;
        public long FcFim;
        /// <summary>
        /// The whole 512-byte page, shared by every run of that page. Off and Len give this run's
        /// grpprl inside it.
        /// </summary>
        public byte[]? Buf;
        public int Off;
        public int Len;
        /// <summary>
        /// Paragraph style of PAPX runs, 0 for character runs and unreadable PAPXs.
        /// </summary>
        public int Istd;
    }

    private struct Peca
    {
        public int CpIni;
        public int CpFim;
        /// <summary>
        /// WordDocument byte offset of the piece's first character. For compressed pieces it is
        /// already halved.
        /// </summary>
        public long Fc;
        public bool Comp;
        /// <summary>
        /// Piece modifier. When the low bit is set, prm &gt;&gt; 1 selects a Prc grpprl.
        /// </summary>
        public ushort Prm;
    }
}
