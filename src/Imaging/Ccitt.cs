namespace Talvibex.Core.Imaging;

/// <summary>
/// Codec CCITT fax: decodifica G3 1-D, G3 2-D e G4 (MMR) e codifica G4, com as
/// tabelas de Huffman expandidas em tempo de carregamento.
/// </summary>
/// <remarks>
/// CCITTFaxDecode é o codec mais usado em PDFs escaneados. Em vez de percorrer
/// a árvore de Huffman bit a bit, o decodificador olha 13 bits à frente, indexa
/// a tabela expandida e consome de uma vez o comprimento do código. A escolha do
/// modo 2-D olha 7 bits; a das corridas, 13.
/// </remarks>
public static class Ccitt
{
    // Tabelas de códigos: cada item é (código, comprimento em bits).
    /// <summary>Tabela de Huffman dos códigos de CORRIDAS BRANCAS TERMINAIS (0-63).</summary>
    private static readonly (int codigo, int comprimento)[] BrancoTerm =
    {
        (0x35, 8),
        (0x7, 6), (0x7, 4), (0x8, 4), (0xB, 4), (0xC, 4), (0xE, 4), (0xF, 4),
        (0x13, 5), (0x14, 5), (0x7, 5), (0x8, 5), (0x8, 6), (0x3, 6), (0x34, 6),
        (0x35, 6), (0x2A, 6), (0x2B, 6), (0x27, 7), (0xC, 7), (0x8, 7), (0x17, 7),
        (0x3, 7), (0x4, 7), (0x28, 7), (0x2B, 7), (0x13, 7), (0x24, 7), (0x18, 7),
        (0x2, 8), (0x3, 8), (0x1A, 8), (0x1B, 8), (0x12, 8), (0x13, 8), (0x14, 8),
        (0x15, 8), (0x16, 8), (0x17, 8), (0x28, 8), (0x29, 8), (0x2A, 8), (0x2B, 8),
        (0x2C, 8), (0x2D, 8), (0x4, 8), (0x5, 8), (0xA, 8), (0xB, 8), (0x52, 8),
        (0x53, 8), (0x54, 8), (0x55, 8), (0x24, 8), (0x25, 8), (0x58, 8), (0x59, 8),
        (0x5A, 8), (0x5B, 8), (0x4A, 8), (0x4B, 8), (0x32, 8), (0x33, 8), (0x34, 8),
    };

    /// <summary>Tabela de Huffman dos códigos de CORRIDAS BRANCAS DE DECORAÇÃO (múltiplos de 64).</summary>
    private static readonly (int codigo, int comprimento)[] BrancoMakeup =
    {
        (0x1B, 5), (0x12, 5), (0x17, 6), (0x37, 7), (0x36, 8), (0x37, 8),
        (0x64, 8), (0x65, 8), (0x68, 8), (0x67, 8), (0xCC, 9), (0xCD, 9), (0xD2, 9),
        (0xD3, 9), (0xD4, 9), (0xD5, 9), (0xD6, 9), (0xD7, 9), (0xD8, 9), (0xD9, 9),
        (0xDA, 9), (0xDB, 9), (0x98, 9), (0x99, 9), (0x9A, 9), (0x18, 6), (0x9B, 9),
    };

    /// <summary>Tabela de Huffman dos códigos de CORRIDAS PRETAS TERMINAIS (0-63).</summary>
    private static readonly (int codigo, int comprimento)[] PretoTerm =
    {
        (0x37, 10), (0x2, 3), (0x3, 2), (0x2, 2), (0x3, 3), (0x3, 4), (0x2, 4), (0x3, 5),
        (0x5, 6), (0x4, 6), (0x4, 7), (0x5, 7), (0x7, 7), (0x4, 8), (0x7, 8), (0x18, 9),
        (0x17, 10), (0x18, 10), (0x8, 10), (0x67, 11), (0x68, 11), (0x6C, 11), (0x37, 11),
        (0x28, 11), (0x17, 11), (0x18, 11), (0xCA, 12), (0xCB, 12), (0xCC, 12), (0xCD, 12),
        (0x68, 12), (0x69, 12), (0x6A, 12), (0x6B, 12), (0xD2, 12), (0xD3, 12), (0xD4, 12),
        (0xD5, 12), (0xD6, 12), (0xD7, 12), (0x6C, 12), (0x6D, 12), (0xDA, 12), (0xDB, 12),
        (0x54, 12), (0x55, 12), (0x56, 12), (0x57, 12), (0x64, 12), (0x65, 12), (0x52, 12),
        (0x53, 12), (0x24, 12), (0x37, 12), (0x38, 12), (0x27, 12), (0x28, 12), (0x58, 12),
        (0x59, 12), (0x2B, 12), (0x2C, 12), (0x5A, 12), (0x66, 12), (0x67, 12),
    };

    /// <summary>Tabela de Huffman dos códigos de CORRIDAS PRETAS DE DECORAÇÃO (múltiplos de 64).</summary>
    private static readonly (int codigo, int comprimento)[] PretoMakeup =
    {
        (0xF, 10), (0xC8, 12), (0xC9, 12), (0x5B, 12), (0x33, 12), (0x34, 12),
        (0x35, 12), (0x6C, 13), (0x6D, 13), (0x4A, 13), (0x4B, 13), (0x4C, 13),
        (0x4D, 13), (0x72, 13), (0x73, 13), (0x74, 13), (0x75, 13), (0x76, 13),
        (0x77, 13), (0x52, 13), (0x53, 13), (0x54, 13), (0x55, 13), (0x5A, 13),
        (0x5B, 13), (0x64, 13), (0x65, 13),
    };

    /// <summary>Makeups COMUNS aos dois lados (1792-2560).</summary>
    private static readonly (int codigo, int comprimento)[] MakeupEstendido =
    {
        (0x8, 11), (0xC, 11), (0xD, 11), (0x12, 12), (0x13, 12), (0x14, 12), (0x15, 12),
        (0x16, 12), (0x17, 12), (0x1C, 12), (0x1D, 12), (0x1E, 12), (0x1F, 12),
    };

    /// <summary>Códigos vertical do modo 2-D, a1 - b1 de -3 a +3.</summary>
    private static readonly (int codigo, int comprimento)[] CodVertical =
    {
        (0x2, 7), (0x2, 6), (0x2, 3), (0x1, 1), (0x3, 3), (0x3, 6), (0x3, 7),
    };
    /// <summary>Modo 2-D de PASSAGEM.</summary>
    private const int ModoP = 0;
    /// <summary>Modo 2-D HORIZONTAL.</summary>
    private const int ModoH = 1;
    /// <summary>Modo 2-D VERTICAL (VL0 no índice 3).</summary>
    private const int ModoV = 2;

    /// <summary>Bits olhados de uma vez nas tabelas de corrida.</summary>
    private const int BitsRun = 13;

    // Tabelas expandidas: para cada sequência de BitsRun bits, a entrada guarda
    // no alto o número de bits do código e no baixo o valor somado em uma
    // unidade, para que zero signifique vazio. Cada código é escrito em todas
    // as entradas que o têm como prefixo, preenchendo os bits restantes. Os
    // modos 2-D olham 7 bits (o maior tem 7).
    private static readonly int[] TabBranco = new int[1 << BitsRun];
    private static readonly int[] TabPreto = new int[1 << BitsRun];
    private static readonly int[] TabModo = new int[1 << 7];

    static Ccitt()
    {
        // Writes one code into every entry that begins with it, 1 << (bits - l) entries in all. An
        // 8-bit code in a 13-bit table fills 32 entries, and a 13-bit code fills one. Two codes
        // that share a prefix land on the same entry and stop the load with the exception, which
        // checks at load time that the tables are prefix-free.
        void Por(int[] t, int bits, int e, int l, int val)
        {
            int f = bits - l;
            for (int g = 0; g < (1 << f); g++)
            {
                int h = (e << f) | g;
                if (t[h] != 0) throw new InvalidOperationException("Tabela CCITT inconsistente.");
                // The length sits in the high half and val + 1 in the low half, so an empty slot
                // is 0. White terminal 0 (code 0x35, 8 bits) becomes (8 << 16) | 1.
                t[h] = (l << 16) | (val + 1);
            }
        }
        for (int a = 0; a < 64; a++)
        {
            Por(TabBranco, BitsRun, BrancoTerm[a].codigo, BrancoTerm[a].comprimento, a);
            Por(TabPreto, BitsRun, PretoTerm[a].codigo, PretoTerm[a].comprimento, a);
        }
        // This loop bound is taken from BrancoMakeup, so both makeup tables must keep the same
        // length.
        for (int b = 0; b < BrancoMakeup.Length; b++)
        {
            Por(TabBranco, BitsRun, BrancoMakeup[b].codigo, BrancoMakeup[b].comprimento, (b + 1) * 64);
            Por(TabPreto, BitsRun, PretoMakeup[b].codigo, PretoMakeup[b].comprimento, (b + 1) * 64);
        }
        for (int c = 0; c < MakeupEstendido.Length; c++)
        {
            // The extended makeups go into both tables because both colors share these codes.
            // Value c gives run 1792 + 64 * c, up to 2560.
            Por(TabBranco, BitsRun, MakeupEstendido[c].codigo, MakeupEstendido[c].comprimento, 1792 + c * 64);
            Por(TabPreto, BitsRun, MakeupEstendido[c].codigo, MakeupEstendido[c].comprimento, 1792 + c * 64);
        }
        Por(TabModo, 7, 0x1, 4, ModoP);
        Por(TabModo, 7, 0x1, 3, ModoH);
        // The vertical codes are stored as 2 to 8, so the decoder's d - 5 turns them back into b1
        // offsets from -3 to +3.
        for (int d = 0; d < 7; d++) Por(TabModo, 7, CodVertical[d].codigo, CodVertical[d].comprimento, ModoV + d);
    }

    /// <summary>Codifica uma imagem bitonal em CCITT G4 (MMR), encerrada por EOFB.</summary>
    /// <param name="image">Imagem com o bit de tinta em 1.</param>
    /// <returns>Fluxo G4 sem cabeçalhos externos.</returns>
    public static byte[] EncodeG4(Bitonal image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int w = image.Width;
        int h = image.Height;
        int passo = image.Stride;
        // The initial size only guesses an eighth of the raw bitmap, with at least 1024 bytes; Put
        // grows the buffer as needed, so a poor guess costs only copies.
        var bw = new EscritorBits(Math.Max(1024, passo * h / 8));
        // The first row is coded against an all-white reference row, and an all-zero row is white
        // because ink is bit 1.
        byte[] branca = new byte[passo];
        byte[] dados = image.Data;
        for (int y = 0; y < h; y++)
        {
            ReadOnlySpan<byte> linha = dados.AsSpan(y * passo, passo);
            ReadOnlySpan<byte> refLinha = y == 0 ? branca : dados.AsSpan((y - 1) * passo, passo);
            CodificarLinha2D(bw, linha, refLinha, w);
        }
        // EOFB: dois EOL seguidos.
        bw.Put(1, 12);
        bw.Put(1, 12);
        return bw.Finalizar();
    }

    /// <summary>Cor do pixel <paramref name="x"/>; além da largura vale branco.</summary>
    private static int Pixel(ReadOnlySpan<byte> l, int x, int w)
    {
        // Bits past w, including the padding at the end of each stride, always read as white, so
        // padding never creates a change.
        if (x < w) return (l[x >> 3] >> (7 - (x & 7))) & 1;
        return 0;
    }

    /// <summary>Primeira posição em [bs, be) cuja cor difere de <paramref name="cor"/>, ou be se não houver.</summary>
    private static int FindDiff(ReadOnlySpan<byte> l, int bs, int be, int cor)
    {
        int x = bs;
        // Bytes equal to this value hold eight pixels of color cor and can be skipped whole.
        byte cheio = (byte)(cor == 1 ? 0xFF : 0);
        while (x < be)
        {
            if ((x & 7) == 0)
            {
                // Octetos inteiros da mesma cor são pulados de uma vez.
                while (x + 8 <= be && l[x >> 3] == cheio) x += 8;
                if (x >= be) break;
                int dif = l[x >> 3] ^ cheio;
                // Limits the bit scan to be, so a final partial byte never reports a position at
                // or past be.
                int lim = Math.Min(8, be - x);
                for (int i = 0; i < lim; i++)
                {
                    if ((dif & (0x80 >> i)) != 0) return x + i;
                }
                x += lim;
            }
            else
            {
                if (((l[x >> 3] >> (7 - (x & 7))) & 1) != cor) return x;
                x++;
            }
        }
        return be;
    }

    /// <summary>Como <see cref="FindDiff"/>, mas devolve be quando o intervalo é vazio.</summary>
    private static int FindDiff2(ReadOnlySpan<byte> l, int bs, int be, int cor)
    {
        if (bs >= be) return be;
        return FindDiff(l, bs, be, cor);
    }

    /// <summary>Codifica uma linha em modo 2-D contra a linha de referência.</summary>
    private static void CodificarLinha2D(EscritorBits bw, ReadOnlySpan<byte> bp, ReadOnlySpan<byte> rp, int w)
    {
        int a0 = 0;
        // When pixel 0 is already ink, a1 is 0; otherwise a1 is the first ink pixel, or w on a
        // blank row.
        int a1 = Pixel(bp, 0, w) != 0 ? 0 : FindDiff(bp, 0, w, 0);
        int b1 = Pixel(rp, 0, w) != 0 ? 0 : FindDiff(rp, 0, w, 0);
        while (true)
        {
            // b2 is the next change after b1 on the reference row, found by looking for the first
            // pixel whose color differs from the one at b1.
            int b2 = FindDiff2(rp, b1, w, Pixel(rp, b1, w));
            if (b2 >= a1)
            {
                int delta = b1 - a1;
                // Vertical mode only covers a1 within 3 of b1; anything further away is sent as a
                // horizontal pair of runs.
                if (delta < -3 || delta > 3)
                {
                    // Horizontal: duas corridas, a primeira na cor de a0.
                    int a2 = FindDiff2(bp, a1, w, Pixel(bp, a1, w));
                    bw.Put(1, 3);
                    // At the start of the row with a1 = 0, the row begins in ink, so a white run
                    // of length 0 goes first; the first run must always be white at a0 = 0.
                    if (a0 + a1 == 0 || Pixel(bp, a0, w) == 0)
                    {
                        Corrida(bw, a1 - a0, false);
                        Corrida(bw, a2 - a1, true);
                    }
                    else
                    {
                        Corrida(bw, a1 - a0, true);
                        Corrida(bw, a2 - a1, false);
                    }
                    a0 = a2;
                }
                else
                {
                    // Index 3 - delta maps delta = +3 (a1 three pixels left of b1) to entry 0 and
                    // delta = -3 to entry 6; delta 0 is the one-bit code at index 3.
                    var (codigo, comp) = CodVertical[3 - delta];
                    bw.Put(codigo, comp);
                    a0 = a1;
                }
            }
            else
            {
                // Passagem.
                bw.Put(1, 4);
                // Pass mode moves a0 to b2 and leaves the color unchanged, since nothing changes
                // on the coding row there.
                a0 = b2;
            }
            // The row is done once a0 reaches w, so its last code always ends exactly at the right
            // edge.
            if (a0 >= w) break;
            int cor = Pixel(bp, a0, w);
            a1 = FindDiff(bp, a0, w, cor);
            // b1 is searched from a0: the first call finds where the reference row turns to color
            // cor, and the second finds where it leaves it.
            b1 = FindDiff(rp, a0, w, cor ^ 1);
            b1 = FindDiff(rp, b1, w, cor);
        }
    }

    /// <summary>Escreve uma corrida de <paramref name="n"/> pontos: makeups seguidos do terminal.</summary>
    private static void Corrida(EscritorBits bw, int n, bool preto)
    {
        var term = preto ? PretoTerm : BrancoTerm;
        var makeup = preto ? PretoMakeup : BrancoMakeup;
        // Runs of 2624 or more emit the 2560 makeup and repeat. After this loop n is below 2624,
        // so n >> 6 is at most 40.
        while (n >= 2624)
        {
            var (codigo, comp) = MakeupEstendido[12];
            bw.Put(codigo, comp);
            n -= 2560;
        }
        if (n >= 64)
        {
            int m = n >> 6;
            // m up to 27 means 64 to 1728 in the color's own makeup table. Larger m uses the
            // shared table, whose entry 0 is 1792 = 28 * 64. For example, n = 2000 gives m = 31,
            // entry 3 (1984), then terminal 16.
            var (codigo, comp) = m <= 27 ? makeup[m - 1] : MakeupEstendido[m - 28];
            bw.Put(codigo, comp);
            n -= m << 6;
        }
        // After the makeup, n is below 64 and always has a terminal code, even when it is 0. A
        // zero-length run still needs its terminal.
        var (codigoTerm, compTerm) = term[n];
        bw.Put(codigoTerm, compTerm);
    }

    /// <summary>
    /// Decodifica CCITT G3/G4 anunciado apenas por largura e altura.
    /// </summary>
    /// <param name="data">Fluxo CCITT sem cabeçalhos externos.</param>
    /// <param name="width">Largura da imagem resultante.</param>
    /// <param name="height">Altura esperada, ou zero para encerrar por EOFB/EOL.</param>
    /// <param name="k">Negativo para G4, zero para G3 1D e positivo para G3 2D misto.</param>
    /// <param name="blackIs1">Codificação da tinta no PDF.</param>
    /// <param name="encodedByteAlign">Alinha cada linha a byte no modo G3 2D.</param>
    /// <param name="endOfLine">Exige EOL antes de cada linha.</param>
    /// <param name="endOfBlock">Mantido na assinatura; o decodificador sempre encerra no RTC/EOFB.</param>
    /// <returns>Imagem bitonal no padrão de bit ativo `1`.</returns>
    public static Bitonal Decode(ReadOnlySpan<byte> data, int width, int height, int k, bool blackIs1,
        bool encodedByteAlign = false, bool endOfLine = false, bool endOfBlock = true)
    {
        if (width <= 0 || width > 1 << 20) throw new ArgumentOutOfRangeException(nameof(width), "Largura CCITT inválida.");
        if (height < 0) throw new ArgumentOutOfRangeException(nameof(height));
        try { return Decodificar(data.ToArray(), width, height, k, encodedByteAlign, endOfLine); }
        catch (Exception ex) when (Falhas.Interna(ex)) { throw Falhas.Corrompido("CCITT", ex); }
    }

    /// <summary>
    /// Decodificação sem cópia do buffer de entrada; falhas internas do
    /// decodificador são embrulhadas como dados corrompidos.
    /// </summary>
    /// <param name="dados">Buffer de ENTRADA do chamador; é só lido, nunca alterado.</param>
    /// <param name="w">Largura da imagem.</param>
    /// <param name="h">Altura esperada (0 = indefinida, fim pelo EOFB).</param>
    /// <param name="k">Modo CCITT (negativo = G4, positivo = G3 2D, 0 = G3 1D).</param>
    /// <param name="alinhar">Linha alinhada em byte (EncodedByteAlign).</param>
    /// <param name="eol">Códigos EOL no início de cada linha (EndOfLine).</param>
    /// <returns>Bitmap com o bit de tinta em 1.</returns>
    internal static Bitonal DecodificarInterno(byte[] dados, int w, int h, int k, bool alinhar, bool eol)
    {
        try { return Decodificar(dados, w, h, k, alinhar, eol); }
        catch (Exception ex) when (Falhas.Interna(ex)) { throw Falhas.Corrompido("CCITT", ex); }
    }

    /// <summary>Decodificador CCITT fax: G3 1D, G3 2D e G4 2D.</summary>
    private static Bitonal Decodificar(byte[] dados, int w, int h, int k, bool alinhar, bool eol)
    {
        int linhaBytes = (w + 7) / 8;
        // When the height is unknown, the buffer starts at 1024 rows or 64 MiB, whichever is
        // smaller, and grows by doubling in the loop.
        long total = h > 0 ? (long)linhaBytes * h : Math.Min(linhaBytes * 1024L, 64L << 20);
        // These caps are checked before allocating, so a declared height cannot force a huge
        // array. Rows never decoded stay zero, which is white.
        if (h > 0 && (long)linhaBytes * h > int.MaxValue) throw new InvalidDataException("CCITT: imagem grande demais.");
        if (h > 0 && (long)w * h > 1L << 30) throw new InvalidDataException("CCITT: imagem grande demais.");
        byte[] saida = new byte[total];
        var rd = new LeitorBits(dados);
        // Duas linhas de transição: a De Referência (a da anterior, vazia na
        // primeira) e a Corrente; a Posição de Mudança é um ÍNDICE nas duas.
        var refT = new int[w + 8];
        int nRef = 0;
        var cur = new int[w + 8];
        int nCur = 0;
        SentinelaRef(refT, nRef, w);

        // Preenchimento e EOL iniciais (alguns produtores põem zeros antes).
        while (!rd.Esgotado && rd.Olhar(12) == 0) rd.Comer(1);
        if (rd.Olhar(12) == 1) rd.Comer(12);

        bool eh2d = false;
        if (k > 0 && !rd.Esgotado)
        {
            eh2d = rd.Olhar(1) == 0; // bit de marca: 0 = 2D, 1 = 1D
            rd.Comer(1);
        }

        int linhas = 0;
        bool fim = false;
        while (!fim && (h == 0 || linhas < h))
        {
            if (rd.Esgotado) break;
            bool ok = (k < 0 || (k > 0 && eh2d)) ? Linha2D(rd, refT, nRef, cur, out nCur, w)
                                                 : Linha1D(rd, cur, out nCur, w);
            // A failure that produced no changes ends decoding when the height is open or the data
            // is gone. Otherwise the partial row is still painted and counts toward the height.
            if (!ok && nCur == 0 && (h == 0 || rd.Esgotado)) break;
            if ((long)(linhas + 1) * linhaBytes > saida.Length) // crescimento em dobro
            {
                long novo = Math.Min(Math.Max(saida.Length * 2L, (long)(linhas + 1) * linhaBytes), int.MaxValue - 64);
                if (novo < (linhas + 1L) * linhaBytes) throw new InvalidDataException("CCITT: imagem grande demais.");
                Array.Resize(ref saida, (int)novo);
            }
            Pintar(saida.AsSpan(linhas * linhaBytes, linhaBytes), cur, nCur, w);
            linhas++;

            if (!ok)
            {
                // Linha quebrada: sem âncora confiável, recomeça do próximo EOL.
                if (k < 0 || !ProcurarEol(rd)) break;
                // After a resync there is no trustworthy previous row, so the reference becomes an
                // empty (all-white) row.
                nRef = 0;
                SentinelaRef(refT, nRef, w); // pós-EOL: a linha "anterior" é a imaginária
                if (k > 0) { eh2d = rd.Olhar(1) == 0; rd.Comer(1); }
                continue;
            }
            // A Corrente vira a De Referência (troca de referências, O(1)) e a
            // sentinela do FIM é o próprio w do fim da linha.
            (refT, cur) = (cur, refT);
            nRef = nCur;
            SentinelaRef(refT, nRef, w);
            if (alinhar) rd.Alinhar();
            bool achouEol = false;
            if (eol)
            {
                while (!rd.Esgotado && rd.Olhar(12) != 1) rd.Comer(1);  // até o EOL
            }
            else
            {
                while (!rd.Esgotado && rd.Olhar(12) == 0) rd.Comer(1);  // preenchimento
            }
            if (!rd.Esgotado && rd.Olhar(12) == 1) { rd.Comer(12); achouEol = true; }
            if (achouEol)
            {
                // RTC/EOFB: outro EOL logo em seguida (ou o fim dos dados)
                // encerra o bloco; senão volta ao início da próxima linha.
                long marca = rd.Pos;
                // In mixed mode the 1D/2D tag bit after the EOL is skipped before looking for the
                // second EOL.
                if (k > 0) rd.Comer(1);
                while (!rd.Esgotado && rd.Olhar(12) == 0) rd.Comer(1);
                bool rtc = rd.Olhar(12) == 1 || rd.Esgotado;
                rd.Pos = marca;
                if (rtc) break;
            }
            if (k > 0 && !rd.Esgotado) { eh2d = rd.Olhar(1) == 0; rd.Comer(1); }
        }

        int altura = h > 0 ? h : linhas;
        // CCITTFaxDecode: as linhas que não chegam ficam brancas, mas sem
        // nenhuma linha decodificada o fluxo é tratado como corrompido.
        if (altura == 0) throw new InvalidDataException("CCITT corrompido: nenhuma linha decodificada.");
        // With an open height the buffer is trimmed to exactly the rows decoded.
        if (h == 0 && saida.Length != (long)linhaBytes * altura)
            Array.Resize(ref saida, linhaBytes * altura);
        return new Bitonal(w, altura, saida);
    }

    /// <summary>Avança até depois do próximo EOL; false se os dados acabarem antes.</summary>
    private static bool ProcurarEol(LeitorBits rd)
    {
        while (!rd.Esgotado)
        {
            if (rd.Olhar(12) == 1) { rd.Comer(12); return true; }
            rd.Comer(1);
        }
        return false;
    }

    /// <summary>Grava w como posição de mudança do fim e em três sentinelas seguintes, que poupam a checagem de fim de vetor em cada varredura.</summary>
    private static void SentinelaRef(int[] t, int n, int w)
    {
        // t[n] is the end of the row. Linha2D reads refT up to index nRef + 3 without bounds
        // checks, which these four copies of w cover.
        t[n] = w;
        t[n + 1] = w;
        t[n + 2] = w;
        t[n + 3] = w;
    }

    /// <summary>
    /// Lê UMA corrida (makeups seguidos do terminal) com uma consulta por
    /// prefixo de <see cref="BitsRun"/> bits para cada código, e devolve -1
    /// quando o código não existe OU quando os bits acabaram: os casos de
    /// corrida quebrada, que viram linha que recomeça no próximo EOL.
    /// </summary>
    private static int LerCorrida(LeitorBits rd, bool preto)
    {
        var tab = preto ? TabPreto : TabBranco;
        int comp = 0;
        // At most 64 codes are read per run, so a stream of endless makeups cannot spin forever.
        for (int g = 0; g < 64; g++) // limite de makeups; passar disso é lixo
        {
            if (rd.Esgotado) return -1;
            int e = tab[rd.Olhar(BitsRun)];
            if (e == 0) return -1;
            rd.Comer(e >> 16);
            int val = (e & 0xFFFF) - 1;
            comp += val;
            // A value below 64 is a terminal code, which ends the run. Makeups are multiples of 64
            // and keep accumulating.
            if (val < 64) return comp; // terminal
        }
        return -1;
    }

    /// <summary>Decodifica uma linha G3 1D. Pressupõe a fase alinhada no início do código da primeira corrida (fim de linha ou fim do EOL).</summary>
    /// <remarks>
    /// Devolve a linha como POSIÇÕES DE MUDANÇA, com o "fim da linha" como item
    /// do vetor, porque a 2D não quer pixels: quer DIFERENÇAS ENTRE O vetor
    /// corrente e o de referência, e os dois já chegam aqui no mesmo formato.
    /// </remarks>
    private static bool Linha1D(LeitorBits rd, int[] cur, out int n, int w)
    {
        n = 0;
        int a = 0;
        bool preto = false;
        while (a < w)
        {
            int comp = LerCorrida(rd, preto);
            if (comp < 0) return false;
            // Run sums are clamped to w, so a run that overshoots ends the row instead of
            // producing a position past it.
            a = Math.Min(w, a + comp);
            // Keeps four slots free for SentinelaRef after this array becomes the reference.
            if (n < cur.Length - 4) cur[n++] = a;
            preto = !preto;
        }
        return true;
    }

    /// <summary>
    /// Decodifica uma linha G4 2D (MMR). <paramref name="cur"/> acumula as
    /// posições de mudança da linha corrente numa ÚNICA pré-alocação.
    /// </summary>
    /// <remarks>
    /// O Vetor de Referência entra como <paramref name="refT"/> com
    /// <paramref name="nRef"/> entradas. A posição de b1 é um ÍNDICE nesse
    /// vetor, avançado até "b1 está depois de a e tem a cor oposta à corrente".
    /// </remarks>
    private static bool Linha2D(LeitorBits rd, int[] refT, int nRef, int[] cur, out int n, int w)
    {
        n = 0;
        int a = -1;   // última mudança da linha corrente (sentinela -1 no início)
        int cor = 0;  // cor do trecho entre a e a próxima mudança: 0 branco, 1 preto
        int indiceB1 = 0; // índice de b1 no vetor de referência
        // The iteration cap stops pass codes that never move a forward from looping forever.
        for (int loop = 2 * w + 16, f = 0; f < loop; f++)
        {
            int a0 = a < 0 ? 0 : a;

            // Recua até duas posições e anda para a FRENTE enquanto b1 estiver
            // antes ou sobre a, ou na paridade de cor errada.
            if (indiceB1 > 0) indiceB1--;
            if (indiceB1 > 0) indiceB1--;
            while (indiceB1 < nRef + 2 && (refT[indiceB1] <= a || (indiceB1 & 1) != cor)) indiceB1++;

            int b1 = refT[indiceB1];
            int b2 = refT[indiceB1 + 1];

            if (rd.Esgotado) return false; // sem código
            int modo = TabModo[rd.Olhar(7)];
            if (modo == 0) return false;
            rd.Comer(modo >> 16);
            int d = (modo & 0xFFFF) - 1;

            if (d == ModoP) // Passagem
            {
                // Pass mode records no change, and the color stays the same.
                a = b2;
            }
            else if (d == ModoH) // Horizontal
            {
                int r1 = LerCorrida(rd, cor == 1);
                if (r1 < 0) return false;
                int r2 = LerCorrida(rd, cor == 0);
                if (r2 < 0) return false;
                // Uses a0 because a is -1 before the first change of the row.
                int a1 = Math.Min(w, a0 + r1);
                int a2 = Math.Min(w, a1 + r2);
                if (n >= cur.Length - 6) return false; // guarda contra estouro do vetor
                cur[n++] = a1;
                cur[n++] = a2;
                a = a2;
            }
            else // Vertical
            {
                // d runs from 2 to 8, so d - 5 is the offset from -3 to +3 added to b1.
                int a1 = b1 + (d - (ModoV + 3));
                // The new change must move right of a and stay within the row. Only w may repeat,
                // so several codes at the edge are allowed.
                if (a1 < a0 || a1 > w || (a >= 0 && a1 <= a && a1 != w)) return false;
                if (n >= cur.Length - 6) return false; // idem
                cur[n++] = a1;
                a = a1;
                cor ^= 1;
            }
            if (a >= w) return true;
        }
        return false;
    }

    /// <summary>
    /// Pinta uma linha a partir de suas posições de mudança: tinta entre a
    /// primeira e a segunda mudança, nos pares. Um <b>único</b> caminho de
    /// escrita para 1D e 2D; a linha é limpa antes e os preenchimentos entram
    /// em blocos de octetos.
    /// </summary>
    private static void Pintar(Span<byte> linha, int[] t, int n, int w)
    {
        linha.Clear();
        bool preto = false;
        int inicio = 0;
        for (int i = 0; i <= n; i++)
        {
            // An odd count leaves the last span running to w. Spans alternate white and ink,
            // starting white.
            int fim = i < n ? Math.Min(t[i], w) : w;
            if (preto && fim > inicio) PreencherBits(linha, inicio, fim);
            // A position equal to or behind inicio paints nothing but still flips the color,
            // keeping the pairing.
            if (fim > inicio) inicio = fim;
            preto = !preto;
        }
    }

    /// <summary>Preenche com tinta os bits de <paramref name="ini"/> (inclusive) a <paramref name="fim"/> (exclusive).</summary>
    private static void PreencherBits(Span<byte> l, int ini, int fim)
    {
        int i = ini >> 3, j = (fim - 1) >> 3;
        if (i == j)
        {
            // With start and end in the same byte, the two masks intersect. For ini = 3 and fim =
            // 6, 0x1F & 0xFC gives 0x1C, which sets pixels 3 to 5 counting MSB-first.
            l[i] |= (byte)((0xFF >> (ini & 7)) & (0xFF << (7 - ((fim - 1) & 7))) & 0xFF);
            return;
        }
        l[i] |= (byte)(0xFF >> (ini & 7));
        if (j > i + 1) l.Slice(i + 1, j - i - 1).Fill(0xFF);
        l[j] |= (byte)(0xFF << (7 - ((fim - 1) & 7)));
    }

    private sealed class EscritorBits
    {
        private byte[] _b;
        private int _n;
        private ulong _acc;
        private int _nb;
        internal EscritorBits(int cap) { _b = new byte[cap]; }
        internal void Put(int code, int len)
        {
            _acc = (_acc << len) | (uint)code;
            _nb += len;
            // Bytes are flushed only once 32 bits are pending, which leaves under 8. With codes of
            // at most 13 bits the accumulator never exceeds 44 bits.
            if (_nb >= 32)
            {
                // A flush writes at most 5 bytes, so 8 free bytes are always enough.
                if (_n + 8 > _b.Length) Array.Resize(ref _b, _b.Length * 2 + 16);
                while (_nb >= 8)
                {
                    _nb -= 8;
                    _b[_n++] = (byte)(_acc >> _nb);
                }
            }
        }
        internal byte[] Finalizar()
        {
            if (_n + 8 > _b.Length) Array.Resize(ref _b, _b.Length + 16);
            while (_nb >= 8)
            {
                _nb -= 8;
                _b[_n++] = (byte)(_acc >> _nb);
            }
            if (_nb > 0)
            {
                // The last partial byte is padded with zero bits on the right.
                _b[_n++] = (byte)(_acc << (8 - _nb));
                _nb = 0;
            }
            return _b.AsSpan(0, _n).ToArray();
        }
    }

    /// <summary>
    /// Leitor de bits MSB-first. <see cref="Olhar"/> monta a JANELA de uma vez,
    /// em quatro octetos; além do fim dos dados lê zeros.
    /// </summary>
    private sealed class LeitorBits
    {
        private readonly byte[] _d;
        internal long Pos;
        private readonly long _fim;
        internal LeitorBits(byte[] d) { _d = d; _fim = d.Length * 8L; }
        internal bool Esgotado => Pos >= _fim;
        internal int Olhar(int n)
        {
            // The four-byte window covers a bit offset of up to 7 plus n bits, so n must stay at
            // or below 25; the largest n used is 13.
            int byte0 = (int)(Pos >> 3), bit = (int)(Pos & 7);
            uint win = 0;
            for (int i = 0; i < 4; i++)
            {
                win <<= 8;
                // Bytes past the end read as zero, which is why callers test Esgotado rather than
                // relying on Olhar.
                win |= byte0 + i < _d.Length ? _d[byte0 + i] : 0u;
            }
            return (int)(win << bit >>> (32 - n));
        }
        internal void Comer(int n) => Pos += n;
        // Alinha ao PRÓXIMO byte.
        internal void Alinhar() => Pos = (Pos + 7) & ~7L;
    }
}
