namespace Talrarix.Launcher;

/// <summary>
/// Where the launcher keeps its own files, and which platform it runs as. Everything lives under
/// the OS's local application data folder (XDG_DATA_HOME on Linux), so a test or a run points it
/// elsewhere through that folder alone.
/// </summary>
public static class AppPaths
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>Everything that is not Windows runs as a Mac, as the manifests only route on these two.</summary>
    public static bool IsMac => !IsWindows;

    /// <summary>The platform id manifests and receipts are keyed by: "windows" or "mac".</summary>
    public static string PlatformId => IsWindows ? "windows" : "mac";

    /// <summary>
    /// The launcher's data folder. DoNotVerify, because GetFolderPath answers "" for a folder that
    /// does not exist yet.
    /// </summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "TalrarixLauncher");

    /// <summary>The library folder games install into when the user chose none.</summary>
    public static string DefaultLibrary => Path.Combine(DataFolder, "Library");

    /// <summary>One game's state: the engine's installed- and pending- manifests, the invite handoff.</summary>
    public static string StateFolder(string gameId) => Path.Combine(DataFolder, "games", gameId);
}
