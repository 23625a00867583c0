/*
 * Filters WebView2 navigations and popup windows, counting each one it blocks in _netBlocked and
 * logging most of them. It also finishes scene switches when a navigation completes. A generation
 * check lets only the latest completed navigation mark the frame ready and apply the switch. Value
 * changes for the on-air scene wait for any pending switch to that scene, then run an in-page
 * update that is given a reload callback. Work reaches the UI thread through QueueUiAction, either
 * directly or through a synchronization context that posts there.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App;
using Catalog;
using Microsoft.Web.WebView2.Core;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
    /// <summary>
    /// A navigation is cancelled when TryBlockNavigation reports it, or when its URI is neither
    /// allowed nor one of two fixed addresses. Only the second kind is logged, with the URI cut to
    /// 200 characters.
    /// </summary>
    private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (TryBlockNavigation(args.Uri))
        {
            args.Cancel = true;
            _netBlocked++;
        }
        else
        {
            if (IsAllowedUrl(args.Uri) || args.Uri == Resources.Strings.lT() || args.Uri == Resources.Strings.lW())
            {
                return;
            }
            args.Cancel = true;
            _netBlocked++;
            ConsoleLogger.WriteTimestamped(Resources.Strings.RE() + Truncate(args.Uri, 200));
        }
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking the request handled without supplying a window keeps the popup from opening.
        // Each attempt is counted and logged.
        args.Handled = true;
        _netBlocked++;
        ConsoleLogger.WriteTimestamped(Resources.Strings.Re() + Truncate(args.Uri, 200));
    }

    /// <summary>
    /// Returns the unescaped value of the first query pair whose name matches key exactly and
    /// case-sensitively, followed by the separator string. The substring skips key length plus one,
    /// so the separator is taken as one character. A fixed string is returned when nothing matches.
    /// </summary>
    private static string ExtractQueryValue(string key, ref QueryContext context)
    {
        string[] parts = context.uri.Query.TrimStart('?').Split('&');
        foreach (string text in parts)
        {
            if (text.StartsWith(key + Resources.Strings.ar(), StringComparison.Ordinal))
            {
                return Uri.UnescapeDataString(text.Substring(key.Length + 1));
            }
        }
        return Resources.Strings.g();
    }

    private void QueueDeferred(object state)
    {
        QueueUiAction(HandleGfxDecision);
    }

    private void RunOnHost(Action action)
    {
        QueueUiAction(action);
    }

    private void RaisePresentEnded()
    {
        _presentEnded?.Invoke(Resources.Strings.lH());
    }

    private Task<string> LoadSceneTextAsync(string id)
    {
        return RunOnUi(() => RequestScene(id));
    }

    private string GetOnAirSceneId()
    {
        return onAirSceneId;
    }

    private void ResetLoadState()
    {
        FinishStart(null, true);
    }

    /// <summary>
    /// The timer resolution is changed only when the requested state differs from flag, so begin
    /// and end calls stay paired. flag keeps the current state.
    /// </summary>
    private static void ApplyMmBoost(bool fine, ref FineFlag flag)
    {
        if (fine != flag.fine)
        {
            flag.fine = fine;
            if (fine)
            {
                NativeMethods.timeBeginPeriod(1u);
            }
            else
            {
                NativeMethods.timeEndPeriod(1u);
            }
        }
    }

    private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The generation is captured before the awaits and the 120 ms delay. If a newer navigation
        // bumps _navGen meanwhile, this completion is dropped.
        int generation = _navGen;
        ConsoleLogger.WriteTimestamped($"{Resources.Strings.Uh()}{e.IsSuccess}{Resources.Strings.UI()}{e.WebErrorStatus}");
        if (e.IsSuccess) await UpdateEventsAsync();
        // On failure a fixed string replaces the document title.
        string loadedText = e.IsSuccess ? compositionController?.CoreWebView2.DocumentTitle : Resources.Strings.Ui();
        await Task.Delay(120);
        if (generation == _navGen)
        {
            _navDone = true;
            _frameReady.Set();
            ApplySwitch(e.IsSuccess, loadedText);
        }
    }

    private async Task SetSceneValueAsync(string sceneId, string id, object value, string what)
    {
        try
        {
            // If this scene is still being switched to, wait for that switch before applying the
            // value.
            if (_switchDone != null && !_switchDone.Task.IsCompleted && _loading?.Id == sceneId)
            {
                await _switchDone.Task;
            }
            // The value is sent only while live on a normal scene page and when sceneId is on air.
            if (compositionController == null || !_live || _onPresentPage || _devUrlScene || onAirSceneId != sceneId)
            {
                return;
            }
            SceneDefinition current = _loading;
            if (current == null || current.Id != sceneId)
            {
                return;
            }
            string url = BuildSceneUrl(current);
            // Skips the update when the URL rebuilt from the current definition is already loaded.
            if (url == _loadedUrl)
            {
                return;
            }
            long at = CacheBuster.ToLeadUnixMs(DateTimeOffset.UtcNow);
            bool applied = await ChoiceResolver.RunWithReload(
                () => TrySetValueAsync(id, value, at),
                () => QueueUiAction(() => RequestScene(sceneId)));
            // _loadedUrl is recorded on the UI queue, and only after the value was applied.
            if (applied)
            {
                QueueUiAction(() => _loadedUrl = url);
            }
            ConsoleLogger.WriteTimestamped($"{Resources.Strings.oj()}{sceneId}{Resources.Strings.au()}{what}{Resources.Strings.j()}{(applied ? Resources.Strings.UM() : Resources.Strings.Ul())}");
        }
        catch (Exception ex)
        {
            Console.WriteLine(Resources.Strings.Um() + ex.Message);
        }
    }

    private sealed class UiSyncContext : SynchronizationContext
    {
        private SceneHost2 owner;

        public UiSyncContext(SceneHost2 owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Continuations posted here run on the host's UI queue, while Send runs the callback at
        /// once on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state)
        {
            owner.QueueUiAction(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            callback(state);
        }
    }
}
