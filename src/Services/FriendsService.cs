/*
 * Wraps the backend RPC calls for the friends list and the party invite channel, and turns their
 * JSON replies into result objects. Every call goes through the injected BackendClient.RpcAsync
 * with a p_action name and an optional p_command object. A reply whose Transport flag is false
 * becomes a result carrying only a Code; otherwise the JSON is handed to the static Parse or
 * ParseParty. Each invite action returns a fresh snapshot parsed from its reply, so a caller can
 * replace its invite list with it. Outcomes are reported through Ok and Code strings, and the bye
 * call swallows its exceptions.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrarix.Launcher.Services;

/// <summary>
/// One row of the friends list as built by Parse, where Name is never empty and Level is at least
/// 1.
/// </summary>
public sealed class Friend
{
    public string Name { get; init; } = "";
    public string Tag { get; init; } = "";
    public string AvatarId { get; init; } = "";
    public string FrameId { get; init; } = "";
    public int Level { get; init; }
    public Presence Presence { get; init; }
    /// <summary>Unix seconds.</summary>
    public long LastSeen { get; init; }
    public string GameId { get; init; } = "";
}

/// <summary>
/// Ok is true only when Parse accepted the reply; on failure Friends stays empty and Code holds the
/// reason.
/// </summary>
public sealed class FriendsResult
{
    public bool Ok { get; init; }
    public string Code { get; init; } = "";
    public List<Friend> Friends { get; init; } = new();
    /// <summary>
    /// Taken from counts.friends in the reply, so it can exceed the number of rows actually parsed.
    /// </summary>
    public int Total { get; init; }
    public int Incoming { get; init; }
}

/// <summary>A pending invite: kind "group" or "room".</summary>
public sealed class PartyInvite
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string From { get; init; } = "";
    public string Code { get; init; } = "";
    public int Count { get; init; }
    /// <summary>Seconds.</summary>
    public int ExpiresIn { get; init; }
}

public sealed class PartySnapshotResult
{
    public bool Ok { get; init; }
    public string Code { get; init; } = "";
    public List<PartyInvite> Invites { get; init; } = new();
}

public sealed class FriendsService(BackendClient backend)
{
    /// <summary>
    /// Both "launcher" and "menu" count as Online, and null or any unrecognised status, e.g.
    /// "away", falls to Offline.
    /// </summary>
    public static Presence ParsePresence(string? status) => status switch
    {
        "launcher" or "menu" => Presence.Online,
        "searching" => Presence.Searching,
        "room" => Presence.InRoom,
        "match" => Presence.InMatch,
        _ => Presence.Offline
    };

    public async Task<FriendsResult> ListAsync(CancellationToken cancel = default)
    {
        var reply = await backend.RpcAsync("bp_friends_v1", new JObject { ["p_action"] = "list", ["p_command"] = null }, true, cancel);
        // Only transport failures are mapped here: "missing" becomes service_unavailable,
        // "unauthorized" becomes account_required and any other code becomes network. A reply that
        // arrived but reports ok false is handled by Parse.
        if (!reply.Transport)
            return new FriendsResult { Code = reply.Code == "missing"
                ? "service_unavailable" : reply.Code == "unauthorized" ? "account_required" : "network" };
        return Parse(reply.Json as JObject);
    }

    // Polled state of the group/invite channel.
    public async Task<PartySnapshotResult> PollPartyAsync(CancellationToken cancel = default)
    {
        var reply = await backend.RpcAsync("bp_launcher_party_v1",
            new JObject { ["p_action"] = "state", ["p_command"] = null }, true, cancel);
        // Uses the same transport-code mapping as ListAsync.
        if (!reply.Transport)
            return new PartySnapshotResult { Code = reply.Code == "missing"
                ? "service_unavailable" : reply.Code == "unauthorized" ? "account_required" : "network" };
        return ParseParty(reply.Json as JObject);
    }

    public async Task<PartySnapshotResult> AcceptGroupInviteAsync(string id, CancellationToken cancel = default)
    {
        var reply = await backend.RpcAsync("bp_launcher_party_v1",
            new JObject { ["p_action"] = "group_accept", ["p_command"] = new JObject { ["id"] = id } }, true, cancel);
        // Unlike the list and poll calls, the invite actions pass the transport code through
        // unmapped.
        if (!reply.Transport)
            return new PartySnapshotResult { Code = reply.Code };
        return ParseParty(reply.Json as JObject);
    }

    public async Task<PartySnapshotResult> PrepareRoomInviteAsync(string id, CancellationToken cancel = default)
    {
        var reply = await backend.RpcAsync("bp_launcher_party_v1",
            new JObject { ["p_action"] = "room_prepare", ["p_command"] = new JObject { ["id"] = id } }, true, cancel);
        if (!reply.Transport)
            return new PartySnapshotResult { Code = reply.Code };
        return ParseParty(reply.Json as JObject);
    }

    public async Task<PartySnapshotResult> DeclineInviteAsync(string id, CancellationToken cancel = default)
    {
        var reply = await backend.RpcAsync("bp_launcher_party_v1",
            new JObject { ["p_action"] = "decline", ["p_command"] = new JObject { ["id"] = id } }, true, cancel);
        if (!reply.Transport)
            return new PartySnapshotResult { Code = reply.Code };
        return ParseParty(reply.Json as JObject);
    }

    // Best-effort goodbye on launcher close.
    public async Task SendLauncherByeAsync(CancellationToken cancel = default)
    {
        try
        {
            // The reply is ignored and any exception is swallowed, so a failed call does not
            // surface while the launcher closes.
            await backend.RpcAsync("bp_launcher_party_v1",
                new JObject { ["p_action"] = "bye", ["p_command"] = null }, true, cancel);
        }
        catch (Exception)
        {
        }
    }

    public static PartySnapshotResult ParseParty(JObject? root)
    {
        if (root is null)
            return new PartySnapshotResult { Code = "network" };
        // A missing ok counts as failure here, unlike Parse, where it counts as success. A failed
        // reply without a code gets "unavailable", and a successful one gets an empty code.
        bool ok = (bool?)root["ok"] ?? false;
        string code = (string?)root["code"] ?? (ok ? "" : "unavailable");
        List<PartyInvite> invites = [];
        // Invites are read from state.invites first, falling back to a top-level invites array.
        if ((root["state"]?["invites"] ?? root["invites"]) is JArray arr)
        {
            foreach (JObject row in arr.OfType<JObject>())
            {
                string id = (string?)row["id"] ?? "";
                string from = (string?)row["from"] ?? "";
                string kind = (string?)row["kind"] ?? "";
                // Rows lacking an id or sender, or with a kind other than group or room, are
                // dropped without failing the snapshot; non-object entries were already skipped by
                // OfType.
                if (id.Length == 0 || from.Length == 0)
                    continue;
                if (kind != "group" && kind != "room")
                    continue;
                invites.Add(new PartyInvite
                {
                    Id = id,
                    Kind = kind,
                    From = from,
                    Code = (string?)row["code"] ?? "",
                    Count = (int?)row["count"] ?? 0,
                    ExpiresIn = (int?)row["expiresIn"] ?? 0
                });
            }
        }

        return new PartySnapshotResult { Ok = ok, Code = code, Invites = invites };
    }

    public static FriendsResult Parse(JObject? root)
    {
        if (root is null)
            return new FriendsResult { Code = "network" };
        // An absent ok is treated as success, so a reply holding only a friends array still
        // parses.
        if (!((bool?)root["ok"] ?? true))
            return new FriendsResult { Code = (string?)root["code"] ?? "unavailable" };
        List<Friend> friends = [];
        if (root["friends"] is JArray arr)
        {
            foreach (JObject row in arr.OfType<JObject>())
            {
                string name = (string?)row["name"] ?? "";
                if (name.Length == 0)
                    continue;
                // Level is clamped to at least 1, so a missing level, 0 or -3 all give 1. GameId
                // comes from the first of game, game_id or gameId present in the row.
                friends.Add(new Friend
                {
                    Name = name,
                    Tag = (string?)row["tag"] ?? "",
                    AvatarId = (string?)row["avatar"] ?? "",
                    FrameId = (string?)row["frame"] ?? "",
                    Level = Math.Max(1, (int?)row["level"] ?? 1),
                    Presence = ParsePresence((string?)row["status"]),
                    LastSeen = (long?)row["lastSeen"] ?? 0,
                    GameId = (string?)row["game"] ?? (string?)row["game_id"] ?? (string?)row["gameId"] ?? ""
                });
            }
        }
        // Total falls back to Friends.Count only when counts or counts.friends is missing, and
        // Incoming defaults to 0.
        JObject? counts = root["counts"] as JObject;
        return new FriendsResult
        {
            Ok = true,
            Friends = friends,
            Total = (int?)counts?["friends"] ?? friends.Count,
            Incoming = (int?)counts?["incoming"] ?? 0
        };
    }
}
