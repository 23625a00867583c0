/*
 * Builds the JavaScript run in the scene page and checks what comes back. Each reply passes a size
 * cap, is unwrapped from the JSON string envelope where ExecuteScriptAsync returns one, and is
 * parsed with a depth limit of 12; any JsonException becomes null. SanitizeReport copies only
 * known keys, with numbers clamped to fixed ranges, and BuildSetScript sends that result back to
 * the page.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using App2;

namespace Catalog;

// Scene report JSON in both directions: replies from the page are read strictly and bounded, and
// sanitised reports are rebuilt from known keys with clamped values. Kept apart from WebView2.
internal static class SceneReportJson
{
    /// <summary>
    /// The cap counts characters (string Length), not bytes, and is applied before any parse.
    /// </summary>
    public const int MaxReport = 64 * 1024;

    // Reads window.vibeScene.light in one round trip.
    public const string ReadScript
        = "(() => { try { const s = window.vibeScene; const l = s ? s.light : undefined; " +
          "return JSON.stringify({ l: l === undefined ? null : l }); } " +
          "catch (x) { return 'null'; } })()";

    public static string BuildAssignScript(IReadOnlyCollection<string> c)
        => BuildInvokeScript(c, "value_mcd_est");

    public static string BuildClearScript(IReadOnlyCollection<string> c)
        => BuildInvokeScript(c, "value_meanIntensity");

    /// <summary>
    /// The ids are serialised as a JSON array, which is also a valid JavaScript literal, so each id
    /// arrives quoted and escaped. d goes between single quotes as it is, so only the two fixed
    /// names above belong there. ParseLightState reads back the b and t members this script builds.
    /// </summary>
    static string BuildInvokeScript(IReadOnlyCollection<string> c, string d)
    {
        var e = JsonSerializer.Serialize(c);
        return "String((async () => { try { const f = '" + d + "'; const r = await vibeApp.invoke(" + e + "); " +
               "return JSON.stringify({ b: r[f], t: await vibeApp.invoke('info.temperature') }); } " +
               "catch (e) { return 'null'; } })())";
    }

    public static string? ExtractLight(string? c)
        => ParseLightState(c)?.Brightness;

    // Null when the reply is malformed; either field is null when the page did not supply an object.
    public static (string? Brightness, string? Temperature)? ParseLightState(string? c)
    {
        // The outer cap is larger than MaxReport because an escaped envelope is longer than the
        // text it wraps.
        if (string.IsNullOrEmpty(c) || c.Length > 256 * 1024) return null;
        try
        {
            var outer = JsonSerializer.Deserialize<string>(c);      // the ExecuteScriptAsync envelope
            if (string.IsNullOrEmpty(outer) || outer.Length > MaxReport) return null;
            using var d = JsonDocument.Parse(outer, new JsonDocumentOptions { MaxDepth = 12 });
            if (d.RootElement.ValueKind != JsonValueKind.Object) return null;
            var b = d.RootElement.TryGetProperty("b", out var bv) && bv.ValueKind == JsonValueKind.Object
                ? bv.GetRawText() : null;
            // A missing or non-object t gives the text "null", not a null reference, while a
            // missing b gives null. ExtractLight returns only b.
            var t = d.RootElement.TryGetProperty("t", out var tv) && tv.ValueKind == JsonValueKind.Object
                ? tv.GetRawText() : "null";
            return (b, t);
        }
        catch (JsonException) { return null; }
    }

    // The event map: one object per id, filtered to the ids given; level and peak are optional
    // finite numbers. A malformed reply gives null.
    public static IReadOnlyDictionary<string, TimeWindow>? ParseEventMap(string json, IReadOnlyCollection<string> c)
    {
        if (json == null || json.Length > MaxReport) return null;
        try
        {
            using var d = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
            if (d.RootElement.ValueKind != JsonValueKind.Object) return null;
            var o = new Dictionary<string, TimeWindow>();
            foreach (var p in d.RootElement.EnumerateObject())
            {
                // Ids outside c and non-object values are skipped, and a repeated id overwrites
                // the earlier one. Only a JSON true sets the "c" flag, so the string "true" or the
                // number 1 gives false.
                if (!c.Contains(p.Name) || p.Value.ValueKind != JsonValueKind.Object) continue;
                o[p.Name] = new TimeWindow(ReadNumber(p.Value, "l"), ReadNumber(p.Value, "pk"),
                                      p.Value.TryGetProperty("c", out var col) && col.ValueKind == JsonValueKind.True);
            }
            return o;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Strings, booleans and numbers that are not finite doubles read as null rather than failing.
    /// </summary>
    static double? ReadNumber(JsonElement c, string d)
        => c.TryGetProperty(d, out var e) && e.ValueKind == JsonValueKind.Number
           && e.TryGetDouble(out var v) && double.IsFinite(v) ? v : null;

    // Rebuilds a report from its known keys only; null when nothing usable remains or the input is
    // malformed, never an exception.
    public static string? SanitizeReport(string? c)
    {
        if (string.IsNullOrWhiteSpace(c) || c.Length > MaxReport) return null;
        try
        {
            using var d = JsonDocument.Parse(c, new JsonDocumentOptions { MaxDepth = 12 });
            if (d.RootElement.ValueKind != JsonValueKind.Object) return null;
            using var s = new MemoryStream();
            using (var w = new Utf8JsonWriter(s))
            {
                // n counts the members actually written. Output keys come in this fixed order
                // whatever the input order, and unknown keys are dropped.
                var n = 0;
                w.WriteStartObject();
                foreach (var k in new[] { "subjectId", "scene", "variant" })
                    if (d.RootElement.TryGetProperty(k, out var v) && WriteStar(v, w, k))
                        n++;
                if (d.RootElement.TryGetProperty("source", out var src) && WriteStar(src, w, "source"))
                    n++;
                // luma is clamped to 0..16, so 20 becomes 16 and -3 becomes 0.
                if (ReadClamped(d.RootElement, "luma", 0, 16) is { } luma)
                {
                    w.WriteNumber("luma", luma);
                    n++;
                }
                if (d.RootElement.TryGetProperty("light", out var f) && WriteLight(f, w))
                    n++;
                w.WriteEndObject();
                // Returning here throws away the "{}" already written, so an object with no usable
                // member gives null.
                if (n == 0) return null;
            }
            return Encoding.UTF8.GetString(s.ToArray());
        }
        catch (JsonException) { return null; }
    }

    // One star: position is three finite clamped coordinates, direction and range are optional.
    static bool WriteStar(JsonElement c, Utf8JsonWriter d, string e)
    {
        if (c.ValueKind != JsonValueKind.Object) return false;
        // A vector of the wrong length or with non-numeric items counts as absent. Position [20,
        // -20, 1] becomes [16, -16, 1], while direction clamps to 0..16.
        var position = c.TryGetProperty("position", out var p) ? ReadVector(p, -16, 16) : null;
        var direction = c.TryGetProperty("direction", out var q) ? ReadVector(q, 0, 16) : null;
        var range = ReadClamped(c, "range", 0, 16);
        // A star with nothing usable writes no property, so SanitizeReport does not count it.
        if (position == null && direction == null && range == null) return false;
        d.WritePropertyName(e);
        d.WriteStartObject();
        if (position != null)
        {
            d.WritePropertyName("position");
            WriteVector(d, position);
        }
        if (direction != null)
        {
            d.WritePropertyName("direction");
            WriteVector(d, direction);
        }
        if (range is { } r)
            d.WriteNumber("range", r);
        d.WriteEndObject();
        return true;
    }

    static bool WriteLight(JsonElement c, Utf8JsonWriter d)
    {
        // range is required and is clamped to 0..1 before the check. 5 becomes 1, while 0 or -2
        // clamp to 0 and reject the whole light.
        if (c.ValueKind != JsonValueKind.Object || ReadClamped(c, "range", 0, 1) is not { } candela || candela <= 0)
            return false;
        d.WritePropertyName("light");
        d.WriteStartObject();
        d.WriteNumber("range", candela);
        foreach (var (name, low, high) in new[] { ("angle", 0.0, 1), ("softness", 0, 1), ("blur", 0, 1),
                                                  ("distance", -10000, 10000), ("height", 0, 100),
                                                  ("colorTemperature", 0, 1), ("saturation", 0, 1) })
            if (ReadClamped(c, name, low, high) is { } v)
                d.WriteNumber(name, v);
        // The value is clamped to the int range and truncated toward zero: 2.7 gives 2, -2.7 gives
        // -2, and 1e12 gives 2147483647.
        if (ReadClamped(c, "shadowMaps", int.MinValue, int.MaxValue) is { } shadowMaps)
            d.WriteNumber("shadowMaps", Math.Truncate(shadowMaps));
        // tint needs exactly two numbers, each clamped to ±1000000.
        if (c.TryGetProperty("tint", out var tint)
            && ReadVector(tint, -1000000, 1000000, 2) is { } tintValue)
        {
            d.WritePropertyName("tint");
            WriteVector(d, tintValue);
        }
        // Up to four points, each three finite clamped coordinates.
        if (c.TryGetProperty("points", out var points) && points.ValueKind == JsonValueKind.Array)
        {
            var kept = new List<double[]>();
            // Invalid points are skipped without being counted. The loop stops once four valid
            // points are kept, so later entries are never read.
            foreach (var p in points.EnumerateArray())
            {
                if (ReadVector(p, 0, 16) is { } v)
                    kept.Add(v);
                if (kept.Count == 4) break;
            }
            if (kept.Count > 0)
            {
                d.WritePropertyName("points");
                d.WriteStartArray();
                foreach (var p in kept) WriteVector(d, p);
                d.WriteEndArray();
            }
        }
        d.WriteEndObject();
        return true;
    }

    // Exactly the declared length; any non-finite element rejects the whole vector.
    static double[]? ReadVector(JsonElement c, double min, double max, int size = 3)
    {
        // Checking the length first lets v be filled by position without overrunning. With 0..16,
        // [0.5, 20, -1] gives [0.5, 16, 0].
        if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() != size)
            return null;
        var v = new double[size];
        var i = 0;
        foreach (var item in c.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var x) || !double.IsFinite(x))
                return null;
            v[i++] = Math.Clamp(x, min, max);
        }
        return v;
    }

    static double? ReadClamped(JsonElement c, string name, double min, double max)
        => c.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var v)
           && double.IsFinite(v) ? Math.Clamp(v, min, max) : null;

    static void WriteVector(Utf8JsonWriter c, double[] v)
    {
        c.WriteStartArray();
        foreach (var x in v) c.WriteNumberValue(x);
        c.WriteEndArray();
    }

    /// <summary>
    /// window.vibeScene?. makes the statement do nothing when the page has no scene object, and a
    /// null report passes null as the argument.
    /// </summary>
    public static string BuildSetScript(string? clean)
        => clean != null
            ? "window.vibeScene?.setLightCapabilities(" + Canonicalize(clean) + ");"
            : "window.vibeScene?.setLightCapabilities(null);";

    static string Canonicalize(string c)
    {
        using var d = JsonDocument.Parse(c);
        return JsonSerializer.Serialize(d.RootElement);
    }
}
