using System;

namespace Talvibex.Core.Pdf;

/// <summary>Exceção de PDF corrompido ou com recurso fora dos limites de segurança.</summary>
public class PdfException : Exception
{
    /// <summary>
    /// Base type for corruption and limit errors. Callers can catch this type to also handle
    /// password errors.
    /// </summary>
    public PdfException(string message) : base(message) { }
    public PdfException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Senha ausente ou incorreta na abertura/leitura de um PDF encriptado.</summary>
public sealed class PdfPasswordException : PdfException
{
    public PdfPasswordException(string message) : base(message) { }
}
