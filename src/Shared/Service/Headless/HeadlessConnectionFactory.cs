using System.Text;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless;

/// <summary>
/// Serves a headless console: each text line it sends is a command, answered with one text line.
/// </summary>
public sealed class HeadlessConnectionFactory(ConfigureParser parser, ServiceUiHandler uiHandler) : IConnectionFactory
{
    /// <summary>
    /// A console cannot end the service; the system stops it.
    /// </summary>
    public event Action? OnShutdown
    {
        add { }
        remove { }
    }

    public async Task ServeAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            var reply = await parser.HandleAsync(line, uiHandler);
            Log.Debug($"Headless command '{line.Split(' ', 2)[0]}' answered");
            await writer.WriteLineAsync(reply.AsMemory(), cancellationToken);
        }
    }
}
