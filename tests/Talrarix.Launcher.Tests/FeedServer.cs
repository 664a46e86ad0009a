using Microsoft.AspNetCore.Builder;
using Talrarix.Launcher.Stubs;

namespace Talrarix.Launcher.Tests;

/// <summary>The stand-in started on loopback: a feed folder published at test time, and the backend when given its data.</summary>
sealed class FeedServer : IAsyncDisposable
{
    public readonly string Folder = TestData.NewFolder("feed");
    WebApplication? app;

    public string Url { get; private set; } = "";

    /// <summary>The feed's key, as GameManager's publicKeyModulusBase64 takes it.</summary>
    public string Modulus { get; private set; } = "";

    /// <param name="backendData">A backend.json for the account backend and status page; null serves the feed alone.</param>
    public static async Task<FeedServer> StartAsync(string? backendData = null)
    {
        var feed = new FeedServer();
        feed.app = StubServer.Create(feed.Folder, "http://127.0.0.1:0", backendData);
        await feed.app.StartAsync();
        feed.Url = StubServer.Address(feed.app) + "/";
        using var key = FeedPublisher.SigningKey(feed.Folder);
        feed.Modulus = Convert.ToBase64String(key.ExportParameters(false).Modulus!);
        return feed;
    }

    public void Publish(string build, string version, string platform = "mac", string channel = "stable", IDictionary<string, string>? notes = null)
        => FeedPublisher.Publish(build, Folder, platform, channel, version, 16 << 10, notes);

    public async ValueTask DisposeAsync()
    {
        if (app != null) await app.DisposeAsync();
        app = null;
    }

    /// <summary>
    /// A mac game bundle: Contents/MacOS/{exe} (a shell script running <paramref name="script"/>),
    /// Contents/Info.plist with the version, and data files of the given sizes (random, seeded).
    /// </summary>
    public static string MakeGame(string folder, string exe, string version, string script = "exit 0", int seed = 1, params int[] dataSizes)
    {
        var macos = Directory.CreateDirectory(Path.Combine(folder, "Contents", "MacOS")).FullName;
        File.WriteAllText(Path.Combine(macos, exe), "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(Path.Combine(macos, exe), (UnixFileMode)0x1ED);
        File.WriteAllText(Path.Combine(folder, "Contents", "Info.plist"),
            $"<plist><dict><key>CFBundleShortVersionString</key><string>{version}</string></dict></plist>");
        var random = new Random(seed);
        Directory.CreateDirectory(Path.Combine(folder, "Contents", "Resources"));
        for (int i = 0; i < dataSizes.Length; i++)
        {
            var bytes = new byte[dataSizes[i]];
            random.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, "Contents", "Resources", $"data{i}.bin"), bytes);
        }
        return folder;
    }
}
