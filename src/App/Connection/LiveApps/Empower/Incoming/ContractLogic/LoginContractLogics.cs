using System.Security.Cryptography;
using System.Text;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers the pending sign-in: its login action, or the one-time code step (MFA) that follows it.
/// </summary>
public abstract class LoginAnswerContractLogic(bool mfa) : IncomingContractLogic
{
    protected abstract LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context);

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var action = context.StatusProvider.GetPendingConsumerActions().FirstOrDefault(a => mfa ? a.Kind == LoginLogic.MfaKind : a is LoginAction);
        if (action?.Consumable is not LoginRequest request)
        {
            return Fail(mfa ? "No one-time code is asked for" : "No sign-in is pending");
        }

        request.Answer(CreateAnswer(context));
        return Done();
    }
}

/// <summary>
/// A web client (the one kind that has a crypto key) sends the password sealed with that key:
/// base64 of nonce (12 bytes), ciphertext and tag (16 bytes) under AES-GCM.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey) : LoginAnswerContractLogic(false)
{
    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) => new()
    {
        UserName = contract.Username,
        Password = contract.UseStoredCredentials ? null : cryptoKey == null ? contract.Password : Unseal(contract.Password, cryptoKey),
        RememberMe = contract.RememberMe,
        UseStoredCredentials = contract.UseStoredCredentials
    };

    private static string Unseal(string sealedPassword, string key)
    {
        var data = Convert.FromBase64String(sealedPassword);
        if (data.Length < 28)
        {
            throw new FormatException("The sealed password is too short");
        }

        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(Convert.FromBase64String(key), 16);
        try
        {
            aes.Decrypt(data[..12], data[12..^16], data[^16..], plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new FormatException("The password is not sealed with this client's key");
        }

        return Encoding.UTF8.GetString(plain);
    }
}

/// <summary>
/// Signs in through the external identity provider; switching user first forgets what is kept of
/// the previous one.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : LoginAnswerContractLogic(false)
{
    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context)
    {
        Log.Info($"External sign-in from UI instance {contract.LiveAppInstance}, switching user: {contract.SwitchUser}");
        return new LoginAnswer { LiveAppInstance = contract.LiveAppInstance, SwitchUser = contract.SwitchUser };
    }
}

/// <summary>
/// Signs in with the client certificate of this thumbprint, which a certificate login names as its user.
/// </summary>
public class LoginCertificateContractLogic(LoginCertificateContract contract) : LoginAnswerContractLogic(false)
{
    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) => new() { UserName = contract.Thumbprint };
}

/// <summary>
/// The PIN of the certificate's key, given as the sign-in's password; or cancels the sign-in.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : LoginAnswerContractLogic(false)
{
    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) =>
        contract.CancelPin ? new LoginAnswer { Cancel = true } : new LoginAnswer { Password = contract.Pin };
}

/// <summary>
/// The UI asks for the sign-in choices again, for instance after a certificate was added.
/// </summary>
public class LoginCertificateRefreshLogic : IncomingContractLogic
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SendCurrentState();
        return Done();
    }
}

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : LoginAnswerContractLogic(true)
{
    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) => new() { Code = contract.Pin };
}

/// <summary>
/// The push was approved on the phone; the controller is asked without a code.
/// </summary>
public class LoginMfaPushContractLogic : LoginAnswerContractLogic
{
    public LoginMfaPushContractLogic(EmptyContract contract) : base(true)
    {
    }

    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) => new() { Code = "" };
}

/// <summary>
/// Signs the controller's challenge with a FIDO2 key that needs no PIN.
/// </summary>
public class LoginMfaFido2ContractLogic : LoginAnswerContractLogic
{
    public LoginMfaFido2ContractLogic(EmptyContract contract) : base(true)
    {
    }

    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) => new() { Code = "" };
}

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : LoginAnswerContractLogic(true)
{
    protected override LoginAnswer CreateAnswer(EmpowerIncomingContractLogic context) => new() { Code = contract.Pin };
}

/// <summary>
/// Cancels the sign-in in progress (or its MFA step) and keeps it from starting again by itself.
/// </summary>
public class CancelLoginContractLogic : IncomingContractLogic
{
    public CancelLoginContractLogic(EmptyContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.ShouldAutoLogin = false;
        var request = context.StatusProvider.GetPendingConsumerActions().Select(a => a.Consumable).OfType<LoginRequest>().FirstOrDefault();
        request?.Answer(new LoginAnswer { Cancel = true });
        return request == null ? Fail("No sign-in is pending") : Done();
    }
}

public class CancelAutoLoginContractLogic : IncomingContractLogic
{
    public CancelAutoLoginContractLogic(EmptyContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.ShouldAutoLogin = false;
        return Done();
    }
}

/// <summary>
/// Clears the error shown on the sign-in (and on its MFA step).
/// </summary>
public class RemoveLoginErrorContractLogic : IncomingContractLogic
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract)
    {
    }

    public override Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        foreach (var action in context.StatusProvider.GetPendingConsumerActions().Where(a => a.Consumable is LoginRequest))
        {
            action.RemoveErrorMessage();
        }

        context.StatusProvider.SendCurrentState();
        return Done();
    }
}
