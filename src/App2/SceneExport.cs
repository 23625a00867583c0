/*
 * Builds the JSON and anonymous objects that describe scenes, licence status and live effect state
 * for a page. StateToJson is the top-level entry: it derives licence flags from a SceneSnapshot
 * and builds scene tiles through TileOf. TileOf in turn calls SceneToJson and the asset-path
 * helpers. Every text comes from the nested App.Language table or from Translations, and
 * SavedOptions and NameOf are static delegates that callers can replace before exporting.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog;
using Licensing;

namespace App2;

internal static class SceneExport
{
    /// <summary>
    /// Replaceable hook keyed by scene id; by default it returns an empty dictionary, so no saved
    /// values reach ChoiceResolver.
    /// </summary>
    public static Func<string, IReadOnlyDictionary<string, string>> SavedOptions = _ => new Dictionary<string, string>();
    public static Func<SceneDefinition, string> NameOf = s => s.Name;
    /// <summary>
    /// Read once at type initialisation, so it is the fallback language whenever SceneToJson gets
    /// no lang argument.
    /// </summary>
    public static string Lang = App.Language[0];

    public const string ThumbHost = "thumbs.vcb";
    public const double DefaultGlimpseSpeed = 3;
    public const int TrayRecent = 8;

    public static string LicenceStatusText(LicenseState? l) =>
        l is not { } licence ? App.Language[60] : licence.Kind switch
        {
            LicenseState2.Licensed => licence.IsPro ? App.Language[60] : App.Language[55],
            LicenseState2.Trial => App.Language[58],
            LicenseState2.Grace => App.Language[57],
            _ => App.Language[59],
        };

    /// <summary>
    /// For a trial on Day 3 this gives 15 - 3 + 1 = 13; from Day 15 onward Math.Max holds it at 1.
    /// Non-trial or null licences give 0.
    /// </summary>
    public static int TrialDaysLeft(LicenseState? l) =>
        l is { Kind: LicenseState2.Trial } trial ? Math.Max(1, 15 - trial.Day + 1) : 0;

    static object TileOf(SceneDefinition s) => new
    {
        id = s.Id,
        name = NameOf.Invoke(s),
        thumb = ThumbnailPath(s),
        art = GlimpsePath(s),
        speed = GlimpseSpeed(s),
        options = SceneToJson(s),
    };

    public static string? AssetPath(SceneDefinition s, string? path)
    {
        // Custom scenes never get hosted asset URLs, and an empty path yields null rather than a
        // bare host URL.
        if (s.Custom || string.IsNullOrEmpty(path)) return null;
        if (!ManifestParser.IsMediaPath(path)) return null;
        return "https://" + ThumbHost + "/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
    }

    public static JsonObject SceneToJson(SceneDefinition s, string? lang = null)
    {
        lang ??= Lang;
        var saved = SavedOptions.Invoke(s.Id);
        var info = s.Info;
        // Name and speed are paired before filtering so that "shots" and "sizes" stay
        // index-aligned after screenshots with no URL are dropped. GetShotSpeed still receives the
        // original index. The info! is only reached when Screenshots came from a non-null info.
        var screens = (info?.Screenshots ?? [])
            .Select((f, i) => (Name: AssetPath(s, f), Size: info!.GetShotSpeed(i)))
            .Where(x => x.Name != null)
            .ToList();
        return new JsonObject
        {
            ["description"] = Translations.GetDescription(s, lang, info?.Description) ?? "",
            ["shots"] = new JsonArray([.. screens.Select(x => (JsonNode?)JsonValue.Create(x.Name!))]),
            ["sizes"] = new JsonArray([.. screens.Select(x => (JsonNode?)JsonValue.Create(x.Size))]),
            ["options"] = new JsonArray([.. (info?.Options ?? []).Select(o =>
            {
                var node = new JsonObject
                {
                    ["id"] = o.Id,
                    ["label"] = Translations.GetOptionLabel(s, lang, o.Id, o.Label),
                    ["type"] = o.Type == SettingKind.Choice ? "choice" : "bool",
                    ["default"] = JsonSerializer.SerializeToNode(o.NormalizeValue(o.Default)),
                    ["value"] = JsonSerializer.SerializeToNode(o.NormalizeValue(ChoiceResolver.ResolveSavedChoice(o, saved))),
                    ["screenshot"] = AssetPath(s, o.Screenshot),
                    ["note"] = Translations.GetOptionNote(s, lang, o.Id, o.Note),
                };
                // Only choice options carry a "choices" array; bool options omit the key entirely.
                if (o.Type == SettingKind.Choice)
                    node["choices"] = new JsonArray([.. o.Choices.Select(c => (JsonNode?)new JsonObject { ["id"] = c.Id, ["label"] = c.Label })]);
                return (JsonNode?)node;
            })]),
            ["calm"] = new JsonArray([.. (info?.Calm ?? []).Select(f => (JsonNode?)new JsonObject
            {
                ["id"] = f.Id,
                ["label"] = Translations.GetCalmLabel(s, lang, f.Id, f.Label),
                ["note"] = Translations.GetCalmNote(s, lang, f.Id, f.Note),
            })]),
            ["events"] = new JsonArray([.. (info?.Events ?? []).Select(e => (JsonNode?)new JsonObject
            {
                ["id"] = e.Id,
                ["label"] = Translations.GetEventLabel(s, lang, e.Id, e.Label),
                ["description"] = Translations.GetEventNote(s, lang, e.Id, e.Description),
                ["screenshot"] = AssetPath(s, e.Screenshot),
            })]),
        };
    }

    public static string? ThumbnailPath(SceneDefinition s)
    {
        // Unlike AssetPath, this normalises backslashes itself and does not check
        // ManifestParser.IsMediaPath.
        if (s.Custom || string.IsNullOrEmpty(s.Thumbnail)) return null;
        var name = s.Thumbnail.Replace('\\', '/');
        return "https://" + ThumbHost + "/" + string.Join('/', name.Split('/').Select(Uri.EscapeDataString));
    }

    public static string? GlimpsePath(SceneDefinition s) => AssetPath(s, s.Glimpse?.Replace('\\', '/'));

    /// <summary>
    /// A speed is reported only when a glimpse URL exists, falling back to DefaultGlimpseSpeed when
    /// the scene sets none.
    /// </summary>
    public static double? GlimpseSpeed(SceneDefinition s) => GlimpsePath(s) is null ? null : s.GlimpseSpeed ?? DefaultGlimpseSpeed;

    /// <summary>
    /// Recent entries come before liked ones, so on a duplicate id the recent copy is kept. The
    /// current scene is excluded before the cap is applied.
    /// </summary>
    public static List<SceneDefinition> MergeRelatedScenes(SceneDefinition current, IReadOnlyList<SceneDefinition> recent, IReadOnlyList<SceneDefinition> liked, int cap) =>
        [.. recent.Concat(liked)
            .Where(s => s.Id != current.Id)
            .DistinctBy(s => s.Id)
            .Take(cap)];

    public static List<SceneDefinition> RecentScenes(SceneDefinition current, IReadOnlyList<SceneDefinition> recent) =>
        [.. recent.Where(s => s.Id != current.Id).DistinctBy(s => s.Id).Take(TrayRecent)];

    public static string EventLabel(SceneDefinition s, string lang, EffectDefinition st, bool flip = false) =>
        flip && st.OffLabel is not null ? Translations.GetEventOffLabel(s, lang, st.Id, st.OffLabel) ?? st.OffLabel : Translations.GetEventLabel(s, lang, st.Id, st.Label);

    public static (string Name, bool State, bool Busy) EventButtonState(SceneDefinition s, string lang, EffectDefinition st, ViewState v, bool overlapped = false)
    {
        var name = EventLabel(s, lang, st, v.On);
        var state = v.On;
        // Loading and Held always count as busy; Running counts only when the caller reports an
        // overlap.
        var busy = v.Phase is RunState.Loading or RunState.Held || (v.Phase == RunState.Running && overlapped);
        return (name, state, busy);
    }

    /// <summary>
    /// OffLabel and label are emitted only for effects that define an off label, and phase falls
    /// back to "off" when no view exists.
    /// </summary>
    static object Holder(SceneDefinition s, EffectDefinition st, ViewState? v) => new
    {
        id = st.Id,
        name = EventLabel(s, Lang, st, v?.On == true),
        icon = st.Icon ?? "",
        offLabel = st.OffLabel is null ? null : Translations.GetEventOffLabel(s, Lang, st.Id, st.OffLabel),
        label = st.OffLabel is null ? null : Translations.GetEventLabel(s, Lang, st.Id, st.Label),
        phase = v?.Name ?? "off",
        on = v?.On == true,
        fromMs = v?.LoadingFromMs,
        fromTime = v?.LineStartMs,
        toTime = v?.LineEndMs,
    };

    public static JsonObject StateToJson(SceneSnapshot i, int port)
    {
        var lic = i.Licence;
        // A missing licence is treated as pro, while held substitutes an edition-2 licence for the
        // watermark and size checks.
        var pro = lic is not { } l || l.ProUnlocked;
        var held = lic ?? LicenseState.FromEdition(2);
        var what = LicenceStatusText(lic);
        // Language[59] is the fallback arm of LicenceStatusText, so an unrecognised licence kind
        // or a non-live snapshot hides every view.
        var have = i.Live && what != App.Language[59];
        var views = pro && have && i.States is not null
            ? i.States.Views.ToDictionary(v => v.Id, v => v)
            : new Dictionary<string, ViewState>();
        var now = i.States?.NowUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only the first running view drives "anim". With LineStartMs 1000, LineEndMs 4000 and now
        // 2500, this yields len 3000 and at 1500.
        var star = views.Values.FirstOrDefault(v => v.Phase == RunState.Running);
        var js = JsonSerializer.SerializeToNode(new
        {
            port,
            theme = i.Dark ? "dark" : "light",
            licence = what,
            pro,
            days = TrialDaysLeft(i.Licence),
            managed = i.CompanyNoSeat && lic is { Kind: not LicenseState2.None },
            who = lic?.NeedName ?? "",
            hello = !have ? App.Language[47] : i.Starting ? App.Language[46] : App.Language[45],
            scene = TileOf(i.Scene),
            recent = RecentScenes(i.Scene, i.Recent).Select(TileOf).ToArray(),
            liked = new[] { i.Scene }.Concat(MergeRelatedScenes(i.Scene, i.Recent, i.All, 5)).Select(TileOf).ToArray(),
            events = i.Events.Select(st => Holder(i.Scene, st, views.GetValueOrDefault(st.Id))).ToArray(),
            now,
            eventsBusy = i.EventsBusy && pro && have,
            anim = star is { LineStartMs: { } from, LineEndMs: { } to } ? new { id = star.Id, len = to - from, at = now - from } : null,
            calm = i.CalmMode,
            ui = new { wm = WatermarkPolicy.IsWatermarkRequired(held, i.Watermark), gate = WatermarkPolicy.ShowsWatermark(held), merch = WatermarkPolicy.IsUnmarkedFree(held) },
            ghost = i.GhostOut,
            others = i.IncludeOthers,
            quality = SizePresets.LabelFor(SizePresets.ClampToEntitlement(i.Size, lic ?? LicenseState.FromEdition(2))),
        })!.AsObject();
        // These keys are added after serialisation because "present" holds a deep-cloned JsonNode
        // rather than a plain value.
        js["mode"] = pro && what != App.Language[59] && i.Mode == "present" ? "present" : "mine";
        js["present"] = pro && what != App.Language[59] ? i.Present?.DeepClone() : null;
        // Prices appear only when the snapshot has them; the tuple items map to month, year and
        // lifetime in that order.
        if (i.Prices is var prices && prices.HasValue)
        {
            var p = prices.Value;
            js["prices"] = JsonSerializer.SerializeToNode(new { month = p.Item1, year = p.Item2, lifetime = p.Item3 });
        }
        return js;
    }

    /// <summary>The page's own hidden string table: each entry reads as its own key.</summary>
    private static class App
    {
        /// <summary>
        /// Shared by the static Lang field and every status, greeting and comparison string in the
        /// export.
        /// </summary>
        public static readonly HiddenTable Language = new();
    }

    private sealed class HiddenTable
    {
        /// <summary>
        /// Returns a readable placeholder such as "Language[59]". Equality checks against
        /// App.Language[59] therefore compare these generated strings.
        /// </summary>
        public string this[int index] => "Language[" + index + "]";
    }
}
