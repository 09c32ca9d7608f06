/*
 * Rewrites a PDF in full. WriteAll numbers each non-null slot of the list from 1, writes the
 * header, passes every object to WriteObject and ends with Finish. Streams are written in place
 * with a direct or later indirect /Length, and unfiltered ones are Flate-compressed when that
 * shrinks them; other objects are written plainly or, with object streams on, batched and packed
 * into Flate object streams. Every write advances _pos, and _entradas collects each number's entry
 * type and position, which Finish turns into a cross-reference stream or a classic table plus
 * trailer. Header must come first and Finish last, since Finish flushes the final batch.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>Regravação completa: fluxos de objetos e tabela de referências cruzadas (em fluxo ou clássica).</summary>
internal sealed class PdfFileWriter
{
    private readonly Stream _out;
    /// <summary>
    /// _pos counts every byte sent to _out, and every offset in the cross-reference data comes from
    /// it. Output must therefore go through W, or be added to _pos by hand as WriteStream does.
    /// </summary>
    private long _pos;
    private readonly PdfSaveOptions _op;
    /// <summary>
    /// Starting at maxNum + 1 puts the numbers allocated for object streams, indirect lengths and
    /// the xref stream after the document's own numbers.
    /// </summary>
    private int _proxNum;   // próximo número livre (fluxos de objetos e /Length indiretos)

    // (num, tipo 1=plano/2=comprimido, offset, índice no fluxo)
    private readonly List<(int Num, byte Tipo, long Off, int Idx)> _entradas = new();
    /// <summary>
    /// These are serialized non-stream objects waiting to be packed into the next object stream.
    /// _loteBytes holds their total size.
    /// </summary>
    private readonly List<(int Num, byte[] Ser)> _lote = new();
    private int _loteBytes;

    public PdfFileWriter(Stream output, PdfSaveOptions op, int maxNum)
    {
        _out = output;
        _op = op;
        _proxNum = maxNum + 1;
    }

    private readonly byte[] _tmp = new byte[1024 * 1024];

    private void W(ReadOnlySpan<byte> b) { _out.Write(b); _pos += b.Length; }
    /// <summary>
    /// Latin1 turns each char up to 0xFF into one byte.
    /// </summary>
    private void W(string s) { W(Encoding.Latin1.GetBytes(s)); }

    public void Header()
    {
        string ver = _op.Version;
        // Object streams need at least version 1.5. The ordinal comparison raises e.g. "1.4" to
        // "1.5" and leaves "1.7" unchanged.
        if (_op.UseObjectStreams && string.CompareOrdinal(ver, "1.5") < 0) ver = "1.5";
        W("%PDF-" + ver + "\n");
        // A comment line of bytes above 127 follows the header, the usual marker that the file
        // holds binary data.
        W(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });
    }

    private int NovoNum() => _proxNum++;

    /// <summary>
    /// Streams always get a plain entry, since a stream cannot sit inside an object stream.
    /// </summary>
    public void WriteObject(int num, PdfObject obj)
    {
        if (obj is PdfStream st)
        {
            WriteStream(num, st);
            return;
        }
        
        if (_op.UseObjectStreams)   // qualquer objeto não-stream pode virar objeto comprimido
        {
            var ms = new MemoryStream();
            PdfSerializer.Write(ms, obj);
            var ser = ms.ToArray();
            _lote.Add((num, ser));
            _loteBytes += ser.Length;
            // A batch is flushed at 200 objects or once it exceeds 4 MiB, which bounds both memory
            // and object stream size.
            if (_lote.Count >= 200 || _loteBytes > 4 * 1024 * 1024)
                FlushLote();
            return;
        }
        
        // The offset is taken before the "num 0 obj" line, which is where the table entry must
        // point. Generation is always 0.
        _entradas.Add((num, 1, _pos, 0));
        W(num.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
        var msObj = new MemoryStream();
        PdfSerializer.Write(msObj, obj);
        W(msObj.GetBuffer().AsSpan(0, (int)msObj.Length));
        W("\nendobj\n");
    }

    /// <summary>Fluxo ainda sem filtro e sem significado especial: candidato a recompressão Flate.</summary>
    private static bool Comprimivel(PdfStream st)
    {
        // Any /Filter key excludes the stream, and image, metadata, xref and object streams are
        // excluded too.
        var d = st.Dictionary;
        if (d.ContainsKey(PdfName.Filter)) return false;
        var type = (d[PdfName.Type] as PdfName)?.Value;
        if ((d[PdfName.Subtype] as PdfName)?.Value == "Image" ||
            type == "Metadata" || type == "XRef" || type == "ObjStm")
            return false;
        return true;
    }

    private void WriteStream(int num, PdfStream st)
    {
        // cópia rasa do dicionário, sem dono e sem /DL
        var dict = st.Dictionary.ShallowClone();
        // The Filter and Length changes below go to this copy, which has no owner, rather than to
        // the source stream's dictionary.
        dict.Owner = null;
        dict.Remove(PdfName.DL);

        byte[]? comprimido = null;
        // This is null for on-disk streams under AES, whose written size is not known before
        // copying.
        long? rawLen = st.KnownRawLength;

        // rawLen.HasValue implica RawLength == rawLen.Value (ambos derivam do mesmo campo).
        if (_op.CompressUncompressedStreams && Comprimivel(st) &&
            rawLen is > 32 and < 256L * 1024 * 1024)
        {
            // Only unfiltered streams with a known size from 33 bytes up to just under 256 MiB get
            // here. The Flate result is kept only if it is smaller, and DecodeParms is removed
            // because no filter preceded it.
            var bruto = st.GetRawData();
            var c = PdfFilters.Deflate(bruto, System.IO.Compression.CompressionLevel.SmallestSize);
            if (c.Length < bruto.Length)
            {
                comprimido = c;
                dict.Set(PdfName.Filter, PdfName.FlateDecode);
                dict.Remove(PdfName.DecodeParms);
            }
        }

        // The declared length is the compressed size, or else the known raw size: e.g. 1000 raw
        // bytes deflated to 300 give /Length 300.
        long? comp = comprimido?.Length ?? rawLen;   // null = comprimento desconhecido (AES)
        int compNum = -1;
        if (comp is long cl)
        {
            dict.Set(PdfName.Length, PdfInteger.Of(cl));
        }
        else
        {
            // comprimento indireto: objeto separado gravado após o fluxo
            compNum = NovoNum();
            // The reference is placed now, and the object holding the real count is written after
            // the data, once the count is known.
            dict.Set(PdfName.Length, new PdfReference(compNum, 0));
        }

        _entradas.Add((num, 1, _pos, 0));
        W(num.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
        var ms = new MemoryStream();
        PdfSerializer.Write(ms, dict);
        W(ms.GetBuffer().AsSpan(0, (int)ms.Length));
        W("\nstream\n");

        // CopyRawTo writes straight to _out, bypassing W, so ContadorStream counts those bytes and
        // _pos is advanced by its total.
        long ini = _pos;
        if (comprimido != null)
        {
            W(comprimido);
        }
        else
        {
            var contador = new ContadorStream(_out);
            st.CopyRawTo(contador);
            _pos += contador.Total;
        }

        long escrito = _pos - ini;
        // A mismatch would leave /Length wrong for the bytes on disk, so the save is aborted.
        if (comp is long esperado && escrito != esperado)
            throw new PdfException("Falha ao copiar dados de um fluxo (tamanho divergente); o arquivo de origem mudou durante a gravação?");

        W("\nendstream\nendobj\n");
        // The indirect length goes through WriteObject, so with object streams on it joins the
        // pending batch.
        if (compNum >= 0) WriteObject(compNum, PdfInteger.Of(escrito));
    }

    private void FlushLote()
    {
        if (_lote.Count == 0) return;
        int num = NovoNum();
        var cab = new StringBuilder();
        var corpo = new MemoryStream();
        for (int i = 0; i < _lote.Count; i++)
        {
            // The header lists "num offset" pairs, with offsets relative to the first object, and
            // each object is followed by a newline. Example: objects 5 (10 bytes) and 7 give "5 0
            // 7 11 ".
            cab.Append(_lote[i].Num).Append(' ').Append(corpo.Length).Append(' ');
            corpo.Write(_lote[i].Ser);
            corpo.WriteByte((byte)'\n');
            // Type-2 entries store the object stream's number in the offset field and i as the
            // index within it.
            _entradas.Add((_lote[i].Num, 2, num, i));
        }
        var cabBytes = Encoding.ASCII.GetBytes(cab.ToString());
        var raw = new byte[cabBytes.Length + corpo.Length];
        cabBytes.CopyTo(raw, 0);
        corpo.GetBuffer().AsSpan(0, (int)corpo.Length).CopyTo(raw.AsSpan(cabBytes.Length));
        var fluxo = PdfFilters.Deflate(raw, System.IO.Compression.CompressionLevel.SmallestSize);
        // /First is the header length, i.e. where the first object starts in the decoded data.
        var d = new PdfDictionary()
            .Set(PdfName.Type, PdfName.ObjStm)
            .Set(PdfName.N, _lote.Count)
            .Set(PdfName.First, cabBytes.Length)
            .Set(PdfName.Filter, PdfName.FlateDecode)
            .Set(PdfName.Length, fluxo.Length);
        // The object stream itself gets a plain type-1 entry.
        _entradas.Add((num, 1, _pos, 0));
        W(num.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
        W(PdfSerializer.ToBytes(d));
        W("\nstream\n");
        W(fluxo);
        W("\nendstream\nendobj\n");
        _lote.Clear();
        _loteBytes = 0;
    }

    public void Finish(PdfReference root, PdfReference? info, byte[] id0, byte[] id1)
    {
        // Pending batched objects are flushed first, so their entries exist before the table is
        // built.
        FlushLote();
        var id = new PdfArray { new PdfString(id0, true), new PdfString(id1, true) };
        if (_op.UseObjectStreams)
            FinalizarComFluxo(root, info, id);
        else
            FinalizarClassico(root, info, id);
        _out.Flush();
    }

    private void FinalizarComFluxo(PdfReference root, PdfReference? info, PdfArray id)
    {
        // o próprio fluxo de referências cruzadas precisa figurar em sua tabela (tipo 1).
        int xrefNum = NovoNum();
        // The xref stream's number is allocated last, so size = _proxNum covers every number,
        // including its own.
        long xrefOff = _pos;
        _entradas.Add((xrefNum, 1, xrefOff, 0));

        int size = _proxNum;
        // The array is indexed by object number. Numbers never written keep (0, 0, 0), which are
        // free entries, and entry 0 is the free-list head with generation 65535.
        var linhas = new (byte tipo, long off, int campo2)[size];
        foreach (var (Num, Tipo, Off, Idx) in _entradas)
            if (Num < size) linhas[Num] = (Tipo, Off, Idx);
        linhas[0] = (0, 0, 65535);

        // w2 is the fewest bytes that hold the largest offset or object stream number: e.g. 70000
        // needs 3, since 70000>>16 is 1 and >>24 is 0.
        long maxOff = linhas.Max(x => x.off);
        int w2 = 1;
        while (w2 < 8 && maxOff >> (8 * w2) > 0) w2++;
        // Entry 0's 65535 makes maxIdx at least 65535, so w3 is 2 or 3.
        int maxIdx = linhas.Max(x => x.campo2);
        int w3 = maxIdx <= 0xFF ? 1 : maxIdx <= 0xFFFF ? 2 : 3;

        var raw = new byte[size * (1 + w2 + w3)];
        int p = 0;
        foreach (var (tipo, off, idx) in linhas)
        {
            raw[p++] = tipo;
            // Fields are written big-endian.
            for (int b = w2 - 1; b >= 0; b--) raw[p++] = (byte)(off >> (8 * b));
            for (int b = w3 - 1; b >= 0; b--) raw[p++] = (byte)(idx >> (8 * b));
        }
        var fluxo = PdfFilters.Deflate(raw, System.IO.Compression.CompressionLevel.SmallestSize);
        var d = new PdfDictionary()
            .Set(PdfName.Type, PdfName.XRef)
            .Set(PdfName.Size, size)
            .Set(PdfName.W, new PdfArray(1, w2, w3))
            .Set(PdfName.Root, root);
        if (info != null) d.Set(PdfName.Info, info);
        d.Set(PdfName.ID, id).Set(PdfName.Filter, PdfName.FlateDecode).Set(PdfName.Length, fluxo.Length);
        W(xrefNum.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
        W(PdfSerializer.ToBytes(d));
        W("\nstream\n");
        W(fluxo);
        W("\nendstream\nendobj\n");
        // startxref gives the offset of the xref stream object.
        W("startxref\n" + xrefOff.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    private void FinalizarClassico(PdfReference root, PdfReference? info, PdfArray id)
    {
        long xrefOff = _pos;
        int size = _proxNum;
        var offsets = new long[size];
        // -1 marks numbers without an entry, and they are written as free.
        Array.Fill(offsets, -1L);
        // Only offsets are used here. Without object streams no batch is filled, so every entry is
        // type 1.
        foreach (var (Num, _, Off, _) in _entradas)
            if (Num < size) offsets[Num] = Off;

        var sb = new StringBuilder();
        // Each classic entry is exactly 20 bytes, hence the CRLF endings.
        sb.Append("xref\n0 " + size + "\n");
        sb.Append("0000000000 65535 f\r\n");
        for (int n = 1; n < size; n++)
        {
            if (offsets[n] >= 0)
                sb.Append(offsets[n].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n\r\n");
            else
                sb.Append("0000000000 00000 f\r\n");
        }
        W(sb.ToString());
        var trailer = new PdfDictionary().Set(PdfName.Size, size).Set(PdfName.Root, root);
        if (info != null) trailer.Set(PdfName.Info, info);
        trailer.Set(PdfName.ID, id);
        W("trailer\n");
        W(PdfSerializer.ToBytes(trailer));
        W("\nstartxref\n" + xrefOff.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    public static void WriteAll(Stream output, IReadOnlyList<PdfObject?> objs, PdfReference root,
        PdfReference? info, byte[] id0, PdfSaveOptions op)
    {
        var buffered = new BufferedStream(output, 1024 * 1024);
        // objs.Count is the highest object number, since slot i is written as number i + 1.
        var w = new PdfFileWriter(buffered, op, objs.Count);
        w.Header();
        // estimativa barata (RawLength por fluxo, sem compressão de entrada) só para escala do progresso
        long totalEst = 0, feito = 0;
        // Each object weighs 200, plus its raw length if it is a stream: e.g. a 10000-byte stream
        // weighs 10200.
        foreach (var o in objs) totalEst += o is PdfStream s ? s.RawLength + 200 : 200;
        for (int i = 0; i < objs.Count; i++)
        {
            op.CancellationToken.ThrowIfCancellationRequested();
            var obj = objs[i];
            // Null slots are skipped and end up as free entries.
            if (obj != null)
            {
                w.WriteObject(i + 1, obj);
                feito += obj is PdfStream s ? s.RawLength + 200 : 200;
                // i & 63 is zero at every 64th slot, the first one included.
                if ((i & 63) == 0) op.Progress?.Invoke(totalEst > 0 ? (double)feito / totalEst : 1);
            }
        }
        var idAleat = RandomNumberGenerator.GetBytes(16);
        // The first ID keeps id0 when it has bytes, and the second is always fresh random bytes.
        w.Finish(root, info, id0.Length > 0 ? id0 : idAleat, idAleat);
        buffered.Flush();
        op.Progress?.Invoke(1);
    }

    internal static PdfDictionary DefaultInfo()
    {
        var now = DateTimeOffset.Now;
        var off = now.Offset;
        // The format is D:YYYYMMDDHHmmSS followed by the offset as +HH'mm'; e.g. an offset of
        // -03:00 yields -03'00'.
        string pdfDate = "D:" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            + (off < TimeSpan.Zero ? "-" : "+")
            + Math.Abs(off.Hours).ToString("00", CultureInfo.InvariantCulture) + "'"
            + Math.Abs(off.Minutes).ToString("00", CultureInfo.InvariantCulture) + "'";
        return new PdfDictionary()
            .Set(PdfName.Producer, PdfString.FromText("EvvoTro Talvibex"))
            .Set(PdfName.CreationDate, PdfString.FromText(pdfDate))
            .Set(PdfName.ModDate, PdfString.FromText(pdfDate));
    }

    /// <summary>Stream passthrough que apenas soma bytes escritos, para verificar o tamanho real do fluxo.</summary>
    private sealed class ContadorStream : Stream
    {
        private readonly Stream _s;
        /// <summary>
        /// This counts the bytes passed to either Write overload, and Length and Position report
        /// the same count.
        /// </summary>
        public long Total;
        public ContadorStream(Stream s) { _s = s; }
        public override void Write(byte[] buffer, int offset, int count) { _s.Write(buffer, offset, count); Total += count; }
        public override void Write(ReadOnlySpan<byte> buffer) { _s.Write(buffer); Total += buffer.Length; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Total;
        public override long Position { get => Total; set => throw new NotSupportedException(); }
        public override void Flush() => _s.Flush();
        /// <summary>
        /// The stream is write-only: reading, seeking and resizing throw.
        /// </summary>
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }
}
