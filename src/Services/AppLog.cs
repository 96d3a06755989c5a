using System;
using System.IO;

namespace SecureConnect.Services;

/// <summary>Tiny file logger under %APPDATA%\SWSSecureDesk\logs.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            AppPaths.Ensure();
            // One file per local day, e.g. 2024-03-05.log.
            string file = Path.Combine(AppPaths.LogsFolder, $"{DateTime.Now:yyyy-MM-dd}.log");
            // The lock serialises writers in this process only; the date is read again here, so a
            // line written just after midnight can carry a time from the next day while going into
            // the previous day's file.
            lock (Gate) File.AppendAllText(file, $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
        }
        catch { /* logging must never break the app */ }
    }
}
