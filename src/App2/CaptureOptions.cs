/*
 * Bundles scene groups, camera choices, price labels, error texts and display flags into one
 * immutable positional record that callers pass whole.
 */
using System;
using System.Collections.Generic;
using App;
using Catalog;

namespace App2
{
    /// <summary>
    /// Trailing parameters are optional; when omitted, the flags default to false except
    /// SceneLighting (true), RestSeconds is 15, and the other members are null.
    /// </summary>
    internal sealed record CaptureOptions
    (IReadOnlyList<SceneGroup> Groups, Func<SceneDefinition, string> Tip,
        bool LiveView, bool AtLogin, string Problem, int Fps, string ImportError,
        bool Maximized, IReadOnlyList<string> Cams, string Cam, string Sheet, string KeyText,
        string KeyError, (string A, string B, string O) Prices, bool SetupDone = false,
        (byte Dark, byte Light)? Replace = null, bool SlowNote = false, bool Resting = false, int RestSeconds = 15,
        string? WebcamSaved = null, bool SceneLighting = true, Func<SceneDefinition, bool>? Blocked = null, bool KeepOnTop = false,
        UpdateInfo? Update = null);
}
