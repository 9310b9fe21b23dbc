using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Communication.Rest.Contracts;
using Shared.Client.Constants;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// The controller's REST API. With a CA, a server is accepted only if its chain ends in that CA
/// (the system's roots play no part) and the certificate names the host. Without one, any
/// server certificate is accepted: that is only for fetching the CA itself, whose fingerprint
/// the caller then checks.
/// </summary>
public sealed class RestFetcher : IRestFetcher
{
    public const string ApiVersionHeader = "Api-Version";

    private readonly Uri _baseUrl;
    private readonly X509Certificate2? _ca;
    private readonly TimeSpan _timeout;
    private HttpClient? _client;
    private string? _refusal;
    private bool _refusedCa;

    public RestFetcher(Uri baseUrl, string? caPem, int timeoutSeconds = 30)
    {
        _baseUrl = baseUrl;
        _ca = string.IsNullOrEmpty(caPem) ? null : X509Certificate2.CreateFromPem(caPem);
        _timeout = TimeSpan.FromSeconds(timeoutSeconds);
    }

    /// <summary>Sent with every request; the controller answers 406 below its minimum.</summary>
    public string ApiVersion { get; set; } = Api.MinimumApiVersion;

    /// <summary>
    /// Lazily creates the one client; later calls keep it.
    /// </summary>
    public void Connect() => _client ??= CreateClient();

    /// <summary>Drops pooled connections, e.g. after the network changed.</summary>
    public void ResetConnection()
    {
        var old = _client;
        // The new client is in place before the old one is disposed, so Send never finds no
        // client. Requests still running on the old client may be aborted by its disposal.
        _client = CreateClient();
        old?.Dispose();
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0)
        where TOut : new()
    {
        var colon = location.IndexOf(':');
        using var request = new HttpRequestMessage(new HttpMethod(location[..colon]), new Uri(_baseUrl, location[(colon + 1)..]));
        if (data != null)
        {
            request.Content = new StringContent(data.ToJson(), Encoding.UTF8, "application/json");
        }

        var body = Send(request, header, extraTimeout);
        // An empty or blank body, as with 204, yields a default-constructed TOut.
        return string.IsNullOrWhiteSpace(body) ? new TOut() : body.ToObject<TOut>();
    }

    public void Upload(string uri, string filePath, AuthorizationHeader header)
    {
        using var file = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, uri)) { Content = new StreamContent(file) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Adds one second per full 1,000,000 bytes: a 25,000,000-byte file gets 25 s on top of the
        // timeout.
        Send(request, header, (int)(file.Length / 1_000_000));
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
        _ca?.Dispose();
    }

    private HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = { RemoteCertificateValidationCallback = ValidateServerCertificate }
        };
        // The client never times out by itself; Send bounds each request with its own
        // cancellation.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? _, SslPolicyErrors errors)
    {
        if (_ca == null)
        {
            return true;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The chain is built from the server certificate and the given CA alone; the chain passed
        // in is ignored. This way the system's roots neither help nor hurt.
        _refusedCa = certificate is not X509Certificate2 server || !chain.Build(server);
        _refusal = _refusedCa
            ? $"the server certificate is not issued by the controller's CA ({string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()))})"
            : errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? $"the server certificate does not name {_baseUrl.Host}" : null;
        return _refusal == null;
    }

    private string Send(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
    {
        Connect();
        request.Headers.TryAddWithoutValidation(ApiVersionHeader, ApiVersion);
        if (header != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        Log.Trace($"{request.Method} {request.RequestUri?.AbsolutePath}");
        // Example: the default 30 s plus extraTimeout 25 allows 55 s for the whole request.
        using var timeout = new CancellationTokenSource(_timeout + TimeSpan.FromSeconds(extraTimeout));
        HttpResponseMessage response;
        try
        {
            response = _client!.Send(request, timeout.Token);
        }
        catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.SecureConnectionError)
        {
            // _refusal holds the reason from the validation callback; without one, the exception's
            // own text is used.
            throw new CertificateInvalidException($"TLS with {_baseUrl.Authority} failed: {_refusal ?? e.Message}", _refusedCa, e);
        }
        catch (HttpRequestException e)
        {
            throw new IOException($"Connection to {_baseUrl.Authority} failed: {e.Message}", e);
        }
        catch (OperationCanceledException e)
        {
            throw new IOException($"{request.Method} {request.RequestUri?.AbsolutePath} timed out", e);
        }

        using (response)
        {
            using var reader = new StreamReader(response.Content.ReadAsStream());
            // The body is read before the status check, so error responses can supply the message
            // for the exception.
            var body = reader.ReadToEnd();
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            var code = (int)response.StatusCode;
            var message = ErrorText(body) ?? $"HTTP {code} {response.ReasonPhrase}";
            throw response.StatusCode switch
            {
                HttpStatusCode.SeeOther => new HttpSeeOtherException(code, body, $"{message} ({response.Headers.Location})"),
                HttpStatusCode.Unauthorized => new HttpUnauthorizedException(code, body, message),
                HttpStatusCode.PaymentRequired => new HttpLicenseException(code, body, message),
                HttpStatusCode.NotFound => new HttpNotFoundException(code, body, message),
                HttpStatusCode.MethodNotAllowed => new HttpNotAllowedException(code, body, message),
                HttpStatusCode.NotAcceptable => new HttpNotAcceptableException(code, body, message),
                HttpStatusCode.PreconditionFailed => new HttpPreconditionFailedException(code, body, message),
                HttpStatusCode.InternalServerError => new HttpInternalServerError(code, body, message),
                _ => new HttpException(code, body, message)
            };
        }
    }

    /// <summary>The "message" of a JSON error body, if it has one.</summary>
    private static string? ErrorText(string body)
    {
        try
        {
            // Only a JSON object with a value "message" counts. Anything else, including a body
            // that is not JSON, yields null, and the status line is used instead.
            return JsonNode.Parse(body) is JsonObject error && error["message"] is JsonValue message ? message.ToString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
