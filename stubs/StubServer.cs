// Stand-in for the launcher's outside servers, on one loopback HTTP server: the download feed
// (a CDN serving a feed folder that FeedPublisher wrote), and with a data file the account backend
// and the status page (BackendStub).
namespace Talrarix.Launcher.Stubs;

public static class StubServer
{
    /// <summary>Builds the server; start it with StartAsync or Run. Urls as for --urls, e.g. http://127.0.0.1:0.</summary>
    public static WebApplication Create(string feedFolder, string urls, string? backendData = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        string root = Path.GetFullPath(feedFolder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        // Only the feed's three folders are served: the signing key beside them stays private.
        foreach (var area in new[] { "channels", "manifests", "chunks" })
        {
            app.MapGet("/" + area + "/{**rest}", (string rest) =>
            {
                string full = Path.GetFullPath(Path.Combine(root, area, rest));
                return full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full)
                    ? Results.File(full, "application/octet-stream")
                    : Results.NotFound();
            });
        }
        if (backendData != null) BackendStub.Map(app, backendData);
        return app;
    }

    /// <summary>The address the started server listens on, without a trailing slash.</summary>
    public static string Address(WebApplication app) => app.Urls.First().TrimEnd('/');
}
