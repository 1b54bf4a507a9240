/*
 * Appends timestamped lines to one log file per day in Paths.LogsDir. Writing is serialized by a
 * lock, and a failure to write is swallowed so logging never breaks the caller.
 */
namespace Fener.Core;

public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex) =>
        Write("ERROR", ex == null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            var file = Path.Combine(Paths.LogsDir, $"fener-{now:yyyy-MM-dd}.log");
            lock (Gate) File.AppendAllText(file, $"{now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
