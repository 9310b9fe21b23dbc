using System.Runtime.InteropServices;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// No-op tools: always running, and pausing has no effect.
/// The user is idle since the newest access to a /dev/pts/* or /dev/tty* device they own, as `w` shows.
/// </summary>
public class NullPlatformTools : IPlatformTools
{
    public int UserSecondsIdle
    {
        get
        {
            var status = new byte[256];
            var newest = Directory.GetFiles("/dev/pts").Concat(Directory.GetFiles("/dev", "tty*")).Max(path =>
                statx(-100, path, 0, 0x7ff, status) == 0 && BitConverter.ToUInt32(status, 20) == geteuid() ? BitConverter.ToInt64(status, 64) : 0);
            return newest == 0 ? 0 : (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - newest);
        }
    }

    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set { }
    }

    public virtual void ClearCookies()
    {
    }

    [DllImport("libc")]
    private static extern uint geteuid();

    /// <summary>The kernel's statx layout: the owner at byte 20, the access time's seconds at 64.</summary>
    [DllImport("libc")]
    private static extern int statx(int directory, string path, int flags, uint mask, byte[] status);
}

/// <summary>
/// Running state is simply the inverse of Pause.
/// </summary>
public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => !Pause;

    public void ClearCookies()
    {
    }

    public bool Pause { get; set; } = false;
}
