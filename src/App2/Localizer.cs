using System.Text.Json;
using Catalog;

namespace App2;

/// <summary>
/// The page strings of one language, read from <c>strings/&lt;lang&gt;.json</c> in the pages
/// folder, with English behind it. A key no file holds reads as itself.
/// </summary>
internal sealed class Localizer
{
    private readonly Dictionary<string, string> _text;
    private readonly string _lang;

    private Localizer(Dictionary<string, string> text, string lang) => (_text, _lang) = (text, lang);

    public static Localizer Load(string folder, string lang)
    {
        var text = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in new[] { "en", lang }.Distinct())
        {
            try
            {
                var path = Path.Combine(folder, "strings", name + ".json");
                if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) is { } read)
                    foreach (var (key, value) in read) text[key] = value;
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
            }
        }
        return new Localizer(text, lang);
    }

    public string this[string key] => _text.TryGetValue(key, out var value) ? value : key;

    /// <summary>The scene's name in this language.</summary>
    public string Translate(SceneDefinition scene) => Translations.GetName(scene, _lang) ?? scene.Name;

    /// <summary>The string with its <c>{name}</c> placeholder filled in.</summary>
    public string Format(string key, string name, string value) => this[key].Replace("{" + name + "}", value);
}
