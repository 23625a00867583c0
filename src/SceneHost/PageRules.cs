using System.Text.Json;
using App;
using Licensing;
using Resources;

namespace SceneHost;

/// <summary>A message a page sent to the tray program.</summary>
internal sealed class ViewMessage
{
    public string Type { get; init; } = "";
    public string Scene { get; init; } = "";
    public string Id { get; init; } = "";
    public string Value { get; init; } = "";
    public string Arg { get; init; } = "";
    public string Cmd { get; init; } = "";
    public double Height { get; init; }
    public double Width { get; init; }
    public double MarginTop { get; init; }
    public double MarginLeft { get; init; }
    public int Seq { get; init; }
    public (double, double, double, double)? Rect { get; init; }
}

/// <summary>The rules for what pages send and ask for.</summary>
internal static class LinkRules
{
    /// <summary>
    /// Reads a page message: an object whose type is under the same key the program sends its own
    /// under; null when it isn't one.
    /// </summary>
    public static ViewMessage? ParseMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || Text(r, Strings.dD()) is not { Length: > 0 } type) return null;
            return new ViewMessage
            {
                Type = type,
                Scene = Text(r, "scene") ?? "",
                Id = Text(r, "id") ?? "",
                Value = Text(r, "value") ?? "",
                Arg = Text(r, "arg") ?? "",
                Cmd = Text(r, "cmd") ?? "",
                Height = Number(r, "height"),
                Width = Number(r, "width"),
                MarginTop = Number(r, "marginTop"),
                MarginLeft = Number(r, "marginLeft"),
                Seq = (int)Number(r, "seq"),
                Rect = r.TryGetProperty("rect", out var rect) && rect.ValueKind == JsonValueKind.Array && rect.GetArrayLength() == 4
                    && rect.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number)
                    ? (rect[0].GetDouble(), rect[1].GetDouble(), rect[2].GetDouble(), rect[3].GetDouble()) : null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement r, string key) =>
        r.TryGetProperty(key, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.True => Strings.dj(),
            JsonValueKind.False => "false",
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        } : null;

    private static double Number(JsonElement r, string key) =>
        r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;

    /// <summary>A sharing command Pro keeps for itself becomes the Pro purchase when the licence doesn't unlock Pro.</summary>
    public static (string Command, string Value) GateProCommand(string command, string value, LicenseState? licence) =>
        licence is { ProUnlocked: false } && ShareCommands.IsRestrictedCommand(command, value) ? (Strings.dx(), value) : (command, value);

    /// <summary>The purchase page: the upgrade for a licence held, the welcome page otherwise.</summary>
    public static string ChooseLabel(string command, LicenseState? licence) =>
        licence is { Kind: LicenseState2.Licensed } ? LicenceService.SecretPath : LicenceService.WelcomePath;

    /// <summary>The site's page of that name in the language, or null when the name isn't a page name.</summary>
    public static string? ResolvePage(string value, string lang) =>
        value.Length is > 0 and <= 40 && value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            ? UpdateFeed.Site + value + "?lang=" + Uri.EscapeDataString(lang) : null;
}

/// <summary>Reads "key: value" arguments.</summary>
internal static class HeaderParser
{
    public static (string, string)? ParseHeader(string text)
    {
        int colon = text.IndexOf(':');
        if (colon <= 0) return null;
        string key = text[..colon].Trim(), value = text[(colon + 1)..].Trim();
        return key.Length > 0 ? (key, value) : null;
    }
}

/// <summary>The line another copy sends to have the running one show its window.</summary>
internal static class WindowSignals
{
    public static bool IsWindowShown(string line) => line == Strings.EQ();
}
