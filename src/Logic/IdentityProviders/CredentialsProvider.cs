using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>Sign-in with user name and password (local users, LDAP, RADIUS).</summary>
public class CredentialsProvider(ProviderNameObject contract) : IdentityProvider(contract), IRememberMe
{
    public string? Password { get; set; }
    public bool RememberMe { get; set; }
    /// <summary>
    /// An empty password counts as missing, so the UI has to ask for one.
    /// </summary>
    public override bool RequireUiAction => string.IsNullOrEmpty(Password);

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) =>
        new() { ProviderName = Name, Username = UserName, Password = Password, Device = deviceInfo };

    public override void ForgetSecrets() => Password = null;

    /// <summary>
    /// Only the password is dropped, and only when forgetSecrets is set. Nothing else is cleared
    /// here.
    /// </summary>
    public override void DiscardToken(bool forgetSecrets)
    {
        if (forgetSecrets)
        {
            ForgetSecrets();
        }
    }
}
