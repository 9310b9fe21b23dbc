/*
 * Hosts the client's business logic together with a replaceable service listener, whose OnShutdown
 * event shuts the logic down. RunUntilExit starts the logic, then the listener, then blocks until
 * the logic task ends. RestartServiceListenerIfNeededAsync can be called at any time: it creates a
 * listener if none exists, or pings the current one and replaces it after three failed pings.
 * Dispose detaches and disposes the listener before the base context shuts down the logic.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App;

public class App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory)
    : ApplicationContext(logicFactory)
{
    private readonly IServiceListenerFactory _serviceListenerFactory = serviceListenerFactory;

    public const bool DefaultQuitOnConnectionLost = true;

    /// <summary>
    /// Registering more than once adds another handler, so each unhandled exception would then be
    /// logged once per registration.
    /// </summary>
    public static void RegisterAppExceptionHandler()
    {
        var currentDomain = AppDomain.CurrentDomain;
        currentDomain.UnhandledException += (_, args) =>
        {
            var ex = (Exception)args.ExceptionObject;
            Log.Fatal(nameof(App).CreateCallerLog($"Unhandled exception '{ex}"));
        };
    }

    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
    {
        return func();
    }

    private IServiceListener? _serviceListener = null;

    public override void Dispose()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }

        base.Dispose();
    }

    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener == null)
        {
            RestartServiceListener();
        }
        else
        {
            await CheckServiceListenerAsync();
        }
    }

    private async Task CheckServiceListenerAsync()
    {
        var pingAccepted = false;
        // Up to three pings, each given 1000 as its timeout, with a one-second wait only after the
        // first and second failures, so the worst case is three failed pings plus two seconds of
        // delay before the restart.
        for (var i = 0; i < 3; i++)
        {
            pingAccepted = await _serviceListener!.PingAsync(1000);
            if (pingAccepted) break;
            if (i < 2) await Task.Delay(1000); // pseudo back-off
        }

        if (pingAccepted) return;
        Log.Warn("Failed to ping UI - restarting service listener");
        RestartServiceListener();
    }

    public void RestartServiceListener()
    {
        if (_serviceListener != null)
        {
            // Unsubscribing before disposal keeps the old listener from shutting down the logic.
            // The new one is subscribed before Start, so a shutdown raised during start is not
            // missed.
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }

        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }

    public async Task RunUntilExit()
    {
        await StartBusinessLogic();
        RestartServiceListener();
        // RestartServiceListener needs to be called before WaitForBusinessLogicThread to ensure dialogues are
        // shown to the user before the process is exited.
        WaitForBusinessLogicThread();
    }
}
