namespace Shared.Debug;

/// <summary>
/// Log levels from the most to the least verbose. The names are also the VPN driver's wire values.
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
/// Writes each line at or above <see cref="Level"/> to standard output and, once
/// <see cref="LogFolder"/> is set, to the log file in that folder.
/// </summary>
public static class Log
{
    public const string LogFileName = "service.log";
    private static readonly object FileLock = new();
    private static LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel>? OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            if (_level == value)
            {
                return;
            }

            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    public static string? LogFolder { get; set; }

    public static bool IsDumpEnabled => Level <= LogLevel.Dump;
    public static bool IsTraceEnabled => Level <= LogLevel.Trace;
    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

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

        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
        lock (FileLock)
        {
            Console.Out.WriteLine(line);
            if (LogFolder != null)
            {
                File.AppendAllText(Path.Combine(LogFolder, LogFileName), line + Environment.NewLine);
            }
        }
    }
}
