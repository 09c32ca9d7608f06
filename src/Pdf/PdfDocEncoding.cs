using System.Collections.Generic;

namespace Talvibex.Core.Pdf;

/// <summary>
/// Converte escritos em PDFDocEncoding – a codificação própria do PDF para textos
/// simples – entre o código de um byte e o caractere do .NET.
///
/// O PDFDocEncoding (ISO 32000, Anexo D) coincide com o ISO 8859-1 salvo nos
/// códigos 0x18 a 0x1F e 0x80 a 0xA0: ali reúne marcas diacríticas e pontuação
/// europeias. Os códigos 0x9F e 0xAD, não definidos, mapeiam para U+FFFD.
///
/// A tabela trabalha nos dois sentidos: cada caractere definido volta a ser
/// codificado com o seu código.
/// </summary>
internal static class PdfDocEncoding
{
    private static readonly char[] Tabela = CriarTabela();
    private static readonly Dictionary<char, byte> Inversa = CriarInversa();

    private static char[] CriarTabela()
    {
        var t = new char[256];
        for (int i = 0; i < 256; i++) t[i] = (char)i;           // ISO 8859-1 na maior parte
        ushort[] da80 =
        [
            0x2022, 0x2020, 0x2021, 0x2026, 0x2014, 0x2013, 0x0192, 0x2044, //80
            0x2039, 0x203A, 0x2212, 0x2030, 0x201E, 0x201C, 0x201D, 0x2018, //88
            0x2019, 0x201A, 0x2122, 0xFB01, 0xFB02, 0x0141, 0x0152, 0x0160, //90
            0x0178, 0x017D, 0x0131, 0x0142, 0x0153, 0x0161, 0x017E, 0xFFFD, //98
            0x20AC,                                                         //A0
        ];
        // The table starts at 0x80 and covers 0x80 to 0xA0, 33 entries.
        for (int i = 0; i < da80.Length; i++) t[0x80 + i] = (char)da80[i];
        ushort[] dff =
        [
            0x02D8, 0x02C7, 0x02C6, 0x02D9, 0x02DD, 0x02DB, 0x02DA, 0x02DC,
        ];
        for (int i = 0; i < dff.Length; i++) t[0x18 + i] = (char)dff[i];
        // Set after the 0x80 table so 0xAD stays undefined, matching 0x9F.
        t[0xAD] = '\uFFFD';
        return t;
    }

    /// <summary>O primeiro código do PDFDocEncoding para cada escrito.</summary>
    private static Dictionary<char, byte> CriarInversa()
    {
        var d = new Dictionary<char, byte>();
        // Walking from 255 down means a char found at two codes keeps the lowest one, e.g. a char
        // at 0x41 wins over a duplicate higher up.
        for (int b = 255; b >= 0; b--)
            if (Tabela[b] != '\uFFFD' && (b >= 0x20 || b == 0x09 || b == 0x0A || b == 0x0D || (b >= 0x18 && b <= 0x1F)))
                d[Tabela[b]] = (byte)b;
        return d;
    }

    /// <summary>O escrito de um caractere do PDFDocEncoding.</summary>
    public static char ToChar(byte b) => Tabela[b];

    /// <summary>O código PDFDocEncoding de um escrito, ou -1 quando não há.</summary>
    public static int FromChar(char c) => Inversa.TryGetValue(c, out var b) ? b : -1;
}
