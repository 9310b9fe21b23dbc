namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The reply to a UI request: whether it was carried out, why not, and what it produced.
/// </summary>
public class ResponseContract
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public object? Data { get; init; }

    public static ResponseContract Ok(object? data = null) => new() { Success = true, Data = data };

    public static ResponseContract Failed(string error) => new() { Error = error };
}
