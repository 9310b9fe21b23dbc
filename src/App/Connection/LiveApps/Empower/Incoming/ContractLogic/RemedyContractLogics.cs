using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The session's MFA and remedy actions (a renewal's one-time code, re-entering a password, or
// signing again with a certificate or an external identity provider). An empty answer goes ahead
// without data: a push approved on the phone, a FIDO2 key without PIN, the certificate or the
// external sign-in itself; a null password declines.

public class RespondMfaContractLogic(RespondMfaContract contract) : AnswerContractLogic(contract, contract.Pin);

public class RespondMfaPushContractLogic(UserActionContract contract) : AnswerContractLogic(contract, "");

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : AnswerContractLogic(contract, contract.Pin);

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : AnswerContractLogic(contract, contract.Password);

public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : AnswerContractLogic(contract, contract.Pin);

public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : AnswerContractLogic(contract, contract.Password);

public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : AnswerContractLogic(contract, contract.Pin);

public class RespondRenewExternalContractLogic(RespondGenericContract contract) : AnswerContractLogic(contract, "");
