/*
 * Base for client hosts: it builds the business logic through the factory, starts it on a
 * thread-pool task once it reports ready, and offers a blocking wait on that task. Subclasses call
 * StartBusinessLogic before WaitForBusinessLogicThread; waiting earlier returns at once because no
 * task exists yet. At Debug level, the SSL and FIDO2 shim logs are also routed into the same log.
 */
using System.Net;
using Microsoft.VisualStudio.Threading;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App;

public class ApplicationContext : IDisposable
{
    private readonly BusinessLogic? _businessLogic;
    private readonly Os _osInformation;
    private Task? _businessLogicTask;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    public virtual void Dispose()
    {
        _businessLogic?.Shutdown();
        _businessLogic?.Dispose();
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic?.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        await _businessLogic!.WaitForReady();
        Log.Info("Process starting.");
        Log.Info("Running as user '" + Environment.UserName + "'.");
        Log.Info("Client Version: " + ApplicationVersion.Current()?.Version);
        Log.Info("OS Information: " + _osInformation.Name + " " + _osInformation.Version);
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info("Hostname: " + Environment.MachineName);
        Log.Info("DNS Hostname: " + Dns.GetHostName());

        SetShimLogging();
        Log.Info("Using: " + SslWrapper.shim_get_ssl_version());
        // The logic runs detached, so this method returns as soon as the task is scheduled.
        // Failures in StartAsync surface only in WaitForBusinessLogicThread.
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
        Log.Debug("BusinessLogic Thread ended");
    }

    /// <summary>
    /// One delegate instance per shim, kept reachable in static fields for as long as the type is
    /// loaded.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    private static void SetShimLogging()
    {
        // Above Debug, the shims get no callback at all.
        if (Log.Level > LogLevel.Debug)
            return;

        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text) => Log.Debug($"SHIM: '{text}'");

    protected void WaitForBusinessLogicThread()
    {
        Log.Debug("Waiting for logic thread to end");
        if (_businessLogicTask == null) return;
        // Blocks the caller and rethrows any exception StartAsync ended with.
        _businessLogicTask.GetAwaiter().GetResult();
        Log.Debug("Logic thread ended");
    }
}
