using Shared.Debug;

namespace Shared.Extensions;

public static class DnsSuffixExtensions
{
    /// <summary>
    /// True when one of the suffixes equals the trusted one, ignoring case and a trailing dot; an
    /// empty trusted suffix matches nothing.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool log)
    {
        var trusted = trustedDnsSuffix?.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(trusted))
        {
            return false;
        }

        foreach (var suffix in dnsSuffixes)
        {
            if (string.Equals(suffix?.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase))
            {
                if (log)
                {
                    Log.Info($"Found trusted DNS suffix '{suffix}'.");
                }
                return true;
            }

            if (log)
            {
                Log.Debug($"DNS suffix '{suffix}' is not trusted.");
            }
        }

        return false;
    }
}
