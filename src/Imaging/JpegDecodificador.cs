using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;

namespace Talvibex.Core.Imaging;

// Decodificador JPEG próprio: sequencial e progressivo de 8 bits, com 1, 3 ou 4 componentes e
// entropia Huffman. Aritmético, sem perdas, hierárquico, 12 bits e 2 componentes ficam como
// `NotSupportedException`, nunca "lixo" silencioso.
//
// Fluxo: catalogar marcadores (tabelas/quantização/DRI), decodificar a entropia em blocos
// de 8×8 coeficientes int16 e, por fim, reconstruir (quantização → IDCT → upsampling → cor) linha
// a linha direto no Bitmap.
//
// Além dos pixels: a passagem só de cabeçalho (`apenasCabecalho`, que para no primeiro scan),
// a leitura de JFIF/EXIF/Adobe, os campos que o cabeçalho já revela (`Info()`) e a saída de
// coeficientes (`LerCoeficientes`).
internal sealed class JpegDecodificador
{
    private readonly byte[] _d;
    // Intervalo de reinício (RSTn) em MCUs — do DRI; 0 = sem reinícios.
    private int _ri;
    // Metadados do cabeçalho (preenchidos por Percorrer).
    private bool _jfif;
    private int _jfifUn, _jfifX, _jfifY;   // JFIF: unidade 1..2 (0 = sem unidade, densidade só razão) e densidades
    private double _exifX, _exifY;         // EXIF: resolução (0 = ausente), na unidade de _exifUn
    private int _jfifVer, _jfifTam;
    private readonly bool _soCoefs;
    private bool _eoi;                     // marcador EOI encontrado (imagem inteira estava no buffer)
    internal bool Falhou;      // erro de entropia ou reinício fora de ordem (decodificação tolerante)
    private bool _temFrame;
    private bool _prog;
    private bool _arit;
    private bool _algumScan;
    private int _W, _H, _prec;
    private int _hmax, _vmax;            // fatores de amostragem máximos dos componentes
    private int _mcusX, _mcusY;          // tamanho do grid de MCUs/MCUs intercalados
    // Leitor de bits da entropia.
    private ulong _buf;
    private int _cnt;
    private int _pos;
    private int _pad;                    // bits de enchimento (zeros) acrescentados após marcador/fim
    private int _eobrun;
    private bool _marc;                  // marcador encontrado no fluxo entrópico
    private bool _estouro;               // consumiu bits de enchimento
    private readonly ushort[][] _q = new ushort[4][]; // tabelas de quantização, na ordem natural
    private readonly JpegHuff[] _dcT = new JpegHuff[4];
    private readonly JpegHuff[] _acT = new JpegHuff[4];
    private Comp[] _c = Array.Empty<Comp>();

    // APP14 Adobe: transform (0 RGB, 1 YCbCr, 2 YCCK; -1 ausente).
    private int _adobe = -1;
    // APP1 Exif: orientação 1..8 (1 = padrão). Só leitura — não aplicamos ao pixel.
    private int _exifOri = 1;
    // APP1 Exif: ResolutionUnit (2 polegadas, 3 cm).
    private int _exifUn = 2;

    private sealed class Comp
    {
        public int Id, H, V, Tq;
        public int Bw, Bh, BwA, BhA;          // blocos para as dimensões e alinhados a MCUs
        public int Dw, Dh;                    // dimensões efetivas do componente (pixels)
        public short[]? Coefs;                // coeficientes (progressivo / saída de coeficientes)
        public byte[]? Plano;                 // calculado (BhA·8 × Stride)

        public int Stride;
        public int Pred;                      // preditor DC (linha ativa)
        public int Dc, Ac;                    // tabelas do scan atual
        public short[]? Lote;                 // lote de coeficientes (sequencial em IDCT direto)
        public ushort[]? QuantScan;           // quantização CONGELADA no primeiro scan do componente.
    }

    internal JpegDecodificador(byte[] d, bool soCoeficientes = false)
    {
        _d = d;
        // `soCoeficientes` decodifica até o EOI guardando só os coeficientes, sem IDCT/cor.
        _soCoefs = soCoeficientes;
    }

    private static InvalidDataException Erro(string msg) => new("JPEG corrompido: " + msg);

    // ---- informações do cabeçalho e leitura completa de coeficientes ----------------
    // `Info` expõe o que os segmentos de cabeçalho já revelaram — chamar DEPOIS de `Percorrer` na
    // passagem só de cabeçalho (`apenasCabecalho`).
    internal JpegInfo Info()
    {
        double dx = 0, dy = 0;
        // JFIF density takes precedence over EXIF. Unit 0 (aspect ratio only) yields no DPI.
        if (_jfif && (_jfifUn is 1 or 2) && _jfifX > 0 && _jfifY > 0)
        {
            // Dots per cm are converted to DPI: 28 dpcm × 2.54 = 71.12 dpi.
            double k = _jfifUn == 2 ? 2.54 : 1.0;       // unidade 2 = pontos/cm; 1 = pontos/polegada
            dx = _jfifX * k; dy = _jfifY * k;
        }
        else if (_exifX > 0 && _exifY > 0 && _exifUn is 2 or 3)
        {
            double k = _exifUn == 3 ? 2.54 : 1.0;       // unidade 3 = pontos/cm; 2 = pontos/polegada
            dx = _exifX * k; dy = _exifY * k;
        }
        if (!_temFrame) throw Erro("marcador SOF ausente.");
        return new JpegInfo
        {
            Width = _W, Height = _H, Components = _c.Length,
            Progressive = _prog, Arithmetic = _arit, BitsPerSample = _prec,
            AdobeInverted = _adobe >= 0 && _c.Length == 4,
            AdobeTransform = _adobe,
            ExifOrientation = _exifOri,
            DpiX = dx, DpiY = dy,
            IsCmyk = _c.Length == 4,
        };
    }

    // Segmentação tolerante: bytes de enchimento entre marcadores, marcadores desconhecidos e
    // truncamento depois de dados de imagem são recuperáveis; sem frame utilizável a falha segue
    // como InvalidDataException. EOI encerra válido. Com `apenasCabecalho`, para no primeiro
    // marcador de scan depois do SOF (ou num segundo SOF), sem tocar na entropia.
    internal void Percorrer(ReadOnlySpan<byte> d, bool apenasCabecalho)
    {
        int total = d.Length;
        if (total < 4 || d[0] != 0xFF || d[1] != 0xD8) throw Erro("assinatura SOI ausente.");
        int i = 2;
        while (i < total)
        {
            // Resíduo entre segmentos: qualquer número de bytes de enchimento 0xFF antes do marcador
            // real; um enchimento fora de segmento não é corrupção.
            while (i < total && d[i] != 0xFF) i++;
            while (i < total && d[i] == 0xFF) i++;
            if (i >= total) break;
            byte m = d[i++];
            if (m == 0x00) continue;                   // 0xFF 0x00 fora de segmento: inerte.
            if (m == 0x01) continue;                   // TEM autônomo.
            // 208..216 are RST0..RST7 plus SOI (0xD8), all without a length field.
            if (m >= 208 && m <= 216) continue;        // RSTn/SOI autônomos fora do scan.
            if (m == 0xD9) { _eoi = true; break; }     // EOI.
            if (i + 2 > total) break;                  // truncado
            int len = (d[i] << 8) | d[i + 1];
            if (len < 2) throw Erro("segmento com tamanho inválido.");
            int end = i + len;
            // Segmentos de tabela/frame/scan cortados antes de qualquer scan invalidam o arquivo.
            bool cabecalho = m == 0xC4 || m == 0xDA || m == 0xDB || m == 0xDD
                || (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC);
            if (end > total)
            {
                // A truncated header segment is fatal only before the first scan. After image
                // data, stop and keep what was decoded.
                if (!cabecalho || _algumScan) break;   // truncado: entropia cortada é decodificável
                throw Erro("arquivo truncado no cabeçalho.");
            }
            ReadOnlySpan<byte> s = d.Slice(i + 2, len - 2);
            i = end;
            switch (m)
            {
                case 0xC0: case 0xC1: case 0xC2: case 0xC3:
                case 0xC5: case 0xC6: case 0xC7:
                case 0xC9: case 0xCA: case 0xCB: case 0xCD: case 0xCE: case 0xCF:
                    if (_temFrame)
                    {
                        if (apenasCabecalho) return;
                        // A second SOF (multiple frames) is not decoded; ending the scan keeps the
                        // first frame.
                        i = total;                      // segundo SOF: encerra a varredura
                        break;
                    }
                    LerSof(m, s, apenasCabecalho); break;
                case 0xC4: LerDht(s); break;
                case 0xDB: LerDqt(s); break;
                case 0xDD:                                  // DRI
                    if (s.Length >= 2) _ri = (s[0] << 8) | s[1];
                    break;
                case 0xE0: LerApp0(s); break;               // JFIF: unidade/densidade/versão
                case 0xE1: LerApp1(s); break;               // EXIF: orientação/resolução
                case 0xEE: LerApp14(s); break;              // Adobe
                case 0xDA:                                  // SOS
                    if (!_temFrame) throw Erro("SOS antes do SOF.");
                    if (apenasCabecalho) return;
                    // Returns the position of the next marker after the entropy data, so the loop
                    // resumes there.
                    i = DecodificarScan(s, end);
                    _algumScan = true;
                    break;
                case 0xDC: break;                           // DNL fora de scan: irrelevante.
                case 0xDE:
                    continue; // DHP: ignorado.
                default:
                    continue;                                // APPn desconhecidos, COM e afins
            }
        }
        if (!_temFrame) throw Erro("marcador SOF ausente.");
        if (!apenasCabecalho && !_algumScan) throw Erro("nenhum dado de imagem (SOS) encontrado.");
    }

    private void LerSof(byte m, ReadOnlySpan<byte> s, bool apenasCabecalho)
    {
        if (s.Length < 6) throw Erro("SOF curto.");
        _prec = s[0];
        _H = (s[1] << 8) | s[2];
        _W = (s[3] << 8) | s[4];
        int nc = s[5];
        _prog = m is 0xC2 or 0xC6 or 0xCA or 0xCE;
        _arit = m >= 0xC9;
        if (nc is < 1 or > 4 || s.Length < 6 + 3 * nc) throw Erro("número de componentes inválido.");

        _c = new Comp[nc];
        _hmax = 1; _vmax = 1;
        for (int k = 0; k < nc; k++)
        {
            int p = 6 + k * 3;
            var c = new Comp
            {
                Id = s[p], H = (s[p + 1] >> 4), V = (s[p + 1] & 15), Tq = s[p + 2],
            };
            if (c.H is < 1 or > 4 || c.V is < 1 or > 4) throw Erro("fatores de amostragem inválidos.");
            if (c.Tq > 3) throw Erro("tabela de quantização inválida.");
            _c[k] = c;
            if (c.H > _hmax) _hmax = c.H;
            if (c.V > _vmax) _vmax = c.V;
        }
        _temFrame = true;
        if (apenasCabecalho) return; // passagem só de cabeçalho termina aqui.

        if (_arit) throw new NotSupportedException("JPEG com codificação aritmética não é suportado.");
        if (m is 0xC3 or 0xC7 or 0xCB or 0xCF) throw new NotSupportedException("JPEG sem perdas (lossless) não é suportado.");
        if (m is 0xC5 or 0xC6 or 0xC7) throw new NotSupportedException("JPEG hierárquico não é suportado.");
        if (_prec == 12) throw new NotSupportedException("JPEG de 12 bits por amostra não é suportado.");
        if (_prec != 8) throw Erro($"precisão de {_prec} bits inválida.");
        if (_W == 0) throw Erro("largura zero.");
        if (_H == 0) throw new NotSupportedException("JPEG com altura definida por DNL não é suportado.");
        if (nc == 2) throw new NotSupportedException("JPEG com 2 componentes não é suportado.");
        long px = (long)_W * _H;
        if (px > 268_435_456) throw new InvalidDataException($"JPEG grande demais ({_W}×{_H}).");
        // Plausibility check for more than 1 MP: the file must hold at least 1 byte per 4096
        // pixels. Dividing instead of multiplying avoids overflow.
        if (px > 1_048_576 && _d is not null && px / 4096 > _d.Length)   // overflow-safe
            throw Erro("dimensões incompatíveis com o tamanho do arquivo."); // dims inconsistentes
        _mcusX = (_W + 8 * _hmax - 1) / (8 * _hmax);
        _mcusY = (_H + 8 * _vmax - 1) / (8 * _vmax);
        foreach (var c in _c)
        {
            // Component dimensions round up, as in T.81 A.1.1. For example, W = 101 with H = 1 and
            // hmax = 2 gives Dw = 51.
            c.Dw = (int)(((long)_W * c.H + _hmax - 1) / _hmax);
            c.Dh = (int)(((long)_H * c.V + _vmax - 1) / _vmax);
            c.Bw = (c.Dw + 7) / 8; c.Bh = (c.Dh + 7) / 8;
            // BwA/BhA include MCU padding so interleaved scans and the plane never index outside.
            // For example, W = 17 and hmax = 2 give 2 MCUs, so a 1×1 chroma has BwA = 2.
            c.BwA = Math.Max(c.Bw, _mcusX * c.H);
            c.BhA = Math.Max(c.Bh, _mcusY * c.V);
            c.Stride = c.BwA * 8;
        }
    }

    private void LerDht(ReadOnlySpan<byte> s)
    {
        int p = 0;
        while (p + 17 <= s.Length)
        {
            int tc = s[p] >> 4, th = s[p] & 15;
            ReadOnlySpan<byte> bits = s.Slice(p + 1, 16);
            int total = 0;
            for (int k = 0; k < 16; k++) total += bits[k];
            if (tc > 1 || th > 3 || total > 256 || p + 17 + total > s.Length) throw Erro("tabela Huffman inválida.");
            var tabela = JpegHuff.Criar(bits, s.Slice(p + 17, total));
            if (tc == 0) _dcT[th] = tabela; else _acT[th] = tabela;
            p += 17 + total;
        }
    }

    private void LerDqt(ReadOnlySpan<byte> s)
    {
        int p = 0;
        while (p < s.Length)
        {
            int pq = s[p] >> 4, tq = s[p] & 15;
            int bytes = pq == 0 ? 64 : 128;
            if (tq > 3 || pq > 1) throw Erro("tabela de quantização inválida.");
            if (p + 1 + bytes > s.Length) throw Erro("tabela de quantização inválida.");
            var q = new ushort[64];
            for (int k = 0; k < 64; k++)
                q[JpegComum.ZigZag[k]] = pq == 0 ? s[p + 1 + k] : (ushort)((s[p + 1 + 2 * k] << 8) | s[p + 2 + 2 * k]);
            _q[tq] = q;
            p += 1 + bytes;
        }
    }

    private void LerApp0(ReadOnlySpan<byte> s)
    {
        if (s.Length >= 12 && s[0] == 'J' && s[1] == 'F' && s[2] == 'I' && s[3] == 'F' && s[4] == 0)
        {
            _jfif = true;
            _jfifUn = s[7];
            _jfifX = (s[8] << 8) | s[9];
            _jfifY = (s[10] << 8) | s[11];
            _jfifVer = (s[5] << 8) | s[6];
            _jfifTam = s.Length;
        }
    }

    private void LerApp1(ReadOnlySpan<byte> s)
    {
        if (s.Length >= 14 && s[0] == 'E' && s[1] == 'x' && s[2] == 'i' && s[3] == 'f'
            && s[4] == 0 && s[5] == 0
            && ExifLeitor.Ler(s.Slice(6), out var ori, out var sx, out var sy, out var unidade))
        {
            _exifOri = ori;
            _exifX = sx;
            _exifY = sy;
            _exifUn = unidade;
        }
    }

    private void LerApp14(ReadOnlySpan<byte> s)
    {
        // The transform byte sits at offset 11 of APP14 (after "Adobe", version and two flag
        // fields). It is only read when the segment has at least 12 bytes.
        if (s.Length >= 12 && s[0] == 'A' && s[1] == 'd' && s[2] == 'o' && s[3] == 'b' && s[4] == 'e')
            _adobe = s[11];
    }

    // ---------------------------------------------------------------- leitor de bits

    private void ReiniciarLeitor(int pos)
    {
        _pos = pos; _buf = 0; _cnt = 0; _pad = 0; _marc = false; _estouro = false; _eobrun = 0;
        foreach (var c in _c) c.Pred = 0;
    }

    private void Encher()
    {
        byte[] d = _d;
        int n = d.Length;
        // Keeps at least 57 valid bits so a 16-bit Huffman code plus up to 16 value bits fit after
        // a single refill.
        while (_cnt <= 56)
        {
            ulong b;
            // After a marker or the end of data, zero bytes are fed and counted in _pad. Consumir
            // flags _estouro once real bits run out, so the block is marked dead instead of
            // reading past the buffer.
            if (_marc || _pos >= n) { b = 0; _pad += 8; }
            else
            {
                byte x = d[_pos];
                if (x == 0xFF)
                {
                    // Only 0xFF 0x00 is stuffing. Any other following byte, or 0xFF as the last
                    // byte, is a marker, and _pos stays on it so Reinicio and DecodificarScan can
                    // find it.
                    if (_pos + 1 >= n || d[_pos + 1] != 0)
                    {
                        // marcador (FFNN): enche com zeros; o scan para na MCU atual
                        _marc = true;
                        b = 0; _pad += 8;
                    }
                    else { _pos += 2; b = 0xFF; }    // byte stuffing
                }
                else { _pos++; b = x; }
            }
            _buf |= b << (56 - _cnt);
            _cnt += 8;
        }
    }

    private void Consumir(int n)
    {
        _buf <<= n;
        _cnt -= n;
        // _cnt dropping below _pad means padding bits were consumed as data. _pad is clamped so
        // the test stays true only for bits that are actually missing.
        if (_cnt < _pad) { _estouro = true; _pad = _cnt; }
    }

    private int Bits(int n)
    {
        if (n == 0) return 0;
        if (_cnt < n) Encher();
        int v = (int)(_buf >> (64 - n));
        Consumir(n);
        return v;
    }

    /// <summary>
    /// JPEG sign extension: with s = 3, v = 2 (below 4) gives 2 − 7 = −5, and v = 5 gives 5.
    /// </summary>
    private static int Estender(int v, int s)
        => v >= 1 << (s - 1) ? v : v - ((1 << s) - 1);

    private int Huff(JpegHuff t)
    {
        if (_cnt < 16) Encher();
        // Top 9 bits of the 64-bit buffer index the fast tables LookLen/LookVal. A zero length
        // means the code is longer than 9 bits.
        int top = (int)(_buf >> 55);
        int l = t.LookLen[top];
        if (l != 0) { Consumir(l); return t.LookVal[top]; }
        // Slow path: canonical Huffman search by code length. An index past Vals or no match by
        // length 16 raises JpegErroEntropia, which the scan loop turns into a lost interval.
        for (int cur = 10; cur <= 16; cur++)
        {
            int code = (int)(_buf >> (64 - cur));
            if (code <= t.MaxCode[cur])
            {
                int idx = t.ValPtr[cur] + code - t.MinCode[cur];
                if ((uint)idx >= (uint)t.Vals.Length) throw JpegErroEntropia.Instancia; // segmento DHT inválido
                Consumir(cur);
                return t.Vals[idx];
            }
        }
        throw JpegErroEntropia.Instancia;              // código fora da tabela Huffman.
    }

    private int ProximoMarcador(int p)
    {
        byte[] d = _d;
        while (p + 1 < d.Length)
        {
            if (d[p] == 0xFF)
            {
                byte x = d[p + 1];
                if (x == 0xFF) p++;                     // byte de enchimento
                else if (x == 0x00) p += 2;             // byte stuffing
                else return p;
            }
            else p++;
        }
        return -1;
    }

    // ---------------------------------------------------------------- scan

    // Decodifica um scan a partir de `inicioDados` (logo após o segmento SOS) e devolve a posição
    // do próximo marcador que não seja RSTn (ou o fim do buffer).
    private int DecodificarScan(ReadOnlySpan<byte> s, int inicioDados)
    {
        if (s.Length < 1) throw Erro("SOS curto.");
        int ns = s[0];
        if (ns is < 1 or > 4 || s.Length < 1 + 2 * ns + 3) throw Erro("SOS inválido.");
        var sc = new Comp[ns];
        for (int k = 0; k < ns; k++)
        {
            int id = s[1 + 2 * k], tabs = s[2 + 2 * k];
            Comp? comp = null;
            foreach (var x in _c)
            {
                if (x.Id == id) { comp = x; break; }
            }
            if (comp is null) throw Erro("SOS referencia componente inexistente.");
            comp.Dc = tabs >> 4;
            comp.Ac = tabs & 15;
            if (comp.Dc > 3 || comp.Ac > 3) throw Erro("SOS com tabela Huffman inválida.");
            sc[k] = comp;
        }

        int p = 1 + 2 * ns;
        int ss = s[p], se = s[p + 1], ah = s[p + 2] >> 4, al = s[p + 2] & 15;
        // modo: 0 sequencial, 1 DC inicial, 2 DC refinamento, 3 AC inicial, 4 AC refinamento
        int modo;
        if (!_prog)
        {
            modo = 0; ss = 0; se = 63;
        }
        else
        {
            // T.81 limits successive approximation; above 13, shifts such as 1 << al would exceed
            // int16 coefficients.
            if (ss > se || se > 63 || al > 13 || ah > 13) throw Erro("parâmetros de scan progressivo inválidos.");
            if (ss == 0)
            {
                if (se != 0) throw Erro("scan DC progressivo inválido.");
                modo = ah == 0 ? 1 : 2;
            }
            else
            {
                // Progressive AC scans must be non-interleaved, so the loop uses the component's
                // own block grid.
                if (ns != 1) throw Erro("scan AC progressivo com mais de um componente.");
                modo = ah == 0 ? 3 : 4;
            }
        }

        foreach (var c in sc)
        {
            // Sem DHT: tabelas Huffman padrão (T.81 K.3).
            if (modo <= 1 && _dcT[c.Dc] is null)
                _dcT[c.Dc] = c.Dc == 0
                    ? JpegHuff.Criar(JpegComum.DcLumaBits, JpegComum.DcLumaVals)
                    : JpegHuff.Criar(JpegComum.DcCromaBits, JpegComum.DcCromaVals);
            if ((modo == 0 || modo >= 3) && _acT[c.Ac] is null)
                _acT[c.Ac] = c.Ac == 0
                    ? JpegHuff.Criar(JpegComum.AcLumaBits, JpegComum.AcLumaVals)
                    : JpegHuff.Criar(JpegComum.AcCromaBits, JpegComum.AcCromaVals);
            // Only the first scan for each component records the quantization table. Coeficientes
            // later rejects the file if the DQT changed afterwards.
            if (_soCoefs && c.QuantScan is null) c.QuantScan = (ushort[])Quant(c).Clone();
            if (modo == 0 && !_soCoefs && c.Plano is null)
            {
                long tamPlano = (long)c.Stride * c.BhA * 8;
                if (tamPlano > int.MaxValue) throw Erro("imagem grande demais.");
                c.Plano = new byte[tamPlano];
            }
            if ((modo != 0 || _soCoefs) && c.Coefs is null)
            {
                long tamCoefs = (long)c.BwA * c.BhA * 64;
                if (tamCoefs > int.MaxValue) throw Erro("imagem grande demais.");
                c.Coefs = new short[tamCoefs];
            }
        }

        bool intercalado = ns > 1;
        // Non-interleaved scans walk the component's own blocks (Bw×Bh, no MCU padding).
        // Interleaved scans walk the MCU grid, which includes the padding blocks in BwA/BhA.
        int linhas = intercalado ? _mcusY : sc[0].Bh;
        int colunas = intercalado ? _mcusX : sc[0].Bw;
        if (intercalado)
        {
            int blocos = 0;
            foreach (var c in sc) blocos += c.H * c.V;
            // T.81 limits an interleaved MCU to 10 blocks. For example, 4:2:0 gives 4+1+1 = 6.
            if (blocos > 10) throw Erro("MCU com blocos demais.");
        }

        // Sequencial com pixels: coeficientes num lote de linhas de MCUs, com IDCT direto no plano.
        int tamLote = 1;
        bool direto = modo == 0 && !_soCoefs;
        if (direto)
        {
            int blocosLinha = 0;
            foreach (var c in sc) blocosLinha += intercalado ? c.BwA * c.V : c.BwA;
            // Caps the batch at about 16384 blocks of 64 shorts (2 MiB) per scan, at least one MCU
            // row and at most the whole scan.
            tamLote = Math.Clamp(16384 / Math.Max(1, blocosLinha), 1, linhas);
            foreach (var c in sc)
            {
                int n = tamLote * (intercalado ? c.V : 1) * c.BwA * 64;
                if (c.Lote is null || c.Lote.Length < n) c.Lote = new short[n];
                else Array.Clear(c.Lote, 0, n);
            }
        }

        ReiniciarLeitor(inicioDados);
        int restam = _ri, esperado = 0, r0 = 0;
        bool morto = false, fimScan = false;
        for (int my = 0; my < linhas; my++)
        {
            for (int mx = 0; mx < colunas; mx++)
            {
                if (_ri > 0)
                {
                    if (restam == 0)
                    {
                        Reinicio(ref esperado, ref morto, ref fimScan);
                        restam = _ri;
                    }
                    restam--;
                }
                // Lost MCUs are skipped but still counted against the restart interval so the
                // restart index stays aligned.
                if (morto || fimScan) continue;     // intervalo perdido: blocos ficam zerados
                try
                {
                    if (intercalado)
                    {
                        foreach (var c in sc)
                            for (int v = 0; v < c.V; v++)
                                for (int h = 0; h < c.H; h++)
                                {
                                    int bx = mx * c.H + h, by = my * c.V + v;
                                    // In direct mode the block row is made relative to the batch:
                                    // by − r0·V indexes Lote, which holds only tamLote MCU rows.
                                    DecodificarBloco(c, modo, ss, se, ah, al, bx, by, direto ? by - r0 * c.V : by);
                                }
                    }
                    else
                    {
                        DecodificarBloco(sc[0], modo, ss, se, ah, al, mx, my, direto ? my - r0 : my);
                    }
                }
                catch (JpegErroEntropia)
                {
                    morto = true;
                }
                if (_estouro) morto = true;
                if (morto) Falhou = true;
                // Without DRI there is no marker to resync on, so the rest of the scan is dropped
                // and its blocks keep zeros (or 128 in planes never decoded).
                if (morto && _ri == 0) fimScan = true;   // sem reinícios não há como ressincronizar
            }
            // When a batch fills, or at the last row, its IDCT is flushed into the plane and the
            // batch is reused from row my + 1.
            if (direto && (my - r0 + 1 == tamLote || my == linhas - 1))
            {
                IdctLote(sc, intercalado, r0, my + 1);
                r0 = my + 1;
            }
        }

        // If no marker stopped the reader, the search backs up 8 bytes because the 64-bit buffer
        // may have prefetched past the end of the entropy data. It never goes back before the scan
        // start.
        int fim = _marc ? _pos : ProximoMarcador(Math.Max(inicioDados, _pos - 8));
        if (fim < 0) return _d.Length;
        // RSTn residuais depois do scan não encerram nada.
        while (fim >= 0 && fim + 1 < _d.Length && _d[fim + 1] >= 0xD0 && _d[fim + 1] <= 0xD7)
            fim = ProximoMarcador(fim + 2);
        return fim >= 0 ? fim : _d.Length;
    }

    // Ressincroniza no marcador RSTn esperado. Marcador adiantado (perda de intervalos) deixa o
    // intervalo atual como perdido; marcador atrasado ou lixo é pulado até o próximo.
    private void Reinicio(ref int esperado, ref bool morto, ref bool fimScan)
    {
        byte[] d = _d;
        int p = _marc ? _pos : ProximoMarcador(_pos);
        // Every restart resets all DC predictors and the EOB run, as at the start of a scan.
        foreach (var c in _c) c.Pred = 0;
        _eobrun = 0;
        while (true)
        {
            if (p < 0 || p + 1 >= d.Length)
            {
                // Sem mais marcadores: o restante do scan está perdido.
                Falhou = true;
                fimScan = true;
                morto = true;
                _pos = d.Length; _marc = true; _buf = 0; _cnt = 0; _pad = 0;
                return;
            }
            int m = d[p + 1];
            int alvo = 0xD0 + esperado;
            bool rst = m >= 0xD0 && m <= 0xD7;
            // acao: 1 = ressincroniza aqui, 2 = pula para o próximo marcador, 3 = intervalo perdido
            int acao;
            // Non-RST markers below 0xC0 are treated as junk to skip. Markers from 0xC0 up (SOF,
            // DHT, SOS, EOI…) mean the interval is lost and decoding parks on that marker.
            if (!rst) acao = m < 0xC0 ? 2 : 3;
            else if (m == alvo) acao = 1;
            else if (m == 0xD0 + ((esperado + 1) & 7) || m == 0xD0 + ((esperado + 2) & 7)) acao = 3;
            else if (m == 0xD0 + ((esperado - 1) & 7) || m == 0xD0 + ((esperado - 2) & 7)) acao = 2;
            else acao = 1;
            if (acao != 1 || m != alvo) Falhou = true;

            if (acao == 1)
            {
                // After accepting a marker, the next expected index follows the marker actually
                // seen, modulo 8 (RST0..RST7).
                esperado = ((rst ? m - 0xD0 : esperado) + 1) & 7;
                _pos = p + 2; _buf = 0; _cnt = 0; _pad = 0; _marc = false; _estouro = false;
                morto = false;
                return;
            }
            if (acao != 2) break;
            p = ProximoMarcador(p + 2);
        }
        // Lost interval: the reader stays parked on the marker (_marc) so the next Reinicio
        // re-examines that same marker.
        esperado = (esperado + 1) & 7;
        _pos = p; _marc = true; _buf = 0; _cnt = 0; _pad = 0; _estouro = false;
        morto = true;
    }

    private void DecodificarBloco(Comp c, int modo, int ss, int se, int ah, int al, int bx, int by, int byLocal)
    {
        short[] arr;
        int ofs;
        if (modo == 0 && !_soCoefs) { arr = c.Lote!; ofs = (byLocal * c.BwA + bx) * 64; }
        else { arr = c.Coefs!; ofs = (by * c.BwA + bx) * 64; }
        Span<short> blk = arr.AsSpan(ofs, 64);
        int[] zz = JpegComum.ZigZag;

        switch (modo)
        {
            case 0:
            {
                int t = Huff(_dcT[c.Dc]);
                // A DC category above 15 cannot come from valid data and would exceed the
                // Bits/Estender range.
                if (t > 15) throw JpegErroEntropia.Instancia;
                c.Pred += t == 0 ? 0 : Estender(Bits(t), t);
                blk[0] = (short)c.Pred;
                var tabAc = _acT[c.Ac];
                for (int k = 1; k < 64;)
                {
                    int rs = Huff(tabAc);
                    int r = rs >> 4;
                    t = rs & 15;
                    if (t != 0)
                    {
                        k += r;
                        // A run past position 63 would write outside the block, so it is treated
                        // as an entropy error.
                        if (k > 63) throw JpegErroEntropia.Instancia;
                        blk[zz[k]] = (short)Estender(Bits(t), t);
                        k++;
                    }
                    else if (r == 15) k += 16;     // ZRL
                    else break;                    // EOB
                }
                return;
            }
            case 1:
            {
                int t = Huff(_dcT[c.Dc]);
                if (t > 15) throw JpegErroEntropia.Instancia;
                c.Pred += t == 0 ? 0 : Estender(Bits(t), t);
                // The first DC pass stores the value shifted by Al; refinement scans later OR in
                // the lower bits (mode 2).
                blk[0] = (short)(c.Pred << al);
                return;
            }
            case 2:
                if (Bits(1) != 0) blk[0] |= (short)(1 << al);
                return;
            case 3:
            {
                if (_eobrun > 0) { _eobrun--; return; }
                var tabAc = _acT[c.Ac];
                for (int k = ss; k <= se;)
                {
                    int rs = Huff(tabAc);
                    int r = rs >> 4, t = rs & 15;
                    if (t != 0)
                    {
                        k += r;
                        if (k > 63) throw JpegErroEntropia.Instancia;
                        blk[zz[k]] = (short)(Estender(Bits(t), t) * (1 << al));
                        k++;
                    }
                    else if (r < 15)
                    {
                        // In the first AC pass an EOBRUN of 2^r + extra bits counts this block
                        // too, so the block-skip counter keeps one less.
                        _eobrun = (1 << r) - 1;       // EOBRUN: este bloco e os próximos
                        if (r > 0) _eobrun += Bits(r);
                        break;
                    }
                    else k += 16;
                }
                return;
            }
            case 4:
                RefinarAc(blk, _acT[c.Ac], ss, se, al);
                return;
            default:
                return;
        }
    }

    // Refinamento AC progressivo (T.81 G.1.2.3): bits de correção dos coeficientes já não nulos e
    // novos coeficientes ±1 na posição do bit atual.
    private void RefinarAc(Span<short> blk, JpegHuff ac, int ss, int se, int al)
    {
        int[] zz = JpegComum.ZigZag;
        // m1 = −1 << al is the negative bit weight. For example, al = 2 gives p1 = 4 and m1 = −4.
        int p1 = 1 << al, m1 = -1 << al;
        int k = ss;
        if (_eobrun == 0)
        {
            for (; k <= se; k++)
            {
                int rs = Huff(ac);
                int r = rs >> 4, t = rs & 15;
                if (t == 1) t = Bits(1) != 0 ? p1 : m1;
                else if (t == 0)
                {
                    if (r != 15)
                    {
                        // In refinement the count includes this block, which is still refined by
                        // the loop below; that is why this is not 2^r − 1 as in the first pass.
                        _eobrun = 1 << r;
                        if (r > 0) _eobrun += Bits(r);
                        break;
                    }
                }
                else throw JpegErroEntropia.Instancia;

                // Walks over already non-zero coefficients and applies correction bits, and counts
                // r zero positions before placing the new ±1 coefficient.
                for (; k <= se; k++)
                {
                    int z = zz[k];
                    if (blk[z] != 0)
                    {
                        // A correction bit only adds the bit weight away from zero and never
                        // touches a coefficient whose bit is already set.
                        if (Bits(1) != 0 && (blk[z] & p1) == 0)
                            blk[z] = (short)(blk[z] + (blk[z] >= 0 ? p1 : m1));
                    }
                    else if (--r < 0) break;
                }
                if (t != 0) blk[zz[k]] = (short)t;
            }
        }
        if (_eobrun > 0)
        {
            for (; k <= se; k++)
            {
                int z = zz[k];
                if (blk[z] != 0 && Bits(1) != 0 && (blk[z] & p1) == 0)
                    blk[z] = (short)(blk[z] + (blk[z] >= 0 ? p1 : m1));
            }
            _eobrun--;
        }
    }

    private ushort[] Quant(Comp c) => _q[c.Tq] ?? throw Erro("tabela de quantização ausente.");

    // IDCT direto do lote de linhas de blocos [mcuIni..mcuFim) para o plano.
    private void IdctLote(Comp[] sc, bool intercalado, int mcuIni, int mcuFim)
    {
        foreach (var c in sc)
        {
            int vEf = intercalado ? c.V : 1;
            // In interleaved scans each MCU row spans V block rows. Clamping at BhA protects the
            // last, partial batch.
            int r0 = mcuIni * vEf, r1 = Math.Min(mcuFim * vEf, c.BhA);
            if (r1 <= r0) continue;
            var q = Quant(c);
            var lote = c.Lote!;
            var plano = c.Plano!;
            int localH = r1 - r0;
            int bw = c.BwA, stride = c.Stride;
            // Lotes pequenos não compensam o fork-join.
            if ((long)localH * bw < 512)
            {
                for (int by = 0; by < localH; by++) IdctLinha(by);
            }
            else Parallel.For(0, localH, IdctLinha);

            // Zera o lote para as próximas linhas de MCUs.
            System.Array.Clear(lote, 0, localH * bw * 64);

            void IdctLinha(int i)
            {
                // IDCT de uma linha de blocos direto no plano.
                unsafe
                {
                    int* ws = stackalloc int[64];
                    fixed (short* pl = lote) fixed (ushort* pq = q) fixed (byte* pp = plano)
                    {
                        short* srcBase = pl + (long)i * bw * 64;
                        byte* dstBase = pp + (long)(r0 + i) * 8 * stride;
                        for (int bx = 0; bx < bw; bx++)
                            JpegComum.IdctIslow(srcBase + bx * 64, pq, dstBase + bx * 8, stride, ws);
                    }
                }
            }
        }
    }

    // Progressivo: IDCT (todos os blocos de cada componente, em paralelo por linha de blocos).
    private unsafe void IdctProgressivo()
    {
        foreach (var c in _c)
        {
            if (c.Coefs is null) continue; // sem coeficientes: nada a reconstruir
            var q = Quant(c);
            c.Plano = new byte[c.Stride * c.BhA * 8];

            var coefsM = c.Coefs;
            var planoM = c.Plano;
            int bw = c.BwA, stride = c.Stride;
            Parallel.For(0, c.BhA, by =>
            {
                int* ws = stackalloc int[64];
                fixed (short* pc = coefsM) fixed (ushort* pq = q) fixed (byte* pp = planoM)
                {
                    short* srcBase = pc + (long)by * bw * 64;
                    byte* dstBase = pp + (long)by * 8 * stride;
                    for (int bx = 0; bx < bw; bx++)
                        JpegComum.IdctIslow(srcBase + bx * 64, pq, dstBase + bx * 8, stride, ws);
                }
            });
            
            // Coefficients are released after the IDCT, so a second call to Saida finds no Coefs
            // for that component.
            c.Coefs = null;
        } // foreach
    } // IdctProgressivo

    // Decodifica todo o arquivo guardando só os coeficientes; qualquer falha devolve null.
    internal static JpegCoeficientes? LerCoeficientes(ReadOnlySpan<byte> data)
    {
        try
        {
            var array = data.ToArray();
            var dec = new JpegDecodificador(array, soCoeficientes: true);
            dec.Percorrer(array, apenasCabecalho: false);
            return dec.Coeficientes();
        }
        catch (Exception)
        { return null; }
    }

    private JpegCoeficientes? Coeficientes()
    {
        // Só o que mantemos: 8-bit, 1, 3 ou 4 componentes, arquivo íntegro decodificado até o EOI,
        // quantização estável ao longo do fluxo e APP0 JFIF completo, quando existir.
        if (Falhou || !_eoi || !_temFrame || _arit || _prec != 8 || _c.Length == 2) return null;
        // A JFIF APP0 shorter than 14 bytes does not carry the full fixed fields, so it is
        // rejected.
        if (_jfif && _jfifTam < 14) return null;
        var comps = new JpegCoefComp[_c.Length];
        for (int i = 0; i < _c.Length; i++)
        {
            var c = _c[i];
            if (c.Coefs is null || c.QuantScan is null) return null; // componente sem scan
            var q = _q[c.Tq];
            if (q is null || !q.AsSpan().SequenceEqual(c.QuantScan)) return null; // tabela trocada no fluxo
            comps[i] = new JpegCoefComp
            {
                Id = c.Id, H = c.H, V = c.V, Tq = c.Tq,
                Bw = c.Bw, Bh = c.Bh, BwA = c.BwA, BhA = c.BhA,
                Coefs = c.Coefs, Quant = c.QuantScan,
            };
        }
        return new JpegCoeficientes
        {
            Largura = _W, Altura = _H, Hmax = _hmax, Vmax = _vmax, McusX = _mcusX, McusY = _mcusY,
            Comps = comps,
            Jfif = _jfif, JfifVersao = _jfifVer, JfifUnidade = _jfifUn, JfifX = _jfifX, JfifY = _jfifY,
            Adobe = _adobe,
        };
    }

    // ---------------------------------------------------------------- saída (linha a linha)

    internal Bitmap? Saida(JpegDica dica)
    {
        if (_prog) IdctProgressivo();

        // Planos que sobraram de componentes não decodificados no scan (raro, scan parcial).
        foreach (var c in _c)
        {
            if (c.Plano is null)
            {
                // A component never scanned becomes mid-grey (128), which is neutral chroma in
                // YCbCr.
                c.Plano = new byte[c.Stride * c.BhA * 8];
                c.Plano.AsSpan().Fill(128);
            }
            c.Lote = null;
        }

        int nc = _c.Length;
        PixelFormat fmt = nc == 1 ? PixelFormat.Gray8
                        : nc == 3 ? PixelFormat.Rgb24
                        : PixelFormat.Cmyk32;

        bool rgb = false, ycck = false, inverter = false;
        if (nc == 3)
        {
            if (dica == JpegDica.Rgb) rgb = true;
            else if (dica == JpegDica.YCbCr) rgb = false;
            else if (_jfif) rgb = false;
            // IDs de componente 'R', 'G', 'B' (82, 71, 66) indicam RGB.
            else if (_adobe >= 0) rgb = _adobe == 0;
            else rgb = _c[0].Id == 82 && _c[1].Id == 71 && _c[2].Id == 66;
        }
        else if (nc == 4)
        {
            // Adobe transform 0 = CMYK direto; 1/2 = YCCK. Sem APP14, CMYK direto.
            ycck = _adobe > 0;
            // Any APP14 means inverted samples. The XOR with 255 in Converter undoes this for all
            // four channels.
            inverter = _adobe >= 0; // com APP14 as amostras vêm invertidas (convenção Adobe)
        } // else if (_c.length == 4)

        var bmp = new Bitmap(_W, _H, fmt, null);
        int W = _W, H = _H;
        // Bands of 16 rows are processed in parallel. Each band rents its own scratch buffers,
        // since LinhaComponente writes into tmp.
        int bandas = (H + 15) / 16;

        System.Threading.Tasks.Parallel.For(0, bandas, fx =>
        {
            var tmps = new byte[nc][];
            // W + 32 leaves room for the fancy 2× path, which writes 2·Dw bytes, Dw being
            // ceil(W/2).
            for (int i = 0; i < nc; i++) tmps[i] = System.Buffers.ArrayPool<byte>.Shared.Rent(W + 32);
            var rows = new byte[nc][];
            var offs = new int[nc];
            try
            {
                int y0 = fx * 16, y1 = Math.Min(H, y0 + 16);
                for (int y = y0; y < y1; y++)
                {
                    for (int k = 0; k < nc; k++)
                        (rows[k], offs[k]) = LinhaComponente(_c[k], y, tmps[k]);

                    var dst = bmp.Data.AsSpan(y * bmp.Stride, bmp.Stride);
                    Converter(nc, rgb, ycck, inverter, rows, offs, dst, W);
                }
            }
            finally
            {
                for (int i = 0; i < nc; i++) System.Buffers.ArrayPool<byte>.Shared.Return(tmps[i]);
            }
        });

        return bmp;
    }

    // Linha reconstruída do componente na resolução da imagem.
    private (byte[] arr, int off) LinhaComponente(Comp c, int y, byte[] tmp)
    {
        byte[] bf = c.Plano!;
        int str = c.Stride;
        bool exatoX = _hmax % c.H == 0, exatoY = _vmax % c.V == 0;
        int rx = _hmax / c.H, ry = _vmax / c.V;

        // Fatores exatos 1 e 2: interpolação "fancy" (estilo libjpeg `jdsample.c`: 3·A+B com
        // viés alternado), lendo o plano direto.
        if (exatoX && exatoY && !(rx == 2 && c.Dw <= 2))
        {
        if (rx == 1 && ry == 1) return (bf, y * str); // 1:1, acesso direto sem cópia

        int w = c.Dw, h = c.Dh;
        if (rx == 2 && ry == 1)           // horizontal fancy: par/ímpar, borda replicada
        {
            int o = y * str;
            if (w == 1) { tmp[0] = tmp[1] = bf[o]; return (tmp, 0); }
            int v0 = bf[o];
            tmp[0] = (byte)v0;
            tmp[1] = (byte)((v0 * 3 + bf[o + 1] + 2) >> 2);
            int k = 2;
            for (int s = 1; s < w - 1; s++)
            {
                int cur = bf[o + s] * 3;
                tmp[k++] = (byte)((cur + bf[o + s - 1] + 1) >> 2);
                tmp[k++] = (byte)((cur + bf[o + s + 1] + 2) >> 2);
            }
            int last = bf[o + w - 1];
            tmp[k++] = (byte)((last * 3 + bf[o + w - 2] + 1) >> 2);
            tmp[k] = (byte)last;
            return (tmp, 0);
        }
        if (rx == 1 && ry == 2)           // vertical fancy: par/ímpar + borda
        {
            int i = y >> 1;
            // The neighbour row is the one above for even output rows and the one below for odd
            // rows, clamped to the edge. Weights are 3:1 with bias 1/2.
            int n = (y & 1) == 0 ? Math.Max(i - 1, 0) : Math.Min(i + 1, h - 1);
            int bias = (y & 1) == 0 ? 1 : 2;
            int oc = i * str, on = n * str;
            for (int s = 0; s < w; s++) tmp[s] = (byte)((bf[oc + s] * 3 + bf[on + s] + bias) >> 2);
            return (tmp, 0);
        }
        if (rx == 2 && ry == 2)           // vertical e horizontal fancy
        {
            int i = y >> 1;
            int n = (y & 1) == 0 ? Math.Max(i - 1, 0) : Math.Min(i + 1, h - 1);
            int oc = i * str, on = n * str;
            // colV = linha atual*3 + linha vizinha
            int v0 = bf[oc] * 3 + bf[on];
            if (w == 1)
            {
                tmp[0] = (byte)((v0 * 4 + 8) >> 4);
                tmp[1] = (byte)((v0 * 4 + 7) >> 4);
                return (tmp, 0);
            }
            int v1 = bf[oc + 1] * 3 + bf[on + 1];

            // primeira coluna (viés 8/7 alternados)
            tmp[0] = (byte)((v0 * 4 + 8) >> 4);
            tmp[1] = (byte)((v0 * 3 + v1 + 7) >> 4);
            int prev = v0, cur = v1, k = 2;
            for (int s = 2; s < w; s++)                           // colunas internas
            {
                int v = bf[oc + s] * 3 + bf[on + s];
                tmp[k++] = (byte)((cur * 3 + prev + 8) >> 4);     // par 
                tmp[k++] = (byte)((cur * 3 + v + 7) >> 4);        // ímpar 
                prev = cur; cur = v;
            }
            tmp[k++] = (byte)((cur * 3 + prev + 8) >> 4);         // par da borda
            tmp[k] = (byte)((cur * 4 + 7) >> 4);                  // ímpar da borda
            return (tmp, 0);
        }
        } // caminho sem copiar

        {   // caso geral: replicação do vizinho mais próximo
            // Integer factors other than 1 and 2 (or non-divisor ones) use nearest neighbour. cy
            // is clamped to the last plane row.
            int cy = (int)((long)y * c.V / _vmax); if (cy >= c.BhA * 8) cy = c.BhA * 8 - 1;
            int so = cy * str;
            for (int x = 0; x < _W; x++)
            {
                int cx = (int)((long)x * c.H / _hmax);
                tmp[x] = bf[so + cx];
            }
            return (tmp, 0);
        }
    }

    // YCbCr → RGB por tabelas de JpegComum. YCCK → CMY = 255 − RGB, K copiado. Grayscale: copia
    // a linha reconstruída. `inverter` inverte todas as amostras de 4 componentes (Adobe).
    private static void Converter(int nc, bool rgb, bool ycck, bool inverter, byte[][] a, int[] o, Span<byte> dst, int W)
    {
        if (nc == 1)
        {
            a[0].AsSpan(o[0], W).CopyTo(dst);
            return;
        }
        var crR = JpegComum.CrR; var cbB = JpegComum.CbB; var crG = JpegComum.CrG; var cbG = JpegComum.CbG;
        if (nc == 3)
        {
            var y = a[0]; var cb = a[1]; var cr = a[2];
            int oy = o[0], ob = o[1], or = o[2];
            if (rgb)
            {
                for (int x = 0, p = 0; x < W; x++, p += 3)
                {
                    dst[p] = y[oy + x];
                    dst[p + 1] = cb[ob + x];
                    dst[p + 2] = cr[or + x];
                }
            }
            else
            {
                for (int x = 0, p = 0; x < W; x++, p += 3)
                {
                    int Y = y[oy + x];
                    int bC = cb[ob + x];
                    int rC = cr[or + x];
                    dst[p] = JpegComum.Clamp(Y + crR[rC]);
                    // The green term combines the fixed-point tables, with the fraction removed by
                    // >> 16.
                    dst[p + 1] = JpegComum.Clamp(Y + ((cbG[bC] + crG[rC]) >> 16));
                    dst[p + 2] = JpegComum.Clamp(Y + cbB[bC]);
                }
            }
            return;
        }
        // CMYK / YCCK
        {
            var y = a[0]; var cb = a[1]; var cr = a[2]; var kk = a[3];
            int oy = o[0], ob = o[1], or = o[2], ok = o[3];
            int flip = inverter ? 255 : 0;
            for (int x = 0, p = 0; x < W; x++, p += 4)
            {
                int r, g, b;
                if (ycck)
                {
                    int Y = y[oy + x];
                    int bC = cb[ob + x];
                    int rC = cr[or + x];
                    // YCCK: YCbCr → RGB, then CMY = 255 − RGB. K comes straight from the fourth
                    // component.
                    r = 255 - JpegComum.Clamp(Y + crR[rC]);
                    g = 255 - JpegComum.Clamp(Y + ((cbG[bC] + crG[rC]) >> 16));
                    b = 255 - JpegComum.Clamp(Y + cbB[bC]);
                }
                else { r = y[oy + x]; g = cb[ob + x]; b = cr[or + x]; }
                int k = kk[ok + x];
                dst[p] = (byte)(r ^ flip);
                dst[p + 1] = (byte)(g ^ flip);
                dst[p + 2] = (byte)(b ^ flip);
                dst[p + 3] = (byte)(k ^ flip);
            }
        }
    }
}
