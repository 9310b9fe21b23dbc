namespace Shared.Ssl.Exceptions;

/// <summary>
/// The server's TLS certificate was refused. InvalidCa: its chain does not end in the trusted CA
/// (as opposed to, say, a name mismatch), so a next CA may help.
/// </summary>
public class CertificateInvalidException(string message, bool invalidCa, Exception? inner = null) : IOException(message, inner)
{
    public bool InvalidCa { get; } = invalidCa;
}
