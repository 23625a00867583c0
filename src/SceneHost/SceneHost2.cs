/*
 * Hosts a 1280x720 Win32 window that shows a WebView2 page through WinRT composition. Run creates
 * a dispatcher queue, creates the window, installs a synchronization context and starts async
 * startup. It then pumps messages until WM_DESTROY ends the loop, and afterwards releases
 * resources and may show a startup error box. WndProc does periodic housekeeping on a 500 ms timer
 * and, on WM_APP, runs actions queued in _posted. Web requests to the company and catalog hosts
 * are mapped into the library roots, with containment, version and still checks and 403 or 404
 * answers, while licence state drives the lock flag and the watermark script.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App;
using App2;
using NativeMethods = App.NativeMethods;
using Catalog;
using Licensing;
using Resources;
using Microsoft.Web.WebView2.Core;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;

namespace SceneHost
{
    sealed partial class SceneHost2 : ISessionHost
    {
        /// <summary>
        /// Client-area size passed to AdjustWindowRectEx in CreateWindow, and the size of the
        /// splash frame LockedCard renders when no frame signature loads.
        /// </summary>
        const int CanvasWidth = 1280;
        const int CanvasHeight = 720;

        /// <summary>
        /// Win32 message ids handled in WndProc; WM_APP is the first app-defined id, and WndProc
        /// treats it as the signal to drain _posted.
        /// </summary>
        const uint WM_DESTROY = 0x0002;
        const uint WM_TIMER = 0x0113;
        const uint WM_APP = 0x8000;

        readonly LaunchOptions options;
        /// <summary>
        /// Keeps the delegate reachable for as long as native code holds the function pointer made
        /// from it; without this field the garbage collector could collect the delegate and window
        /// messages would call freed code.
        /// </summary>
        NativeMethods.WindowProcDelegate _wndProc;
        IntPtr windowHandle;
        Compositor _compositor;
        DesktopWindowTarget _target;
        ContainerVisual _root;
        ContainerVisual _web;
        ContainerVisual _content;
        ContainerVisual _page;
        SpriteVisual _backdrop;
        IDirect3DDevice _winrtDevice;
        CoreWebView2Environment _env;
        CoreWebView2CompositionController compositionController;
        ID3D11Device _dev;
        ID3D11DeviceContext _ctx;
        ID3D11Texture2D _latest;
        FrameConverter _conv;
        Direct3D11CaptureFramePool _pool;
        GraphicsCaptureSession _session;
        byte[] _front;
        byte[] _back;
        bool _newFrame;
        bool _haveFrame;
        long _captured;
        long _convertedFrames;
        double _convMsSum;
        double _convMsMax;
        /// <summary>
        /// Set only after the message loop ends; volatile so other threads see it without a lock.
        /// </summary>
        volatile bool _stop;
        volatile int _stallMs;
        System.Threading.Timer _quitTimer;
        int _foreign;
        int _veilLogged;
        System.Threading.Timer _veilPoll;
        System.Threading.Timer _eventsPoll;
        Task<string> _eventsAsking;
        volatile bool _policyBlocked;
        volatile bool _locked;
        volatile FrameSource _frames;
        byte[] _lockedCard;
        IDisposable _pipe;
        volatile bool _navDone;
        Thread _publishThread;
        readonly RestPolicy _rest;
        bool _starting;
        long _startingSince;
        volatile bool _startWaitsFrame;
        TrayHost uiHost;
        string _pendingUrl;
        string _callerScriptId;
        string _othersScriptId;
        string _lightScriptId;
        string _bootId;
        string _bootTemplate;
        Dictionary<string, object> _bootCfg;
        volatile int _fps;
        string _boxKey;
        string _boxDetail;
        SceneSession _warm;

        const string WarmUrl = "https://app.vcb/shader-warm.html";

        const string SceneHostName = "scene.vcb";
        const string AppHostName = "app.vcb";
        const string ClipHostName = "clip.vcb";
        const string CompanyHostName = "company.vcb";
        const string CatalogHostName = "catalog.vcb";
        const string SceneOrigin = "https://scene.vcb";
        const string CompanyOrigin = "https://company.vcb";
        const string CatalogOrigin = "https://catalog.vcb";
        const string LinkHostName = "link.vcb";
        const string LinkOrigin = "https://link.vcb";
        const string LinkUrl = "https://link.vcb/index.html";
        const string PresentHostName = "present.vcb";
        const string PresentOrigin = "https://present.vcb";
        const string PresentUrl = "https://present.vcb/index.html";

        /// <summary>
        /// Content-Security-Policy text: it allows WebAssembly compilation through
        /// 'wasm-unsafe-eval' but not general eval, and it disables plugins, base-URL changes and
        /// form submission.
        /// </summary>
        const string PageCsp = "default-src 'self' data: blob:; " +
            "script-src 'self' blob: 'wasm-unsafe-eval' https://app.vcb; " +
            "connect-src 'self' data: blob: https://app.vcb https://gfx.vcb; " +
            "font-src 'self' data: blob: https://app.vcb; " +
            "style-src 'self' 'unsafe-inline'; " +
            "worker-src 'self' blob:; " +
            "object-src 'none'; base-uri 'self'; form-action 'none'";

        bool _devUrlScene;

        int _netTotal;
        int _netExternal;
        int _netBlocked;

        /// <summary>
        /// A single NUL character, which cannot occur in a valid Windows file path.
        /// </summary>
        internal const string BadPath = "\0";

        int _navGen;
        SceneDefinition _loading;
        string onAirSceneId;

        TaskCompletionSource<string> _switchDone;
        string _placeScriptId;
        long _switchStart;
        string _loadedUrl;
        volatile bool _reconcile;
        long _startMs;
        bool _frontLayerOnAir;
        const string FrontHostName = "front.vcb";
        string _frontDir;
        Action<string> _eventRefused;
        bool _restarting;
        System.Threading.Timer _gfxTimer;
        const string GfxHostName = "gfx.vcb";
        bool _onPresentPage;
        CaptureRequest _show;
        WindowCaptureSession _screen;
        string _presentScriptId;
        Action<string> _presentEnded;
        SceneDefinition _switchEntry;
        SceneView _link;
        WebPage _custom;
        WebPage _customFront;
        CachingFetcher _libFetcher;
        (string url, long addressable, long bytes)? _standNow;
        bool _standBack;
        bool _standFront;
        int _ticks;
        int _sizeWarned;

        /// <summary>
        /// Multimedia Class Scheduler calls: the first registers the calling thread under a named
        /// task and returns a handle, and the second sets the thread's priority relative to that
        /// task.
        /// </summary>
        [DllImport("avrt.dll", EntryPoint = "AvSetMmThreadCharacteristicsW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

        [DllImport("avrt.dll", EntryPoint = "AvSetMmThreadPriority", SetLastError = true)]
        static extern bool AvSetMmThreadPriority(IntPtr avrtHandle, int priority);

        /// <summary>
        /// Computed on first use and then cached; the localized frame signature is preferred, and a
        /// splash frame rendered at canvas size is the fallback.
        /// </summary>
        byte[] LockedCard() =>
            _lockedCard ??= LoadFrameSignature(options.UiOptions.Lang) ?? SplashRenderer.RenderFrame(CanvasWidth, CanvasHeight);

        /// <summary>
        /// Actions for the UI thread; WndProc runs them in FIFO order on WM_APP, logging each
        /// failure and carrying on with the next.
        /// </summary>
        readonly ConcurrentQueue<Action> _posted = new();
        string _state = "idle";
        readonly object _lock = new();
        readonly object _bufLock = new();
        readonly AutoResetEvent _frameReady = new(false);
        /// <summary>
        /// 32 uppercase hex characters from 16 random bytes, made once per host and appended to the
        /// veil script in ReinjectVeil; _markNonce plays the same part in ExecuteMarkScript.
        /// </summary>
        readonly string _veilNonce =
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        /// <summary>
        /// long.MinValue means never, which IsWithinWindow checks before it subtracts.
        /// </summary>
        long _veilOkAt = long.MinValue;
        readonly string _markNonce =
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        volatile bool _live = true;
        List<EffectDefinition> _events = new();
        /// <summary>
        /// Compared in IsAllowedUrl against scheme, host and port only, ignoring case.
        /// </summary>
        readonly HashSet<string> _allowedOrigins = new(StringComparer.OrdinalIgnoreCase);
        PageConfig _manifest = PageConfig.None;
        readonly Queue<long> _pageCrashes = new();
        readonly GfxGate gfxScheduler = new(DelegateCache.Instance.NowTicks);
        System.Drawing.Color _pageBg = System.Drawing.Color.White;
        readonly Dictionary<int, TimeSpan> webCpuTimes = new();
        readonly DateTime _started = DateTime.Now;

        /// <summary>
        /// RestAfter falls back to 15.0 when unset, and the policy is anchored to the current
        /// monotonic time.
        /// </summary>
        public SceneHost2(LaunchOptions o)
        {
            options = o;
            _rest = new RestPolicy(o.RestAfter ?? 15.0, MonotonicSeconds());
        }

        public int Run()
        {
            NativeMethods.SetProcessDpiAwarenessContext(-4);
            // The returned task is discarded, so nothing here observes its result or exceptions.
            _ = Task.Run(DelegateCache.Instance.GetRootCount);

            // WinRT composition needs a DispatcherQueue on the thread that creates the Compositor,
            // so the controller is created before the window and any visuals.
            int hr = NativeMethods.CreateDispatcherQueueController
            (
                new NativeMethods.DispatcherQueueOptions
                {
                    size = Marshal.SizeOf<NativeMethods.DispatcherQueueOptions>(),
                    threadType = 2,
                    apartmentType = 2,
                },
                out IntPtr ctrl
            );
            // A nonzero HRESULT logs the code as eight hex digits and exits with 1 before any
            // window exists.
            if (hr != 0)
            {
                Console.WriteLine("CreateDispatcherQueueController 0x" + hr.ToString("x8"));
                return 1;
            }

            CreateWindow();
            // Installed before StartAsync is called, so its awaits capture this context and resume
            // through UiSyncContext.
            SynchronizationContext.SetSynchronizationContext(new UiSyncContext(this));
            Task t = StartAsync();
            // ContinueWith passes the finished task to AwaitLoadAsync whether it succeeded,
            // faulted or was canceled.
            t.ContinueWith(AwaitLoadAsync);
            // GetMessageW returns 0 for WM_QUIT and -1 on error, and either ends the loop.
            while (NativeMethods.GetMessageW(out NativeMethods.Msg m, IntPtr.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(ref m);
                NativeMethods.DispatchMessageW(ref m);
            }

            // Setting _stop and then signaling _frameReady wakes any thread waiting on the event
            // so it can see the flag; the join gives up after 500 ms instead of blocking exit.
            _stop = true;
            _frameReady.Set();
            _publishThread?.Join(500);
            _veilPoll?.Dispose();
            _eventsPoll?.Dispose();
            uiHost?.Dispose();
            _pipe?.Dispose();
            // Each teardown group has its own empty catch, so a failure in one does not skip those
            // after it.
            try { _session?.Dispose(); _pool?.Dispose(); } catch { }
            try { compositionController?.Close(); } catch { }
            try { _link?.Dispose(); } catch { }
            try
            {
                _custom?.Dispose();
                _customFront?.Dispose();
            } catch { }
            try
            {
                // Files are deleted one by one before the directory itself, because
                // Directory.Delete without the recursive flag needs an empty directory; any
                // exception is swallowed.
                if (_frontDir != null && Directory.Exists(_frontDir))
                {
                    foreach (string f in Directory.GetFiles(_frontDir))
                    {
                        File.Delete(f);
                    }

                    Directory.Delete(_frontDir);
                }
            }
            catch { }
            // The error box needs a recorded failure key, UI mode, and a normal launch judged from
            // the arguments without the executable path.
            if (_boxKey != null && options.Ui && StartupFailures.IsNormalLaunch(Environment.GetCommandLineArgs().Skip(1).ToArray()))
            {
                MessageBox.Show(StartupFailures.ComposeErrorMessage(_boxKey, options.UiOptions.Lang, _boxDetail),
                    StartupFailures.ReadLocalizedLabel(options.UiOptions.Lang),
                    StartupFailures.GetRetryLink(_boxKey, options.UiOptions.Lang));
            }
            // Exit code 0 only when the startup task did not fault and no failure key was
            // recorded; otherwise 1.
            return !t.IsFaulted && _boxKey == null ? 0 : 1;
        }

        void CreateWindow()
        {
            _wndProc = WndProc;
            var wc = new NativeMethods.WindowClass
            {
                cbSize = (uint)Marshal.SizeOf<NativeMethods.WindowClass>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = NativeMethods.GetModuleHandleW(null),
                lpszClassName = Strings.PK(),
                hCursor = NativeMethods.LoadCursorW(IntPtr.Zero, 32512),
            };
            NativeMethods.RegisterClassExW(ref wc);

            const uint style = NativeMethods.WS_CAPTION | NativeMethods.WS_SYSMENU | NativeMethods.WS_MINIMIZEBOX;
            // AdjustWindowRectEx grows the rectangle by the caption and border sizes, so the outer
            // window size leaves a client area of exactly 1280x720.
            var bb = new NativeMethods.Rect { right = CanvasWidth, bottom = CanvasHeight };
            NativeMethods.AdjustWindowRectEx(ref bb, style, false, 0);
            windowHandle = NativeMethods.CreateWindowExW(
                options.Ui ? 0x80u : 0u, // WS_EX_TOOLWINDOW
                Strings.PK(), Strings.aW(),
                style, 100, 60, bb.right - bb.left, bb.bottom - bb.top,
                IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
            // In UI mode the window starts backgrounded and not live.
            if (options.Ui)
            {
                SetWindowState(1);
                _state = "background";
                _live = false;
            }
            NativeMethods.ShowWindow(windowHandle, NativeMethods.SW_SHOWNOACTIVATE);
            // Timer id 1 fires every 500 ms and drives all WM_TIMER housekeeping in WndProc.
            NativeMethods.SetTimer(windowHandle, 1, 500, IntPtr.Zero);
        }

        IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                // ++_ticks runs on every tick because it sits left of &&, so stats poll every 10th
                // tick (5 s) when console output goes somewhere and the licence refresh runs every
                // 2nd tick (1 s). A start that is still pending after 15 000 ms is finished by
                // force. Exceptions are logged here so that none escapes the native callback.
                case WM_TIMER:
                    try
                    {
                        ProcessControlCommand();
                        if (++_ticks % 10 == 0 && ConsoleAttach.OutputGoesSomewhere) PollStatsAsync();
                        if (_ticks % 2 == 0) options.Licence?.RefreshIfDue();
                        TickRest();
                        if (_starting && Environment.TickCount64 - _startingSince > 15_000)
                        {
                            FinishStart(Strings.PM(), true);
                        }
                        if (_reconcile) ReconcilePageSwitch();
                        uiHost?.OnTick();
                    }
                    catch (Exception ex) {
                        ConsoleLogger.WriteTimestamped(Strings.Pm() + ex);
                        LogWriter.Write(Strings.PN() + ex.GetType().Name + Strings.au() + ex.Message);
                    }
                    return 0;
                // PostQuitMessage makes GetMessageW return 0, which ends the loop in Run.
                case WM_DESTROY:
                    NativeMethods.PostQuitMessage(0);
                    return 0;
                case WM_APP:
                    // One WM_APP drains the whole queue, so a single message may run many actions,
                    // including ones queued while it runs.
                    while (_posted.TryDequeue(out Action a))
                    {
                        try { a(); }
                        catch (Exception ex) {
                            ConsoleLogger.WriteTimestamped(Strings.PL() + ex);
                            LogWriter.Write(Strings.Pl() + ex.GetType().Name + Strings.au() + ex.Message);
                        }
                    }
                    return 0;
            }

            return NativeMethods.DefWindowProcW(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Created on first access: a SceneSession over a ProgramCache at a path built with
        /// AppConfig.CombinePath.
        /// </summary>
        SceneSession Warm => _warm ??= new SceneSession(new ProgramCache(AppConfig.CombinePath(new[] { Strings.Ba() })));

        long? GetLicenceStamp(string sceneId) => CacheLookup.GetCatalogVersion(Lib.FindScene(sceneId));

        /// <summary>
        /// Does nothing without a licence. Otherwise it hooks the licence callbacks, applies the
        /// current state at once, and only then starts the pipe server and any start command.
        /// </summary>
        void WireLicence()
        {
            LicenseManager licence = options.Licence;
            if (licence == null) return;
            licence.SecondsSincePull = GetFrameStats;
            licence.Applied += ApplyLicenceState;
            licence.CompanyNoSeatChanged += RequestUiRefresh;
            OnLicenceApplied(licence.State);
            _pipe = PipeIpc.StartPipeServer(FetchTextAsync, Console.WriteLine, options.PipeSuffix);
            string startCommand = options.StartCommand;
            if (startCommand != null)
            {
                AwaitLoadAsync(ExecuteCommandAsync(startCommand));
            }
        }

        void OnLicenceApplied(LicenseState state)
        {
            // Locked when the licence says Locked or a policy block is in force.
            _locked = state.Kind == LicenseState2.Locked || _policyBlocked;
            ExecuteMarkScript(null);
            ReloadFrontLayer();
            LicenseState? pending = options.Licence.Pending;
            // A pending state adds its text to the log line; otherwise Strings.g() is used.
            string pendingText = pending.HasValue ? Strings.PO() + pending.Value + Strings.bB() : Strings.g();
            ConsoleLogger.WriteTimestamped(Strings.Pn() + state + pendingText);
            uiHost?.OnSceneChanged();
        }

        string CurrentWatermark() =>
            WatermarkPolicy.ResolveMarkKey(
                WatermarkPolicy.GetMarkLabel(options.Licence.State, uiHost?.WatermarkStored),
                options.Licence.GetStoredKeys,
                ConsoleLogger.WriteTimestamped);

        internal static bool IsUnpaidMark(string mark) => mark == Strings.DO() || mark == Strings.Do();

        /// <summary>
        /// False without a licence, which keeps CurrentWatermark from dereferencing a null
        /// options.Licence.
        /// </summary>
        bool UnpaidMark => options.Licence != null && IsUnpaidMark(CurrentWatermark());

        void ReloadFrontLayer()
        {
            SceneDefinition loading = _loading;
            // Re-requests the on-air scene only for a custom unlinked scene whose manifest has a
            // front layer and whose front page exists when it should not, or is missing when it
            // should exist.
            if (loading != null && onAirSceneId == loading.Id && UrlPolicy.IsCustomUnlinked(loading)
                && _manifest.FrontLayer && (_customFront != null) != IsFrontLayerActive(loading, null))
            {
                RequestScene(loading.Id);
            }
        }

        void ISessionHost.Pause()
        {
            if (options.Licence != null)
            {
                ExecuteMarkScript(null);
                ReloadFrontLayer();
            }
        }

        void ExecuteMarkScript(string mark = null)
        {
            // A null argument, as in the calls from OnLicenceApplied and Pause, recomputes the
            // watermark from the current licence state.
            mark ??= CurrentWatermark();
            CoreWebView2CompositionController ctl = compositionController;
            // Before the WebView exists there is nothing to inject into.
            if (ctl == null) return;
            // The script runs without being awaited, so its result and any failure go unseen here.
            ctl.CoreWebView2.ExecuteScriptAsync(Strings.Po() + mark + Strings.PP() + _markNonce + Strings.Pp());
        }

        void ReinjectVeil()
        {
            // Volatile.Read makes a flag written on another thread visible before the veil is
            // injected again.
            if (Volatile.Read(ref _foreign) == 1)
            {
                compositionController?.CoreWebView2.ExecuteScriptAsync(Strings.PQ() + _veilNonce + Strings.Pp());
            }
        }

        void StartVeilPoll()
        {
            ReinjectVeil();
            // The timer is created once, first fires after one second and then every second on a
            // thread-pool thread.
            if (_veilPoll == null)
            {
                _veilPoll = new System.Threading.Timer(OnVeilPollTick, null, 1000, 1000);
            }
        }

        /// <summary>
        /// Expects a JSON string literal, like the encoded results ExecuteScriptAsync returns. Its
        /// text is parsed again and must be an object with three properties that are true. Empty
        /// text, the Strings.fr() value, a non-object or any parse error all return false.
        /// </summary>
        internal static bool IsValidJsonLine(string json)
        {
            try
            {
                string inner = JsonSerializer.Deserialize<string>(json);
                if (string.IsNullOrEmpty(inner) || inner == Strings.fr()) return false;
                using JsonDocument doc = JsonDocument.Parse(inner);
                JsonElement root = doc.RootElement;
                return root.ValueKind == JsonValueKind.Object
                    && HasTrueProperty(root, Strings.Cl())
                    && HasTrueProperty(root, Strings.Pq())
                    && HasTrueProperty(root, Strings.PR());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The MinValue check comes first because now - long.MinValue would overflow. For example,
        /// since 1000 and now 3500 give 2500 and true, while now 4001 gives false.
        /// </summary>
        internal static bool IsWithinWindow(long since, long now) => since != long.MinValue && now - since <= 3000;

        static string WrapScript(string body) => Strings.Pr() + body + Strings.PS();

        static string ScenesRoot => Path.Combine(AppContext.BaseDirectory, Strings.Bc());

        static bool BundledFromPack => ContentResolver.BundledFromPack;

        static string ClipsRoot => AppConfig.CombinePath(new[] { Strings.Ps() });

        /// <summary>
        /// GetFullPath resolves ".." segments first, so containment is judged on the final path;
        /// the root is trimmed and given the Strings.cK() suffix before the case-insensitive prefix
        /// test.
        /// </summary>
        static bool IsInsideRoot(string path, string root)
        {
            string prefix = Path.GetFullPath(root).TrimEnd('\\') + Strings.cK();
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the two library hosts map to a source; anything else returns null. Segments are
        /// split before unescaping, so IsInvalidName judges each one whole, and any invalid segment
        /// turns the path into the Strings.PU() marker.
        /// </summary>
        internal static (ProfileSource source, string path)? ParseRoute(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Strings.FR()) return null;
            ProfileSource? source =
                uri.Host.Equals(Strings.PT(), StringComparison.OrdinalIgnoreCase) ? ProfileSource.Company :
                uri.Host.Equals(Strings.Pt(), StringComparison.OrdinalIgnoreCase) ? ProfileSource.Catalog :
                (ProfileSource?)null;
            if (!source.HasValue) return null;
            string[] parts = uri.AbsolutePath.TrimStart('/').Split('/')
                .Select<string, string>(Uri.UnescapeDataString).ToArray();
            bool invalid = parts.Any(DelegateCache.Instance.IsInvalidName);
            return (source.Value, invalid ? Strings.PU() : string.Join('/', parts));
        }

        static bool IsPageFile(string path) =>
            path.EndsWith(Strings.hJ(), StringComparison.OrdinalIgnoreCase) || path.EndsWith(Strings.hj(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true to block: always for the invalid-path marker, and for page files the
        /// library has no version of; other files are left for the resource handler.
        /// </summary>
        bool TryBlockNavigation(string url)
        {
            (ProfileSource source, string path)? route = ParseRoute(url);
            if (!route.HasValue) return false;
            var sp = route.Value;
            if (sp.path == Strings.PU())
            {
                ConsoleLogger.WriteTimestamped(Strings.Pu() + Truncate(url, 200));
                return true;
            }
            if (!IsPageFile(sp.path) || Lib.HasVersion(sp.source, sp.path)) return false;
            ConsoleLogger.WriteTimestamped(Strings.PV() + Truncate(url, 200));
            return true;
        }

        /// <summary>
        /// Called for page paths with exactly two slashes, so "a/b/x" looks for a thumbnail in
        /// root\a\b; it returns that file's name when found inside the root, else Strings.Id().
        /// </summary>
        string ResolveFilePath((ProfileSource source, string path) sp)
        {
            string root = sp.source == ProfileSource.Company ? Lib.Company.Root : Lib.Catalog.Root;
            string dir = Path.GetFullPath(Path.Combine(root,
                sp.path.Substring(0, sp.path.LastIndexOf('/')).Replace('/', Path.DirectorySeparatorChar)));
            if (IsInsideRoot(dir, root))
            {
                string thumbnail = ArchiveCache.FindThumbnail(dir);
                if (thumbnail != null) return Path.GetFileName(thumbnail);
            }
            return Strings.Id();
        }

        /// <summary>
        /// Order matters: packed scenes first, then non-library URLs return false for other
        /// handlers, then a request carrying the Strings.gg() header or an invalid path is refused
        /// with 403 before any file is touched.
        /// </summary>
        bool HandleResourceRequest(CoreWebView2WebResourceRequestedEventArgs args, string url)
        {
            if (BundledFromPack && ServePackedScene(args, url)) return true;
            (ProfileSource source, string path)? route = ParseRoute(url);
            if (!route.HasValue) return false;
            var sp = route.Value;
            if (args.Request.Headers.Contains(Strings.gg()))
            {
                _netBlocked++;
                args.Response = _env.CreateWebResourceResponse(null, 403, Strings.gH(), Strings.g());
                ConsoleLogger.WriteTimestamped(Strings.Pv() + Truncate(url, 200));
                return true;
            }
            if (sp.path == Strings.PU())
            {
                _netBlocked++;
                args.Response = _env.CreateWebResourceResponse(null, 403, Strings.gH(), Strings.g());
                ConsoleLogger.WriteTimestamped(Strings.PW() + Truncate(url, 200));
                return true;
            }
            if (!IsPageFile(sp.path)) return ServeFileResource(args, sp);

            // These headers go only on page responses; other files get their own in
            // ServeFileResource.
            string headers = Strings.Pw();
            if (!Lib.HasVersion(sp.source, sp.path))
            {
                _netBlocked++;
                args.Response = _env.CreateWebResourceResponse(null, 403, Strings.gH(), Strings.g());
                ConsoleLogger.WriteTimestamped(Strings.PV() + Truncate(url, 200));
                return true;
            }

            byte[] body;
            // A page path ending in Strings.Ln() with exactly two slashes, as in "x/y/z", gets a
            // generated script that wraps a thumbnail name instead of the file's content.
            if (sp.path.EndsWith(Strings.Ln(), StringComparison.Ordinal) && sp.path.Count(DelegateCache.Instance.IsSlash) == 2)
            {
                body = Encoding.UTF8.GetBytes(WrapScript(ResolveFilePath(sp)));
            }
            else
            {
                string root = sp.source == ProfileSource.Company ? Lib.Company.Root : Lib.Catalog.Root;
                string full = Path.GetFullPath(Path.Combine(root, sp.path.Replace('/', Path.DirectorySeparatorChar)));
                // A path that escapes the root, or a file that reads as null, ends in 404.
                body = IsInsideRoot(full, root) ? ContentResolver.ReadBytes(full) : null;
                if (body == null)
                {
                    args.Response = _env.CreateWebResourceResponse(null, 404, Strings.gh(), Strings.g());
                    return true;
                }
            }
            args.Response = _env.CreateWebResourceResponse(new MemoryStream(body), 200, Strings.gl(), headers);
            return true;
        }

        /// <summary>
        /// Missing or out-of-root files get 404 before the type checks; document types and files
        /// without a still get 403 and count as blocked.
        /// </summary>
        bool ServeFileResource(CoreWebView2WebResourceRequestedEventArgs args, (ProfileSource source, string path) sp)
        {
            string root = sp.source == ProfileSource.Company ? Lib.Company.Root : Lib.Catalog.Root;
            string full = Path.GetFullPath(Path.Combine(root, sp.path.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsInsideRoot(full, root) || !ContentResolver.Exists(full))
            {
                args.Response = _env.CreateWebResourceResponse(null, 404, Strings.gh(), Strings.g());
                return true;
            }
            string ext = Path.GetExtension(full);
            if (DocumentTypes.Contains(ext) || !Lib.HasStill(sp.source, sp.path))
            {
                _netBlocked++;
                args.Response = _env.CreateWebResourceResponse(null, 403, Strings.gH(), Strings.g());
                ConsoleLogger.WriteTimestamped(Strings.PX() + Truncate(sp.path, 200));
                return true;
            }
            return ServeStream(args, ContentResolver.OpenRead(full), PackFormat.MimeTypeOf(full), Strings.Px());
        }

        bool ServePackedScene(CoreWebView2WebResourceRequestedEventArgs args, string url) =>
            ResourceBridge.Serve(_env, args, url, Strings.PY(), ScenesRoot, Strings.g());

        bool ServeStream(CoreWebView2WebResourceRequestedEventArgs args, Stream stream, string mime, string headers) =>
            ResourceBridge.Serve(_env, args, stream, mime, headers);

        /// <summary>
        /// URLs starting with either of two prefixes pass outright; others must parse as absolute
        /// and have their origin in _allowedOrigins, so relative or malformed URLs are refused.
        /// </summary>
        bool IsAllowedUrl(string url)
        {
            if (url.StartsWith(Strings.Fq()) || url.StartsWith(Strings.GH())) return true;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            return _allowedOrigins.Contains(uri.GetLeftPart(UriPartial.Authority));
        }

        /// <summary>
        /// Keeps log lines short: text longer than max is cut to max characters and given the
        /// Strings.ad() suffix, as with the 200-character URL cap above.
        /// </summary>
        static string Truncate(string text, int max) =>
            text.Length > max ? text.Substring(0, max) + Strings.ad() : text;
    }
}
