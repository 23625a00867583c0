using System.Text.Json;
using System.Linq;
using Resources;

namespace Catalog;

/// <summary>
/// Per-language copy carried by a scene.
///
/// Every language is optional. A language that is absent falls back to the English text
/// the caller passes in, so a scene with no text for one locale still shows English.
/// </summary>
internal sealed class Translations
{
    private const int MaxLabel = 80;
    private const int MaxNote = 160;
    private const int MaxDescription = 400;
    private const int MaxTip = 160;

    private readonly Dictionary<string, SceneTranslation> _by;

    private Translations(Dictionary<string, SceneTranslation> d) => _by = d;

    /// <summary>The copy for one language, or null when that language has none at all.</summary>
    public SceneTranslation? ForLanguage(string language) => _by.TryGetValue(language, out var v) ? v : null;

    /// <summary>Reads every known language block; null when none of them is present.</summary>
    public static Translations? FromJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;

        var byLanguage = new Dictionary<string, SceneTranslation>();
        foreach (var language in Languages)
        {
            // A missing or non-object block leaves that language out, so ForLanguage returns null
            // for it and every getter falls back to the English text it is given.
            if (!root.TryGetProperty(language, out var block) || block.ValueKind != JsonValueKind.Object) continue;

            byLanguage[language] = new SceneTranslation(
                ReadText(block, Strings.hG(), MaxLabel),
                ReadText(block, Strings.DQ(), MaxDescription),
                block.TryGetProperty(Strings.cg(), out var tip) ? ReadText(tip, Strings.hg(), MaxTip) : null,
                ReadEntries(block, Strings.Ds(), Strings.DQ(), MaxNote),
                ReadEntries(block, Strings.DS(), Strings.hH(), MaxNote),
                ReadEntries(block, Strings.Dr(), Strings.hH(), MaxNote));
        }

        // Null rather than an empty instance when no language block was usable.
        return byLanguage.Count != 0 ? new Translations(byLanguage) : null;
    }

    /// <summary>A trimmed, non-empty string of at most <paramref name="max"/> characters with
    /// no control characters, or null.</summary>
    private static string? ReadText(JsonElement element, string key, int max)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out var value)
            || value.ValueKind != JsonValueKind.String) return null;

        // GetString cannot return null here because the value kind was checked as String.
        var text = value.GetString()!.Trim();
        // Trimming comes before the length check, so surrounding spaces do not count toward max.
        // For example, "  Rain  " becomes "Rain", length 4. Over-long text is dropped whole, not
        // cut short.
        if (text.Length == 0 || text.Length > max || text.Any(char.IsControl)) return null;
        return text;
    }

    private static Dictionary<string, TranslatedLabel> ReadEntries(JsonElement block, string section, string noteKey, int maxNote)
    {
        var entries = new Dictionary<string, TranslatedLabel>();
        if (!block.TryGetProperty(section, out var list) || list.ValueKind != JsonValueKind.Object) return entries;

        foreach (var entry in list.EnumerateObject())
        {
            // Keys that fail the scene-id check are skipped silently.
            if (!ManifestParser.IsValidSceneId(entry.Name)) continue;

            var label = ReadText(entry.Value, Strings.hh(), MaxLabel);
            // An entry without a usable label is dropped entirely, even if it has a valid note, so
            // every stored entry has a non-null Label.
            if (label is null) continue;

            // If a key appears twice in the JSON object, the later entry overwrites the earlier
            // one.
            entries[entry.Name] = new TranslatedLabel(
                label,
                ReadText(entry.Value, noteKey, maxNote),
                section == Strings.Ds() ? ReadText(entry.Value, Strings.hI(), MaxLabel) : null);
        }
        return entries;
    }

    /// <summary>The scene's own name in this language. Only built-in scenes whose page sits in
    /// a folder named after their id carry one.</summary>
    public static string? GetName(SceneDefinition scene, string language)
    {
        // Custom and Company scenes never get a translated name. Any other scene gets one only
        // when the part of File before the first '/' or '?' equals Id: "rain/page?x" qualifies for
        // id "rain".
        if (scene.Custom || scene.Source == ProfileSource.Company || scene.File.Split('/', '?')[0] != scene.Id) return null;
        // Unlike the other getters, there is no English fallback, so a missing translation returns
        // null.
        return language == Strings.Br() ? scene.Name : scene.I18n?.ForLanguage(language)?.Name;
    }

    /// <summary>The scene's own description in this language.</summary>
    public static string GetDescription(SceneDefinition scene, string language, string english) =>
        scene.I18n?.ForLanguage(language)?.Description ?? english;

    /// <summary>The scene's own tip in this language.</summary>
    public static string GetTip(SceneDefinition scene, string language, string english) =>
        scene.I18n?.ForLanguage(language)?.Tip ?? english;

    /// <summary>The name of an event. The scene's own translation wins, then the scene's own
    /// event list, then English.</summary>
    public static string GetEventLabel(SceneDefinition scene, string language, string eventId, string english)
    {
        if (scene.I18n?.ForLanguage(language) is { } text && text.Events.TryGetValue(eventId, out var own))
            return own.Label;
        // When the scene has no translation entry, the first event in Info with a matching Id
        // supplies the label. Only then does the English text apply.
        return scene.Info?.Events.FirstOrDefault(e => e.Id == eventId)?.Label ?? english;
    }

    /// <summary>An event's off-switch label in this language.</summary>
    public static string GetEventOffLabel(SceneDefinition scene, string language, string eventId, string english) =>
        scene.I18n?.ForLanguage(language) is { } text && text.Events.TryGetValue(eventId, out var own) && own.OffLabel is not null
            ? own.OffLabel
            : english;

    /// <summary>An event's explanation in this language.</summary>
    public static string GetEventNote(SceneDefinition scene, string language, string eventId, string english) =>
        scene.I18n?.ForLanguage(language) is { } text && text.Events.TryGetValue(eventId, out var own) && own.Note is not null
            ? own.Note
            : english;

    /// <summary>A calm option's label in this language.</summary>
    public static string GetCalmLabel(SceneDefinition scene, string language, string optionId, string english) =>
        scene.I18n?.ForLanguage(language) is { } text && text.Calm.TryGetValue(optionId, out var own)
            ? own.Label
            : english;

    /// <summary>A calm option's one-liner in this language.</summary>
    public static string GetCalmNote(SceneDefinition scene, string language, string optionId, string english) =>
        scene.I18n?.ForLanguage(language) is { } text && text.Calm.TryGetValue(optionId, out var own) && own.Note is not null
            ? own.Note
            : english;

    /// <summary>A settings option's label in this language.</summary>
    public static string GetOptionLabel(SceneDefinition scene, string language, string optionId, string english) =>
        scene.I18n?.ForLanguage(language) is { } text && text.Options.TryGetValue(optionId, out var own)
            ? own.Label
            : english;

    /// <summary>A settings option's one-liner in this language.</summary>
    public static string GetOptionNote(SceneDefinition scene, string language, string optionId, string english) =>
        scene.I18n?.ForLanguage(language) is { } text && text.Options.TryGetValue(optionId, out var own) && own.Note is not null
            ? own.Note
            : english;

    /// <summary>
    /// Only these keys are read from the JSON, and in this order; any other language block is
    /// ignored.
    /// </summary>
    public static readonly string[] Languages =
    [
        Strings.ES(), Strings.Et(),
        Strings.ET(), Strings.Es(),
        Strings.EU(), Strings.Eu(),
    ];
}
