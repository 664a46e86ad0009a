/*
 * Works out a single health value for the home badge. CheckAsync first asks the status API and
 * hands any body starting with "{" to ParseStatusResponse, which reads an overall status,
 * maintenance flags and per-component states. If that request fails, returns a non-success code,
 * or returns any other body, it probes the platform's distribution manifest and the auth health
 * endpoint in parallel and grades on those two answers. Both paths report the milliseconds elapsed
 * since the check began.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Talrarix.Launcher.Auth;

namespace Talrarix.Launcher.Services;

/// <summary>
/// Green / orange / red server status for the home badge. <para/>
/// The status API is preferred. Without it: green when both the CDN distribution
/// manifest and the Supabase auth health endpoint answer, orange when only one of
/// them answers, red when neither does.
/// </summary>
public enum ServerHealth { Checking, Online, Degraded, Offline, Maintenance }

/// <summary>
/// Component flags the status API does not mention are reported as true, and on the probe path
/// every flag except the two probed ones is set to true.
/// </summary>
public sealed class ServerStatus
{
    public ServerHealth Health { get; init; }
    public bool DistributionOk { get; init; }
    public bool BackendOk { get; init; }
    public bool CoordinatorOk { get; init; }
    public bool GameServersOk { get; init; }
    public bool PaymentsOk { get; init; }
    public bool InMaintenance { get; init; }
    public string? MaintenanceMessage { get; init; }
    /// <summary>0 when unknown / not in flight.</summary>
    public int LatencyMs { get; init; }
}

public sealed class ServerStatusService
{
    private readonly HttpClient http;
    private readonly BackendConfig config;
    private readonly string distributionUrl;
    private readonly string statusApiUrl;

    /// <summary>
    /// Every request shares one HttpClient with an 8 second timeout, built on the configured
    /// handler when there is one. The manifest path is the stable channel under the distribution
    /// base, after any trailing slash is trimmed: a base ending in "/dl/" gives
    /// ".../dl/channels/stable/mac.json" on non-Windows systems.
    /// </summary>
    public ServerStatusService(BackendConfig? config = null, string distributionBase = "https://aeriongames.com/dl/", string? statusApiUrl = null)
    {
        this.config = config ?? new BackendConfig();
        this.statusApiUrl = statusApiUrl ?? "https://aeriongames.com/api/status";
        // The launcher follows the running OS and checks ITS OWN manifest: a Mac launcher
        // pointed at windows.json would miss a LAUNCHER Mac UPDATE and, worse, would
        // announce a GAME update for the wrong platform from platformMinGame["windows"].
        string manifest = AppPaths.IsWindows ? "windows.json" : "mac.json";
        distributionUrl = distributionBase.TrimEnd('/') + "/channels/stable/" + manifest;
        http = this.config.Handler != null ? new HttpClient(this.config.Handler) : new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(8);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TalrarixGamesLauncher/1.0");
    }

    /// <summary>
    /// Any parse or conversion error yields Offline with only the latency set.
    /// </summary>
    public static ServerStatus ParseStatusResponse(string json, int latencyMs = 0)
    {
        try
        {
            var root = JObject.Parse(json);
            string overall = ((string?)root["status"] ?? "").Trim().ToLowerInvariant();
            bool inMaintenance = overall == "maintenance"
                                || ((bool?)root["in_maintenance"]).GetValueOrDefault()
                                || ((bool?)root["maintenance"]).GetValueOrDefault();
            string? msg = (string?)root["maintenance_message"] ?? (string?)root["message"];

            // Backend may use `components` or `services`.
            var components = root["components"] as JObject;
            var services = root["services"] as JObject;
            // With neither a components nor a services object, component names are looked up on
            // the root object itself.
            var comp = components ?? services ?? root;

            // An absent key or an unrecognised token type counts as healthy. A string, or an
            // object's status field, is healthy only for operational, online or ok. The value
            // maintenance also turns on maintenance for the whole result.
            bool IsHealthy(string name)
            {
                var v = comp[name];
                if (v == null) return true;
                if (v.Type == JTokenType.Boolean)
                    return (bool)v;
                if (v.Type == JTokenType.String)
                {
                    string s = ((string)v!).Trim().ToLowerInvariant();
                    if (s == "maintenance") inMaintenance = true;
                    return s == "operational" || s == "online" || s == "ok";
                }
                if (v is JObject o)
                {
                    string s = ((string?)o["status"] ?? "").Trim().ToLowerInvariant();
                    if (s == "maintenance") inMaintenance = true;
                    return s == "operational" || s == "online" || s == "ok";
                }
                return true;
            }

            // Only a components object is checked for a maintenance entry. Its status active or
            // maintenance sets the flag, and its message is used when the root gave none.
            if (components != null)
            {
                var mw = components["maintenance"] as JObject;
                if (mw != null)
                {
                    string mwStatus = ((string?)mw["status"] ?? "").Trim().ToLowerInvariant();
                    if (mwStatus == "active" || mwStatus == "maintenance")
                        inMaintenance = true;
                    if (string.IsNullOrEmpty(msg))
                        msg = (string?)mw["message"];
                }
            }

            bool distOk = IsHealthy("distribution");
            bool backendOk = IsHealthy("auth");
            // If either key of a pair is unhealthy, the combined service is unhealthy;
            // game_servers and gameServers are both read.
            bool coordOk = IsHealthy("coordinator") && IsHealthy("matchmaking");
            bool gsOk = IsHealthy("game_servers") && IsHealthy("gameServers");
            bool pay = IsHealthy("payments");

            // Maintenance outranks everything. Offline needs an outage or offline status, or all
            // four of auth, distribution, coordinator and game servers down. Any single one down,
            // or a degraded status, gives Degraded, and payments never changes the result. For
            // example {"status":"ok","components":{"auth":"down"}} gives Degraded, since the
            // missing components count as healthy.
            ServerHealth h;
            if (inMaintenance || overall == "maintenance")
                h = ServerHealth.Maintenance;
            else if (overall == "outage" || overall == "offline" || (!backendOk && !distOk && !coordOk && !gsOk))
                h = ServerHealth.Offline;
            else if (overall == "degraded" || !backendOk || !distOk || !coordOk || !gsOk)
                h = ServerHealth.Degraded;
            else
                h = ServerHealth.Online;

            return new ServerStatus
            {
                Health = h,
                DistributionOk = distOk,
                BackendOk = backendOk,
                CoordinatorOk = coordOk,
                GameServersOk = gsOk,
                PaymentsOk = pay,
                InMaintenance = inMaintenance,
                MaintenanceMessage = msg,
                LatencyMs = latencyMs
            };
        }
        catch
        {
            return new ServerStatus { Health = ServerHealth.Offline, LatencyMs = latencyMs };
        }
    }

    /// <summary>
    /// The stopwatch starts before the status API request, so a fallback latency includes the time
    /// spent on that attempt.
    /// </summary>
    public async Task<ServerStatus> CheckAsync(CancellationToken cancel = default)
    {
        var sw = Stopwatch.StartNew();

        // Prefer the unified TALRARIX status API (launcher contract).
        try
        {
            // A cancellation from the caller's token is rethrown; any other error, including an
            // HttpClient timeout, falls through to the probes.
            using var req = new HttpRequestMessage(HttpMethod.Get, statusApiUrl);
            using HttpResponseMessage res = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cancel);
            if (res.IsSuccessStatusCode)
            {
                string body = await res.Content.ReadAsStringAsync(cancel);
                if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    return ParseStatusResponse(body, (int)sw.ElapsedMilliseconds);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch { /* fall through to probe */ }

        // Both probes are started before either is awaited, so they run at the same time, and only
        // response headers are awaited. Ok turns every exception, cancellation included, into
        // false.
        Task<bool> distTask = Ok(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, distributionUrl);
            using HttpResponseMessage res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
            return res.IsSuccessStatusCode;
        });
        Task<bool> backTask = Ok(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, config.SupabaseUrl + "/auth/v1/health");
            req.Headers.Add("apikey", config.PublishableKey);
            using HttpResponseMessage res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
            return res.IsSuccessStatusCode;
        });

        bool dist = await distTask;
        bool back = await backTask;
        int ms = (int)sw.ElapsedMilliseconds;

        // Both probes answering gives Online, exactly one gives Degraded, and none gives Offline.
        ServerHealth health = dist && back ? ServerHealth.Online
            : (dist || back) ? ServerHealth.Degraded
            : ServerHealth.Offline;

        return new ServerStatus
        {
            Health = health,
            DistributionOk = dist,
            BackendOk = back,
            CoordinatorOk = true,
            GameServersOk = true,
            PaymentsOk = true,
            LatencyMs = ms
        };
    }

    private static async Task<bool> Ok(Func<Task<bool>> call)
    {
        try { return await call(); }
        catch (Exception) { return false; }
    }
}
