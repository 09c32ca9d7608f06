using System.Security.Cryptography;
using System.Text;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Cifragem padrão de PDF (ISO 32000-1 §7.6 / ISO 32000-2 §7.6.3 — Standard security handler):
/// RC4 de 40/128 bits (V=1/2) e AES de 128 bits (V=4), além de AESV3 (V=5 na revisão R=5/R=6 de
/// Acrobat) e da auditoria R=5 antiga (SHA-256). Cobre PDFs protegidos por senha de usuário,
/// por senha de proprietário e por senha vazia — o caso dominante na prática (formulários, laudos,
/// contratos exportados com "senha para abrir em branco"). Filtros públicos (certificado) ficam de fora.
/// </summary>
internal sealed class PdfSecurityHandler
{
    // Padding de 32 bytes usado na derivação da chave de documento (ISO 32000 §7.6.4.3).
    private static readonly byte[] Pad =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
    ];

    public int V, R, KeyLength, P;                       // KeyLength em bytes
    public byte[] O = [], U = [], OE = [], UE = [];     // strings de senha do dicionário Encrypt
    public bool EncryptMetadata = true;
    public byte[] Id0 = [];                              // primeira ID do trailer (parte da derivação R 2–4)
    public byte[] Key = [];                              // chave de arquivo
    public bool AuthenticatedAsOwner;

    public CryptMethod StmMethod = CryptMethod.Rc4, StrMethod = CryptMethod.Rc4;
    public Dictionary<string, CryptMethod> Filters = new();

    /// <summary>
    /// Monta o handler a partir do dicionário <c>/Encrypt</c> e autentica com a senha.
    /// Aceita RC4-40/128 (V=1/2), AES-128 (V=4) e AES-256 (V=5 com R=5 — auditoria antiga —
    /// ou R=6). Senha incorreta lança <see cref="PdfPasswordException"/> uniforme.
    /// Filtros de segurança não-Standard (ex.: certificado) lançam <see cref="PdfException"/> com
    /// mensagem dedicada — nunca corrompem o texto silenciosamente.
    /// </summary>
    public static PdfSecurityHandler Create(PdfDictionary enc, byte[] id0, string password)
    {
        // A missing /Filter is treated as Standard.
        var filter = enc.GetName("Filter") ?? "Standard";
        if (filter != "Standard")
        {
            // PubSec = criptografia de chave pública (automação com certificado) — inatingível
            // sem o certificado pessoal: erro dedicado, não "senha" (que induziria tentativa inútil).
            if (filter.Contains("PubSec", StringComparison.OrdinalIgnoreCase) || enc.ContainsKey("Recipients"))
                throw new PdfException("PDF protegido por certificado digital (criptografia de chave pública): não é possível abri-lo.");
            throw new PdfException($"PDF protegido por um sistema de segurança não suportado ({filter}).");
        }
        var h = new PdfSecurityHandler
        {
            V = (int)(enc.GetInt("V") ?? 0),
            R = (int)(enc.GetInt("R") ?? 2),
            O = enc.Get<PdfString>("O")?.Value ?? [],
            U = enc.Get<PdfString>("U")?.Value ?? [],
            OE = enc.Get<PdfString>("OE")?.Value ?? [],
            UE = enc.Get<PdfString>("UE")?.Value ?? [],
            P = (int)(enc.GetInt("P") ?? -4),
            EncryptMetadata = enc.GetBool("EncryptMetadata") ?? true,
            Id0 = id0
        };
        int length = (int)(enc.GetInt("Length") ?? 40);
        if (length < 40 || length > 256) length = 40;
        // /Length is in bits. For example, 128 gives a KeyLength of 16. V=1 and R=2 are fixed at
        // 40 bits, which is 5 bytes. Out-of-range values fall back to 40 bits.
        h.KeyLength = (h.V == 1 || h.R == 2) ? 5 : length / 8;

        // Criptofiltros (V=4): CFM por filtro — RC4 puro / AESV2 (AES-128) / AESV3 (AES-256).
        if (h.V >= 4)
        {
            if (enc.Get<PdfDictionary>("CF") is { } cf)
            {
                foreach (var kv in cf)
                {
                    if (cf.Get<PdfDictionary>(kv.Key) is not { } def) continue;
                    var m = def.GetName("CFM") switch
                    {
                        "V2" => CryptMethod.Rc4,
                        "AESV2" => CryptMethod.AesV2,
                        "AESV3" => CryptMethod.AesV3,
                        _ => CryptMethod.None
                    };
                    h.Filters[kv.Key] = m;
                    // O V=4 pode declarar comprimento por CFM (ex.: RC4 de 128 bits =
                    // /Length 16 no CFM): sem isto a chave vira 40 bits e nada decifra.
                    if (m == CryptMethod.Rc4 && def.GetInt("Length") is { } cfLen && h.V == 4)
                        h.KeyLength = cfLen >= 40 ? (int)(cfLen / 8) : (int)cfLen;
                }
            }
            // Identity is set after the /CF entries, so it always means no encryption, even if the
            // file defines a filter with that name.
            h.Filters["Identity"] = CryptMethod.None;
            h.StmMethod = h.MethodFor(enc.GetName("StmF") ?? "Identity");
            h.StrMethod = h.MethodFor(enc.GetName("StrF") ?? "Identity");
            // AESV2 always uses a 16-byte key, whatever /Length says.
            if (h.V == 4 && (h.StmMethod == CryptMethod.AesV2 || h.StrMethod == CryptMethod.AesV2))
                h.KeyLength = 16;
        }
        // The AES-256 revisions always use a 32-byte file key. The clamp that follows keeps any
        // other value between 5 and 32 bytes.
        if (h.R >= 5 || h.V == 5) h.KeyLength = 32;
        h.KeyLength = Math.Clamp(h.KeyLength, 5, 32);

        // An empty password is tried first, as any other. When it fails, the message asks for a
        // password instead of reporting a wrong one.
        if (!h.Authenticate(password))
            throw new PdfPasswordException(string.IsNullOrEmpty(password)
                ? "PDF protegido por senha: informe a senha para abrir."
                : "Senha incorreta: não foi possível abrir o PDF protegido.");
        return h;
    }

    /// <summary>Método de um filtro de cadeia (desconhecido → RC4 até V=4, AESV3 na V=5).</summary>
    public CryptMethod MethodFor(string name)
        => Filters.TryGetValue(name, out var m) ? m
         : name == "Identity" ? CryptMethod.None
         : V < 5 ? CryptMethod.Rc4 : CryptMethod.AesV3;

    // ------------------------------------------------------------------ autenticação

    private bool Authenticate(string password)
    {
        if (R >= 5)
        {
            // The user password is tried before the owner password. If both match,
            // AuthenticatedAsOwner stays false.
            var b = PasswordUtf8(password ?? ""); // R5/R6 usam UTF-8 NFKC (ISO 32000-2)
            if (TryUserR6(b)) return true;
            if (TryOwnerR6(b)) { AuthenticatedAsOwner = true; return true; }
            return false;
        }
        var bytes = PasswordLatin1(password ?? "");
        if (TryUser(bytes)) return true;
        if (TryOwner(bytes)) { AuthenticatedAsOwner = true; return true; }
        return false;
    }

    /// <summary>Senha pelo algoritmo 2.A de §7.6.4.3.3 (R6): UTF-8 de NFKC, trunca em 127 bytes.
    /// Sem normalizar, senha acentuada falha na derivação em silêncio.</summary>
    private static byte[] PasswordUtf8(string s)
    {
        var b = Encoding.UTF8.GetBytes(s.Normalize(NormalizationForm.FormKC));
        // The R5/R6 password is capped at 127 bytes. The cut can fall inside a multi-byte UTF-8
        // sequence.
        return b.Length <= 127 ? b : b[..127];
    }

    /// <summary>Senha em PDFDocEncoding (ISO 32000 §7.6.4.3.1): cada caractere → byte, trunca em 32.</summary>
    private static byte[] PasswordLatin1(string s)
    {
        var bytes = new List<byte>();
        foreach (var ch in s)
        {
            int enc = PdfDocEncoding.FromChar(ch); // PDFDocEncoding — é a codificação em que O/U/OE/UE foram derivados
            // A character with no PDFDocEncoding value becomes '?'. The password stops at 32
            // encoded bytes.
            bytes.Add(enc >= 0 ? (byte)enc : (byte)'?');
            if (bytes.Count == 32) break;
        }
        return bytes.ToArray();
    }

    private static byte[] Padded(byte[] pw)
    {
        var buf = new byte[32];
        int n = Math.Min(32, pw.Length);
        Array.Copy(pw, buf, n);
        // Short passwords are completed with the leading bytes of the pad. An empty password
        // becomes exactly the pad.
        Array.Copy(Pad, 0, buf, n, 32 - n);
        return buf;
    }

    /// <summary>Chave de arquivo (algoritmo 2 de §7.6.4.3.3 para R ≤ 4).</summary>
    private byte[] ComputeKey(byte[] pw)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(Padded(pw));
        md5.AppendData(O.Length >= 32 ? O.AsSpan(0, 32) : O);
        // P is appended as 4 little-endian bytes. For the default of -4 these are FC FF FF FF.
        md5.AppendData([(byte)P, (byte)(P >> 8), (byte)(P >> 16), (byte)(P >> 24)]);
        md5.AppendData(Id0);
        // When R ≥ 4 and metadata is left unencrypted, four 0xFF bytes are appended to the hash
        // input.
        if (R >= 4 && !EncryptMetadata) md5.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
        var hash = md5.GetHashAndReset();
        // The hash truncation is capped at 16 bytes because MD5 yields only 16 bytes.
        int n = Math.Min(KeyLength, 16);
        if (R >= 3)
            for (int i = 0; i < 50; i++) hash = MD5.HashData(hash.AsSpan(0, n));
        return hash[..n];
    }

    /// <summary>U calculado a partir da chave (algoritmo 4/5 de §7.6.4.3.3), para comparar com /U.</summary>
    private byte[] ComputeU(byte[] key)
    {
        if (R == 2) return Rc4.Apply(key, Pad);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(Pad);
        md5.AppendData(Id0);
        var enc = Rc4.Apply(key, md5.GetHashAndReset());
        var k = new byte[key.Length];
        for (int i = 1; i <= 19; i++)
        {
            for (int j = 0; j < key.Length; j++) k[j] = (byte)(key[j] ^ i);
            enc = Rc4.Apply(k, enc);
        }
        return enc;
    }

    private bool TryUser(byte[] pw)
    {
        var key = ComputeKey(pw);
        var u = ComputeU(key);
        // Under R ≥ 3, only the first 16 bytes of the computed U are compared. If /U is shorter
        // than that, only the bytes it has are compared. An empty /U never authenticates.
        int n = R == 2 ? 32 : 16; // R ≥ 3 confere só os 16 primeiros bytes (os demais são ruído)
        if (U.Length < n) n = U.Length;
        if (n == 0 || !u.AsSpan(0, n).SequenceEqual(U.AsSpan(0, n))) return false;
        Key = key;
        return true;
    }

    private bool TryOwner(byte[] pw)
    {
        // Algoritmo 7: deriva a chave a partir da senha de proprietário e desfaz o O.
        var hash = MD5.HashData(Padded(pw));
        int n = Math.Min(KeyLength, 16);
        if (R >= 3)
            for (int i = 0; i < 50; i++) hash = MD5.HashData(hash.AsSpan(0, n));
        var key = hash[..n];
        var ub = O.Length >= 32 ? O[..32] : O;
        byte[] userPw;
        if (R == 2) userPw = Rc4.Apply(key, ub);
        else
        {
            userPw = ub;
            var k = new byte[n];
            // The owner path undoes the 20 RC4 passes in reverse order (19 down to 0), with the
            // key XORed by the round index. ComputeU applies the same rounds forward.
            for (int i = 19; i >= 0; i--)
            {
                for (int j = 0; j < n; j++) k[j] = (byte)(key[j] ^ i);
                userPw = Rc4.Apply(k, userPw);
            }
        }
        // The owner check unwraps O to recover the padded user password, then validates it through
        // the user path. So on success Key is always set by TryUser.
        return TryUser(userPw); // a senha de usuário recuperada deriva a chave do arquivo
    }

    // --------------------------------------------------------------------- AES-256 (R5/R6)

    private byte[] Hash(byte[] pw, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> udata)
    {
        var input = new byte[pw.Length + salt.Length + udata.Length];
        pw.CopyTo(input, 0);
        salt.CopyTo(input.AsSpan(pw.Length));
        udata.CopyTo(input.AsSpan(pw.Length + salt.Length));
        var k = SHA256.HashData(input);
        if (R == 5) return k; // auditoria antiga do Acrobat: um único SHA-256

        // R6: algoritmo 2.B (hash iterado com AES-128-CBC).
        using var aes = Aes.Create();
        int i = 0, len;
        byte[] e;
        do
        {
            len = pw.Length + k.Length + udata.Length;
            // The buffer holds 64 back-to-back copies of password‖k‖udata. So len * 64 is always a
            // multiple of 16, which lets CBC run without padding.
            var buf = new byte[len * 64];
            for (int r = 0; r < 64; r++)
            {
                int o = r * len;
                pw.CopyTo(buf, o);
                k.CopyTo(buf, o + pw.Length);
                udata.CopyTo(buf.AsSpan(o + pw.Length + k.Length));
            }
            // AES-128 takes its key from the first 16 bytes of k and its IV from the next 16. This
            // needs k to be at least 32 bytes, which every SHA-2 variant chosen here provides.
            aes.Key = k[..16];
            var enc = aes.EncryptCbc(buf, k.AsSpan(16, 16), PaddingMode.None);
            int sum = 0;
            for (int j = 0; j < 16; j++) sum += enc[j];
            // The sum of the first 16 encrypted bytes, taken mod 3, picks the next digest. Because
            // SHA-384 and SHA-512 give 48 or 64 bytes, k can grow, and len is recomputed from
            // k.Length on every round.
            k = sum % 3 == 0 ? SHA256.HashData(enc)
                : sum % 3 == 1 ? SHA384.HashData(enc)
                : SHA512.HashData(enc);
            e = enc;
            i++;
            // Exit rule of the iterated hash: run at least 64 rounds, then stop once the last byte
            // of the latest AES output is no greater than the round count minus 32. At i = 64 that
            // means e[^1] <= 32. The do/while bound caps the loop.
            if (i >= 64 && e[^1] <= i - 32) break;
        }
        while (i <= 2000);
        return k[..32];
    }

    private bool TryUserR6(byte[] pw)
    {
        if (U.Length < 48 || UE.Length < 32) return false;
        // /U holds the 32-byte hash, then an 8-byte validation salt (bytes 32–39), then an 8-byte
        // key salt (bytes 40–47). The check uses the first salt and the key derivation uses the
        // second.
        if (!Hash(pw, U.AsSpan(32, 8), []).AsSpan().SequenceEqual(U.AsSpan(0, 32))) return false;
        var interKey = Hash(pw, U.AsSpan(40, 8), []);
        // The file key is /UE decrypted with the intermediate key using AES-256-CBC, a zero IV and
        // no padding. The result is 32 bytes.
        Key = AesNoIv(interKey, UE[..32]);
        return true;
    }

    private bool TryOwnerR6(byte[] pw)
    {
        if (O.Length < 48 || OE.Length < 32 || U.Length < 48) return false;
        // The owner hash uses the whole 48-byte /U as extra input. That is why /U must be at least
        // 48 bytes here, even when only the owner password is tried.
        if (!Hash(pw, O.AsSpan(32, 8), U.AsSpan(0, 48)).AsSpan().SequenceEqual(O.AsSpan(0, 32))) return false;
        var interKey = Hash(pw, O.AsSpan(40, 8), U.AsSpan(0, 48));
        Key = AesNoIv(interKey, OE[..32]);
        return true;
    }

    private static byte[] AesNoIv(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data, new byte[16], PaddingMode.None); // IV zero; sem padding
    }

    // ------------------------------------------------------------------ decifragem por objeto

    /// <summary>Chave efetiva do objeto: AES-256 usa a chave inteira (sem derivação por objeto).</summary>
    public byte[] ObjectKey(int num, int gen, CryptMethod m)
    {
        // AES-256 uses the file key unchanged for every object.
        if (m == CryptMethod.AesV3) return Key;
        var input = new List<byte>(Key.Length + 9);
        input.AddRange(Key);
        // Only the low 3 bytes of the object number and the low 2 bytes of the generation are
        // used, both little-endian.
        input.Add((byte)num); input.Add((byte)(num >> 8)); input.Add((byte)(num >> 16));
        input.Add((byte)gen); input.Add((byte)(gen >> 8));
        // For AESV2, this 4-byte suffix is appended after the object number and generation, before
        // hashing.
        if (m == CryptMethod.AesV2) input.AddRange(new byte[] { 0x73, 0x41, 0x6C, 0x54 }); // "sAlT" (AESV2)
        var hash = MD5.HashData(input.ToArray());
        // The object key length is the file key length plus 5, capped at 16. A 5-byte key gives 10
        // bytes and a 16-byte key gives 16 bytes.
        return hash[..Math.Min(Key.Length + 5, 16)];
    }

    /// <summary>Aplica o método de cifra de um objeto/stream.</summary>
    public byte[] Decrypt(byte[] data, int num, int gen, CryptMethod m) => m switch
    {
        CryptMethod.None => data,
        CryptMethod.Rc4 => Rc4.Apply(ObjectKey(num, gen, m), data),
        _ => AesDecrypt(ObjectKey(num, gen, m), data)
    };

    /// <summary>AES-CBC: 16 bytes de IV + textos em blocos de 16.</summary>
    public static byte[] AesDecrypt(byte[] key, byte[] data)
    {
        if (data.Length < 32)
            return data.Length <= 16 ? [] : DecryptCbc(key, data);
        return DecryptCbc(key, data);
    }

    private static byte[] DecryptCbc(byte[] key, byte[] data)
    {
        // The first 16 bytes are the IV. The body is rounded down to whole blocks. For example,
        // 100 bytes gives a body of (100 − 16) / 16 * 16 = 80 bytes.
        int body = (data.Length - 16) / 16 * 16;
        if (body <= 0) return [];
        using var aes = Aes.Create();
        aes.Key = key;
        var raw = aes.DecryptCbc(data.AsSpan(16, body), data.AsSpan(0, 16), PaddingMode.None);
        // remove o padding PKCS7 quando consistente
        int pad = raw[^1];
        // Padding is stripped only if every trailing byte equals the pad value (1–16). Otherwise
        // the plaintext is returned unchanged.
        if (pad is >= 1 and <= 16 && pad <= raw.Length)
        {
            bool ok = true;
            for (int i = raw.Length - pad; i < raw.Length; i++)
                if (raw[i] != pad) { ok = false; break; }
            if (ok) return raw[..^pad];
        }
        return raw;
    }

    /// <summary>
    /// Stream que decifra à medida que lê (RC4 ou AES-CBC). Memória constante mesmo em streams
    /// de vários MB — não aloca o corpo inteiro. <paramref name="rawLength"/> é o tamanho do stream;
    /// em AES o IV inicial é consumido e o padding final é removido.
    /// </summary>
    public Stream DecryptingStream(Stream raw, long rawLength, int num, int gen, CryptMethod m)
    {
        if (m == CryptMethod.None) return raw;
        var key = ObjectKey(num, gen, m);
        if (m == CryptMethod.Rc4) return new Rc4Stream(raw, new Rc4(key));
        return new AesCbcStream(raw, rawLength, key);
    }

    /// <summary>Decifragem RC4 preguiçosa (embrulha bytes já lidos).</summary>
    private sealed class Rc4Stream : Stream
    {
        private readonly Stream _s;
        private readonly Rc4 _rc4;
        public Rc4Stream(Stream s, Rc4 r) { _s = s; _rc4 = r; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _s.Read(buffer, offset, count);
            // RC4 keystream state carries over between Read calls, so bytes must be consumed in
            // order and exactly once.
            if (n > 0) _rc4.Process(buffer.AsSpan(offset, n));
            return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }

    /// <summary>Decifragem AES-CBC preguiçosa: lê IV e blocos sob demanda, mantém estado entre leituras.</summary>
    private sealed class AesCbcStream : Stream
    {
        private readonly Stream _s;
        private readonly System.Security.Cryptography.ICryptoTransform _t;
        private readonly Aes _aes;
        private long _restante;
        private byte[] _pendente = [];
        private int _pIni, _pFim;
        private bool _fim;

        public AesCbcStream(Stream s, long len, byte[] key)
        {
            _s = s;
            var iv = new byte[16];
            int got = 0;
            while (got < 16)
            {
                int n = s.Read(iv, got, 16 - got);
                if (n <= 0) break;
                got += n;
            }
            // Same rounding as DecryptCbc. For example, a 100-byte stream gives 80 bytes to
            // decrypt. If the stream holds less than 16 bytes, _restante becomes zero.
            _restante = Math.Max(0, (len - 16) / 16 * 16); // só os blocos múltiplos de 16
            _aes = Aes.Create();
            _aes.Key = key;
            _aes.Padding = PaddingMode.None;
            // The decryptor keeps the CBC chain between calls. Each TransformBlock call therefore
            // continues from the previous chunk, and chunks must be whole blocks.
            _t = _aes.CreateDecryptor(key, iv);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_pIni >= _pFim)
            {
                if (_fim || _restante <= 0) return 0;
                // Reading in chunks of at most 64 KiB bounds memory no matter how long the stream
                // is.
                var b = (int)Math.Min(_restante, 65536);
                var input = new byte[b];
                int g = 0;
                while (g < b)
                {
                    int n = _s.Read(input, g, b - g);
                    if (n <= 0) break;
                    g += n;
                }
                // A short read is trimmed to whole blocks. Any leftover partial block is dropped,
                // and the stream is then treated as finished.
                g = g / 16 * 16;
                if (g == 0) { _fim = true; return 0; }
                _restante -= g;
                var dec = new byte[g];
                _t.TransformBlock(input, 0, g, dec, 0);
                int end = g;
                // Padding is checked only on the final chunk, meaning no data remains or the
                // source ran short. Earlier chunks are returned in full.
                if (_restante <= 0 || g < b)
                {
                    _fim = true;
                    int pv = dec[g - 1];
                    if (pv is >= 1 and <= 16)
                    {
                        bool ok = true;
                        for (int i = g - pv; i < g; i++) if (dec[i] != pv) { ok = false; break; }
                        if (ok) end = g - pv;
                    }
                }
                _pendente = dec;
                _pIni = 0;
                _pFim = end;
            }
            int n2 = Math.Min(count, _pFim - _pIni);
            Buffer.BlockCopy(_pendente, _pIni, buffer, offset, n2);
            _pIni += n2;
            return n2;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _t.Dispose(); _aes.Dispose(); }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
