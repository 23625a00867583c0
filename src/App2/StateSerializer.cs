/*
 * Adds fields to the JSON from SceneExport.StateToJson: scene groups, camera lists, license key,
 * prices, update status and display flags. Every scene passes through Scene, so all scene entries
 * share one shape and carry a group name that the group ordering recognizes. Smaller helpers map
 * license, activation and access values to the strings the payload uses.
 */
using System.Text.Json.Nodes;
using App;
using Catalog;
using Licensing;
using Resources;

namespace App2;

// Assembles the JSON payload sent to the app's UI, built off the scene snapshot and the options.
internal static class StateSerializer
{
    /// <summary>
    /// Each assignment below replaces any field of the same name that StateToJson already set.
    /// </summary>
    public static JsonObject BuildSceneState(SceneSnapshot c, CaptureOptions d, int e)
    {
        JsonObject a = SceneExport.StateToJson(c, e);
        a[Strings.Dv()] = Scene(c.Scene, d);
        // Empty groups are dropped except Strings.eP(). Strings.eP() comes first, Strings.eo()
        // second, and the rest follow in their existing order because OrderBy is stable.
        a[Strings.eH()] = System.Text.Json.JsonSerializer.SerializeToNode(d.Groups
            .Where(g => g.Scenes.Count > 0 || g.Name == Strings.eP())
            .OrderBy(g => g.Name == Strings.eP() ? 0 : g.Name == Strings.eo() ? 1 : 2)
            .Select(g => new
            {
                name = g.Name,
                label = g.Name == Strings.eP() ? Strings.kO()
                    : g.Name == Strings.eo() ? Strings.St() : Strings.Ia(),
                scenes = g.Scenes.Select(s => Scene(s, d)).ToArray(),
            })
            .ToArray());
        a[Strings.eh()] = d.LiveView;
        a[Strings.eI()] = d.AtLogin;
        a[Strings.ei()] = d.Problem;
        a[Strings.eJ()] = d.SlowNote;
        a[Strings.ej()] = d.Fps;
        a[Strings.eK()] = d.ImportError;
        a[Strings.ek()] = d.Maximized;
        a[Strings.eL()] = System.Text.Json.JsonSerializer.SerializeToNode(NetworkHosts.Hosts);
        // Holds the scenes of the Strings.eo() group, or none when that group is absent.
        var catalog = d.Groups.FirstOrDefault(g => g.Name == Strings.eo())?.Scenes ?? Array.Empty<SceneDefinition>();
        // samples puts the current scene before the catalog, keeps the first scene of each Id,
        // drops custom scenes and takes at most three. A custom current scene is therefore dropped
        // together with any catalog scene that shares its Id. noPick stays true until setup is
        // done, and also on a login launch.
        a[Strings.CK()] = System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            cams = d.Cams.Select(cam => new { deviceId = cam }).ToArray(),
            cam = d.Cam,
            samples = new[] { c.Scene }.Concat(catalog).DistinctBy(s => s.Id).Where(s => !s.Custom)
                .Take(3).Select(s => Scene(s, d)).ToArray(),
            sceneId = c.Scene.Id,
            noPick = !d.SetupDone || d.AtLogin,
        });
        a[Strings.el()] = d.Sheet;
        // Each byte of the Replace pair becomes a position label; without a pair the field is JSON
        // null.
        a[Strings.EH()] = d.Replace is { } replace
            ? System.Text.Json.JsonSerializer.SerializeToNode(new { who = ToPositionLabel(replace.Item1), with = ToPositionLabel(replace.Item2) })
            : null;
        // scheduled is always sent as false.
        a[Strings.EB()] = System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            text = d.KeyText,
            error = d.KeyError,
            scheduled = false,
        });
        // Item1 to Item3 of Prices become pro, studio and evolve.
        a[Strings.DW()] = System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            pro = d.Prices.Item1,
            studio = d.Prices.Item2,
            evolve = d.Prices.Item3,
        });
        a[Strings.BW()] = UpdateFeed.Own;
        a[Strings.eM()] = d.Resting;
        a[Strings.dr()] = d.RestSeconds;
        a[Strings.em()] = d.SceneLighting;
        a[Strings.eN()] = d.KeepOnTop;
        // Without update info the field is JSON null.
        a[Strings.ds()] = d.Update is { } u
            ? System.Text.Json.JsonSerializer.SerializeToNode(new
            {
                state = u.State,
                version = u.Version,
                reason = u.Reason,
                call = u.Call,
            })
            : null;
        // When a saved webcam is not among the current cams, Enumerable.Repeat with a count of 1
        // appends it once with ignore set; a count of 0 adds nothing. Both anonymous types have
        // the same shape, so Concat can join them. With no saved webcam, isDefault is true and
        // deviceId is Strings.g().
        a[Strings.dR()] = System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            isDefault = d.WebcamSaved == null,
            deviceId = d.WebcamSaved ?? Strings.g(),
            cams = d.Cams.Select(cam => new { deviceId = cam, ignore = false })
                .Concat(Enumerable.Repeat(new { deviceId = d.WebcamSaved ?? Strings.g(), ignore = true },
                    d.WebcamSaved != null && !d.Cams.Contains(d.WebcamSaved) ? 1 : 0))
                .ToArray(),
        });
        return a;
    }

    /// <summary>
    /// Company scenes use their own group name, or Strings.g() if they have none. Other scenes go
    /// to Strings.eP() when custom and to Strings.eo() otherwise, the names the group ordering
    /// looks for. A null Blocked delegate makes skip false, and a null tip becomes Strings.g().
    /// </summary>
    static JsonNode Scene(SceneDefinition scene, CaptureOptions d)
    {
        var id = scene.Id; var name = SceneExport.NameOf(scene);
        var thumb = SceneExport.ThumbnailPath(scene); var glimpse = SceneExport.GlimpsePath(scene);
        var speed = SceneExport.GlimpseSpeed(scene);
        var group = scene.Source == ProfileSource.Company ? scene.Group ?? Strings.g()
            : scene.Custom ? Strings.eP() : Strings.eo();
        return System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            id, name, thumb, glimpse, speed, group, tip = Translations.GetTip(scene, SceneExport.Lang, d.Tip(scene)) ?? Strings.g(),
            nope = scene.NeedsNewerApp, hasLink = scene.Link != null, skip = d.Blocked?.Invoke(scene) ?? false,
            benefit = SceneExport.SceneToJson(scene, null),
        });
    }

    /// <summary>
    /// A true d always gives false, and so does a null license.
    /// </summary>
    public static bool IsTrialLicense(LicenseState? c, bool d)
        => !d && c?.Kind == LicenseState2.Trial;

    /// <summary>
    /// 0 and 1 give Strings.en(); 2 to 255 give Strings.eO().
    /// </summary>
    public static string ToPositionLabel(byte kind)
        => kind < 2 ? Strings.en() : Strings.eO();

    /// <summary>
    /// Strings.co(), Strings.cP() and Strings.cn() map to themselves, Strings.ep() maps to
    /// Strings.cO(), and any other input gives null. accessOff is called only for the first three,
    /// and a true result turns them into Strings.cO(). For example, cP with access off yields cO.
    /// </summary>
    public static string? ResolveAccessMode(string c, Func<bool> accessOff)
    {
        string? mapped = c == Strings.co() ? Strings.co()
            : c == Strings.cP() ? Strings.cP()
            : c == Strings.cn() ? Strings.cn()
            : c == Strings.ep() ? Strings.cO()
            : null;
        if (mapped is null || mapped == Strings.cO()) return mapped;
        return accessOff() ? Strings.cO() : mapped;
    }

    /// <summary>
    /// Ok and NeedsConfirm are not errors; any result not listed falls to Strings.es().
    /// </summary>
    public static string? GetActivationError(ActivationResult c)
        => c switch
        {
            ActivationResult.Ok => null,
            ActivationResult.NeedsConfirm => null,
            ActivationResult.AlreadyLicensed => Strings.eQ(),
            ActivationResult.NotAKey => Strings.eq(),
            ActivationResult.Incomplete => Strings.eR(),
            ActivationResult.Edition => Strings.er(),
            ActivationResult.Revoked => Strings.eS(),
            _ => Strings.es(),
        };

    /// <summary>
    /// The enum's default value yields null; any other value gives its ToString text.
    /// </summary>
    public static string? ToNameOrNull(FileIssue c)
        => c != default ? c.ToString() : null;

    /// <summary>
    /// Licensed and Marked both give Strings.DP(); every other kind, and a null state, give
    /// Strings.EB().
    /// </summary>
    public static string GetLicenseLabel(LicenseState? c)
        => c?.Kind is LicenseState2.Licensed or LicenseState2.Marked ? Strings.DP() : Strings.EB();
}
