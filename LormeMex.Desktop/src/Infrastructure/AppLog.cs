using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>
/// Small file logger for the desktop app: one UTF-8 file per day in the
/// log folder, falling back to Trace when the file cannot be written.
/// </summary>
internal static class AppLog
{
    private static readonly object WriteLock = new();

    /// <summary>Full path of the current day's log file.</summary>
    public static string CurrentLogFile =>
        Path.Combine(AppPaths.LogsDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

    /// <summary>
    /// The file name comes from the local date at each write, so entries after midnight go to a new
    /// file.
    /// </summary>
    public static void Info(string message) => Write("INFO", message, null);

    public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(' ').Append(level).Append(' ').Append(message);
        if (exception != null)
        {
            // Appending the exception writes its ToString, which includes the stack trace.
            line.AppendLine().Append(exception);
        }

        line.AppendLine();
        try
        {
            // The lock serialises appends from threads of this process only. Only IO and access
            // errors are caught below; any other exception reaches the caller.
            lock (WriteLock)
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                File.AppendAllText(CurrentLogFile, line.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception fileException) when (fileException is IOException or UnauthorizedAccessException)
        {
            // Logging must never break the business flow.
            Trace.WriteLine("Could not write log file: " + fileException.Message + Environment.NewLine + line);
        }
    }
}
