/*
 * Loads one URL in an off-screen WebView2 composition controller and reports failed checks as a
 * list of ResourceBlockKind values, or null on cancellation or on a COM, argument or
 * invalid-operation error. LoadCompositionPageAsync gets a cached browser environment tied to a
 * local proxy port, attaches handlers that refuse prompts and block non-allowlisted traffic, then
 * hands off to ClassifyAsync. ClassifyAsync navigates, waits for the load result, waits for a
 * tracked frame on scene URLs, polls a readiness script, then checks the manifest. Its waits are
 * bounded by SceneManifest.Limit, measured from one stopwatch.
 */
namespace Catalog;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.UI.Composition;
using Microsoft.Web.WebView2.Core;
using App;

/// <summary>
/// Headless WebView2 classification run.
/// </summary>
internal static class WebViewBootstrap {
    /// <summary>
    /// Created on the first environment request and reused afterwards; its Port is written into the
    /// browser arguments.
    /// </summary>
    static global::Licensing.TunnelProxy? s_proxy;
    /// <summary>
    /// Cached environment, rebuilt only when GetEnvironmentAsync is called with fresh set.
    /// </summary>
    static CoreWebView2Environment? s_env;

    /// <summary>
    /// Shared between the event handlers and ClassifyAsync: Frame holds the tracked scene frame,
    /// and Loaded records the first load outcome.
    /// </summary>
    sealed class PageState {
        public Microsoft.Web.WebView2.Core.CoreWebView2Frame? Frame;
        public PageState(Uri url) {
            Url = url;
            // RunContinuationsAsynchronously keeps ClassifyAsync's continuation from running
            // inline inside the WebView2 handler that calls TrySetResult.
            Loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public Uri Url { get; }
        public TaskCompletionSource<bool> Loaded { get; }
    }

    static async Task<CoreWebView2Environment> GetEnvironmentAsync(bool fresh) {
        // The proxy is created before the cache check, so s_proxy is set after any call;
        // LoadCompositionPageAsync relies on this.
        s_proxy ??= new global::Licensing.TunnelProxy(null, HostAllowlist.MachineFilter, null, null, null);
        if (s_env != null && !fresh) return s_env;
        var browserArgs = $"{Resources.Strings.so()}{s_proxy.Port}{Resources.Strings.sP()}" + Resources.Strings.sp();
        global::App.ProcessArguments.RemoveHostileEnvironment(false);
        // The second argument is the user data folder, built with AppConfig.CombinePath.
        s_env = await CoreWebView2Environment.CreateAsync(default, global::Licensing.AppConfig.CombinePath(new[] { Resources.Strings.sQ() }), new() { AdditionalBrowserArguments = browserArgs, });
        return s_env;
    }

    public static async Task<IReadOnlyList<ResourceBlockKind>?> LoadCompositionPageAsync(nint hwnd, Compositor comp, Uri url, CancellationToken ct, Action<string> log) {
        var clock = Stopwatch.StartNew();
        CoreWebView2CompositionController? controller = null;
        global::Licensing.TunnelProxy? proxy = null;
        try {
            var env = await GetEnvironmentAsync(false);
            // This guard throws InvalidOperationException, which the filter below turns into a
            // null result.
            proxy = s_proxy ?? throw new InvalidOperationException();
            controller = await env.CreateCoreWebView2CompositionControllerAsync(hwnd);
            controller.RootVisualTarget = comp.CreateContainerVisual();
            controller.Bounds = new(0, 0, 1280, 720);
            controller.IsVisible = true;
            var wv = controller.CoreWebView2;
            var page = new PageState(url);
            AttachHandlers(wv, page, log);
            return await ClassifyAsync(wv, page, url, clock, ct);
        } catch (Exception ex) when (ex is OperationCanceledException or COMException or ArgumentException or InvalidOperationException) {
            return null;
        } finally {
            // Closing in finally releases the view on every path, including swallowed errors.
            controller?.Close();
        }
    }

    static void AttachHandlers(CoreWebView2 wv, PageState page, Action<string> log) {
        global::Licensing.WebViewHost.DisableDefaults(wv.Settings);
        wv.IsMuted = true;
        // Permission prompts, popups, downloads and basic-auth challenges are all refused so the
        // unattended page cannot stall on them.
        wv.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        wv.NewWindowRequested += (_, args) => args.Handled = true;
        wv.DownloadStarting += (_, args) => args.Cancel = true;
        wv.BasicAuthenticationRequested += (_, args) => args.Cancel = true;
        // A browser process failure completes Loaded with false, which ClassifyAsync reports as
        // Load instead of waiting for a timeout.
        wv.ProcessFailed += (_, args) => page.Loaded.TrySetResult(false);
        wv.NavigationStarting += (_, args) => {
            if (!IsAllowed(args.Uri)) {
                args.Cancel = true;
                log(Resources.Strings.sm() + Truncate(args.Uri));
            }
        };
        wv.FrameNavigationStarting += (_, args) => {
            // Frame navigations pass if allowlisted or equal to one of two exact strings; others
            // are cancelled without logging.
            if (!IsAllowed(args.Uri) && args.Uri != Resources.Strings.lT() && args.Uri != Resources.Strings.lW()) args.Cancel = true;
        };
        wv.AddWebResourceRequestedFilter(Resources.Strings.FQ(), default, CoreWebView2WebResourceRequestSourceKinds.All);
        wv.WebResourceRequested += (_, args) => {
            var requestUri = args.Request.Uri;
            // Requests with either prefix or an allowlisted URI go through; all others get a
            // synthesized 403 response.
            if (requestUri.StartsWith(Resources.Strings.Fq(), StringComparison.Ordinal) || requestUri.StartsWith(Resources.Strings.GH(), StringComparison.Ordinal) || IsAllowed(requestUri)) return;
            args.Response = wv.Environment.CreateWebResourceResponse(null, 403, Resources.Strings.gH(), Resources.Strings.g());
        };
        // TrySetResult keeps only the first completion, so later navigations cannot change the
        // recorded outcome.
        wv.NavigationCompleted += (_, args) => page.Loaded.TrySetResult(!SceneManifest.IsFailedResponse(args.IsSuccess, args.HttpStatusCode));
        // For non-scene URLs no frame is tracked and page.Frame stays null.
        if (SceneManifest.IsSceneUrl(page.Url)) wv.FrameCreated += (_, args) => TrackFrame(args.Frame, page);
    }

    static void TrackFrame(CoreWebView2Frame frame, PageState page) {
        // Set at each navigation start of this frame and read when that navigation completes.
        var artifact = false;
        frame.NavigationStarting += (_, args) => artifact = SceneManifest.IsFrameUrl(args.Uri);
        frame.NavigationCompleted += (_, args) => {
            // A frame is adopted only after a successful navigation to a frame URL. When several
            // frames qualify, the most recent completion wins.
            if (artifact && args.IsSuccess) page.Frame = frame;
            else if (ReferenceEquals(page.Frame, frame)) page.Frame = null;
        };
        frame.Destroyed += (_, _) => {
            if (ReferenceEquals(page.Frame, frame)) page.Frame = null;
        };
        // Recursion tracks nested frames at any depth into the same page.
        frame.FrameCreated += (_, args) => TrackFrame(args.Frame, page);
    }

    /// <summary>
    /// Navigations, frame navigations and resource requests all pass through this one filter.
    /// </summary>
    static bool IsAllowed(string uri) => HostAllowlist.IsHttpsAllowed(uri, HostAllowlist.MachineFilter);

    /// <summary>
    /// Example: a 250-character URI becomes its first 200 characters plus a suffix; 200 or fewer
    /// are returned unchanged.
    /// </summary>
    static string Truncate(string text) => text.Length > 200 ? text[..200] + Resources.Strings.ad() : text;

    static async Task<IReadOnlyList<ResourceBlockKind>?> ClassifyAsync(Microsoft.Web.WebView2.Core.CoreWebView2 wv, PageState page, Uri url, Stopwatch clock, CancellationToken ct) {
        // Recomputed on each call and negative once Limit has passed.
        TimeSpan remaining() => SceneManifest.Limit - clock.Elapsed;

        wv.Navigate(url.AbsoluteUri);
        var loaded = await WaitOrTimeout(page.Loaded.Task, remaining());
        // Cancellation is checked before the timeout result, so a cancelled wait returns null
        // rather than Timeout.
        if (ct.IsCancellationRequested) return default;
        if (!loaded) return [ResourceBlockKind.Timeout];
        if (!page.Loaded.Task.Result) return [ResourceBlockKind.Load];

        var artifact = SceneManifest.IsSceneUrl(url);
        if (artifact) {
            while (page.Frame == default && remaining() > TimeSpan.Zero && !ct.IsCancellationRequested) await WaitOrTimeout(Task.Delay(100, ct), TimeSpan.FromMilliseconds(150));
            if (ct.IsCancellationRequested) return default;
            if (page.Frame == default) return [ResourceBlockKind.Frame];
        }

        var observed = new List<ResourceBlockKind>();

        // Capped at Limit: if ApiWait were 5 s at 28 s elapsed with a 30 s Limit, the deadline
        // would be 30 s.
        var deadline = clock.Elapsed + SceneManifest.ApiWait;
        if (deadline > SceneManifest.Limit) deadline = SceneManifest.Limit;
        bool apiReady = false;
        while (!ct.IsCancellationRequested && !(apiReady = SceneManifest.IsApiReady(await RunScriptAsync(artifact ? Resources.Strings.sn() : Resources.Strings.sN()))) && clock.Elapsed < deadline) await WaitOrTimeout(Task.Delay(100, ct), TimeSpan.FromMilliseconds(150));
        if (ct.IsCancellationRequested) return default;
        // A missing API is recorded, but the manifest check still runs.
        if (!apiReady) observed.Add(ResourceBlockKind.Api);

        if (SceneManifest.IsInvalidManifest(SceneManifest.ReadJsonString(await RunScriptAsync(Resources.Strings.sO())))) observed.Add(ResourceBlockKind.Manifest);

        // An empty list means every check passed.
        return ct.IsCancellationRequested ? default : observed;

        // Waits for the task at most the given time; false on timeout or cancellation.
        async Task<bool> WaitOrTimeout(Task task, TimeSpan limit) {
            // With no time left, the function returns without waiting, and only an already
            // finished task counts.
            if (limit <= TimeSpan.Zero) return task.IsCompleted;
            try {
                // The delay uses ct, so cancellation throws into the catch and yields false.
                return await Task.WhenAny(task, Task.Delay(limit, ct)) == task;
            } catch (OperationCanceledException) {
                return false;
            }
        }

        async Task<string?> RunScriptAsync(string js) {
            Task<string> t;
            try {
                // If the tracked frame is gone, a fixed resource string stands in for the script
                // result. Synchronous COM or invalid-operation errors return null.
                t = artifact ? page.Frame?.ExecuteScriptAsync(js) ?? Task.FromResult(Resources.Strings.fr()) : wv.ExecuteScriptAsync(js);
            } catch (Exception ex) when (ex is COMException or InvalidOperationException) {
                return default;
            }
            // Result is read only after the task finishes within one second without faulting;
            // otherwise the result is null.
            return await WaitOrTimeout(t, TimeSpan.FromSeconds(1)) && !t.IsFaulted ? t.Result : default;
        }
    }
}
