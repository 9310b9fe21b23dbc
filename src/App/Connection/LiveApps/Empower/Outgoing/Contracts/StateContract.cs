using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Everything the UI shows, pushed whole as the JSON-RPC notification "state" on each change.
/// </summary>
public class StateContract
{
    public List<ProfileContract> Profiles { get; init; } = new();
    public string? SelectedProfile { get; init; }
    public string? ActiveProfile { get; init; }
    public bool IsProfileGroup { get; init; }
    public bool SetupCreated { get; init; }
    public ConnectionStatus ConnectionStatus { get; init; }
    public bool Suspended { get; init; }
    public List<ConsumerActionContract> PendingActions { get; init; } = new();
    public IReadOnlyList<Site> Sites { get; init; } = [];
    public AppSettingsContract Settings { get; init; } = new();
    public UiControllerSettingsContract? ControllerSettings { get; init; }
    public string? HelpUrl { get; init; }
    public ProfileSwitching? LastProfileSwitch { get; init; }
}

/// <summary>
/// A profile, or a profile group under its group name with its members' names.
/// </summary>
public class ProfileContract
{
    public string Name { get; init; } = "";
    public string? Controller { get; init; }
    public List<string>? Members { get; init; }
    public bool ControlledByAdmin { get; init; }
}

public class ConsumerActionContract
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? Message { get; init; }
    public IdentityProviderKind? IdentityProvider { get; init; }
    public string? IdentityProviderName { get; init; }
    public string? UserName { get; init; }
    public bool HasStoredCredentials { get; init; }
    public string? ErrorMessage { get; init; }
    public int? ErrorCode { get; init; }
    public bool PinRequired { get; init; }
    public string? ExternalSignInUrl { get; init; }
    public Guid? LiveAppInstance { get; init; }
    public List<CertificateInfoContract>? Certificates { get; init; }

    public static ConsumerActionContract FromAction(ConsumerAction action)
    {
        var login = action as LoginAction;
        return new ConsumerActionContract
        {
            Id = action.Id,
            Kind = action.Kind,
            Message = action.Message,
            IdentityProvider = login?.IdentityProviderKind ?? action.ProviderKind,
            IdentityProviderName = login?.IdentityProviderName,
            UserName = login?.UserName,
            HasStoredCredentials = login?.HasStoredCredentials ?? false,
            ErrorMessage = action.ErrorMessage?.Message,
            ErrorCode = action.ErrorMessage?.Code,
            PinRequired = action.PinRequired,
            ExternalSignInUrl = action.ExternalSignIn?.Url,
            LiveAppInstance = action.ExternalSignIn?.LiveAppInstance,
            Certificates = login?.CertificateStore?.List().Select(c => new CertificateInfoContract(c.Thumbprint, c.Subject, c.RequiresPin)).ToList()
        };
    }
}

public record CertificateInfoContract(string Thumbprint, string Subject, bool RequiresPin);

public class AppSettingsContract
{
    public bool AutoStart { get; init; }
    public bool AutoSaml { get; init; }
    public bool KeepCredentials { get; init; }
    public bool PinCaching { get; init; }
    public bool NoIntroMessage { get; init; }
    public bool IsMultiUser { get; init; }
    public ClientType ClientType { get; init; }

    public static AppSettingsContract FromAppSettings(AppSettings settings) => new()
    {
        AutoStart = settings.AutoStart,
        AutoSaml = settings.AutoSaml,
        KeepCredentials = settings.KeepCredentials,
        PinCaching = settings.PinCaching,
        NoIntroMessage = settings.NoIntroMessage,
        IsMultiUser = settings.IsMultiUser,
        ClientType = settings.ClientType
    };
}
