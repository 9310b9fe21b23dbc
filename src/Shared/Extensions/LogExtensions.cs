namespace Shared.Extensions;

public static class LogExtensions
{
    public static string CreateCallerLog(this string caller, string msg) => $"{caller}: {msg}";

    public static string PrintClassName(this object? obj) => obj?.GetType().Name ?? "null";

    /// <summary>
    /// Only the first inner exception's message is added, and deeper inner exceptions are left out.
    /// </summary>
    public static string GetMessage(this Exception ex) =>
        ex.InnerException == null ? $"{ex.GetType().Name}: {ex.Message}" : $"{ex.GetType().Name}: {ex.Message} ({ex.InnerException.Message})";
}
