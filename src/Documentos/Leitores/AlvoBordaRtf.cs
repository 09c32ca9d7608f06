using System.IO.Compression;
using Talvibex.Core.Documentos;

namespace Talvibex.Core.Documentos.Leitores;

/// <summary>Destino de linha/célula/tabela onde um <c>\brdr*</c> aguardado deve cair.</summary>
internal enum AlvoBordaRtf { Nenhum, ParT, ParB, ParL, ParR, ParBox, CelT, CelB, CelL, CelR, TabT, TabB, TabL, TabR, TabH, TabV }
