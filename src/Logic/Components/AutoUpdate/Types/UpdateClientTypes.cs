using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// A client update the controller announced: where it came from, whether it is forced, and the
/// downloaded installer, or why there is none.
/// </summary>
public record UpdateClientResult(string Url, bool Force, string? FilePath, string? Error)
{
    public bool Downloaded => FilePath != null;
}

/// <summary>
/// Offers the downloaded update to the user (or reports the failed download).
/// </summary>
public class UpdateClientConsumable(UpdateClientResult result) : IConsumable
{
    public UpdateClientResult Result { get; } = result;
}
