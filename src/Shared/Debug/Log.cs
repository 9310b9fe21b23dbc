namespace Shared.Debug;

/// <summary>
/// More verbose levels sort lower; the int values cross to and from the native proxy.
/// </summary>
public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}

/// <summary>
/// Writes timestamped lines to stderr and, once <see cref="FilePath"/> is set, to that file.
/// </summary>
public static class Log
{
    private static readonly object Lock = new();

    public static LogLevel Level { get; set; } = LogLevel.Info;

    public static string? FilePath { get; set; }

    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        if (level < Level)
        {
            return;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
        lock (Lock)
        {
            Console.Error.WriteLine(line);
            if (FilePath != null)
            {
                try
                {
                    File.AppendAllText(FilePath, line + System.Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
