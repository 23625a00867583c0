namespace Catalog;

/// <summary>The values of a scene's settings: checked, remembered and put into its address.</summary>
internal static class ChoiceResolver
{
    /// <summary>The value as the setting stores it, or null when the setting doesn't take it.</summary>
    public static string? ResolveChoice(Setting setting, string value) => setting.Type switch
    {
        SettingKind.Bool => value is "true" or "false" ? value : null,
        _ => setting.Choices.FirstOrDefault(c => c.Id == value)?.Id,
    };

    /// <summary>The saved value when the setting still takes it, else the setting's default.</summary>
    public static string ResolveSavedChoice(Setting setting, IReadOnlyDictionary<string, string>? saved) =>
        saved != null && saved.TryGetValue(setting.Id, out var value) && ResolveChoice(setting, value) is { } known ? known : setting.Default;

    /// <summary>Every setting with its current value, and the calm flag, as a query string.</summary>
    public static string BuildQueryString(Level? info, IReadOnlyDictionary<string, string>? marks, bool calm)
    {
        var parts = (info?.Options ?? []).Select(o => Uri.EscapeDataString(o.Id) + "=" + Uri.EscapeDataString(ResolveSavedChoice(o, marks)));
        if (calm && info?.DeclaresCalm == true) parts = parts.Append("calm=1");
        return string.Join('&', parts);
    }

    /// <summary>The file with the query added to any it already has.</summary>
    public static string AppendQuery(string file, string query) =>
        query.Length == 0 ? file : file + (file.Contains('?') ? '&' : '?') + query;

    /// <summary>Applies a value in place; when the page doesn't take it, the scene is loaded again instead.</summary>
    public static async Task<bool> RunWithReload(Func<Task<bool>> apply, Action reload)
    {
        if (await apply()) return true;
        reload();
        return false;
    }
}
