/*
 * Builds canonical Huffman decode tables from JPEG's 16 per-length counts and symbol list. Codes
 * of up to 9 bits are spread into a direct lookup indexed by the next 9 bits. Longer codes rely on
 * per-length MinCode, MaxCode and ValPtr.
 */
namespace Talvibex.Core.Imaging;

using System;
using System.IO;
using System.Runtime.CompilerServices;

/// <summary>Erro de entropia do JPEG, com instância única.</summary>
internal sealed class JpegErroEntropia : Exception
{
    internal static readonly JpegErroEntropia Instancia = new();
}

/// <summary>Tabela Huffman do JPEG: lookup de 9 bits para os códigos curtos e
/// mincode/valptr/maxcode para o resto.</summary>
internal sealed class JpegHuff
{
    internal const int Rapido = 9;

    // Lookup de 9 bits.
    internal readonly byte[] LookLen = new byte[1 << Rapido];
    internal readonly byte[] LookVal = new byte[1 << Rapido];
    /// <summary>
    /// Index 17 holds the sentinel set at the end of Criar.
    /// </summary>
    internal readonly int[] MaxCode = new int[18];
    internal readonly int[] ValPtr = new int[17];
    internal readonly int[] MinCode = new int[17];
    internal byte[] Vals = Array.Empty<byte>();

    internal static JpegHuff Criar(ReadOnlySpan<byte> contagens, ReadOnlySpan<byte> vals)
    {
        var t = new JpegHuff { Vals = vals.ToArray() };
        int code = 0, k = 0;
        for (int l = 1; l <= 16; l++)
        {
            // contagens must hold at least 16 bytes, one per code length.
            int c = contagens[l - 1];
            t.ValPtr[l] = k;
            t.MinCode[l] = code;
            if (c > 0)
            {
                // Kraft: mais códigos do que cabem em l bits estouraria LookLen/LookVal.
                if (code + c > 1 << l)
                    throw new InvalidDataException("JPEG corrompido: tabela Huffman inválida.");
                if (l <= Rapido)
                {
                    for (int i = 0; i < c; i++)
                    {
                        // A code is left-aligned to 9 bits and every suffix filled: length 3, code
                        // 5 gives 5<<6 = 320 and fills entries 320 through 383.
                        int cod = (code + i) << (Rapido - l);
                        int res = 1 << (Rapido - l);
                        for (int j = 0; j < res; j++)
                        {
                            t.LookLen[cod + j] = (byte)l;
                            t.LookVal[cod + j] = vals[k + i];
                        }
                    }
                }
                code += c;
                k += c;
                t.MaxCode[l] = code - 1;
            }
            else
            {
                t.MaxCode[l] = -1;
            }
            // Shifting after each length yields the canonical first code of the next length.
            code <<= 1;
        }
        // int.MaxValue past length 16 ends any length-by-length comparison there.
        t.MaxCode[17] = int.MaxValue;
        return t;
    }
}
