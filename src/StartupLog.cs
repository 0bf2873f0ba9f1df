using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Background events kept out of the trading log: one JSON line each in logs/startup.log.
/// </summary>
internal static class StartupLog
{
    private static readonly object FileLock = new();
    private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "startup.log");

    internal static void Event(string name, object data)
    {
        var line = JsonSerializer.Serialize(new { time = DateTimeOffset.Now, name, data });
        lock (FileLock)
        {
            // As in Logger, a failed write loses only this entry.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Cuts a message to 300 characters, so one failure cannot flood the file.
    /// </summary>
    internal static string Safe(string text) => text.Length <= 300 ? text : text[..300] + "…";
}
