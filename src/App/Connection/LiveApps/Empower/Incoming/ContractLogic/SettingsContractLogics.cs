using System.Globalization;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic(SetAutoStartContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetAutoStart(contract.AutoStart);
        return Done();
    }
}

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetAutoSaml(contract.AutoSaml);
        return Done();
    }
}

/// <summary>
/// Turning keep-credentials off also forgets the credentials kept for the selected profile.
/// </summary>
public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var settings = context.AppConfiguration.SettingsManager;
        context.StatusProvider.AppSettings.KeepCredentials = settings.KeepCredentials = contract.KeepCredentials;
        if (!contract.KeepCredentials && settings.Profile is { } profile)
        {
            context.AppConfiguration.SecureStorage.RemoveCredentials(profile);
        }

        context.StatusProvider.SendCurrentState();
        return Done();
    }
}

public class SetPinCachingContractLogic(SetPinCachingContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.AppSettings.PinCaching = context.AppConfiguration.SettingsManager.PinCaching = contract.PinCaching;
        if (!contract.PinCaching)
        {
            (context.Session?.Profile.IdentityProvider as CertificateProvider)?.ForgetSecrets();
        }

        context.StatusProvider.SendCurrentState();
        return Done();
    }
}

/// <summary>
/// The UI's language becomes the culture of the texts the program produces.
/// </summary>
public class SetLocaleContractLogic(SetLocaleContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        Apply(contract.Locale) ? Done(CultureInfo.DefaultThreadCurrentUICulture!.Name) : Fail($"Unknown locale '{contract.Locale}'");

    internal static bool Apply(string locale)
    {
        try
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(locale, predefinedOnly: true);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }
}

/// <summary>
/// What the UI reports of its system: its locale is applied and a web client's host is kept.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : IncomingContractLogic
{
    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        Log.Info($"UI system: {contract.Os}, device {contract.DeviceId}, browser {contract.Browser?.Name} {contract.Browser?.Version}");
        context.StatusProvider.AppSettings.BrowserHost = contract.Host;
        return SetLocaleContractLogic.Apply(contract.Locale) ? Done() : Fail($"Unknown locale '{contract.Locale}'");
    }
}

/// <summary>
/// The user approved the program's use; the approval is kept in the settings.
/// </summary>
public class VerifyUserApprovalContractLogic : IncomingContractLogic
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.AppConfiguration.SettingsManager.HasUserApproval = true;
        return Done();
    }
}
