using System.Text.Json;
using System.Text.Json.Serialization;

namespace App2;

/// <summary>The tray program's settings, kept as JSON in the settings file.</summary>
internal sealed class AppSettings
{
    public string SizeName { get; set; } = SizePresets.LabelFor(PresentationSize.Medium);

    [JsonIgnore]
    public PresentationSize Size
    {
        get => SizePresets.TryParse(SizeName, out var size) ? size : PresentationSize.Medium;
        set => SizeName = SizePresets.LabelFor(value);
    }

    public int? PanelX { get; set; }
    public int? PanelY { get; set; }
    public int PinDone { get; set; }
    public bool GhostOut { get; set; }
    public bool SetupDone { get; set; }
    public bool SlowNoted { get; set; }
    public bool KeepOnTop { get; set; }
    public bool IncludeOthers { get; set; }
    public bool SceneLighting { get; set; } = true;
    public bool CalmMode { get; set; }
    /// <summary>The ghost setting as the scene host reads it.</summary>
    [JsonIgnore]
    public bool Caller => GhostOut;
    public string? Webcam { get; set; }
    public int RestSeconds { get; set; } = (int)App.RestPolicy.DefaultAfterSeconds;
    public bool? Watermark { get; set; }
    public string? Corner { get; set; }
    public string? CornerSize { get; set; }
    public WindowState? Window { get; set; }

    /// <summary>The scene settings chosen, by scene folder and setting id.</summary>
    public Dictionary<string, Dictionary<string, string>> Options { get; set; } = new();

    public IReadOnlyDictionary<string, string> GetOptions(string folder) =>
        Options.TryGetValue(folder, out var chosen) ? chosen : new Dictionary<string, string>();

    public void SetOption(string folder, string id, string value)
    {
        if (!Options.TryGetValue(folder, out var chosen)) Options[folder] = chosen = new();
        chosen[id] = value;
    }

    /// <summary>The settings in the file, or the defaults when it is missing or unreadable.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new AppSettings();
    }

    /// <summary>Writes beside the file and moves it over, so an interrupted save keeps the old one.</summary>
    public void Save(string path)
    {
        try
        {
            Licensing.ArchiveCache.WriteFileAtomic(Path.GetFullPath(path), JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>Where the main window was: its restored rectangle in pixels, whether it was maximized, and the dpi it had.</summary>
internal sealed record WindowState(int X, int Y, int Width, int Height, bool Maximized = false, uint Dpi = 96);
