using System.Runtime.InteropServices;

namespace Shared.Client.DeviceClaims;

public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless
}

public record Os(string Name, string Version)
{
    public static Os Current()
    {
        var name = OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsLinux() ? "Linux"
            : RuntimeInformation.OSDescription;
        return new Os(name, Environment.OSVersion.Version.ToString());
    }
}
