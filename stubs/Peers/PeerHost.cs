namespace Peers;

/// <summary>
/// Starts every peer of a configuration in this process; tests use it with port 0.
/// </summary>
public sealed class PeerHost : IDisposable
{
    private PeerHost(PeersConfig config, string? caFile)
    {
        Config = config;
        Ca = new PeerCa(caFile);
    }

    public PeersConfig Config { get; }

    public PeerCa Ca { get; }

    public ControllerServer Controller { get; private set; } = null!;
    public GatewayServer Gateways { get; private set; } = null!;

    /// <summary>Starts the peers with the CA kept in caFile, if given.</summary>
    public static PeerHost Start(PeersConfig config, string? caFile = null)
    {
        var host = new PeerHost(config, caFile);
        host.Controller = new ControllerServer(config, host.Ca);
        host.Gateways = new GatewayServer(config, host.Ca, host.Controller);
        config.Users.Where(user => user.TokenFile != null).ToList().ForEach(user => host.Ca.WriteUserToken(user.Name, user.TokenPin, user.TokenFile!));
        return host;
    }

    public void Dispose()
    {
        Controller.Dispose();
        Gateways.Dispose();
    }
}
