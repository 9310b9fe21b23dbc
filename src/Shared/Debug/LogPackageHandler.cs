namespace Shared.Debug;

public class LogPackageHandler
{
    /// <summary>
    /// Keeps a profile link's controller address for the log and drops its query, which carries
    /// the CA fingerprint and names.
    /// </summary>
    public static string TruncateProfileLink(string profileLink)
    {
        if (!Uri.TryCreate(profileLink, UriKind.Absolute, out var uri))
        {
            return profileLink.Length <= 16 ? profileLink : profileLink[..16] + "...";
        }

        var address = $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}";
        return string.IsNullOrEmpty(uri.Query) ? address : address + "?...";
    }
}
