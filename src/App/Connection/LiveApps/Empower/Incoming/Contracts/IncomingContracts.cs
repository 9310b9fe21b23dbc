using Shared.Client.App.Connection.LiveApps.Empower.View;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class EmptyContract;

public class VerifyUserApprovalContract;

/// <summary>
/// Names one pending user action by the id the UI got in the pushed state.
/// </summary>
public class RespondGenericContract
{
    public string Id { get; init; } = "";
}

public class UserActionContract : RespondGenericContract;

public class MessageOfTheDayContract : RespondGenericContract;

public class AppTriggeredContract : RespondGenericContract;

public class AppCancelledContract
{
    public string? Id { get; init; }
}

public class RespondReasonContract : RespondGenericContract
{
    public string Reason { get; init; } = "";
}

public class RespondCredentialsContract : RespondGenericContract
{
    public string? Password { get; init; }
}

public class RespondCertificatePinContract : RespondGenericContract
{
    public string Pin { get; init; } = "";
}

public class RespondMfaContract : RespondGenericContract
{
    public string Pin { get; init; } = "";
}

public class SetProfileContract
{
    public string Profile { get; init; } = "";
}

public class SetLocaleContract
{
    public string Locale { get; init; } = "";
}

public class SetAutoStartContract
{
    public bool AutoStart { get; init; }
}

public class SetAutoSamlContract
{
    public bool AutoSaml { get; init; }
}

public class SetKeepCredentialsContract
{
    public bool KeepCredentials { get; init; }
}

public class SetPinCachingContract
{
    public bool PinCaching { get; init; }
}

public class UrlContract
{
    public string Url { get; init; } = "";
    public bool AutoLogin { get; init; }
}

public class LoginCredentialsContract
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public bool RememberMe { get; init; }
    public bool UseStoredCredentials { get; init; }
}

public class LoginSamlContract
{
    public Guid LiveAppInstance { get; init; }
    public bool SwitchUser { get; init; }
}

public class LoginCertificateContract
{
    public string? Thumbprint { get; init; }
    public string? Pin { get; init; }
    public bool CancelPin { get; init; }
    public bool Refresh { get; init; }
}

public class LoginMfaCodeContract
{
    public string Pin { get; init; } = "";
}

public class SetSystemInformationContract
{
    public string Locale { get; init; } = "";
    public string Os { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public BrowserInformation? Browser { get; init; }
    public string? Host { get; init; }
}
