namespace Talvibex.Core.Imaging;

public static partial class TiffDecoder
{
    private sealed partial class Leitor
    {
        /// <summary>
        /// Decompresses one strip or tile into <paramref name="linhas"/> rows of
        /// <c>BytesLinhaChunk</c> bytes each; missing data stays zero.
        /// </summary>
        private byte[] Decodificar(int fatia, int linhas, ref Contexto ctx)
        {
            var bruto = Fatia(fatia, ref ctx);
            // FillOrder 2 stores each byte least significant bit first; the bits are put back
            // in order before decompressing.
            if (ctx.Fill == 2) bruto = InverterBits(bruto);
            int esperado = (int)(ctx.BytesLinhaChunk * linhas);
            byte[] r;
            switch (ctx.Comp)
            {
                case 1:
                    r = new byte[esperado];
                    Array.Copy(bruto, r, Math.Min(bruto.Length, esperado));
                    break;
                case 2:
                case 3:
                case 4:
                {
                    // 2 is Modified Huffman (1-D rows, each starting on a byte, no EOL); 3 is T.4
                    // with EOLs, 2-D when bit 0 of T4Options is set; 4 is T.6 (G4).
                    int k = ctx.Comp == 4 ? -1 : ctx.Comp == 3 && (ctx.T4 & 1) != 0 ? 1 : 0;
                    r = Ccitt.DecodificarInterno(bruto, ctx.Cw, linhas, k, ctx.Comp == 2, ctx.Comp == 3).Data;
                    break;
                }
                case 5:
                    r = new byte[esperado];
                    Lzw(bruto, r);
                    break;
                case 8:
                case 32946:
                    r = Inflar(bruto, esperado);
                    break;
                case 32773:
                    r = new byte[esperado];
                    PackBits(bruto, r);
                    break;
                default:
                    throw new NotSupportedException($"TIFF com compressão {ctx.Comp} não é suportado.");
            }
            if (ctx.Pred == 2)
                Preditor(r, ctx.Cw, linhas, ctx.Bps, ctx.Planar == 2 ? 1 : ctx.Spp, (int)ctx.BytesLinhaChunk, _le);
            return r;
        }
    }
}
