using System.Globalization;
using System.Text.Json;

namespace Catalog;

/// <summary>
/// The scripts the host runs in scene pages, and the readers of what they answer. A scene page
/// exposes <c>window.vibeScene</c> with <c>configure</c>, <c>set</c> and <c>trigger</c>; each script
/// answers true when the page took the call.
/// </summary>
internal static class SceneScripts
{
    private static string Call(string method, params object?[] args) =>
        "(() => { try { const s = window.vibeScene; return !!(s && typeof s." + method + " === 'function' && s." + method + "("
        + string.Join(",", args.Select(a => JsonSerializer.Serialize(a))) + ") !== false); } catch (e) { return false; } })()";

    /// <summary>Hands a configuration object, given as JSON, to the page.</summary>
    public static string Configure(string cfg) => Call("configure", JsonDocument.Parse(cfg).RootElement);

    /// <summary>Hands a configuration with its revision to the page.</summary>
    public static string Configure(string cfg, long revision) => Call("configure", JsonDocument.Parse(cfg).RootElement, revision);

    /// <summary>Triggers an event at a time, with extra data as JSON text.</summary>
    public static string Trigger(string id, long at, string extra) => Call("trigger", id, at, extra.Length == 0 ? null : JsonDocument.Parse(extra).RootElement);

    /// <summary>Triggers an event at a time; <paramref name="wantsScript"/> asks for the effect script.</summary>
    public static string Trigger(string id, long at, bool wantsScript) => Call("trigger", id, at, wantsScript);

    /// <summary>Sets a setting of a scene.</summary>
    public static string Set(string id, object value, long at) => Call("set", id, value, at);

    /// <summary>The extra data of an event: whether the effect runs, and where the caller was dragged to.</summary>
    public static string EventExtra(bool wantsScript, (double, double)? offset) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["effect"] = wantsScript,
        ["offset"] = offset is { } o ? new[] { o.Item1, o.Item2 } : null,
    });

    /// <summary>The stands a page reports: each id with the time it took it, oldest first.</summary>
    public static IReadOnlyList<(string, long)> ReadStands(string json)
    {
        var stands = new List<(string, long)>();
        foreach (var item in Items(json))
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                && item.TryGetProperty("at", out var at) && at.TryGetInt64(out long when))
                stands.Add((id.GetString()!, when));
        return stands;
    }

    /// <summary>Where the caller was dragged to, from <c>[x, y]</c>, or null.</summary>
    public static (double, double)? ReadOffset(string json)
    {
        var xy = Items(json).ToList();
        return xy.Count == 2 && xy.All(v => v.ValueKind == JsonValueKind.Number) ? (xy[0].GetDouble(), xy[1].GetDouble()) : null;
    }

    /// <summary>Each item of a JSON list, as its own JSON text.</summary>
    public static IEnumerable<string> ListItems(string json) => Items(json).Select(i => i.GetRawText()).ToList();

    /// <summary>Whether the page took the call.</summary>
    public static bool WasTaken(string result) => result == "true";

    private static IEnumerable<JsonElement> Items(string? json)
    {
        if (string.IsNullOrEmpty(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList() : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
