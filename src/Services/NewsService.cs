/*
 * Loads launcher news from the bp_news_v1 RPC and turns its JSON items into NewsItem objects
 * sorted newest first. When the call fails at transport, returns no JSON object, or yields zero
 * items, the same parser runs over a bundled snapshot string instead. NewsResult tells the UI
 * which source was used. NewsItem resolves a title and body per language through a fallback chain
 * that ends at English or French.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrarix.Launcher.Services;

/// <summary>
/// Launcher news entry. The primary source is the bp_news_v1 RPC; the launcher
/// falls back to a bundled snapshot when the RPC fails.
/// </summary>
public sealed class NewsItem
{
    public string Id { get; init; } = "";
    public DateTimeOffset PublishedAt { get; init; }
    public string TitleFr { get; init; } = "";
    public string TitleEn { get; init; } = "";
    public string BodyFr { get; init; } = "";
    public string BodyEn { get; init; } = "";
    public Dictionary<string, string> Titles { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Bodies { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string ImageUrl { get; init; } = "";
    public string Tag { get; init; } = "";
    public string ActionUrl { get; init; } = "";

    /// <summary>
    /// Lookup order is the per-language dictionary for the normalized code, then for French the
    /// fr/en fields, otherwise the "en" dictionary entry, then TitleEn, then TitleFr. For example
    /// "pt-BR" becomes "pt"; with no Portuguese title it returns the English one, or French when
    /// English is blank.
    /// </summary>
    public string Title(string lang)
    {
        string l = NormalizeLang(lang);
        if (Titles.TryGetValue(l, out string? t) && !string.IsNullOrWhiteSpace(t))
            return t;
        if (l == "fr")
            return string.IsNullOrWhiteSpace(TitleFr) ? TitleEn : TitleFr;
        if (Titles.TryGetValue("en", out t) && !string.IsNullOrWhiteSpace(t))
            return t;
        return string.IsNullOrWhiteSpace(TitleEn) ? TitleFr : TitleEn;
    }

    /// <summary>
    /// Same fallback chain as Title, applied to the body dictionary and body fields.
    /// </summary>
    public string Body(string lang)
    {
        string l = NormalizeLang(lang);
        if (Bodies.TryGetValue(l, out string? b) && !string.IsNullOrWhiteSpace(b))
            return b;
        if (l == "fr")
            return string.IsNullOrWhiteSpace(BodyFr) ? BodyEn : BodyFr;
        if (Bodies.TryGetValue("en", out b) && !string.IsNullOrWhiteSpace(b))
            return b;
        return string.IsNullOrWhiteSpace(BodyEn) ? BodyFr : BodyEn;
    }

    /// <summary>Maps catalog language codes (incl. pt-PT → pt) to bundled JSON keys.</summary>
    private static string NormalizeLang(string? lang)
    {
        // Blank or null input maps to English, and any code beginning with "pt" collapses to "pt".
        // Other regional codes keep only the part before the first hyphen, so "de-AT" gives "de".
        if (string.IsNullOrWhiteSpace(lang))
            return "en";
        string code = lang.Trim().ToLowerInvariant();
        if (code.StartsWith("pt"))
            return "pt";
        if (code.Contains('-'))
            code = code.Split('-')[0];
        return code;
    }
}

public sealed class NewsResult
{
    /// <summary>True when the items came from the live RPC, false when the bundled
    /// snapshot was used (the RPC is unreachable or empty).</summary>
    public bool Live { get; init; }
    public List<NewsItem> Items { get; init; } = new();
    public string Source { get; init; } = "bundled";
}

public sealed class NewsService
{
    private readonly BackendClient backend;
    private readonly Func<string?> bundled;

    public NewsService(BackendClient backend, Func<string?> bundledJson)
    {
        this.backend = backend;
        this.bundled = bundledJson;
    }

    /// <summary>
    /// The result is live only when the RPC reached the server, returned a JSON object and its
    /// items array parsed to at least one entry. Every other outcome goes to the bundled snapshot,
    /// tagged with the reply code. The limit is sent to the server only; the bundled snapshot is
    /// not cut to it.
    /// </summary>
    public async Task<NewsResult> LoadAsync(int limit = 20, CancellationToken cancel = default)
    {
        // Public RPC: no user token.
        RpcReply reply = await backend.RpcAsync("bp_news_v1", new JObject { ["p_limit"] = limit },
            false, cancel);

        if (reply.Transport && reply.Json is JObject root)
        {
            var items = ParseItems(root["items"] as JArray);
            if (items.Count > 0)
                return new NewsResult { Items = items, Live = true, Source = "bp_news_v1" };
        }

        return Fallback(reply.Code);
    }

    /// <summary>Bundled snapshot only.</summary>
    public NewsResult Bundled()
    {
        return Fallback("");
    }

    /// <summary>
    /// A throwing snapshot provider or unparseable JSON leaves an empty item list. Source is
    /// "bundled-empty" when no reply code was given, as in Bundled, and otherwise "bundled:" plus
    /// the code, whatever the snapshot contained.
    /// </summary>
    private NewsResult Fallback(string code)
    {
        string? raw = null;
        try { raw = bundled(); } catch (Exception) { }

        var items = new List<NewsItem>();
        if (!string.IsNullOrEmpty(raw))
        {
            try
            {
                // Dates stay strings, so ParseItems reads the offset the file gives.
                JToken t = JsonConvert.DeserializeObject<JToken>(raw, BackendClient.DatesAsStrings)!;
                // File shape: { "items": [...] }; accept a bare array too.
                items = ParseItems((t as JObject)?["items"] as JArray ?? t as JArray);
            }
            catch (Exception) { }
        }

        return new NewsResult { Items = items, Live = false, Source = string.IsNullOrEmpty(code) ? "bundled-empty" : "bundled:" + code };
    }

    /// <summary>
    /// Non-object array entries are skipped. Every property named title_xx or body_xx is gathered
    /// into a dictionary with a lowercase key, so further languages need no code change. The fixed
    /// Fr/En fields are copied from those dictionaries.
    /// </summary>
    public static List<NewsItem> ParseItems(JArray? arr)
    {
        var items = new List<NewsItem>();
        if (arr is null)
            return items;
        foreach (JObject o in arr.OfType<JObject>())
        {
            // A date with no offset is read as UTC. A missing or unreadable one becomes
            // DateTimeOffset.MinValue and sorts after every dated item.
            DateTimeOffset when = DateTimeOffset.TryParse((string?)o["published_at"],
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                ? d : DateTimeOffset.MinValue;

            var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var bodies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty p in o.Properties())
            {
                if (p.Name.StartsWith("title_", StringComparison.OrdinalIgnoreCase))
                    titles[p.Name.Substring("title_".Length).ToLowerInvariant()] = p.Value?.ToString() ?? "";
                else if (p.Name.StartsWith("body_", StringComparison.OrdinalIgnoreCase))
                    bodies[p.Name.Substring("body_".Length).ToLowerInvariant()] = p.Value?.ToString() ?? "";
            }

            // An item without an id gets a fresh random one, so its id differs on each parse.
            items.Add(new NewsItem
            {
                Id = (string?)o["id"] ?? Guid.NewGuid().ToString("N"),
                PublishedAt = when,
                TitleFr = titles.GetValueOrDefault("fr") ?? (string?)o["title_fr"] ?? "",
                TitleEn = titles.GetValueOrDefault("en") ?? (string?)o["title_en"] ?? "",
                BodyFr = bodies.GetValueOrDefault("fr") ?? (string?)o["body_fr"] ?? "",
                BodyEn = bodies.GetValueOrDefault("en") ?? (string?)o["body_en"] ?? "",
                Titles = titles,
                Bodies = bodies,
                ImageUrl = (string?)o["image_url"] ?? "",
                Tag = (string?)o["tag"] ?? "",
                ActionUrl = (string?)o["action_url"] ?? ""
            });
        }
        return items.OrderByDescending(n => n.PublishedAt).ToList();
    }
}
