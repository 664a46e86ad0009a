namespace Talrarix.Launcher;

/// <summary>
/// The launcher's log: timestamped lines appended to launcher.log in the data folder. Logging
/// never throws, so a full disk or a locked file never breaks the caller.
/// </summary>
public static class Log
{
    private static readonly object sync = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (sync)
            {
                Directory.CreateDirectory(AppPaths.DataFolder);
                File.AppendAllText(Path.Combine(AppPaths.DataFolder, "launcher.log"),
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + level + " " + message + Environment.NewLine);
            }
        }
        catch (Exception) { /* a log line is never worth a failure */ }
    }
}
