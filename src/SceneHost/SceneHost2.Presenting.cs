/*
 * SceneHost2's presenting side registers scripts that run on each new document in the WebView2
 * page, switches the host between a scene page and a window-capture presentation, and reads values
 * back from the page. Each registered script's id is kept in its own field (_othersScriptId,
 * _placeScriptId, _presentScriptId), and the old one is removed before a new one is added, so
 * repeated calls replace a script instead of stacking it. The read helpers return null or false,
 * not an exception, when the controller is missing, the host isn't live or navigation hasn't
 * finished. PresentCaptureAsync uses _live to decide between navigating at once and storing
 * _pendingUrl.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Capture;
using App;
using Catalog;
using Licensing;
using Resources;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
    private async Task InstallOthersScriptAsync(CoreWebView2 wv, bool on)
    {
        // A failed removal is ignored and the id is cleared anyway, so a stale id is never removed
        // twice.
        if (_othersScriptId is { } id) { try { wv.RemoveScriptToExecuteOnDocumentCreated(id); } catch { } _othersScriptId = null; }
        // Only caller sessions outside dev-URL scenes get a replacement; otherwise no script stays
        // registered. The on flag chooses one of two middle fragments.
        if (options.Caller && !_devUrlScene)
        {
            _othersScriptId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.VV() + (on ? Strings.HX() : Strings.jW()) + Strings.VU());
        }
    }

    /// <summary>
    /// Builds a JSON payload for the scene and registers it to run on each new document, so the
    /// next navigation sees it. Any earlier placement script is removed first.
    /// </summary>
    private async Task LoadSceneAsync(CoreWebView2 wv, SceneDefinition e)
    {
        if (_placeScriptId is { } id) { try { wv.RemoveScriptToExecuteOnDocumentCreated(id); } catch { } _placeScriptId = null; }
        var folder = Lib.GetSceneFolder(e);
        var manifest = _manifest;
        string? frontImageUrl = null;
        // The front image is used only when the manifest names one and that file exists in the
        // scene folder.
        if (manifest.FrontImage is { } frontName && ContentResolver.Exists(Path.Combine(folder, frontName)))
        {
            if (UrlPolicy.IsCustomUnlinked(e)) frontImageUrl = ResolveCustomFile(wv, folder, frontName, Strings.UW(), true);
            else
            {
                // The page URL's query is stripped and everything up to and including its last '/'
                // is kept. For example, ".../s/page.html?x=1" with "a b.png" gives
                // ".../s/a%20b.png". A URL with no '/' leaves just the escaped name.
                var pagePath = BuildFileUrl(e, Strings.g()).Split('?')[0];
                frontImageUrl = pagePath[..(pagePath.LastIndexOf('/') + 1)] + Uri.EscapeDataString(frontName);
            }
        }
        var caller = CanRunFrontLayer(e);
        // These flags all require a caller session, a non-dev-URL scene and a scene that isn't
        // StillOnly.
        var mouth = e.NeedsMouth && options.Caller && !_devUrlScene && !e.StillOnly;
        var point = manifest.Point && options.Caller && !_devUrlScene && !e.StillOnly;
        // Takes a copy of the manifest light with Live set from FollowsPageLight.
        var light = manifest.Light is { } copy ? copy with { Live = manifest.FollowsPageLight } : null;
        // This is set only when there is no manifest light but the page light is followed.
        var capability = light == null && manifest.FollowsPageLight && options.Caller && !_devUrlScene && !e.StillOnly;
        ConsoleLogger.WriteTimestamped($"{Strings.oj()}{e.Id}{Strings.Vv()}{(manifest.Place is { } place ? $"{place.Scale}{Strings.Cu()}{place.X}{Strings.Cu()}{place.Bottom}" : Strings.Gu())}{Strings.VW()}{(frontImageUrl == null ? Strings.FS() : frontImageUrl.StartsWith(Strings.Fq()) ? Strings.Vw() : frontImageUrl)}{Strings.VX()}{(light != null ? (light.Live ? Strings.DT() : Strings.Dv()) : capability ? Strings.uW() : Strings.FS())}{Strings.Vx()}{(caller ? Strings.Vy() : Strings.VY())}{Strings.VZ()}{(mouth ? Strings.Cl() : Strings.DU())}");
        var placeJson = new Dictionary<string, object?> { [Strings.Vz()] = manifest.Place is { } p ? new { scale = p.Scale, x = p.X, bottom = p.Bottom } : null, [Strings.cg()] = light?.ToDictionary(), [Strings.vA()] = frontImageUrl };
        // Lift data is sent only when a front image URL was resolved.
        if (frontImageUrl != null && manifest.EffectiveLift is { } liftEff) placeJson[Strings.JG()] = new { headTop = liftEff.HeadTop, maxScale = liftEff.MaxScale };
        // Stands are also skipped for linked scenes.
        if (manifest.Stands is { } stands && options.Caller && !_devUrlScene && !e.StillOnly && e.Link == null)
        {
            var treeUrl = ResolveLocalFile(wv, e, folder, stands.Tree.FrontImage, Strings.va(), manifest.FrontImage == null || frontImageUrl == null);
            var hedgeUrl = ResolveLocalFile(wv, e, folder, stands.Hedge.FrontImage, Strings.vB(), false);
            placeJson[Strings.iP()] = new Dictionary<string, object?> { [Strings.vb()] = stands.ToDictionary(), [Strings.Hu()] = treeUrl, [Strings.HU()] = hedgeUrl };
            ConsoleLogger.WriteTimestamped($"{Strings.oj()}{e.Id}{Strings.vC()}{(IsFrontLayerActive(e, null) || CanRunFrontLayer(e) ? Strings.vD() : Strings.vc())}{Strings.vd()}{(options.Licence != null && UnpaidMark ? Strings.vD() : Strings.vc())}{Strings.vE()}{(treeUrl != null && hedgeUrl != null ? Strings.vf() : treeUrl != null || hedgeUrl != null ? Strings.vF() : Strings.ve())}{Strings.bB()}{(manifest.Lift != null ? Strings.vG() : Strings.g())}");
        }
        // Flags are added only when true, so a false flag shows up as an absent key.
        if (caller) placeJson[Strings.DT()] = true;
        if (capability) placeJson[Strings.uW()] = true;
        if (mouth) placeJson[Strings.vg()] = true;
        if (point) placeJson[Strings.im()] = true;
        if (UrlPolicy.IsCustomUnlinked(e)) placeJson[Strings.vH()] = true;
        if (manifest.EventList.Any(ev => ev.Effect == "Oneshot") && !e.StillOnly) placeJson[Strings.cv()] = true;
        // The serialized payload is placed between two fixed script fragments.
        _placeScriptId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.vh() + JsonSerializer.Serialize(placeJson) + Strings.vI());
    }

    private async Task<string?> ReadControllerScriptAsync()
    {
        // The script result comes back as JSON text, so it is deserialized to recover the plain
        // string.
        if (compositionController == null || !_live || !_navDone) return null;
        try { return JsonSerializer.Deserialize<string>(await compositionController.CoreWebView2.ExecuteScriptAsync(Strings.vi())); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or System.Runtime.InteropServices.COMException) { return null; }
    }

    private async Task<string?> PresentCaptureAsync(CaptureRequest show)
    {
        if (compositionController == null || _compositor == null || _content == null || _devUrlScene) return Strings.lH();
        // The previous request is kept so its capture target can be compared before _show is
        // overwritten.
        var prev = _show;
        // The link and custom layers are suspended or hidden before the null-capture check, so a
        // request without a capture still leaves them hidden.
        _link?.SetSuspended(true);
        _custom?.SetVisible(false);
        _customFront?.SetVisible(false);
        if (show.Capture == null) return Strings.lH();
        // A capture session is reused when the target is unchanged; otherwise it is rebuilt.
        if (_screen == null || prev?.Capture != show.Capture)
        {
            RemoveScreen();
            try
            {
                _screen = new WindowCaptureSession(_compositor, _dev, _ctx, _lock, _winrtDevice, show.Capture, CanvasWidth, CanvasHeight,
                    RunOnHost, RaisePresentEnded);
                _content.Children.InsertAtTop(_screen.Visual);
            }
            catch (Exception ex)
            {
                ConsoleLogger.WriteTimestamped(Strings.vJ() + ex.Message);
                // Clears any partially built session before Strings.lH() is returned.
                RemoveScreen();
                return Strings.lH();
            }
        }
        _backdrop!.IsVisible = true;
        _show = show;
        var cfgText = JsonSerializer.Serialize(new { corner = show.Corner, size = show.Size });
        var wv = compositionController.CoreWebView2;
        if (_presentScriptId != null) { try { wv.RemoveScriptToExecuteOnDocumentCreated(_presentScriptId); } catch { } }
        _presentScriptId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.vj() + cfgText + Strings.vI());
        // When already on the present page, the new config is pushed into the running page and no
        // navigation happens.
        if (_onPresentPage)
        {
            _ = wv.ExecuteScriptAsync(Strings.vK() + cfgText + Strings.bB());
            return null;
        }
        var sd = _switchDone;
        // Completes a pending scene switch, after selecting its scene, so its awaiter doesn't wait
        // forever.
        if (sd is { Task.IsCompleted: false })
        {
            if (_switchEntry != null) Lib.SelectScene(_switchEntry.Id);
            sd.TrySetResult(Strings.hB());
        }
        // Drops the scene placement script so the present page doesn't receive a scene payload.
        if (_placeScriptId is { } id) { try { wv.RemoveScriptToExecuteOnDocumentCreated(id); } catch { } _placeScriptId = null; }
        _onPresentPage = true;
        compositionController.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        _events = new();
        ConsoleLogger.WriteTimestamped(Strings.vk());
        // When the host is live it navigates now and resets _navDone; otherwise the URL waits in
        // _pendingUrl.
        if (_live)
        {
            _switchStart = System.Diagnostics.Stopwatch.GetTimestamp();
            _navDone = false;
            NavigateTo(Strings.Qf());
        }
        else
        {
            _pendingUrl = Strings.Qf();
        }
        return null;
    }

    private async Task<bool> IsScriptFlagSetAsync()
    {
        // Compares the raw JSON result text with Strings.HX() exactly.
        try { return compositionController != null && _live && _navDone && await compositionController.CoreWebView2.ExecuteScriptAsync(Strings.vL()) == Strings.HX(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }
    }

    private async Task<string> CallProtocolWithTimeoutAsync()
    {
        var enabled = options.Caller && !_devUrlScene;
        var expression = Strings.vl() + (enabled ? Strings.HX() : Strings.jW()) + Strings.vM();
        try
        {
            var call = compositionController.CoreWebView2.CallDevToolsProtocolMethodAsync(Strings.Tt(), JsonSerializer.Serialize(new { expression, returnByValue = true, awaitPromise = true }));
            // After 9000 ms the timeout value is returned, and the protocol call is left running
            // without being cancelled.
            if (await Task.WhenAny(call, Task.Delay(9000)) != call) return Strings.sl();
            using var doc = JsonDocument.Parse(await call);
            var result = doc.RootElement.GetProperty(Strings.TU());
            // A present value gives its string, or Strings.g() when that string is null; a result
            // without the property gives Strings.vm().
            return result.TryGetProperty(Strings.dJ(), out var value) ? value.GetString() ?? Strings.g() : Strings.vm();
        }
        catch (Exception ex)
        {
            // Every failure is reported as a returned string that carries the exception message,
            // not thrown.
            return Strings.sM() + ex.Message;
        }
    }
}
