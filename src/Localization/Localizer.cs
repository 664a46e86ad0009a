using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Talrarix.Launcher.Localization;

public sealed record LanguageInfo(string Code, string NativeName, string SiteCode);

/// <summary>
/// The launcher's translations, one flat JSON object of strings per language. A missing key
/// falls back to English then French then the key itself, so a table that is a few strings
/// behind shows a string rather than a hole. <see cref="Language"/> raises
/// <c>PropertyChanged</c> for itself and for the indexer, so bindings refresh.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>The site's eight languages; the site still has its own switcher, this is for the launcher's chrome.</summary>
    public static readonly IReadOnlyList<LanguageInfo> All =
    [
        new("fr", "Français", "fr"),
        new("en", "English", "en"),
        new("it", "Italiano", "it"),
        new("es", "Español", "es"),
        new("pt", "Português", "pt-br"),
        new("de", "Deutsch", "de"),
        new("nl", "Nederlands", "nl"),
        new("tr", "Türkçe", "tr"),
    ];

    /// <summary>
    /// The default instance loads nothing, so every lookup returns the key itself until Use
    /// installs a real one.
    /// </summary>
    public static Localizer Instance { get; private set; } = new(_ => null);

    /// <summary>Replaces <see cref="Instance"/>.</summary>
    public static void Use(Localizer l) => Instance = l;

    readonly Func<string, string> loader;
    readonly Dictionary<string, Dictionary<string, string>> tables = new();
    string language = "fr";

    public Localizer(Func<string, string> loader) => this.loader = loader;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Language
    {
        get => language;
        set
        {
            // Normalizing first means an unknown or tableless code becomes "fr" before the
            // comparison, so setting such a code while on French raises no event.
            value = Normalize(value);
            if (value == language) return;
            language = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            // "Item[]" is the name bindings listen on for indexer changes; without it bound
            // strings keep the old language.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>The culture for dates and numbers in the current language.</summary>
    public CultureInfo Culture => CultureOf(language);

    /// <summary>
    /// The culture for a language code; <c>pt</c> is <c>pt-PT</c>, and a culture the machine
    /// does not know falls back to the invariant culture.
    /// </summary>
    public static CultureInfo CultureOf(string code)
    {
        // A culture-name error is caught and becomes the invariant culture, so a code the machine
        // does not know never throws here.
        try { return CultureInfo.GetCultureInfo(code == "pt" ? "pt-PT" : code); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>The languages that have a non-empty table.</summary>
    public IEnumerable<LanguageInfo> Available => All.Where(l => Table(l.Code).Count > 0);

    public string Normalize(string code)
    {
        code = (code ?? "").Trim().ToLowerInvariant();
        // Region suffixes are cut, so "pt-BR" and "en_US" map to "pt" and "en".
        if (code.Length > 2) code = code[..2];
        // Naming a code that has no table falls back to "fr" even when its table is also empty;
        // the French table is assumed present.
        return All.Any(l => l.Code == code) && Table(code).Count > 0 ? code : "fr";
    }

    /// <summary>The language to use when there is no saved choice: the OS language if there is a table for it, else English, else French.</summary>
    public string Resolve(string saved)
    {
        if (!string.IsNullOrEmpty(saved)) return Normalize(saved);
        try
        {
            var ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            if (All.Any(l => l.Code == ui) && Table(ui).Count > 0) return ui;
        }
        catch { }
        // An exception reading the UI culture is swallowed and treated like an unsupported OS
        // language.
        return Table("en").Count > 0 ? "en" : "fr";
    }

    /// <summary>The current language's code on the site.</summary>
    public string SiteCode => All.First(l => l.Code == language).SiteCode;

    public string this[string key]
    {
        get
        {
            if (Table(language).TryGetValue(key, out var v)) return v;
            if (Table("en").TryGetValue(key, out v)) return v;
            if (Table("fr").TryGetValue(key, out v)) return v;
            return key;
        }
    }

    public string Format(string key, params object[] args)
    {
        // A translation whose placeholders do not match args comes back unformatted instead of
        // throwing.
        try { return string.Format(Culture, this[key], args); }
        catch (FormatException) { return this[key]; }
    }

    public bool Has(string key) => Table(language).ContainsKey(key) || Table("en").ContainsKey(key) || Table("fr").ContainsKey(key);

    /// <summary>
    /// Each code's table is loaded at most once and cached, including an empty table after a failed
    /// or blank load, so a broken pack is not retried.
    /// </summary>
    Dictionary<string, string> Table(string code)
    {
        if (tables.TryGetValue(code, out var t)) return t;
        t = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var json = loader(code);
            if (!string.IsNullOrEmpty(json))
                foreach (var p in JObject.Parse(json).Properties())
                    if (p.Value.Type == JTokenType.String && !p.Name.StartsWith("_")) t[p.Name] = (string)p.Value;
        }
        catch (Exception) { /* a break in the pack is fallbacks, not a broken launcher */ }
        return tables[code] = t;
    }
}
