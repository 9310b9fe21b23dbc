using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Follows what the controller's discovery says about the identity provider a session signs in
/// with; IsLogin tells a sign-in's handler from a running session's.
/// </summary>
public class ProviderHandler(IdentityProvider identityProvider, bool isLogin)
{
    public IdentityProvider IdentityProvider { get; } = identityProvider;

    public bool IsLogin { get; } = isLogin;

    public ProviderNameObject? IdpContract { get; private set; }

    public void InitializeIdpContract(ProviderNameObject? contract)
    {
        IdpContract = contract;
        if (contract == null || contract.Name != IdentityProvider.Name)
        {
            Log.Warn($"Controller does not announce identity provider '{IdentityProvider.Name}' any more.");
        }
        else if (contract.Type != IdentityProvider.Type)
        {
            Log.Warn($"Identity provider '{contract.Name}' is now of type '{contract.Type}' on the controller, not '{IdentityProvider.Type}'.");
        }
    }
}
