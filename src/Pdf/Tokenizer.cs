using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Talvibex.Core.Pdf;

// Fonte de bytes do documento — array ou arquivo.
internal abstract class ByteSource
{
    public abstract long Length { get; }
    // Byte na posição; -1 fora dos limites.
    public abstract int this[long pos] { get; }
    public abstract int Read(long pos, byte[] buffer, int offset, int count);
}

// Bytes em memória (array inteiro ou recorte dele).
internal sealed class ArraySource : ByteSource
{
    private readonly byte[] _d;
    private readonly int _ini, _len;

    public ArraySource(byte[] d) : this(d, 0, d.Length) { }

    public ArraySource(byte[] d, int ini, int len)
    {
        _d = d; _ini = ini; _len = len;
    }

    public override long Length => _len;

    /// <summary>
    /// Out-of-range positions return −1 rather than throwing, so scanners can treat −1 as end of
    /// data.
    /// </summary>
    public override int this[long pos] => pos is < 0 || pos >= _len ? -1 : _d[_ini + pos];

    public override int Read(long pos, byte[] buffer, int offset, int count)
    {
        if (pos < 0 || pos >= _len) return 0;
        // Reads are clipped to the end of the slice, so the return value may be less than count.
        int n = (int)Math.Min(count, _len - pos);
        Buffer.BlockCopy(_d, (int)(_ini + pos), buffer, offset, n);
        return n;
    }
}

// Arquivo com cache de blocos (64 KB); MaxBlocos=32 limita a memória do cache em ~2 MB.
// Evicção é LRU por contador monotônico, incrementado a cada carga ou hit de bloco.
// Leituras do Stream ficam sob `lock (_trava)`.
internal sealed class FileSource : ByteSource, IDisposable
{
    private const int TamBloco = 1 << 16;   // 64 KB
    private const int MaxBlocos = 32;

    private readonly Stream _s;
    private readonly bool _manter;
    private readonly long _len;
    /// <summary>
    /// −1 with an empty _blk makes the first index always miss the fast path.
    /// </summary>
    private long _base = -1;                 // início do bloco corrente no arquivo
    private byte[] _blk = Array.Empty<byte>();
    private int _blkLen;
    // Cache de blocos: (bloco alinhado → (dados, tamanho, último uso)). O limite de 32
    // blocos (~2 MB) é imposto em Carregar.
    private readonly Dictionary<long, (byte[] dados, int len, long tick)> _cache = new();
    private long _relogio;
    private readonly object _trava = new();

    public FileSource(Stream s, bool leaveOpen)
    {
        if (!s.CanSeek || !s.CanRead) throw new PdfException("O fluxo do PDF precisa permitir leitura e posicionamento.");
        _s = s; _manter = leaveOpen; _len = s.Length;
    }

    public override long Length => _len;

    // Trava que protege o acesso ao Stream subjacente.
    public object Trava => _trava;

    public override int this[long pos]
    {
        get
        {
            long off = pos - _base;
            // fast path: bloco atual cobre a posição
            if ((ulong)off < (uint)_blkLen) return _blk[off];
            // The unsigned cast turns a negative pos into a huge value, so it also returns −1.
            if ((ulong)pos >= (ulong)_len) return -1;
            Carregar(pos);
            off = pos - _base;
            return (ulong)off < (uint)_blkLen ? _blk[off] : -1;
        }
    }

    // Localiza o bloco que contém pos: hit no cache torna-o o bloco corrente sem ler o
    // arquivo; miss lê o bloco (reaproveitando o buffer do menos usado se o cache está cheio).
    private void Carregar(long pos)
    {
        // Rounds down to a 64 KB boundary. For example, pos 70000 gives block start 65536.
        long b = pos / TamBloco * TamBloco;
        lock (_trava)
        {
            if (_cache.TryGetValue(b, out var e))
            {
                // A hit refreshes the tick, so recently used blocks survive eviction.
                _cache[b] = (e.dados, e.len, ++_relogio);
                _base = b; _blk = e.dados; _blkLen = e.len;
                return;
            }
            byte[] dados;
            if (_cache.Count >= MaxBlocos)
            {
                long velho = -1, menorTick = long.MaxValue;
                // Linear scan for the smallest tick; with at most 32 entries this stays cheap.
                foreach (var kv in _cache) if (kv.Value.tick < menorTick) { menorTick = kv.Value.tick; velho = kv.Key; }
                // The evicted block's array is reused, so memory stays at about 32 × 64 KB.
                dados = _cache[velho].dados; _cache.Remove(velho);
            }
            else dados = new byte[TamBloco];
            _s.Position = b;
            int tot = 0;
            // Stream.Read may return fewer bytes than asked, so the loop fills the block until end
            // of file.
            while (tot < TamBloco)
            {
                int n = _s.Read(dados, tot, TamBloco - tot);
                if (n <= 0) break;
                tot += n;
            }
            // The last block of the file is stored with its real length, which may be under 64 KB.
            _cache[b] = (dados, tot, ++_relogio);
            _base = b; _blk = dados; _blkLen = tot;
        }
    }

    // Lê até `count` bytes a partir de `pos` com um único seek; leituras pequenas
    // (<= 4 KB) passam pelo cache de blocos.
    public override int Read(long pos, byte[] buffer, int offset, int count)
    {
        if (pos < 0 || pos >= _len) return 0;
        count = (int)Math.Min(count, _len - pos);
        // Small reads go byte by byte through the indexer, which can evict and replace the current
        // block.
        if (count <= 4096)
        {
            for (int i = 0; i < count; i++) buffer[offset + i] = (byte)this[pos + i];
            return count;
        }
        lock (_trava)
        {
            // Large reads bypass the cache and leave the current block and the cache unchanged.
            _s.Position = pos;
            int tot = 0;
            while (tot < count)
            {
                int n = _s.Read(buffer, offset + tot, count - tot);
                if (n <= 0) break;
                tot += n;
            }
            return tot;
        }
    }

    /// <summary>
    /// The stream is disposed only when the source owns it (leaveOpen false).
    /// </summary>
    public void Dispose() { if (!_manter) _s.Dispose(); }
}


internal struct Token
{
    public TokKind Kind;
    public long Int;
    public double Real;
    public byte[]? Bytes;     // String (bytes crus) e Name (valor decodificado)
    public string? Text;      // Keyword e Name
    public long Pos;          // início

    public bool IsKeyword(string k) => Kind == TokKind.Keyword && Text == k;
    public override string ToString() => $"{Kind}:{(Text ?? Int.ToString())}";
}
