/*
 * Turns a page's JSON configuration into an immutable record, checking each field on its own so
 * that a bad value is logged through the optional callback and dropped while the rest still loads.
 * LoadFromFolder picks the source. It reads the folder's configuration file through
 * ContentResolver, and only when that is absent does it use JSON cut out of the page's HTML by
 * ExtractEmbeddedJson; either text then goes to ParseJson. ParseJson reads the top-level fields
 * itself and hands nested blocks to ReadEvents, ReadLighting, ReadStand with ReadPanel, and
 * ReadElevation, which share small number readers that yield null for missing or non-finite
 * values. With restricted set, only api, name, the light block without its tip, and events without
 * effects are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App2;
using Strings = global::Resources.Strings;

namespace Catalog;

/// <summary>
/// A page's configuration: placement, front image, lighting, transition
/// panels and timed events, read from the folder's JSON file or from JSON
/// embedded in the page itself.
/// </summary>
internal sealed record PageConfig(
    int Api = 1,
    string? Name = null,
    string? Description = null,
    BoxSize? Place = null,
    string? FrontImage = null,
    bool FrontLayer = false,
    bool HasLight = false,
    LightSetup? Light = null,
    bool LightLive = false,
    string? Tip = null,
    IReadOnlyList<Setting>? Options = null,
    IReadOnlyList<Hint>? Calm = null,
    IReadOnlyList<EffectDefinition>? Events = null,
    bool Point = false,
    HeadBounds? Lift = null,
    ScriptSourceKind Source = ScriptSourceKind.None,
    Transition? Stands = null)
{
    public const int SupportedApi = 1;
    public const int MaxName = 60;
    public const int MaxEvents = 8;
    public const int MaxEventId = 64;
    public const int MaxEventLabel = 40;
    public const int MaxEventDescription = 200;
    public const int MaxTip = 120;
    /// <summary>
    /// Upper bound in milliseconds for event times: 120000 ms is two minutes, inclusive, as checked
    /// by ReadMilliseconds.
    /// </summary>
    public const int MaxMs = 120000;
    /// <summary>
    /// Effect time used when an event names the accepted effect but gives no time, or gives one
    /// that ReadMilliseconds rejects.
    /// </summary>
    public const int DefaultEffectAtMs = 1500;
    /// <summary>
    /// Caps the configuration file's byte length in LoadFromFolder and the character length of
    /// embedded JSON in ExtractEmbeddedJson.
    /// </summary>
    public const int MaxJson = 262144;
    /// <summary>
    /// HTML reads are cut to this many bytes rather than refused, so anything past the limit is
    /// never searched.
    /// </summary>
    public const int MaxHtml = 8388608;

    /// <summary>
    /// All-default record with Source None; failure paths copy it with `with` to record where the
    /// bad input came from.
    /// </summary>
    public static readonly PageConfig None = new();

    /// <summary>
    /// Entries are compared against the lowercased result of Path.GetExtension, so they must be
    /// stored in that same form to match.
    /// </summary>
    private static readonly string[] ImageExtensions = new[] { Strings.Jr(), Strings.JS(), Strings.Js(), Strings.JT() };

    /// <summary>
    /// These accessors return empty arrays in place of null, so callers can enumerate without
    /// checking.
    /// </summary>
    public IReadOnlyList<Setting> OptionList => Options ?? Array.Empty<Setting>();

    public IReadOnlyList<Hint> CalmList => Calm ?? Array.Empty<Hint>();

    public IReadOnlyList<EffectDefinition> EventList => Events ?? Array.Empty<EffectDefinition>();

    /// <summary>
    /// ParseJson accepts any whole api of at least 1, so an api of 2 still parses and only sets
    /// this flag.
    /// </summary>
    public bool NeedsNewerApp => Api > SupportedApi;

    /// <summary>The lift applies only when no transition panels are configured.</summary>
    public HeadBounds? EffectiveLift => Stands != null ? null : Lift;

    /// <summary>
    /// True when there is no light block, or the block is marked live; HasLight true with LightLive
    /// false gives false.
    /// </summary>
    public bool FollowsPageLight => !HasLight || LightLive;

    /// <summary>The page's details, or null when there is nothing to show.</summary>
    public Level? BuildDetails()
    {
        // Each event becomes one slide carrying its id, label and description, in the same order
        // as the events.
        var slides = EventList.Select(e => new Slide(e.Id, e.Label, e.Description, null)).ToList();
        // Name and lighting play no part here; details exist only when there is a description,
        // options, calm hints or at least one event.
        if (Description != null || OptionList.Count != 0 || CalmList.Count != 0 || slides.Count != 0)
        {
            return new Level(Description, Array.Empty<string>(), OptionList, slides, CalmList, null);
        }
        return null;
    }

    public static PageConfig ParseJson(string json, Action<string>? log = null, ScriptSourceKind source = ScriptSourceKind.File, bool restricted = false)
    {
        // Every rejected field goes through this helper; with a null log the field is still
        // dropped, just without a message.
        void Drop(string field, string reason)
        {
            log?.Invoke(Strings.io() + field + Strings.TC() + reason + Strings.bB());
        }

        JsonDocument doc;
        try
        {
            // Trailing commas and comments are tolerated; nesting deeper than 24 throws
            // JsonException and ends up on the invalid-JSON path.
            doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 24,
            });
        }
        catch (JsonException)
        {
            log?.Invoke(Strings.iE());
            return None with { Source = source };
        }
        // Every JsonElement read must happen inside this block, because disposing the document
        // makes its elements unusable.
        using (doc)
        {
            var root = doc.RootElement;
            // An explicit JSON null counts as absent, so such fields are skipped without a Drop
            // message.
            bool Has(string key, out JsonElement value) =>
                root.TryGetProperty(key, out value)
                && value.ValueKind != JsonValueKind.Null
                && value.ValueKind != JsonValueKind.Undefined;

            // A root that parses but is not an object, such as an array, is refused as a whole.
            if (root.ValueKind != JsonValueKind.Object)
            {
                log?.Invoke(Strings.ie());
                return None with { Source = source };
            }

            // Stays 1 unless a whole number of at least 1 is given; 0, -3, 1.5 or a value beyond
            // Int32 range is dropped.
            var api = 1;
            if (Has(Strings.iF(), out var apiElement))
            {
                if (apiElement.ValueKind == JsonValueKind.Number && apiElement.TryGetInt32(out var parsedApi) && parsedApi >= 1)
                {
                    api = parsedApi;
                }
                else
                {
                    Drop(Strings.iF(), Strings.@if());
                }
            }

            string? name = null;
            if (Has(Strings.hG(), out var nameElement))
            {
                if (nameElement.ValueKind == JsonValueKind.String)
                {
                    name = TrimTo(nameElement.GetString()!, MaxName);
                }
                else
                {
                    Drop(Strings.hG(), Strings.iG());
                }
                // Applies only to the string branch: a name of spaces or control characters trims
                // to nothing and is treated as absent.
                if (name == "")
                {
                    name = null;
                }
            }

            BoxSize? place = null;
            if (!restricted && Has(Strings.ig(), out var placeElement))
            {
                // All three numbers must be present and finite, or the whole placement is dropped
                // with the shape reason.
                if (placeElement.ValueKind == JsonValueKind.Object
                    && ReadNumber(placeElement, Strings.iH()) is double size
                    && ReadNumber(placeElement, Strings.Cr()) is double offset
                    && ReadNumber(placeElement, Strings.ih()) is double scale)
                {
                    // Ranges are inclusive: size 0.1 to 1, offset 0 to 1, scale 0.1 to 1.5; size
                    // 0.05 drops the placement with the range reason.
                    if (size >= 0.1 && size <= 1 && offset >= 0 && offset <= 1 && scale >= 0.1 && scale <= 1.5)
                    {
                        place = new BoxSize(size, offset, scale);
                    }
                    else
                    {
                        Drop(Strings.ig(), Strings.iI());
                    }
                }
                else
                {
                    Drop(Strings.ig(), Strings.ii());
                }
            }

            string? frontImage = null;
            if (!restricted && Has(Strings.iJ(), out var frontElement))
            {
                if (frontElement.ValueKind != JsonValueKind.String)
                {
                    Drop(Strings.iJ(), Strings.iG());
                }
                else
                {
                    // Two extensions get their own rejection reason before the general file-name
                    // rule in IsSafeFileName is applied.
                    var extension = Path.GetExtension(frontElement.GetString())!.ToLowerInvariant();
                    if (extension == Strings.ij() || extension == Strings.iK())
                    {
                        Drop(Strings.iJ(), Strings.ik());
                    }
                    else if (IsSafeFileName(frontElement.GetString()!))
                    {
                        frontImage = frontElement.GetString();
                    }
                    else
                    {
                        Drop(Strings.iJ(), Strings.iL());
                    }
                }
            }

            var frontLayer = false;
            if (!restricted && Has(Strings.il(), out var layerElement))
            {
                // Only JSON true or false literals are accepted; a string or a number such as 1 is
                // dropped.
                if (layerElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    frontLayer = layerElement.GetBoolean();
                }
                else
                {
                    Drop(Strings.il(), Strings.iM());
                }
            }

            var point = false;
            if (!restricted && Has(Strings.im(), out var pointElement))
            {
                if (pointElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    point = pointElement.GetBoolean();
                }
                else
                {
                    Drop(Strings.im(), Strings.iM());
                }
            }

            var hasLight = false;
            var lightLive = false;
            LightSetup? light = null;
            string? tip = null;
            // An object here sets hasLight even when none of its lights parse, so HasLight can be
            // true while Light is null.
            if (Has(Strings.cg(), out var lightElement))
            {
                if (lightElement.ValueKind != JsonValueKind.Object)
                {
                    Drop(Strings.cg(), Strings.Bu());
                }
                else
                {
                    hasLight = true;
                    // Uses TryGetProperty directly rather than Has because the lookup is on the
                    // light object, not the root; null is skipped quietly.
                    if (lightElement.TryGetProperty(Strings.DT(), out var liveElement) && liveElement.ValueKind != JsonValueKind.Null)
                    {
                        if (liveElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        {
                            lightLive = liveElement.GetBoolean();
                        }
                        else
                        {
                            Drop(Strings.iN(), Strings.iM());
                        }
                    }
                    // The tip is trimmed to MaxTip, and a tip that trims to nothing is stored as
                    // null.
                    if (!restricted && lightElement.TryGetProperty(Strings.hg(), out var tipElement) && tipElement.ValueKind != JsonValueKind.Null)
                    {
                        if (tipElement.ValueKind == JsonValueKind.String)
                        {
                            tip = TrimTo(tipElement.GetString()!, MaxTip);
                        }
                        else
                        {
                            Drop(Strings.@in(), Strings.iG());
                        }
                        if (tip == "")
                        {
                            tip = null;
                        }
                    }
                    // The live flag read above is passed on so the LightSetup carries the same
                    // value as the record.
                    light = ReadLighting(lightElement, lightLive, Drop);
                }
            }

            // Always created, so a parsed record has an empty event list rather than null when no
            // events are given.
            var events = new List<EffectDefinition>();
            if (Has(Strings.Ds(), out var eventsElement))
            {
                if (eventsElement.ValueKind == JsonValueKind.Array)
                {
                    ReadEvents(eventsElement, events, restricted, Drop);
                }
                else
                {
                    Drop(Strings.Ds(), Strings.iO());
                }
            }

            IReadOnlyList<Setting> options = Array.Empty<Setting>();
            IReadOnlyList<Hint> calm = Array.Empty<Hint>();
            string? description = null;
            if (!restricted)
            {
                var problems = new List<string>();
                // A missing property leaves the element at its default, whose ValueKind is
                // Undefined, and that is what ParseScene receives.
                root.TryGetProperty(Strings.DQ(), out var descriptionElement);
                root.TryGetProperty(Strings.Dr(), out var optionsElement);
                root.TryGetProperty(Strings.DS(), out var calmElement);
                var level = ManifestParser.ParseScene(descriptionElement, default, optionsElement, default, problems, calmElement);
                // ParseScene reports its problems into the list rather than through Drop, so each
                // is logged here with the same prefix.
                foreach (var problem in problems)
                {
                    log?.Invoke(Strings.io() + problem);
                }
                // A null level keeps the empty defaults set above.
                if (level != null)
                {
                    description = level.Description;
                    options = level.Options;
                    calm = level.Calm ?? Array.Empty<Hint>();
                }
            }

            Transition? stands = null;
            if (!restricted && Has(Strings.iP(), out var standsElement))
            {
                stands = ReadStand(standsElement, Drop);
            }

            // The lift is read only when a front image was accepted, so a lift with no valid front
            // image is ignored without a message.
            var lift = frontImage == null || restricted ? null : ReadElevation(root);

            // Arguments follow the record's positional order; swapping two of the same type would
            // compile without error.
            return new PageConfig(api, name, description, place, frontImage, frontLayer, hasLight, light, lightLive, tip,
                options, calm, events, point, lift, source, stands);
        }
    }

    /// <summary>Replaces control characters, trims, and cuts to at most <paramref name="max"/> characters.</summary>
    internal static string TrimTo(string text, int max)
    {
        // Control characters become spaces first; interior runs of spaces are kept. For "  Ab\ncd
        // " with max 3: "Ab cd" is cut to "Ab " and then gives "Ab".
        text = string.Concat(text.Select(ch => char.IsControl(ch) ? ' ' : ch)).Trim();
        if (text.Length <= max)
        {
            return text;
        }
        return text.Substring(0, max).TrimEnd();
    }

    /// <summary>
    /// Appends to the caller's list, so the duplicate-id check below sees only events already
    /// accepted from this array.
    /// </summary>
    private static void ReadEvents(JsonElement array, List<EffectDefinition> events, bool restricted, Action<string, string> drop)
    {
        foreach (var item in array.EnumerateArray())
        {
            // Checked at the start of each item, so exactly eight entries log nothing, while a
            // ninth logs one drop and ends the loop.
            if (events.Count == MaxEvents)
            {
                drop(Strings.Ds(), Strings.ip());
                return;
            }
            // Non-object entries and entries without a string id are skipped, and the loop moves
            // on to the next one.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty(Strings.di(), out var idElement)
                || idElement.ValueKind != JsonValueKind.String)
            {
                drop(Strings.dX(), Strings.iQ());
                continue;
            }
            // The id is trimmed before checking; empty, over 64 characters, containing a control
            // character, or equal to an accepted id (case-sensitive) rejects it, so the first copy
            // wins.
            var id = idElement.GetString()!.Trim();
            if (id.Length > MaxEventId || id.Length == 0 || id.Any(char.IsControl) || events.Any(e => e.Id == id))
            {
                drop(Strings.dX(), Strings.iq());
                continue;
            }
            // A missing or non-string label takes the fallback string; a label that ends up empty,
            // such as one of only spaces, is replaced by the id cut to MaxEventLabel.
            var label = item.TryGetProperty(Strings.hh(), out var labelElement) && labelElement.ValueKind == JsonValueKind.String
                ? TrimTo(labelElement.GetString()!, MaxEventLabel)
                : Strings.g();
            if (label.Length == 0)
            {
                label = TrimTo(id, MaxEventLabel);
            }
            // The time is optional; when absent it stays null, and when invalid it is logged under
            // a field name built from the shortened id.
            var atMs = ReadMilliseconds(item, Strings.iR(), Strings.ir() + ShortId(id) + Strings.iS(), drop);
            string? effect = null;
            double? effectAtMs = null;
            // Only one effect value is accepted, and any other value is dropped. When accepted,
            // its time falls back to DefaultEffectAtMs.
            if (!restricted && item.TryGetProperty(Strings.@is(), out var effectElement) && effectElement.ValueKind != JsonValueKind.Null)
            {
                if (effectElement.ValueKind == JsonValueKind.String && effectElement.GetString() == Strings.cv())
                {
                    effect = Strings.cv();
                    effectAtMs = ReadMilliseconds(item, Strings.iT(), Strings.ir() + ShortId(id) + Strings.it(), drop) ?? DefaultEffectAtMs;
                }
                else
                {
                    drop(Strings.ir() + ShortId(id) + Strings.iU(), Strings.iu());
                }
            }
            // Description and hint are read only when they are strings, with no message otherwise;
            // either one that trims to empty is stored as null.
            var description = item.TryGetProperty(Strings.DQ(), out var descriptionElement) && descriptionElement.ValueKind == JsonValueKind.String
                ? TrimTo(descriptionElement.GetString()!, MaxEventDescription)
                : null;
            var hint = item.TryGetProperty(Strings.hI(), out var hintElement) && hintElement.ValueKind == JsonValueKind.String
                ? TrimTo(hintElement.GetString()!, MaxEventLabel)
                : null;
            events.Add(new EffectDefinition(id, label, null, effect, effectAtMs, atMs,
                string.IsNullOrEmpty(description) ? null : description,
                string.IsNullOrEmpty(hint) ? null : hint));
        }
    }

    /// <summary>
    /// Keeps log field names short: an id of 30 characters becomes its first 24 followed by a
    /// marker, while ids of 24 or fewer pass through unchanged.
    /// </summary>
    private static string ShortId(string id)
    {
        if (id.Length > 24)
        {
            return id.Substring(0, 24) + Strings.iV();
        }
        return id;
    }

    /// <summary>
    /// Absent or null returns null with no message. A finite number from 0 to MaxMs inclusive is
    /// returned; -1, 120001 or a quoted "500" is dropped.
    /// </summary>
    private static double? ReadMilliseconds(JsonElement element, string key, string field, Action<string, string> drop)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var ms) && double.IsFinite(ms) && ms >= 0 && ms <= MaxMs)
        {
            return ms;
        }
        drop(field, Strings.iv());
        return null;
    }

    /// <summary>
    /// The drop callback is optional so callers can validate a transition without logging. Unlike
    /// top-level fields, any bad part here rejects the whole transition.
    /// </summary>
    internal static Transition? ReadStand(JsonElement element, Action<string, string>? drop = null)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            drop?.Invoke(Strings.iP(), Strings.Bu());
            return null;
        }
        if (!element.TryGetProperty(Strings.Iu(), out var range)
            || range.ValueKind != JsonValueKind.Object
            || ReadNumber(range, Strings.iW()) is not double from
            || ReadNumber(range, Strings.iw()) is not double to)
        {
            drop?.Invoke(Strings.iP(), Strings.iX());
            return null;
        }
        // Both ends must lie in 0.5 to 1.5 and be strictly increasing; from 1 and to 1 fails.
        if (from < 0.5 || from > 1.5 || to < 0.5 || to > 1.5 || !(from < to))
        {
            drop?.Invoke(Strings.iP(), Strings.ix());
            return null;
        }

        var style = Strings.iY();
        var side = Strings.iy();
        var otherSide = Strings.iy();
        // The style is read from inside the range object and must be one of two values.
        if (range.TryGetProperty(Strings.iZ(), out var styleElement) && styleElement.ValueKind != JsonValueKind.Null)
        {
            var value = styleElement.ValueKind == JsonValueKind.String ? styleElement.GetString() : null;
            if (value == null || (value != Strings.iY() && value != Strings.iz()))
            {
                drop?.Invoke(Strings.iP(), Strings.JA());
                return null;
            }
            style = value;
        }
        // Four spellings are accepted for the side and folded into the two canonical values used
        // for otherSide.
        if (element.TryGetProperty(Strings.dy(), out var sideElement) && sideElement.ValueKind != JsonValueKind.Null)
        {
            var value = sideElement.ValueKind == JsonValueKind.String ? sideElement.GetString() : null;
            if (value == null || (value != Strings.iy() && value != Strings.Ja() && value != Strings.Hu() && value != Strings.HU()))
            {
                drop?.Invoke(Strings.iP(), Strings.JB());
                return null;
            }
            side = value == Strings.Ja() || value == Strings.HU() ? Strings.Ja() : Strings.iy();
        }
        if (element.TryGetProperty(Strings.IV(), out var otherElement) && otherElement.ValueKind != JsonValueKind.Null)
        {
            var value = otherElement.ValueKind == JsonValueKind.String ? otherElement.GetString() : null;
            // The other side accepts only the two canonical values and takes no aliases.
            if (value == null || (value != Strings.iy() && value != Strings.Ja()))
            {
                drop?.Invoke(Strings.iP(), Strings.Jb());
                return null;
            }
            otherSide = value;
        }

        // Each panel is looked up under its main key and, if that key is missing, under its alias;
        // a missing or invalid panel discards the transition.
        var first = ReadPanel(element, element.TryGetProperty(Strings.iy(), out _) ? Strings.iy() : Strings.Hu(), drop);
        if (first is null)
        {
            return null;
        }
        var second = ReadPanel(element, element.TryGetProperty(Strings.Ja(), out _) ? Strings.Ja() : Strings.HU(), drop);
        if (second is null)
        {
            return null;
        }
        return new Transition(from, to, first, second, style, side, otherSide);
    }

    private static Panel? ReadPanel(JsonElement stand, string key, Action<string, string>? drop)
    {
        if (!stand.TryGetProperty(key, out var panel) || panel.ValueKind != JsonValueKind.Object)
        {
            drop?.Invoke(Strings.iP(), Strings.JC() + key + Strings.Jc());
            return null;
        }
        // Kind, extent, scale and alpha are required. The five optional numbers may be absent or
        // null, but a present value that is not a finite number rejects the panel.
        if (!panel.TryGetProperty(Strings.IM(), out var kindElement)
            || kindElement.ValueKind != JsonValueKind.String
            || ReadNumber(panel, Strings.Im()) is not double extent
            || ReadNumber(panel, Strings.Io()) is not double scale
            || ReadNumber(panel, Strings.IP()) is not double alpha
            || !TryReadOptional(panel, Strings.IN(), out var anchor)
            || !TryReadOptional(panel, Strings.JD(), out var anchorFallback)
            || !TryReadOptional(panel, Strings.In(), out var minimum)
            || !TryReadOptional(panel, Strings.IO(), out var maximum)
            || !TryReadOptional(panel, Strings.Ip(), out var floor))
        {
            drop?.Invoke(Strings.iP(), key + Strings.Jd());
            return null;
        }

        string? image = null;
        if (panel.TryGetProperty(Strings.iJ(), out var imageElement) && imageElement.ValueKind != JsonValueKind.Null)
        {
            // A non-string image rejects the panel, but a string that fails IsSafeFileName is only
            // logged, and the panel is kept without an image.
            if (imageElement.ValueKind != JsonValueKind.String)
            {
                drop?.Invoke(Strings.iP(), key + Strings.JE());
                return null;
            }
            var file = imageElement.GetString()!;
            if (IsSafeFileName(file))
            {
                image = file;
            }
            else
            {
                drop?.Invoke(Strings.Je() + key + Strings.JF(), Strings.iL());
            }
        }

        // The anchor takes priority over its fallback. If both are absent the position is null,
        // and the range check below fails.
        var position = anchor ?? anchorFallback;
        var kind = kindElement.GetString()!;
        // Ranges are inclusive: position 0 to 0.5, extent 0.2 to 0.95, minimum 0.01 to 1, maximum
        // 0.05 to 1, scale 0.1 to 1.5, alpha 0.1 to 1, floor 0.2 to 1. For example, an extent of
        // 0.1 rejects the panel.
        var valid = (kind == Strings.iz() || kind == Strings.iY())
            && position is double positionValue && positionValue >= 0 && positionValue <= 0.5
            && extent >= 0.2 && extent <= 0.95
            && (minimum is not double minimumValue || (minimumValue >= 0.01 && minimumValue <= 1))
            && (maximum is not double maximumValue || (maximumValue >= 0.05 && maximumValue <= 1))
            && scale >= 0.1 && scale <= 1.5
            && alpha >= 0.1 && alpha <= 1
            && (floor is not double floorValue || (floorValue >= 0.2 && floorValue <= 1));
        if (!valid)
        {
            drop?.Invoke(Strings.iP(), key + Strings.Jf());
            return null;
        }
        // The null-forgiving operator holds because the range check already proved the position is
        // a double.
        return new Panel(kind, extent, position!.Value, minimum, maximum, scale, alpha, floor, image);
    }

    /// <summary>
    /// Returns false only for a value that is present but not a finite number, so callers can tell
    /// absent apart from bad.
    /// </summary>
    private static bool TryReadOptional(JsonElement element, string key, out double? value)
    {
        value = null;
        if (!element.TryGetProperty(key, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out var number) && double.IsFinite(number))
        {
            value = number;
            return true;
        }
        return false;
    }

    internal static HeadBounds? ReadElevation(JsonElement root)
    {
        // The height must lie strictly between 0 and 1; any failure returns null without logging.
        if (!root.TryGetProperty(Strings.JG(), out var lift)
            || lift.ValueKind != JsonValueKind.Object
            || ReadNumber(lift, Strings.JD()) is not double height
            || height <= 0
            || height >= 1)
        {
            return null;
        }
        // The second value defaults to 1 and is clamped to 1 through 2, so 3 becomes 2 and 0.5
        // becomes 1.
        return new HeadBounds(height, Math.Clamp(ReadNumber(lift, Strings.IP()) ?? 1, 1, 2));
    }

    internal static LightSetup? ReadLighting(JsonElement element, bool live = false, Action<string, string>? drop = null)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Exposure outside 0 to 16 becomes null without any message.
        var exposure = ReadNumberInRange(element, Strings.GW(), 0, 16);
        var setup = new LightSetup(ReadLight(Strings.EB()), ReadLight(Strings.Gu()), ReadLight(Strings.GV()), ReadLight(Strings.Gv()), exposure, live);
        // Returns null when none of the four lights parsed, even if a valid exposure was given.
        if (setup.Key != null || setup.Fill != null || setup.Rim != null || setup.Ambient != null)
        {
            return setup;
        }
        return null;

        // A non-object light is logged, while bad members inside a light object quietly become
        // null. The first triple takes any finite values; the second triple and the intensity must
        // lie in 0 to 16.
        Light? ReadLight(string key)
        {
            if (!element.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            if (value.ValueKind != JsonValueKind.Object)
            {
                drop?.Invoke(Strings.Jt() + key, Strings.Bu());
                return null;
            }
            return new Light(
                ReadTriple(value, Strings.GX(), double.NegativeInfinity, double.PositiveInfinity),
                ReadTriple(value, Strings.Gx(), 0, 16),
                ReadNumberInRange(value, Strings.GY(), 0, 16));
        }
    }

    private static double[]? ReadTriple(JsonElement element, string key, double min, double max)
    {
        // Requires exactly three finite numbers within the bounds, or the whole triple is null:
        // [1,2] fails, and so does [1,2,20] with a maximum of 16.
        if (!element.TryGetProperty(key, out var array) || array.ValueKind != JsonValueKind.Array || array.GetArrayLength() != 3)
        {
            return null;
        }
        var values = new double[3];
        var index = 0;
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var value) || !double.IsFinite(value) || value < min || value > max)
            {
                return null;
            }
            values[index++] = value;
        }
        return values;
    }

    private static double? ReadNumber(JsonElement element, string key)
    {
        // A value that is missing, not a number, or not a finite double gives null.
        if (!element.TryGetProperty(key, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out var number)
            || !double.IsFinite(number))
        {
            return null;
        }
        return number;
    }

    private static double? ReadNumberInRange(JsonElement element, string key, double min, double max)
    {
        // Both bounds are inclusive.
        if (ReadNumber(element, key) is double value && value >= min && value <= max)
        {
            return value;
        }
        return null;
    }

    /// <summary>A bare image file name: no path parts, not hidden, with an allowed extension.</summary>
    public static bool IsSafeFileName(string name)
    {
        // Rejects empty names, names starting with a dot, slashes, backslashes, colons, NUL and
        // one more substring. The extension must appear in ImageExtensions regardless of case, so
        // "a/b" fails on the slash.
        return name.Length > 0
            && !name.StartsWith('.')
            && name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0
            && !name.Contains(Strings.gp())
            && Array.IndexOf(ImageExtensions, Path.GetExtension(name).ToLowerInvariant()) >= 0;
    }

    /// <summary>The JSON embedded in a page's matching script block, or null.</summary>
    public static string? ExtractEmbeddedJson(string html)
    {
        try
        {
            // The pattern is stripped across line breaks before scanning; if matching takes longer
            // than two seconds, the method gives up and returns null.
            html = Regex.Replace(html, Strings.Jg(), Strings.g(), RegexOptions.Singleline, TimeSpan.FromSeconds(2));
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
        var position = 0;
        while (position < html.Length)
        {
            // Each pass finds the next opening marker without regard to case. Tags that fail
            // either pattern are skipped by moving past their closing '>'.
            var start = html.IndexOf(Strings.JH(), position, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }
            var close = html.IndexOf('>', start);
            // A tag that is unclosed, or longer than 2000 characters, ends the search with null
            // instead of being skipped.
            if (close < 0 || close - start > 2000)
            {
                return null;
            }
            var tag = html.Substring(start, close - start);
            position = close + 1;
            if (Regex.IsMatch(tag, Strings.Jh(), RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1))
                && Regex.IsMatch(tag, Strings.JI(), RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
            {
                // Only the first matching tag is used; its text runs up to the first closing
                // marker and is refused if longer than MaxJson.
                var end = html.IndexOf(Strings.Ji(), position, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                {
                    return null;
                }
                var json = html.Substring(position, end - position);
                return json.Length <= MaxJson ? json : null;
            }
        }
        return null;
    }

    /// <summary>The page's title, read from its HTML, or null.</summary>
    public static string? ReadPageTitle(string folder, string page)
    {
        try
        {
            // Any query string is dropped from the page before it is resolved against the folder.
            var path = Path.GetFullPath(Path.Combine(folder, page.Split('?')[0]));
            // The resolved path must lie inside the folder; FolderPrefix adds the separator so a
            // sibling folder with a longer name does not pass.
            if (!path.StartsWith(FolderPrefix(folder), StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                return null;
            }
            using var stream = File.OpenRead(path);
            var bytes = new byte[Math.Min(stream.Length, MaxHtml)];
            stream.ReadExactly(bytes);
            var match = Regex.Match(Encoding.UTF8.GetString(bytes), Strings.JJ(),
                RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2));
            if (match.Success)
            {
                // The first capture group is HTML-decoded and then cut to MaxName; a title that
                // trims to nothing gives null.
                var title = TrimTo(WebUtility.HtmlDecode(match.Groups[1].Value), MaxName);
                if (title.Length > 0)
                {
                    return title;
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// The folder's configuration file, else JSON embedded in the page;
    /// <see cref="None"/> when neither is usable.
    /// </summary>
    public static PageConfig LoadFromFolder(string folder, string? page = null, Action<string>? log = null, bool restricted = false)
    {
        try
        {
            var path = Path.Combine(folder, Strings.hy());
            // A non-null length means the configuration file exists. Once it exists, the page is
            // never consulted, even if the file is oversized.
            if (ContentResolver.GetLength(path) is long length)
            {
                if (length > MaxJson)
                {
                    log?.Invoke(Strings.Jj());
                    return None with { Source = ScriptSourceKind.File };
                }
                // If ReadText returns null, the fallback string is parsed instead, and ParseJson
                // logs whatever it rejects.
                return ParseJson(ContentResolver.ReadText(path) ?? Strings.g(), log, ScriptSourceKind.File, restricted);
            }
            if (page != null)
            {
                // Same containment rule as ReadPageTitle, but the bytes are read through
                // ContentResolver rather than directly from disk.
                var relative = page.Split('?')[0];
                var full = Path.GetFullPath(Path.Combine(folder, relative));
                if (full.StartsWith(FolderPrefix(folder), StringComparison.OrdinalIgnoreCase) && ContentResolver.Exists(full))
                {
                    using var stream = ContentResolver.OpenRead(full);
                    var bytes = new byte[Math.Min(stream.Length, MaxHtml)];
                    stream.ReadExactly(bytes);
                    var json = ExtractEmbeddedJson(Encoding.UTF8.GetString(bytes));
                    if (json != null)
                    {
                        return ParseJson(json, log, ScriptSourceKind.Inline, restricted);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or InvalidDataException or CryptographicException)
        {
        }
        return None;
    }

    /// <summary>
    /// "/data/pages" becomes "/data/pages/", so a path such as "/data/pages2/x" does not count as
    /// inside the folder.
    /// </summary>
    private static string FolderPrefix(string folder)
    {
        var root = Path.GetFullPath(folder);
        return Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    }
}
