using Newtonsoft.Json;

namespace Talrarix.Launcher;

public sealed class LauncherSettings
{
    /// <summary>Empty follows each game's own channel.</summary>
    public string Channel { get; set; } = "";
    /// <summary>The library folder the user chose; empty for the default one.</summary>
    public string LibraryPath { get; set; } = "";
    [JsonIgnore]
    public string EffectiveLibrary => string.IsNullOrEmpty(LibraryPath) ? AppPaths.DefaultLibrary : LibraryPath;
    /// <summary>Game id to the folder it was installed into.</summary>
    public Dictionary<string, string> InstallPaths { get; set; } = new();
    /// <summary>Game id to a copy installed outside the launcher and adopted as it stands.</summary>
    public Dictionary<string, string> Adopted { get; set; } = new();
    /// <summary>Download limit; zero or less is unlimited.</summary>
    public long BandwidthBytesPerSecond { get; set; }
}

/// <summary>
/// The launcher's settings, loaded from settings.json in the data folder when created. A missing
/// or unreadable file gives the defaults; saving writes and renames, so a crash never leaves half
/// a file.
/// </summary>
public sealed class SettingsStore
{
    private readonly string path;

    public SettingsStore(string? path = null)
    {
        this.path = path ?? Path.Combine(AppPaths.DataFolder, "settings.json");
        try { Value = File.Exists(this.path) ? JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(this.path)) ?? new() : new(); }
        catch (Exception) { Value = new(); }
    }

    public LauncherSettings Value { get; }

    public void Save() => SelfUpdate.SelfUpdatePaths.Write(path, Value);
}
