/*
 * Runs the business logic as a system service, with a service listener that hands connections to a
 * headless connection factory built from the configuration manager and a UI handler. Unlike App,
 * it passes false for waitForReady to the factory and starts the listener before the logic.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(StatusProvider statusProvider, IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager, IPlatformTools platformTools, LogicFactory logicFactory,
        string? workingDirectory = null) : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        _serviceListener = new ServiceListener(communicationServerFactory,
            new HeadlessConnectionFactory(new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup),
                _serviceUiHandler), workingDirectory);
    }

    /// <summary>
    /// The logic is shut down and its task waited for before the listener is disposed. base.Dispose
    /// then calls Shutdown a second time before disposing the logic.
    /// </summary>
    public override void Dispose()
    {
        _serviceUiHandler.Dispose();
        ShutdownBusinessLogic();
        WaitForBusinessLogicThread();
        _serviceListener.Dispose();
        base.Dispose();
    }

    public async Task StartService(bool blocking = false)
    {
        _serviceListener.Start();
        await StartBusinessLogic();
        // Without blocking, the method returns as soon as the logic task is scheduled.
        if (blocking) WaitForBusinessLogicThread();
    }
}
