using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Background events (reconnects and the like) as one JSON line each in logs/startup.log beside the
/// program; a failed write loses only that line.
/// </summary>
internal static class StartupLog
{
    private static readonly object Sync = new();
    private static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "startup.log");

    internal static void Event(string name, object details)
    {
        var line = JsonSerializer.Serialize(new { time = DateTimeOffset.Now, name, details });
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, line + Environment.NewLine);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Line breaks are flattened and the text cut at 300 characters, so one message stays one
    /// short line.
    /// </summary>
    internal static string Safe(string text)
    {
        var flat = text.ReplaceLineEndings(" ");
        return flat.Length <= 300 ? flat : flat[..300];
    }
}
