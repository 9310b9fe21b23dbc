using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// Keeps the controller's not-acceptable error contract in Info, next to the message and the inner
/// exception.
/// </summary>
public class ControllerApiVersionIncompatibleException(string message, Exception inner, NotAcceptableRestErrorContract info)
    : ApiVersionIncompatibleException(message, inner)
{
    public NotAcceptableRestErrorContract Info { get; } = info;
}
