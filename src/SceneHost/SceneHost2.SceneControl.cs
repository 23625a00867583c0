#if WINDOWS

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using App;
using App2;
using Catalog;

namespace SceneHost
{
    internal sealed partial class SceneHost2
    {
        private async Task<bool> TrySetValueAsync(string id, object value, long at)
        {
            if (OnLinkScene) return true;
            if (OnCustomScene)
            {
                string script = SceneScripts.Set(id, value, at);
                var set = new List<Task<string>> { _custom.RunScriptAsync(script) };
                var forFront = _customFront; if (forFront != null) set.Add(forFront.RunScriptAsync(script));
                foreach (string v in await Task.WhenAll(set)) if (!SceneScripts.WasTaken(v)) return false;
                return true;
            }
            return SceneScripts.WasTaken(await compositionController!.CoreWebView2.ExecuteScriptAsync(SceneScripts.Set(id, value, at)));
        }

        private async Task ActivateHostAsync(string host)
        {
            bool ok = await WebPage.NavigateHostAsync(windowHandle, host);
            if (ok) Lib.AcknowledgePendingClear(host);
            ConsoleLogger.WriteTimestamped(Resources.Strings.UN() + host + Resources.Strings.au() + (ok ? Resources.Strings.UO() : Resources.Strings.Un()));
        }

        private async Task RecompileProgramsAsync()
        {
            var state = new CompiledPrograms { Owner = this };
            try
            {
                if (compositionController == null || !_navDone) return;
                var entry = _loading; if (entry == null || onAirSceneId != entry.Id) return;
                string source = compositionController.CoreWebView2.Source;
                var scene = CacheLookup.GetCacheLookup(entry, source, _onPresentPage, _devUrlScene);
                if (!scene.HasValue) return;
                state.scene = scene.Value;
                string raw = await compositionController.CoreWebView2.ExecuteScriptAsync(Resources.Strings.Uo());
                state.programs = ProgramCache.ParsePrograms(raw, source); if (state.programs.Count == 0) return;
                state.now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); state.recompiled = 0; int n = await Task.Run(() => state.Store());
                if (state.recompiled > 0) ConsoleLogger.WriteTimestamped(Resources.Strings.UP() + state.scene.Item1 + Resources.Strings.Up());
                if (n > 0) ConsoleLogger.WriteTimestamped(Resources.Strings.UP() + n + Resources.Strings.UQ() + (n == 1 ? Resources.Strings.g() : Resources.Strings.ah()) + Resources.Strings.pw() + state.scene.Item1 + Resources.Strings.Uq() + string.Join(Resources.Strings.Gl(), state.programs.Select(p => p.l)) + Resources.Strings.UR());
            }
            catch (Exception e) when (e is COMException || e is InvalidOperationException || e is ArgumentException || e is JsonException)
            {
                ConsoleLogger.WriteTimestamped(Resources.Strings.Ur() + e.Message);
            }
        }

        private async Task NavigateAsync(int navGen)
        {
            await Task.Delay(10000);
            if (navGen != _navGen || _stop) return;
            await RecompileProgramsAsync();
        }

        private async Task UpdateEventsAsync()
        {
            if (_loading?.Link == null) { _events = _manifest.EventList.ToList(); ConsoleLogger.WriteTimestamped(Resources.Strings.US() + (_events.Count == 0 ? Resources.Strings.FS() : string.Join(Resources.Strings.Gl(), _events.Select(x => x.Id)))); uiHost?.ResetStates(); return; }
            _link?.StopBridge();
            await ReadFrameAsync();
        }

        private async Task<string?> SwitchSceneAsync(SceneDefinition entry)
        {
            _switchDone?.TrySetResult(Resources.Strings.hB());
            var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _switchDone = done; _switchEntry = entry;
            Warm.Start(); _ = RecompileProgramsAsync();
            var isCustom = UrlPolicy.IsCustomUnlinked(entry); var manifest = Lib.GetManifest(entry, true); var swT0 = Stopwatch.GetTimestamp();
            if (isCustom) { var dead = await LoadCustomSceneAsync(entry, manifest, done!); if (dead != null) { ConsoleLogger.WriteTimestamped(Resources.Strings.Us() + entry.Id + Resources.Strings.au() + dead); done.TrySetResult(dead == Resources.Strings.hB() ? dead : Resources.Strings.RS() + dead); return await done.Task; } }
            else if (entry.Link != null) { var unsupported = await LoadLinkSceneAsync(entry, done!); if (unsupported != null) { ConsoleLogger.WriteTimestamped(Resources.Strings.pP() + entry.Id + Resources.Strings.au() + unsupported); done.TrySetResult(unsupported == Resources.Strings.hB() ? unsupported : Resources.Strings.RS() + unsupported); return await done.Task; } }
            if (done.Task.IsCompleted) return await done.Task;
            _loading = entry; _loadedUrl = BuildSceneUrl(entry); _manifest = manifest; _switchStart = isCustom ? swT0 : Stopwatch.GetTimestamp(); _navDone = false;
            compositionController!.DefaultBackgroundColor = entry.Link != null || isCustom ? Color.Transparent : _pageBg;
            if (entry.Link == null) { RemoveLink(); } if (!isCustom) RemoveCustom();

            ConsoleLogger.WriteTimestamped(Resources.Strings.UT() + entry.Id);
            await LoadSceneAsync(compositionController.CoreWebView2, entry);
            NavigateTo(BuildSceneUrl(entry));
            return await done.Task;
        }

        private async Task AwaitLoadAsync(Task<string> load)
        {
            var closure = new ReplyLogClosure { Owner = this };
            try { closure.Result = await load; }
            catch (Exception e) { closure.Result = Resources.Strings.Ut() + e.Message; }
            if (closure.Result != Resources.Strings.hB() && !closure.Result.StartsWith(Resources.Strings.UU(), StringComparison.Ordinal)) QueueUiAction(closure.Log);
        }
    }
}
#endif
