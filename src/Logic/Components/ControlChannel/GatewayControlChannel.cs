using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// The gateway's answer to an entitlement token: accepted, or refused with a message and maybe a
/// remedy the user can give, which has then gone to the remedy consumer.
/// </summary>
public record AuthorizeAnswer(bool Accepted, string? Message, bool RemedyRequested);

/// <summary>
/// JSON-RPC 2.0 over one site's control channel, on behalf of one gateway. Requests are numbered
/// across all channels, because every channel of a site sees every reply.
/// Out: "authorize" {gateway, apiVersion, entitlementToken, claimsToken, untrustedClaimsToken},
/// answered {accepted, message?, remedy?: {type, message?, claimSuffix?, providerId?}} or an error;
/// "remedy" {gateway, reason}. In: "uploadLogs" {id}, answered {uploaded: true} or an error;
/// the notification "clientApps" {apps: [names]}.
/// </summary>
public class GatewayControlChannel : IDisposable
{
    private const int ErrorMethodNotFound = -32601;
    private const int ErrorServer = -32000;
    private static long _lastRequestId;

    private readonly string _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ITextMessageCommunication _communication;
    private readonly IRemedyConsumer? _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;
    private long _authorizeId;

    public event Action<AuthorizeAnswer>? OnAuthorizeAnswered;
    public event Action<string>? OnError;

    /// <summary>Raised with the claims token the user obtained for a remedy.</summary>
    public event Action<string>? OnRemedyClaimsToken;

    /// <summary>Raised once a reason the user gave has gone to the gateway.</summary>
    public event Action? OnRemedyReasonSent;

    public GatewayControlChannel(string apiVersion, string siteId, string gatewayName, string debugName,
        ITextMessageCommunication communication, IRemedyConsumer? remedyConsumer, ISiteStatusProvider siteStatusProvider,
        ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _communication = communication;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
        _communication.OnMessageReceived += HandleMessage;
        _communication.OnError += HandleCommunicationError;
    }

    /// <summary>
    /// Sends the entitlement token with the claims token (the one obtained for a remedy when
    /// given) and the device claims; false when nothing was sent because the session is suspended.
    /// </summary>
    public bool Authorize(string entitlementToken, string? deviceClaimsToken, string? remedyClaimsToken)
    {
        if (_siteStatusProvider.Suspended)
        {
            return false;
        }

        var id = Interlocked.Increment(ref _lastRequestId);
        Interlocked.Exchange(ref _authorizeId, id);
        Log.Info(_debugName.CreateCallerLog($"Sending entitlement token to gateway '{_gatewayName}'."));
        Send(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = "authorize",
            ["params"] = new JsonObject
            {
                ["gateway"] = _gatewayName,
                ["apiVersion"] = _apiVersion,
                ["entitlementToken"] = entitlementToken,
                ["claimsToken"] = remedyClaimsToken ?? _tokenProvider.ClaimsToken,
                ["untrustedClaimsToken"] = deviceClaimsToken
            }
        });
        return true;
    }

    public void SendRemedyReason(string reason)
    {
        Send(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = Interlocked.Increment(ref _lastRequestId),
            ["method"] = "remedy",
            ["params"] = new JsonObject { ["gateway"] = _gatewayName, ["reason"] = reason }
        });
        OnRemedyReasonSent?.Invoke();
    }

    private void Send(JsonObject message)
    {
        try
        {
            _communication.Send(message.ToJsonString());
        }
        catch (Exception e)
        {
            OnError?.Invoke($"Sending to '{_siteId}' failed: {e.Message}");
        }
    }

    private void HandleCommunicationError() => OnError?.Invoke($"Control channel of site '{_siteId}' failed.");

    private void HandleMessage(string text)
    {
        JsonObject? message;
        try
        {
            message = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException e)
        {
            Log.Warn(_debugName.CreateCallerLog($"Bad control message: {e.Message}"));
            return;
        }

        if (message == null)
        {
            return;
        }

        if (message["method"] is JsonValue method)
        {
            HandleRequest(method.GetValue<string>(), message["id"], message["params"] as JsonObject);
            return;
        }

        if (message["id"] is not JsonValue idValue || !idValue.TryGetValue<long>(out var id) ||
            id != Interlocked.Read(ref _authorizeId))
        {
            return;
        }

        var result = message["result"] as JsonObject;
        var reason = (string?)(message["error"] as JsonObject)?["message"] ?? (string?)result?["message"];
        var remedy = result?["remedy"] as JsonObject;
        var answer = new AuthorizeAnswer(result?["accepted"]?.GetValue<bool>() == true, reason, remedy != null);
        OnAuthorizeAnswered?.Invoke(answer);
        if (remedy != null && !answer.Accepted && _remedyConsumer == null)
        {
            Log.Warn(_debugName.CreateCallerLog($"Gateway '{_gatewayName}' asks the user for '{remedy["type"]}', which nothing here can ask."));
        }
        else if (remedy != null && !answer.Accepted)
        {
            _remedyConsumer.ConsumeRemedy(new RemedyRequest(
                _siteId,
                _gatewayName,
                (string?)remedy["type"] ?? "message",
                (string?)remedy["message"] ?? reason,
                (string?)remedy["claimSuffix"],
                Guid.TryParse((string?)remedy["providerId"], out var providerId) ? providerId : Guid.Empty,
                SendRemedyReason,
                token => OnRemedyClaimsToken?.Invoke(token)));
        }
    }

    private void HandleRequest(string method, JsonNode? id, JsonObject? parameters)
    {
        switch (method)
        {
            case "uploadLogs":
                var packageId = (string?)parameters?["id"] ?? Guid.NewGuid().ToString();
                Task.Run(() =>
                {
                    try
                    {
                        _logPackageHandler.UploadLogPackage(packageId);
                        Reply(id, new JsonObject { ["uploaded"] = true }, null);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(_debugName.CreateCallerLog($"Log package '{packageId}' not uploaded: {e.Message}"));
                        Reply(id, null, new JsonObject { ["code"] = ErrorServer, ["message"] = e.Message });
                    }
                });
                break;
            case "clientApps":
                _clientAppSource.SetGatewayApps(_siteId,
                    (parameters?["apps"] as JsonArray)?.Select(a => (string?)a).OfType<string>().ToList() ?? new List<string>());
                break;
            default:
                Reply(id, null, new JsonObject { ["code"] = ErrorMethodNotFound, ["message"] = $"Unknown method '{method}'" });
                break;
        }
    }

    private void Reply(JsonNode? id, JsonObject? result, JsonObject? error)
    {
        // Notifications carry no id and get no reply.
        if (id == null)
        {
            return;
        }

        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        reply[error == null ? "result" : "error"] = error ?? result;
        Send(reply);
    }

    public void Dispose()
    {
        _communication.OnMessageReceived -= HandleMessage;
        _communication.OnError -= HandleCommunicationError;
        _communication.Dispose();
    }
}
