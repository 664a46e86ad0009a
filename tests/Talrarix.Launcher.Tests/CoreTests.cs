using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Talrarix.Launcher.Auth;
using Talrarix.Launcher.Localization;
using Talrarix.Launcher.SelfUpdate;
using Xunit;

namespace Talrarix.Launcher.Tests;

/// <summary>The jobs that need no server: translations, the saved session, version order, install detection.</summary>
public class CoreTests
{
    /// <summary>
    /// "it" is not JSON and any other code has no table, so neither counts as a language; "fr"
    /// carries a key starting with an underscore.
    /// </summary>
    static Localizer Tables() => new(code => code switch
    {
        "fr" => """{ "play": "Jouer", "only_fr": "Seulement", "count": "{0} jeux", "_comment": "x" }""",
        "en" => """{ "play": "Play", "count": "{0} games", "bad": "{1} broken" }""",
        "de" => """{ "play": "Spielen" }""",
        "it" => "not json",
        _ => null!
    });

    [Fact]
    public void Localizer_falls_back_en_then_fr_then_key_and_notifies_bindings()
    {
        var l = Tables();
        var changed = new List<string?>();
        ((INotifyPropertyChanged)l).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // "de-AT" comes down to its base "de", which has a table; the change raises Language and
        // "Item[]" so every bound string refreshes.
        l.Language = "de-AT";
        Assert.Equal("de", l.Language);
        Assert.Equal(["Language", "Item[]"], changed);
        Assert.Equal("Spielen", l["play"]);
        // "count" is missing in German and comes from English; "only_fr" is missing in English too
        // and comes from French; an unknown key returns itself.
        Assert.Equal("3 games", l.Format("count", 3));
        Assert.Equal("Seulement", l["only_fr"]);
        Assert.Equal("missing.key", l["missing.key"]);
        // A format naming an argument index that is not given returns the text unformatted instead
        // of throwing.
        Assert.Equal("{1} broken", l.Format("bad", 1));
        // Keys starting with an underscore are never served, so "_comment" comes back as the key.
        Assert.Equal("_comment", l["_comment"]);

        // A broken or absent table is no language: naming it falls back to French.
        changed.Clear();
        l.Language = "it";
        Assert.Equal("fr", l.Language);
        l.Language = "xx";
        // "it" and then "xx" both resolve to French; setting the language it already has raises
        // nothing, hence one pair of notifications.
        Assert.Equal(["Language", "Item[]"], changed);
        Assert.Equal(["fr", "en", "de"], l.Available.Select(a => a.Code));
    }

    [Fact]
    public void Localizer_resolves_saved_choice_then_os_language_then_english()
    {
        var l = Tables();
        // CurrentUICulture is put back in the finally block so other tests see the culture they
        // started with.
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            // The saved choice matches regardless of case; an empty one falls back to the OS
            // language, and an unknown OS language falls back to English (not French, as the
            // Language setter does).
            Assert.Equal("de", l.Resolve("DE"));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("de", l.Resolve(""));
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.Equal("en", l.Resolve(null!));
        }
        finally { CultureInfo.CurrentUICulture = ui; }
    }

    [Fact]
    public void Token_store_saves_loads_clears_and_drops_a_tampered_file()
    {
        var folder = TestData.NewFolder("tokens");
        var store = new AesFileTokenStore(folder);
        Assert.False(store.Has());
        Assert.Null(store.Load());

        store.Save("refresh-token-1");
        Assert.True(store.Has());
        Assert.Equal("refresh-token-1", new AesFileTokenStore(folder).Load());
        Assert.DoesNotContain("refresh-token-1", File.ReadAllText(Path.Combine(folder, "session.dat")));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(folder, "session.dat")));

        store.Clear();
        Assert.False(store.Has());
        Assert.Null(store.Load());

        store.Save("refresh-token-2");
        var file = Path.Combine(folder, "session.dat");
        var bytes = File.ReadAllBytes(file);
        // Flipping one bit must make the load fail, and a failed load also deletes the file.
        bytes[20] ^= 0x01;
        File.WriteAllBytes(file, bytes);
        Assert.Null(store.Load());
        Assert.False(store.Has());
        Assert.False(File.Exists(file));

        // The key comes from each store's own secret, not from the machine and user names alone.
        store.Save("refresh-token-3");
        var other = TestData.NewFolder("tokens");
        new AesFileTokenStore(other).Save("refresh-token-4");
        // A valid file copied to another store's folder cannot be read there.
        File.Copy(file, Path.Combine(other, "session.dat"), true);
        Assert.Null(new AesFileTokenStore(other).Load());
    }

    [Fact]
    public void Versions_order_with_prereleases_and_never_downgrade()
    {
        // A leading "v" and "+build" metadata are ignored. A release sorts above its prereleases,
        // numeric parts compare as numbers, a shorter prerelease sorts lower, and a word sorts
        // above a number.
        Assert.Equal(0, VersionCompare.Compare("v2.1", "2.1.0+build7"));
        Assert.Equal(1, VersionCompare.Compare("2.0.0", "2.0.0-rc.1"));
        Assert.Equal(1, VersionCompare.Compare("2.0.0-rc.10", "2.0.0-rc.9"));
        Assert.Equal(-1, VersionCompare.Compare("2.0.0-rc", "2.0.0-rc.1"));
        Assert.Equal(1, VersionCompare.Compare("2.0.0-beta", "2.0.0-1"));
        Assert.Equal(-1, VersionCompare.Compare("1.9.9", "1.10.0"));

        Assert.True(VersionCompare.IsNewer("v1.2.0", "1.1.9"));
        Assert.False(VersionCompare.IsNewer("1.1.0", "1.2.0"));
        Assert.False(VersionCompare.IsNewer("1.2.0", "v1.2.0"));
        // A version that does not parse is never newer, and an unparsable installed one ("dev") is
        // older than any real version.
        Assert.False(VersionCompare.IsNewer("latest", "1.0.0"));
        Assert.True(VersionCompare.IsNewer("1.0.0", "dev"));
    }

    [Fact]
    public void Detect_reads_bundle_packaging_translocation_and_writability()
    {
        // Only /Volumes/ReadOnly counts as unwritable in this test.
        static bool Writable(string folder) => folder != "/Volumes/ReadOnly";

        var packaged = LauncherInstall.Detect("/Users/a/Apps/T.app/Contents/MacOS/T", "mac", Architecture.Arm64, Writable);
        Assert.True(packaged.Supported);
        Assert.Equal("/Users/a/Apps/T.app", packaged.InstallRoot);
        Assert.Equal("launcher-mac", packaged.ChannelPlatform);
        // The staging folder sits in the bundle's parent folder.
        Assert.Equal("/Users/a/Apps/.talrarix-launcher-update", packaged.StagingRoot);
        Assert.Null(packaged.FallbackInstallRoot);

        var loose = LauncherInstall.Detect("/home/a/launcher/T", "mac", Architecture.X64, Writable);
        Assert.Equal("not_packaged", loose.UnsupportedReason);
        // An Intel Mac gets the "-x64" channel; Arm64 has no suffix.
        Assert.Equal("launcher-mac-x64", loose.ChannelPlatform);
        Assert.False(loose.CanAutoUpdate);

        var translocated = LauncherInstall.Detect("/private/var/folders/x/AppTranslocation/9/d/T.app/Contents/MacOS/T", "mac", Architecture.Arm64, Writable);
        Assert.Equal("translocated", translocated.UnsupportedReason);
        // A translocated copy can still update itself, by installing into /Applications.
        Assert.True(translocated.CanAutoUpdate);
        Assert.Equal("/Applications/TALRARIX GAMES.app", translocated.EffectiveInstallRoot);
        Assert.Equal("/Applications/.talrarix-launcher-update", translocated.EffectiveStagingRoot);

        var readOnly = LauncherInstall.Detect("/Volumes/ReadOnly/T.app/Contents/MacOS/T", "mac", Architecture.Arm64, Writable);
        Assert.Equal("not_writable", readOnly.UnsupportedReason);
        Assert.Equal("/Applications/TALRARIX GAMES.app", readOnly.FallbackInstallRoot);
        // When the fallback is unwritable too, auto-update is off.
        Assert.False(LauncherInstall.Detect("/Volumes/ReadOnly/T.app/Contents/MacOS/T", "mac", Architecture.Arm64, _ => false).CanAutoUpdate);

        var windows = LauncherInstall.Detect(@"C:\Games\Talrarix\TalrarixGames.exe", "windows", Architecture.X64, _ => true);
        Assert.True(windows.Supported);
        Assert.Equal("launcher-windows", windows.ChannelPlatform);
        Assert.Equal(@"C:\Games\Talrarix", windows.InstallRoot);
        // Only an executable named TalrarixGames.exe counts as packaged on Windows, and a "%"
        // anywhere in the path is refused.
        Assert.Equal("not_packaged", LauncherInstall.Detect(@"C:\Games\Other.exe", "windows", Architecture.X64, _ => true).UnsupportedReason);
        Assert.Equal("unsafe_path", LauncherInstall.Detect(@"C:\Games\100%\TalrarixGames.exe", "windows", Architecture.X64, _ => true).UnsupportedReason);
    }
}
