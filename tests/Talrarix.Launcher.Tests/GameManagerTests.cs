using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Talrarix.Launcher.Services;
using Xunit;

namespace Talrarix.Launcher.Tests;

/// <summary>
/// The game library jobs, from GameManager's public calls against a feed published at test time and
/// served on loopback. One class, so the tests run one at a time (FreeSpaceProbe is static).
/// </summary>
public class GameManagerTests
{
    /// <summary>
    /// Disposing stops only the feed server; installed files and settings folders stay where the
    /// tests put them.
    /// </summary>
    sealed class Game : IAsyncDisposable
    {
        public FeedServer Feed = null!;
        public string Build = "";
        public int Seed;
        public GameEntry Entry = null!;
        public SettingsStore Settings = null!;
        public GameManager Manager = null!;
        public readonly List<TransferProgress> Progress = new();

        public async ValueTask DisposeAsync() => await Feed.DisposeAsync();

        public string Installed(string relative) => Path.Combine(Manager.InstallPath, relative);
    }

    /// <summary>A game named <paramref name="name"/> published as 1.0.0, and its manager (nothing installed yet).</summary>
    static async Task<Game> NewGame(string name, string script = "exit 0", string? existing = null)
    {
        // Each game's data differs: the library's chunk cache is shared, and a chunk left there by
        // an interrupted download is reused, not fetched.
        var g = new Game { Feed = await FeedServer.StartAsync(), Seed = Interlocked.Increment(ref seeds) };
        // The build folder sits beside the served folder, not inside it. The two data sizes add up
        // to 110 000 bytes, the floor the check test asserts for the install size.
        g.Build = FeedServer.MakeGame(Path.Combine(g.Feed.Folder, "..", "build-" + Path.GetFileName(g.Feed.Folder), name + ".app"), name, "1.0.0", script, g.Seed, 40_000, 70_000);
        g.Feed.Publish(g.Build, "1.0.0", notes: new Dictionary<string, string> { ["en"] = "First build", ["fr"] = "Première version" });
        g.Entry = new GameEntry
        {
            Id = name.ToLowerInvariant(),
            Name = name,
            Playable = true,
            Distribution = new GameDistribution
            {
                InstallFolder = name + ".app",
                Executable = { ["mac"] = name },
                ExistingPaths = { ["mac"] = existing != null ? [existing] : [] }
            }
        };
        g.Settings = new SettingsStore(Path.Combine(TestData.NewFolder("settings"), "settings.json"));
        g.Manager = new GameManager(g.Entry, g.Settings, g.Feed.Url, publicKeyModulusBase64: g.Feed.Modulus);
        // Changed can fire from background work, so the list is locked; only non-null samples are
        // kept.
        g.Manager.Changed += () => { if (g.Manager.Progress is { } p) lock (g.Progress) g.Progress.Add(p); };
        return g;
    }

    static int seeds;

    static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

    [Fact]
    public async Task Check_reads_the_latest_build_and_keeps_it_when_the_feed_is_down()
    {
        await using var g = await NewGame("Checker");
        await g.Manager.RefreshAsync();
        Assert.False(g.Manager.CheckFailed);
        Assert.Equal("1.0.0", g.Manager.LatestVersion);
        Assert.StartsWith("1.0.0-", g.Manager.LatestBuildId);
        Assert.True(g.Manager.LatestInstallBytes > 110_000);
        Assert.True(g.Manager.LatestDownloadBytes > 0);
        Assert.False(g.Manager.IsInstalled);
        // "fr-CA" gets the French notes; "pt-BR" has none and gets English.
        Assert.Equal("Première version", g.Manager.LocalizedTargetNotes("fr-CA"));
        Assert.Equal("First build", g.Manager.LocalizedTargetNotes("pt-BR"));
        // The required space is install plus download plus a 200 000 000 byte margin: e.g. 110 500
        // + 110 200 gives 200 220 700.
        Assert.Equal(g.Manager.LatestInstallBytes + g.Manager.LatestDownloadBytes + 200_000_000, g.Manager.GetRequiredBytes());

        await g.Feed.DisposeAsync();
        // With the feed gone, the check fails but keeps the last known build; that is no operation
        // failure, so Failure stays null and the phase Idle.
        await g.Manager.RefreshAsync();
        Assert.True(g.Manager.CheckFailed);
        Assert.Equal("1.0.0", g.Manager.LatestVersion);
        Assert.Null(g.Manager.Failure);
        Assert.Equal(GamePhase.Idle, g.Manager.Phase);
    }

    [Fact]
    public async Task Install_into_the_library_and_into_a_custom_folder_reports_progress_and_the_receipt()
    {
        await using var g = await NewGame("Installer");
        // The 60 000 byte/s cap stretches the download so that mid-way samples, with Fraction
        // between 0 and 1, are seen.
        g.Settings.Value.BandwidthBytesPerSecond = 60_000;
        await g.Manager.InstallAsync();
        Assert.Null(g.Manager.Failure);
        Assert.Equal(InstallKind.Library, g.Manager.Kind);
        Assert.Equal("1.0.0", g.Manager.InstalledVersion);
        Assert.Equal(g.Manager.LibraryInstallPath, g.Manager.InstallPath);
        Assert.StartsWith(AppPaths.DefaultLibrary, g.Manager.InstallPath);
        Assert.Equal(Hash(Path.Combine(g.Build, "Contents/Resources/data1.bin")), Hash(g.Installed("Contents/Resources/data1.bin")));
        Assert.True(File.Exists(Path.Combine(AppPaths.StateFolder("installer"), "installed-mac.json")));
        var downloading = g.Progress.Where(p => p.Phase == GamePhase.Downloading && p.Operation == GameOperation.Install).ToList();
        Assert.Contains(downloading, p => p.Downloaded > 0 && p.Fraction > 0 && p.Fraction < 1 && p.Total == g.Manager.LatestDownloadBytes);
        // Progress is cleared once the operation ends.
        Assert.Null(g.Manager.Progress);

        // A fresh manager over the same settings finds the install from the receipt.
        var again = new GameManager(g.Entry, new SettingsStore(Path.Combine(g.Settings.Value.EffectiveLibrary, "..", "settings-none.json")), g.Feed.Url, publicKeyModulusBase64: g.Feed.Modulus);
        again.DetectInstall();
        Assert.Equal("1.0.0", again.InstalledVersion);

        var custom = Path.Combine(TestData.NewFolder("custom"), "Games", "Mine.app");
        await using var other = await NewGame("Custom");
        await other.Manager.InstallAsync(custom);
        Assert.Equal(custom, other.Manager.InstallPath);
        // A custom folder is recorded under the literal key "custom", and the library path stays
        // unused.
        Assert.Equal(custom, other.Settings.Value.InstallPaths["custom"]);
        Assert.Equal("1.0.0", other.Manager.InstalledVersion);
        Assert.False(Directory.Exists(other.Manager.LibraryInstallPath));
    }

    [Fact]
    public async Task Update_in_place_reuses_unchanged_files_and_downloads_only_changed_chunks()
    {
        await using var g = await NewGame("Updater");
        await g.Manager.InstallAsync();
        // The cap is set after the install, so only the update is slowed.
        g.Settings.Value.BandwidthBytesPerSecond = 80_000;
        File.WriteAllBytes(Path.Combine(g.Build, "Contents/Resources/data1.bin"), RandomNumberGenerator.GetBytes(60_000));
        File.WriteAllText(Path.Combine(g.Build, "Contents/Info.plist"), "<plist><dict><key>CFBundleShortVersionString</key><string>1.1.0</string></dict></plist>");
        g.Feed.Publish(g.Build, "1.1.0");

        await g.Manager.RefreshAsync();
        Assert.True(g.Manager.UpdateAvailable);
        g.Progress.Clear();
        await g.Manager.UpdateAsync();
        Assert.Null(g.Manager.Failure);
        Assert.Equal("1.1.0", g.Manager.InstalledVersion);
        Assert.True(g.Manager.UpToDate);
        var last = g.Progress.Last(p => p.Operation == GameOperation.Update);
        Assert.True(last.ReusedBytes >= 40_000, "data0.bin and the executable are reused");
        // Unchanged chunks are not fetched again, so the update's total is below a full download.
        Assert.True(last.Total < g.Manager.LatestDownloadBytes);
        Assert.Equal(Hash(Path.Combine(g.Build, "Contents/Resources/data1.bin")), Hash(g.Installed("Contents/Resources/data1.bin")));
    }

    [Fact]
    public async Task Repair_restores_damaged_and_deleted_files()
    {
        await using var g = await NewGame("Repairer");
        await g.Manager.InstallAsync();
        // The zeroed file keeps its size, so repair has to compare contents, not just lengths.
        File.WriteAllBytes(g.Installed("Contents/Resources/data0.bin"), new byte[40_000]);
        File.Delete(g.Installed("Contents/Resources/data1.bin"));

        await g.Manager.RepairAsync();
        Assert.Null(g.Manager.Failure);
        Assert.Equal(Hash(Path.Combine(g.Build, "Contents/Resources/data0.bin")), Hash(g.Installed("Contents/Resources/data0.bin")));
        Assert.Equal(Hash(Path.Combine(g.Build, "Contents/Resources/data1.bin")), Hash(g.Installed("Contents/Resources/data1.bin")));
        Assert.Equal("1.0.0", g.Manager.InstalledVersion);
    }

    [Fact]
    public async Task Verify_reports_damaged_and_missing_files()
    {
        await using var g = await NewGame("Verifier");
        // Verify gives null while nothing is installed.
        Assert.Null(await g.Manager.VerifyAsync());
        await g.Manager.InstallAsync();
        var clean = await g.Manager.VerifyAsync();
        Assert.True(clean!.Ok);
        Assert.Equal(4, clean.Files);

        // One appended byte counts as damage, a deleted file as missing.
        File.AppendAllText(g.Installed("Contents/Info.plist"), " ");
        File.Delete(g.Installed("Contents/Resources/data0.bin"));
        var report = await g.Manager.VerifyAsync();
        Assert.False(report!.Ok);
        Assert.Equal(1, report.Damaged);
        Assert.Equal(1, report.Missing);
        Assert.Equal(["Contents/Info.plist", "Contents/Resources/data0.bin"], report.Problems.Order());
        Assert.Same(report, g.Manager.LastVerify);
        Assert.Equal(GameOperation.None, g.Manager.Operation);
    }

    [Fact]
    public async Task Uninstall_removes_a_library_install_but_leaves_an_adopted_copy()
    {
        await using var g = await NewGame("Remover");
        await g.Manager.InstallAsync();
        var installed = g.Manager.InstallPath;
        // A staging folder beside the install must go away with it.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(installed)!, ".blackpoint-update", "chunks"));
        await g.Manager.UninstallAsync();
        Assert.False(Directory.Exists(installed));
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(installed)!, ".blackpoint-update")));
        Assert.False(Directory.Exists(AppPaths.StateFolder("remover")));
        Assert.False(g.Settings.Value.InstallPaths.ContainsKey("remover"));
        Assert.False(g.Manager.IsInstalled);

        // An adopted copy's files outlive its uninstall; only the adoption record goes, and the
        // copy is still found as an existing copy.
        var copy = FeedServer.MakeGame(Path.Combine(TestData.NewFolder("own"), "Kept.app"), "Kept", "0.9.0");
        await using var a = await NewGame("Kept", existing: copy);
        a.Manager.DetectInstall();
        a.Manager.AdoptExisting();
        Assert.Equal(InstallKind.Adopted, a.Manager.Kind);
        await a.Manager.UninstallAsync();
        Assert.True(File.Exists(Path.Combine(copy, "Contents", "MacOS", "Kept")));
        Assert.False(a.Settings.Value.Adopted.ContainsKey("kept"));
        Assert.False(a.Manager.IsInstalled);
        Assert.Equal(copy, a.Manager.ExistingCopyPath);
    }

    [Fact]
    public async Task An_existing_copy_is_detected_adopted_and_updated_into_the_library_from_its_files()
    {
        var own = TestData.NewFolder("own");
        await using var g = await NewGame("Adopter", existing: Path.Combine(own, "Adopter.app"));
        // Same seed and sizes as the published build, so the update can take unchanged chunks from
        // this copy, although the library holds nothing.
        FeedServer.MakeGame(Path.Combine(own, "Adopter.app"), "Adopter", "1.0.0", "exit 0", g.Seed, 40_000, 70_000);
        g.Manager.DetectInstall();
        Assert.False(g.Manager.IsInstalled);
        Assert.Equal(Path.Combine(own, "Adopter.app"), g.Manager.ExistingCopyPath);
        Assert.Equal("1.0.0", g.Manager.ExistingCopyVersion);

        g.Manager.AdoptExisting();
        Assert.Equal(InstallKind.Adopted, g.Manager.Kind);
        Assert.Equal("1.0.0", g.Manager.InstalledVersion);
        Assert.Equal(Path.Combine(own, "Adopter.app"), g.Settings.Value.Adopted["adopter"]);

        File.WriteAllText(Path.Combine(g.Build, "Contents/Info.plist"), "<plist><dict><key>CFBundleShortVersionString</key><string>1.1.0</string></dict></plist>");
        File.WriteAllBytes(Path.Combine(g.Build, "Contents/Resources/data1.bin"), RandomNumberGenerator.GetBytes(60_000));
        g.Feed.Publish(g.Build, "1.1.0");
        g.Settings.Value.BandwidthBytesPerSecond = 80_000;
        await g.Manager.RefreshAsync();
        Assert.True(g.Manager.UpdateAvailable);
        await g.Manager.UpdateAsync();
        Assert.Null(g.Manager.Failure);
        Assert.Equal(InstallKind.Library, g.Manager.Kind);
        Assert.Equal(g.Manager.LibraryInstallPath, g.Manager.InstallPath);
        Assert.Equal("1.1.0", g.Manager.InstalledVersion);
        Assert.True(g.Progress.Last(p => p.Operation == GameOperation.Update).ReusedBytes >= 40_000);
        Assert.Equal(Hash(Path.Combine(g.Build, "Contents/Resources/data0.bin")), Hash(g.Installed("Contents/Resources/data0.bin")));
        // The adopted copy stays in place after the update moves the game into the library, and
        // its adoption record is dropped.
        Assert.True(Directory.Exists(Path.Combine(own, "Adopter.app")));
        Assert.Empty(g.Settings.Value.Adopted);
    }

    [Fact]
    public async Task Launch_starts_the_game_with_its_arguments_and_flags_a_crash()
    {
        // The script writes each argument followed by "|" into Contents/args.txt. It sleeps so
        // Running can be seen, then exits with 3, which counts as a crash.
        await using var g = await NewGame("Launcher", "printf '%s|' \"$@\" > \"$(dirname \"$0\")/../args.txt\"\nsleep 1\nexit 3");
        // Launch returns false before anything is installed.
        Assert.False(g.Manager.Launch());
        await g.Manager.InstallAsync();
        var crashed = new TaskCompletionSource();
        g.Manager.Changed += () => { if (g.Manager.CrashDetected) crashed.TrySetResult(); };

        // An empty argument is passed through, as the trailing "|" shows.
        Assert.True(g.Manager.Launch("--join", "room 7", ""));
        Assert.True(g.Manager.Running);
        Assert.True(g.Manager.PollRunning());
        await crashed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("--join|room 7|", File.ReadAllText(g.Installed("Contents/args.txt")));
        Assert.Equal(3, g.Manager.LastExitCode);
        Assert.False(g.Manager.Running);
        Assert.False(g.Manager.PollRunning());

        g.Manager.DismissCrash();
        Assert.False(g.Manager.CrashDetected);
        Assert.False(g.Manager.PollRunning());
    }

    [Fact]
    public async Task Pause_resume_and_cancel_a_download()
    {
        await using var g = await NewGame("Pauser");
        g.Settings.Value.BandwidthBytesPerSecond = 60_000;
        var install = g.Manager.InstallAsync();
        while (g.Manager.Progress is not { Phase: GamePhase.Downloading, Downloaded: > 0 }) await Task.Delay(20);
        // The pause comes only once bytes have arrived, so it lands mid-download.
        g.Manager.Pause();
        Assert.True(g.Manager.Progress!.Paused);
        await Task.Delay(1500);
        Assert.False(install.IsCompleted);
        Assert.True(g.Manager.Busy);
        g.Manager.Resume();
        Assert.False(g.Manager.Progress!.Paused);
        // Cancelling ends the task without a Failure and leaves nothing installed.
        g.Manager.Cancel();
        await install;
        Assert.Null(g.Manager.Failure);
        Assert.Equal(GameOperation.None, g.Manager.Operation);
        Assert.Equal(GamePhase.Idle, g.Manager.Phase);
        Assert.False(g.Manager.IsInstalled);
    }

    [Fact]
    public async Task Failures_come_back_typed_and_dismiss()
    {
        await using var g = await NewGame("Failer");
        await using var stranger = await FeedServer.StartAsync();
        // A manager holding another feed's key must stop at the signature check.
        var untrusting = new GameManager(g.Entry, g.Settings, g.Feed.Url, publicKeyModulusBase64: stranger.Modulus);
        await untrusting.InstallAsync();
        Assert.Equal("signature", untrusting.Failure?.Code);
        Assert.Equal(GamePhase.Failed, untrusting.Phase);
        Assert.False(untrusting.Busy);
        untrusting.DismissFailure();
        Assert.Null(untrusting.Failure);
        Assert.Equal(GamePhase.Idle, untrusting.Phase);
        Assert.Equal(GameOperation.None, untrusting.Operation);
        // The progress sampler (250 ms) has stopped with the failure: the panel stays Idle and quiet.
        var changes = 0;
        untrusting.Changed += () => Interlocked.Increment(ref changes);
        await Task.Delay(600);
        Assert.Equal(GamePhase.Idle, untrusting.Phase);
        Assert.Equal(0, changes);

        // The built-in key is not the feed's: nothing gets past the signature check.
        var builtIn = new GameManager(g.Entry, g.Settings, g.Feed.Url);
        await builtIn.RefreshAsync();
        Assert.True(builtIn.CheckFailed);
        Assert.Equal("signature", builtIn.Failure?.Code);

        // FreeSpaceProbe is static, so it is reset in finally; NeededBytes is the shortfall,
        // required minus the 1 000 reported.
        GameManager.FreeSpaceProbe = _ => 1_000;
        try { await g.Manager.InstallAsync(); }
        finally { GameManager.FreeSpaceProbe = null; }
        Assert.Equal("disk_space", g.Manager.Failure?.Code);
        Assert.Equal(g.Manager.GetRequiredBytes() - 1_000, g.Manager.Failure!.NeededBytes);
        // The space check runs before anything is written.
        Assert.False(Directory.Exists(g.Manager.LibraryInstallPath));

        await g.Feed.DisposeAsync();
        await g.Manager.InstallAsync();
        Assert.Equal("network", g.Manager.Failure?.Code);
        Assert.Equal(GamePhase.Failed, g.Manager.Phase);
    }

    [Fact]
    public async Task The_invite_handoff_lands_in_the_game_state_folder()
    {
        await using var g = await NewGame("Inviter");
        g.Manager.WriteInviteHandoff("group", "g-42", "player@example.org");
        // The second handoff replaces the first, and a null account is written as "".
        g.Manager.WriteInviteHandoff("project", "p-7", null!);
        var handoff = JObject.Parse(File.ReadAllText(Path.Combine(AppPaths.StateFolder("inviter"), "pending-invite.json")));
        Assert.Equal("project", (string?)handoff["kind"]);
        Assert.Equal("p-7", (string?)handoff["id"]);
        Assert.Equal("", (string?)handoff["account"]);
        // "at" is Unix seconds, within the last minute.
        Assert.InRange((long)handoff["at"]!, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
}
