namespace Talrarix.Launcher;

/// <summary>A game of the catalog as the launcher shows and manages it.</summary>
public sealed class GameEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Playable { get; init; }
    /// <summary>Null for a game that cannot be installed from the launcher.</summary>
    public GameDistribution? Distribution { get; init; }
}

/// <summary>How a game is delivered; the dictionaries are keyed by platform id ("windows", "mac").</summary>
public sealed class GameDistribution
{
    /// <summary>Per-platform folder name under the library, replacing <see cref="InstallFolder"/>.</summary>
    public Dictionary<string, string> Root { get; init; } = new();
    public string InstallFolder { get; init; } = "";
    public string Channel { get; init; } = "stable";
    /// <summary>Places a copy installed outside the launcher may be found (environment variables expanded).</summary>
    public Dictionary<string, List<string>> ExistingPaths { get; init; } = new();
    public Dictionary<string, string> Executable { get; init; } = new();
}
