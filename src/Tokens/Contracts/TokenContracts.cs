using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>The bearer's content; camelCase names so that log redaction matches them.</summary>
public class AuthTokenContract
{
    [JsonPropertyName("claimsToken")]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UntrustedClaimsToken { get; set; }
}

/// <summary>The payload of a Verified DNS Names JWT: controller names (or their SHA-256) vouched for until Expiration (UTC).</summary>
public class VerifiedDnsNamesContract
{
    public DateTime Expiration { get; set; }
    public List<string> Names { get; set; } = new();
    public List<string> Hashes { get; set; } = new();
}
