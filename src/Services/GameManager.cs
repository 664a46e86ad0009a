using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrarix.Launcher.Updater;

namespace Talrarix.Launcher.Services;

/// <summary>Per-game state machine wrapping <see cref="UpdateEngine"/> —
/// detect install → install / update / verify / repair / uninstall / launch,
/// with bytes/speed/ETA and typed failures for the UI.</summary>
public sealed class GameManager
{
    /// <summary>Fired on every state change. Handlers may be invoked from a
    /// background thread — marshal to the UI thread yourself.</summary>
    public event Action? Changed;

    private readonly object sync = new();
    private readonly GameEntry game;
    private readonly SettingsStore settings;
    private readonly Func<HttpMessageHandler?> handler;
    private readonly string baseUrl;

    private CancellationTokenSource? cts;
    private UpdateEngine? engine;
    private Task? sampler;
    /// <summary>
    /// MinValue means the 20-second startup grace never applies before the first launch.
    /// </summary>
    private DateTime launchedAt = DateTime.MinValue;

    public GameManager(GameEntry game, SettingsStore settings, string baseUrl = "https://downloads.example/dl/",
        Func<HttpMessageHandler?>? handler = null, string? publicKeyModulusBase64 = null)
    {
        this.game = game;
        this.settings = settings;
        this.baseUrl = baseUrl;
        this.handler = handler ?? (() => null);
        this.modulus = publicKeyModulusBase64 ?? "2QkylcXsFwvnzYfivKjmZ1BxdkwHkIK12RYuJZtImSTCBVEz+fTQZLTpCCkAx6MOnm7S434u/1V0Tn0U9DQQWXDXAI0WYV+iMw6g3SHnefO0hvGGl4q2OdIG0ut3FUxUtz5WXByGYE7v5aTe6kmRSJeOurZ6b5uC6Q23rDuASscNe0dleQntQSC+2HgLKdFTodzRBjyhQ+wwRXRLzUDi/6Nr4xqlcSCrRpOxTS6Q1AelQJXtdNubWBUe8orxUPeFsQzHM87aXtxJe9y5IVWPvtYNXOp6b2bXmfkyR+3P+gVBgZ+0erw98NBSJqEkc0w70HNj9rOGUGZlWUHRcnwcsw==";
    }

    private readonly string modulus;

    /// <summary>Test seam: replaces the OS launch and returns whether the
    /// launch succeeded. Production leaves this null.</summary>
    internal Func<string[], bool>? LaunchOverride;

    /// <summary>Test seam: when set, BringToFront runs this action instead of
    /// raising the game.</summary>
    internal Action? BringToFrontOverride;

    public GameEntry Game => game;
    public InstallKind Kind { get; private set; }
    public string? InstalledVersion { get; private set; }
    public string InstallPath { get; private set; } = "";
    public string? LatestVersion { get; private set; }
    public string? LatestBuildId { get; private set; }
    public string? ExistingCopyPath { get; private set; }
    public string? ExistingCopyVersion { get; private set; }
    public GamePhase Phase { get; private set; }
    public GameOperation Operation { get; private set; }
    public GameFailure? Failure { get; private set; }
    public bool CheckFailed { get; private set; }
    public bool Running { get; private set; }
    public TransferProgress? Progress { get; private set; }
    public UpdateEngine.VerifyReport? LastVerify { get; private set; }
    /// <summary>Included install size of the latest build (disk needed), no margin.</summary>
    public long LatestInstallBytes { get; private set; }
    /// <summary>Estimated bytes the update itself must download.</summary>
    public long LatestDownloadBytes { get; private set; }

    /// <summary>Set when a launched game exited with a non-zero code; the UI
    /// shows a friendly dismissible notice instead of a raw exception.</summary>
    public bool CrashDetected { get; private set; }
    public int LastExitCode { get; private set; }

    /// <summary>Per-language release notes for the update just checked (null
    /// when the check found none). Lookup falls back to the requested
    /// language, then English, then French, then the first available.</summary>
    public Dictionary<string, string>? TargetNotes { get; private set; }

    public string? LocalizedTargetNotes(string lang)
    {
      if (TargetNotes == null || TargetNotes.Count == 0) return null;
      // A null language counts as English. Region suffixes are dropped, so "en-US" looks up "en".
      // Every Portuguese variant looks up "pt".
      var want = lang?.ToLowerInvariant() ?? "en";
      if (want.StartsWith("pt")) want = "pt"; // collapse pt-BR/pt-PT
      if (want.Contains('-')) want = want.Split('-')[0];
      // An entry that is present but blank is treated as missing, and the lookup moves on to the
      // next fallback.
      if (TargetNotes.TryGetValue(want, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
      if (TargetNotes.TryGetValue("en", out v) && !string.IsNullOrWhiteSpace(v)) return v;
      if (TargetNotes.TryGetValue("fr", out v) && !string.IsNullOrWhiteSpace(v)) return v;
      return TargetNotes.Values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
    }

    /// <summary>
    /// A Failed operation leaves Operation set but does not count as busy. A retry can start
    /// straight away, and DismissFailure only tidies the panel.
    /// </summary>
    public bool Busy => Operation != GameOperation.None && Phase != GamePhase.Failed;
    public bool IsInstalled => Kind != InstallKind.None;
    public bool UpdateAvailable => IsInstalled && LatestVersion != null && InstalledVersion != null && LatestVersion != InstalledVersion;
    public bool UpToDate => IsInstalled && !UpdateAvailable;

    /// <summary>Platform id the manifest routes on.</summary>
    private string Platform => AppPaths.PlatformId;

    // ---- detection ---------------------------------------------------------

    private string StateFolder => AppPaths.StateFolder(game.Id);

    /// <summary>Where a library install for this game lives on this OS.</summary>
    public string LibraryInstallPath
    {
      get
      {
        var dist = game.Distribution!;
        // A per-platform root folder, when given, replaces the shared install folder name under
        // the library.
        var sub = dist.Root.TryGetValue(Platform, out var r) ? r : dist.InstallFolder;
        return Path.Combine(settings.Value.EffectiveLibrary, sub);
      }
    }

    /// <summary>Check the channel manifest for the latest build while the
    /// game isn't busy. A network failure keeps previously known data and
    /// marks CheckFailed; an error during the check never knocks the panel
    /// into Failed.</summary>
    public async Task RefreshAsync(CancellationToken cancel = default)
    {
      if (!game.Playable || Busy) return;
      DetectInstall();
      Phase = GamePhase.Checking;
      Changed?.Invoke();
      try
      {
        // When nothing is installed, the check targets the default library path with no current
        // version.
        var checkEngine = NewEngine(InstalledVersion, InstallPath.Length > 0 ? InstallPath : LibraryInstallPath);
        await checkEngine.CheckAsync(cancel);
        LatestVersion = checkEngine.State.TargetVersion;
        LatestBuildId = checkEngine.State.TargetBuildId;
        LatestInstallBytes = checkEngine.TargetInstallBytes;
        LatestDownloadBytes = checkEngine.TargetDownloadBytes;
        // Notes are copied with case-insensitive keys, so "EN" and "en" find the same entry.
        TargetNotes = checkEngine.State.TargetNotes != null
          ? new Dictionary<string, string>(checkEngine.State.TargetNotes, StringComparer.OrdinalIgnoreCase) : null;
        CheckFailed = false;
      }
      catch (OperationCanceledException) when (cancel.IsCancellationRequested) { Phase = GamePhase.Idle; throw; }
      catch (Exception ex)
      {
        CheckFailed = true;
        Log.Warn("game check failed: " + ex.GetType().Name + " " + Short(ex));
        // Surface trust failures (signature) as a typed failure even on
        // checks so the UI can explain — but keep them unobtrusive.
        if (ex is InvalidDataException) Failure = new GameFailure { Code = Classify(ex).Code };
      }
      Phase = GamePhase.Idle;
      Changed?.Invoke();
    }

    public void DetectInstall()
    {
        var dist = game.Distribution;
        Kind = InstallKind.None;
        InstalledVersion = null;
        InstallPath = "";
        ExistingCopyPath = null;
        ExistingCopyVersion = null;
        if (dist == null) return;

        var libPath = LibraryInstallPath;
        // A recorded install path counts only while it still looks like a game folder. Otherwise
        // detection falls back to the default library path.
        string? forcedPath = settings.Value.InstallPaths.TryGetValue(game.Id, out var fp) && IsGameFolder(fp) ? fp : null;
        if (forcedPath != null || IsGameFolder(libPath))
        {
            Kind = InstallKind.Library;
            InstallPath = forcedPath ?? libPath;
            InstalledVersion = ReadInstalledVersion(InstallPath);
        }
        else if (settings.Value.Adopted.TryGetValue(game.Id, out var adoptedPath) && IsGameFolder(adoptedPath))
        {
            Kind = InstallKind.Adopted;
            InstallPath = adoptedPath;
            InstalledVersion = ReadBundleVersion(adoptedPath);
        }
        else
        {
            // Drop a stale adoption (folder moved/deleted).
            if (settings.Value.Adopted.ContainsKey(game.Id))
            {
                settings.Value.Adopted.Remove(game.Id);
                settings.Save();
            }
            // Surface another obvious existing copy so the user can import it.
            foreach (var raw in dist.ExistingPaths.TryGetValue(Platform, out var cands) ? cands : new List<string>())
            {
                var p = Environment.ExpandEnvironmentVariables(raw);
                if (IsGameFolder(p))
                {
                    ExistingCopyPath = p;
                    ExistingCopyVersion = ReadBundleVersion(p);
                    break;
                }
            }
        }
        // Redetection clears every failure except a signature failure, which stays until an
        // operation or DismissFailure resets it.
        Failure = Failure?.Code == "signature" ? Failure : null; // keep trust failures visible
    }

    private bool IsGameFolder(string path)
    {
      try
      {
        // On Windows, the executable marks an install. On Mac, the bundle's Contents/MacOS folder
        // does.
        if (AppPaths.IsWindows) return File.Exists(Path.Combine(path, ExecutableName));
        return Directory.Exists(Path.Combine(path, "Contents", "MacOS"));
      }
      catch (Exception) { return false; }
    }

    private string ExecutableName
    {
      get
      {
        var dist = game.Distribution!;
        // An empty or missing per-platform executable falls back to the game name, with .exe added
        // on Windows.
        return dist.Executable.TryGetValue(Platform, out var e) && e.Length > 0
            ? e : game.Name + (AppPaths.IsWindows ? ".exe" : "");
      }
    }

    /// <summary>What version the install at `path` claims: the installed
    /// receipt in the state folder first, then the install's own files.</summary>
    private string? ReadInstalledVersion(string path)
    {
      try
      {
        // The receipt's version wins over the files. A missing, unreadable or empty receipt falls
        // back to reading the install itself.
        var receipt = Path.Combine(StateFolder, $"installed-{Platform}.json");
        if (File.Exists(receipt))
        {
          var o = JObject.Parse(File.ReadAllText(receipt));
          var v = (string?)o["version"];
          if (!string.IsNullOrEmpty(v)) return v;
        }
      }
      catch (Exception) { }
      return ReadBundleVersion(path);
    }

    /// <summary>Version from the app bundle's Info.plist on Mac; on Windows
    /// from a version.txt, the uninstaller or the executables.</summary>
    public static string? ReadBundleVersion(string path)
    {
      try
      {
        if (!AppPaths.IsWindows)
        {
          // Mac: CFBundleShortVersionString/CFBundleVersion in the bundle's Info.plist.
          var plist = Path.Combine(path, "Contents", "Info.plist");
          if (!File.Exists(plist)) return null;
          var text = File.ReadAllText(plist);
          var m = Regex.Match(
              text, @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>");
          // The short version string is preferred. The plain bundle version comes next, and plutil
          // is the last resort for plists the regex cannot read.
          if (m.Success) return m.Groups[1].Value.Trim();
          m = Regex.Match(
              text, @"<key>CFBundleVersion</key>\s*<string>([^<]+)</string>");
          if (m.Success) return m.Groups[1].Value.Trim();
          return PlutilRead(plist);
        }
        foreach (var file in new[] { Path.Combine(path, "BLACKPOINT_Data", "version.txt"), Path.Combine(path, "version.txt") })
        {
          if (File.Exists(file))
          {
            var text = File.ReadAllText(file).Trim();
            if (!string.IsNullOrWhiteSpace(text)) return text;
          }
        }
        var parent = Path.GetDirectoryName(path.TrimEnd('/', '\\'));
        if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
        {
          // Only the first two uninstallers beside the install folder are inspected, and the first
          // with a version wins.
          foreach (var uninstaller in Directory.EnumerateFiles(parent, "Uninstall *.exe").Take(2))
          {
            var info = FileVersionInfo.GetVersionInfo(uninstaller);
            var v = info.ProductVersion ?? info.FileVersion;
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
          }
        }
        // At most four executables are inspected. Versions beginning with "6000." or "202" are
        // skipped, and the next file is tried.
        foreach (var exe in Directory.EnumerateFiles(path, "*.exe").Take(4))
        {
          var info = FileVersionInfo.GetVersionInfo(exe);
          var v = (info.ProductVersion ?? info.FileVersion)?.Trim();
          if (!string.IsNullOrWhiteSpace(v) && !v.StartsWith("6000.", StringComparison.Ordinal) && !v.StartsWith("202", StringComparison.Ordinal))
            return v;
        }
      }
      catch (Exception) { }
      return null;
    }

    private static string? PlutilRead(string plist)
    {
      try
      {
        var psi = new ProcessStartInfo("/usr/bin/plutil",
          new[] { "-extract", "CFBundleShortVersionString", "raw", "-o", "-", plist })
        { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p == null) return null;
        var outp = p.StandardOutput.ReadToEnd();
        // If the tool has not exited after 3 s, reading ExitCode throws and the catch returns
        // null.
        p.WaitForExit(3000);
        return p.ExitCode == 0 && outp.Trim().Length > 0 ? outp.Trim() : null;
      }
      catch (Exception) { return null; }
    }

    private UpdateEngine NewEngine(string? currentVersion, string installRoot,
        Action<UpdateEngine.Options>? tune = null)
    {
      var opts = new UpdateEngine.Options
      {
        BaseUrl = baseUrl,
        Channel = string.IsNullOrEmpty(settings.Value.Channel) ? game.Distribution!.Channel : settings.Value.Channel,
        Platform = Platform,
        CurrentVersion = currentVersion,
        InstallRoot = installRoot,
        StateFolder = StateFolder,
        PublicKeyModulusBase64 = modulus,
        // A custom key (tests/local builds) trusts only itself; the built-in
        // key trusts the full ring.
        TrustedKeysModulusBase64 = modulus == "2QkylcXsFwvnzYfivKjmZ1BxdkwHkIK12RYuJZtImSTCBVEz+fTQZLTpCCkAx6MOnm7S434u/1V0Tn0U9DQQWXDXAI0WYV+iMw6g3SHnefO0hvGGl4q2OdIG0ut3FUxUtz5WXByGYE7v5aTe6kmRSJeOurZ6b5uC6Q23rDuASscNe0dleQntQSC+2HgLKdFTodzRBjyhQ+wwRXRLzUDi/6Nr4xqlcSCrRpOxTS6Q1AelQJXtdNubWBUe8orxUPeFsQzHM87aXtxJe9y5IVWPvtYNXOp6b2bXmfkyR+3P+gVBgZ+0erw98NBSJqEkc0w70HNj9rOGUGZlWUHRcnwcsw=="
          ? UpdaterKeys.TrustedModuliBase64
          : new[] { modulus },
        Handler = handler(),
        BytesPerSecondLimit = () => settings.Value.BandwidthBytesPerSecond,
      };
      tune?.Invoke(opts);
      return new UpdateEngine(opts);
    }

    // ---- operations --------------------------------------------------------

    /// <param name="customPath">Explicit folder for this install; null uses
    /// the default library path.</param>
    public Task InstallAsync(string? customPath = null, bool seedFromExisting = false)
      => RunAsync(GameOperation.Install, seedFromExisting, customPath);

    /// <param name="seedFromExisting">Reuse matching files out of an adopted
    /// or detected existing copy.</param>
    public Task InstallAsync(bool seedFromExisting) => InstallAsync(null, seedFromExisting);

    /// <summary>
    /// An adopted copy always updates by seeding from its own files into the library path, because
    /// it is not a library install.
    /// </summary>
    public Task UpdateAsync() => RunAsync(GameOperation.Update, Kind == InstallKind.Adopted);

    public Task RepairAsync() => RunAsync(GameOperation.Repair, false);

    /// <summary>On-disk bytes an operation needs: in-place updates room for
    /// the download twice, everything else the declared install size plus
    /// the download; both keep a 200 MB margin.</summary>
    public long GetRequiredBytes(bool inPlace = false)
        => inPlace ? 2 * LatestDownloadBytes + 200_000_000
                   : LatestInstallBytes + LatestDownloadBytes + 200_000_000;

    /// <summary>Free bytes on the volume holding (or nearest existing ancestor
    /// of) path; -1 when undeterminable.</summary>
    public long GetFreeSpaceBytes(string path)
    {
      try
      {
        var full = Path.GetFullPath(path);
        // The target folder usually does not exist yet, so the walk climbs to the nearest existing
        // ancestor to find its volume. A missing root breaks the loop, and the resulting error
        // becomes -1.
        while (!Directory.Exists(full))
        {
          var parent = Path.GetDirectoryName(full);
          if (string.IsNullOrEmpty(parent)) break;
          full = parent;
        }
        return FreeSpaceProbe != null ? FreeSpaceProbe(full) : new DriveInfo(Path.GetPathRoot(full)!).AvailableFreeSpace;
      }
      catch { return -1; }
    }

    /// <summary>Test seam for the free-space probe; null asks the volume.</summary>
    internal static Func<string, long>? FreeSpaceProbe;

    private async Task RunAsync(GameOperation op, bool seed, string? customPath = null)
    {
        // Checking Busy and claiming the operation happen under one lock. Two concurrent starts
        // therefore cannot both pass the check. Changed is raised outside the lock.
        lock (sync)
        {
            if (Busy || !game.Playable) return;
            Operation = op;
            Phase = GamePhase.Checking;
            Failure = null;
            Progress = null;
            cts = new CancellationTokenSource();
            CrashDetected = false;
            LastExitCode = 0;
        }
        Changed?.Invoke();
        var cancel = cts.Token;
        string? seedPath = null, seedVer = null;
        try
        {
            if (RunningNow()) throw new GameRunningException();
            var target = !string.IsNullOrWhiteSpace(customPath) ? customPath!
                : Kind == InstallKind.Library ? InstallPath : LibraryInstallPath;
            // Only a library install at its recorded path is updated in place, with its current
            // version passed on. A custom folder or an adopted copy gets a null current version,
            // which makes it a full install at the target.
            var inPlace = Kind == InstallKind.Library && string.IsNullOrWhiteSpace(customPath);
            if (seed)
            {
                // Seeding reads from the adopted folder itself or from the detected other copy,
                // together with the version that copy claims.
                seedPath = Kind == InstallKind.Adopted ? InstallPath : ExistingCopyPath;
                seedVer = Kind == InstallKind.Adopted ? InstalledVersion : ExistingCopyVersion;
            }
            engine = NewEngine(inPlace ? InstalledVersion : null, target,
              tune: o =>
                {
                  // Repair forces the engine to rerun and to check every installed file, even when
                  // the version already matches.
                  if (op == GameOperation.Repair)
                  {
                    o.Force = true;
                    o.VerifyInstalledFiles = true;
                  }
                  if (seedPath != null) { o.SeedRoot = seedPath; o.SeedVersion = seedVer; }
                });
            StartSampler(op);
            var needed = await engine.CheckAsync(cancel);
            LatestVersion = engine.State.TargetVersion;
            LatestBuildId = engine.State.TargetBuildId;
            LatestInstallBytes = engine.TargetInstallBytes;
            LatestDownloadBytes = engine.TargetDownloadBytes;
            TargetNotes = engine.State.TargetNotes != null
              ? new Dictionary<string, string>(engine.State.TargetNotes, StringComparer.OrdinalIgnoreCase) : null;
            // Finish also runs DetectInstall, so the panel picks up the version the engine
            // considers current.
            if (!needed) { Finish(); return; }

            // The disk check comes after CheckAsync because the required sizes are only known once
            // the target build has been read.
            CheckDisk(target, op, inPlace);
            // The parent of the target folder must exist before the engine stages files next to
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target).TrimEnd('/', '\\'))!);
            Phase = GamePhase.Downloading;
            Changed?.Invoke();
            // Prepare runs on the thread pool, so the caller's context is not held through the
            // long download.
            await Task.Run(() => engine.PrepareAsync(cancel), cancel);
            Phase = GamePhase.Finalizing;
            Changed?.Invoke();
            // The game may have been started during the download. Committing over its running
            // files is refused with a game_running failure.
            if (RunningNow()) throw new GameRunningException(); // game launched mid-commit
            await engine.CommitAsync();

            // After a successful commit, the target becomes the recorded install path and any
            // adoption is dropped. The next DetectInstall then finds a library install there.
            settings.Value.Adopted.Remove(game.Id);
            settings.Value.InstallPaths[game.Id] = target;
            settings.Save();
            Log.Info($"{game.Id}: {op} done, version {LatestVersion}");
            Finish();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            Log.Info(game.Id + ": operation cancelled");
            Finish();
        }
        catch (Exception ex)
        {
            Log.Warn($"{game.Id}: {op} failed: {ex.GetType().Name} {Short(ex)}");
            StopSampler();
            Failure = Classify(ex);
            Phase = GamePhase.Failed;
            Publish();
            engine = null;
            Changed?.Invoke();
        }
    }

    private void Finish()
    {
      StopSampler();
      Operation = GameOperation.None;
      Phase = GamePhase.Idle;
      Progress = null;
      engine = null;
      DetectInstall();
      Changed?.Invoke();
    }

    // ---- verify / control / uninstall --------------------------------------

    /// <summary>Full local verification against the installed build.</summary>
    public async Task<UpdateEngine.VerifyReport?> VerifyAsync()
    {
      lock (sync)
      {
        if (Busy || Kind == InstallKind.None) return null;
        Operation = GameOperation.Verify;
        Phase = GamePhase.Verifying;
        Failure = null;
        cts = new CancellationTokenSource();
      }
      Changed?.Invoke();
      var cancel = cts.Token;
      try
      {
        engine = NewEngine(InstalledVersion, InstallPath);
        StartSampler(GameOperation.Verify);
        LastVerify = await engine.VerifyAsync(cancel);
        Finish();
        return LastVerify;
      }
      catch (OperationCanceledException) when (cancel.IsCancellationRequested) { Finish(); return null; }
      catch (Exception ex)
      {
        StopSampler();
        Failure = Classify(ex);
        Phase = GamePhase.Failed;
        engine = null;
        Changed?.Invoke();
        return null;
      }
    }

    public void Pause() { engine?.Pause(); Publish(); }
    public void Resume() { engine?.Resume(); Publish(); }

    public void Cancel()
    {
      try { cts?.Cancel(); } catch (ObjectDisposedException) { }
      engine?.Resume(); // wake a paused operation so cancellation takes effect
    }

    /// <summary>Clear a Failed panel back to Idle without touching any
    /// files. Retrying does its own transition to Checking.</summary>
    public void DismissFailure()
    {
      Failure = null;
      if (Phase == GamePhase.Failed) { Phase = GamePhase.Idle; Operation = GameOperation.None; }
      Changed?.Invoke();
    }

    public async Task UninstallAsync()
    {
      if (Busy) return;
      // Uninstalling while the game runs fails with game_running and deletes nothing.
      if (RunningNow()) { Failure = new GameFailure { Code = "game_running" }; Phase = GamePhase.Failed; Changed?.Invoke(); return; }
      try
      {
        await Task.Run(() =>
        {
            // Only library installs are deleted; an adopted copy stays the user's.
            if (Kind == InstallKind.Library && Directory.Exists(InstallPath))
                Directory.Delete(InstallPath, true);
            // Staging lives beside the install folder, or beside the default library path when
            // nothing is installed there.
            var parent = Path.GetDirectoryName(Path.GetFullPath(
                Kind == InstallKind.Library && InstallPath.Length > 0 ? InstallPath : LibraryInstallPath).TrimEnd('/', '\\'));
            var staging = Path.Combine(parent!, ".blackpoint-update");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(StateFolder)) Directory.Delete(StateFolder, true);
            // Remove the library folder on Mac once it is empty.
            if (AppPaths.IsMac && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent!).Any())
                Directory.Delete(parent!);
        });
        // The non-short-circuit | makes both dictionaries get cleared, with a single save if
        // either changed.
        if (settings.Value.Adopted.Remove(game.Id) | settings.Value.InstallPaths.Remove(game.Id))
          settings.Save();
        Log.Info(game.Id + ": uninstalled");
      }
      catch (Exception ex)
      {
        Failure = Classify(ex);
        Phase = GamePhase.Failed;
        Changed?.Invoke();
        return;
      }
      DetectInstall();
      Changed?.Invoke();
    }

    /// <summary>Take an existing copy as managed and adopted without moving
    /// anything.</summary>
    public void AdoptExisting()
    {
      if (ExistingCopyPath == null) return;
      settings.Value.Adopted[game.Id] = ExistingCopyPath;
      settings.Save();
      DetectInstall();
      Changed?.Invoke();
    }

    /// <summary>Write the pending-invite handoff the game picks up, replacing
    /// any earlier one. `kind` "group" or "project".</summary>
    public void WriteInviteHandoff(string kind, string id, string account)
    {
      try
      {
        Directory.CreateDirectory(StateFolder);
        var path = Path.Combine(StateFolder, "pending-invite.json");
        var tmp = path + ".tmp";
        var o = new JObject
        {
          ["kind"] = kind,
          ["id"] = id,
          ["account"] = account ?? "",
          ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        // Writing a temp file and then replacing the target means a reader never sees a
        // half-written handoff.
        File.WriteAllText(tmp, o.ToString(Formatting.None));
        File.Move(tmp, path, true);
      }
      catch (Exception ex)
      {
        Log.Warn(game.Id + ": invite handoff write failed: " + ex.GetType().Name);
      }
    }

    // ---- launch ------------------------------------------------------------

    /// <summary>Bring a running instance of this game to the front. On Mac
    /// `open -a` on the installed bundle raises the running instance;
    /// elsewhere this reports whether a game process exists to raise. Open
    /// uses the result to decide between raising the game and launching it.</summary>
    public bool BringToFront()
    {
        if (BringToFrontOverride != null) { BringToFrontOverride(); return true; }
        try
        {
          // On Mac, this returns true whenever the bundle folder exists, whether or not the game
          // is running.
          if (AppPaths.IsMac && !string.IsNullOrEmpty(InstallPath) && Directory.Exists(InstallPath))
          {
            Process.Start(new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { "-a", InstallPath } });
            return true;
          }
          return RunningNow();
        }
        catch (Exception) { return false; }
    }

    public bool Launch() => Launch(Array.Empty<string>());

    /// <summary>Launch with arguments. Args are passed as discrete OS
    /// arguments, never shell-joined, so values with spaces arrive exactly
    /// as given on every platform.</summary>
    public bool Launch(params string[] extraArgs)
    {
      if (!IsInstalled || Busy) return false;
      if (LaunchOverride != null)
      {
        var launched = LaunchOverride(extraArgs ?? Array.Empty<string>());
        // With the override set, launch bookkeeping happens only on success. Phase is never set to
        // Launching.
        if (launched) { launchedAt = DateTime.UtcNow; Phase = GamePhase.Idle; Running = true; Changed?.Invoke(); }
        return launched;
      }
      try
      {
        Phase = GamePhase.Launching;
        CrashDetected = false;
        LastExitCode = 0;
        Changed?.Invoke();
        Process? proc = null;
        if (AppPaths.IsMac)
        {
          // The bundle's own executable is started directly when present. Otherwise `open -n`
          // starts a new instance, and the arguments follow --args only when there are any.
          var macDir = Path.Combine(InstallPath, "Contents", "MacOS");
          var macExe = Path.Combine(InstallPath, "Contents", "MacOS", ExecutableName);
          if (File.Exists(macExe))
          {
            var psi = new ProcessStartInfo(macExe)
            {
              WorkingDirectory = macDir,
              UseShellExecute = false,
            };
            // Empty arguments are dropped on every path.
            if (extraArgs != null) foreach (var a in extraArgs) if (!string.IsNullOrEmpty(a)) psi.ArgumentList.Add(a);
            proc = Process.Start(psi);
          }
          else
          {
            var psi = new ProcessStartInfo("/usr/bin/open")
            {
              UseShellExecute = false,
            };
            psi.ArgumentList.Add("-n"); psi.ArgumentList.Add(InstallPath);
            if (extraArgs != null && extraArgs.Length > 0)
            {
              psi.ArgumentList.Add("--args");
              foreach (var a in extraArgs) if (!string.IsNullOrEmpty(a)) psi.ArgumentList.Add(a);
            }
            proc = Process.Start(psi);
          }
        }
        else
        {
          var psi = new ProcessStartInfo(Path.Combine(InstallPath, ExecutableName))
          {
            WorkingDirectory = InstallPath,
            UseShellExecute = false,
          };
          if (extraArgs != null) foreach (var a in extraArgs) if (!string.IsNullOrEmpty(a)) psi.ArgumentList.Add(a);
          proc = Process.Start(psi);
        }
        if (proc != null)
        {
          try
          {
            // Failing to subscribe to the exit event does not fail the launch. Running then clears
            // only through PollRunning.
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, _) =>
            {
              int code = 0;
              // ExitCode can throw if the process handle is no longer usable. The exit then counts
              // as code 0.
              try { code = proc.ExitCode; } catch { }
              LastExitCode = code;
              // Any non-zero exit code sets CrashDetected, and it stays set until DismissCrash or
              // the next operation or launch.
              if (code != 0) { CrashDetected = true; Log.Warn($"{game.Id}: process exited with non-zero code {code}"); }
              Running = false;
              Changed?.Invoke();
            };
          }
          catch { }
        }
        Log.Info(game.Id + ": launched");
        launchedAt = DateTime.UtcNow;
        Phase = GamePhase.Idle;
        Running = true;
        Changed?.Invoke();
        return true;
      }
      catch (Exception ex)
      {
        Log.Warn(game.Id + ": launch failed " + ex.GetType().Name);
        Failure = new GameFailure { Code = "unknown" };
        Phase = GamePhase.Failed;
        Changed?.Invoke();
        return false;
      }
    }

    public void DismissCrash()
    {
      CrashDetected = false;
      LastExitCode = 0;
      Changed?.Invoke();
    }

    internal void SimulateCrash(int exitCode = -1)
    {
      CrashDetected = true;
      LastExitCode = exitCode;
      Running = false;
      Changed?.Invoke();
    }

    /// <summary>Test seam: set observable state without any IO.</summary>
    internal void ForTestsSet(InstallKind kind, string? installed = null, string? latest = null, string installPath = "",
        GameOperation op = GameOperation.None, GamePhase phase = GamePhase.Idle, TransferProgress? progress = null, GameFailure? failure = null,
        bool running = false, string? existingPath = null, string? existingVersion = null, bool checkFailed = false,
        long latestInstall = 0, long latestDownload = 0, bool crashDetected = false, int lastExitCode = 0,
        Dictionary<string, string>? targetNotes = null)
    {
      Kind = kind; InstalledVersion = installed; LatestVersion = latest; InstallPath = installPath;
      Operation = op; Phase = phase; Progress = progress; Failure = failure; Running = running;
      ExistingCopyPath = existingPath; ExistingCopyVersion = existingVersion; CheckFailed = checkFailed;
      LatestInstallBytes = latestInstall; LatestDownloadBytes = latestDownload; CrashDetected = crashDetected; LastExitCode = lastExitCode; TargetNotes = targetNotes;
      Changed?.Invoke();
    }

    /// <summary>Re-derive Running from the process list; a fresh launch
    /// still counts as running for 20 seconds while the game starts up.
    /// Crash state is sticky until DismissCrash.</summary>
    public bool PollRunning()
    {
      // While a crash is flagged, the process list is not consulted, and Running stays false.
      if (CrashDetected) { Running = false; return false; }
      // Example: launched 5 s ago with no matching process yet, the game still counts as running.
      // After 20 s, only the process list decides.
      var now = RunningNow() || (Running && DateTime.UtcNow - launchedAt < TimeSpan.FromSeconds(20));
      if (now != Running) { Running = now; Changed?.Invoke(); }
      return now;
    }

    private bool RunningNow()
    {
      // Matching is by process name equal to the game name, so any process with that name counts.
      try { return Process.GetProcessesByName(game.Name).Length > 0; }
      catch (Exception) { return false; }
    }

    private void CheckDisk(string target, GameOperation op, bool inPlace)
    {
      try
      {
        var full = Path.GetFullPath(target);
        while (!Directory.Exists(full))
        {
          var parent = Path.GetDirectoryName(full);
          if (string.IsNullOrEmpty(parent)) break;
          full = parent;
        }
        var free = FreeSpaceProbe != null ? FreeSpaceProbe(full) : new DriveInfo(Path.GetPathRoot(full)!).AvailableFreeSpace;
        var needed = GetRequiredBytes(inPlace);
        // The failure carries only the shortfall. Example: 6.2 GB needed and 5 GB free reports 1.2
        // GB missing.
        if (free < needed) throw new DiskSpaceException(needed - free);
      }
      catch (DiskSpaceException) { throw; }
      catch (Exception) { /* unknown volume: let the write itself fail loudly */ }
    }

    /// <summary>Map any failure to the stable codes exposed to the UI.</summary>
    private static GameFailure Classify(Exception ex) => ex switch
    {
      GameRunningException => new GameFailure { Code = "game_running" },
      DiskSpaceException d => new GameFailure { Code = "disk_space", NeededBytes = d.Missing },
      InvalidDataException ide when ide.Message.Contains("signature") => new GameFailure { Code = "signature" },
      InvalidDataException ide when ide.Message.StartsWith("update_file_verify") || ide.Message.Contains("hash_mismatch") => new GameFailure { Code = "verify_failed" },
      InvalidDataException => new GameFailure { Code = "verify_failed" },
      UnauthorizedAccessException => new GameFailure { Code = "permission" },
      HttpRequestException => new GameFailure { Code = "network" },
      IOException io when io.Message.Contains("disk", StringComparison.OrdinalIgnoreCase)
          || io.Message.Contains("space", StringComparison.OrdinalIgnoreCase) => new GameFailure { Code = "disk_space" },
      OperationCanceledException => new GameFailure { Code = "network" },
      AggregateException ag when ag.InnerException != null => Classify(ag.InnerException),
      _ => new GameFailure { Code = "unknown" },
    };

    private static string Short(Exception ex)
    {
      var m = ex.Message;
      // Log lines carry at most the first 160 characters of the message.
      return m.Length > 160 ? m.Substring(0, 160) : m;
    }

    private sealed class GameRunningException : Exception { }
    private sealed class DiskSpaceException : Exception
    {
      public long Missing { get; }
      public DiskSpaceException(long m) => Missing = m;
    }

    private void StartSampler(GameOperation op)
    {
      var token = cts!.Token;
      var snapshot = engine;
      sampler = Task.Run(async () =>
      {
        long lastBytes = 0;
        var lastTime = Stopwatch.GetTimestamp();
        double speed = 0;
        // The loop ends on its own once the engine field no longer points at the engine it started
        // with. Finish and the failure handlers clear the field, so StopSampler has nothing to do. A
        // new operation also ends the previous sampler, because it installs a new engine.
        while (!token.IsCancellationRequested && ReferenceEquals(engine, snapshot))
        {
          try { await Task.Delay(250, token); } catch (OperationCanceledException) { break; }
          var st = snapshot!.State;
          var bytes = st.Downloaded;
          var now = Stopwatch.GetTimestamp();
          var dt = (now - lastTime) / (double)Stopwatch.Frequency;
          // Samples closer than 50 ms apart, or taken outside the download stage, leave the speed
          // and baseline untouched. This stops a tiny interval from producing a huge instantaneous
          // rate.
          if (dt > 0.05 && st.Stage == UpdateEngine.Stage.Downloading)
          {
            var inst = Math.Max(0, (bytes - lastBytes) / dt);
            // Light EMA so the speed/ETA don't jitter on every quantum.
            speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
            lastBytes = bytes;
            lastTime = now;
          }
          // While paused, the published speed is zero, so no ETA is shown. The smoothed value is
          // also reset, so the next sample starts fresh.
          if (st.Paused) speed = 0;
          Publish(speed);
        }
      });
    }

    private void StopSampler() { /* the sampler loop ends on its own once the engine changes */ }

    private void Publish(double? speedOverride = null)
    {
      var snapshot = engine;
      if (snapshot == null) return;
      var st = snapshot.State;
      var p = st.Stage switch
      {
        UpdateEngine.Stage.Checking => GamePhase.Checking,
        UpdateEngine.Stage.Planning => Phase == GamePhase.Verifying ? GamePhase.Verifying : GamePhase.Preparing,
        UpdateEngine.Stage.Downloading => GamePhase.Downloading,
        UpdateEngine.Stage.Assembling => GamePhase.Assembling,
        UpdateEngine.Stage.Verifying => GamePhase.Verifying,
        UpdateEngine.Stage.Ready or UpdateEngine.Stage.Committing => GamePhase.Finalizing,
        _ => Phase,
      };
      // Publish runs after a failure too, so the derived phase must never overwrite Failed.
      if (Phase != GamePhase.Failed) Phase = p; // keep the typed failure visible
      // Without an explicit speed, the last published speed is reused, so Pause and Resume do not
      // reset the display to zero.
      var speed = speedOverride ?? Progress?.Speed ?? 0;
      var downloaded = st.Downloaded;
      var total = st.DownloadTotal;
      // Fraction is per phase: download bytes while downloading, step
      // progress while verifying, a full bar while assembling/finalizing.
      var fraction = p switch
      {
        GamePhase.Downloading => total > 0 ? Math.Min(1.0, downloaded / (double)total) : 0,
        GamePhase.Verifying => st.StepTotal > 0 ? Math.Min(1.0, st.StepDone / (double)st.StepTotal) : 0,
        GamePhase.Assembling or GamePhase.Finalizing => 1.0,
        _ => 0,
      };
      // An ETA only exists while downloading, with more than 1 byte/s and bytes still left.
      // Example: total 1,000 MB, downloaded 400 MB, speed 20 MB/s gives an ETA of 30 s.
      TimeSpan? eta = speed > 1 && total > downloaded && p == GamePhase.Downloading
          ? TimeSpan.FromSeconds((total - downloaded) / speed) : null;
      Progress = new TransferProgress
      {
        Operation = Operation, Phase = p, Downloaded = downloaded, Total = total,
        Speed = speed, Eta = eta, Paused = st.Paused, Fraction = fraction,
        InstallBytes = st.InstallBytes, ReusedBytes = st.ReusedBytes,
      };
      Changed?.Invoke();
    }
}
