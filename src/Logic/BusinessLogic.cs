/*
 * Drives a client state machine through idle, setup and profile states, with one processing step
 * per iteration of the StartAsync loop. Events from the status provider and setup logic only queue
 * a requested state. Each iteration first applies any queued state and then processes the current
 * one. A transition goes through the current state's DoTransitionAsync, which may refuse it, and
 * _internalState changes only when it is accepted. The loop ends once Shutdown, Dispose or the
 * provider's shutdown event clears _keepRunning.
 */
using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IDisposable
{
    private readonly SetupLogic _setupLogic;

    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;

    private readonly int _processLoopWait;

    private readonly bool _waitForReady;

    public static BusinessLogic Create(
        SetupLogic setupLogic,
        StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait,
        bool waitForReady = true)
    {
        return new BusinessLogic(
            setupLogic,
            statusProvider,
            sessionCollectionLogic,
            processLoopWait,
            waitForReady);
    }

    /// <summary>
    /// Starts as IdleState and is replaced only through UpdateInternalStateAsync.
    /// </summary>
    private BusinessLogicState _internalState;
    /// <summary>
    /// Holds at most one pending request, so a later QueueState call overwrites an earlier one that
    /// has not yet been applied.
    /// </summary>
    private BusinessLogicState? _queuedState;

    public async Task WaitForReady()
    {
        // When the flag is false, this enters SetupState at once instead of waiting for the
        // provider's ready event.
        if (_waitForReady)
        {
            return;
        }

        await UpdateInternalStateAsync(new SetupState(this));
    }

    private bool _keepRunning = true;

    private BusinessLogic(
        SetupLogic setupLogic,
        StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait,
        bool waitForReady = true)
    {
        _internalState = new IdleState(this);
        _processLoopWait = processLoopWait;
        _waitForReady = waitForReady;
        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;
        _sessionCollectionLogic = sessionCollectionLogic;
        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
    }

    public void Dispose()
    {
        Log.Debug("Begin dispose");
        _sessionCollectionLogic.Dispose();
        // This only clears the flag, so an iteration of StartAsync that is already running
        // finishes before the loop exits.
        Shutdown();
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        Log.Debug("Dispose completed");
        GC.SuppressFinalize(this);
    }

    public void Shutdown()
    {
        _keepRunning = false;
    }

    public async Task StartAsync()
    {
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();

            await ProcessAsync(currentTime);

            // Blocks the thread for _processLoopWait milliseconds; with 100, each iteration takes
            // its processing time plus 100 ms.
            Thread.Sleep(_processLoopWait);
        }
    }

    private async Task ProcessAsync(Time currentTime)
    {
        // Applying the queued state first lets an event raised since the last iteration take
        // effect before the current state processes again.
        await UpdateToQueuedStateAsync();

        await _internalState.ProcessAsync(currentTime);
    }
    
    public async Task ProcessSetupAsync(Time currentTime)
    {
        var setupFinished = _setupLogic.Process(currentTime);

        // Setup must report finished, and no shutdown may be pending, before moving on.
        if (!setupFinished || !_keepRunning)
        {
            return;
        }

        // Applied at once rather than queued, so the next iteration already processes the profile
        // state.
        await UpdateInternalStateAsync(new ProfileState(this));
    }

    public async Task ProcessProfileAsync(Time currentTime)
    {
        var stillHasProfile = await _sessionCollectionLogic.ProcessAsync(currentTime);

        if (!stillHasProfile)
        {
            // Queued rather than applied, so the switch back to setup happens at the start of the
            // next iteration.
            QueueState(new SetupState(this));
        }
    }

    public Task PrepareStateAsync(IInternalState? internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

        // Runs before _internalState changes. The current state is sent on entering ProfileState,
        // or on entering SetupState when no setup exists yet and no migration is pending.
        if ((internalState is SetupState && (!_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate)) ||
            internalState is ProfileState)
        {
            _statusProvider.SendCurrentState();
        }

        return Task.CompletedTask;
    }

    public void DiscardState(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Log.Debug($"Queuing state '{queuedState.PrintClassName()}'");
        _queuedState = queuedState;
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState is null)
        {
            return;
        }

        Log.Debug($"Queued state ['{_queuedState}']");

        await UpdateInternalStateAsync(_queuedState);

        // Cleared even when the transition was refused, so a rejected request is dropped and not
        // retried.
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(BusinessLogicState newState)
    {
        // DoTransitionAsync calls DiscardState on the old state and PrepareStateAsync on the new
        // one before returning true.
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // Ready events start setup only while idle and are ignored once another state is active.
        if (_internalState is IdleState)
        {
            QueueState(new SetupState(this));
        }
    }

    private void HandleOnCleanUpState()
    {
        // Drops a pending request and leaves the current state as it is.
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    private void HandleOnSetupWillBeUpdated()
    {
        if (_internalState is IdleState)
        {
            return;
        }

        // Only a profile state is sent back to setup here, because SetupState refuses a transition
        // to itself.
        if (_internalState is not SetupState)
        {
            QueueState(new SetupState(this));
        }
    }
}
