using System.Diagnostics.CodeAnalysis;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The part of the UI's JSON-RPC service that exists before any request: the status provider it
/// serves and the handshake in which the UI and the program tell each other their versions.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    protected StatusProvider StatusProvider { get; } = statusProvider;

    public object handshake(string? uiVersion = null)
    {
        Log.Info($"UI version '{uiVersion}' connected");
        return new { Version = ApplicationVersion.Current()?.Version, StatusProvider.AppSettings.ClientType, StatusProvider.AppSettings.IsMultiUser };
    }
}
