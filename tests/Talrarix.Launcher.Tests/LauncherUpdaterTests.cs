using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Talrarix.Launcher.SelfUpdate;
using Xunit;

namespace Talrarix.Launcher.Tests;

/// <summary>
/// The launcher's self-update against launcher builds published at test time; the mac helper
/// script really runs here under /bin/sh.
/// </summary>
public class LauncherUpdaterTests
{
    /// <summary>
    /// Owns the feed server, which DisposeAsync stops. States records the updater's State each time
    /// Changed fires, so tests can assert the exact order of transitions.
    /// </summary>
    sealed class Setup : IAsyncDisposable
    {
        public FeedServer Feed = null!;
        public string Apps = "", App = "", State = "";
        /// <summary>
        /// A fixed, hand-moved clock. The updater reads it through Options.Now, so a test moves
        /// time on by changing this field instead of waiting.
        /// </summary>
        public DateTime Clock = new(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
        public readonly List<SelfUpdateState> States = new();

        public ValueTask DisposeAsync() => Feed.DisposeAsync();

        public LauncherUpdater Updater(string current, Action<LauncherUpdater.Options>? tune = null)
        {
            var options = new LauncherUpdater.Options
            {
                Install = LauncherInstall.Detect(App + "/Contents/MacOS/T", "mac", Architecture.Arm64),
                CurrentVersion = current,
                StateFolder = State,
                BaseUrl = Feed.Url,
                ModulusBase64 = Feed.Modulus,
                Now = () => Clock,
                ExitWaitSeconds = 20,
                HealthWaitSeconds = 3,
                // The relaunch starts the swapped-in build, which notes its version beside the bundle.
                LaunchCommand = "\"$APP/Contents/MacOS/T\" &",
            };
            tune?.Invoke(options);
            var updater = new LauncherUpdater(options);
            // Changed can fire from more than one thread (the overlap test runs two checks on
            // Task.Run), and List<T> is not thread-safe, hence the lock.
            updater.Changed += () => { lock (States) States.Add(updater.State); };
            return updater;
        }

        /// <summary>
        /// The bundle executable appends to "$(dirname $0)/../../../launched.txt". From
        /// Apps/T.app/Contents/MacOS, three levels up is Apps, so every build in Apps/T.app writes
        /// to this one file.
        /// </summary>
        public string Launched => Path.Combine(Apps, "launched.txt");
    }

    /// <summary>A launcher bundle T.app of <paramref name="version"/>: its executable notes its launches.</summary>
    static string MakeLauncher(string app, string version, int seed) =>
        FeedServer.MakeGame(app, "T", version, $"echo {version} >> \"$(dirname \"$0\")/../../../launched.txt\"", seed, 30_000);

    /// <summary>1.0.0 installed at Apps/T.app and published; 1.1.0 published with notes.</summary>
    static async Task<Setup> Published()
    {
        // Each Setup gets fresh folders, so no test sees another's state or staging.
        var s = new Setup { Feed = await FeedServer.StartAsync(), Apps = TestData.NewFolder("apps"), State = TestData.NewFolder("launcher-state") };
        s.App = MakeLauncher(Path.Combine(s.Apps, "T.app"), "1.0.0", 11);
        s.Feed.Publish(s.App, "1.0.0", "launcher-mac");
        // 1.1.0 is built in its own folder, so Apps/T.app holds only 1.0.0 until a swap. The seeds
        // 11 and 12 give the two builds different contents.
        var next = MakeLauncher(Path.Combine(TestData.NewFolder("launcher-build"), "T.app"), "1.1.0", 12);
        s.Feed.Publish(next, "1.1.0", "launcher-mac", notes: new Dictionary<string, string> { ["pt"] = "Nova versão", ["en"] = "New version" });
        return s;
    }

    /// <summary>
    /// Polls every 50 ms and throws TimeoutException after the given seconds. The helper script
    /// runs in the background, so its effects can only be awaited this way.
    /// </summary>
    static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    static string Version(string app) => Services.GameManager.ReadBundleVersion(app)!;

    [Fact]
    public async Task Tick_waits_for_its_time_then_stages_a_newer_version()
    {
        await using var s = await Published();
        var u = s.Updater("1.0.0");
        // At the starting instant no check is due, so the tick stays Idle and raises Changed not
        // even once.
        await u.TickAsync();
        Assert.Equal(SelfUpdateState.Idle, u.State);
        Assert.Empty(s.States);

        s.Clock = s.Clock.AddSeconds(11);
        await u.TickAsync();
        Assert.Equal(SelfUpdateState.Ready, u.State);
        Assert.Equal("1.1.0", u.ReadyVersion);
        Assert.Equal([SelfUpdateState.Checking, SelfUpdateState.Downloading, SelfUpdateState.Ready], s.States);
        // Notes fall back by language: "pt-BR" finds "pt", and "de" has no entry, so it gets "en"
        // rather than the default.
        Assert.Equal("Nova versão", u.ResolveNotes("pt-BR", "default"));
        Assert.Equal("New version", u.ResolveNotes("de", "default"));
        // After a successful check, the next one is scheduled 4 hours on.
        Assert.Equal(s.Clock + TimeSpan.FromHours(4), u.NextCheckUtc);
        var staged = SelfUpdatePaths.Read<StagedUpdate>(u.Paths.Staged)!;
        Assert.Equal("1.1.0", staged.Version);
        Assert.Equal("1.1.0", Version(staged.StagedPath));
        // The staged build sits beside the installed bundle under Apps, not in the state folder.
        Assert.StartsWith(Path.Combine(s.Apps, ".talrarix-launcher-update"), staged.StagedPath);
        Assert.True(File.Exists(staged.PendingManifest));
        Assert.Equal("1.0.0", Version(s.App));

        // Nothing newer: the running version, or a feed that went back, is never offered.
        var current = s.Updater("1.1.0");
        await current.CheckNowAsync();
        Assert.Equal(SelfUpdateState.Idle, current.State);
        // A running prerelease above every published version leaves nothing to offer and no
        // AvailableVersion.
        var ahead = s.Updater("1.2.0-rc.1");
        await ahead.CheckNowAsync();
        Assert.Equal(SelfUpdateState.Idle, ahead.State);
        Assert.Null(ahead.AvailableVersion);
    }

    [Fact]
    public async Task Confirm_first_moves_no_bytes_until_the_user_accepts_and_never_while_a_game_runs()
    {
        await using var s = await Published();
        // GameBusy and GameRunning are read through delegates on every call, so flipping these
        // locals between calls changes the outcome.
        bool busy = false, running = false;
        string? spawned = null;
        var u = s.Updater("1.0.0", o =>
        {
            o.DeferDownloadUntilConfirmed = true;
            o.GameBusy = () => busy;
            o.GameRunning = () => running;
            // Captures the helper script path instead of running it, and reports the spawn as
            // started.
            o.Spawn = (os, script) => { spawned = script; return true; };
        });
        await u.CheckNowAsync();
        Assert.Equal(SelfUpdateState.UpdateAvailable, u.State);
        Assert.Equal("1.1.0", u.AvailableVersion);
        Assert.Equal(0, u.DownloadedBytes);
        Assert.False(Directory.Exists(Path.Combine(s.Apps, ".talrarix-launcher-update")));
        Assert.True(u.UpdateAllowed);

        busy = true;
        Assert.False(await u.ConfirmAndApplyAsync(4242));
        busy = false;
        running = true;
        Assert.False(u.UpdateAllowed);
        Assert.False(await u.ConfirmAndApplyAsync(4242));
        Assert.Equal(SelfUpdateState.UpdateAvailable, u.State);
        running = false;

        // 4242 is written into the script as the pid the helper waits on, as the PID=4242 check
        // shows.
        Assert.True(await u.ConfirmAndApplyAsync(4242));
        Assert.Equal(SelfUpdateState.Applying, u.State);
        Assert.Equal(u.Paths.Script("mac"), spawned);
        Assert.Contains("PID=4242", File.ReadAllText(spawned!));
        Assert.Equal("1.1.0", SelfUpdatePaths.Read<SwapRecord>(u.Paths.Swap)!.To);
    }

    [Fact]
    public async Task Apply_hands_over_to_the_helper_which_swaps_relaunches_and_keeps_a_healthy_build()
    {
        await using var s = await Published();
        // This first updater stages 1.1.0. The next, separate instance stands for a launcher
        // restart that finds the staged package on disk.
        await s.Updater("1.0.0").CheckNowAsync();

        // After a restart the staged build is Ready again and is applied once the pid has gone.
        var u = s.Updater("1.0.0");
        u.Initialize();
        Assert.Equal(SelfUpdateState.Ready, u.State);
        Assert.Equal("1.1.0", u.ReadyVersion);
        // The sleeping process stands in for the running launcher. The helper must wait for it to
        // exit before swapping.
        using var old = Process.Start("/bin/sleep", "1");
        Assert.True(u.TryApply(old.Id));
        Assert.Equal(SelfUpdateState.Applying, u.State);
        Assert.True(File.Exists(u.Paths.Swap));

        // The helper runs on its own under /bin/sh, so the test polls for the relaunched build's
        // line.
        await Until(() => File.Exists(s.Launched));
        Assert.Equal("1.1.0", File.ReadAllText(s.Launched).Trim());
        Assert.True(old.HasExited);
        Assert.Equal("1.1.0", Version(s.App));

        // The new build reports healthy: the helper keeps it and cleans up.
        var started = s.Updater("1.1.0");
        Assert.True(started.OwesHealthFlag);
        Assert.True(started.MarkHealthy());
        // Removing the swap record is the helper's signal that it kept the new build.
        await Until(() => !File.Exists(started.Paths.Swap));
        Assert.False(started.OwesHealthFlag);
        Assert.False(File.Exists(started.Paths.Staged));
        Assert.False(Directory.Exists(Path.Combine(s.Apps, ".talrarix-launcher-update")));
        Assert.False(Directory.Exists(s.App + ".old-update"));
        Assert.Equal("1.1.0", (string?)JObject.Parse(File.ReadAllText(Path.Combine(s.State, "installed-launcher-mac.json")))["version"]);
        Assert.Contains("update 1.1.0 is healthy", File.ReadAllText(started.Paths.Log));
        Assert.Equal("1.1.0", Version(s.App));
    }

    [Fact]
    public async Task Without_a_health_flag_the_helper_rolls_back_and_the_version_is_not_offered_again()
    {
        await using var s = await Published();
        var u = s.Updater("1.0.0");
        await u.CheckNowAsync();
        // Nothing calls MarkHealthy here, so once HealthWaitSeconds (3) runs out the helper
        // restores 1.0.0. launched.txt then holds 1.1.0 and then 1.0.0.
        using var old = Process.Start("/bin/sleep", "0.2");
        Assert.True(u.TryApply(old.Id));

        // Both files are checked so the rollback is complete before the assertions run.
        await Until(() => File.Exists(u.Paths.Failed) && !File.Exists(u.Paths.Swap));
        await Until(() => File.ReadAllText(s.Launched).Contains("1.0.0"));
        Assert.Equal(["1.1.0", "1.0.0"], File.ReadAllLines(s.Launched));
        Assert.Equal("1.0.0", Version(s.App));
        var failed = SelfUpdatePaths.Read<FailedRecord>(u.Paths.Failed)!;
        Assert.Equal("1.1.0", failed.Version);
        Assert.Equal("unhealthy", failed.Reason);
        Assert.False(File.Exists(u.Paths.Staged));
        Assert.False(Directory.Exists(s.App + ".failed-update"));

        // The failed record keeps 1.1.0 from being staged again for a later check.
        var next = s.Updater("1.0.0");
        await next.CheckNowAsync();
        Assert.Equal(SelfUpdateState.Idle, next.State);
        Assert.Null(next.ReadyVersion);
    }

    [Fact]
    public async Task An_install_that_cannot_replace_itself_reports_the_version_as_unavailable()
    {
        await using var s = await Published();
        // A bare executable outside a .app bundle cannot be swapped. The version is still
        // reported, but nothing is downloaded and confirming is refused.
        var u = s.Updater("1.0.0", o => o.Install = LauncherInstall.Detect(Path.Combine(s.Apps, "loose", "T"), "mac", Architecture.Arm64));
        await u.CheckNowAsync();
        Assert.Equal(SelfUpdateState.Unavailable, u.State);
        Assert.Equal("1.1.0", u.AvailableVersion);
        Assert.False(u.UpdateAllowed);
        Assert.False(File.Exists(u.Paths.Staged));
        Assert.False(Directory.Exists(Path.Combine(s.Apps, ".talrarix-launcher-update")));
        Assert.False(await u.ConfirmAndApplyAsync(4242));
    }

    [Fact]
    public async Task The_windows_helper_waits_for_checks_and_relaunches_the_launcher_executable()
    {
        await using var s = await Published();
        var root = TestData.NewFolder("win");
        // The Windows install is a folder whose executable holds "old". The staged copy must hold
        // "new".
        File.WriteAllText(Path.Combine(root, LauncherInstall.ExecutableWindows), "old");
        s.Feed.Publish(root, "1.0.0", "launcher-windows");
        var build = TestData.NewFolder("win-build");
        File.WriteAllText(Path.Combine(build, LauncherInstall.ExecutableWindows), "new");
        s.Feed.Publish(build, "1.1.0", "launcher-windows");
        string? script = null;
        var u = s.Updater("1.0.0", o =>
        {
            o.Install = LauncherInstall.Detect(Path.Combine(root, LauncherInstall.ExecutableWindows), "windows", Architecture.X64);
            // Only the Windows script path is captured. The script is read, never run.
            o.Spawn = (os, path) => { script = os == "windows" ? path : null; return true; };
        });
        await u.CheckNowAsync();
        Assert.Equal(SelfUpdateState.Ready, u.State);
        Assert.True(u.TryApply(4242));
        var cmd = File.ReadAllText(script!);
        Assert.Contains("IMAGENAME eq TalrarixGames.exe", cmd);
        Assert.Contains("if not exist \"%NEW%\\TalrarixGames.exe\"", cmd);
        Assert.Contains("start \"\" \"%APP%\\TalrarixGames.exe\"", cmd);
        Assert.Equal("new", File.ReadAllText(Path.Combine(SelfUpdatePaths.Read<StagedUpdate>(u.Paths.Staged)!.StagedPath, LauncherInstall.ExecutableWindows)));
    }

    [Fact]
    public async Task Staged_packages_are_dropped_when_stale_or_failed_and_checks_do_not_overlap()
    {
        await using var s = await Published();
        await s.Updater("1.0.0").CheckNowAsync();
        // A SelfUpdatePaths over the same state folder reads the files the updater wrote.
        var staged = SelfUpdatePaths.Read<StagedUpdate>(new SelfUpdatePaths(s.State).Staged)!;

        // A failed record for the staged version drops it, staging tree and all.
        SelfUpdatePaths.Write(Path.Combine(s.State, "failed.json"), new FailedRecord { Version = "1.1.0", Reason = "unhealthy" });
        var u = s.Updater("1.0.0");
        Assert.Null(u.LoadStaged());
        Assert.False(File.Exists(u.Paths.Staged));
        Assert.False(Directory.Exists(staged.StagingRoot));
        Assert.False(File.Exists(staged.PendingManifest));
        // The failed record is cleared so the next check may stage 1.1.0 again.
        File.Delete(u.Paths.Failed);

        // A package no newer than the running version is stale.
        await s.Updater("1.0.0").CheckNowAsync();
        var newer = s.Updater("1.1.0");
        Assert.Null(newer.LoadStaged());
        Assert.False(File.Exists(newer.Paths.Staged));

        // A cancelled check goes back to where it started.
        var cancelled = s.Updater("1.0.0");
        // Seeds the starting state. The token is already cancelled, so the check must undo its own
        // transition.
        cancelled.ForTestsSet(SelfUpdateState.UpdateAvailable, "1.1.0");
        await cancelled.CheckNowAsync(new CancellationToken(true));
        Assert.Equal(SelfUpdateState.UpdateAvailable, cancelled.State);

        // Two checks at once: the second finds the first's claim and stages nothing of its own.
        int asked = 0;
        using var second = new ManualResetEventSlim();
        var both = s.Updater("1.0.0", o => o.GameBusy = () =>
        {
            // GameBusy doubles as a gate. The first check waits (at most 1 s) until the second one
            // arrives, so both are inside a check at once. Interlocked is used because the two
            // calls run on different threads.
            if (Interlocked.Increment(ref asked) == 1) second.Wait(1000); else second.Set();
            return false;
        });
        int checks = 0;
        both.Changed += () => { if (both.State == SelfUpdateState.Checking) Interlocked.Increment(ref checks); };
        await Task.WhenAll(Task.Run(() => both.CheckNowAsync()), Task.Run(() => both.CheckNowAsync()));
        Assert.Equal(SelfUpdateState.Ready, both.State);
        // Only one check ever reached Checking. The other found the claim and left.
        Assert.Equal(1, checks);
    }
}
