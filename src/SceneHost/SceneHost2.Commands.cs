using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using App;
using App2;
using Catalog;
using Licensing;
using Resources;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
    private async Task<string> ReadFrameAsync()
    {
        SceneView link = _link;
        if (link == null || compositionController == null) return compositionController?.CoreWebView2.DocumentTitle;
        string state = null;
        try
        {
            state = await link.ReadStateAsync();
        }
        catch (Exception ex) when (ex is COMException || ex is InvalidOperationException) { }
        // The await above can outlast a backdrop switch, so a state read from a link that is no
        // longer active is dropped rather than overwriting the newer scene's manifest.
        if (!ReferenceEquals(link, _link)) return compositionController.CoreWebView2.DocumentTitle;
        // Null, empty or over-262145-character state falls back to PageConfig.None, so _events and
        // the log still get values.
        _manifest = state != null && state.Length > 0 && state.Length <= 262145
            ? PageConfig.ParseJson(state, DelegateCache.Instance.LogUrl, ScriptSourceKind.Inline, true)
            : PageConfig.None;
        _events = _manifest.EventList.ToList();
        // Cloned so setting Live below leaves the manifest's own light unchanged.
        LightSetup light = _manifest.Light is { } copy ? copy with { Live = _manifest.FollowsPageLight } : null;
        // Live lighting applies only when the page gives no explicit light, follows page light,
        // the caller option is on, and this is not a dev URL scene.
        bool liveLighting = light == null && _manifest.FollowsPageLight && options.Caller && !_devUrlScene;
        // Only COM and invalid-operation failures of the script are ignored, so the log line still
        // runs.
        try
        {
            CoreWebView2 wv = compositionController.CoreWebView2;
            await wv.ExecuteScriptAsync(Strings.ut() + JsonSerializer.Serialize(light?.ToDictionary()) + Strings.Gl() + (liveLighting ? Strings.HX() : Strings.jW()) + Strings.bB());
        }
        catch (Exception ex) when (ex is COMException || ex is InvalidOperationException) { }
        ConsoleLogger.WriteTimestamped($"{Strings.uU()}{(_manifest.Source == default ? Strings.FS() : Strings.uu())}{Strings.uV()}{(_events.Count == 0 ? Strings.FS() : string.Join(Strings.Gl(), _events.Select(DelegateCache.Instance.EventId)))}{Strings.uv()}{(light == null ? (liveLighting ? Strings.uW() : Strings.FS()) : (light.Live ? Strings.DT() : Strings.Dv()))}");
        uiHost?.ResetStates();
        return compositionController.CoreWebView2.DocumentTitle;
    }

    private async Task ActivateBackdropAsync(string name)
    {
        CoreWebView2 wv = compositionController.CoreWebView2;
        _bootCfg[Strings.dR()] = name;
        // The previous boot script is removed first so that only one copy runs per document.
        if (_bootId != null) { try { wv.RemoveScriptToExecuteOnDocumentCreated(_bootId); } catch { } }
        // The script only runs on the next document creation, so it must be registered before
        // ReloadPage.
        _bootId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(
            _bootTemplate.Replace(Strings.uw(), JsonSerializer.Serialize(_bootCfg)));
        if (uiHost != null)
        {
            await SetCallerScriptAsync(wv, uiHost.CallerWanted);
            await SetLightScriptAsync(wv, uiHost.SceneLighting);
            await InstallOthersScriptAsync(wv, uiHost.IncludeOthers);
        }
        ConsoleLogger.WriteTimestamped(Strings.uX() + name + Strings.ex());
        ReloadPage();
    }

    private async Task<string> ExecuteCommandAsync(string line)
    {
        LicenceSheetOpener context = new();
        context.Result = await LicenseRouter.RouteCommandAsync(line, options.Licence, null);
        if (context.Result == Strings.nZ())
        {
            context.Host = uiHost;
            if (context.Host != null)
            {
                await RunOnUi(context.OpenAsync);
                return context.Result;
            }
        }

        LicenceSheetCloser opener = new();
        opener.Opener = context;
        if (opener.Opener.Result == Strings.nU())
        {
            opener.Host = uiHost;
            if (opener.Host != null)
            {
                await RunOnUi(opener.CloseAsync);
            }
        }

        return context.Result;
    }

    private async Task<string> DispatchLineAsync(string line)
    {
        ConsoleLogger.WriteTimestamped(Strings.qM() + LicenseRouter.MapCommand(line));
        // Lines are routed in this order: scene lines, then the window-shown signal, and only then
        // the licence router.
        if (LineClassifier.IsLineCommand(line))
        {
            string reply = await RunSceneLineAsync(line);
            ConsoleLogger.WriteTimestamped(Strings.uL() + reply);
            return reply;
        }
        if (WindowSignals.IsWindowShown(line))
        {
            string shown = uiHost == null ? Strings.Uu() : await RunOnUi(ActivateUiAsync);
            return shown;
        }
        string result = await ExecuteCommandAsync(line);

        return result;
    }

    private async Task<string> RunSceneLineAsync(string line)
    {
        string reply = await LineClassifier.RunAsync(line, Lib, LoadSceneTextAsync, GetOnAirSceneId);

        return reply;
    }

    private async Task RunDeckCommandAsync(string cmd)
    {
        string reply;
        // Any exception becomes the logged reply, and nothing is rethrown.
        try { reply = await uiHost.RunCommandLineAsync(cmd); } catch (Exception ex) { reply = Strings.RS() + ex.Message; }
        ConsoleLogger.WriteTimestamped(Strings.ux() + reply);
    }

}
