// Stands in for the native FIDO2 shim library: the members the client calls, with no device attached.
namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    /// <summary>
    /// As the native shim does, confirms the new log sink through it.
    /// </summary>
    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level) =>
        callback($"fido2 log level {(int)level}, no authenticator attached");
}
