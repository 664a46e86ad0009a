using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Talrarix.Launcher.Updater;

namespace Talrarix.Launcher.SelfUpdate;

// The launcher's own update.
//
// A newer build is staged and verified while the launcher keeps running, so a
// slow or bad download costs nothing. The file swap itself is handed to a
// helper script that waits for this process to exit, and the new build then
// reports itself healthy through a flag file.
public sealed class LauncherUpdater
{
	public sealed class Options
	{
		public required LauncherInstall Install;
		public required string CurrentVersion;
		public required string StateFolder;
		public string BaseUrl = "https://updates.example/dl/";
		public string Channel = "stable";
		/// <summary>
		/// The default modulus also selects the pinned trusted key set in NewEngine; any other
		/// value is trusted on its own.
		/// </summary>
		public string ModulusBase64 = "2QkylcXsFwvnzYfivKjmZ1BxdkwHkIK12RYuJZtImSTCBVEz+fTQZLTpCCkAx6MOnm7S434u/1V0Tn0U9DQQWXDXAI0WYV+iMw6g3SHnefO0hvGGl4q2OdIG0ut3FUxUtz5WXByGYE7v5aTe6kmRSJeOurZ6b5uC6Q23rDuASscNe0dleQntQSC+2HgLKdFTodzRBjyhQ+wwRXRLzUDi/6Nr4xqlcSCrRpOxTS6Q1AelQJXtdNubWBUe8orxUPeFsQzHM87aXtxJe9y5IVWPvtYNXOp6b2bXmfkyR+3P+gVBgZ+0erw98NBSJqEkc0w70HNj9rOGUGZlWUHRcnwcsw==";
		public IReadOnlyList<string> TrustedKeysModulusBase64;
		public HttpMessageHandler Handler;
		public Func<bool> GameBusy = () => false;
		public Func<bool> GameRunning = () => false;
		public Func<long> BytesPerSecondLimit;
		public Func<string, bool> VerifyBundle;
		public bool DeferDownloadUntilConfirmed;
		public Func<DateTime> Now = () => DateTime.UtcNow;
		public TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(10);
		public TimeSpan CheckInterval = TimeSpan.FromHours(4);
		public TimeSpan RetryDelay = TimeSpan.FromMinutes(30);
		public TimeSpan BusyRetryDelay = TimeSpan.FromMinutes(2);
		public TimeSpan BusyPollInterval = TimeSpan.FromSeconds(1);
		public string[] LaunchArgs = [];
		public int ExitWaitSeconds = 60;
		public int HealthWaitSeconds = 45;
		public string LaunchCommand;
		public Func<string, string, bool> Spawn;
	}

	private readonly Options o;
	private readonly SelfUpdatePaths paths;
	private UpdateEngine engine;
	private readonly object sync = new object();
	private CancellationTokenSource downloadCts;

	public SelfUpdateState State { get; private set; }

	public string CurrentVersion { get { return o.CurrentVersion; } }

	public string AvailableVersion { get; private set; }

	public string ReadyVersion { get; private set; }

	public IReadOnlyDictionary<string, string> AvailableNotes { get; private set; }

	public string LastError { get; private set; }

	public DateTime NextCheckUtc { get; private set; }

	public event Action Changed;

	public event Action ProgressChanged;

	public LauncherInstall Install { get { return o.Install; } }

	public SelfUpdatePaths Paths { get { return paths; } }

	public string DownloadPage { get { return "https://updates.example/telecharger"; } }

	public long DownloadedBytes { get { if (engine != null) return engine.State.Downloaded; return 0L; } }

	public long DownloadTotalBytes { get { if (engine != null) return engine.State.DownloadTotal; return 0L; } }

	public static bool CodesignOk(string bundle)
	{
		try
		{
			// Without the codesign tool, as off macOS, the bundle is accepted as it stands.
			if (!File.Exists("/usr/bin/codesign")) { return true; }
			using Process process = Process.Start(new ProcessStartInfo("/usr/bin/codesign") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, ArgumentList = { "--verify", "--deep", "--strict", bundle } });
			if (process == null) { return false; }
			// Stderr is drained so a full pipe cannot block the tool; the wait is capped at 120 s.
			process.StandardError.ReadToEnd();
			return process.WaitForExit(120000) && process.ExitCode == 0;
		}
		catch (Exception) { return false; }
	}

	public bool RestartAllowed
	{
		get { return State == SelfUpdateState.Ready && !o.GameBusy() && !o.GameRunning(); }
	}

	public bool UpdateAllowed
	{
		get
		{
			// State is read once, so both comparisons see the same value.
			SelfUpdateState state = State;
			return (state == SelfUpdateState.UpdateAvailable || state == SelfUpdateState.Ready) && !o.GameBusy() && !o.GameRunning() && o.Install.CanAutoUpdate;
		}
	}

	public LauncherUpdater(Options options)
	{
		o = options;
		paths = new SelfUpdatePaths(o.StateFolder);
		NextCheckUtc = o.Now() + o.FirstCheckDelay;
	}

	public string ResolveNotes(string language, string defaultNote)
	{
		//  A localized note beats the caller's default: the exact language,
		//  then its two-letter base, then the wildcard, French and English.

		if (AvailableNotes != null && AvailableNotes.Count > 0)
		{
			// A null language is treated as French; "pt-BR" is tried as "pt-br", then "pt".
			string wanted = (language ?? "fr").Trim().ToLowerInvariant();
			string baseCode = wanted.Length >= 2 ? wanted.Substring(0, 2) : wanted;
			foreach (string candidate in new string[] { wanted, baseCode, "*", "fr", "en" })
			{
				if (AvailableNotes.TryGetValue(candidate, out string note) && !string.IsNullOrWhiteSpace(note)) { return note.Trim(); }
			}
		}

		return defaultNote;
	}

	//  ---------------------------------------------------------------------
	//  State.

	private void Set(SelfUpdateState s)
	{
		State = s;
		Changed?.Invoke();
	}

	//  ---------------------------------------------------------------------
	//  Inspection.

	//
	//  Called once at startup: puts back in Ready a package that was staged
	//  and not yet applied. The work of the previous session is not thrown
	//  away across a restart.

	public void Initialize()
	{
		if (LoadStaged() is StagedUpdate staged)
		{
			// Restoring Ready lets TryApplyAtStartup apply a build staged in the previous session.
			ReadyVersion = AvailableVersion = staged.Version;
			AvailableNotes = staged.Notes != null && staged.Notes.Count > 0 ? new Dictionary<string, string>(staged.Notes, StringComparer.OrdinalIgnoreCase) : null;
			Set(SelfUpdateState.Ready);
		}
	}

	//
	//  Applies a staged package now, if there is one and nothing is running.
	//  Returns true when the helper has been handed over, in which case the
	//  caller returns from Main and lets the process die so its DLLs release.

	public bool TryApplyAtStartup()
	{
		return State == SelfUpdateState.Ready && TryApply(Environment.ProcessId);
	}

	//  ---------------------------------------------------------------------
	//  Automatic loop.

	//
	//  One step of the loop the host calls periodically: decides whether now
	//  is the moment to look for something or to keep waiting.

	public async Task TickAsync(CancellationToken cancel = default)
	{
		// Nothing happens before NextCheckUtc, which the constructor sets to start time plus
		// FirstCheckDelay.
		if (o.Now() < NextCheckUtc) { return; }
		switch (State)
		{
			case SelfUpdateState.Checking:
			case SelfUpdateState.Downloading:
			case SelfUpdateState.Applying:
				return;
		}

		await CheckNowAsync(cancel);
	}

	//
	//  Looks for a newer build and stages it. Never applies: the swap is a
	//  separate decision, taken when nothing is running.

	public async Task CheckNowAsync(CancellationToken cancel = default)
	{
		// The state test and the claim of Checking happen under one lock, so of two concurrent
		// callers only one goes on. Changed is raised outside the lock.
		SelfUpdateState previous;
		lock (sync)
		{
			switch (State)
			{
				case SelfUpdateState.Checking:
				case SelfUpdateState.Downloading:
				case SelfUpdateState.Applying:
					return;
			}

			// LoadStaged may discard an unusable package and drop Ready to Idle, in which case the
			// check goes ahead.
			if (State == SelfUpdateState.Ready && LoadStaged() != null)
			{
				//  Already staged: a second check would download nothing and
				//  only churn the state machine back and forth.
				return;
			}

			//  While the game is busy the moment of looking is put off a couple of
			//  minutes, so the first seconds of a game start are not spent on a
			//  manifest fetch.
			if (o.GameBusy())
			{
				NextCheckUtc = o.Now() + o.BusyRetryDelay;
				return;
			}

			// The previous state is restored on cancellation, so a check started from Ready or
			// UpdateAvailable returns there instead of Idle.
			previous = State;
			State = SelfUpdateState.Checking;
		}
		Changed?.Invoke();
		try
		{
			engine = NewEngine();
			bool found = await engine.CheckAsync(cancel);
			string target = engine.State.TargetVersion;
			LastError = null;

			// A feed version equal to or older than the running one counts as nothing found.
			if (!found || !VersionCompare.IsNewer(target, o.CurrentVersion))
			{
				AvailableVersion = null;
				engine = null;
				NextCheckUtc = o.Now() + o.CheckInterval;
				Set(SelfUpdateState.Idle);
				return;
			}

			//  A version that already failed to apply is not offered again:
			//  starting it over would loop forever.
			FailedRecord failed = SelfUpdatePaths.Read<FailedRecord>(paths.Failed);
			if (failed != null && failed.Version == target)
			{
				Log.Info($"self-update: {target} failed on this machine before ({failed.Reason}): not tried again");
				engine = null;
				NextCheckUtc = o.Now() + o.CheckInterval;
				Set(SelfUpdateState.Idle);
				return;
			}

			//  A newer build than the one that failed: the record is out of date.
			if (failed != null)
			{
				// Deletion is best effort; a leftover record names an older version and no longer
				// matches.
				try { File.Delete(paths.Failed); } catch (Exception) { }
			}

			AvailableVersion = target;
			AvailableNotes = engine.State.TargetNotes.Count > 0 ? new Dictionary<string, string>(engine.State.TargetNotes, StringComparer.OrdinalIgnoreCase) : null;

			if (!o.Install.CanAutoUpdate)
			{
				//  Never touch files of an install that cannot replace itself.
				Log.Info($"self-update: {target} is available, this install cannot replace itself ({o.Install.UnsupportedReason})");
				NextCheckUtc = o.Now() + o.CheckInterval;
				Set(SelfUpdateState.Unavailable);
				return;
			}

			if (o.DeferDownloadUntilConfirmed)
			{
				//  Nothing is staged until the user confirms: no bytes move
				//  before consent.

				NextCheckUtc = o.Now() + o.CheckInterval;
				Log.Info("self-update: " + target + " is available, awaiting user confirmation in popup");
				Set(SelfUpdateState.UpdateAvailable);
				return;
			}

			await StageAsync(engine, target, cancel);
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			engine = null;
			Set(previous == SelfUpdateState.Checking ? SelfUpdateState.Idle : previous);
		}
		catch (Exception e)
		{
			// The message is cut to 140 characters, so a long server error stays short in the UI
			// and the log.
			LastError = e.GetType().Name + " " + (e.Message.Length > 140 ? e.Message.Substring(0, 140) : e.Message);
			Log.Warn("self-update: " + LastError);
			engine = null;
			NextCheckUtc = o.Now() + o.RetryDelay;
			// An available version on an install that cannot replace itself stays Unavailable, so
			// the UI still shows it.
			Set(AvailableVersion != null && !o.Install.CanAutoUpdate ? SelfUpdateState.Unavailable : SelfUpdateState.Idle);
		}
	}

	//  ---------------------------------------------------------------------
	//  Confirmed update.

	//
	//  The "Update" button: the user has seen the version and the changelog
	//  and accepted. Staging and swapping are chained here; nothing is applied
	//  while a game is busy or running.

	public async Task<bool> ConfirmAndApplyAsync(int pid, CancellationToken cancel = default)
	{
		if (o.GameBusy() || o.GameRunning() || !o.Install.CanAutoUpdate) { return false; }

		// A package already staged skips the check and download and goes straight to the handover.
		if (State == SelfUpdateState.Ready && LoadStaged() != null) { return TryApply(pid); }

		if (State != SelfUpdateState.UpdateAvailable) { return false; }

		LastError = null;
		try
		{
			UpdateEngine working = engine;
			string target = AvailableVersion;

			// The engine from the last check is reused when present; otherwise, after a restart or
			// an error, the feed is checked again first.
			if (working == null || string.IsNullOrEmpty(target))
			{
				working = engine = NewEngine();
				bool found = await working.CheckAsync(cancel);
				target = working.State.TargetVersion;
				if (!found || !VersionCompare.IsNewer(target, o.CurrentVersion))
				{
					AvailableVersion = null;
					engine = null;
					Set(SelfUpdateState.Idle);
					return false;
				}

				AvailableVersion = target;
				if (working.State.TargetNotes.Count > 0) { AvailableNotes = new Dictionary<string, string>(working.State.TargetNotes, StringComparer.OrdinalIgnoreCase); }
			}

			await StageAsync(working, target, cancel);
			return TryApply(pid);
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			engine = null;
			// A cancelled or failed confirm leaves the offer open as long as a version is known.
			Set(AvailableVersion != null ? SelfUpdateState.UpdateAvailable : SelfUpdateState.Idle);
			return false;
		}
		catch (Exception e)
		{
			LastError = e.GetType().Name + " " + (e.Message.Length > 140 ? e.Message.Substring(0, 140) : e.Message);
			Log.Warn("self-update confirm: " + LastError);
			engine = null;
			Set(AvailableVersion != null ? SelfUpdateState.UpdateAvailable : SelfUpdateState.Idle);
			return false;
		}
	}

	private async Task StageAsync(UpdateEngine e, string version, CancellationToken cancel)
	{
		Set(SelfUpdateState.Downloading);

		// The linked source lets downloadCts cancel the download without cancelling the caller's
		// token.
		downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancel);

		//  The watcher pauses the engine while the game is busy, resumes it
		//  afterwards, and reports progress whenever it moves.

		CancellationTokenSource done = new CancellationTokenSource();
		Task watcher = Task.Run(async () =>
		{
			bool paused = false;
			long lastBytes = -1L;
			UpdateEngine.Stage lastStage = e.State.Stage;
			while (!done.IsCancellationRequested)
			{
				bool busy = o.GameBusy();
				if (busy && !paused) { e.Pause(); paused = true; }
				else if (!busy && paused) { e.Resume(); paused = false; }

				long bytes = e.State.Downloaded;
				UpdateEngine.Stage stage = e.State.Stage;
				if (bytes != lastBytes || stage != lastStage)
				{
					lastBytes = bytes;
					lastStage = stage;
					ProgressChanged?.Invoke();
				}

				// The poll interval is clamped to 25..150 ms: a configured 1 s polls every 150 ms,
				// and zero polls every 25 ms.
				try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(150, Math.Max(25, o.BusyPollInterval.TotalMilliseconds))), done.Token); }
				catch (OperationCanceledException) { break; }
			}

			// A download that ends while paused is resumed here, so the engine is never left
			// paused after staging.
			if (paused) { e.Resume(); }
		});

		// The engine runs on a pool thread under the linked token; the finally always stops the
		// watcher and awaits it, so a paused engine is resumed before any exception leaves, and
		// releases both sources, so no registration stays on the caller's token.
		try { await Task.Run(() => e.PrepareAsync(downloadCts.Token), downloadCts.Token); }
		finally
		{
			done.Cancel();
			await watcher;
			done.Dispose();
			downloadCts.Dispose();
		}

		string stagedPath = e.StagedInstallPath;
		if (!Directory.Exists(stagedPath)) { throw new InvalidDataException("self_update_stage_missing"); }

		//  The host may verify the staged bundle further, such as its code
		//  signature on macOS.
		if (o.VerifyBundle != null && !o.VerifyBundle(stagedPath)) { throw new InvalidDataException("self_update_bundle_signature_invalid"); }

		// The record is written only after the directory exists and passes verification, so a
		// crash partway through leaves nothing marked Ready.
		SelfUpdatePaths.Write(paths.Staged, new StagedUpdate
		{
			Version = version,
			FromVersion = o.CurrentVersion,
			ChannelPlatform = o.Install.ChannelPlatform,
			StagedPath = stagedPath,
			StagingRoot = e.StagingFolder,
			PendingManifest = e.PendingManifestPath,
			InstalledManifest = e.InstalledManifestPath,
			Notes = AvailableNotes != null && AvailableNotes.Count > 0 ? new Dictionary<string, string>(AvailableNotes) : null,
			CreatedUtc = o.Now()
		});

		ReadyVersion = version;
		NextCheckUtc = o.Now() + o.CheckInterval;
		// Sizes use integer division; under 1 MB shows as 0 MB.
		Log.Info($"self-update: {version} staged, ready on restart ({e.State.Downloaded / 1024 / 1024} MB downloaded, {e.State.ReusedBytes / 1024 / 1024} MB reused)");
		Set(SelfUpdateState.Ready);
	}

	//
	//  The engine for the launcher's own files, seeded from the existing
	//  install directory where there is one.

	private UpdateEngine NewEngine()
	{
		// Seeding from the current install applies only when the install is not Supported but its
		// root exists, so unchanged files can be reused rather than downloaded again.
		bool seed = !o.Install.Supported && o.Install.InstallRoot != null && Directory.Exists(o.Install.InstallRoot);

		return new UpdateEngine(
				new UpdateEngine.Options
				{
					BaseUrl = o.BaseUrl,
					Channel = o.Channel,
					Platform = o.Install.Platform,
					ChannelPlatform = o.Install.ChannelPlatform,
					CurrentVersion = o.CurrentVersion,
					InstallRoot = o.Install.EffectiveInstallRoot ?? "",
					StateFolder = o.StateFolder,
					StagingRoot = o.Install.EffectiveInstallRoot != null ? o.Install.EffectiveStagingRoot : null,
					SeedRoot = seed ? o.Install.InstallRoot : null,
					SeedVersion = seed ? o.CurrentVersion : null,
					PublicKeyModulusBase64 = o.ModulusBase64,
					TrustedKeysModulusBase64 = o.TrustedKeysModulusBase64 ?? (o.ModulusBase64 == "2QkylcXsFwvnzYfivKjmZ1BxdkwHkIK12RYuJZtImSTCBVEz+fTQZLTpCCkAx6MOnm7S434u/1V0Tn0U9DQQWXDXAI0WYV+iMw6g3SHnefO0hvGGl4q2OdIG0ut3FUxUtz5WXByGYE7v5aTe6kmRSJeOurZ6b5uC6Q23rDuASscNe0dleQntQSC+2HgLKdFTodzRBjyhQ+wwRXRLzUDi/6Nr4xqlcSCrRpOxTS6Q1AelQJXtdNubWBUe8orxUPeFsQzHM87aXtxJe9y5IVWPvtYNXOp6b2bXmfkyR+3P+gVBgZ+0erw98NBSJqEkc0w70HNj9rOGUGZlWUHRcnwcsw==" ? UpdaterKeys.TrustedModuliBase64 : new[] { o.ModulusBase64 }),//  Custom keys bypass the pinned set.
					Handler = o.Handler,
					BytesPerSecondLimit = o.BytesPerSecondLimit,
					Parallel = 3
				}
			);
	}

	//  ---------------------------------------------------------------------
	//  Staging.

	//
	//  Returns the staged package when there is one that still applies to this
	//  install, discarding one that does not: not newer than the running
	//  version, for another channel-platform, whose directory is gone, or that
	//  already failed.

	public StagedUpdate LoadStaged()
	{
		StagedUpdate staged = SelfUpdatePaths.Read<StagedUpdate>(paths.Staged);
		if (staged == null) { return null; }

		SwapRecord swap = SelfUpdatePaths.Read<SwapRecord>(paths.Swap);
		// After a completed swap the running version equals the staged one; the stale record is
		// dropped without deleting anything.
		if (swap != null && swap.To == o.CurrentVersion && staged.Version == o.CurrentVersion) { return null; }   //  The swap already ran.

		FailedRecord failed = SelfUpdatePaths.Read<FailedRecord>(paths.Failed);

		bool usable = VersionCompare.IsNewer(staged.Version, o.CurrentVersion)
					  && staged.ChannelPlatform == o.Install.ChannelPlatform
					  && Directory.Exists(staged.StagedPath)
					  && (failed == null || failed.Version != staged.Version);

		if (usable) { return staged; }

		Discard(staged);
		return null;
	}

	private void Discard(StagedUpdate s)
	{
		// The staging root is checked for non-empty first, since an empty path passed to the
		// delete would throw and leave the rest of the cleanup to the later steps.
		try { if (s.StagingRoot.Length > 0 && Directory.Exists(s.StagingRoot)) { Directory.Delete(s.StagingRoot, true); } }
		catch (Exception) { }

		try { File.Delete(paths.Staged); } catch (Exception) { }

		try { if (s.PendingManifest.Length > 0) { File.Delete(s.PendingManifest); } } catch (Exception) { }

		// Only a Ready state is reset; discarding during Checking or Downloading leaves that state
		// alone.
		if (State == SelfUpdateState.Ready)
		{
			ReadyVersion = null;
			Set(SelfUpdateState.Idle);
		}
	}

	//  ---------------------------------------------------------------------
	//  Applying.

	//
	//  Hands the swap over to a helper and returns. The caller is expected to
	//  exit as soon as this returns true: the helper waits for this process to
	//  be gone before it touches a file.

	public bool TryApply(int pid)
	{
		if (State != SelfUpdateState.Ready || o.GameBusy() || o.GameRunning() || !o.Install.CanAutoUpdate) { return false; }

		StagedUpdate staged = LoadStaged();
		if (staged == null) { return false; }

		try
		{
			string flag = paths.HealthFlag(staged.Version);
			ApplyPlan plan = new ApplyPlan
			{
				Platform = o.Install.Platform,
				Pid = pid,
				InstallRoot = o.Install.EffectiveInstallRoot,
				StagedPath = staged.StagedPath,
				StagingRoot = staged.StagingRoot,
				PendingManifest = staged.PendingManifest,
				InstalledManifest = staged.InstalledManifest,
				FromVersion = o.CurrentVersion,
				ToVersion = staged.Version,
				Flag = flag,
				SwapFile = paths.Swap,
				StagedFile = paths.Staged,
				FailedFile = paths.Failed,
				LogFile = paths.Log,
				LaunchArgs = o.LaunchArgs,
				ExitWaitSeconds = o.ExitWaitSeconds,
				HealthWaitSeconds = o.HealthWaitSeconds,
				LaunchCommand = o.LaunchCommand
			};

			Directory.CreateDirectory(paths.Folder);
			// An old flag for this version would make the helper count the new build as healthy
			// before it ran.
			try { File.Delete(flag); } catch (Exception) { }

			//  The record is written before the helper exists: a helper killed
			//  before moving anything leaves a staged build to retry, while a
			//  record with no staged build is ignored on the next start.
			SelfUpdatePaths.Write(paths.Swap, new SwapRecord { From = o.CurrentVersion, To = staged.Version, Flag = flag, StartedUtc = o.Now() });

			string script = paths.Script(o.Install.Platform);
			File.WriteAllText(script, o.Install.Platform == "windows" ? SelfUpdateScripts.Windows(plan) : SelfUpdateScripts.Mac(plan));

			// A Spawn supplied by the host replaces the platform launcher. On failure the swap
			// record is removed so the next start does not expect a health flag.
			if (!(o.Spawn != null ? o.Spawn(o.Install.Platform, script) : SelfUpdateScripts.Spawn(o.Install.Platform, script)))
			{
				try { File.Delete(paths.Swap); } catch (Exception) { }
				return false;
			}

			Log.Info($"self-update: handing over to the helper ({o.CurrentVersion} -> {staged.Version})");
			// Applying blocks further checks in TickAsync and CheckNowAsync until the process
			// exits.
			Set(SelfUpdateState.Applying);
			return true;
		}
		catch (Exception e)
		{
			Log.Warn("self-update: cannot start the swap: " + e.GetType().Name + " " + e.Message);
			try { File.Delete(paths.Swap); } catch (Exception) { }
			return false;
		}
	}

	//  ---------------------------------------------------------------------
	//  Health.

	//
	//  Called from the new build once it has started properly. It creates the
	//  flag the helper is waiting for: a build that never writes it within the
	//  watch period is rolled back.

	public bool MarkHealthy()
	{
		try
		{
			SwapRecord swap = SelfUpdatePaths.Read<SwapRecord>(paths.Swap);
			//  The flag is named after the version: a leftover from an earlier
			//  attempt under another name is never counted as this one.
			if (swap == null || swap.To != o.CurrentVersion || swap.Flag.Length == 0)
			{
				return false;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(swap.Flag));
			File.WriteAllText(swap.Flag, o.Now().ToString("O"));
			Log.Info("self-update: " + o.CurrentVersion + " reported healthy");
			return true;
		}
		catch (Exception e)
		{
			Log.Warn("self-update: health flag not written: " + e.GetType().Name);
			return false;
		}
	}

	public bool OwesHealthFlag
	{
		get
		{
			SwapRecord swap = SelfUpdatePaths.Read<SwapRecord>(paths.Swap);
			// True while this build was swapped in and the helper is still waiting for its flag.
			return swap != null && swap.To == o.CurrentVersion && !File.Exists(swap.Flag);
		}
	}


	internal void ForTestsSet(SelfUpdateState state, string version = null, Dictionary<string, string> notes = null)
	{
		AvailableVersion = version;
		ReadyVersion = (state == SelfUpdateState.Ready ? version : null);
		AvailableNotes = notes != null ? new Dictionary<string, string>(notes, StringComparer.OrdinalIgnoreCase) : null;
		LastError = null;
		Set(state);
	}
}
