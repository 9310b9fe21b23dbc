using System.Runtime.InteropServices;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Service;

namespace Shared.Client.App;

/// <summary>
/// client [--data DIR] [--port N]: runs the client for a UI that connects to 127.0.0.1 on the port
/// until the UI quits or the process is asked to stop (Ctrl+C, SIGTERM).
/// </summary>
public static class Program
{
    /// <summary>
    /// How often the listener is checked; one that no longer answers its ping is replaced.
    /// </summary>
    private static readonly TimeSpan ListenerCheckInterval = TimeSpan.FromSeconds(30);

    public static async Task<int> Main(string[] args)
    {
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(Program).Assembly.GetName().Name!);
        var port = TcpServerCommunicationFactory.DefaultPort;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data" when i + 1 < args.Length:
                    dataFolder = args[++i];
                    break;
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out port):
                    i++;
                    break;
                default:
                    Console.Error.WriteLine("usage: client [--data DIR] [--port N]");
                    return 2;
            }
        }

        Directory.CreateDirectory(dataFolder);
        Log.FilePath = Path.Combine(dataFolder, "client.log");
        Fido2Wrapper.DeviceFolder = dataFolder;
        App.RegisterAppExceptionHandler();

        var (app, statusProvider) = CreateApp(dataFolder, port);
        using var disposeApp = app;

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            Log.Info($"{context.Signal} received, shutting down");
            statusProvider.Shutdown();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var stopChecks = new CancellationTokenSource();
        var checks = KeepListenerAnsweringAsync(app, stopChecks.Token);
        await app.RunUntilExit();
        await stopChecks.CancelAsync();
        await checks;
        return 0;
    }

    /// <summary>
    /// The object graph: settings and secrets in the data folder, the logic, and the UI's listener
    /// on 127.0.0.1 (the data folder's "endpoint" file names the port it got).
    /// </summary>
    public static (App App, StatusProvider StatusProvider) CreateApp(string dataFolder, int port)
    {
        var settings = new SettingsManager(dataFolder);
        var storage = new SecureStorage(dataFolder);
        var appConfiguration = new AppConfiguration(settings, storage, new NullPlatformTools(), new CertificateStore(Path.Combine(dataFolder, "certificates")));
        var statusProvider = new StatusProvider(new AppSettings(new Setup(settings, storage)), appConfiguration);
        var connections = new EmpowerConnectionFactory(statusProvider, new EmpowerIncomingContractLogic(statusProvider, appConfiguration));
        var listeners = new EmpowerServiceListenerFactory(new TcpServerCommunicationFactory(port), connections, dataFolder);
        return (new App(new LogicFactory(statusProvider, appConfiguration, dataFolder), listeners), statusProvider);
    }

    private static async Task KeepListenerAnsweringAsync(App app, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(ListenerCheckInterval, cancellationToken);
                await app.RestartServiceListenerIfNeededAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
