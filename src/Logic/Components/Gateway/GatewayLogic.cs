using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// Keeps one gateway authorized: sends it the site's entitlement token, again when the token or
/// the claims change, and retries a refused or unanswered one with an increasing delay. Errors are
/// logged at most once per error-report period, so a gateway that keeps refusing stays quiet.
/// </summary>
public class GatewayLogic : IGatewayLogic
{
    private readonly string _debugName;
    private readonly ControlChannelFactory _controlChannelFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private readonly RetryTimerIncreasing _retryTimer;
    private readonly RetryTimerIncreasing _errorReportTimer;
    private readonly object _lock = new();

    private GatewayControlChannel? _channel;
    private GatewayStatus _status = GatewayStatus.Idle;
    private string? _sentEntitlementToken;
    private string? _sentClaimsToken;
    private string? _remedyClaimsToken;
    private string? _pendingError;

    public GatewayLogic(string siteId, string gatewayName, string debugName, ControlChannelFactory controlChannelFactory,
        ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer,
        RetryTimerIncreasing retryTimer, RetryTimerIncreasing errorReportTimer)
    {
        SiteId = siteId;
        GatewayName = gatewayName;
        _debugName = debugName;
        _controlChannelFactory = controlChannelFactory;
        _tokenProvider = tokenProvider;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _retryTimer = retryTimer;
        _errorReportTimer = errorReportTimer;
    }

    public string SiteId { get; }
    public string GatewayName { get; }

    public GatewayStatus Status
    {
        get
        {
            lock (_lock)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Called on each pass. A disconnected call drops the channel and resets what was sent, so the
    /// next connected call authorizes from scratch.
    /// </summary>
    public void Process(Time currentTime, bool connected)
    {
        lock (_lock)
        {
            if (!connected)
            {
                CloseChannel();
                return;
            }

            // Runs before the token check, so a pending error is still logged while the site has
            // no entitlement token.
            ReportError(currentTime);

            var entitlementToken = _tokenProvider.GetEntitlementToken(SiteId)?.Token;
            if (entitlementToken == null)
            {
                // Without a token nothing is sent, and the channel and status stay as they are.
                return;
            }

            // Once a remedy claims token arrives, it stands in for the claims token, both in the
            // change check and in Authorize.
            var claimsToken = _remedyClaimsToken ?? _tokenProvider.ClaimsToken;
            var changed = entitlementToken != _sentEntitlementToken || claimsToken != _sentClaimsToken;
            // Accepted and RemedyPending always wait for a change. Any other status waits only
            // until the retry timer runs out. Authorizing with no answer before that point is
            // therefore sent again.
            var waiting = _status is GatewayStatus.Accepted or GatewayStatus.RemedyPending ||
                          !_retryTimer.HasTimedOut(currentTime);
            if (!changed && waiting)
            {
                return;
            }

            // Created on first use and reused until CloseChannel.
            if (_channel == null)
            {
                _channel = _controlChannelFactory.CreateControlChannel();
                _channel.OnAuthorizeAnswered += HandleAuthorizeAnswer;
                _channel.OnError += HandleError;
                _channel.OnRemedyClaimsToken += SetRemedyClaimsToken;
                _channel.OnRemedyReasonSent += HandleRemedyReasonSent;
            }

            // The sent tokens are recorded only on success. After a false result they still
            // differ, so the next call tries again at once.
            if (_channel.Authorize(entitlementToken, _deviceClaimsTokenConsumer.DeviceClaimsToken, _remedyClaimsToken))
            {
                _sentEntitlementToken = entitlementToken;
                _sentClaimsToken = claimsToken;
                _status = GatewayStatus.Authorizing;
                _retryTimer.RestartTimer(currentTime);
            }
        }
    }

    private void HandleAuthorizeAnswer(AuthorizeAnswer answer)
    {
        lock (_lock)
        {
            if (answer.Accepted)
            {
                Log.Info(_debugName.CreateCallerLog($"Gateway '{GatewayName}' accepted the entitlement token."));
                _status = GatewayStatus.Accepted;
                _pendingError = null;
                // Acceptance clears both timers and any error not yet logged.
                _retryTimer.Reset();
                _errorReportTimer.Reset();
                return;
            }

            // Not logged here. ReportError logs it on a later Process call, at most once per
            // error-report period.
            _pendingError = $"Gateway '{GatewayName}' refused the entitlement token: {answer.Message}";
            // RemedyPending holds further sends until a remedy token or a reason-sent event sets
            // Rejected.
            _status = answer.RemedyRequested ? GatewayStatus.RemedyPending : GatewayStatus.Rejected;
        }
    }

    private void SetRemedyClaimsToken(string claimsToken)
    {
        lock (_lock)
        {
            _remedyClaimsToken = claimsToken;
            // Rejected with a new claims token counts as a change, so the next Process call sends
            // again with this token.
            _status = GatewayStatus.Rejected;
        }
    }

    /// <summary>The gateway takes the token once it has the reason, so it is sent again.</summary>
    private void HandleRemedyReasonSent()
    {
        lock (_lock)
        {
            _status = GatewayStatus.Rejected;
        }
    }

    private void HandleError(string message)
    {
        lock (_lock)
        {
            _pendingError = message;
            // Only an authorization in flight counts as refused. An error while Accepted or
            // RemedyPending leaves the status as it is.
            if (_status == GatewayStatus.Authorizing)
            {
                _status = GatewayStatus.Rejected;
            }
        }
    }

    /// <summary>
    /// Called under _lock. Only the latest error is kept, so errors that arrive within one period
    /// replace each other unlogged.
    /// </summary>
    private void ReportError(Time currentTime)
    {
        if (_pendingError == null || !_errorReportTimer.HasTimedOut(currentTime))
        {
            return;
        }

        Log.Warn(_debugName.CreateCallerLog(_pendingError));
        _pendingError = null;
        _errorReportTimer.RestartTimer(currentTime);
    }

    private void CloseChannel()
    {
        if (_channel != null)
        {
            // Handlers are detached before disposal, so events from the old channel no longer
            // change this logic's state.
            _channel.OnAuthorizeAnswered -= HandleAuthorizeAnswer;
            _channel.OnError -= HandleError;
            _channel.OnRemedyClaimsToken -= SetRemedyClaimsToken;
            _channel.OnRemedyReasonSent -= HandleRemedyReasonSent;
            _channel.Dispose();
            _channel = null;
        }

        // Clearing the sent tokens makes the next connected call count as a change. The remedy
        // claims token is kept.
        _status = GatewayStatus.Idle;
        _sentEntitlementToken = null;
        _sentClaimsToken = null;
        _retryTimer.Reset();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            CloseChannel();
        }
    }
}
