/*
 * Writes the application's log: one timestamped line per entry, appended to a daily file in the
 * log folder under %AppData%/NeuroGit. Every call opens, appends and closes the file under one
 * lock, so it works from any thread and before Init, which the crash handlers and LicenseService
 * rely on. A failure to write is swallowed, so logging can never raise an error of its own.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace NeuroGit.Services;

public static class LogService
{
    private static readonly object _lock = new();

    /// <summary>The folder that holds the log files; "Open Log Folder" opens it.</summary>
    public static string GetLogPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeuroGit", "logs");

    private static string LogFile => Path.Combine(GetLogPath(), $"neurogit-{DateTime.Now:yyyyMMdd}.log");

    public static void Init() => Write("INFO", "Log", $"NeuroGit started, version {Environment.Version}, {Environment.OSVersion}");

    public static void Shutdown() => Write("INFO", "Log", "Log closed");

    public static void Info(string msg, string category = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        => Write("INFO", category, member == "" ? msg : $"{msg} ({member}:{line})");

    public static void Debug(string msg, string category = "") => Write("DEBUG", category, msg);

    public static void Error(string msg, string category = "") => Write("ERROR", category, msg);

    /// <summary>Logs the exception's type, message and stack, and each inner exception.</summary>
    public static void Error(Exception ex, string category = "") => Write("ERROR", category, ex.ToString());

    public static void Fatal(string msg, string category = "") => Write("FATAL", category, msg);

    public static void UserAction(string action, string? detail) => Write("ACTION", "User", string.IsNullOrEmpty(detail) ? action : $"{action}: {detail}");

    private static void Write(string level, string category, string msg)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(GetLogPath());
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {msg}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
