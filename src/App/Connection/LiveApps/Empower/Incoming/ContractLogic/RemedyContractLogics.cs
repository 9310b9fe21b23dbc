using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// MFA and remedy actions of the sign-in or the session: a one-time code, re-entering a password,
// or signing again with a certificate or an external identity provider. An empty answer goes ahead
// without data (the certificate or the external sign-in itself); a null password declines.

public class RespondMfaContractLogic(RespondMfaContract contract) : AnswerContractLogic(contract, contract.Pin);

/// <summary>
/// Answers an MFA action, of the sign-in or of a renewal, by a push or a security key.
/// </summary>
public abstract class SecondFactorContractLogic(string id) : IncomingContractLogic
{
    protected abstract LoginAnswer SignInAnswer { get; }

    protected abstract Task<bool> RenewalAnswerAsync(UserActionLifeCycleLogic userActions, string actionId);

    public override async Task<object> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var action = context.FindAction(id);
        if (action?.Consumable is LoginRequest request)
        {
            request.Answer(SignInAnswer);
            return ResponseContract.Ok();
        }

        return action != null && context.UserActions is { } userActions && await RenewalAnswerAsync(userActions, id)
            ? ResponseContract.Ok()
            : UnknownAction(id);
    }
}

public class RespondMfaPushContractLogic(UserActionContract contract) : SecondFactorContractLogic(contract.Id)
{
    protected override LoginAnswer SignInAnswer => new() { Push = true };

    protected override Task<bool> RenewalAnswerAsync(UserActionLifeCycleLogic userActions, string actionId) => userActions.RespondMfaPushAsync(actionId);
}

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : SecondFactorContractLogic(contract.Id)
{
    protected override LoginAnswer SignInAnswer => new() { Fido2 = true };

    protected override Task<bool> RenewalAnswerAsync(UserActionLifeCycleLogic userActions, string actionId) => userActions.RespondMfaFido2Async(actionId);
}

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : SecondFactorContractLogic(contract.Id)
{
    protected override LoginAnswer SignInAnswer => new() { Fido2 = true, Fido2Pin = contract.Pin };

    protected override Task<bool> RenewalAnswerAsync(UserActionLifeCycleLogic userActions, string actionId) =>
        userActions.RespondMfaFido2Async(actionId, contract.Pin);
}

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : AnswerContractLogic(contract, contract.Password);

public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : AnswerContractLogic(contract, contract.Pin);

public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : AnswerContractLogic(contract, contract.Password);

public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : AnswerContractLogic(contract, contract.Pin);

public class RespondRenewExternalContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");
