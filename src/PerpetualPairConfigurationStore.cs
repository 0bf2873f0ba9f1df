using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// The pair editor's saved pairs of both modes, newest first. They hold no keys, so the file is
/// plain JSON.
/// </summary>
sealed class PerpetualPairConfigurationStore(string path)
{
    internal static PerpetualPairConfigurationStore ForCurrentUser { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bianokx",
        "perpetual-pairs.json"));

    internal PerpetualPairConfiguration[] Read() => File.Exists(path)
        ? JsonSerializer.Deserialize<PerpetualPairConfiguration[]>(File.ReadAllText(path)) ?? []
        : [];

    /// <summary>
    /// A saved pair with the same strategy is replaced, and the new one goes first.
    /// </summary>
    internal PerpetualPairConfiguration[] Save(PerpetualPairConfiguration configuration) =>
        Update(pairs => pairs.Where(pair => !pair.SameStrategy(configuration)).Prepend(configuration));

    /// <summary>
    /// Removes only an equal entry, so a pair changed since it was listed stays.
    /// </summary>
    internal PerpetualPairConfiguration[] Remove(PerpetualPairConfiguration configuration) =>
        Update(pairs => pairs.Where(pair => pair != configuration));

    PerpetualPairConfiguration[] Update(
        Func<PerpetualPairConfiguration[], IEnumerable<PerpetualPairConfiguration>> apply)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // As in PerpetualVenueCredentialStore, the lock file serialises read-modify-write across
        // processes.
        using var _ = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var pairs = apply(Read()).ToArray();
        File.WriteAllText(path, JsonSerializer.Serialize(pairs));
        return pairs;
    }
}
