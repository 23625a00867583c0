/*
 * Gathers licence state, scene lists, effect definitions, view states, presentation size, a dark
 * flag and a millisecond timestamp into one immutable value.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Catalog;
using Licensing;

namespace App2;

/// <summary>
/// Being a positional record, snapshots compare by member values (the lists by reference) and are
/// changed through with-expressions; the trailing parameters default, so callers may omit them.
/// </summary>
internal sealed record SceneSnapshot(
    LicenseState? Licence,
    bool Live,
    SceneDefinition Scene,
    IReadOnlyList<SceneDefinition> Recent,
    IReadOnlyList<SceneDefinition> All,
    IReadOnlyList<EffectDefinition> Events,
    ViewSnapshot States,
    bool GhostOut,
    PresentationSize Size,
    bool Dark,
    long NowMs,
    string Mode = "scene",
    JsonObject Present = null,
    bool CalmMode = false,
    bool? Watermark = null,
    bool EventsBusy = false,
    (string, string, string)? Prices = null,
    bool Starting = false,
    bool CompanyNoSeat = false,
    bool IncludeOthers = false);
