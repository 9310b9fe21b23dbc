using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>The identity provider warns that the user's password expires soon.</summary>
public class PasswordExpirationAction : ConsumerAction
{
    public PasswordExpirationAction(PasswordWarningConsumable warning) : base("passwordExpiration")
    {
        Message = warning.Message;
        Consumable = warning;
        Expires = warning.Expires;
    }

    public DateTime Expires { get; }
}
