/*
 * Declares PDF parsing types, namely token kinds, a cross-reference entry holding type, offset and
 * generation, and encryption methods. It also declares the public modes for splitting a PDF.
 */
using System;
using System.Security.Cryptography;
using Talvibex.Core.Documentos;
using Talvibex.Core.Documentos.Leitores;
using Talvibex.Core.Ferramentas;

namespace Talvibex.Core.Pdf;

internal enum TokKind { Eof, Integer, Real, String, HexString, Name, Keyword, ArrayStart, ArrayEnd, DictStart, DictEnd }
internal struct XrefEntry { public byte Type; public long Offset; public int Gen; }
internal enum CryptMethod { None, Rc4, AesV2, AesV3 }

/// <summary>Modo de divisão de um PDF em partes.</summary>
public enum ModoDivisao { Partes, PaginasPorParte, Intervalos, CadaPagina }
