using Shared.Client.Resources;

namespace Shared.Ssl.Exceptions;

/// <summary>
/// The server's certificate was not accepted. InvalidCa tells that the CA in use does not sign it.
/// </summary>
public class CertificateInvalidException(bool invalidCa) : Exception(DisplayMessages.InvalidCertificateError)
{
    public bool InvalidCa { get; } = invalidCa;
}

public class SslConnectException(string message) : IOException(message);

public class DnsNotResolvedException(string message) : IOException(message);
