/*
 * Runs the launcher's backend services against a local FeedServer on loopback. Each test starts
 * its own server from a fresh copy of backend.json, which the test may edit first. Every client
 * gets its own encrypted token store in a new folder, so no session carries from one test to
 * another, and SignedIn returns a client already signed in as Ada. The tests cover sign-in and
 * token rotation, news order and the bundled fallback, friends and party invites, the shop
 * snapshot and handoff links, and server health from the status API and probes. They also cover
 * how HTTP failures map to auth errors and reply codes, using two small message handlers that
 * stall or give fixed replies.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Talrarix.Launcher.Auth;
using Talrarix.Launcher.Services;
using Xunit;

namespace Talrarix.Launcher.Tests;

/// <summary>Account, news, friends, party, shop and server status against the backend stand-in on loopback.</summary>
public class ServicesTests
{
    /// <summary>
    /// The one account the tests sign in with; SignedIn asserts success, so the data file must hold
    /// it with this password.
    /// </summary>
    const string Ada = "ada@example.org", AdaPassword = "correct horse";

    /// <summary>The stand-in's own data file, changed by <paramref name="edit"/>, then served.</summary>
    static async Task<FeedServer> Backend(Action<JObject>? edit = null)
    {
        // Parsed afresh on every call, so an edit made for one test never reaches another.
        var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend.json")));
        edit?.Invoke(data);
        // A new unique folder per server keeps servers running side by side from overwriting each
        // other's data.
        var path = Path.Combine(TestData.NewFolder("backend"), "backend.json");
        File.WriteAllText(path, data.ToString());
        return await FeedServer.StartAsync(path);
    }

    /// <summary>
    /// The server URL ends in a slash (tests append "api/status" to it directly), so the slash is
    /// trimmed for the backend base URL.
    /// </summary>
    static BackendConfig Config(FeedServer server) => new() { SupabaseUrl = server.Url.TrimEnd('/'), PublishableKey = "local-publishable-key" };

    static async Task<BackendClient> SignedIn(FeedServer server)
    {
        // A fresh session folder means a refresh token saved by another test is never picked up
        // here.
        var client = new BackendClient(Config(server), new AesFileTokenStore(TestData.NewFolder("session")));
        // Fails at the sign-in itself if it breaks, not later inside the service under test.
        Assert.True((await client.Auth.SignInAsync(Ada, AdaPassword)).Ok);
        return client;
    }

    [Fact]
    public async Task Sign_in_keeps_restores_refreshes_and_signs_out_the_session()
    {
        // Tokens that live 10 s are inside the 30 s margin: every authed call refreshes first.
        await using var server = await Backend(d => d["token_lifetime_seconds"] = 10);
        // Kept so a second client can reopen the same store further down.
        var folder = TestData.NewFolder("session");
        var store = new AesFileTokenStore(folder);
        var client = new BackendClient(Config(server), store);
        // Each failed sign-in has its own error: wrong password, an unconfirmed address, and an
        // empty password, which is refused as input.
        Assert.Equal(AuthError.CredentialsInvalid, (await client.Auth.SignInAsync(Ada, "wrong")).Error);
        Assert.Equal(AuthError.EmailNotConfirmed, (await client.Auth.SignInAsync("new@example.org", "not yet")).Error);
        Assert.Equal(AuthError.InvalidInput, (await client.Auth.SignInAsync(Ada, "")).Error);
        // None of the failures leaves a session or writes the store.
        Assert.False(client.Auth.IsSignedIn);
        Assert.False(store.Has());

        // Surrounding spaces and capitals in the address must still sign in.
        Assert.True((await client.Auth.SignInAsync(" ADA@example.org ", AdaPassword)).Ok);
        Assert.True(client.Auth.IsSignedIn);
        Assert.Equal("6f1c2a9e-0000-4000-8000-000000000001", client.Auth.Session!.UserId);
        // What the store loads back is the current refresh token.
        Assert.Equal(client.Auth.Session.RefreshToken, store.Load());
        // Both are kept: the access token must change on the next call, and the first refresh
        // token is replayed below once it is stale.
        string firstAccess = client.Auth.Session.AccessToken, firstRefresh = client.Auth.Session.RefreshToken;

        // With the 10 s lifetime this call refreshes first, so a new access token and a rotated
        // refresh token in the store prove the refresh ran.
        var friends = await new FriendsService(client).ListAsync();
        Assert.True(friends.Ok);
        Assert.NotEqual(firstAccess, client.Auth.Session!.AccessToken);
        Assert.Equal(client.Auth.Session.RefreshToken, store.Load());

        // A new client over the same store restores the session from the saved refresh token.
        var restarted = new BackendClient(Config(server), new AesFileTokenStore(folder));
        // The shop call that follows shows the restored session is accepted for authed calls.
        Assert.True((await restarted.Auth.RestoreAsync()).Ok);
        Assert.True((await new ShopService(restarted).SnapshotAsync()).Ok);

        // The refresh token that was rotated away is refused: the session is over and its store cleared.
        var stale = new AesFileTokenStore(TestData.NewFolder("session"));
        // firstRefresh was rotated away by the friends call above, so it is no longer valid.
        stale.Save(firstRefresh);
        var expired = await new BackendClient(Config(server), stale).Auth.RestoreAsync();
        Assert.Equal(AuthError.SessionExpired, expired.Error);
        Assert.Equal("refresh_token_not_found", expired.Status);
        // The refused token is removed from its store, not just ignored.
        Assert.False(stale.Has());

        // The first client's store wraps the same folder, so sign-out empties it too.
        restarted.Auth.SignOut();
        Assert.False(restarted.Auth.IsSignedIn);
        Assert.False(store.Has());
        // Once signed out, an authed service answers account_required and a new client has nothing
        // left to restore.
        Assert.Equal("account_required", (await new FriendsService(restarted).ListAsync()).Code);
        Assert.Equal(AuthError.SessionExpired, (await new BackendClient(Config(server), store).Auth.RestoreAsync()).Error);
    }

    [Fact]
    public async Task News_comes_live_newest_first_and_from_the_bundle_when_the_backend_is_down()
    {
        // Off UTC, a date with an offset must keep its instant (and its place in the order).
        var zone = Environment.GetEnvironmentVariable("TZ");
        // ClearCachedData drops the cached local zone so the next lookup reads TZ again; the
        // finally block undoes both.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            // Adds n-4 with a blank French title, to test the title fallback and its place in the
            // order.
            await using var server = await Backend(d => ((JArray)d["news"]!).Add(JObject.Parse(
                """{ "id": "n-4", "published_at": "2026-10-15T02:00:00+00:00", "title_en": "Server move", "title_fr": "  " }""")));
            // 09:00 at +09:00 is 00:00 UTC on the same day, which the offline assertion checks.
            var bundle = """{ "items": [ { "id": "b-1", "published_at": "2026-01-01T09:00:00+09:00", "title_en": "Bundled" } ] }""";
            var news = new NewsService(new BackendClient(Config(server), new AesFileTokenStore(TestData.NewFolder("session"))), () => bundle);
            // Asks for at most four items.
            var live = await news.LoadAsync(4);
            Assert.True(live.Live);
            Assert.Equal("bp_news_v1", live.Source);
            Assert.Equal(["n-2", "n-1", "n-3", "n-4"], live.Items.Select(i => i.Id));
            // DateTimeOffset equality compares instants, so this holds whatever offset the parsed
            // value keeps.
            Assert.Equal(new DateTimeOffset(2026, 10, 15, 2, 0, 0, TimeSpan.Zero), live.Items[3].PublishedAt);
            // A regional tag such as de-AT resolves to the German title, and a language with no
            // title of its own, like it, falls back to English.
            Assert.Equal("Winter-Event", live.Items[0].Title("de-AT"));
            Assert.Equal("Winter event", live.Items[0].Title("it"));
            Assert.Equal("Événement d'hiver", live.Items[0].Title("fr"));
            Assert.Equal("Patch 2.4", live.Items[2].Title("en"));
            Assert.Equal("Corrections.", live.Items[2].Body("pt-BR"));
            // A title of only spaces counts as missing, so French shows the English title.
            Assert.Equal("Server move", live.Items[3].Title("fr"));
            // A smaller limit cuts the list to that many items.
            Assert.Equal(2, (await news.LoadAsync(2)).Items.Count);

            // Stopping the server makes the next load fail on the network, so its items come from
            // the bundle delegate and the source names the reason.
            await server.DisposeAsync();
            var offline = await news.LoadAsync();
            Assert.False(offline.Live);
            Assert.Equal("bundled:network", offline.Source);
            var bundled = Assert.Single(offline.Items);
            Assert.Equal("Bundled", bundled.Title("fr"));
            Assert.Equal(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), bundled.PublishedAt);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task Friends_list_with_presence_and_counts_needs_an_account()
    {
        // A client that never signed in refuses both the list and the party poll with
        // account_required.
        await using var server = await Backend();
        var signedOut = new FriendsService(new BackendClient(Config(server), new AesFileTokenStore(TestData.NewFolder("session"))));
        var refused = await signedOut.ListAsync();
        Assert.False(refused.Ok);
        Assert.Equal("account_required", refused.Code);
        Assert.Equal("account_required", (await signedOut.PollPartyAsync()).Code);

        var result = await new FriendsService(await SignedIn(server)).ListAsync();
        Assert.True(result.Ok);
        Assert.Equal(3, result.Total);
        Assert.Equal(2, result.Incoming);
        // Presence and game fields are checked in the order the service returns them.
        Assert.Equal([Presence.InMatch, Presence.Online, Presence.Offline], result.Friends.Select(f => f.Presence));
        Assert.Equal("talrarix-arena", result.Friends[0].GameId);
        Assert.Equal(1, result.Friends[1].Level);
        // A friend not in a game has an empty GameId, not null.
        Assert.Equal("", result.Friends[1].GameId);
    }

    [Fact]
    public async Task Party_invites_are_polled_accepted_prepared_and_declined()
    {
        await using var server = await Backend();
        var party = new FriendsService(await SignedIn(server));
        // The poll returns three invites, and the room invite carries its room code.
        var state = await party.PollPartyAsync();
        Assert.True(state.Ok);
        Assert.Equal(["inv-group-1", "inv-room-1", "inv-group-2"], state.Invites.Select(i => i.Id));
        Assert.Equal("ROOM-7731", state.Invites[1].Code);

        // Every party call replies with the invites still pending, so the accepted one drops out
        // of the list.
        var accepted = await party.AcceptGroupInviteAsync("inv-group-1");
        Assert.True(accepted.Ok);
        Assert.Equal(["inv-room-1", "inv-group-2"], accepted.Invites.Select(i => i.Id));
        // A room invite can't be accepted as a group invite: it is reported as not found and stays
        // pending.
        var wrongKind = await party.AcceptGroupInviteAsync("inv-room-1");
        Assert.False(wrongKind.Ok);
        Assert.Equal("invite_not_found", wrongKind.Code);
        // Preparing the room invite removes it as well.
        Assert.Equal(["inv-group-2"], (await party.PrepareRoomInviteAsync("inv-room-1")).Invites.Select(i => i.Id));
        Assert.Empty((await party.DeclineInviteAsync("inv-group-2")).Invites);
        // Declining the same invite twice fails the second time.
        Assert.Equal("invite_not_found", (await party.DeclineInviteAsync("inv-group-2")).Code);
        Assert.Empty((await party.PollPartyAsync()).Invites);

        // No assertion: both calls must finish without throwing, even with a token already
        // cancelled.
        await party.SendLauncherByeAsync();
        await party.SendLauncherByeAsync(new CancellationToken(true));
    }

    [Fact]
    public async Task Shop_reports_the_account_and_hands_off_to_the_site()
    {
        await using var server = await Backend();
        var signedOut = new ShopService(new BackendClient(Config(server), new AesFileTokenStore(TestData.NewFolder("session"))));
        // Signed out, the snapshot is refused, yet a handoff link is still built, with no token
        // and just the pack.
        Assert.Equal("unauthorized", (await signedOut.SnapshotAsync()).Code);
        Assert.Equal("https://aeriongames.com/pt-br/shop?pack=starter", await signedOut.CreateShopHandoffUrlAsync("pt-br", "starter"));

        var shop = new ShopService(await SignedIn(server));
        var snapshot = await shop.SnapshotAsync();
        Assert.True(snapshot.Ok);
        // These figures come from the account in backend.json.
        Assert.Equal(1450, snapshot.Ap);
        Assert.Equal(30, snapshot.Credits);
        Assert.Equal(3, snapshot.OwnedCount);
        Assert.Equal(["pack-starter", "emote-wave", "skin-ember"], snapshot.History.Select(h => h.Item));
        Assert.Equal(800, snapshot.History[2].Amount);

        // Signed in, the link carries one token under two names, ott and sso_token, and keeps the
        // pack.
        var url = new Uri(await shop.CreateShopHandoffUrlAsync("en", "starter"));
        Assert.Equal("https://aeriongames.com/en/shop", url.GetLeftPart(UriPartial.Path));
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        Assert.Equal(query["sso_token"], query["ott"]);
        Assert.False(string.IsNullOrEmpty(query["ott"]));
        Assert.Equal("starter", query["pack"]);
        // A later handoff gets a new token, not the first one again.
        Assert.DoesNotContain(query["ott"]!, await shop.CreateShopHandoffUrlAsync("en"));
    }

    [Fact]
    public async Task Server_status_reads_the_status_api_then_probes_the_feed_and_auth()
    {
        // Each status document maps to one health value, and only maintenance passes its message
        // through.
        foreach (var (document, expected) in new (string, ServerHealth)[]
        {
            ("""{ "status": "operational" }""", ServerHealth.Online),
            ("""{ "status": "operational", "components": { "auth": "degraded" } }""", ServerHealth.Degraded),
            ("""{ "status": "maintenance", "maintenance_message": "Back at 10:00" }""", ServerHealth.Maintenance),
        })
        {
            await using var server = await Backend(d => d["status"] = JObject.Parse(document));
            // The arguments are the backend config, the feed URL to probe and the status API URL.
            var status = await new ServerStatusService(Config(server), server.Url, server.Url + "api/status").CheckAsync();
            Assert.Equal(expected, status.Health);
            Assert.Equal(expected == ServerHealth.Maintenance ? "Back at 10:00" : null, status.MaintenanceMessage);
        }

        await using var up = await Backend();
        // Publishing a build gives up a feed for the distribution probe to find.
        up.Publish(FeedServer.MakeGame(Path.Combine(TestData.NewFolder("status-build"), "S.app"), "S", "1.0.0"), "1.0.0");
        // A loopback port where these tests expect no backend to answer.
        var down = new BackendConfig { SupabaseUrl = "http://127.0.0.1:9", PublishableKey = "local-publishable-key" };
        // A status path the server doesn't serve, so the check falls through to the probes.
        var noApi = up.Url + "api/none";
        // Both probes up gives Online, one up gives Degraded and neither up gives Offline, as the
        // four lines below show.
        Assert.Equal(ServerHealth.Online, (await new ServerStatusService(Config(up), up.Url, noApi).CheckAsync()).Health);
        var feedOnly = await new ServerStatusService(down, up.Url, noApi).CheckAsync();
        Assert.Equal(ServerHealth.Degraded, feedOnly.Health);
        Assert.True(feedOnly.DistributionOk);
        Assert.False(feedOnly.BackendOk);
        Assert.Equal(ServerHealth.Degraded, (await new ServerStatusService(Config(up), up.Url + "nofeed/", noApi).CheckAsync()).Health);
        Assert.Equal(ServerHealth.Offline, (await new ServerStatusService(down, up.Url + "nofeed/", noApi).CheckAsync()).Health);

        // A status API that never answers times out (8 s) and falls through to the probes.
        var stalled = new BackendConfig { SupabaseUrl = up.Url.TrimEnd('/'), PublishableKey = "local-publishable-key", Handler = new Stalling("/api/stalled") };
        // The stalled status request is given up and both probes succeed, so the result is Online.
        Assert.Equal(ServerHealth.Online, (await new ServerStatusService(stalled, up.Url, up.Url + "api/stalled").CheckAsync()).Health);
    }

    /// <summary>Passes requests on to the network, except that one path never gets an answer.</summary>
    sealed class Stalling(string path) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // For the stalled path the delay only ends when cancel fires, and then it throws, so
            // that request never reaches the network.
            if (request.RequestUri!.AbsolutePath == path) await Task.Delay(Timeout.Infinite, cancel);
            return await base.SendAsync(request, cancel);
        }
    }

    /// <summary>Answers every request with one status and body, for the codes the stand-in never gives.</summary>
    sealed class Fixed(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Each request gets a new response with the same status and body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    [Fact]
    public async Task Failures_map_to_their_auth_errors_and_reply_codes()
    {
        // The config sets only Handler, so every request goes to that handler whatever URL the
        // client forms.
        async Task<AuthError> SignIn(HttpMessageHandler handler) =>
            (await new BackendClient(new BackendConfig { Handler = handler }, new AesFileTokenStore(TestData.NewFolder("session"))).Auth.SignInAsync(Ada, AdaPassword)).Error;
        // 429 maps to RateLimited, 502 to Unavailable, a 200 with a body that isn't JSON to
        // InvalidResponse, and a refused connection to Network.
        Assert.Equal(AuthError.RateLimited, await SignIn(new Fixed(HttpStatusCode.TooManyRequests, "")));
        Assert.Equal(AuthError.Unavailable, await SignIn(new Fixed(HttpStatusCode.BadGateway, "")));
        Assert.Equal(AuthError.InvalidResponse, await SignIn(new Fixed(HttpStatusCode.OK, "<html>")));
        Assert.Equal(AuthError.Network, (await new BackendClient(new BackendConfig { SupabaseUrl = "http://127.0.0.1:9" }, new AesFileTokenStore(TestData.NewFolder("session"))).Auth.SignInAsync(Ada, AdaPassword)).Error);

        async Task<RpcReply> Rpc(HttpStatusCode status, string body = "{}") =>
            await new BackendClient(new BackendConfig { Handler = new Fixed(status, body) }, new AesFileTokenStore(TestData.NewFolder("session"))).RpcAsync("bp_news_v1", new JObject(), false);
        // 404 maps to missing, 403 to unauthorized, other failures to http_ plus the status
        // number, and a 200 without JSON to invalid_response.
        Assert.Equal("missing", (await Rpc(HttpStatusCode.NotFound)).Code);
        Assert.Equal("unauthorized", (await Rpc(HttpStatusCode.Forbidden)).Code);
        Assert.Equal("http_500", (await Rpc(HttpStatusCode.InternalServerError)).Code);
        Assert.Equal("invalid_response", (await Rpc(HttpStatusCode.OK, "not json")).Code);
        // HTTP succeeded but the reply says ok false, so the transport is fine and the parser
        // reads the error code from the body.
        var ok = await Rpc(HttpStatusCode.OK, """{ "ok": false, "code": "busy" }""");
        Assert.True(ok.Transport);
        Assert.Equal("busy", FriendsService.Parse(ok.Json as JObject).Code);

        // The caller's cancellation is not a network failure: it propagates.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new BackendClient(new BackendConfig { SupabaseUrl = "http://127.0.0.1:9" }, new AesFileTokenStore(TestData.NewFolder("session"))).RpcAsync("bp_news_v1", new JObject(), false, new CancellationToken(true)));

        // The parsers' fallbacks: rows without an id or of another kind are dropped, a missing ok fails the party.
        var party = FriendsService.ParseParty(JObject.Parse("""{ "ok": true, "invites": [ { "id": "a", "from": "x", "kind": "group" }, { "id": "", "from": "x", "kind": "group" }, { "id": "b", "from": "y", "kind": "trade" } ] }"""));
        // Only "a" is kept: the row with an empty id and the trade row are both dropped.
        Assert.Equal(["a"], party.Invites.Select(i => i.Id));
        // A successful party parse has an empty code.
        Assert.Equal("", party.Code);
        Assert.Equal("unavailable", FriendsService.ParseParty(new JObject()).Code);
        // Unlike ParseParty, the friends parser treats an empty object as success.
        Assert.True(FriendsService.Parse(new JObject()).Ok);
        // A null reply, as left by a failed request, reads as network.
        Assert.Equal("network", ShopService.Parse(null).Code);
        // ok true with no account data is still unavailable.
        Assert.Equal("unavailable", ShopService.Parse(JObject.Parse("""{ "ok": true }""")).Code);
    }
}
