using Shared.Debug;

namespace Shared.Utility;

/// <summary>The OS proxy settings of the user: a PAC URL, an HTTP proxy and the hosts bypassing it.</summary>
public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public HttpProxySettings HttpProxy { get; set; } = new();

    /// <summary>Hosts or patterns that bypass the proxy, separated by ';'.</summary>
    public string? ProxyOverride { get; set; }

    public int TotalProxies => (IsAutoConfigUrlEnabled ? 1 : 0) + (HttpProxy.IsEnabled ? 1 : 0);

    /// <summary>
    /// The script at AutoConfigUrl when that is enabled and can be fetched, else a script sending
    /// everything to the HTTP proxy, or DIRECT when there is none.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (IsAutoConfigUrlEnabled && AutoConfigUrl != "")
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var response = http.Send(new HttpRequestMessage(HttpMethod.Get, AutoConfigUrl)).EnsureSuccessStatusCode();
                using var script = new StreamReader(response.Content.ReadAsStream());
                return script.ReadToEnd();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException
                                      or UriFormatException or NotSupportedException or IOException)
            {
                Log.Warn($"Proxy auto config script at '{AutoConfigUrl}' not fetched: {e.Message}");
            }
        }
        var target = HttpProxy.IsEnabled ? $"PROXY {HttpProxy.Server}:{HttpProxy.Port}" : "DIRECT";
        return $"function FindProxyForURL(url, host) {{ return \"{target}\"; }}";
    }
}

public class HttpProxySettings
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; } = "";
    public int Port { get; set; }
}

/// <summary>Reads and writes the OS proxy settings of the user.</summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();
    void SetOsProxyConfig(OsProxyConfig config);
}

/// <summary>For hosts whose OS proxy settings the client leaves alone: none read, none written.</summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config) =>
        Log.Debug($"OS proxy settings left alone (auto config {config.IsAutoConfigUrlEnabled}: '{config.AutoConfigUrl}')");
}
