using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Talrarix.Launcher.SelfUpdate;

/// <summary>Where the running launcher lives and whether it can update itself.</summary>
public sealed class LauncherInstall
{
    public const string ExecutableWindows = "TalrarixGames.exe";

    public string Platform { get; init; } = "mac";       // windows | mac
    public string ChannelPlatform { get; init; } = "launcher-mac";

    /// <summary>Absolute launcher root: the .app bundle itself on macOS.</summary>
    public string? InstallRoot { get; init; }

    public string? ExecutablePath { get; init; }

    /// <summary>Why self-update is refused. Unsupported launchers stay playable
    /// on the current version: the app must never block downloading the GAME.</summary>
    public string? UnsupportedReason { get; init; }

    /// <summary>A writable install the app could switch to on its own
    /// (a translocated macOS launcher is moved to /Applications, then
    /// updated there). Non-null only when this build is not the updatable one.</summary>
    public string? FallbackInstallRoot { get; init; }

    public bool Supported => UnsupportedReason is null;

    /// <summary>Updatable right now, either where it is or at the fallback install
    /// location the app switches to on launch.</summary>
    public bool CanAutoUpdate => Supported || FallbackInstallRoot is not null;

    /// <summary>The install root the self-update actually applies to.</summary>
    public string? EffectiveInstallRoot => Supported ? InstallRoot : FallbackInstallRoot;

    /// <summary>
    /// Builds a hidden folder next to the install root, using the root's own separator. For example
    /// "/Applications/X.app" gives "/Applications/.talrarix-launcher-update", and a root with no
    /// parent gives "/.talrarix-launcher-update".
    /// </summary>
    private static string SiblingUpdateDir(string root)
    {
        string trimmed = root.TrimEnd('/', '\\');
        int slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        char sep = slash >= 0 ? trimmed[slash] : Path.DirectorySeparatorChar;
        string parent = slash > 0 ? trimmed.Substring(0, slash) : "";
        return parent + sep + ".talrarix-launcher-update";
    }

    public string? StagingRoot => InstallRoot is null ? null : SiblingUpdateDir(InstallRoot);
    public string? EffectiveStagingRoot => EffectiveInstallRoot is null ? null : SiblingUpdateDir(EffectiveInstallRoot);

    /// <summary>
    /// Each parameter can be injected for tests. When null, the running process, OS and
    /// architecture are used. Only the first failing check sets the reason.
    /// </summary>
    public static LauncherInstall Detect(
        string? processPath = null,
        string? os = null,
        Architecture? arch = null,
        Func<string, bool>? writable = null)
    {
        processPath ??= Environment.ProcessPath ?? "";
        os ??= AppPaths.PlatformId;
        arch ??= RuntimeInformation.ProcessArchitecture;
        writable ??= IsWritable;

        // Arm64 Macs use launcher-mac, and every other Mac architecture uses launcher-mac-x64.
        string channel = os == "windows" ? "launcher-windows"
            : arch == Architecture.Arm64 ? "launcher-mac" : "launcher-mac-x64";

        string? root;
        if (os == "mac")
        {
            const string marker = ".app/Contents/MacOS/";
            int m = processPath.LastIndexOf(marker, StringComparison.Ordinal);
            if (m < 0)
                return Make(null, "not_packaged");
            // Keeps everything up to and including ".app", so the root is the bundle. Using
            // LastIndexOf picks the innermost bundle when bundles are nested.
            root = processPath.Substring(0, m + ".app".Length);

            if (root.Contains("/AppTranslocation/", StringComparison.Ordinal))
                return Make(root, "translocated");
        }
        else
        {
            int m = processPath.LastIndexOfAny(new[] { '\\', '/' });
            // The executable must sit in a folder with a non-empty path and carry the expected
            // name, compared case-insensitively. Otherwise the launcher is treated as not
            // packaged.
            if (m <= 0 || !string.Equals(processPath.Substring(m + 1), ExecutableWindows, StringComparison.OrdinalIgnoreCase))
                return Make(null, "not_packaged");
            root = processPath.Substring(0, m);

            // The batch helper re-expands the target path, so a
            // percent expansion can change where the swap really touches disk.
            if (root.Contains('%') || root.Contains('!'))
                return Make(root, "unsafe_path");
        }

        // The swap renames the install folder in its parent, so the parent must be writable.
        string trimmed = root!.TrimEnd('/', '\\');
        int slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        string parent = slash > 0 ? trimmed.Substring(0, slash) : "";
        // A root directly under the filesystem root has an empty parent and is reported as
        // not_writable.
        if (parent.Length == 0 || !writable(parent))
            return Make(root, "not_writable");

        return Make(root, null);

        LauncherInstall Make(string? r, string? reason)
        {
            // A translocated (or read-only) macOS launcher keeps playing, and
            // self-updates once it has moved itself to /Applications.
            string? fallback = null;
            // The fallback applies only on macOS, when the launcher is translocated or in an
            // unwritable location, not already at the /Applications path, and /Applications is
            // writable.
            if (os == "mac" && r is not null && reason is "translocated" or "not_writable"
                && !string.Equals(r.TrimEnd('/'), "/Applications/TALRARIX GAMES.app", StringComparison.Ordinal)
                && writable("/Applications"))
                fallback = "/Applications/TALRARIX GAMES.app";

            return new LauncherInstall
            {
                Platform = os,
                ChannelPlatform = channel,
                InstallRoot = r,
                ExecutablePath = processPath,
                UnsupportedReason = reason,
                FallbackInstallRoot = fallback
            };
        }
    }

    /// <summary>
    /// Probes by creating and deleting a uniquely named temporary file. Any failure, including a
    /// missing folder, counts as not writable.
    /// </summary>
    public static bool IsWritable(string folder)
    {
        try
        {
            string probe = Path.Combine(folder, ".talrarix-write-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
