using System;
using System.Collections.Generic;
using System.IO;

namespace Talrarix.Launcher.SelfUpdate;

// The files one install of the launcher keeps about its own update, stored as
// plain JSON in its state folder.

public sealed class StagedUpdate
{
	public string Version { get; set; } = "";

	public string FromVersion { get; set; } = "";

	public string ChannelPlatform { get; set; } = "";

	public string StagedPath { get; set; } = "";

	public string StagingRoot { get; set; } = "";

	public string PendingManifest { get; set; } = "";

	public string InstalledManifest { get; set; } = "";

	public Dictionary<string, string> Notes { get; set; }

	public DateTime CreatedUtc { get; set; }
}

//
//  What the helper is about to do, written before it runs.

public sealed class SwapRecord
{
	public string From { get; set; } = "";

	public string To { get; set; } = "";

	public string Flag { get; set; } = "";

	public DateTime StartedUtc { get; set; }
}

//
//  A version that was applied and rolled back. It is kept so the same build
//  is not offered again, and so the failure can be read.

public sealed class FailedRecord
{
	public string Version { get; set; } = "";

	public string Reason { get; set; } = "";

	public string Utc { get; set; } = "";
}

public sealed class SelfUpdatePaths
{
	public string Folder { get; }

	public SelfUpdatePaths(string folder)
	{
		Folder = folder;
	}

	public string Staged
	{
		get { return Path.Combine(Folder, "staged.json"); }
	}

	public string Swap
	{
		get { return Path.Combine(Folder, "swap.json"); }
	}

	public string Failed
	{
		get { return Path.Combine(Folder, "failed.json"); }
	}

	public string Log
	{
		get { return Path.Combine(Folder, "selfupdate.log"); }
	}

	//  The script lives in the state folder rather than in the install
	//  directory, which is replaced during the swap.

	public string Script(string os) { return Path.Combine(Folder, os == "windows" ? "apply-update.cmd" : "apply-update.sh"); }

	/// <summary>
	/// The version is part of the file name, so flags from different attempts never collide.
	/// </summary>
	public string HealthFlag(string version) {return Path.Combine(Folder, "healthy-" + version + ".flag");}

	public static T Read<T>(string path) where T : class
	{
		try
		{
			if (!File.Exists(path)) { return null; }
			// An unreadable or corrupt file reads as null, the same as a missing one, so every
			// caller treats it as absent.
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
		}
		catch (Exception) { return null; }
	}

	public static void Write(string path, object value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));

		//  Write-and-rename: a half-written record is never left in place.
		string tempPath = path + ".tmp";
		File.WriteAllText(tempPath, Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented));
		// Overwrite is on so an existing record is replaced in one move.
		File.Move(tempPath, path, true);
	}
}

//  ---------------------------------------------------------------------------
//  The helper's script.

//
//  What the generated script needs to know. Everything it has to find is
//  passed in, because at the time it runs the launcher has exited.

public sealed class ApplyPlan
{
	public string Platform { get; init; } = "mac";

	public int Pid { get; init; }

	public string InstallRoot { get; init; } = "";   //  win: the directory holding the .exe; mac: the .app bundle.

	public string StagedPath { get; init; } = "";   //  What replaces InstallRoot.

	public string StagingRoot { get; init; } = "";

	public string PendingManifest { get; init; } = "";

	public string InstalledManifest { get; init; } = "";

	public string FromVersion { get; init; } = "";

	public string ToVersion { get; init; } = "";

	public string Flag { get; init; } = "";

	public string SwapFile { get; init; } = "";

	public string StagedFile { get; init; } = "";

	public string FailedFile { get; init; } = "";

	public string LogFile { get; init; } = "";

	/// <summary>
	/// Only the Windows script uses this name; the default applies unless it is overridden.
	/// </summary>
	public string ExecutableName { get; init; } = LauncherInstall.ExecutableWindows;

	public string[] LaunchArgs { get; init; } = [];

	public int ExitWaitSeconds { get; init; } = 60;

	public int HealthWaitSeconds { get; init; } = 45;

	/// <summary>
	/// Null leaves the relaunch to the script's own default.
	/// </summary>
	public string LaunchCommand { get; init; }
}
