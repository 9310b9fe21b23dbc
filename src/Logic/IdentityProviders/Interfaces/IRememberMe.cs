namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>A provider whose user chose to keep the sign-in across restarts.</summary>
public interface IRememberMe
{
    bool RememberMe { get; }
}
