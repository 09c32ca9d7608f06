/*
 * Data-free block that marks a page break between blocks.
 */
namespace Talvibex.Core.Documentos
{
    public sealed class QuebraPaginaBloco : Bloco
    {
    }
}
