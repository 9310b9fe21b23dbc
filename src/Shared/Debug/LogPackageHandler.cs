using System.IO.Compression;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;

namespace Shared.Debug;

/// <summary>
/// Packs the log for a package a gateway asks for and uploads it to the controller of the session.
/// </summary>
public class LogPackageHandler(ControllerUrl controllerUrl, ICertificateProvider certificateProvider, ITokenProvider tokenProvider)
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

    /// <exception cref="InvalidOperationException">The session holds no claims token.</exception>
    public void UploadLogPackage(string id)
    {
        var claimsToken = tokenProvider.ClaimsToken ?? throw new InvalidOperationException("There is no claims token to upload logs with.");
        var package = Pack();
        try
        {
            var host = controllerUrl.Url.Host;
            using var fetcher = new ControllerFetcher(new RestFetcher(controllerUrl.Url, certificateProvider.CaCertificate), host);
            fetcher.UploadLogs(TokenParser.ParseClaimsToken(claimsToken), package, id, host);
            Log.Info($"Log package '{id}' uploaded to '{host}'.");
        }
        finally
        {
            File.Delete(package);
        }
    }

    /// <summary>A zip in the temporary folder holding the log file, when there is one.</summary>
    public static string Pack()
    {
        var package = Path.Combine(Path.GetTempPath(), $"logs-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        if (Log.FilePath is { } log && File.Exists(log))
        {
            // The log is still being written to, so it is read without locking others out.
            using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var entry = zip.CreateEntry(Path.GetFileName(log)).Open();
            source.CopyTo(entry);
        }
        return package;
    }
}
