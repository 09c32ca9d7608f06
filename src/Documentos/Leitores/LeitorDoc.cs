using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>
/// Contêiner OLE2/Compound File (CFB). O .doc binário guarda tudo num depósito de setores:
/// uma FAT indexa as cadeias de setores, e o flag <c>fWhichTblStm</c> do FIB aponta o fluxo
/// da tabela de caracteres — <c>0Table</c> ou <c>1Table</c>.
/// </summary>
internal sealed class CompoundFile
{
    private const uint FimCadeia = 0xFFFFFFFE, Livre = 0xFFFFFFFF, SetorFat = 0xFFFFFFFD, SetorDifat = 0xFFFFFFFC;
    private readonly byte[] _d;
    private readonly int _tamSetor, _tamMini;
    private readonly uint _corteMini;
    private readonly uint[] _fat;
    private uint[] _miniFat = Array.Empty<uint>();
    private byte[] _miniStream = Array.Empty<byte>();
    private readonly List<Entrada> _entradas = new();

    /// <summary>Fluxos achados por percurso da árvore de diretório;
    /// dedupe case-insensitive — "0table"/"0Table" e "1table"/"1Table" são o mesmo.</summary>
    private readonly Dictionary<string, Entrada> _fluxosRaiz = new(StringComparer.OrdinalIgnoreCase);

    public static bool Assinatura(ReadOnlySpan<byte> d) =>
        d.Length >= 8 && d[0] == 0xD0 && d[1] == 0xCF && d[2] == 0x11 && d[3] == 0xE0
        && d[4] == 0xA1 && d[5] == 0xB1 && d[6] == 0x1A && d[7] == 0xE1;

    public CompoundFile(byte[] dados)
    {
        _d = dados;
        if (dados.Length < 512 || !Assinatura(dados))
            throw LeitoresComum.Erro("Arquivo não é um documento OLE2 (Compound File) válido.", null);

        ushort expoente = U16(30), expoenteMini = U16(32);
        if (expoente is not 9 and not 12) throw LeitoresComum.Erro("Compound File com tamanho de setor inválido.", null);
        // Any other mini sector exponent in the header is replaced by 6, so mini sectors are
        // always 64 bytes.
        if (expoenteMini != 6) expoenteMini = 6;                       // [MS-CFB] §2.2: Mini Sector Shift = 6
        _tamSetor = 1 << expoente; _tamMini = 1 << expoenteMini;
        uint numFat = U32(44), primDir = U32(48), primMiniFat = U32(60), numMiniFat = U32(64),
             primDifat = U32(68), numDifat = U32(72);
        // A cutoff of zero or above 1 MiB is treated as implausible and replaced by 4096.
        _corteMini = U32(56); if (_corteMini == 0 || _corteMini > 1u << 20) _corteMini = 4096;

        // Lista de setores da FAT: 109 DIFAT no cabeçalho + cadeia DIFAT quando há mais.
        long maxSetor = (dados.Length - _tamSetor) / _tamSetor + 1;
        var fatSetores = new List<uint>();
        // The header holds at most 109 FAT sector numbers, starting at byte 76; a free or
        // end-of-chain slot ends the list early.
        for (int i = 0; i < 109 && fatSetores.Count < numFat; i++)
        {
            uint s = U32(76 + i * 4);
            if (s == Livre || s == FimCadeia) break;
            fatSetores.Add(s);
        }
        uint difat = primDifat;
        var lidos = new HashSet<uint>();
        // With 512-byte sectors each DIFAT sector gives 127 FAT sector numbers, and its 128th slot
        // links to the next DIFAT sector.
        int porDifat = _tamSetor / 4 - 1;                              // último slot aponta o próximo setor DIFAT
        // The DIFAT walk stops on a repeated sector and after the declared DIFAT count plus one,
        // so a looping chain cannot run forever.
        while (difat != FimCadeia && difat != Livre && fatSetores.Count < numFat
               && lidos.Add(difat) && lidos.Count <= Math.Max(numDifat, 1u) + 1)
        {
            long o = Deslocamento(difat);
            if (o < 0) break;                                          // DIFAT fora do arquivo: corrompido
            for (int i = 0; i < porDifat && fatSetores.Count < numFat; i++)
            {
                uint s = BinaryPrimitives.ReadUInt32LittleEndian(_d.AsSpan((int)o + i * 4));
                if (s != Livre && s != FimCadeia) fatSetores.Add(s);
            }
            difat = BinaryPrimitives.ReadUInt32LittleEndian(_d.AsSpan((int)o + porDifat * 4));
        }
        if (fatSetores.Count == 0) throw LeitoresComum.Erro("Compound File sem tabela FAT.", null);

        // FAT: cada setor FAT contribui `_tamSetor/4` entradas, na ordem da lista;
        // setor FAT fora do arquivo vira entradas livres.
        var fat = new List<uint>(fatSetores.Count * (_tamSetor / 4));
        foreach (uint setorFat in fatSetores)
        {
            long o = Deslocamento(setorFat);
            if (o < 0) { for (int i = 0; i < _tamSetor / 4; i++) fat.Add(Livre); continue; }
            for (int i = 0; i < _tamSetor / 4; i++)
                fat.Add(BinaryPrimitives.ReadUInt32LittleEndian(_d.AsSpan((int)o + i * 4)));
            // Stops reading FAT sectors once the table already has more entries than the file can
            // hold sectors plus one sector's worth, so a huge declared FAT count cannot grow the
            // list without bound.
            if (fat.Count > maxSetor + _tamSetor) break;               // entries demais: FAT implausível
        }
        _fat = fat.ToArray();

        // Diretório: 128 bytes por entrada.
        byte[] dir = LerCadeia(primDir, -1);
        // Entries are read only while a whole 128-byte record remains, and at most 100,000 of
        // them, whatever the chain length.
        for (int p = 0; p + 128 <= dir.Length && p / 128 < 100_000; p += 128)
        {
            var s = dir.AsSpan(p, 128);
            int tamNome = BinaryPrimitives.ReadUInt16LittleEndian(s[64..]);
            // The name field is 64 bytes of UTF-16; the declared length counts bytes including the
            // terminating NUL, so 12 means five characters.
            tamNome = Math.Clamp(tamNome, 0, 64);
            string nome = tamNome >= 2
                ? Encoding.Unicode.GetString(s[..(tamNome - 2)])        // exclui o terminador NUL
                : "";
            var e = new Entrada
            {
                Nome = nome, Tipo = s[66], Esq = BinaryPrimitives.ReadUInt32LittleEndian(s[68..]),
                Dir = BinaryPrimitives.ReadUInt32LittleEndian(s[72..]),
                Filho = BinaryPrimitives.ReadUInt32LittleEndian(s[76..]),
                Inicio = BinaryPrimitives.ReadUInt32LittleEndian(s[116..]),
                Tamanho = U16(26) == 3 ? BinaryPrimitives.ReadUInt32LittleEndian(s[120..])   // v3: só 32 bits
                                       : (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(s[120..]), long.MaxValue),
                Indice = p / 128
            };
            _entradas.Add(e);
        }
        // Entry 0 must be the root (type 5), because its chain is the mini-stream and its child is
        // the top of the tree.
        if (_entradas.Count == 0 || _entradas[0].Tipo != 5)
            throw LeitoresComum.Erro("Compound File sem entrada raiz.", null);
        var raiz = _entradas[0];
        if (raiz.Tamanho > 0 && raiz.Inicio != FimCadeia)
            _miniStream = LerCadeia(raiz.Inicio, raiz.Tamanho);

        // MiniFAT para fluxos < corte.
        if (numMiniFat > 0 && primMiniFat != FimCadeia)
        {
            byte[] mf = LerCadeia(primMiniFat, -1);
            _miniFat = new uint[mf.Length / 4];
            for (int i = 0; i < _miniFat.Length; i++) _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(mf.AsSpan(i * 4));
        }

        // Percurso da árvore de diretório [MS-CFB] §2.6.4: os fluxos ficam acessíveis
        // pelos irmãos esquerdo/direito a partir do filho da raiz.
        var pilha = new Stack<uint>();
        var visitadas = new HashSet<uint>();
        if (raiz.Filho < _entradas.Count) pilha.Push(raiz.Filho);  // o Filho da raiz é o topo da BST de irmãos
        while (pilha.Count > 0)
        {
            uint ind = pilha.Pop();
            if (ind >= _entradas.Count || !visitadas.Add(ind)) continue;  // ciclo/aresta malformado: visita única
            var e = _entradas[(int)ind];
            // Only storages (1) and streams (2) are kept; on a name collision the first entry
            // found wins.
            if ((e.Tipo == 2 || e.Tipo == 1) && !_fluxosRaiz.ContainsKey(e.Nome))
                _fluxosRaiz[e.Nome] = e;
            if (e.Esq < _entradas.Count) pilha.Push(e.Esq);
            if (e.Dir < _entradas.Count) pilha.Push(e.Dir);
        }
    }

    private ushort U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(_d.AsSpan(o));
    private uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(_d.AsSpan(o));

    /// Deslocamento de um setor; <c>-1</c> quando inexistente no arquivo.
    private long Deslocamento(uint setor)
    {
        // Sector 0 starts right after the 512-byte header, so sector n sits at (n + 1) * sector
        // size; with 512-byte sectors, sector 3 starts at byte 2048.
        long o = (setor + 1L) * _tamSetor;
        // Values from 0xFFFFFFFA upward are reserved markers, never sector numbers, so they map to
        // -1 like a sector past the end of the file.
        if (setor >= 0xFFFFFFFAu || o + _tamSetor > _d.Length) return -1;
        return o;
    }

    /// Lê a cadeia de setores regulares a partir de `inicio` (tamanho < 0 = até o fim da cadeia).
    private byte[] LerCadeia(uint inicio, long tamanho)
    {
        long limite = tamanho >= 0 ? tamanho : long.MaxValue;
        // Even an explicit length is capped at the file size, so a forged size cannot make the
        // buffer grow past the input.
        if (tamanho > _d.Length) limite = _d.Length;                   // nunca mais que o próprio arquivo
        using var ms = new MemoryStream();
        uint s = inicio;
        var visitados = new HashSet<uint>();                           // FAT corrompida com ciclo: corte cedo
        while (s != FimCadeia && s != Livre && ms.Length < limite)
        {
            if (s >= _fat.Length || !visitados.Add(s)) break;
            long o = Deslocamento(s);
            if (o < 0)
            {
                // Cadeia que termina na parte parcial do último setor.
                long aberto = (s + 1L) * _tamSetor;
                if (aberto < _d.Length) ms.Write(_d, (int)aberto, (int)Math.Min(_d.Length - aberto, limite - ms.Length));
                break;
            }
            ms.Write(_d, (int)o, (int)Math.Min(_tamSetor, limite - ms.Length));
            s = _fat[(int)s];
            // A chain that links into a FAT or DIFAT sector marker is malformed and reading stops
            // there.
            if (s == SetorFat || s == SetorDifat) break;               // cadeia malformada
        }
        return ms.ToArray();
    }

    /// Lê um fluxo mini-FAT (cadeia dentro do mini-stream da raiz).
    private byte[] LerMini(uint inicio, long tamanho)
    {
        using var ms = new MemoryStream();
        uint s = inicio;
        var visitados = new HashSet<uint>();
        while (s != FimCadeia && s != Livre && ms.Length < tamanho)
        {
            // A mini sector outside the MiniFAT or already visited ends the read, which bounds
            // loops in a corrupt MiniFAT.
            if (s >= _miniFat.Length || !visitados.Add(s)) break;
            long o = (long)s * _tamMini;
            if (o + _tamMini > _miniStream.Length)
            {
                if (o >= _miniStream.Length) break;
                ms.Write(_miniStream, (int)o, (int)Math.Min(_miniStream.Length - o, tamanho - ms.Length));
                break;
            }
            ms.Write(_miniStream, (int)o, (int)Math.Min(_tamMini, tamanho - ms.Length));
            s = _miniFat[(int)s];
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Storages are also kept in the map, but only type 2 counts as an existing stream.
    /// </summary>
    public bool Existe(string nome) => _fluxosRaiz.TryGetValue(nome, out var e) && e.Tipo == 2;

    /// Nomes dos fluxos alcançáveis pela árvore de diretório — os mesmos que `Ler`/`Existe`
    /// conseguem recuperar.
    public IEnumerable<string> Nomes => _fluxosRaiz.Keys;

    public byte[]? Ler(string nome)
    {
        if (!_fluxosRaiz.TryGetValue(nome, out var e) || e.Tipo != 2) return null;
        // A zero or negative declared size yields an empty array, while null means the stream is
        // absent.
        if (e.Tamanho <= 0) return Array.Empty<byte>();
        long t = Math.Min(e.Tamanho, _d.Length);                       // fluxo declarado nunca maior que o arquivo
        // Size alone picks the store: a stream at or above the cutoff lives in regular sectors, a
        // smaller one in the mini-stream of the root entry.
        return e.Tamanho >= _corteMini ? LerCadeia(e.Inicio, t) : LerMini(e.Inicio, t);
    }

    public sealed class Entrada
    {
        public string Nome = ""; public byte Tipo; public uint Esq, Dir, Filho, Inicio; public long Tamanho; public int Indice;
    }
}

/// <summary>
/// Leitor de .doc (Word 6/95 e 97-2003). Arquivos .doc que na verdade são RTF ou ODT são
/// repassados ao leitor correspondente; DOCX e formatos do Word 1.x/2.0/DOS são recusados.
/// </summary>
public static class LeitorDoc
{
    public static DocumentoFluxo Ler(string caminho) { using var fs = File.OpenRead(caminho); return Ler(fs); }

    public static DocumentoFluxo Ler(Stream s)
    {
        // Input is read whole, bounded at 1 GiB, because the sector walk needs random access to
        // the bytes.
        byte[] dados = LeitoresComum.LerTudo(s, 1L << 30);
        // Tolera BOM/espaços antes da assinatura RTF.
        int p = 0;
        while (p < dados.Length && p < 16 && dados[p] is 9 or 10 or 13 or 32 or 0xEF or 0xBB or 0xBF) p++;
        if (dados.Length - p >= 5 && dados[p] == '{' && dados[p + 1] == '\\' && dados[p + 2] == 'r' && dados[p + 3] == 't' && dados[p + 4] == 'f')
            return LeitorRtf.Ler(new MemoryStream(dados));              // .doc que é RTF cai aqui
        // "PK" marks a ZIP archive; the text "opendocument" within the first 200 bytes is taken as
        // the ODT sign.
        if (dados.Length >= 4 && dados[0] == 0x50 && dados[1] == 0x4B)
        {
            // ZIP: ODT em .doc ou DOCX renomeado
            string cabec = Encoding.ASCII.GetString(dados, 0, Math.Min(dados.Length, 200));
            if (cabec.Contains("opendocument")) return LeitorOdt.Ler(new MemoryStream(dados));
            throw LeitoresComum.NaoSuportado("O arquivo é um documento DOCX (Office Open XML), não .doc binário.");
        }
        // These leading byte pairs are refused before the compound-file parse is tried.
        if (dados.Length >= 2 && ((dados[0] == 0xDB && dados[1] == 0xA5) || dados[0] == 0x31 && dados[1] == 0xBE || dados[0] == 0x9B && dados[1] == 0xA5))
            throw LeitoresComum.NaoSuportado("Documento do Word 1.x/2.0 ou Word para DOS não é suportado.");
        return LeitoresComum.Proteger("DOC", () => new ConversorDoc(dados).Converter());
    }
}
