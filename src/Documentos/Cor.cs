/*
 * Immutable RGB colour with shared constants and a lenient hex parser that returns null rather
 * than throwing for blank, "auto", wrong-length or non-hex-digit input.
 */
using System;

namespace Talvibex.Core.Documentos
{
    /// <summary>Cor RGB independente de formato.</summary>
    public readonly record struct Cor(byte R, byte G, byte B)
    {
        public static readonly Cor Preto = new(0, 0, 0);
        public static readonly Cor Branco = new(255, 255, 255);
        public static readonly Cor CinzaBorda = new(0, 0, 0);

        /// <summary>Converte cor HTML (RRGGBB) para <see cref="Cor"/>; nulo/auto/inválido retorna null.</summary>
        public static Cor? DeHex(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            var h = hex.Trim().TrimStart('#');
            // TrimStart strips every leading '#', so "##FF0000" still parses, while a three-digit
            // form like "FFF" fails the length check.
            if (h.Equals("auto", StringComparison.OrdinalIgnoreCase) || h.Length != 6) return null;
            try
            {
                // Each two-character pair is read as base 16, so "1A2B3C" gives R=26, G=43, B=60.
                return new Cor(
                    Convert.ToByte(h.Substring(0, 2), 16),
                    Convert.ToByte(h.Substring(2, 2), 16),
                    Convert.ToByte(h.Substring(4, 2), 16));
            }
            catch (FormatException) { return null; }
        }
    }
}
