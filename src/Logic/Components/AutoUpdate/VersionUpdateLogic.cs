using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Source of the client update downloads; each download result is reported through
/// UpdateStateChanged.
/// </summary>
public interface IVersionUpdateLogic
{
    event Action<UpdateClientResult>? UpdateStateChanged;

    void TriggerVersionUpdate(string url, bool force);
}

/// <summary>
/// Downloads the client update the controller points at into the download folder, in the
/// background and once per URL (a failed download is tried again on the next trigger), and reports
/// each result.
/// </summary>
public class VersionUpdateLogic(string downloadFolder) : IVersionUpdateLogic, IDisposable
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly object _lock = new();
    private UpdateClientResult? _last;
    private string? _downloading;

    public event Action<UpdateClientResult>? UpdateStateChanged;

    public void TriggerVersionUpdate(string url, bool force)
    {
        UpdateClientResult? changed = null;
        lock (_lock)
        {
            // Nothing to do while this URL is still downloading, or when it was already downloaded
            // with the same force flag. A failed result is not Downloaded, so the same URL is
            // fetched again.
            if (_downloading == url || (_last is { Downloaded: true } && _last.Url == url && _last.Force == force))
            {
                return;
            }

            // A finished download asked for again with another force flag is not fetched again.
            // Only the stored result takes the new flag and is reported.
            if (_last is { Downloaded: true } && _last.Url == url)
            {
                changed = _last = _last with { Force = force };
            }
            else
            {
                _downloading = url;
            }
        }

        // Handlers run after the lock is released.
        if (changed != null)
        {
            UpdateStateChanged?.Invoke(changed);
            return;
        }

        // Runs in the background. DownloadAsync catches the listed exceptions itself and reports
        // them as a failed result.
        Task.Run(() => DownloadAsync(url, force));
    }

    private async Task DownloadAsync(string url, bool force)
    {
        UpdateClientResult result;
        try
        {
            var uri = new Uri(url);
            var name = Path.GetFileName(uri.LocalPath);
            var path = Path.Combine(downloadFolder, string.IsNullOrEmpty(name) ? "client-update" : name);
            Directory.CreateDirectory(downloadFolder);
            Log.Info($"Downloading client update from '{url}'");
            using (var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // The body goes to "<path>.part" first, so the final name only ever holds a
                // complete file.
                await using var file = File.Create(path + ".part");
                await response.Content.CopyToAsync(file);
            }

            // Runs after the using block has closed the .part file. It overwrites an earlier
            // download of the same name.
            File.Move(path + ".part", path, true);
            result = new UpdateClientResult(url, force, path, null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UriFormatException or TaskCanceledException or UnauthorizedAccessException)
        {
            Log.Warn($"Client update from '{url}' failed: {e.Message}");
            result = new UpdateClientResult(url, force, null, e.Message);
        }

        // Clears the in-progress mark so that a later trigger of the same URL can start a new
        // download.
        lock (_lock)
        {
            _downloading = null;
            _last = result;
        }

        UpdateStateChanged?.Invoke(result);
    }

    public void Dispose() => _httpClient.Dispose();
}
