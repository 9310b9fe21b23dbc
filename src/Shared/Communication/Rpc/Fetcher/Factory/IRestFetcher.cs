using Shared.Client.Communication.Rest.Contracts;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// JSON over HTTPS to one server. Locations are "VERB:/path?query". Non-2xx answers throw the
/// Shared.Http.Exceptions types, TLS refusals CertificateInvalidException, connection failures
/// IOException, unreadable answers FormatException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    void Connect();
    void ResetConnection();
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0) where TOut : new();
    void Upload(string uri, string filePath, AuthorizationHeader header);
}
