namespace Catalog;

/// <summary>One scene as the catalog knows it.</summary>
internal sealed record SceneDefinition(
    string Id,
    string Name,
    string File,
    string Thumbnail,
    bool Custom,
    ProfileSource Source = ProfileSource.BuiltIn,
    string? Group = null,
    string? LightingTip = null,
    bool StillOnly = false,
    string? ThumbnailFile = null,
    Level? Info = null,
    bool NeedsMouth = false,
    Translations? I18n = null,
    string? Glimpse = null,
    string? Link = null,
    double? GlimpseSpeed = null,
    string? Host = null,
    bool NeedsNewerApp = false);
