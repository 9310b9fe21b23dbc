namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes what a gateway asks the user for before it admits a site's entitlements.
/// </summary>
public interface IRemedyConsumer
{
    void ConsumeRemedy(RemedyRequest request);
}

/// <summary>
/// Kind is the gateway's word for what it needs ("message", "reason", "password", "otp").
/// SendReason answers the gateway with the user's reason; SendClaimsToken makes the gateway logic
/// authorize again with a claims token obtained for the remedy.
/// </summary>
public record RemedyRequest(
    string SiteId,
    string GatewayName,
    string Kind,
    string? Message,
    string? ClaimSuffix,
    Guid ProviderId,
    Action<string> SendReason,
    Action<string> SendClaimsToken);
