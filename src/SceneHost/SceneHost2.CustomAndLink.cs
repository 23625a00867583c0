/*
 * Loads two kinds of web-based scene into the compositor tree and passes events and pending data
 * into them. Each loader builds its page, inserts the page's visual, and checks the done task at
 * several points. If done has completed, the half-built page is removed and a message is returned.
 * Otherwise the loader swaps the new page into the shared fields and disposes the one it replaces.
 * A null result from a loader means success; any string is an error message. PostEventAsync sends
 * triggers to whichever scene is active, while ApplyPointsAsync and ApplyStandAsync read data from
 * the main CoreWebView2 and forward it only if the given page is still _custom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using App;
using App2;
using Catalog;

namespace SceneHost
{
    internal sealed partial class SceneHost2 : ISessionHost
    {
        /// <summary>
        /// Returns null once the custom page is live in _custom, along with a second page in
        /// _customFront when the front layer is active. Otherwise it returns a message. A completed
        /// done means the window has gone, so the result is then hB.
        /// </summary>
        private async Task<string> LoadCustomSceneAsync(SceneDefinition entry, PageConfig manifest, TaskCompletionSource<string> done)
        {
            var context = new CustomContext();
            context.Owner = this;
            if (_content == null || _compositor == null)
            {
                return Resources.Strings.Uu();
            }
            // The page folder is the entry's first URL segment under CustomRoot; the
            // Directory.Exists test below rejects it if absent.
            string folder = Path.Combine(Lib.CustomRoot, UrlPolicy.GetFirstSegment(entry));
            bool dual = IsFrontLayerActive(entry, manifest);
            // One timestamp serves both layers, so the back and front queries differ only in their
            // token string.
            long epochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string infRaw = ResolveSceneUrl(entry);
            // Only dual loads get the timestamped query, so a dual pageUrl changes on every call
            // after the clock moves a millisecond. The reuse test below can therefore only match a
            // repeat single-layer load or a call within the same millisecond.
            string pageUrl = UrlPolicy.BuildUrl(
                entry, dual ? CacheBuster.BuildQuery(infRaw, Resources.Strings.Py(), epochMs) : infRaw);
            WebPage cur = _custom;
            // Reuse needs the same folder and URL, plus an existing front page when dual. It just
            // reshows the pages and reports success without rechecking them.
            if (cur != null && cur.Folder == folder
                && cur.PageUrl == pageUrl
                && (!dual || _customFront != null))
            {
                cur.SetVisible(true);
                _customFront?.SetVisible(true);
                return null;
            }
            if (!Directory.Exists(folder))
            {
                return Resources.Strings.UV();
            }
            // The ??= assignments create each log delegate once, and every later load passes the
            // same instances.
            DelegateCache.CustomConsoleLog ??= DelegateCache.Instance.LogCustomConsoleMessage;
            DelegateCache.CustomExceptionLog ??= DelegateCache.Instance.LogCustomException;
            var settings = new BridgeOptions(
                UrlPolicy.ResolveHost(entry),
                folder,
                context.GetLibFetcher,
                DelegateCache.CustomConsoleLog,
                DelegateCache.CustomExceptionLog);
            try
            {
                // A creation failure returns Uv followed by the exception message; nothing has
                // been added to the tree yet.
                context.site = await WebPage.CreateAsync(windowHandle, _compositor, CanvasWidth, CanvasHeight, settings, _pageBg, pageUrl);
            }
            catch (Exception ex)
            {
                return Resources.Strings.Uv() + ex.Message;
            }
            // Inserted at the bottom, the new page sits beneath the current one until the swap
            // below removes the old visual.
            _content.Children.InsertAtBottom(context.site.Visual);
            if (done.Task.IsCompleted)
            {
                // Setup can finish after the window is gone: leave no orphan behind
                context.RemoveSiteVisual();
                return Resources.Strings.hB();
            }
            // Failed is wired only after the done check, so a page dropped for a closed window
            // never queues a drop.
            context.site.Failed += context.QueueDrop;
            context.fsite = null;
            if (dual)
            {
                try
                {
                    // The front page uses the default background rather than _pageBg and the UW
                    // token in its query.
                    context.fsite = await WebPage.CreateWithDefaultColorAsync(
                        windowHandle, _compositor, CanvasWidth, CanvasHeight, settings,
                        UrlPolicy.BuildUrl(entry, CacheBuster.BuildQuery(infRaw, Resources.Strings.UW(), epochMs)));
                }
                catch (Exception ex)
                {
                    // Only the back visual needs removing here, because the front page was never
                    // created.
                    context.RemoveSiteVisual();
                    return Resources.Strings.Uw() + ex.Message;
                }
                context.fsite.Failed += context.QueueDropFront;
            }
            if (context.fsite != null)
            {
                ConsoleLogger.WriteTimestamped(Resources.Strings.Us() + entry.Id + Resources.Strings.UX());
            }
            // The front page is checked only if the back page passed, because || short-circuits.
            bool failed = !await context.site.CheckPageAsync()
                || (context.fsite != null && !await context.fsite.CheckPageAsync());
            if (failed)
            {
                context.DisposeSession();
                // The message depends on done, so a closed window is reported as hB rather than as
                // a load failure.
                return done.Task.IsCompleted ? Resources.Strings.hB() : Resources.Strings.Ux();
            }
            string state = await context.site.ReadStateAsync();
            if (done.Task.IsCompleted)
            {
                context.DisposeSession();
                return Resources.Strings.hB();
            }
            ConsoleLogger.WriteTimestamped(Resources.Strings.Us() + entry.Id + Resources.Strings.UY()
                + state + Resources.Strings.bB());
            // Old pages are captured before the fields are overwritten. _standNow is cleared so a
            // stand recorded for the previous page is not replayed into the new one.
            _navDone = false;
            WebPage old = _custom;
            WebPage oldFront = _customFront;
            _custom = context.site;
            _customFront = context.fsite;
            _standNow = null;
            if (old != null)
            {
                try
                {
                    _content.Children.Remove(old.Visual);
                }
                catch (Exception)
                {
                    // Children can be unusable while the background screen is being torn down
                }
                // Dispose runs even when removing the visual threw.
                old.Dispose();
            }
            if (oldFront != null)
            {
                try
                {
                    _content.Children.Remove(oldFront.Visual);
                }
                catch (Exception)
                {
                    // Children can be unusable while the background screen is being torn down
                }
                oldFront.Dispose();
            }
            if (context.fsite != null)
            {
                // The back page is at the bottom and the front at the top, so any other children
                // of _content sit between the two layers.
                _content.Children.InsertAtTop(context.fsite.Visual);
            }
            // The link view is suspended rather than disposed, which lets LoadLinkSceneAsync
            // resume it with SetSuspended(false) when its URL matches.
            _link?.SetSuspended(true);
            uiHost?.OnSceneChanged();
            // The bridge is configured last, after the page is installed and the UI notified.
            context.site.ConfigureBridge(
                context.ExecuteScriptAsync,
                context.IsCustomSceneLive,
                context.CustomFollowsPageLight,
                context.RunCustomScene,
                context.GetCustomEventIds,
                context.PushCustomLinkStatus);
            return null;
        }

        /// <summary>
        /// Returns null once an absolute, non-blocked link is showing in _link. A null or relative
        /// link, or a missing content root or compositor, gives Uy; a blocked machine gives UZ.
        /// </summary>
        private async Task<string> LoadLinkSceneAsync(SceneDefinition entry, TaskCompletionSource<string> done)
        {
            var context = new LinkContext();
            context.Owner = this;
            if (_content == null || _compositor == null
                || entry.Link == null || !Uri.TryCreate(entry.Link, UriKind.Absolute, out Uri uri))
            {
                return Resources.Strings.Uy();
            }
            if (HostAllowlist.IsMachineBlocked(uri))
            {
                return Resources.Strings.UZ();
            }
            SceneView cur = _link;
            // A link view already at the same Uri is resumed instead of rebuilt.
            if (cur != null && cur.Url == uri)
            {
                cur.SetSuspended(false);
                return null;
            }
            try
            {
                context.site = await SceneView.CreateAsync(windowHandle, _compositor, CanvasWidth, CanvasHeight, uri);
            }
            catch (Exception ex)
            {
                return Resources.Strings.Uv() + ex.Message;
            }
            _content.Children.InsertAtBottom(context.site.Visual);
            if (done.Task.IsCompleted)
            {
                // Setup can finish after the window is gone: leave no orphan behind
                context.RemoveSiteVisual();
                return Resources.Strings.hB();
            }
            // done is consulted again after the await so a closed window reports hB rather than
            // Uz.
            if (!await context.site.IsLoadedAsync())
            {
                context.RemoveSiteVisual();
                return done.Task.IsCompleted ? Resources.Strings.hB() : Resources.Strings.Uz();
            }
            if (done.Task.IsCompleted)
            {
                context.RemoveSiteVisual();
                return Resources.Strings.hB();
            }
            _navDone = false;
            SceneView old = _link;
            _link = context.site;
            if (old != null)
            {
                try
                {
                    _content.Children.Remove(old.Visual);
                }
                catch (Exception)
                {
                    // Children can be unusable while the background screen is being torn down
                }
                old.Dispose();
            }
            // Here Failed is wired after the swap, so it is attached only to a view that became
            // _link.
            context.site.Failed += context.QueueDrop;
            uiHost?.OnSceneChanged();
            context.site.StartBridge(
                context.ExecuteScript,
                context.IsSceneLive,
                context.FollowsPageLight,
                context.GetEventIds,
                context.PushLinkStatus);
            return null;
        }

        /// <summary>
        /// Sends an event trigger to the link scene, the custom scene or the main page, and treats
        /// the event as refused unless WasTaken accepts the returned text. A refusal queues
        /// RaiseEventRefused. callerPart only matters for script effects, which may also schedule a
        /// follow-up on the main page.
        /// </summary>
        private async Task PostEventAsync(EffectDefinition e, bool callerPart, long at)
        {
            var context = new EffectContext();
            context.Owner = this;
            context.Event = e;
            bool wantsScript = context.Event.Effect == Resources.Strings.cv();
            bool succeeded = false;
            try
            {
                if (OnLinkScene)
                {
                    string result = await _link.ExecuteScript(
                        SceneScripts.Trigger(context.Event.Id, at, Resources.Strings.GT()));
                    succeeded = SceneScripts.WasTaken(result);
                }
                else if (OnCustomScene)
                {
                    (double, double)? offset = null;
                    if (wantsScript)
                    {
                        // ExecuteScriptAsync returns JSON text. Deserialize<string> unwraps a JSON
                        // string, and any other result throws JsonException, leaving dragJson null
                        // for ReadOffset.
                        string raw = await compositionController.CoreWebView2.ExecuteScriptAsync(Resources.Strings.uA());
                        string dragJson = null;
                        try
                        {
                            dragJson = JsonSerializer.Deserialize<string>(raw);
                        }
                        catch (JsonException)
                        {
                        }
                        offset = SceneScripts.ReadOffset(dragJson);
                    }
                    string point = SceneScripts.Trigger(
                        context.Event.Id, at,
                        SceneScripts.EventExtra(wantsScript, offset));
                    // Both layers get the same trigger text and are started before either is
                    // awaited, so they run at the same time.
                    Task<string> customTask = _custom.RunScriptAsync(point);
                    Task<string> frontTask = _customFront?.RunScriptAsync(point);
                    if (frontTask != null)
                    {
                        // Awaiting the continuation rather than frontTask means a fault on the
                        // front page is not rethrown. Success is judged only from the back page's
                        // result.
                        await frontTask.ContinueWith(
                            DelegateCache.ObserveTaskFault ??= DelegateCache.Instance.IgnoreTask,
                            TaskScheduler.Default);
                    }
                    string result = await customTask;
                    succeeded = SceneScripts.WasTaken(result);
                }
                else
                {
                    string result = await compositionController.CoreWebView2.ExecuteScriptAsync(
                        SceneScripts.Trigger(context.Event.Id, at, wantsScript));
                    succeeded = SceneScripts.WasTaken(result);
                }
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidOperationException)
            {
                // Only COM and invalid-operation errors are caught. succeeded stays false, so the
                // event is logged as refused and the refusal is raised below.
                Console.WriteLine(Resources.Strings.ua() + ex.Message);
            }
            ConsoleLogger.WriteTimestamped(Resources.Strings.ua() + context.Event.Id + Resources.Strings.CU() + at
                + (succeeded ? Resources.Strings.g() : Resources.Strings.uB())
                + (succeeded && wantsScript && callerPart ? Resources.Strings.ub() : Resources.Strings.g()));
            if (!succeeded)
            {
                QueueUiAction(context.RaiseEventRefused);
                return;
            }
            if (wantsScript && callerPart && !_onPresentPage)
            {
                // The follow-up runs without being awaited. For example, at=10000 with EffectAtMs
                // null gives 10000+1500=11500; a fractional EffectAtMs is truncated by the long
                // cast.
                _ = compositionController.CoreWebView2.ExecuteScriptAsync(Resources.Strings.uC()
                    + (at + (long)(context.Event.EffectAtMs ?? 1500d)).ToString(CultureInfo.InvariantCulture)
                    + Resources.Strings.bB());
            }
        }

        /// <summary>
        /// Does nothing unless points are enabled and site is still the current custom page. This
        /// guard drops results meant for a page that has since been replaced.
        /// </summary>
        private async Task ApplyPointsAsync(WebPage site)
        {
            if (!_manifest.Point || compositionController == null || _custom != site)
            {
                return;
            }
            string raw = await compositionController.CoreWebView2.ExecuteScriptAsync(Resources.Strings.uc());
            string json = null;
            try
            {
                json = JsonSerializer.Deserialize<string>(raw);
            }
            catch (JsonException)
            {
            }
            // Each listed item is posted to the back page only; the front layer gets none.
            foreach (string item in SceneScripts.ListItems(json))
            {
                site.PostJson(item);
            }
        }

        /// <summary>
        /// Delivers the newest stand to the back and front pages, each at most once. _standBack and
        /// _standFront mark which layers have accepted it.
        /// </summary>
        private async Task ApplyStandAsync(WebPage site)
        {
            if (_manifest.Stands == null || compositionController == null || _custom != site)
            {
                return;
            }
            string raw = await compositionController.CoreWebView2.ExecuteScriptAsync(Resources.Strings.uD());
            string json = null;
            try
            {
                json = JsonSerializer.Deserialize<string>(raw);
            }
            catch (JsonException)
            {
            }
            IReadOnlyList<(string, long)> stands = SceneScripts.ReadStands(json);
            // A fresh read replaces any pending stand with its last entry and resets both delivery
            // flags. An empty read keeps the stand already pending.
            if (stands.Count > 0)
            {
                (string latestId, long latestInf) = stands[stands.Count - 1];
                _standNow = (latestId, latestInf, Environment.TickCount64);
                _standFront = _standBack = false;
            }
            if (_standNow == null)
            {
                return;
            }
            (string id, long inf, long seen) = _standNow.Value;
            // Delivery is complete when the back page has it and either the front page has it or
            // there is no front page.
            if (_standBack && (_standFront || _customFront == null))
            {
                return;
            }
            // Tracked by TickCount64 from when the stand was first read. For example, seen=100000
            // and now=131000 gives 31000, which exceeds 30000, so both flags are forced true and
            // delivery stops.
            if (Environment.TickCount64 - seen > 30_000)
            {
                ConsoleLogger.WriteTimestamped(Resources.Strings.ud() + id + Resources.Strings.uE());
                _standFront = _standBack = true;
                return;
            }
            if (!_standBack && await site.PostJsonChecked(id, inf))
            {
                _standBack = true;    // closed only once it was delivered
                ConsoleLogger.WriteTimestamped(Resources.Strings.ud() + id + Resources.Strings.ue()
                    + _loading?.Id + Resources.Strings.uF());
            }
            WebPage front = null;
            // The front is skipped once it has accepted the stand, and when _customFront is null,
            // front stays null and nothing is sent.
            if (!_standFront)
            {
                front = _customFront;
            }
            if (front != null && await front.PostJsonChecked(id, inf))
            {
                _standFront = true;
                ConsoleLogger.WriteTimestamped(Resources.Strings.ud() + id + Resources.Strings.ue()
                    + _loading?.Id + Resources.Strings.uf());
            }
        }
    }
}
