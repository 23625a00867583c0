/*
 * Hosts a WebView2 page in a topmost, non-activating popup drawn through Windows composition, and
 * can lay a live scene preview over part of that page. The constructor builds the cloaked window
 * and its visual tree. InitializeAsync attaches the composition controller and navigates, and
 * ScheduleReveal, TryReveal and Hide move the panel between hidden and shown. UpdatePlacement
 * turns the DIP layout from SetLayout into physical pixels, positions the window and records the
 * view's top-left in _left and _top. Window mouse messages are forwarded to the page, and clicks
 * outside the view pass through to the window below.
 */
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Runtime.InteropServices;
using SceneHost;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using Point = System.Drawing.Point;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace App;

internal sealed class FloatingPanel
{
    public nint Hwnd { get; }

    /// <summary>
    /// DIPs below the view that belong to the window but not to the view. UpdatePlacement subtracts
    /// this with the top margin from the layout height.
    /// </summary>
    public const double BottomDip = 22;

    /// <summary>
    /// True from ScheduleReveal until Hide, including the wait for the page to be ready.
    /// </summary>
    public bool IsShown => _visible || _showing;

    /// <summary>
    /// True only while the panel is visible and UpdatePreview has shown the preview sprite.
    /// </summary>
    public bool Previewing => _visible && _prev is { IsVisible: true };

    /// <summary>
    /// Raised at the end of Reveal, after placement and uncloaking.
    /// </summary>
    public event Action? Revealed;

    private const string Class = "VibeBackgroundsFloat";
    /// <summary>
    /// ID of the window timer that polls the cursor while click-through is on; HandleMessage
    /// matches timer messages by this ID.
    /// </summary>
    private const nint ThroughTimer = 31233;

    /// <summary>
    /// Held in a field so the delegate behind the window class's function pointer is not
    /// garbage-collected while the window lives.
    /// </summary>
    private readonly NativeMethods.WindowProcDelegate _proc;
    private readonly Action<string> _onMessage;
    private readonly Action<int, int> _onMoved;
    /// <summary>
    /// When positive, this replaces the window's DPI scale everywhere, including the WebView's
    /// rasterization scale.
    /// </summary>
    private readonly double _forcedScale;
    private readonly string _page;

    // Set when the caller decides where the panel goes; the result is in physical pixels.
    private readonly Func<int, int, double, (int x, int y)>? _anchor;

    private readonly Compositor _comp;
    private readonly Visual _scene;
    private readonly DesktopWindowTarget _target;
    private readonly ContainerVisual _root;
    private readonly ContainerVisual _web;
    private SpriteVisual? _prev;
    private CoreWebView2CompositionController? _ctl;
    /// <summary>
    /// DIPs between the window's top-left corner and the view. The window is placed this far up and
    /// left of _left and _top.
    /// </summary>
    private double _marginTop = 14, _marginLeft = 16;
    /// <summary>
    /// _tracking means a leave notification has been requested. _visible and _showing are the shown
    /// state and the pending-reveal state.
    /// </summary>
    private bool _tracking, _visible, _showing;
    /// <summary>
    /// Lowest sequence number a TryReveal call must carry to reveal the panel.
    /// </summary>
    private int _waitSeq;
    private Timer? _fallback;
    /// <summary>
    /// Screen position of the view's top-left in physical pixels, not the window's corner; null
    /// until given or placed.
    /// </summary>
    private int? _left, _top;
    /// <summary>
    /// True when the view sits in the right half of its screen, so width changes keep the right
    /// edge fixed.
    /// </summary>
    private bool _anchorRight;
    private double _width, _height;
    /// <summary>
    /// View size in physical pixels from the last placement; zero before the first one.
    /// </summary>
    private int _lastVw, _lastVh;
    private bool _through;
    /// <summary>
    /// Window that was in front before FocusWebView, returned to by RestoreForeground.
    /// </summary>
    private nint _back;

    /// <summary>
    /// Creates the window off-screen at -32000 and shows it without activation while still cloaked,
    /// so nothing appears until Reveal. The class name is Resources.Strings.cA() plus page, giving
    /// each page its own class.
    /// </summary>
    public FloatingPanel(Compositor comp, Visual sceneVisual, Action<string> onMessage, Action<int, int> onMoved, double forcedScale, bool wantInputPane, int? left, int? top, string title, string page = "float", Func<int, int, double, (int x, int y)>? anchor = null)
    {
        _comp = comp;
        _scene = sceneVisual;
        _onMessage = onMessage;
        _onMoved = onMoved;
        _forcedScale = forcedScale;
        _page = page;
        _anchor = anchor;
        _left = left;
        _top = top;
        _proc = WndProc;
        var cls = new NativeMethods.WindowClass
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.WindowClass>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = NativeMethods.GetModuleHandleW(null!),
            lpszClassName = Resources.Strings.cA() + page,
            hCursor = NativeMethods.LoadCursorW(nint.Zero, 32512), // IDC_ARROW
        };
        NativeMethods.RegisterClassExW(ref cls);
        Hwnd = NativeMethods.CreateWindowExW(0x08200088u /* NOACTIVATE | NOREDIRECTIONBITMAP | TOOLWINDOW | TOPMOST */, cls.lpszClassName, title,
            0x80000000u /* WS_POPUP */, -32000, -32000, 400, 120, nint.Zero, nint.Zero, cls.hInstance, nint.Zero);
        if (!wantInputPane && !App2.NativeMethods.SetWindowDisplayAffinity(Hwnd, 17u))
        {
            Console.WriteLine(Resources.Strings.ca() + Marshal.GetLastWin32Error());
        }

        if (wantInputPane)
        {
            Console.WriteLine(Resources.Strings.cB());
        }

        // Both container visuals fill the window. The WebView later renders into _web, and the
        // preview sprite is inserted above it.
        _target = SceneHost2.CreateDesktopWindowTarget(comp, Hwnd);
        _root = comp.CreateContainerVisual();
        _root.RelativeSizeAdjustment = Vector2.One;
        _web = comp.CreateContainerVisual();
        _web.RelativeSizeAdjustment = Vector2.One;
        _root.Children.InsertAtBottom(_web);
        _target.Root = _root;
        EnsurePreviewMask(true);
        NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_SHOWNOACTIVATE);
    }

    /// <summary>
    /// Physical pixels per DIP: 144 DPI gives 1.5 unless _forcedScale is positive.
    /// </summary>
    private double Scale => _forcedScale > 0 ? _forcedScale : (double)App2.NativeMethods.GetDpiForWindow(Hwnd) / 96;

    /// <summary>
    /// Must follow the constructor. The controller draws into _web over a transparent background,
    /// and its bounds are set before the page is navigated.
    /// </summary>
    public async Task InitializeAsync(CoreWebView2Environment env, string scenesRoot)
    {
        _ctl = await env.CreateCoreWebView2CompositionControllerAsync(Hwnd);
        _ctl.RootVisualTarget = _web;
        // A forced scale also stops the controller from following monitor changes, so its scale
        // stays equal to Scale.
        if (_forcedScale > 0)
        {
            _ctl.ShouldDetectMonitorScaleChanges = false;
            _ctl.RasterizationScale = _forcedScale;
        }

        _ctl.DefaultBackgroundColor = Color.FromArgb(0, 0, 0, 0);
        _ctl.CursorChanged += OnCursorChanged;
        Licensing.WebViewHost.ConfigureWebView(env, _ctl.CoreWebView2, scenesRoot, _onMessage);
        UpdateBounds();
        _ctl.IsVisible = true;
        _ctl.CoreWebView2.Navigate(Licensing.WebViewHost.Localize(_page));
    }

    // Asks for the panel to show: it shows once the page is ready (TryReveal), or from the fallback timer after 400 ms.
    public void ScheduleReveal(int seq)
    {
        if (_visible)
        {
            return;
        }

        // A new request replaces the pending one, and the old timer is disposed so only one
        // fallback is ever pending.
        _showing = true;
        _waitSeq = seq;
        _fallback?.Dispose();
        _fallback = new Timer(OnFallbackTimer, null, 400, Timeout.Infinite);
    }

    /// <summary>
    /// A seq older than the one last scheduled is ignored, so a late ready signal cannot reveal
    /// early. While waiting for 5, TryReveal(4) does nothing, and 5 or 6 reveals.
    /// </summary>
    public void TryReveal(int seq)
    {
        if (_showing && seq >= _waitSeq)
        {
            Reveal();
        }
    }

    /// <summary>
    /// Runs at most once per schedule because _showing is cleared first. Placement happens before
    /// uncloaking, so the panel never appears at its off-screen or stale position.
    /// </summary>
    private void Reveal()
    {
        if (!_showing)
        {
            return;
        }

        _showing = false;
        _fallback?.Dispose();
        _fallback = null;
        UpdatePlacement();
        EnsurePreviewMask(false);
        _visible = true;
        Revealed?.Invoke();
    }

    /// <summary>
    /// Also cancels a pending reveal. Focus is handed back and click-through turned off before
    /// cloaking, and hiding the sprite makes Previewing false.
    /// </summary>
    public void Hide()
    {
        _showing = false;
        _fallback?.Dispose();
        _fallback = null;
        if (!_visible)
        {
            return;
        }

        _visible = false;
        RestoreForeground();
        SetClickThrough(false);
        EnsurePreviewMask(true);
        if (_prev != null)
        {
            _prev.IsVisible = false;
        }
    }

    /// <summary>
    /// Sizes are in DIPs and include the margins. While hidden, they are only stored and take
    /// effect at the next Reveal.
    /// </summary>
    public void SetLayout(double w, double h, double mt, double ml)
    {
        _width = w;
        _height = h;
        _marginTop = mt;
        _marginLeft = ml;
        if (_visible)
        {
            UpdatePlacement();
        }
    }

    /// <summary>
    /// Turns the DIP layout into a physical view size. Width 400, left margin 16 and scale 1.5 give
    /// vw = round(368 × 1.5) = 552. Height 200 with top margin 14 gives vh = round((200 − 14 − 22)
    /// × 1.5) = 246.
    /// </summary>
    private void UpdatePlacement()
    {
        // Nothing is placed until SetLayout has given a positive width.
        if (_width <= 0)
        {
            return;
        }

        var s = Scale;
        var vw = (int)Math.Round((_width - 2 * _marginLeft) * s);
        var vh = (int)Math.Round((_height - _marginTop - BottomDip) * s);
        NativeMethods.Rect wa;
        int x, y;
        // The position comes from the caller's anchor, else the stored position, else the primary
        // work area's corner. In the first two cases, the work area used for clamping is the one
        // under the view's center.
        if (_anchor != null)
        {
            (x, y) = _anchor(vw, vh, s);
            wa = App2.NativeMethods.GetMonitorWorkArea(x + vw / 2, y + vh / 2).Item1;
        }
        else if (_left is { } l && _top is { } t)
        {
            x = l;
            y = t;
            // A right-anchored view keeps its right edge when the width changes. At x 1000 with
            // last width 552, a new width of 600 gives x 952.
            if (_anchorRight && _lastVw > 0)
            {
                x = x + _lastVw - vw;
            }

            wa = App2.NativeMethods.GetMonitorWorkArea(x + vw / 2, y + vh / 2).Item1;
        }
        else
        {
            var primary = App2.NativeMethods.GetMonitorWorkArea(0, 0);
            wa = primary.Item1;
            (x, y) = PanelPlacement.GetAnchorPosition(wa, primary.Item3, vw);
            // The default corner is on the right, so later width changes grow leftward.
            _anchorRight = true;
        }

        (x, y) = PanelPlacement.ClampToWorkArea(x, y, wa, vw, vh);
        // Only on the first placement, the side is chosen by whether the view's center lies right
        // of the middle of the screen rectangle (Item2).
        if (_lastVw == 0)
        {
            var screen = App2.NativeMethods.GetMonitorWorkArea(x + vw / 2, y).Item2;
            _anchorRight = x + vw / 2 > (screen.left + screen.right) / 2;
        }

        // The clamped position is stored, so a saved position that no longer fits is corrected for
        // good.
        _left = x;
        _top = y;
        _lastVw = vw;
        _lastVh = vh;
        // The window is shifted up and left by the margins in physical pixels and sized by
        // rounding the full layout up, so the view itself lands at x, y.
        NativeMethods.SetWindowPos(Hwnd, App2.NativeMethods.HWND_TOPMOST, x - (int)Math.Round(_marginLeft * s), y - (int)Math.Round(_marginTop * s),
            (int)Math.Ceiling(_width * s), (int)Math.Ceiling(_height * s), NativeMethods.SWP_NOACTIVATE);
        UpdateBounds();
    }

    /// <summary>
    /// Tests screen coordinates against the last placed view rectangle. The result is false while
    /// no position is known or the size is still zero.
    /// </summary>
    private bool IsInsideView(int x, int y)
    {
        if (_left is { } l && _top is { } t)
        {
            return x >= l && x < l + _lastVw && y >= t && y < t + _lastVh;
        }

        return false;
    }

    // Outside the view, clicks pass through to the window below; a timer watches the cursor to decide when to take them back.
    private void SetClickThrough(bool on)
    {
        // Repeated calls with the same state do nothing; hit testing calls this for every test
        // outside the view.
        if (on == _through)
        {
            return;
        }

        _through = on;
        var ex = App2.NativeMethods.GetWindowLongPtrW(Hwnd, -20); // GWL_EXSTYLE
        App2.NativeMethods.SetWindowLongPtrW(Hwnd, -20, on ? ex | 32 : ex & ~(nint)32); // WS_EX_TRANSPARENT
        if (!on)
        {
            App2.NativeMethods.KillTimer(Hwnd, ThroughTimer);
            return;
        }

        // Every 50 ms, the timer checks whether the cursor is back over the view or the panel has
        // been hidden.
        NativeMethods.SetTimer(Hwnd, ThroughTimer, 50u, nint.Zero);
        // The page is told the mouse left, so its hover state ends when clicks start passing
        // through.
        if (_tracking && _ctl != null)
        {
            _tracking = false;
            _ctl.SendMouseInput(CoreWebView2MouseEventKind.Leave, CoreWebView2MouseEventVirtualKeys.None, 0, default);
        }
    }

    /// <summary>
    /// Sizes the WebView to the whole client area; does nothing before InitializeAsync.
    /// </summary>
    private void UpdateBounds()
    {
        if (_ctl == null)
        {
            return;
        }

        App2.NativeMethods.GetClientRect(Hwnd, out var rc);
        _ctl.Bounds = new Rectangle(0, 0, rc.right - rc.left, rc.bottom - rc.top);
    }

    // Lays the scene preview over the visible element's rectangle (CSS pixels, from the view's origin).
    // Null, or a width or height under 8, hides the preview.
    public void UpdatePreview((double x, double y, double w, double h)? rect)
    {
        if (rect is not { } r || _scene == null || r.w < 8 || r.h < 8)
        {
            if (_prev != null)
            {
                _prev.IsVisible = false;
            }

            return;
        }

        var s = Scale;
        // The sprite is built once, on first use. A visual surface mirrors the scene visual at a
        // 1280×720 source size, fills the sprite with UniformToFill, and sits above the WebView
        // visual.
        if (_prev == null)
        {
            var vs = _comp.CreateVisualSurface();
            vs.SourceVisual = _scene;
            vs.SourceSize = new Vector2(1280f, 720f);
            var brush = _comp.CreateSurfaceBrush(vs);
            brush.Stretch = CompositionStretch.UniformToFill;
            _prev = _comp.CreateSpriteVisual();
            _prev.Brush = brush;
            _root.Children.InsertAtTop(_prev);
        }

        // CSS pixels become physical pixels. A rect at 20,30 sized 200×100 at scale 1.5 gives
        // offset 30,45, size 300×150 and a 15-pixel corner radius.
        var size = new Vector2((float)(r.w * s), (float)(r.h * s));
        _prev.Size = size;
        _prev.Offset = new Vector3((float)(r.x * s), (float)(r.y * s), 0);
        // A new rounded clip is made on each call so it follows the rectangle's size.
        var geo = _comp.CreateRoundedRectangleGeometry();
        geo.Size = size;
        geo.CornerRadius = new Vector2((float)(10 * s));
        _prev.Clip = _comp.CreateGeometricClip(geo);
        _prev.IsVisible = true;
    }

    /// <summary>
    /// Ends the press the page received, then starts a system move of the window. The capture taken
    /// on button down is released first. SyncPosition afterwards stores wherever the window was
    /// dropped.
    /// </summary>
    public void ClickAtCursor()
    {
        if (!_visible || _ctl == null)
        {
            return;
        }

        App2.NativeMethods.ReleaseCapture();
        App2.NativeMethods.GetCursorPos(out var pt);
        App2.NativeMethods.ScreenToClient(Hwnd, ref pt);
        _ctl.SendMouseInput(CoreWebView2MouseEventKind.LeftButtonUp, CoreWebView2MouseEventVirtualKeys.None, 0, new Point(pt.x, pt.y));
        App2.NativeMethods.SendMessageW(Hwnd, 0x112, 61458, 0); // a drag move through WM_SYSCOMMAND and SC_MOVE
        SyncPosition();
    }

    /// <summary>
    /// Derives the view's position from the window rectangle by adding the margins back, and
    /// refreshes which side it is anchored to. Only when the view moved does it rerun placement,
    /// which may clamp it, and report the clamped position through _onMoved.
    /// </summary>
    private void SyncPosition()
    {
        App2.NativeMethods.GetWindowRect(Hwnd, out var rc);
        var s = Scale;
        var l = rc.left + (int)Math.Round(_marginLeft * s);
        var t = rc.top + (int)Math.Round(_marginTop * s);
        var screen = App2.NativeMethods.GetMonitorWorkArea(l + _lastVw / 2, t).Item2;
        _anchorRight = l + _lastVw / 2 > (screen.left + screen.right) / 2;
        if (l == _left && t == _top)
        {
            return;
        }

        _left = l;
        _top = t;
        UpdatePlacement();
        _onMoved(_left.Value, _top.Value);
    }

    // While hidden, the window stays cloaked (DWMWA_CLOAK).
    private void EnsurePreviewMask(bool blocked)
    {
        // 1 cloaks and 0 uncloaks. The window itself stays shown throughout.
        App2.NativeMethods.SetWindowAttribute(Hwnd, 13, blocked ? 1 : 0);
    }

    /// <summary>
    /// Works only while visible. The foreground window is remembered unless it is the panel itself,
    /// so repeated calls keep the first outside window. Returns false when the WebView rejects
    /// focus; a failed SetForegroundWindow is only logged.
    /// </summary>
    public bool FocusWebView()
    {
        if (!_visible || _ctl == null)
        {
            return false;
        }

        var fg = App2.NativeMethods.GetForegroundWindow();
        if (fg != Hwnd)
        {
            _back = fg;
        }

        if (!App2.NativeMethods.SetForegroundWindow(Hwnd))
        {
            Console.WriteLine(Resources.Strings.cb());
        }

        try
        {
            _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return false;
        }

        return true;
    }

    // Hands focus back to the window that was in front before the panel took it.
    public void RestoreForeground()
    {
        // _back is cleared first, so focus is returned at most once. It is returned only while the
        // panel still holds the foreground and the old window still exists.
        var back = _back;
        _back = 0;
        if (back != 0 && App2.NativeMethods.IsWindow(back) && App2.NativeMethods.GetForegroundWindow() == Hwnd)
        {
            App2.NativeMethods.SetForegroundWindow(back);
        }
    }

    /// <summary>
    /// Does nothing before InitializeAsync; send errors are logged, not thrown.
    /// </summary>
    public void SendJsonMessage(string json)
    {
        try
        {
            _ctl?.CoreWebView2.PostWebMessageAsJson(json);
        }
        catch (Exception ex)
        {
            Console.WriteLine(Resources.Strings.cC() + ex.Message);
        }
    }

    /// <summary>
    /// Writes a PNG capture of the page. The file is created before capturing, so it stays behind
    /// even if the capture throws.
    /// </summary>
    public async Task SavePreviewAsync(string path)
    {
        if (_ctl == null)
        {
            return;
        }

        using var file = File.Create(path);
        await _ctl.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
    }

    public NativeMethods.Rect GetWindowRect()
    {
        App2.NativeMethods.GetWindowRect(Hwnd, out var map);
        return map;
    }

    /// <summary>
    /// Builds one text line with the window size, DPI, rasterization scale, position, work area
    /// size, and whether the window lies inside the work area. It also gives the last view size and
    /// position and the click-through state, with separators from Resources.Strings.
    /// </summary>
    public string BuildDiagnostics(string label)
    {
        App2.NativeMethods.GetWindowRect(Hwnd, out var map);
        var client = App2.NativeMethods.GetMonitorWorkArea(map.left, map.top).Item1;
        var inScreen = map.left >= client.left && map.top >= client.top && map.right <= client.right && map.bottom <= client.bottom;
        return $"{label}{Resources.Strings.au()}{map.right - map.left}{Resources.Strings.Cr()}{map.bottom - map.top}{Resources.Strings.cc()}{App2.NativeMethods.GetDpiForWindow(Hwnd)}{Resources.Strings.CT()}{_ctl?.RasterizationScale.ToString(Resources.Strings.Ct())}{Resources.Strings.CU()}{map.left}{Resources.Strings.Cu()}{map.top}{Resources.Strings.CV()}{client.right - client.left}{Resources.Strings.Cr()}{client.bottom - client.top}{Resources.Strings.Cv()}{inScreen}{Resources.Strings.cD()}{_lastVw}{Resources.Strings.Cr()}{_lastVh}{Resources.Strings.CU()}{_left}{Resources.Strings.Cu()}{_top}{Resources.Strings.cd()}{_through}";
    }

    // ---------- window messages ----------
    private nint WndProc(nint hwnd, uint msg, nint wp, nint lp)
    {
        try
        {
            return HandleMessage(hwnd, msg, wp, lp);
        }
        catch (Exception ex)
        {
            ConsoleLogger.WriteTimestamped(Resources.Strings.CW() + ex);
            LogWriter.Write(Resources.Strings.Cw() + ex.GetType().Name + Resources.Strings.au() + ex.Message);
            return 0;
        }
    }

    private nint HandleMessage(nint hwnd, uint msg, nint wp, nint lp)
    {
        switch (msg)
        {
            case 0x21: // WM_MOUSEACTIVATE: a click does not take activation
                return 3;
            // Inside the view, the page gets the click. Anywhere else, the window turns
            // click-through and reports itself transparent, so the click reaches the window below.
            case 0x84: // WM_NCHITTEST
                if (IsInsideView(App2.NativeMethods.GetLowWord(lp), App2.NativeMethods.GetHighWord(lp)))
                {
                    return 1; // HTCLIENT
                }

                SetClickThrough(true);
                return -1; // HTTRANSPARENT
            // Click-through timer tick: once the cursor is back over the view, or the panel is
            // hidden, normal hit testing resumes and the timer stops.
            case 0x113 when wp == ThroughTimer:
                App2.NativeMethods.GetCursorPos(out var cur);
                if (!_visible || IsInsideView(cur.x, cur.y))
                {
                    SetClickThrough(false);
                }

                return 0;
            case 0x20: // WM_SETCURSOR
                // A low word of 1 is the client area, where the page's current cursor is used;
                // other areas fall through to default handling.
                if ((lp & 0xFFFF) == 1 && _ctl != null)
                {
                    App2.NativeMethods.SetCursor(_ctl.Cursor);
                    return 1;
                }

                break;
            // These mouse messages all go to ForwardMouse and are reported as handled.
            case 0x200:
            case 0x201:
            case 0x202:
            case 0x203:
            case 0x204:
            case 0x205:
            case 0x207:
            case 0x208:
            case 0x20A:
            case 0x2A3:
                ForwardMouse(msg, wp, lp);
                return 0;
            // When a move or resize loop ends, the view's new position is read back.
            case 0x232: // WM_EXITSIZEMOVE
                SyncPosition();
                return 0;
            case 5: // WM_SIZE
                UpdateBounds();
                return 0;
            // DPI and display changes redo placement only while shown; a hidden panel is placed
            // again at its next Reveal.
            case 0x2E0: // WM_DPICHANGED
                if (_visible)
                {
                    UpdatePlacement();
                }

                return 0;
            case 0x7E: // WM_DISPLAYCHANGE
                if (_visible)
                {
                    UpdatePlacement();
                }

                break;
            case 0x1A: // WM_SETTINGCHANGE（SPI_SETWORKAREA）
                if (wp == 47 && _visible)
                {
                    UpdatePlacement();
                }

                break;
            case 0x10: // WM_CLOSE is ignored
                return 0;
            // Accessibility requests get the provider App2.NativeMethods.TryGetRawElementProvider
            // builds for the controller, when it returns one.
            case 0x3D: // WM_GETOBJECT
            {
                if (App2.NativeMethods.TryGetRawElementProvider(hwnd, wp, lp, _ctl!) is { } provider)
                {
                    return provider;
                }

                break;
            }
            // Losing activation forgets the saved window, so RestoreForeground will not pull focus
            // back later.
            case 6 when (wp & 0xFFFF) == 0: // WM_ACTIVATE（WA_INACTIVE）
                _back = nint.Zero;
                break;
        }

        return NativeMethods.DefWindowProcW(hwnd, msg, wp, lp);
    }

    /// <summary>
    /// The window message number is cast straight to the WebView event kind, so the two numbering
    /// schemes must stay equal.
    /// </summary>
    private void ForwardMouse(uint msg, nint wp, nint lp)
    {
        if (_ctl == null)
        {
            return;
        }

        if (msg == 0x2A3) // WM_MOUSELEAVE
        {
            _tracking = false;
            _ctl.SendMouseInput(CoreWebView2MouseEventKind.Leave, CoreWebView2MouseEventVirtualKeys.None, 0, default);
            return;
        }

        // lp holds client coordinates except for the wheel, which carries screen coordinates and
        // is converted. The wheel delta is the signed high word of wp, such as 120 for one notch
        // up and -120 for one down.
        var p = new NativeMethods.Point { x = App2.NativeMethods.GetLowWord(lp), y = App2.NativeMethods.GetHighWord(lp) };
        uint mk = 0;
        if (msg == 0x20a) // WM_MOUSEWHEEL
        {
            App2.NativeMethods.ScreenToClient(Hwnd, ref p);
            mk = (uint)(short)App2.NativeMethods.GetHighWord(wp); // HIWORD(wp)
        }

        // A leave notification is requested once per hover. If the request fails, _tracking stays
        // false and the next message tries again.
        if (!_tracking)
        {
            var tme = new App2.NativeMethods.TrackMouseEventInfo
            {
                cbSize = (uint)Marshal.SizeOf<App2.NativeMethods.TrackMouseEventInfo>(),
                dwFlags = 0x2, // TME_LEAVE
                hwndTrack = Hwnd,
            };
            _tracking = App2.NativeMethods.TrackMouseEvent(ref tme);
        }

        // Capture keeps a drag going to the page after the cursor leaves the window; the matching
        // button up releases it.
        if (msg is 0x201 or 0x204 or 0x207) // left down/right down/middle down
        {
            App2.NativeMethods.SetCapture(Hwnd);
        }
        else if (msg is 0x202 or 0x205 or 0x208) // left up/right up/middle up
        {
            App2.NativeMethods.ReleaseCapture();
        }

        // The low word of wp holds the button and modifier flags, passed as the virtual keys.
        _ctl.SendMouseInput((CoreWebView2MouseEventKind)msg, (CoreWebView2MouseEventVirtualKeys)((uint)wp & 0xFFFF), mk, new Point(p.x, p.y));
    }

    private void OnCursorChanged(object? sender, object e)
    {
        // Applies the page's new cursor at once instead of waiting for the next cursor message.
        App2.NativeMethods.SetCursor(_ctl!.Cursor);
    }

    private void OnFallbackTimer(object? state)
    {
        // Timer callbacks run on a thread-pool thread, so Reveal is handed to
        // TrayHost.Current.RunOnCamera rather than called here. With no current host, nothing
        // happens.
        TrayHost.Current?.RunOnCamera(Reveal);
    }
}
