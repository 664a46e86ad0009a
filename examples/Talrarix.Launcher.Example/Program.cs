// Installs and launches one game from a download feed, as the launcher's window would:
//   dotnet run --project examples/Talrarix.Launcher.Example -- FEED_URL MODULUS_BASE64 [GAME_NAME]
using Talrarix.Launcher;
using Talrarix.Launcher.Services;

// Exit code 2 is for a usage error; 1 is for a feed, install or launch failure.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: FEED_URL MODULUS_BASE64 [GAME_NAME]");
    return 2;
}
string name = args.Length > 2 ? args[2] : "DemoGame";

var settings = new SettingsStore();
var game = new GameEntry
{
    Id = name.ToLowerInvariant(),
    Name = name,
    Playable = true,
    Distribution = new GameDistribution { InstallFolder = name + ".app", Channel = "stable", Executable = { ["mac"] = name, ["windows"] = name + ".exe" } }
};
// The URL gets exactly one trailing slash, whether or not one was given, so paths inside the feed
// can be appended to it.
var manager = new GameManager(game, settings, args[0].TrimEnd('/') + "/", publicKeyModulusBase64: args[1]);

await manager.RefreshAsync();
if (manager.CheckFailed) { Console.Error.WriteLine("the feed could not be read: " + manager.Failure?.Code); return 1; }
Console.WriteLine($"latest {manager.LatestVersion} ({manager.LatestInstallBytes} bytes), installed {manager.InstalledVersion ?? "none"}");

GamePhase shown = GamePhase.Idle;
// Changed fires for every progress sample, so a line is printed only when the phase moves on.
manager.Changed += () =>
{
    if (manager.Progress is { } p && p.Phase != shown)
    {
        shown = p.Phase;
        Console.WriteLine($"  {p.Phase}: {p.Downloaded}/{p.Total} bytes, {p.Fraction:P0}, {p.ReusedBytes} reused");
    }
};
// An installed game is only updated, never reinstalled.
if (!manager.IsInstalled) await manager.InstallAsync();
else if (manager.UpdateAvailable) await manager.UpdateAsync();
if (manager.Failure != null) { Console.Error.WriteLine("failed: " + manager.Failure.Code); return 1; }
Console.WriteLine($"installed {manager.InstalledVersion} in {manager.InstallPath}");

if (!manager.Launch()) { Console.Error.WriteLine("launch failed"); return 1; }
Console.WriteLine("launched");
return 0;
