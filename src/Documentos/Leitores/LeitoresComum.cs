/*
 * Shared helpers for the document readers. They choose legacy text encodings, mark read errors so
 * that Proteger passes a reader's own exceptions through unchanged and rewords every other
 * failure, and read streams under a size limit. They also remap symbol-font characters, get image
 * type, pixel size and DPI from header bytes, turn DIB data into a BMP file, build list-number
 * text, and do twip arithmetic for line spacing, pages and table grids. The methods are static and
 * independent; the only shared state is the one-time encoding registration flag and the prebuilt
 * symbol table.
 */
using System.IO.Compression;
using System.Text;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>Utilidades comuns aos leitores de documento.</summary>
internal static class LeitoresComum
{
    /// <summary>1 cm em pontos tipográficos.</summary>
    public const double CmPt = 72.0 / 2.54;

    #region Codificações

    // O .NET 8 não inclui codificações legadas (1252, 1250…) sem o provider explícito.
    private static int _registrado;

    public static void RegistrarCodificacoes()
    {
        // Interlocked.Exchange stores 1 and returns the old value, so only the first caller
        // registers the provider, even when several threads call at once; later calls just swap 1
        // for 1.
        if (Interlocked.Exchange(ref _registrado, 1) == 0)
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static Encoding CodificacaoPorPagina(int cp)
    {
        // Registration must come first, or legacy pages such as 1250 are unknown to GetEncoding.
        // Code page 65001 gives UTF-8 without a preamble. Any page GetEncoding rejects falls back
        // to 1252, so the caller always gets an encoding.
        RegistrarCodificacoes();
        if (cp == 65001) return new UTF8Encoding(false);
        try { return Encoding.GetEncoding(cp); }
        catch { return Encoding.GetEncoding(1252); }
    }

    /// <summary>Charset RTF → code page Windows.</summary>
    public static int CpDeCharset(int cs, int padrao) => cs switch
    {
        0 => padrao,
        1 => padrao,
        2 => 1252,
        77 => 10000,
        128 => 932,
        129 => 949,
        130 => 1361,
        134 => 936,
        136 => 950,
        161 => 1253,
        162 => 1254,
        163 => 1258,
        177 => 1255,
        178 => 1256,
        186 => 1257,
        204 => 1251,
        222 => 874,
        238 => 1250,
        254 => 437,
        255 => 850,
        _ => padrao,
    };

    #endregion

    #region Erros

    /// <summary>
    /// This key in Exception.Data is what the when filters in Proteger test. Only its presence
    /// counts, not its value.
    /// </summary>
    private const string Marca = "Talvibex.Leitores";

    /// <summary>Erro de leitura de documento (marcado para distinguir da fronteira genérica).</summary>
    public static InvalidDataException Erro(string mensagem, Exception? interna = null)
    {
        var ex = interna == null ? new InvalidDataException(mensagem) : new InvalidDataException(mensagem, interna);
        ex.Data[Marca] = true;
        return ex;
    }

    /// <summary>
    /// Unsupported features get the same mark, so Proteger rethrows them as they are instead of
    /// calling the file corrupt.
    /// </summary>
    public static NotSupportedException NaoSuportado(string mensagem)
    {
        var ex = new NotSupportedException(mensagem);
        ex.Data[Marca] = true;
        return ex;
    }

    /// <summary>
    /// Converte exceções de decodificação do .NET em erro controlado (mensagem de
    /// negócio). Preserva as exceções do próprio leitor.
    /// </summary>
    public static DocumentoFluxo Proteger(string formato, Func<DocumentoFluxo> acao)
    {
        // The catch order matters: the marked filters come first, so the reader's own
        // InvalidDataException is not reworded by the general InvalidDataException clause below.
        // Every exception from acao therefore leaves either as a marked original or as a new
        // marked InvalidDataException that names the format.
        try
        {
            return acao();
        }
        catch (InvalidDataException ex) when (ex.Data.Contains(Marca))
        {
            // A bare throw keeps the original stack trace.
            throw;
        }
        catch (NotSupportedException ex) when (ex.Data.Contains(Marca))
        {
            throw;
        }
        catch (System.Xml.XmlException ex)
        {
            // The XmlException line number goes into the message so the broken spot in the part
            // can be found.
            throw Erro($"Arquivo {formato} inválido: XML malformado (linha {ex.LineNumber}).", ex);
        }
        catch (InsufficientExecutionStackException ex)
        {
            throw Erro($"Arquivo {formato} com aninhamento excessivo.", ex);
        }
        catch (OutOfMemoryException ex)
        {
            throw Erro($"Arquivo {formato} inválido: memória insuficiente para processá-lo.", ex);
        }
        catch (InvalidDataException ex)
        {
            // An unmarked InvalidDataException usually comes from System.IO.Compression on damaged
            // archive data, hence the wording about compressed data.
            throw Erro($"Arquivo {formato} inválido ou corrompido (dados compactados ou estrutura danificada).", ex);
        }
        catch (Exception ex)
        {
            throw Erro($"Arquivo {formato} inválido ou corrompido.", ex);
        }
    }

    #endregion

    #region I/O

    /// <summary>Lê todo o fluxo com teto de tamanho (proteção contra arquivo desproporcional).</summary>
    public static byte[] LerTudo(Stream s, long limite = 1024L * 1024 * 1024)
    {
        // For seekable streams, the bytes left from the current position are checked up front
        // (default limit 1 GiB). Reading starts at the current position, not at zero.
        if (s.CanSeek && s.Length - s.Position > limite)
            throw Erro("Arquivo grande demais para ser lido.");
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            ms.Write(buf, 0, n);
            // For non-seekable streams the check runs after each 81920-byte chunk, so the buffer
            // can pass the limit by less than one chunk before the error.
            if (ms.Length > limite) throw Erro("Arquivo grande demais para ser lido.");
        }
        return ms.ToArray();
    }

    #endregion

    #region Numeração de listas

    /// <summary>
    /// The table is built once. Slots Def does not fill stay '\0', and MapearSimbolo treats that as
    /// an unknown code.
    /// </summary>
    private static readonly char[] TabelaSymbol = CriarTabelaSymbol();

    private static char[] CriarTabelaSymbol()
    {
        var t = new char[256];
        // Writes the string's characters into consecutive slots starting at ini.
        void Def(int ini, string s) { for (int i = 0; i < s.Length; i++) t[ini + i] = s[i]; }
        Def(0x20, " !∀#∃%&∋()∗+,−./0123456789:;<=>?≅ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖ[∴]⊥_‾αβχδεφγηιϕκλμνοπθρστυϖωξψζ{|}∼");
        Def(0xA0, "€ϒ′≤⁄∞ƒ♣♦♥♠↔←↑→↓°±″≥×∝∂•÷≠≡≈…⏐⎯↵ℵℑℜ℘⊗⊕∅∩∪⊃⊇⊄⊂⊆∈∉∠∇®©™∏√⋅¬∧∨⇔⇐⇑⇒⇓◊〈®©™∑⎛⎜⎝⎡⎢⎣⎧⎨⎩⎪");
        Def(0xF1, "〉∫⌠⎮⌡⎞⎟⎠⎤⎥⎦⎫⎬⎭");
        return t;
    }

    /// <summary>
    /// Only the listed codes map; anything else returns '\0', which the caller turns into a bullet.
    /// </summary>
    private static char Wingdings(int b) => b switch
    {
        0x6C => '●', 0x6E => '■', 0x6F => '□', 0x71 => '❑', 0x75 => '◆', 0x76 => '❖', 0x77 => '⬥',
        0x9F => '•',
        0xA1 => '○', 0xA7 => '▪', 0xA8 => '◻', 0xD8 => '➢', 0xE0 => '→', 0xE8 => '➔',
        0xFC => '✓', 0xFB => '✗', 0xFE => '☑',
        _ => '\0',
    };

    /// <summary>Converte caracteres de símbolo especial (Symbol, Wingdings, OpenSymbol, Private Use) em Unicode legível.</summary>
    public static string MapearSimbolo(string s, string? fonte)
    {
        // Control characters and space pass through. Characters in U+F000–U+F0FF are cut to their
        // low byte whatever the font. Plain characters below 256 are remapped only when the font
        // is Symbol or starts with Wingdings. Example: 'A' with fonte null gets code -1 and is
        // copied unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        bool win = fonte != null && fonte.StartsWith("Wingdings", StringComparison.OrdinalIgnoreCase);
        bool sym = fonte != null && fonte.Equals("Symbol", StringComparison.OrdinalIgnoreCase);
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c <= ' ') { sb.Append(c); continue; }
            // U+F0xx: área privada onde Word converteu WinAnsi 0x20–0xFF com símbolo.
            int código = c is >= (char)0xF000 and <= (char)0xF0FF ? c - 0xF000
                : fonte != null && c < 256 && (sym || win) ? c : -1;
            if (código < 0) { sb.Append(c); continue; }
            // Wingdings fonts use their own map. Every other case, including private-use
            // characters under other fonts or no font, uses the Symbol table.
            char m = win ? Wingdings(código) : TabelaSymbol[código];
            // Fallback for an empty map slot: under Symbol rules, a code in 0x20–0x7E becomes that
            // ASCII character. Under Wingdings it becomes a bullet. Otherwise the original
            // character is kept.
            if (m == 0) m = código is >= 0x20 and < 0x7F && !win ? (char)código : (win ? '•' : c);   // código desconhecido → bullet/original
            sb.Append(m);
        }
        return sb.ToString();
    }

    /// <summary>É uma fonte cujos caracteres são de símbolo (precisam de remapeamento).</summary>
    public static bool FonteSimbolo(string? f) => f != null && (
        f.Equals("Symbol", StringComparison.OrdinalIgnoreCase) ||
        f.StartsWith("Wingdings", StringComparison.OrdinalIgnoreCase) ||
        f.StartsWith("OpenSymbol", StringComparison.OrdinalIgnoreCase) ||
        f.StartsWith("StarSymbol", StringComparison.OrdinalIgnoreCase) ||
        f.StartsWith("Webdings", StringComparison.OrdinalIgnoreCase));

    #endregion

    #region Imagens — identificação e dimensões naturais

    /// <summary>Tipo de imagem pelo cabeçalho (magic bytes), ignorando o nome do arquivo.</summary>
    public static string? TipoImagem(ReadOnlySpan<byte> h)
    {
        // Only the leading bytes decide the type. The minimum lengths leave room for the reads in
        // InfoImagem; for BMP, 26 bytes cover the width and height at offsets 18–25.
        if (h.Length >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) return "jpeg";
        if (h.Length >= 8 && h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47) return "png";
        if (h.Length >= 6 && h[0] == 0x47 && h[1] == 0x49 && h[2] == 0x46) return "gif";
        if (h.Length >= 4 && (h[0] == 0x49 && h[1] == 0x49 && h[2] == 0x2A && h[3] == 0 ||
                              h[0] == 0x4D && h[1] == 0x4D && h[2] == 0 && h[3] == 0x2A)) return "tiff";
        if (h.Length >= 26 && h[0] == 0x42 && h[1] == 0x4D) return "bmp";
        return null;
    }

    /// <summary>Dimensões (px) e DPI embutido a partir do cabeçalho do arquivo.</summary>
    public static (int w, int h, double dpiX, double dpiY)? InfoImagem(ReadOnlySpan<byte> d)
    {
        // Any out-of-range read on a truncated or odd header ends in the catch below and gives
        // null instead of an exception.
        try
        {
            switch (TipoImagem(d))
            {
                case "png":
                    {
                        // PNG width and height are big-endian at offsets 16 and 20, inside IHDR,
                        // just after the 8-byte signature.
                        if (d.Length < 24) return null;
                        int w = LerBE32(d, 16), h = LerBE32(d, 20);
                        double dx = 0, dy = 0;
                        int p = 8;
                        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC,
                        // hence the step of 12 + len. The walk stops at IDAT, because the metadata
                        // chunks come before the image data, or when a length runs past the
                        // buffer.
                        while (p + 12 <= d.Length)
                        {
                            int len = LerBE32(d, p);
                            if (len < 0 || p + 12L + len > d.Length) break;
                            // The unit byte of pHYs is at data offset 8 (p + 16); 1 means pixels
                            // per metre. Times 0.0254 this gives DPI, e.g. 3780 px/m → 96.012 DPI.
                            if (d[p + 4] == 'p' && d[p + 5] == 'H' && d[p + 6] == 'Y' && d[p + 7] == 's' && len >= 9 && d[p + 16] == 1)
                            {
                                dx = LerBE32(d, p + 8) * 0.0254;
                                dy = LerBE32(d, p + 12) * 0.0254;
                            }
                            if (d[p + 4] == 'I' && d[p + 5] == 'D' && d[p + 6] == 'A' && d[p + 7] == 'T') break;
                            p += 12 + len;
                        }
                        // A DPI of zero means none was found; TamanhoNatural then uses 96.
                        return w > 0 && h > 0 ? (w, h, dx, dy) : null;
                    }
                case "jpeg":
                    {
                        // The scan starts after the start-of-image marker. Non-0xFF bytes and 0xFF
                        // fill bytes are skipped one at a time. Standalone markers (SOI, 0x01 and
                        // RST0–RST7) have no length field and take two bytes.
                        int p = 2;
                        double dx = 0, dy = 0;
                        while (p + 4 <= d.Length)
                        {
                            if (d[p] != 0xFF) { p++; continue; }
                            byte m = d[p + 1];
                            if (m == 0xFF) { p++; continue; }
                            if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { p += 2; continue; }
                            // The big-endian segment length counts its own two bytes, so the next
                            // marker starts at p + 2 + len.
                            int len = (d[p + 2] << 8) | d[p + 3];
                            if (len < 2) return null;
                            // JFIF APP0 density: units 1 are dots per inch and are used as they
                            // are. Units 2 are dots per cm, times 2.54, e.g. 118 → 299.72 DPI.
                            // Units 0 leave DPI at zero.
                            if (m == 0xE0 && len >= 14 && p + 16 <= d.Length && d[p + 4] == 'J' && d[p + 5] == 'F' && d[p + 6] == 'I' && d[p + 7] == 'F')
                            {
                                int u = d[p + 11];
                                int dxr = (d[p + 12] << 8) | d[p + 13], dyr = (d[p + 14] << 8) | d[p + 15];
                                if (u == 1) { dx = dxr; dy = dyr; }
                                else if (u == 2) { dx = dxr * 2.54; dy = dyr * 2.54; }
                            }
                            // Start-of-frame markers C0–CF, except C4, C8 and CC, hold height at p
                            // + 5 and width at p + 7. The first one found ends the scan.
                            if (m is >= 0xC0 and <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                            {
                                if (p + 9 > d.Length) return null;
                                int h = (d[p + 5] << 8) | d[p + 6], w = (d[p + 7] << 8) | d[p + 8];
                                return w > 0 && h > 0 ? (w, h, dx, dy) : null;
                            }
                            p += 2 + len;
                        }
                        return null;
                    }
                case "gif":
                    // GIF logical screen width and height are little-endian at bytes 6–9. GIF
                    // holds no DPI, so zeros are returned.
                    return d.Length < 10 ? null : (d[6] | (d[7] << 8), d[8] | (d[9] << 8), 0.0, 0.0);
                case "bmp":
                    {
                        int w = BitConverter.ToInt32(d.Slice(18, 4));
                        // A negative BMP height marks top-down row order, so its absolute value is
                        // used. The resolution at offsets 38 and 42 is in pixels per metre and is
                        // only read when the header is long enough.
                        int h = Math.Abs(BitConverter.ToInt32(d.Slice(22, 4)));
                        double dx = 0, dy = 0;
                        if (d.Length >= 46)
                        {
                            dx = BitConverter.ToInt32(d.Slice(38, 4)) * 0.0254;
                            dy = BitConverter.ToInt32(d.Slice(42, 4)) * 0.0254;
                        }
                        return w > 0 && h > 0 ? (w, h, dx, dy) : null;
                    }
                default: return null;
            }
        }
        catch { return null; }
    }

    /// <summary>Tamanho natural em pt pelo DPI embutido (96 DPI se ausente ou extremo; 72×72 pt se ilegível).</summary>
    public static (double w, double h) TamanhoNatural(ReadOnlySpan<byte> d)
    {
        // A DPI outside (10, 5000) is treated as 96. Example: 800×600 px at 96.012 DPI → about
        // 599.9 × 449.9 pt. An unreadable header gives 72 × 72 pt.
        var info = InfoImagem(d);
        if (info == null) return (72, 72);
        double dx = info.Value.dpiX > 10 && info.Value.dpiX < 5000 ? info.Value.dpiX : 96;
        double dy = info.Value.dpiY > 10 && info.Value.dpiY < 5000 ? info.Value.dpiY : 96;
        return (info.Value.w * 72 / dx, info.Value.h * 72 / dy);
    }

    /// <summary>
    /// A big-endian signed read: values of 2^31 or more come out negative, and the PNG walk then
    /// rejects them as lengths or sizes.
    /// </summary>
    private static int LerBE32(ReadOnlySpan<byte> d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
    #endregion

    #region Embrulho BMP de DIB

    /// <summary>Re-embrulha um DIB (cabeçalho BITMAPINFOHEADER + dados) como arquivo BMP.</summary>
    public static byte[]? DibParaBmp(byte[] dib)
    {
        // A 14-byte file header is put in front of the DIB. Its pixel-data offset must point past
        // the info header and the colour table. A 12-byte core header keeps the bit count at
        // offset 10 and has 3-byte palette entries; 40-byte and larger headers keep it at offset
        // 14 and have 4-byte entries.
        if (dib.Length < 40) return null;
        int cab = BitConverter.ToInt32(dib, 0);
        if (cab < 12 || cab > dib.Length) return null;
        int bits = cab >= 40 ? BitConverter.ToUInt16(dib, 14) : BitConverter.ToUInt16(dib, 10);
        int clrUsado = cab >= 40 ? BitConverter.ToInt32(dib, 32) : 0;
        int comp = cab >= 40 ? BitConverter.ToInt32(dib, 16) : 0;
        // A palettised image whose colour count is zero has 2^bits entries, e.g. 8 bits → 256
        // entries → 1024 bytes. Example offset for a 40-byte header: 14 + 40 + 1024 = 1078.
        if (clrUsado <= 0 && bits <= 8) clrUsado = 1 << bits;
        if (clrUsado < 0 || clrUsado > 65536) return null;
        // Compression 3 with a plain 40-byte header puts three 4-byte masks after the header,
        // hence the extra 12 bytes.
        int tamPaleta = clrUsado * (cab >= 40 ? 4 : 3) + (comp == 3 && cab == 40 ? 12 : 0);
        var bmp = new byte[14 + dib.Length];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
        BitConverter.GetBytes(14 + cab + tamPaleta).CopyTo(bmp, 10);
        Buffer.BlockCopy(dib, 0, bmp, 14, dib.Length);
        return bmp;
    }

    #endregion

    /// <summary>Numeração em romanos (i, ii, iii, iv…) para valores decimais maiores ou iguais a 1.</summary>
    public static string Romano(int n)
    {
        // Values outside 1–3999 come back as decimal digits. Greedy subtraction turns 1994 into M,
        // CM, XC, IV = "MCMXCIV". The result is upper case; Numerar lowers it for the "i" format.
        if (n <= 0 || n >= 4000) return n.ToString();
        var sb = new StringBuilder();
        ReadOnlySpan<int> valores = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        string[] simbolos = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
        for (int i = 0; i < valores.Length; i++) { while (n >= valores[i]) { sb.Append(simbolos[i]); n -= valores[i]; } }
        return sb.ToString();
    }

    /// <summary>Numeração alfabética ('a', 'b'…) com duplicação (aa, bb…) quando sincronizado=true.</summary>
    public static string Letras(int n, bool maiusculas, bool sincronizado)
    {
        // Zero and negative values come back as digits. Synchronised: n = 28 gives 2 repeats of
        // the letter at index 1, "bb", with at most 50 repeats. Otherwise this is bijective base
        // 26: 28 → "ab", 27 → "aa", with at most 20 letters.
        if (n <= 0) return n.ToString();
        string r;
        if (sincronizado)
        {
            int reps = (n - 1) / 26 + 1;
            if (reps > 50) reps = 50;
            r = new string((char)('a' + (n - 1) % 26), reps);
        }
        else
        {
            var sb = new StringBuilder();
            for (int v = n; v > 0 && sb.Length < 20; v /= 26) { v--; sb.Insert(0, (char)('a' + v % 26)); }
            r = sb.ToString();
        }
        return maiusculas ? r.ToUpperInvariant() : r;
    }

    /// <summary>
    /// An empty format gives no number; "01" pads only 0–9 with a zero; unknown formats give plain
    /// decimal.
    /// </summary>
    public static string Numerar(int n, string formato) => formato switch
    {
        "" => "",
        "a" => Letras(n, false, false),
        "A" => Letras(n, true, false),
        "aa" => Letras(n, false, true),
        "AA" => Letras(n, true, true),
        "i" => Romano(n).ToLowerInvariant(),
        "I" => Romano(n),
        "01" => n is >= 0 and < 10 ? $"0{n}" : n.ToString(),
        "1º" => n + "º",
        _ => n.ToString(),
    };

    /// <summary>Number format of a list level nfc code (.doc and RTF share the codes).</summary>
    public static string FormatoNfc(int nfc) => nfc switch
    {
        1 => "I", 2 => "i", 3 => "A", 4 => "a", 5 => "1º", 22 => "01", 23 or 0xFF => "",
        _ => "1",
    };

    /// <summary>List level text with the \x00–\x08 placeholders replaced by each level's number.</summary>
    public static string TextoNivel(string modelo, int niveis, Func<int, string> numero)
    {
        // Example: the model "\x00.\x01." with niveis = 2 gives numero(0) + "." + numero(1) + ".".
        // Placeholders for levels at or above niveis are dropped.
        var sb = new StringBuilder();
        foreach (char ch in modelo)
        {
            if (ch < 0x09) // marcador de nível: substituído pelo número desse nível
            {
                if (ch < niveis) sb.Append(numero(ch));
            }
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Same text properties, field by field (such neighbouring runs are merged).</summary>
    public static bool MesmasProps(PropsTexto a, PropsTexto b) =>
        a.Fonte == b.Fonte && a.Tamanho == b.Tamanho && a.Negrito == b.Negrito &&
        a.Italico == b.Italico && a.Sublinhado == b.Sublinhado && a.Tachado == b.Tachado &&
        a.Maiusculas == b.Maiusculas && a.Versalete == b.Versalete && a.Oculto == b.Oculto &&
        a.Cor == b.Cor && a.Realce == b.Realce && a.Posicao == b.Posicao && a.Espacamento == b.Espacamento &&
        a.Link == b.Link;

    /// <summary>Target of a HYPERLINK field ("#bookmark" with \l); null without one.</summary>
    public static string? DestinoHyperlink(string instr, string[] tok)
    {
        // The scan starts at tok[1], after the field name. Switches \t, \o and \m take an
        // argument, which is skipped. The first token that is not a switch is the target; if the
        // instruction has a quoted span, the first such span is used instead, so targets with
        // spaces stay whole. With only switches the result is null.
        for (int k = 1; k < tok.Length; k++)
        {
            if (tok[k] == "\\l" && k + 1 < tok.Length)
                return "#" + tok[k + 1].Trim('"');
            if (tok[k].StartsWith('\\'))
            { if (tok[k] is "\\t" or "\\o" or "\\m") k++; continue; }
            // Destino pode conter espaços (aspas): o resto da instrução não é o destino.
            int q1 = instr.IndexOf('"'), q2 = q1 >= 0 ? instr.IndexOf('"', q1 + 1) : -1;
            return q1 >= 0 && q2 > q1 ? instr.Substring(q1 + 1, q2 - q1 - 1) : tok[k];
        }
        return null;
    }

    /// <summary>Line spacing in twips: multiple (240 = single), at least (positive) or exact (negative).</summary>
    public static void Entrelinha(PropsParagrafo pp, int linha, bool mult)
    {
        // In multiple mode, 360 twips → 1.5 lines, clamped to 0.1–20, and zero or negative values
        // → 1. Otherwise a non-negative value means "at least" and a negative one means exact,
        // both in points: -280 → exact 14 pt.
        if (mult) { pp.RegraEntrelinha = RegraEntrelinha.Multiplo; pp.Entrelinha = linha > 0 ? Math.Clamp(linha / 240.0, 0.1, 20) : 1; }
        else if (linha >= 0) { pp.RegraEntrelinha = RegraEntrelinha.NoMinimo; pp.Entrelinha = linha / 20.0; }
        else { pp.RegraEntrelinha = RegraEntrelinha.Exata; pp.Entrelinha = -linha / 20.0; }
    }

    /// <summary>Page from twip measures; absurd sizes become Letter.</summary>
    public static Pagina PaginaTwips(int w, int h, int ml, int mr, int mt, int mb, int cab, int rod)
    {
        // Dividing by 20 turns twips into points, e.g. 11906 × 16838 → 595.3 × 841.9 pt. A side
        // outside 36–14400 pt becomes 612 or 792. Margins and distances are clamped to half the
        // page; the top and bottom margins take their absolute value first.
        double largura = w / 20.0, altura = h / 20.0;
        if (largura < 36 || largura > 14400) largura = 612;
        if (altura < 36 || altura > 14400) altura = 792;
        return new Pagina
        {
            Largura = largura, Altura = altura,
            MargemEsquerda = Math.Clamp(ml / 20.0, 0, largura / 2),
            MargemDireita = Math.Clamp(mr / 20.0, 0, largura / 2),
            MargemSuperior = Math.Clamp(Math.Abs(mt / 20.0), 0, altura / 2),
            MargemInferior = Math.Clamp(Math.Abs(mb / 20.0), 0, altura / 2),
            DistanciaCabecalho = Math.Clamp(cab / 20.0, 0, altura / 2),
            DistanciaRodape = Math.Clamp(rod / 20.0, 0, altura / 2),
        };
    }

    #region Table grid (cell boundaries in twips)

    /// <summary>Boundaries of a table row (left edge, then each cell's right edge), made sane.</summary>
    public static List<int> LimitesLinha(List<int>? centros, int celulas)
    {
        // Without at least two given boundaries, each cell gets 2880 twips, with one cell when
        // celulas is 0. Cells beyond the boundaries each get 1440 twips at the end.
        var cent = new List<int>();
        if (centros is { Count: >= 2 }) cent.AddRange(centros);
        else
        {
            int acc = 0; cent.Add(0);
            for (int ci = 0; ci < Math.Max(1, celulas); ci++) { acc += 2880; cent.Add(acc); }
        }
        // Boundaries are forced to rise by at least 20 twips, e.g. [0, 3000, 2900] → [0, 3000,
        // 3020].
        for (int k = 1; k < cent.Count; k++) if (cent[k] <= cent[k - 1]) cent[k] = cent[k - 1] + 20;
        // Células a mais que limites: colunas de largura fixa no fim.
        while (cent.Count - 1 < celulas) cent.Add(cent[^1] + 1440);
        return cent;
    }

    /// <summary>One column grid from the boundaries of every row.</summary>
    public static List<int> GradeColunas(List<int> todos)
    {
        todos.Sort();
        var grade = new List<int>(); // limites a mais de 20 twips entre si formam colunas
        foreach (int ch in todos)
            if (grade.Count == 0 || ch - grade[^1] > 20) grade.Add(ch);
        if (grade.Count < 2) grade.Add(grade[0] + 1440);
        return grade;
    }

    /// <summary>Grid line nearest a boundary; on ties the first wins.</summary>
    public static int IndiceGrade(List<int> grade, int limite)
    {
        // The strict < keeps the first of equally close lines. An empty grid gives 0.
        int idx = 0, melhor = int.MaxValue;
        for (int k = 0; k < grade.Count; k++) { int d = Math.Abs(grade[k] - limite); if (d < melhor) { melhor = d; idx = k; } }
        return idx;
    }

    #endregion

    #region Extração de texto plano (filtros/inspeção)

    /// <summary>Texto plano de uma sequência de blocos (para inspeção e testes).</summary>
    public static void TextoBlocos(IEnumerable<Bloco> blocos, StringBuilder sb)
    {
        // A paragraph adds its list label, its text and a newline. Tables are walked row by row
        // and cell by cell, recursively. Other block types add nothing.
        foreach (var b in blocos)
        {
            if (b is Paragrafo p) sb.Append(p.RotuloLista).Append(p.TextoPlano()).Append('\n');
            else if (b is Tabela t)
                foreach (var l in t.Linhas)
                    foreach (var c in l.Celulas) TextoBlocos(c.Blocos, sb);
        }
    }
    #endregion
}
