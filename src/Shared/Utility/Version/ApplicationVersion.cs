using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    private ApplicationVersion(string version)
    {
        Version = version;
    }

    /// <summary>The client assembly's informational version.</summary>
    public string Version { get; }

    /// <summary>
    /// This gives null when the assembly has no informational version attribute.
    /// </summary>
    public static ApplicationVersion? Current()
    {
        // It reads the attribute of the assembly that contains this class.
        var version = typeof(ApplicationVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return version == null ? null : new ApplicationVersion(version);
    }
}
