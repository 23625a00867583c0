/*
 * Drives one borderless web-page window from creation to teardown. The constructor registers a
 * per-page window class, creates the window and builds a composition tree whose web container is
 * later bound to the controller by InitializeAsync. Show places the window and arms a 500ms timer,
 * and Reveal, reached from NotifyReady or that timer, makes it visible. WindowProcImpl supplies
 * the custom frame, hit-testing and maximize-button states, forwards mouse input to the controller
 * and saves placement. The flags _showing, _visible, _initializing and _placing gate which of
 * these steps may run at a given moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Composition;
using Microsoft.Web.WebView2.Core;
using Resources;
using SceneHost;

namespace App;

// A Win32 window with a WebView2 composition controller on it, serving one of the app's pages.
// It is created off-screen at (-32000,-32000) and only shown once the renderer reports ready
// (or a 500ms fallback fires). The background page can also mirror the scene visual as a
// rounded preview underneath the web content.
internal sealed class WebHostWindow
{
  private const string Class = "VibeBackgroundsWindow";
  private const uint WS_MAXIMIZEBOX = 0x10000;
  private const uint SC_MINIMIZE = 0xF020;
  private const uint SIZE_MINIMIZED = 1;
  private const uint WM_SETFOCUS = 7;
  private const uint WM_GETMINMAXINFO = 0x24;
  private const uint WM_DROPFILES = 0x233;
  private const uint WM_NCLBUTTONDOWN = 0xA1, WM_NCMOUSEMOVE = 0xA0, WM_NCLBUTTONUP = 0xA2, WM_NCLBUTTONDBLCLK = 0xA3, WM_NCMOUSELEAVE = 0x2A2;
  private const int HTMAXBUTTON = 9, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
  private const int HTCLIENT = 1;
  private const int SW_SHOWNORMAL = 1, SW_MAXIMIZE = 3, SW_RESTORE = 9;
  private const uint WM_ENTERSIZEMOVE = 0x231;
  private const uint SC_KEEPONTOP = 0xA00; // the window's system-menu "Keep on top" item
  private const uint MF_STRING = 0x0, MF_CHECKED = 0x8, MF_UNCHECKED = 0x0, MF_BYCOMMAND = 0x0, MF_SEPARATOR = 0x800;
  private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
  private const uint WM_SIZE = 0x5, WM_ACTIVATE = 0x6, WM_CLOSE = 0x10, WM_SETTINGCHANGE = 0x1A, WM_SETCURSOR = 0x20, WM_GETOBJECT = 0x3D, WM_NCCALCSIZE = 0x83, WM_NCHITTEST = 0x84, WM_SYSCOMMAND = 0x112, WM_EXITSIZEMOVE = 0x232, WM_DPICHANGED = 0x2E0;
  private const uint WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20A, WM_MOUSELEAVE = 0x2A3;
  [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr h);
  [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr h, bool revert);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(IntPtr m, uint f, nuint id, string label);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool ModifyMenuW(IntPtr m, uint item, uint f, nuint id, string label);
  [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
  [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
  [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool attach);
  [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadIconW(IntPtr inst, IntPtr id);
  [DllImport("shell32.dll")] private static extern void DragAcceptFiles(IntPtr h, bool accept);
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFileW(IntPtr hDrop, uint index, char[] file, uint size);
  [DllImport("shell32.dll")] private static extern void DragFinish(IntPtr hDrop);
  /// <summary>
  /// Set after the first UpdateKeepOnTop call adds the separator and item to the system menu; later
  /// calls only modify that item, so the menu never gains duplicates.
  /// </summary>
  private bool _keepItemAdded;

  public string Page { get; }
  public IntPtr Hwnd { get; }
  public bool Ready => _ready;
  public event Action Resized, Revealed;

  /// <summary>
  /// Posted to the renderer by SetMaxState only when it changes, so repeated hit-tests over the
  /// button send no repeat messages.
  /// </summary>
  private string _maxState = Strings.MaximizeStateRestored(); // mirrored in the renderer's maximize button state
  /// <summary>
  /// Kept in a field so the delegate stays reachable for as long as the native window holds the
  /// function pointer made from it.
  /// </summary>
  private readonly NativeMethods.WindowProcDelegate _proc;
  private readonly Action<string> _onMessage;
  private readonly Action<string[]> _onDrop; // folders dropped on the window
  private readonly double _forcedScale;
  private readonly Compositor _comp;
  private readonly Visual _scene; // only the background window mirrors the scene
  private readonly bool _resizable; private readonly double _wDip, _minW, _minH;
  private double _hDip;
  private readonly Windows.UI.Composition.Desktop.DesktopWindowTarget _target;
  private readonly ContainerVisual _root, _web;
  private SpriteVisual _prev;
  private CoreWebView2CompositionController _ctl;
  private bool _tracking, _visible, _showing, _placed, _ready;
  /// <summary>
  /// Sequence of the show request currently waiting; NotifyReady reveals only for this sequence or
  /// a later one.
  /// </summary>
  private int _waitSeq;
  private Timer _fallback;
  private readonly Func<App2.WindowState> _getPlace;
  private readonly Action<App2.WindowState> _setPlace;
  /// <summary>
  /// _openMax is chosen by PlaceRect and used by Reveal; _placing is true during PlaceRect's own
  /// SetWindowPos; _lastZoomed holds the last known maximized state; _sizeMove is true during a
  /// user move or resize loop.
  /// </summary>
  private bool _openMax, _placing, _lastZoomed, _sizeMove, _initializing;
  public bool IsShown => _visible || _showing;
  public bool Released { get; private set; }
  public long OpenAt;   // Stopwatch stamp of window creation; the ready line reports elapsed ms
  private long _deactivatedAt; // when the window last lost activation, backing the InFront grace
  /// <summary>
  /// Max-button rectangle as (x, y, width, height) in DIPs relative to the client area; null means
  /// no button hit-testing.
  /// </summary>
  private (double, double, double, double)? _maxBtn;
  /// <summary>
  /// True while a non-client leave notification is registered, so TrackMouseEvent is not called
  /// again on every non-client move.
  /// </summary>
  private bool _ncTracking;

  public WebHostWindow(string page, Compositor comp, Visual sceneVisual, Action<string> onMessage, Action<string[]> onDrop, double forcedScale, bool dark, Func<App2.WindowState> getPlace = null, Action<App2.WindowState> setPlace = null)
  {
    // Only the background page keeps the scene visual, so SetPreviewRect does nothing on other
    // pages.
    Page = page; _comp = comp; _scene = page == Strings.BackgroundPage() ? sceneVisual : null; _onMessage = onMessage; _onDrop = onDrop; _forcedScale = forcedScale;
    if (page == Strings.BackgroundPage()) { _getPlace = getPlace; _setPlace = setPlace; }
    // Only the background page gets a resize frame; its size table row is 960x640 with a 760x520
    // minimum, the web viewer is 480x560 with its minimum equal to that size, and any other page
    // is 452x480 with a 452x160 minimum.
    _resizable = page == Strings.BackgroundPage();
    (_wDip, _hDip, _minW, _minH) = page == Strings.BackgroundPage() ? (960d, 640d, 760d, 520d)
      : page == Strings.WebviewerPage() ? (480d, 560d, 480d, 560d)
      : (452d, 480d, 452d, 160d);
    _proc = new NativeMethods.WindowProcDelegate(WindowProc);
    var inst = NativeMethods.GetModuleHandleW(null);
    // The class name joins a prefix with the page name, so each page registers a class of its own
    // whose procedure points at this instance's delegate.
    var wc = new NativeMethods.WindowClass { cbSize = (uint)Marshal.SizeOf<NativeMethods.WindowClass>(), lpfnWndProc = Marshal.GetFunctionPointerForDelegate<NativeMethods.WindowProcDelegate>(_proc), hInstance = inst,
      lpszClassName = Strings.WindowClassPrefix() + page, hCursor = NativeMethods.LoadCursorW(IntPtr.Zero, (IntPtr)32512), hIcon = LoadIconW(inst, (IntPtr)32512), hIconSm = LoadIconW(inst, (IntPtr)32512) };
    NativeMethods.RegisterClassExW(ref wc);
    // WS_CLIPCHILDREN|WS_CAPTION|WS_SYSMENU; resizable windows add WS_THICKFRAME|WS_MAXIMIZEBOX
    uint style = 0x02C80000u | (_resizable ? 0x40000u | WS_MAXIMIZEBOX : 0u);
    // WS_EX_NOREDIRECTIONBITMAP: the content is drawn by composition only
    Hwnd = NativeMethods.CreateWindowExW(0x00200000, wc.lpszClassName, Strings.WindowTitle(), style, -32000, -32000, 960, 640, 0, 0, inst, 0);
    var margins = new App2.NativeMethods.Margins { Top = 1 };
    // A one-pixel top margin extends the DWM frame into the client area while WM_NCCALCSIZE below
    // removes the standard caption.
    App2.NativeMethods.DwmExtendFrameIntoClientArea(Hwnd, ref margins);
    App2.NativeMethods.SetWindowAttribute(Hwnd, 33, 2); // corner preference: round
    NativeMethods.SetWindowPos(Hwnd, 0, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED); // frame recalc → WM_NCCALCSIZE removes the caption
    SetDarkMode(dark);
    // Only the background page accepts dropped files, so WM_DROPFILES only reaches HandleDrops
    // there.
    if (page == Strings.BackgroundPage()) DragAcceptFiles(Hwnd, true);
    _target = SceneHost2.CreateDesktopWindowTarget(comp, Hwnd);
    // Relative size adjustment of one makes both containers track the target's size without being
    // resized by hand.
    _root = comp.CreateContainerVisual(); _root.RelativeSizeAdjustment = Vector2.One;
    _web = comp.CreateContainerVisual(); _web.RelativeSizeAdjustment = Vector2.One;
    // The web container is the first child; a later preview sprite is inserted at the bottom, so
    // it always draws beneath the web content.
    _root.Children.InsertAtTop(_web);
    _target.Root = _root;
  }

  internal static bool IsKeepOnTopCommand(nint wParam) // the cmd half of WM_SYSCOMMAND wParam (low 4 bits are used internally by Windows)
  {
    // Example: a wParam of 0xA03 masks to 0xA00 and matches the menu item.
    return ((uint)wParam & 0xFFF0) == SC_KEEPONTOP;
  }
  internal static bool IsMaximizeRequest(bool state, string label)
  {
    // With the stacked label the result is the inverse of state; with any other label it is true
    // only when the label equals the restore label, whatever state is.
    return label == Strings.StackedLabel() ? !state : label == Strings.RestoreLabel();
  }
  internal static nint GetTopMostHandle(bool state) => state ? (nint)(-1) : (nint)(-2); // HWND_TOPMOST / HWND_NOTOPMOST

  public void UpdateKeepOnTop(bool keepOnTop, string label)
  {
    // Only the background window has a keep-on-top item; the z-order change goes first, so it
    // applies even when no system menu handle is returned.
    if (Page != Strings.BackgroundPage()) return;
    NativeMethods.SetWindowPos(Hwnd, GetTopMostHandle(keepOnTop), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    var menu = GetSystemMenu(Hwnd, false); if (menu == 0) return;
    var flags = MF_STRING | (keepOnTop ? MF_CHECKED : MF_UNCHECKED);
    if (!_keepItemAdded)
    {
      AppendMenuW(menu, MF_SEPARATOR, 0, null); // separator before the keep-on-top item
      AppendMenuW(menu, flags, SC_KEEPONTOP, label.Replace(Strings.MenuLabelSearch(), Strings.MenuLabelReplacement()));
      _keepItemAdded = true;
    }
    else ModifyMenuW(menu, SC_KEEPONTOP, MF_BYCOMMAND | flags, SC_KEEPONTOP, label.Replace(Strings.MenuLabelSearch(), Strings.MenuLabelReplacement()));
  }

  // `env` is the shared CoreWebView2Environment; `scenesRoot` is handed on to the web view setup.
  public async Task InitializeAsync(CoreWebView2Environment env, string scenesRoot)
  {
    // A second call while creation is still awaited returns at once instead of making a second
    // controller; the flag also makes Release refuse to close a controller mid-creation.
    if (_initializing) return;
    _initializing = true;
    try { await CreateCompositionControllerAsync(env, scenesRoot); }
    finally { _initializing = false; }
  }

  public void Release()
  {
    // A window that is shown, being shown or initializing keeps its controller, and with no
    // controller there is nothing to release.
    if (_visible || _showing || _initializing || _ctl == null) return;
    // Errors from Close are swallowed so the fields below are always reset and Released is always
    // set.
    try { _ctl.Close(); } catch { }
    _ctl = null;
    _ready = false;
    Released = true;
    // The preview sprite stays in the tree but is hidden, since its surface is not rebuilt on the
    // next initialization.
    if (_prev != null) _prev.IsVisible = false;
  }

  private async Task CreateCompositionControllerAsync(CoreWebView2Environment env, string scenesRoot)
  {
    // Cleared before the await, so Released reads false as soon as recreation begins.
    Released = false;
    _ctl = await env.CreateCoreWebView2CompositionControllerAsync(Hwnd);
    // Binding the web container as root visual target places web content inside the tree built in
    // the constructor, above any preview.
    _ctl.RootVisualTarget = _web;
    if (_forcedScale > 0) // forced scale: stop WebView2 from applying the monitor's own scale
    {
      _ctl.ShouldDetectMonitorScaleChanges = false;
      _ctl.RasterizationScale = _forcedScale;
    }
    _ctl.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0, 0, 0, 0); // transparent until first paint
    _ctl.CursorChanged += OnCursorChanged;
    Licensing.WebViewHost.ConfigureWebView(env, _ctl.CoreWebView2, scenesRoot, _onMessage);
    // Bounds are set before the controller becomes visible and navigates, so the first layout uses
    // the real client size.
    ApplyBounds();
    _ctl.IsVisible = true;
    _ctl.CoreWebView2.Navigate(Licensing.WebViewHost.Localize(Page));
  }

  public void MarkReady() => _ready = true;

  /// <summary>
  /// Example: a DPI of 144 gives 144 / 96 = 1.5 when no scale is forced.
  /// </summary>
  private double Scale => _forcedScale > 0 ? _forcedScale : App2.NativeMethods.GetDpiForWindow(Hwnd) / 96.0;

  public void SetDarkMode(bool on)
  {
    App2.NativeMethods.SetWindowAttribute(Hwnd, 20, on ? 1 : 0); // immersive dark mode
    App2.NativeMethods.SetWindowAttribute(Hwnd, 34, on ? 0x403348 : 0xD6DDE6); // border colour
  }

  public void Show(int seq)
  {
    // An already visible window is restored if minimized and raised again; the fallback timer and
    // sequence are left alone.
    if (_visible) { if (IsIconic(Hwnd)) NativeMethods.ShowWindow(Hwnd, SW_RESTORE); RaiseAndFocus(); ComBridge.Forward(Hwnd); FocusRenderer(); return; }
    // A Show during a pending show is ignored, so _waitSeq keeps the first request's value.
    if (_showing) return;
    _showing = true; _waitSeq = seq;
    // The background page places from saved state on every show; other pages are centered only the
    // first time and then keep their position.
    if (_getPlace != null) PlaceRect();
    else if (!_placed) Fit();
    // One-shot 500ms timer; any earlier timer is disposed first so only one fallback is ever
    // pending.
    _fallback?.Dispose(); _fallback = new Timer(OnFallback, null, 500, Timeout.Infinite);
  }

  // Only a ready report for the latest show request reveals the window.
  public void NotifyReady(int seq) { if (_showing && seq >= _waitSeq) Reveal(); }

  private void Reveal()
  {
    // Both NotifyReady and the fallback timer call this, and the flag makes the second caller a
    // no-op.
    if (!_showing) return;
    _showing = false;
    // The creation-to-ready time is logged once, because OpenAt is zeroed afterwards.
    if (OpenAt != 0) { ConsoleLogger.WriteTimestamped(Strings.ReadyLogPrefix() + Page + Strings.ReadyLogMiddle() + Stopwatch.GetElapsedTime(OpenAt).TotalMilliseconds.ToString(Strings.ReadyLogNumberFormat()) + Strings.ReadyLogSuffix()); OpenAt = 0; }
    _fallback?.Dispose(); _fallback = null;
    // Shown maximized when PlaceRect's saved state asked for it.
    NativeMethods.ShowWindow(Hwnd, _openMax ? SW_MAXIMIZE : SW_SHOWNORMAL);
    _lastZoomed = IsZoomed(Hwnd); // seed the maximize/restore transition check
    ComBridge.Forward(Hwnd);
    RaiseAndFocus();
    _visible = true;
    FocusRenderer();
    Revealed?.Invoke();
  }

  /// <summary>
  /// Tries SetForegroundWindow first and treats it as done only when this window really became the
  /// foreground window.
  /// </summary>
  private void RaiseAndFocus()
  {
    if (App2.NativeMethods.SetForegroundWindow(Hwnd) && App2.NativeMethods.GetForegroundWindow() == Hwnd) return;
    var prev = App2.NativeMethods.GetForegroundWindow();
    var prevTid = prev != 0 ? GetWindowThreadProcessId(prev, 0) : 0;
    var ours = GetCurrentThreadId();
    // With no foreground window, a foreground window on this same thread, or a failed attach, it
    // falls back to raising the window in z-order only.
    if (prevTid == 0 || prevTid == ours || !AttachThreadInput(ours, prevTid, true)) { BringWindowToTop(Hwnd); return; }
    try { BringWindowToTop(Hwnd); App2.NativeMethods.SetForegroundWindow(Hwnd); } // allowed while attached to the foreground thread's input queue
    finally { AttachThreadInput(ours, prevTid, false); }
  }

  // Move WebView2 focus so it hit-tests the renderer.
  private void FocusRenderer() { try { _ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { } }
  public void Hide()
  {
    // Hiding also cancels a pending show and its fallback, so a later ready report or timer does
    // not reveal the window.
    _showing = false; _fallback?.Dispose(); _fallback = null;
    if (!_visible) return;
    _visible = false;
    NativeMethods.ShowWindow(Hwnd, 0);
    // Hiding the background page passes Release to TrayHost.Current.RunOnCamera; Release returns
    // early if a show or initialization has started by the time it runs.
    if (Page == Strings.BackgroundPage()) TrayHost.Current?.RunOnCamera(Release);
  }
  public bool Maximized => IsZoomed(Hwnd);
  public bool Visible => _visible;
  /// <summary>
  /// True only when the window is visible, the preview sprite exists and is visible, and the window
  /// is not minimized.
  /// </summary>
  public bool Previewing => _visible && _prev is { IsVisible: true } && !IsIconic(Hwnd);
  public void BringToFront() { if (_visible) ComBridge.Forward(Hwnd); }
  /// <summary>
  /// Example: 400ms after losing activation the window still counts as in front; after 600ms only a
  /// true foreground state does.
  /// </summary>
  public bool InFront => _visible && (App2.NativeMethods.GetForegroundWindow() == Hwnd || _deactivatedAt != 0 && Stopwatch.GetElapsedTime(_deactivatedAt).TotalMilliseconds < 600); // 600ms grace after losing activation
  public void SetMaximizeButtonRect((double, double, double, double)? r) { _maxBtn = _resizable ? r : null; } // button geometry in DIPs reported by the renderer

  /// <summary>
  /// Converts the screen point to client pixels and then to DIPs before comparing with the
  /// renderer's rectangle; example at scale 1.5, client (300, 60) becomes (200, 40) and hits a
  /// rectangle (180, 30, 40, 20).
  /// </summary>
  private bool InMaxButton(int x, int y)
  {
    if (!_maxBtn.HasValue) return false;
    var r = _maxBtn.Value;
    NativeMethods.Point p = new() { x = x, y = y };
    App2.NativeMethods.ScreenToClient(Hwnd, ref p);
    var scale = Scale;
    var ex = p.x / scale; var ey = p.y / scale;
    // Left and top edges are inclusive and right and bottom edges exclusive, so adjacent
    // rectangles share no point.
    return ex >= r.Item1 && ex < r.Item1 + r.Item3 && ey >= r.Item2 && ey < r.Item2 + r.Item4;
  }
  private void SetMaxState(string state)
  {
    if (state == _maxState) return;
    _maxState = state;
    // The state is wrapped in a message prefix and suffix and posted to the renderer as JSON.
    PostMessage(Strings.MaximizeStateMessagePrefix() + state + Strings.MaximizeStateMessageSuffix());
  }

  public void HandleCommand(string kind)
  {
    // Maximize toggles between maximized and restored on resizable windows only; minimize hides
    // rather than minimizing.
    if (kind == Strings.MaximizeCommand()) { if (_resizable) NativeMethods.ShowWindow(Hwnd, Maximized ? SW_RESTORE : SW_MAXIMIZE); }
    else if (kind == Strings.MinimizeCommand()) Hide();
  }

  public void SetHeightDip(double heightDip)
  {
    // Only the auto-height page follows its content, and changes under one DIP are ignored to
    // avoid resize loops from rounding.
    if (Page != Strings.AutoHeightPage() || Math.Abs(heightDip - _hDip) < 1) return;
    _hDip = heightDip;
    // Before the first placement the new height is only stored, and Fit later uses it.
    if (_placed)
    {
      App2.NativeMethods.GetWindowRect(Hwnd, out var r);
      // Keeps the current top-left and width; example: 300 DIPs at scale 1.25 gives a 375 pixel
      // height.
      NativeMethods.SetWindowPos(Hwnd, 0, r.left, r.top, r.right - r.left, (int)Math.Ceiling(_hDip * Scale), SWP_NOZORDER | SWP_NOACTIVATE);
    }
  }

  private void Fit() // logical size at the monitor scale, centered in the work area under the cursor
  {
    App2.NativeMethods.GetCursorPos(out var cp);
    var (wa, _, monitorScale) = App2.NativeMethods.GetMonitorWorkArea(cp.x, cp.y);
    var scale = _forcedScale > 0 ? _forcedScale : monitorScale; // forced scale overrides the monitor's own
    // Example at scale 1.5 in a 1920x1040 work area: 960x640 DIPs becomes 1440x960 pixels, both
    // under the limits; the size is capped at the work area.
    int w = Math.Min((int)Math.Ceiling(_wDip * scale), wa.right - wa.left), h = Math.Min((int)Math.Ceiling(_hDip * scale), wa.bottom - wa.top);
    // Centering the example gives x = left + 240 and y = top + 40.
    int x = wa.left + (wa.right - wa.left - w) / 2, y = wa.top + (wa.bottom - wa.top - h) / 2;
    NativeMethods.SetWindowPos(Hwnd, 0, x, y, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
    _placed = true; ApplyBounds();
  }

  private void PlaceRect() // the saved rect on the monitor it belongs to, else on the cursor's monitor
  {
    NativeMethods.Point pt;
    App2.WindowState saved = _getPlace();
    // The center of a usable saved rectangle picks the monitor; an empty or zero-sized saved state
    // falls back to the cursor position.
    if (saved != null && saved.Width > 0 && saved.Height > 0) pt = new() { x = saved.X + saved.Width / 2, y = saved.Y + saved.Height / 2 };
    else App2.NativeMethods.GetCursorPos(out pt);
    var (wa, _, monitorScale) = App2.NativeMethods.GetMonitorWorkArea(pt.x, pt.y);
    // Example: a scale of 1.5 becomes a DPI of 144 for the layout computation.
    var dpi = (uint)Math.Round((_forcedScale > 0 ? _forcedScale : monitorScale) * 96);
    // The layout helper returns both the restored rectangle and whether the window should open
    // maximized.
    var (r, openMax) = App2.WindowLayout.ComputeRestoredBounds(saved, wa, dpi, _wDip, _hDip, _minW, _minH);
    _openMax = openMax;
    if (!IsZoomed(Hwnd)) // sizing a maximized window would un-maximize it
    { _placing = true; try { NativeMethods.SetWindowPos(Hwnd, 0, r.left, r.top, r.right - r.left, r.bottom - r.top, SWP_NOZORDER | SWP_NOACTIVATE); } finally { _placing = false; } }
    _placed = true; ApplyBounds();
  }

  private void SavePlace() // persist the window rect, never while it's hidden, minimized or being placed
  {
    // Also skipped when no setter was given, which is the case for every page but the background
    // page.
    if (_setPlace == null || !_visible || _placing || IsIconic(Hwnd)) return;
    // Refreshing _lastZoomed here keeps the WM_SIZE transition check in step with what was saved.
    var zoomed = IsZoomed(Hwnd); _lastZoomed = zoomed;
    App2.NativeMethods.GetWindowRect(Hwnd, out var rect);
    // The previous saved state goes into the new one, together with the maximized flag, the window
    // rectangle and the window's DPI.
    _setPlace(App2.WindowLayout.CreateSavedState(_getPlace(), zoomed, rect, App2.NativeMethods.GetDpiForWindow(Hwnd)));
  }

  // The controller's bounds mirror the client area in pixels.
  private void ApplyBounds()
  {
    // Before InitializeAsync finishes there is no controller, and ApplyBounds in
    // CreateCompositionControllerAsync sets the bounds then.
    if (_ctl == null) return;
    App2.NativeMethods.GetClientRect(Hwnd, out var c);
    _ctl.Bounds = new System.Drawing.Rectangle(0, 0, c.right - c.left, c.bottom - c.top);
  }

  public void SetPreviewRect((double, double, double, double)? rect)
  {
    // A null rectangle, a window without the scene, or a width or height under 8 DIPs hides the
    // preview instead of drawing it.
    if (rect is not { } r || _scene == null || r.Item3 < 8 || r.Item4 < 8) { if (_prev != null) _prev.IsVisible = false; return; }
    double scale = Scale;
    // The surface, brush and sprite are made once and reused; later calls only move, resize and
    // re-clip the sprite.
    if (_prev == null)
    {
      var surf = _comp.CreateVisualSurface();
      // The surface samples the scene at the frame header's size, and UniformToFill crops rather
      // than stretches it to the sprite's shape.
      surf.SourceVisual = _scene; surf.SourceSize = new Vector2(FrameHeader.Width, FrameHeader.Height);
      var fill = _comp.CreateSurfaceBrush(surf); fill.Stretch = CompositionStretch.UniformToFill;
      _prev = _comp.CreateSpriteVisual();
      _prev.Brush = fill;
      _root.Children.InsertAtBottom(_prev);
    }
    // Example at scale 2: a rect (10, 20, 300, 200) becomes a 600x400 sprite at offset (20, 40)
    // with a corner radius of 18.
    var size = new Vector2((float)(r.Item3 * scale), (float)(r.Item4 * scale));
    _prev.Size = size;
    _prev.Offset = new Vector3((float)(r.Item1 * scale), (float)(r.Item2 * scale), 0);
    // A new rounded clip is made on each call so its size always equals the current sprite size.
    var clip = _comp.CreateRoundedRectangleGeometry(); clip.Size = size; clip.CornerRadius = new Vector2((float)(9 * scale));
    _prev.Clip = _comp.CreateGeometricClip(clip);
    _prev.IsVisible = true;
  }

  public void BeginDrag()
  {
    // Needs a visible window and a controller, since the web content has to receive the release.
    if (!_visible || _ctl == null) return;
    // Mouse capture taken by ForwardMouse on button down is released before the system move
    // starts.
    App2.NativeMethods.ReleaseCapture();
    App2.NativeMethods.GetCursorPos(out var p);
    var cp = p;
    App2.NativeMethods.ScreenToClient(Hwnd, ref cp);
    // A synthetic left-button release makes the page end its own press before the move begins.
    _ctl.SendMouseInput(CoreWebView2MouseEventKind.LeftButtonUp, CoreWebView2MouseEventVirtualKeys.None, 0, new System.Drawing.Point(cp.x, cp.y));
    // Sending a caption button-down with the screen position packed as y in the high 16 bits and x
    // in the low 16 bits makes Windows run its move loop.
    App2.NativeMethods.SendMessageW(Hwnd, WM_NCLBUTTONDOWN, (nint)HTCAPTION, (nint)((p.y << 16) | (p.x & 0xffff)));
  }

  public void PostMessage(string json)
  {
    // Does nothing without a controller, and a failure is written to the console rather than
    // thrown.
    try { _ctl?.CoreWebView2.PostWebMessageAsJson(json); } catch (Exception e) { Console.WriteLine(Page + Strings.PostMessageFailed() + e.Message); }
  }

  public async Task CapturePreviewAsync(string path)
  {
    // Without a controller no file is created.
    if (_ctl == null) return;
    using var fs = File.Create(path);
    await _ctl.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
  }

  public async Task<string> ExecuteScriptAsync(string js)
  {
    // Without a controller the placeholder result is returned instead of running the script.
    if (_ctl == null) return Strings.NoScriptResult();
    return await _ctl.CoreWebView2.ExecuteScriptAsync(js);
  }

  /// <summary>
  /// Coordinates are passed on as given, with no buttons or wheel data.
  /// </summary>
  public void SendMouseMove(int x, int y) => _ctl?.SendMouseInput(CoreWebView2MouseEventKind.Move, CoreWebView2MouseEventVirtualKeys.None, 0, new System.Drawing.Point(x, y));

  public NativeMethods.Rect GetWindowRect()
  {
    App2.NativeMethods.GetWindowRect(Hwnd, out var r);
    return r;
  }

  public string DescribeState(string label) // window size, client size, dpi, raster scale, position, work area and whether the window lies inside it
  {
    App2.NativeMethods.GetWindowRect(Hwnd, out var win);
    // The work area is that of the monitor at the window's top-left corner, so a window spanning
    // two monitors is judged against the first.
    var work = App2.NativeMethods.GetMonitorWorkArea(win.left, win.top).Item1;
    App2.NativeMethods.GetClientRect(Hwnd, out var client);
    var inside = win.left >= work.left && win.top >= work.top && win.right <= work.right && win.bottom <= work.bottom;
    return label + Strings.Separator() + (win.right - win.left) + Strings.DimensionSeparator() + (win.bottom - win.top)
      + Strings.ClientLabel() + (client.right - client.left) + Strings.DimensionSeparator() + (client.bottom - client.top)
      + Strings.DpiLabel() + App2.NativeMethods.GetDpiForWindow(Hwnd)
      + Strings.RasterLabel() + _ctl?.RasterizationScale.ToString(Strings.RasterFormat())
      + Strings.PositionLabel() + win.left + Strings.CoordinateSeparator() + win.top
      + Strings.WorkAreaLabel() + (work.right - work.left) + Strings.DimensionSeparator() + (work.bottom - work.top)
      + Strings.InsideLabel() + inside;
  }

  private IntPtr WindowProc(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam)
  {
    // Exceptions are logged and 0 returned, so none of them travels back through the native
    // caller.
    try { return WindowProcImpl(h, msg, wParam, lParam); }
    catch (Exception e) { ConsoleLogger.WriteTimestamped(Strings.WndProcFailed() + e); LogWriter.Write(Strings.WndProcFailedLog() + e.GetType().Name + Strings.Separator() + e.Message); return 0; }
  }

  private IntPtr WindowProcImpl(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam)
  {
    if (msg == WM_NCCALCSIZE)
    {
      // For the form whose wParam is zero, returning 0 is enough.
      if (wParam == 0) return 0;
      if (IsZoomed(h)) // maximized: inset by the resize frame so the client stays on the monitor
      {
        var dpi = App2.NativeMethods.GetDpiForWindow(h);
        int bx = App2.NativeMethods.GetSystemMetricsForDpi(32, dpi) + App2.NativeMethods.GetSystemMetricsForDpi(92, dpi), by = App2.NativeMethods.GetSystemMetricsForDpi(33, dpi) + App2.NativeMethods.GetSystemMetricsForDpi(92, dpi);
        // The frame width and padded border are added per side at the window's DPI, and the
        // adjusted rectangle is written back into the message buffer.
        var rc = Marshal.PtrToStructure<NativeMethods.Rect>(lParam); rc.left += bx; rc.right -= bx; rc.top += by; rc.bottom -= by;
        Marshal.StructureToPtr(rc, lParam, false);
      }
      return 0; // the whole window is client area
    }
    if (msg == WM_NCHITTEST) return NcHitTest(lParam);
    if (msg == WM_NCMOUSEMOVE)
    {
      // Hover is shown unless the button is already pressed, so dragging over it keeps the pressed
      // state.
      if (wParam == HTMAXBUTTON)
      {
        if (!_ncTracking) { var tme = new App2.NativeMethods.TrackMouseEventInfo { cbSize = (uint)Marshal.SizeOf<App2.NativeMethods.TrackMouseEventInfo>(), dwFlags = 0x12, hwndTrack = h }; _ncTracking = App2.NativeMethods.TrackMouseEvent(ref tme); } // TME_LEAVE|TME_NONCLIENT
        if (_maxState != Strings.MaximizeStatePressed()) SetMaxState(Strings.MaximizeStateHover());
        return 0;
      }
      // Any other non-client position resets the button and the message still falls through to
      // default handling.
      SetMaxState(Strings.MaximizeStateRestored());
    }
    if (msg == WM_NCMOUSELEAVE) { _ncTracking = false; SetMaxState(Strings.MaximizeStateRestored()); }
    // The press only marks the button; the toggle happens on release, in the branch below.
    if (msg == WM_NCLBUTTONDOWN && wParam == HTMAXBUTTON) { SetMaxState(Strings.MaximizeStatePressed()); return 0; }
    // A double-click on the button is consumed and does nothing.
    if (msg == WM_NCLBUTTONDBLCLK && wParam == HTMAXBUTTON) return 0;
    if (msg == WM_NCLBUTTONUP && wParam == HTMAXBUTTON)
    {
      // The toggle happens only if the press began on the button, so a press made elsewhere and
      // released over it does nothing.
      var pressed = _maxState == Strings.MaximizeStatePressed();
      SetMaxState(Strings.MaximizeStateHover());
      if (pressed) HandleCommand(Strings.MaximizeCommand());
      return 0;
    }
    if (msg == WM_SETCURSOR && (lParam & 0xFFFF) == 1 && _ctl != null)
    {
      App2.NativeMethods.SetCursor(_ctl.Cursor); return (IntPtr)1; // client area: use the cursor the web content asked for
    }
    // Client mouse messages go to the controller and are not passed to default handling.
    if (msg is WM_MOUSEMOVE or WM_LBUTTONDOWN or WM_LBUTTONUP or WM_LBUTTONDBLCLK or WM_RBUTTONDOWN or WM_RBUTTONUP or WM_MBUTTONDOWN or WM_MBUTTONUP or WM_MOUSEWHEEL or WM_MOUSELEAVE)
    { ForwardMouse(msg, wParam, lParam); return 0; }
    if (msg == WM_SETFOCUS) { FocusRenderer(); return 0; }
    if (msg == WM_GETOBJECT)
    {
      // Accessibility requests are answered from the controller when the helper returns a
      // provider, and otherwise fall through to default handling.
      var provider = App2.NativeMethods.TryGetRawElementProvider(h, wParam, lParam, _ctl);
      if (provider.HasValue) return provider.Value;
    }
    if (msg == WM_GETMINMAXINFO) // minimum tracking size at the window's scale
    {
      // Minimums are stored in DIPs and converted to pixels at the current scale, truncated.
      var scale = Scale;
      Marshal.WriteInt32(lParam, 24, (int)(_minW * scale));
      Marshal.WriteInt32(lParam, 28, (int)(_minH * scale));
      return 0;
    }
    if (msg == WM_DROPFILES) { HandleDrops(wParam); return 0; }
    if (msg == WM_SIZE)
    {
      // Minimizing is handled by hiding the window through OnMinimized, which runs on
      // TrayHost.Current.RunOnCamera, so bounds and resize listeners are not touched.
      if (wParam == SIZE_MINIMIZED) { TrayHost.Current?.RunOnCamera(OnMinimized); return 0; }
      ApplyBounds();
      Resized?.Invoke();
      // Example: _lastZoomed false and a maximize notification (wParam 2) differ, so the state is
      // saved and SavePlace sets _lastZoomed to true; a plain resize while restored saves nothing
      // here.
      if ((wParam == 0 || wParam == 2) && (wParam == 2) != _lastZoomed) SavePlace(); // save only on a restored ↔ maximized transition
      return 0;
    }
    if (msg == WM_ENTERSIZEMOVE) _sizeMove = true;
    // The end of a user move or resize saves the final rectangle once instead of on every size
    // step.
    if (msg == WM_EXITSIZEMOVE) { _sizeMove = false; SavePlace(); }
    if (msg == WM_DPICHANGED)
    {
      // PlaceRect sets its own size for the target DPI, so the suggested rectangle must not
      // override it.
      if (_placing) return 0;
      var suggested = Marshal.PtrToStructure<NativeMethods.Rect>(lParam);
      var work = App2.NativeMethods.GetMonitorWorkArea(suggested.left + (suggested.right - suggested.left) / 2, suggested.top + (suggested.bottom - suggested.top) / 2).Item1;
      // The suggested rectangle is clamped to its monitor's work area only outside a user drag;
      // during a drag it is used unchanged.
      if (!_sizeMove) suggested = App2.WindowLayout.ClampToMonitor(suggested, work, 0, 0);
      NativeMethods.SetWindowPos(h, 0, suggested.left, suggested.top, suggested.right - suggested.left, suggested.bottom - suggested.top, SWP_NOZORDER | SWP_NOACTIVATE);
      return 0;
    }
    if (msg == WM_SETTINGCHANGE) TrayHost.Current?.OnSettingChange(lParam);
    if (msg == WM_SYSCOMMAND)
    {
      if (IsKeepOnTopCommand(wParam)) { _onMessage(Strings.KeepOnTopMessage()); return 0; }
      // Default minimize is consumed here; the window hides through other paths instead.
      if ((wParam & 0xFFF0) == SC_MINIMIZE) return 0;
    }
    // A low word of zero in wParam marks deactivation, which starts the InFront grace period.
    if (msg == WM_ACTIVATE && (wParam & 0xFFFF) == 0) { _deactivatedAt = Stopwatch.GetTimestamp(); }
    // Closing only hides the window and reports it; the window itself is never destroyed here.
    if (msg == WM_CLOSE) { Hide(); _onMessage(Strings.WindowHiddenMessage()); return 0; }
    return NativeMethods.DefWindowProcW(h, msg, wParam, lParam);
  }

  private IntPtr NcHitTest(IntPtr lParam)
  {
    // The low and high words of lParam are screen coordinates.
    if (!_resizable) return HTCLIENT; // fixed-size windows: no resize borders
    NativeMethods.Point pt = new() { x = App2.NativeMethods.GetLowWord(lParam), y = App2.NativeMethods.GetHighWord(lParam) };
    // A maximized window has no resize border, only the max button and client area.
    if (Maximized) return InMaxButton(pt.x, pt.y) ? HTMAXBUTTON : HTCLIENT;
    // Example: at scale 1.5 the resize border is round(9) = 9 pixels inside each window edge.
    App2.NativeMethods.GetWindowRect(Hwnd, out var wr); var s = Scale; int b = (int)Math.Round(6 * s);
    bool left = pt.x < wr.left + b, right = pt.x >= wr.right - b, top = pt.y < wr.top + b, bottom = pt.y >= wr.bottom - b;
    // Corners win over edges and edges over the max button, so the button is tested only in the
    // interior.
    return top ? left ? HTTOPLEFT : right ? HTTOPRIGHT : HTTOP :
           bottom ? left ? HTBOTTOMLEFT : right ? HTBOTTOMRIGHT : HTBOTTOM :
           left ? HTLEFT : right ? HTRIGHT : InMaxButton(pt.x, pt.y) ? HTMAXBUTTON : HTCLIENT;
  }

  private void ForwardMouse(uint msg, IntPtr wParam, IntPtr lParam)
  {
    if (_ctl == null) return;
    // A leave message clears _tracking so the next move registers tracking again.
    if (msg == WM_MOUSELEAVE) { _tracking = false; _ctl.SendMouseInput(CoreWebView2MouseEventKind.Leave, CoreWebView2MouseEventVirtualKeys.None, 0, default); return; }
    NativeMethods.Point pt = new() { x = App2.NativeMethods.GetLowWord(lParam), y = App2.NativeMethods.GetHighWord(lParam) };
    uint mouseData = 0;
    // Wheel positions are converted to client coordinates and the signed high word of wParam is
    // kept through the short cast, so a delta of -120 stays negative.
    if (msg == WM_MOUSEWHEEL) { App2.NativeMethods.ScreenToClient(Hwnd, ref pt); mouseData = (uint)(short)App2.NativeMethods.GetHighWord(wParam); } // wheel positions come in screen coordinates
    if (!_tracking) { var tme = new App2.NativeMethods.TrackMouseEventInfo { cbSize = (uint)Marshal.SizeOf<App2.NativeMethods.TrackMouseEventInfo>(), dwFlags = 0x2, hwndTrack = Hwnd }; _tracking = App2.NativeMethods.TrackMouseEvent(ref tme); }
    // Capture on button down keeps moves and the release going to this window while dragging
    // outside it.
    if (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN || msg == WM_MBUTTONDOWN) App2.NativeMethods.SetCapture(Hwnd);
    else if (msg == WM_LBUTTONUP || msg == WM_RBUTTONUP || msg == WM_MBUTTONUP) App2.NativeMethods.ReleaseCapture();
    // The controller's mouse event kinds share the window-message numbers, and the low word of
    // wParam carries the key-state flags.
    _ctl.SendMouseInput((CoreWebView2MouseEventKind)(int)msg, (CoreWebView2MouseEventVirtualKeys)(int)(wParam & 0xffff), mouseData, new System.Drawing.Point(pt.x, pt.y));
  }

  // Collects up to 8 dropped paths.
  private void HandleDrops(IntPtr hDrop)
  {
    var roots = new List<string>();
    try
    {
      // Asking with index uint.MaxValue and a null buffer returns how many items were dropped.
      uint n = DragQueryFileW(hDrop, uint.MaxValue, null, 0);
      for (uint i = 0; i < Math.Min(n, 8); i++)
      {
        // Each name is read into a 1024-character buffer, and a zero length is skipped.
        var b = new char[1024]; var len = DragQueryFileW(hDrop, i, b, (uint)b.Length);
        if (len > 0) roots.Add(new string(b, 0, (int)len));
      }
    }
    finally { DragFinish(hDrop); }
    // The callback runs only when at least one path was read.
    if (roots.Count > 0) _onDrop(roots.ToArray());
  }

  /// <summary>
  /// Applies the cursor the web content now asks for.
  /// </summary>
  private void OnCursorChanged(object s, object e) => App2.NativeMethods.SetCursor(_ctl.Cursor);

  /// <summary>
  /// The timer fires on a pool thread, so Reveal is handed to TrayHost.Current.RunOnCamera instead
  /// of being called directly.
  /// </summary>
  private void OnFallback(object state) => TrayHost.Current?.RunOnCamera(Reveal);

  /// <summary>
  /// Same steps as WM_CLOSE: hide the window, then report it as hidden.
  /// </summary>
  private void OnMinimized()
  {
    Hide();
    _onMessage(Strings.WindowHiddenMessage());
  }
}
