using System.Security.Cryptography;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables into pending user actions with ids, shown among the status provider's
/// pending consumer actions and answered by id. An answer that needs the controller (a one-time
/// code, a push, a security key's answer) is checked with it first; a wrong one stays pending
/// with its error.
/// </summary>
public class UserActionLifeCycleLogic(LoginData loginData, IControllerApi controllerApi, StatusProvider? statusProvider = null, TimeSpan? mfaWindow = null) : IDisposable
{
    /// <summary>How long a one-time code asked for during a renewal may take, unless the window is given.</summary>
    public static readonly TimeSpan MfaTimeout = TimeSpan.FromMinutes(5);

    private readonly List<(ConsumerAction Action, DateTimeOffset Added)> _pending = new();
    private readonly TimeSpan _mfaWindow = mfaWindow ?? MfaTimeout;

    public IReadOnlyList<ConsumerAction> PendingActions
    {
        get
        {
            lock (_pending)
            {
                return _pending.Select(entry => entry.Action).ToList();
            }
        }
    }

    public ConsumerAction? Find(string id) => PendingActions.FirstOrDefault(action => action.Id == id);

    /// <summary>Adds the consumable as a user action, unless an equal one is pending.</summary>
    public Task ConsumeAsync(IConsumable consumable)
    {
        var action = CreateAction(consumable);
        lock (_pending)
        {
            if (_pending.Any(entry => Equals(entry.Action.Consumable, consumable)))
            {
                return Task.CompletedTask;
            }

            _pending.Add((action, DateTimeOffset.UtcNow));
        }

        Log.Info($"User action '{action.Kind}' ({action.Id}) added.");
        statusProvider?.AddPendingConsumerAction(action);
        return Task.CompletedTask;
    }

    /// <summary>Takes over the consumables gathered before sign-in; the list is emptied.</summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        var handedOver = consumables.ToList();
        consumables.Clear();
        foreach (var consumable in handedOver)
        {
            await ConsumeAsync(consumable);
        }
    }

    /// <summary>
    /// Answers the action with this id; a null answer declines it (for a renewal MFA: signs out).
    /// False when no such action is pending.
    /// </summary>
    public async Task<bool> RespondAsync(string id, string? answer)
    {
        var action = Find(id);
        if (action == null)
        {
            return false;
        }

        switch (action.Consumable)
        {
            case RenewalMfaConsumable mfa when answer == null:
                Remove(action);
                mfa.OnLogout();
                break;
            case RenewalMfaConsumable mfa:
                await AnswerMfaAsync(action, mfa, answer);
                break;
            case TokenRenewalConsumable renewal when answer != null && loginData.IdentityProvider is SamlProvider saml:
                StartExternalRenewal(action, renewal, saml);
                break;
            case TokenRenewalConsumable when answer == "" && loginData.IdentityProvider is CredentialsProvider:
                // Opening the action renews nothing: a password provider renews with the password given.
                break;
            case TokenRenewalConsumable renewal:
                if (answer != null && loginData.IdentityProvider is CertificateProvider certificate && (answer != "" || certificate.PinRequired) &&
                    !TryEnterPin(action, certificate, answer))
                {
                    break;
                }

                Remove(action);
                if (answer != null)
                {
                    // A password provider takes the answer as its (new) password.
                    if (loginData.IdentityProvider is CredentialsProvider credentials)
                    {
                        credentials.Password = answer;
                    }

                    renewal.OnRenew();
                }

                break;
            default:
                Remove(action);
                break;
        }

        return true;
    }

    public void RemoveRequests(Type type)
    {
        foreach (var action in PendingActions.Where(action => type.IsInstanceOfType(action) || type.IsInstanceOfType(action.Consumable)))
        {
            Remove(action);
        }
    }

    /// <summary>Drops renewal MFA requests that were not answered in time.</summary>
    public Task ProcessAsync()
    {
        List<ConsumerAction> expired;
        lock (_pending)
        {
            expired = _pending.Where(entry => entry.Action.Consumable is RenewalMfaConsumable && DateTimeOffset.UtcNow - entry.Added >= _mfaWindow)
                .Select(entry => entry.Action).ToList();
        }

        foreach (var action in expired.Where(Remove))
        {
            Log.Info("One-time code for the renewal was not given in time.");
            ((RenewalMfaConsumable)action.Consumable!).OnMfaExpired();
        }

        return Task.CompletedTask;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool isLogin) => new(identityProvider, isLogin);

    /// <summary>Ends a pending token renewal: without an error its action goes, with one it shows the error.</summary>
    public void TokenRenewalResult(ErrorMessage? errorMessage)
    {
        var renewals = PendingActions.Where(action => action.Consumable is TokenRenewalConsumable).ToList();
        foreach (var renewal in renewals)
        {
            if (errorMessage == null)
            {
                Remove(renewal);
            }
            else
            {
                renewal.ErrorMessage = errorMessage;
            }
        }

        if (errorMessage != null && renewals.Count > 0)
        {
            statusProvider?.SendCurrentState();
        }
    }

    public void Dispose()
    {
        foreach (var action in PendingActions)
        {
            Remove(action);
        }
    }

    /// <summary>Sends the one-time password the answer gives (see OtpAnswer.ForAnswerAsync); none: the action waits on.</summary>
    private async Task AnswerMfaAsync(ConsumerAction action, RenewalMfaConsumable mfa, string answer)
    {
        try
        {
            action.RemoveErrorMessage();
            var otp = await OtpAnswer.ForAnswerAsync(answer, action, loginData, () => controllerApi.InitializeOnBoardingOtpSeed(loginData.IdentityProvider));
            if (otp == null)
            {
                statusProvider?.SendCurrentState();
                return;
            }

            var response = await controllerApi.ValidateOnBoardingOtpAsync(loginData.IdentityProvider, loginData.OnBoardingOtpSeed, otp, () => Find(action.Id) == null);
            if (response != null && Remove(action))
            {
                mfa.OnNewToken(response);
            }
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"Second factor not given: {e.Message}");
            action.ErrorMessage = new ErrorMessage(e.Message, e.Code);
            statusProvider?.SendCurrentState();
        }
        catch (HttpException e)
        {
            Log.Warn($"One-time code refused: {e.Message}");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.LoginFailed, e.StatusCode);
            statusProvider?.SendCurrentState();
        }
        catch (IOException e)
        {
            Log.Error($"Controller unreachable while checking the one-time code: {e.Message}");
            Remove(action);
            mfa.OnFailover();
        }
    }

    /// <summary>The renewal goes on once the UI hands back the external provider's callback.</summary>
    private void StartExternalRenewal(ConsumerAction action, TokenRenewalConsumable renewal, SamlProvider saml)
    {
        action.ExternalSignIn = new ExternalSignIn(saml.StartSignIn(false), Guid.Empty, url =>
        {
            if (!saml.AcceptCallback(url) || !Remove(action))
            {
                return false;
            }

            renewal.OnRenew();
            return true;
        });
        statusProvider?.SendCurrentState();
    }

    /// <summary>A wrong PIN leaves the action pending with its error.</summary>
    private bool TryEnterPin(ConsumerAction action, CertificateProvider certificate, string pin)
    {
        try
        {
            certificate.EnterPin(pin);
            return true;
        }
        catch (CryptographicException e)
        {
            Log.Warn($"PIN of '{certificate.UserName}' refused: {e.Message}");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.WrongPin, 0);
            statusProvider?.SendCurrentState();
            return false;
        }
    }

    private bool Remove(ConsumerAction action)
    {
        lock (_pending)
        {
            if (_pending.RemoveAll(entry => entry.Action == action) == 0)
            {
                return false;
            }
        }

        statusProvider?.RemovePendingConsumerActions(pending => pending == action);
        return true;
    }

    private ConsumerAction CreateAction(IConsumable consumable)
    {
        var name = consumable.GetType().Name.Replace("Consumable", "");
        var kind = char.ToLowerInvariant(name[0]) + name[1..];
        return consumable switch
        {
            PasswordWarningConsumable warning => new PasswordExpirationAction(warning),
            MotdConsumable motd => new ConsumerAction(kind) { Message = motd.Message, Consumable = consumable },
            ReconnectFallbackProfileConsumable fallback => new ConsumerAction(kind) { Message = fallback.PreferredProfile, Consumable = consumable },
            RenewalMfaConsumable mfa => new ConsumerAction(kind) { Message = mfa.OtpMessage, Consumable = consumable },
            UpdateClientConsumable update => new ConsumerAction(kind) { Message = update.Result.FilePath ?? update.Result.Error, Consumable = consumable },
            TokenRenewalConsumable => new ConsumerAction(kind)
            {
                Consumable = consumable, ProviderKind = LoginAction.KindOf(loginData.IdentityProvider),
                PinRequired = loginData.IdentityProvider is CertificateProvider { PinRequired: true }
            },
            _ => new ConsumerAction(kind) { Consumable = consumable }
        };
    }
}
