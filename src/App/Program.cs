using System.Runtime.InteropServices;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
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
/// until the UI quits or the process is asked to stop (Ctrl+C, SIGTERM). With --service it runs
/// headless instead, configured by text commands on that port.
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
        var service = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--service":
                    service = true;
                    break;
                case "--data" when i + 1 < args.Length:
                    dataFolder = args[++i];
                    break;
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out port):
                    i++;
                    break;
                default:
                    Console.Error.WriteLine("usage: client [--service] [--data DIR] [--port N]");
                    return 2;
            }
        }

        Directory.CreateDirectory(dataFolder);
        Log.FilePath = Path.Combine(dataFolder, "client.log");
        Fido2Wrapper.DeviceFolder = dataFolder;
        App.RegisterAppExceptionHandler();

        (ApplicationContext Context, StatusProvider StatusProvider) created = service ? CreateService(dataFolder, port) : CreateApp(dataFolder, port);
        using var disposeContext = created.Context;

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            Log.Info($"{context.Signal} received, shutting down");
            created.StatusProvider.Shutdown();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        if (created.Context is ServiceApp serviceApp)
        {
            await serviceApp.StartService(blocking: true);
            return 0;
        }

        var app = (App)created.Context;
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

    /// <summary>
    /// The headless service: one platform tools object that both the logic and the console's pause
    /// and resume act on, the configurator in the data folder, and the console's listener.
    /// </summary>
    public static (ServiceApp Service, StatusProvider StatusProvider) CreateService(string dataFolder, int port)
    {
        var settings = new SettingsManager(dataFolder, isService: true);
        var storage = new SecureStorage(dataFolder);
        var platformTools = new AlwaysOnHeadlessPlatformTools();
        var appConfiguration = new AppConfiguration(settings, storage, platformTools, new CertificateStore(Path.Combine(dataFolder, "certificates")));
        var statusProvider = new StatusProvider(new AppSettings(new Setup(settings, storage)) { ClientType = ClientType.Headless }, appConfiguration);
        var service = new ServiceApp(statusProvider, new TcpServerCommunicationFactory(port), new ConfiguratorManager(dataFolder, appConfiguration),
            platformTools, new LogicFactory(statusProvider, appConfiguration, dataFolder), dataFolder);
        return (service, statusProvider);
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
