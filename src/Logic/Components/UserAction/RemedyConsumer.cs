using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>A consumable that takes the user's answer itself, whichever logic shows its action; a null answer declines.</summary>
public interface IAnsweredConsumable : IConsumable
{
    Task AnswerAsync(ConsumerAction action, string? answer);
}

/// <summary>
/// Turns what a gateway asks the user for into a user action ("remedyMessage", "remedyReason",
/// "remedyPassword", "remedyOtp"): a message to read, a reason sent back to the gateway, or the
/// password or a one-time code for which the controller issues a claims token carrying the
/// remedy's claim, sent to the gateway so that it admits the site. The same request from a site's
/// other gateways joins the pending action; they go when the session disconnects.
/// </summary>
public class RemedyConsumer : IRemedyConsumer
{
    private readonly object _lock = new();
    private readonly StatusProvider _statusProvider;
    private readonly ControllerApi _controllerApi;
    private bool _sessionUp;

    public RemedyConsumer(StatusProvider statusProvider, ControllerApi controllerApi)
    {
        _statusProvider = statusProvider;
        _controllerApi = controllerApi;
        statusProvider.OnStateChanged += state =>
        {
            var wasUp = _sessionUp;
            _sessionUp = state.ConnectionStatus != ConnectionStatus.Disconnected;
            if (wasUp && !_sessionUp)
            {
                statusProvider.RemovePendingConsumerActions(action => action.Consumable is RemedyConsumable);
            }
        };
    }

    public void ConsumeRemedy(RemedyRequest request)
    {
        lock (_lock)
        {
            if (_statusProvider.GetPendingConsumerActions().Select(action => action.Consumable).OfType<RemedyConsumable>().FirstOrDefault(remedy => remedy.Joins(request)) is { } pending)
            {
                pending.Requests.Add(request);
                return;
            }

            Log.Info($"Gateway '{request.GatewayName}' of site '{request.SiteId}' asks the user for a {request.Kind}.");
            _statusProvider.AddPendingConsumerAction(new ConsumerAction("remedy" + char.ToUpperInvariant(request.Kind[0]) + request.Kind[1..])
            {
                Message = request.Message,
                Consumable = new RemedyConsumable(request, this),
                PinRequired = request.Kind == "password" && SignInProvider is CertificateProvider { PinRequired: true }
            });
        }
    }

    private async Task AnswerAsync(RemedyConsumable remedy, ConsumerAction action, string? answer)
    {
        var first = remedy.Requests[0];
        var properties = new RemedyProperties(first.ClaimSuffix ?? "", first.ProviderId);
        if (answer != null && first.Kind == "password" && WaitsForExternalSignIn(remedy, action, answer))
        {
            return;
        }

        try
        {
            var claimsToken = answer == null ? null : first.Kind switch
            {
                "password" => await _controllerApi.GetEnterPasswordClaimsTokenAsync(EnterPassword(properties, answer)),
                "otp" => await _controllerApi.GetOtpClaimsTokenAsync(new OtpRequestInformation(answer, properties, 0)),
                _ => null
            };
            foreach (var request in remedy.Requests.ToList())
            {
                if (claimsToken != null)
                {
                    request.SendClaimsToken(claimsToken);
                }
                else if (answer != null && first.Kind == "reason")
                {
                    request.SendReason(answer);
                }
            }
        }
        catch (Exception e) when (e is HttpException or IOException or InvalidClaimsTokenException or CryptographicException)
        {
            Log.Warn($"Remedy for site '{first.SiteId}' not answered: {e.Message}");
            action.ErrorMessage = new ErrorMessage(e is CryptographicException ? DisplayMessages.WrongPin : DisplayMessages.LoginFailed, (e as HttpException)?.StatusCode ?? 0);
            _statusProvider.SendCurrentState();
            return;
        }

        _statusProvider.RemovePendingConsumerActions(pending => pending == action);
    }

    private IdentityProvider? SignInProvider => _statusProvider.CurrentSession?.Profile.IdentityProvider;

    /// <summary>
    /// At an external provider the password is re-entered in the browser: the action waits for the
    /// callback of the sign-in it starts, which answers it again.
    /// </summary>
    private bool WaitsForExternalSignIn(RemedyConsumable remedy, ConsumerAction action, string answer)
    {
        if (SignInProvider is not SamlProvider { HasAssertion: false } saml)
        {
            return false;
        }

        action.ExternalSignIn = new ExternalSignIn(saml.StartSignIn(false), Guid.Empty, url =>
        {
            if (!saml.AcceptCallback(url))
            {
                return false;
            }

            _ = AnswerAsync(remedy, action, answer);
            return true;
        });
        _statusProvider.SendCurrentState();
        return true;
    }

    /// <summary>The password typed, the external provider's assertion, or data signed with the certificate's key (the answer is its PIN, if any).</summary>
    private EnterPasswordInfo EnterPassword(RemedyProperties properties, string answer) => SignInProvider switch
    {
        SamlProvider saml => saml.CreateEnterPasswordInfo(properties),
        CertificateProvider certificate => certificate.CreateEnterPasswordInfo(properties, answer),
        _ => new EnterPasswordInfo(properties, answer)
    };

    private sealed class RemedyConsumable(RemedyRequest request, RemedyConsumer consumer) : IAnsweredConsumable
    {
        public List<RemedyRequest> Requests { get; } = [request];

        public bool Joins(RemedyRequest other) => (other.SiteId, other.Kind, other.ClaimSuffix) == (request.SiteId, request.Kind, request.ClaimSuffix);

        public Task AnswerAsync(ConsumerAction action, string? answer) => consumer.AnswerAsync(this, action, answer);
    }
}
