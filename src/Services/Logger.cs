/*
 * Appends timestamped, leveled lines to the daily log file. Initialize has to run first; until
 * then, or when the folder cannot be created, every write is silently dropped. Writes are
 * serialized with a lock and any I/O error is swallowed, so logging never throws to its callers.
 */
using System.IO;

namespace MivaVel.Services;

/// <summary>
/// Writes one log file per day under LocalApplicationData\MivaVel\logs, named
/// kiosk-yyyy-MM-dd.log.
/// </summary>
public static class Logger
{
    private static readonly object Sync = new();
    private static string _logDir = string.Empty;

    public static void Initialize()
    {
        try
        {
            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MivaVel");
            _logDir = Path.Combine(baseDir, "logs");
            Directory.CreateDirectory(_logDir);
        }
        catch
        {
            _logDir = string.Empty;
        }
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_logDir))
            {
                return;
            }

            // The file name follows the local date at each write, so a process running past
            // midnight moves on to a new file.
            var path = Path.Combine(_logDir, $"kiosk-{DateTime.Now:yyyy-MM-dd}.log");
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
            if (ex is not null)
            {
                // Only the exception type and message are written, not the stack trace or inner
                // exceptions.
                line += " | " + ex.GetType().Name + ": " + ex.Message;
            }

            lock (Sync)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
