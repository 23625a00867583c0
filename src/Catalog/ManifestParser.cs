using System.Text.Json;

namespace Catalog;

/// <summary>
/// Reads the scene part of a manifest: description, screenshots, settings, events and calm
/// options, in the shape the gallery page is handed them. A bad entry is skipped and named in
/// <c>problems</c>; the rest of the scene still loads.
/// </summary>
internal static class ManifestParser
{
    private static readonly string[] MediaTypes = [".png", ".jpg", ".jpeg", ".webp", ".gif", ".mp4", ".webm"];

    public static bool IsValidSceneId(string id) => SceneLibrary.IsValidSceneId(id);

    /// <summary>A relative, forward-slash path inside the scene to an image or video.</summary>
    public static bool IsMediaPath(string path) =>
        PathGuard.Problem(path) == null && !path.EndsWith('/') && !path.Contains('\\')
        && MediaTypes.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Null when the scene declares none of the parts.</summary>
    public static Level? ParseScene(JsonElement description, JsonElement screenshots, JsonElement options,
        JsonElement events, List<string> problems, JsonElement calm)
    {
        if (new[] { description, screenshots, options, events, calm }.All(e => e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null))
            return null;
        string? text = null;
        if (description.ValueKind == JsonValueKind.String) text = PageConfig.TrimTo(description.GetString()!, 400);
        else if (description.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) problems.Add("description is not text");

        var shots = new List<string>();
        var speeds = new List<double>();
        foreach (var item in Items(screenshots, "screenshots", problems))
        {
            // A screenshot is a path, or an object with a file and a playback speed.
            var file = item.ValueKind == JsonValueKind.String ? item.GetString() : Text(item, "file");
            if (file == null || !IsMediaPath(file)) { problems.Add("screenshot skipped"); continue; }
            shots.Add(file);
            speeds.Add(item.ValueKind == JsonValueKind.Object && item.TryGetProperty("speed", out var s)
                && s.TryGetDouble(out var v) && double.IsFinite(v) && v > 0 ? v : 1d);
        }

        var settings = new List<Setting>();
        foreach (var item in Items(options, "options", problems))
        {
            if (Entry(item, problems, "option", settings.Select(x => x.Id)) is not var (id, label)) continue;
            var kind = Text(item, "type") == "choice" ? SettingKind.Choice : SettingKind.Bool;
            var choices = new List<SettingChoice>();
            if (kind == SettingKind.Choice)
                foreach (var c in Items(item.TryGetProperty("choices", out var list) ? list : default, "choices", problems))
                    if (Entry(c, problems, "choice", choices.Select(x => x.Id)) is var (cid, clabel)) choices.Add(new SettingChoice(cid, clabel));
            if (kind == SettingKind.Choice && choices.Count == 0) { problems.Add("option " + id + " has no choices"); continue; }
            var fallback = kind == SettingKind.Choice ? choices[0].Id : "false";
            var given = item.TryGetProperty("default", out var d) ? d.ValueKind switch
            {
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.String => d.GetString(),
                _ => null,
            } : null;
            var value = kind == SettingKind.Choice ? (choices.Any(c => c.Id == given) ? given! : fallback) : given ?? fallback;
            settings.Add(new Setting(id, label, kind, value, Media(item), choices, Text(item, "note")));
        }

        var slides = new List<Slide>();
        foreach (var item in Items(events, "events", problems))
            if (Entry(item, problems, "event", slides.Select(x => x.Id)) is var (id, label))
                slides.Add(new Slide(id, label, Text(item, "description"), Media(item)));

        var hints = new List<Hint>();
        foreach (var item in Items(calm, "calm", problems))
            if (Entry(item, problems, "calm option", hints.Select(x => x.Id)) is var (id, label))
                hints.Add(new Hint(id, label, Text(item, "note")));

        return new Level(text, shots, settings, slides, hints, speeds);
    }

    private static IEnumerable<JsonElement> Items(JsonElement list, string name, List<string> problems)
    {
        if (list.ValueKind == JsonValueKind.Array) return list.EnumerateArray();
        if (list.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) problems.Add(name + " is not a list");
        return [];
    }

    /// <summary>The id and label of an entry, or null when the id is not usable or repeats one before it.</summary>
    private static (string Id, string Label)? Entry(JsonElement item, List<string> problems, string what, IEnumerable<string> seen)
    {
        var id = Text(item, "id");
        if (id == null || !IsValidSceneId(id) || seen.Contains(id)) { problems.Add(what + " skipped: bad or repeated id"); return null; }
        return (id, Text(item, "label") is { Length: > 0 } label ? PageConfig.TrimTo(label, PageConfig.MaxEventLabel) : id);
    }

    private static string? Text(JsonElement item, string key) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static string? Media(JsonElement item) => Text(item, "screenshot") is { } path && IsMediaPath(path) ? path : null;
}
