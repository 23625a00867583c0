using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using App;
using App2;
using Catalog;
using Licensing;
using Microsoft.Web.WebView2.Core;
using Resources;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;

namespace SceneHost;

// The session-host members, the closures queued on the interface thread and the helpers they share.
internal sealed partial class SceneHost2
{
    Task<string> ISessionHost.GetOnAirTitleAsync() => CallProtocolWithTimeoutAsync();

    Task<bool> ISessionHost.CheckCompanyAsync() => IsScriptFlagSetAsync();

    Task<string> ISessionHost.SaveAsync(CaptureRequest request) => PresentCaptureAsync(request)!;

    /// <summary>A composition target for a window, through ICompositorDesktopInterop.</summary>
    internal static unsafe DesktopWindowTarget CreateDesktopWindowTarget(Compositor compositor, nint hwnd) =>
        WindowCaptureSession.WithInterop(WinRT.MarshalInspectable<Compositor>.FromManaged(compositor), new Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"), interop =>
        {
            nint target;
            var create = (delegate* unmanaged[Stdcall]<nint, nint, int, nint*, int>)(*(nint**)interop)[3];
            Marshal.ThrowExceptionForHR(create(interop, hwnd, 0, &target));
            try { return DesktopWindowTarget.FromAbi(target); }
            finally { Marshal.Release(target); }
        });

    /// <summary>The address of a request the page sent to the host.</summary>
    private struct QueryContext
    {
        public Uri uri;
    }

    /// <summary>Whether the fine system timer is held.</summary>
    private struct FineFlag
    {
        public bool fine;
    }

    /// <summary>The host the main view serves custom-scene files under.</summary>
    private const string FrontHost = "front.vcb";

    /// <summary>After a switch, a presentation that is on stays on top of the new scene.</summary>
    void Present()
    {
        if (_show != null) _ = PresentCaptureAsync(_show);
    }

    /// <summary>
    /// The address the main view loads a custom scene's file from. A local file is copied into
    /// this process's own folder under a name that changes with each copy, so the view never
    /// takes an old one from its cache; otherwise the scene folder is served under its own host.
    /// </summary>
    string ResolveCustomFile(CoreWebView2 wv, string mapped, string file, string marks, bool isLocal)
    {
        if (!isLocal)
        {
            string host = UrlPolicy.CacheKey(mapped, "")[..16] + ".vcb";
            wv.SetVirtualHostNameToFolderMapping(host, mapped, CoreWebView2HostResourceAccessKind.DenyCors);
            return "https://" + host + "/" + string.Join('/', file.Split('/').Select(Uri.EscapeDataString));
        }
        if (_frontDir == null)
        {
            _frontDir = FrontFolder.FolderFor(Environment.ProcessId);
            Directory.CreateDirectory(_frontDir);
            wv.SetVirtualHostNameToFolderMapping(FrontHost, _frontDir, CoreWebView2HostResourceAccessKind.DenyCors);
        }
        string name = marks + "-" + Environment.TickCount64 + Path.GetExtension(file);
        using (var source = ContentResolver.OpenRead(Path.Combine(mapped, file)))
        using (var copy = File.Create(Path.Combine(_frontDir, name)))
            source.CopyTo(copy);
        return "https://" + FrontHost + "/" + Uri.EscapeDataString(name);
    }

    /// <summary>The control command that loads the scene on screen again from scratch.</summary>
    Task ReopenSceneAsync() => RequestScene(_loading?.Id ?? Lib.Selected);

    /// <summary>The control command that loads a scene folder given by its path under the scenes root.</summary>
    Task NavigateToPathAsync(string path)
    {
        string dir = Path.GetFullPath(Path.Combine(ScenesRoot, path));
        if (!IsInsideRoot(dir, ScenesRoot) || !ContentResolver.Exists(dir))
        {
            ConsoleLogger.WriteTimestamped(Strings.Vb() + ScenesRoot + Strings.au() + dir);
            return Task.CompletedTask;
        }
        string rel = Path.GetRelativePath(ScenesRoot, dir).Replace('\\', '/');
        NavigateTo(Strings.VC() + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Compiles the cached programs once in the view after start, so the browser's own shader
    /// cache holds them before a scene asks for them.
    /// </summary>
    async Task ProcessQueueAsync()
    {
        try
        {
            var entries = GetSceneColors();
            if (entries.Count == 0 || compositionController == null) return;
            string programs = JsonSerializer.Serialize(entries.Select(e => new { gl2 = e.Gl2, ext = e.Extensions, vs = e.VertexSource, fs = e.FragmentSource }));
            string done = await compositionController.CoreWebView2.ExecuteScriptAsync(
                "(p => { let n = 0; for (const q of p) { try { const g = document.createElement('canvas').getContext(q.gl2 ? 'webgl2' : 'webgl');"
                + " if (!g) continue; q.ext.forEach(x => g.getExtension(x)); const o = g.createProgram();"
                + " [[g.VERTEX_SHADER, q.vs], [g.FRAGMENT_SHADER, q.fs]].forEach(([t, src]) => { const sh = g.createShader(t); g.shaderSource(sh, src); g.compileShader(sh); g.attachShader(o, sh); });"
                + " g.linkProgram(o); if (g.getProgramParameter(o, g.LINK_STATUS)) n++; } catch (e) { } } return n; })(" + programs + ")");
            ConsoleLogger.WriteTimestamped(Strings.UP() + done + Strings.UQ());
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            ConsoleLogger.WriteTimestamped(Strings.Ur() + e.Message);
        }
    }

    /// <summary>The stateless callbacks the host hands out, made once.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();
        public static Action<string>? CustomConsoleLog, CustomExceptionLog;
        public static Action<Task<string>>? ObserveTaskFault;

        /// <summary>True unless the scene's address is one the machine policy blocks.</summary>
        public bool IsLinkAllowed(SceneDefinition scene) => !HostAllowlist.IsBlockedByMachine(scene.Link);

        public long NowTicks() => Environment.TickCount64;

        /// <summary>Opens the trusted root store once, so the signature check that follows finds it warm.</summary>
        public int GetRootCount()
        {
            try
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Count;
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
            {
                return 0;
            }
        }

        /// <summary>A path segment that can't name a file under the root.</summary>
        public bool IsInvalidName(string part) => part is "" or "." or ".." || part.IndexOfAny(['\\', ':']) >= 0;

        public bool IsSlash(char c) => c == '/';

        /// <summary>After a failed start the loop ends, so the start-failure dialog can show.</summary>
        public void ExitAfterFailedStart() => ExitApp();

        /// <summary>A timed run is over.</summary>
        public void ExitAfterTimedRun() => ExitApp();

        public void IgnoreTask(Task<string> task) => _ = task.Exception;

        public void LogCustomConsoleMessage(string json) => LogConsoleMessage(json, "custom");

        public void LogCustomException(string json) => LogException(json, "custom");

        public void LogUrl(string line) => ConsoleLogger.WriteTimestamped(line);

        public string EventId(EffectDefinition e) => e.Id;

        public void CancelDownload(object? sender, CoreWebView2DownloadStartingEventArgs e) => e.Cancel = true;

        public void LogConsoleEvent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) => LogConsoleMessage(e.ParameterObjectAsJson);

        public void LogExceptionEvent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) => LogException(e.ParameterObjectAsJson);

        public void LogFrameConsoleEvent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) => LogConsoleMessage(e.ParameterObjectAsJson, "frame");

        public void LogFrameExceptionEvent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) => LogException(e.ParameterObjectAsJson, "frame");
    }

    /// <summary>A render or publish loop died: the program starts again.</summary>
    private sealed class RestartClosure
    {
        public SceneHost2 Owner = null!;
        public string reason = "";
        public void Restart() => Owner.RestartApp(reason);
    }

    /// <summary>The events poll timer's tick, run on the interface thread.</summary>
    private sealed class EventsPollClosure
    {
        public SceneHost2 Owner = null!;
        public object? Result;
        public void Poll() => _ = Owner.PollEventsAsync();
    }

    /// <summary>The veil poll timer's tick, run on the interface thread.</summary>
    private sealed class VeilPollClosure
    {
        public SceneHost2 Owner = null!;
        public object? Result;
        public void Poll() => _ = Owner.CheckVeilAsync();
    }

    /// <summary>A licence state applied, handled on the interface thread.</summary>
    private sealed class LicenceAppliedClosure
    {
        public SceneHost2 Owner = null!;
        public LicenseState Site;
        public void Apply() => Owner.OnLicenceApplied(Site);
    }

    /// <summary>A removed custom scene's host, whose site data is cleared.</summary>
    private sealed class CustomRemovedClosure
    {
        public SceneHost2 Owner = null!;
        public string Url = "";
        public void Activate() => _ = Owner.ActivateHostAsync(Url);
    }

    /// <summary>A host still waiting for its site data to be cleared at start.</summary>
    private sealed class PendingHostClosure
    {
        public SceneHost2 Owner = null!;
        public string pending = "";
        public void Activate() => _ = Owner.ActivateHostAsync(pending);
    }

    /// <summary>The reply of a command run from the start line or the control file, logged on the interface thread.</summary>
    private sealed class ReplyLogClosure
    {
        public SceneHost2 Owner = null!;
        public string Result = "";
        public void Log() => ConsoleLogger.WriteTimestamped(Strings.uL() + Result);
    }

    /// <summary>Work run on the interface thread, its result handed back.</summary>
    private sealed class WorkQueueRunner
    {
        public Func<Task<string>> work = null!;
        public TaskCompletionSource<string> completion = null!;

        public async void RunWork()
        {
            try { completion.TrySetResult(await work()); }
            catch (Exception e) { completion.TrySetException(e); }
        }
    }

    /// <summary>The programs the scene on screen compiled, stored in the program cache.</summary>
    private sealed class CompiledPrograms
    {
        public SceneHost2 Owner = null!;
        public (string Key, long Version) scene;
        public List<ProgramSpec> programs = new();
        public long now;
        public int recompiled;

        /// <summary>Stores the programs not cached yet; those already cached were compiled again.</summary>
        public int Store()
        {
            int added = Owner.Warm.Cache.AddEntries(scene.Key, scene.Version, programs, now);
            recompiled = programs.Count - added;
            return added;
        }
    }

    /// <summary>A web-address scene's view, and the bridge between it and the main page.</summary>
    private sealed class LinkContext
    {
        public SceneHost2 Owner = null!;
        public SceneView site = null!;

        public void RemoveSiteVisual()
        {
            try { Owner._content?.Children.Remove(site.Visual); } catch (Exception) { }
            site.Dispose();
        }

        public void QueueDrop() => Owner.QueueUiAction(() => Owner.DropLink(site));

        public Task ExecuteScript(string js) => Owner.compositionController?.CoreWebView2.ExecuteScriptAsync(js) ?? Task.CompletedTask;

        public bool IsSceneLive() => Owner._live && Owner._link == site && !Owner._onPresentPage;

        public bool FollowsPageLight() => Owner._manifest.FollowsPageLight;

        public IReadOnlyList<string> GetEventIds() => Owner._events.Select(e => e.Id).ToList();

        public void PushLinkStatus(IReadOnlyDictionary<string, App2.TimeWindow> states) => Owner.QueueUiAction(() => Owner.uiHost?.ApplyStates(states));
    }

    /// <summary>A custom scene's page and its front layer, and the bridge between them and the main page.</summary>
    private sealed class CustomContext
    {
        public SceneHost2 Owner = null!;
        public WebPage site = null!;
        public WebPage? fsite;

        public CachingFetcher GetLibFetcher() => Owner._libFetcher ??= new CachingFetcher(AppConfig.CombinePath(new[] { "lib-cache" }));

        public void RemoveSiteVisual()
        {
            try { Owner._content?.Children.Remove(site.Visual); } catch (Exception) { }
            site.Dispose();
        }

        public void QueueDrop() => Owner.QueueUiAction(() => Owner.DropCustom(site));

        public void QueueDropFront() => Owner.QueueUiAction(() => Owner.DropCustom(fsite!));

        public void DisposeSession()
        {
            RemoveSiteVisual();
            if (fsite == null) return;
            try { Owner._content?.Children.Remove(fsite.Visual); } catch (Exception) { }
            fsite.Dispose();
        }

        public Task ExecuteScriptAsync(string js) => Owner.compositionController?.CoreWebView2.ExecuteScriptAsync(js) ?? Task.CompletedTask;

        public bool IsCustomSceneLive() => Owner._live && Owner._custom == site && !Owner._onPresentPage;

        public bool CustomFollowsPageLight() => Owner._manifest.FollowsPageLight;

        public async Task RunCustomScene()
        {
            await Owner.ApplyPointsAsync(site);
            await Owner.ApplyStandAsync(site);
        }

        public IReadOnlyList<string> GetCustomEventIds() => Owner._events.Select(e => e.Id).ToList();

        public void PushCustomLinkStatus(IReadOnlyDictionary<string, App2.TimeWindow> states) => Owner.QueueUiAction(() => Owner.uiHost?.ApplyStates(states));
    }

    /// <summary>An event the page refused, told to the tray.</summary>
    private sealed class EffectContext
    {
        public SceneHost2 Owner = null!;
        public EffectDefinition Event = null!;
        public void RaiseEventRefused() => Owner._eventRefused?.Invoke(Event.Id);
    }

    /// <summary>A key that needs confirming: the licence sheet opens.</summary>
    private sealed class LicenceSheetOpener
    {
        public string Result = "";
        public TrayHost? Host;

        public async Task<string> OpenAsync()
        {
            await Host!.OpenLicenceAsync();
            return Result;
        }
    }

    /// <summary>A key that was taken: the licence sheet closes.</summary>
    private sealed class LicenceSheetCloser
    {
        public LicenceSheetOpener Opener = null!;
        public TrayHost? Host;

        public Task<string> CloseAsync()
        {
            Host!.OnLicenceEntered();
            return Task.FromResult(Opener.Result);
        }
    }
}
