/*
 * Fetches the signed-in account's shop snapshot through an authenticated RPC and parses it into
 * currencies, an owned count and a newest-first purchase history. It also builds the shop URL for
 * the system browser, adding a short-lived sign-in token when the account is signed in and the
 * handoff RPC returns one. Reply failures come back as a Code on the snapshot or as the plain shop
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Talrarix.Launcher.Services;

/// <summary>Account page = currencies + last purchases.</summary>
public sealed class Purchase
{
    public string Item { get; init; } = "";
    public string Action { get; init; } = "";
    public string Currency { get; init; } = "";
    public int Amount { get; init; }
    public DateTimeOffset Time { get; init; }
}

public sealed class ShopSnapshot
{
    public bool Ok { get; init; }
    public int Ap { get; init; }
    public int Credits { get; init; }
    public int OwnedCount { get; init; }
    public List<Purchase> History { get; init; } = new();
    public string Code { get; init; } = "";
}

public sealed class ShopService
{
    private readonly BackendClient backend;

    public ShopService(BackendClient backend)
    {
        this.backend = backend;
    }

    /// <summary>
    /// Each call sends a new request id. A transport failure returns a snapshot with Ok false that
    /// carries only the reply code; any reply that arrived goes through Parse.
    /// </summary>
    public async Task<ShopSnapshot> SnapshotAsync(CancellationToken cancel = default)
    {
        // Always authed.
        var rpc = new JObject
        {
            ["p_action"] = "snapshot",
            ["p_request_id"] = Guid.NewGuid().ToString("D"),
            ["p_command"] = null
        };
        RpcReply reply = await backend.RpcAsync("bp_shop_client_v1", rpc, true, cancel);
        if (!reply.Transport)
            return new ShopSnapshot { Code = reply.Code };
        return Parse(reply.Json as JObject);
    }

    /// <summary>Shop URL for the system browser.
    /// Without an account, or if the SSO token cannot be minted, returns the plain
    /// shop URL.</summary>
    /// <param name="packId">Optional pack deeplink (?pack=) forwarded from the home
    /// hero CTA. Preserved across every branch (signed-out, handoff failure,
    /// success) so a hero click always lands on the intended pack.</param>
    public async Task<string> CreateShopHandoffUrlAsync(string siteLang, string? packId = null, CancellationToken cancel = default)
    {
        string baseUrl = SiteLinks.Url("shop", siteLang);
        if (!backend.Auth.IsSignedIn)
        {
            if (!string.IsNullOrEmpty(packId))
                return baseUrl.Contains('?') ? baseUrl + "&pack=" + packId : baseUrl + "?pack=" + packId;
            return baseUrl;
        }

        // Any exception, cancellation included, and any reply without ok true or without a token
        // ends in the plain URL below.
        try
        {
            // Asks for a handoff token valid for 60 seconds. The token may come back under token,
            // ott or handoff_token, which are checked in that order.
            var rpc = new JObject
            {
                ["p_action"] = "create_handoff_token",
                ["p_request_id"] = Guid.NewGuid().ToString("D"),
                ["p_ttl_seconds"] = 60
            };
            RpcReply reply = await backend.RpcAsync("bp_auth_sso_handoff_v1", rpc, true, cancel);
            if (reply.Transport && reply.Json is JObject root && (bool?)root["ok"] == true)
            {
                string? token = (string?)root["token"] ?? (string?)root["ott"] ?? (string?)root["handoff_token"];
                if (!string.IsNullOrEmpty(token))
                {
                    // Pick the separator depending on whether the base URL already has a query
                    string sep = baseUrl.Contains('?') ? "&" : "?";
                    // Send both names: sso_token and ott.
                    string url = $"{baseUrl}{sep}sso_token={Uri.EscapeDataString(token)}&ott={Uri.EscapeDataString(token)}";
                    // For a base of .../shop?lang=fr, token abc and pack p1, the result is
                    // .../shop?lang=fr&sso_token=abc&ott=abc&pack=p1.
                    if (!string.IsNullOrEmpty(packId))
                        url += "&pack=" + Uri.EscapeDataString(packId);
                    return url;
                }
            }
        }
        catch { }

        // Fallback: plain URL
        if (!string.IsNullOrEmpty(packId))
            return baseUrl.Contains('?') ? baseUrl + "&pack=" + packId : baseUrl + "?pack=" + packId;
        return baseUrl;
    }

    /// <summary>
    /// Failure codes are network for a null root, the server's code or unavailable when ok is not
    /// true, and unavailable when state is missing. Ap is read from state.credits and Credits from
    /// state.tokens. OwnedCount is the length of the owned array, or 0 when it is absent.
    /// </summary>
    public static ShopSnapshot Parse(JObject? root)
    {
        if (root is null)
            return new ShopSnapshot { Code = "network" };
        if ((bool?)root["ok"] != true)
            return new ShopSnapshot { Code = (string?)root["code"] ?? "unavailable" };

        JObject? state = root["state"] as JObject;
        if (state is null)
            return new ShopSnapshot { Code = "unavailable" };

        var history = new List<Purchase>();
        if (state["history"] is JArray arr)
        {
            foreach (JObject h in arr.OfType<JObject>())
            {
                // Amounts are stored as absolute values, so -500 and 500 both become 500. Time is
                // in Unix seconds; a missing time becomes the 1970 epoch and sorts last.
                history.Add(new Purchase
                {
                    Item = (string?)h["item"] ?? "",
                    Action = (string?)h["action"] ?? "",
                    Currency = (string?)h["currency"] ?? "",
                    Amount = Math.Abs((int?)h["amount"] ?? 0),
                    Time = DateTimeOffset.FromUnixTimeSeconds((long?)h["time"] ?? 0)
                });
            }
        }
        history = history.OrderByDescending(h => h.Time).ToList();

        return new ShopSnapshot
        {
            Ok = true,
            Ap = (int?)state["credits"] ?? 0,
            Credits = (int?)state["tokens"] ?? 0,
            OwnedCount = (state["owned"] as JArray)?.Count ?? 0,
            History = history
        };
    }
}
