namespace Shared.Client.Communication.Rest.Contracts;

/// <summary>The value of the HTTP Authorization header, scheme included.</summary>
public class AuthorizationHeader
{
    public string Authorization { get; init; } = "";
}
