// Stands in for the client's UI: JSON-RPC calls typed on stdin, replies and pushed state printed.
// With --text it plays the headless service's console instead: raw lines out, reply lines in.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using StreamJsonRpc;

var port = 47310;
var text = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--text": text = true; break;
        default:
            Console.Error.WriteLine("usage: dotnet run --project stubs/Ui -- [--port N] [--text]");
            return 2;
    }
}

using var client = new TcpClient();
await client.ConnectAsync("127.0.0.1", port);
var stream = client.GetStream();

if (text)
{
    using var reader = new StreamReader(stream, Encoding.UTF8);
    using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    while (Console.ReadLine() is { } line)
    {
        await writer.WriteLineAsync(line);
        Console.WriteLine(await reader.ReadLineAsync() ?? "(closed)");
    }
    return 0;
}

var indented = new JsonSerializerOptions { WriteIndented = true };
using var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
rpc.AddLocalRpcMethod("state", (JsonElement state) => Console.WriteLine($"state: {JsonSerializer.Serialize(state, indented)}"));
rpc.StartListening();

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 2);
    if (parts[0].Length == 0)
    {
        continue;
    }

    try
    {
        var result = await rpc.InvokeAsync<JsonElement?>(parts[0], ParseArguments(parts.Length > 1 ? parts[1] : ""));
        Console.WriteLine($"{parts[0]}: {(result is { } r ? JsonSerializer.Serialize(r, indented) : "null")}");
    }
    catch (Exception ex) when (ex is RemoteInvocationException or JsonException or RemoteMethodNotFoundException)
    {
        Console.WriteLine($"{parts[0]} failed: {ex.Message}");
    }
}
return 0;

// The arguments are JSON values separated by white space, e.g. `setProfile "Office"`.
static object?[] ParseArguments(string text)
{
    var values = new List<object?>();
    var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text), new JsonReaderOptions { AllowMultipleValues = true });
    while (reader.Read())
    {
        values.Add(JsonElement.ParseValue(ref reader));
    }
    return values.ToArray();
}
