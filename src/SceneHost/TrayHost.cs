using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Capture;
using Windows.UI.Composition;
using App;
using App2;
using Catalog;
using Licensing;
using Resources;

namespace SceneHost;

/// <summary>
/// The host: one hidden window owning the tray icon, the floating preview
/// panel, the pin window, the global show/hide hotkey and the page windows.
/// </summary>
internal sealed class TrayHost : IDisposable, IPresentationHost
{
    public static TrayHost? Current { get; private set; }

    private const string Class = "VibeBackgroundsTray";
    private readonly ISessionHost _cam;
    private readonly CoreWebView2Environment _env;
    private readonly Compositor _comp;
    private readonly App.AppSettings _opt;
    private readonly string _settingsFile;
    private readonly string _scenesRoot;
    private readonly App2.AppSettings _set;
    private Localizer _localizer;
    private readonly App.NativeMethods.WindowProcDelegate _proc;
    private nint _hwnd;

    private readonly ViewStateTracker _states = new(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    // The scene whose rows `_states` holds; picking another scene drops them.
    private string _statesScene = Strings.g();
    private string _statesSig = Strings.g();
    private readonly CooldownGate _gate = new();
    private string _lang = Strings.Br();

    private readonly Dictionary<string, WebHostWindow> _wins = new();
    /// <summary>
    /// Pages whose window is being created, so a second open request for the
    /// same page while the first is still awaiting does not build a second window.
    /// </summary>
    private readonly HashSet<string> _winCreating = new();
    private readonly Dictionary<string, string?> _tips = new();
    private uint _taskbarCreated;
    private TrayIcon? _tray;
    private FloatingPanel? _float;
    private bool _floatReady;
    private bool _floatCreating;
    private bool _floatWanted;
    private bool _focusOnShow;
    private OneWindow? _one;
    private FloatingPanel? _pin;
    private bool _pinReady;
    private bool _pinWanted;
    private int _seq;
    private string _keyText = Strings.g();
    private List<string> _webcams = new();
    private bool _dark;
    private string? _sheet;
    private string? _keyError;
    private string? _importError;
    private string? _problem;
    private bool _slowNote;
    private (byte Old, byte New)? _replaceEditions;
    private (string Money, string Catalogue, string Devices) _prices = (Strings.Rk(), Strings.RL(), Strings.Rl());
    private readonly OverlayState _pres = new();
    private readonly RecentList _store = new();
    private int _ticks;
    private int _lastFps;           // repaint on a change, not only once a second
    private int _shareGen;
    private CancellationTokenSource? _linkCheck;
    private int _linkGen;
    private readonly App.NativeMethods.WindowProcDelegate _backProc = App.NativeMethods.DefWindowProcW;
    private const int HotkeyId = 32001; // WM_HOTKEY's id
    private long _toggledAt;            // quiet period against a held key

    private const uint MF_GRAYED = 0x1;
    private const uint MF_CHECKED = 0x8;
    private const uint MF_POPUP = 0x10;
    private const uint MF_SEPARATOR = 0x800;
    private const int MenuOpen = 1, MenuQuit = 2, MenuUpdate = 3, MenuAll = 4, MenuPause = 10, MenuGhost = 11, MenuKeepOnTop = 12, MenuOthers = 13, MenuSize = 20, MenuEvent = 100, MenuScene = 200;
    private const bool DebugBuild =
#if DEBUG
        true;
#else
        false;
#endif
    private nint _backdrop;             // the backfill window, 0 when not shown
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint c);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint o);

    public TrayHost(ISessionHost cam, CoreWebView2Environment env, Compositor comp, App.AppSettings opt, string settingsFile, string scenesRoot)
    {
        _cam = cam;
        _env = env;
        _comp = comp;
        _opt = opt;
        _settingsFile = settingsFile;
        _scenesRoot = scenesRoot;
        _cam.EventRefused += OnEventRefused;
        var updates = opt.Updates;
        if (updates != null) updates.Changed += OnUpdatesChanged;
        _set = App2.AppSettings.Load(settingsFile);
        _localizer = Localizer.Load(WebViewHost.Folder, opt.Lang);
        _lang = opt.Lang;
        Console.WriteLine($"{Strings.RM()}{opt.Lang}{Strings.Rm()}{string.Join(Strings.Gl(), NativeApi.GetPreferredUILanguages())}{Strings.bB()}");
        WebViewHost.Lang = opt.Lang;
        SceneExport.NameOf = _localizer.Translate;
        SceneExport.Lang = opt.Lang;
        SceneExport.SavedOptions = _set.GetOptions;
        _proc = WindowProc;
        RecentList.TryDeleteFolder(AppConfig.CombinePath(new[] { Strings.DV() }), Console.WriteLine);
        RecentList.TryDeleteFolder(AppConfig.CombinePath(new[] { Strings.RN() }), Console.WriteLine);
        if (ShareCommands.Corners.Contains(_set.Corner)) _pres.Corner = _set.Corner;
        if (ShareCommands.Sizes.Contains(_set.CornerSize)) _pres.Size = _set.CornerSize;
        _cam.PresentEnded = OnPresentEnded;
        Current = this;
    }

    public bool CallerWanted => _set.Caller;
    public bool PreviewShown => _wins.Values.Any(x => x.Previewing) || (_float?.Previewing ?? false);
    public IReadOnlyDictionary<string, string> SavedOptions(string folder) => _set.GetOptions(folder);
    public bool CalmMode => _set.CalmMode;
    public bool SceneLighting => _set.SceneLighting;
    public bool IncludeOthers => _set.IncludeOthers;
    public bool? WatermarkStored => _set.Watermark;

    public void ApplyLicenceChoice(bool r)
    {
        if (!WatermarkPolicy.ApplyWatermark(_cam.Licence, _set, r)) return;
        _set.Save(_settingsFile);
        _cam.Pause();
        PushState();
    }

    public void SetCalmMode(bool r)
    {
        if (_set.CalmMode == r) return;
        _set.CalmMode = r;
        _set.Save(_settingsFile);
        _cam.SetVisible(r);
        PushState();
    }

    /// <summary>
    /// Apply one per-scene option: persist it and hand it to the camera.
    /// Returns null on success, otherwise the message to show.
    /// </summary>
    public string? SetSceneOption(string folder, string optionId, string value)
    {
        var opt = _cam.Library.FindScene(folder)?.Info?.Options.FirstOrDefault(o => o.Id == optionId);
        if (opt == null) return Strings.Rn();
        var canonical = ChoiceResolver.ResolveChoice(opt, value);
        if (canonical == null) return Strings.RO();
        _set.SetOption(folder, optionId, canonical);
        _set.Save(_settingsFile);
        _cam.OpenSession(folder, opt, canonical);
        PushState();
        return null;
    }

    public string? WebcamWanted => _set.Webcam;

    public double RestAfter => _set.RestSeconds;

    public async Task Show()
    {
        var cls = new App.NativeMethods.WindowClass { cbSize = (uint)Marshal.SizeOf<App.NativeMethods.WindowClass>(), lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc), hInstance = App.NativeMethods.GetModuleHandleW(null), lpszClassName = Strings.vz() };
        App.NativeMethods.RegisterClassExW(ref cls);
        _hwnd = App.NativeMethods.CreateWindowExW(0x00000080 /*WS_EX_TOOLWINDOW*/, Strings.vz(), Strings.aW(), 0x80000000u /*WS_POPUP*/, 0, 0, 0, 0, 0, 0, cls.hInstance, 0);

        _taskbarCreated = App2.NativeMethods.RegisterWindowMessageW(Strings.WA());

        _dark = IsDarkTheme();
        _tray = new TrayIcon(_hwnd);
        _one = new OneWindow(this, _set.Size, CurrentLicence, SaveSize);
        UpdateTray();

        Console.WriteLine($"{Strings.Wa()}{_set.SizeName}{Strings.WB()}{(_dark ? Strings.cG() : Strings.cg())}{(_opt.Scale > 0 ? $"{Strings.Wb()}{_opt.Scale}" : Strings.g())}");
        if (!App2.NativeMethods.RegisterHotKey(_hwnd, HotkeyId, 0x4007u, 'V'))
            Console.WriteLine(Strings.WC() + Marshal.GetLastWin32Error().ToString());
        _prices = PriceFormatter.LoadPrices(WebViewHost.Folder, PriceFormatter.GetRegionSuffix(NativeApi.GetDefaultGeoName()), _opt.Lang);

        var (startPage, openNow) = StartupArguments.ResolveStartupMode(_opt.OpenWindow, _set.SetupDone, _set.Size);
        Console.WriteLine(Strings.Wc() + (startPage is { } label ? SizePresets.LabelFor(label) + (openNow ? Strings.WD() : Strings.g()) : Strings.Wd()));
        if (startPage is not { } open) return;
        _one.Choose(open);
        if (openNow) _ = OpenAfterMainAsync();
        else MaybeShowPin(false);
    }

    private async Task OpenAfterMainAsync()
    {
        for (var i = 0; i < 300 && !_wins.ContainsKey(Strings.Cj()); i++)
            await Task.Delay(10);
        if (!_wins.TryGetValue(Strings.Cj(), out var main) || main.Visible)
        {
            _ = OpenPageAsync(Strings.CK());
            return;
        }
        void OnMainRevealed()
        {
            main.Revealed -= OnMainRevealed;
            _ = OpenPageAsync(Strings.CK());
        }
        main.Revealed += OnMainRevealed;
    }

    public void Close() => _one.Refresh();

    private static string Exe => Environment.ProcessPath;
    private bool AtLoginEligible => StartupRegistry.IsExecutablePath(Exe, _opt.TestStore);
    private bool AtLoginOn => AtLoginEligible && StartupRegistry.IsStartupEnabled(Exe, Strings.of(), Strings.Ro());

    private bool IsDarkTheme()
    {
        var theme = _opt.Theme;
        if (theme == null) return App2.NativeMethods.IsDarkThemeActive(Strings.RP());
        return theme == Strings.cG();
    }

    private static bool IsSystemDark() => App2.NativeMethods.IsDarkThemeActive(Strings.Rp());

    public void RunOnCamera(Action r) => _cam.RunOnUiThread(r);

    private SceneSnapshot Snapshot() => new(
        _cam.Licence, _cam.Live, _cam.Current,
        _cam.Library.Recent.Select(id => _cam.Library.FindScene(id)).OfType<SceneDefinition>().ToList(),
        _cam.Library.All, _cam.Events, ResolveViews(), _set.GhostOut, _one?.Last ?? _set.Size, _dark,
        Environment.TickCount64, _pres.Showing ? Strings.DV() : Strings.Dv(), _pres.ToJson(_store), _set.CalmMode,
        _set.Watermark, _gate.IsActive(Environment.TickCount64), _prices, _cam.Starting, _cam.CompanyNoSeat, _set.IncludeOthers);

    private ViewSnapshot ResolveViews() => _states.ResolveAll(_cam.Events, _gate.IsActive(Environment.TickCount64));

    public void ApplyStates(IReadOnlyDictionary<string, App2.TimeWindow> r)
    {
        _states.ApplyReport(r);
        PushIfStatesChanged();
    }

    public void ResetStates()
    {
        _states.Reset();
        _statesSig = Strings.g();
        PushState();
    }

    private bool PushIfStatesChanged()
    {
        var sig = string.Join('|', ResolveViews().Views.Select(v =>
            $"{v.Id}{Strings.vR()}{v.Phase}{Strings.vR()}{v.On}{Strings.vR()}{v.LoadingFromMs}{Strings.vR()}{v.LineStartMs}{Strings.vR()}{v.LineEndMs}"));
        if (sig == _statesSig) return false;
        _statesSig = sig;
        PushState();
        return true;
    }

    public int PushState()
    {
        if (_tray == null) return _seq;
        var seq = ++_seq;
        var state = SceneExport.StateToJson(Snapshot(), seq);
        var msg = new JsonObject { [Strings.dD()] = Strings.qP(), [Strings.qP()] = state }.ToJsonString();
        if (_floatReady) _float.SendJsonMessage(msg);
        if (_pinReady) _pin.SendJsonMessage(msg);
        if (_wins.Values.Any(w => w.Ready))
        {
            var full = StateSerializer.BuildSceneState(Snapshot(), BuildOptions(), seq);
            var fullMsg = new JsonObject { [Strings.dD()] = Strings.qP(), [Strings.qP()] = full }.ToJsonString();
            foreach (var w in _wins.Values)
                if (w.Ready) w.PostMessage(fullMsg);
        }
        UpdateTray();
        if (_floatWanted)
        {
            if (_float == null) _ = CreateFloatAsync();
            else if (_floatReady && !_float.IsShown) _float.ScheduleReveal(seq);
        }
        if (_pinWanted && _pin != null && _pinReady && !_pin.IsShown) _pin.ScheduleReveal(seq);
        return seq;
    }

    private CaptureOptions BuildOptions() => new(
        _cam.Library.Groups, TipFor, _cam.SceneVisual != null && _cam.Painted, AtLoginOn,
        _cam.Live ? _problem : null, _cam.Fps, _importError,
        _wins.TryGetValue(Strings.Cj(), out var main) && main.Maximized,
        _webcams, CameraNameFilter.ChooseCamera(_webcams, _set.Webcam), _sheet, _keyText, _keyError, _prices,
        _set.SetupDone, _replaceEditions, _slowNote, _cam.Resting, _set.RestSeconds, _set.Webcam, _set.SceneLighting,
        s => HostAllowlist.IsBlockedByMachine(s.Link), _set.KeepOnTop, _opt.Updates?.GetSnapshot(_cam.InCall));

    private string? TipFor(SceneDefinition r)
    {
        var tip = r.LightingTip;
        if (!string.IsNullOrEmpty(tip)) return tip;
        if (r.Link != null) return null;
        if (_tips.TryGetValue(r.Id, out var cached)) return cached;
        try
        {
            cached = _cam.Library.GetManifest(r, false).Tip;
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.RQ() + r.Id + Strings.au() + e.Message);
            cached = null;
        }
        return _tips[r.Id] = cached;
    }

    public Task OpenLicenceAsync()
    {
        _replaceEditions = _cam.PendingEditions;
        _keyText = Strings.g();
        return OpenPageAsync(Strings.Cq(), Strings.EH());
    }

    public void OnLicenceEntered()
    {
        if (_sheet != Strings.EH()) return;
        _replaceEditions = null;
        _keyText = Strings.g();
        _keyError = null;
        _sheet = StateSerializer.GetLicenseLabel(_cam.Licence);
        HideLicencePage();
        PushState();
    }

    private void ResetKeyEntry()
    {
        _cam.Refresh();
        _keyText = Strings.g();
        _keyError = null;
        _sheet = StateSerializer.GetLicenseLabel(_cam.Licence);
        HideLicencePage();
    }

    private void HideLicencePage()
    {
        if (_wins.TryGetValue(Strings.Cq(), out var w)) w.Hide();
    }

    public async Task OpenPageAsync(string page, string? sheet = null)
    {
        if (page == Strings.Cq())
        {
            _sheet = sheet ?? StateSerializer.GetLicenseLabel(_cam.Licence);
            _keyError = null;
            if (_sheet != Strings.EH()) _cam.Refresh();
        }
        if (page == Strings.CK())
            _webcams = CameraNameFilter.FilterCameraNames(await NativeApi.FindDeviceNamesAsync());
        var openAt = Stopwatch.GetTimestamp();
        if (_wins.TryGetValue(page, out var win))
        {
            if (win.Ready)
            {
                if (!win.IsShown) win.OpenAt = openAt;
                win.Show(PushState());
            }
            else if (win.Released)
            {
                win.OpenAt = openAt;
                await win.InitializeAsync(_env, _scenesRoot);
            }
            return;
        }
        if (!_winCreating.Add(page)) return;
        try
        {
            win = new WebHostWindow(page, _comp, _cam.SceneVisual, m => HandleMessage(page, m), OnFilesDropped, _opt.Scale, _dark,
                () => _set.Window,
                w => { _set.Window = w; _set.Save(_settingsFile); }) { OpenAt = openAt };
            win.Resized += () => PushState();
            if (page == Strings.Cj()) win.UpdateKeepOnTop(_set.KeepOnTop, _localizer[Strings.eN()]);
            _wins[page] = win;
            await win.InitializeAsync(_env, _scenesRoot);
        }
        catch (Exception e)
        {
            Console.WriteLine(string.Concat(Strings.Wg(), page, Strings.WH(), e.Message));
        }
        finally
        {
            _winCreating.Remove(page);
        }
    }

    private void OnFilesDropped(string[] files)
    {
        ConsoleLogger.WriteTimestamped($"{Strings.Rq()}{files.Length}{Strings.RR()}");
        ImportFile(files[0]);
    }

    private void ImportFile(string path)
    {
        var (scene, issue) = _cam.Library.ImportFromPackage(path);
        _importError = StateSerializer.ToNameOrNull(issue);
        ConsoleLogger.WriteTimestamped(Strings.Rr() + (scene != null ? Strings.Rs() + scene.Id : Strings.RS() + issue.ToString()));
        PushState();
    }

    private async Task CheckLinkAsync(string text)
    {
        _linkCheck?.Cancel();
        var cts = _linkCheck = new CancellationTokenSource();
        var gen = ++_linkGen;
        var (uri, block) = SceneManifest.ResolveSceneUrl(text, HostAllowlist.Machine);
        IReadOnlyList<ResourceBlockKind>? blocks = block is { } kind ? [kind] : null;
        if (blocks == null)
        {
            try
            {
                blocks = await WebViewBootstrap.LoadCompositionPageAsync(_hwnd, _comp, uri, cts.Token, ConsoleLogger.WriteTimestamped);
            }
            catch (Exception e) when (e is COMException || e is InvalidOperationException || e is ArgumentException)
            {
                ConsoleLogger.WriteTimestamped(Strings.vS() + e.Message);
                blocks = [ResourceBlockKind.Load];
            }
        }
        if (blocks == null || gen != _linkGen) return;
        _linkCheck = null;
        cts.Dispose();
        if (blocks.Count == 0 && ImportUrl(uri.AbsoluteUri).Scene != null) return;
        if (blocks.Count == 0) blocks = [ResourceBlockKind.Blocked];
        ConsoleLogger.WriteTimestamped(Strings.vs() + string.Join(Strings.Gl(), SceneManifest.ToLowerNames(blocks)));
        if (_wins.TryGetValue(Strings.Cj(), out var main) && main.Ready)
            main.PostMessage(new JsonObject
            {
                [Strings.dD()] = Strings.vT(),
                [Strings.vt()] = new JsonArray(SceneManifest.ToLowerNames(blocks).Select(n => (JsonNode)n).ToArray())
            }.ToJsonString());
    }

    private void CancelLinkCheck()
    {
        _linkCheck?.Cancel();
        _linkCheck = null;
        _linkGen++;
    }

    private (SceneDefinition? Scene, ContentSecurity Security) ImportUrl(string url, bool select = false)
    {
        var (scene, security) = _cam.Library.ImportFromUrl(url);
        if (scene != null) _importError = null;
        ConsoleLogger.WriteTimestamped(Strings.RT() + (scene != null ? Strings.Rs() + scene.Id : Strings.Rt() + security.ToString()));
        if (scene != null && (select || (!_cam.Live && _cam.Licence is not { Kind: LicenseState2.Locked })))
            _cam.SetTitle(scene.Id);
        PushState();
        if (scene != null && _wins.TryGetValue(Strings.Cj(), out var main) && main.Ready)
            main.PostMessage(new JsonObject { [Strings.dD()] = Strings.RU(), [Strings.di()] = scene.Id }.ToJsonString());
        return (scene, security);
    }

    private async Task CreateFloatAsync()
    {
        if (_floatCreating) return;
        _floatCreating = true;
        try
        {
            _float = new FloatingPanel(_comp, _cam.SceneVisual, OnFloatMessage, SavePanelPosition, _opt.Scale, _opt.Capturable, _set.PanelX, _set.PanelY, _localizer[Strings.vU()], Strings.rr(), null);
            _float.Revealed += OnFloatRevealed;
            await _float.InitializeAsync(_env, _scenesRoot);
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.vu() + e.Message);
            _float = null;
            _floatCreating = false;
        }
    }

    private void FocusFloat()
    {
        var panel = _float;
        if (panel != null && panel.IsShown && _floatReady && panel.FocusWebView())
            panel.SendJsonMessage(Strings.Ru());
    }

    void IPresentationHost.SetSize(PresentationSize size)
    {
        _floatWanted = true;
        PushState();
    }

    void IPresentationHost.Show()
    {
        _floatWanted = false;
        _focusOnShow = false;
        _float?.Hide();
        if (!_pres.Pick && !_pres.On && _pres.Error != null)
        {
            _pres.Error = null;
            PushState();
        }
    }

    void IPresentationHost.Hide()
    {
        _ = OpenPageAsync(Strings.Cj());
        foreach (var w in _wins.Values)
            if (w.Page != Strings.Cj() && w.Visible) w.Show(_seq);
    }

    void IPresentationHost.Close()
    {
        foreach (var w in _wins.Values) w.Hide();
    }

    bool IPresentationHost.FullInFront => _wins.Values.Any(w => w.InFront);

    private void MaybeShowPin(bool force = false)
    {
        var pinned = App2.Tray.Keeps(Exe);
        Console.WriteLine($"{Strings.RV()}{(pinned is { } p ? (p ? Strings.Rw() : Strings.RW()) : Strings.Rv())}{Strings.RX()}{_set.PinDone}{Strings.Cr()}");
        if (!force && !App2.Tray.ShouldAppear(pinned, _set.PinDone)) return;
        _pinWanted = true;
        if (_pin == null)
        {
            _ = CreatePinAsync();
            return;
        }
        PushState();
    }

    private async Task CreatePinAsync()
    {
        try
        {
            _pin = new FloatingPanel(_comp, null, OnPinMessage, (x, y) => { }, _opt.Scale, _opt.Capturable, null, null, _localizer[Strings.vV()], Strings.rE(), PinPosition);
            await _pin.InitializeAsync(_env, _scenesRoot);
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.vv() + e.Message);
            _pin = null;
            _pinWanted = false;
        }
    }

    private static (int, int) PinPosition(int width, int height, double scale)
    {
        var tray = App2.NativeMethods.FindWindowW(Strings.Rx(), null);
        nint notify = tray == 0 ? 0 : App2.NativeMethods.FindWindowExW(tray, 0, Strings.RY(), null);
        App.NativeMethods.Rect? rect = notify != 0 && App2.NativeMethods.GetWindowRect(notify, out var r) ? r : null;
        var (work, monitor, monitorScale) = App2.NativeMethods.GetMonitorWorkArea(0, 0);
        return App2.Tray.Lay(App2.Tray.Place(rect, work, monitor, monitorScale), width, height, scale);
    }

    private void HidePin(string why)
    {
        Console.WriteLine(Strings.Ry() + why);
        _pinWanted = false;
        _pin?.Hide();
    }

    private void UpdateTray()
    {
        if (_tray == null) return;
        var status = SceneExport.LicenceStatusText(_cam.Licence);
        var running = _cam.Live && status != Strings.DP();
        if (!_cam.Live) _problem = null;
        var tip = status == Strings.DP() ? _localizer[Strings.ra()]
            : running && _pres.Showing ? _localizer.Format(Strings.rA(), Strings.hG(), _pres.Item.Name)
            : running ? _localizer.Format(Strings.Rz(), Strings.Dv(), _localizer.Translate(_cam.Current))
            : _localizer[Strings.RZ()];
        var state = IconRenderer.ResolveState(running, !_cam.Starting, _pres.Showing, running && !_cam.Resting ? _problem : null);
        _tray.Show(state, IsSystemDark(), tip);
    }

    public void OnTick()
    {
        var expired = _gate.TryExpire(Environment.TickCount64);
        if (!PushIfStatesChanged() & expired) PushState();
        _ticks++;
        if (_ticks % 4 == 0 && _cam.Live && !_cam.Resting) _ = RefreshProblemAsync(MainShown());
        if (_ticks % 4 == 2 && _pinWanted && App2.Tray.Keeps(Exe).GetValueOrDefault()) HidePin(Strings.rB());
    }

    private bool MainShown() => _wins.TryGetValue(Strings.Cj(), out var main) && main.IsShown;

    private async Task RefreshProblemAsync(bool main)
    {
        var title = await _cam.GetOnAirTitleAsync();
        var problem = StateSerializer.ResolveAccessMode(title, WebcamAccessChecker.IsWebcamBlocked);
        var fps = _cam.Fps;
        var slow = main && StateSerializer.IsTrialLicense(_cam.Licence, _set.SlowNoted);
        if (slow) slow = await _cam.CheckCompanyAsync();
        if (slow)
        {
            _slowNote = _set.SlowNoted = true;
            _set.Save(_settingsFile);
            ConsoleLogger.WriteTimestamped(Strings.Wh());
            PushState();
        }
        if (problem == _problem && (fps == _lastFps || !main)) return;
        _problem = problem;
        _lastFps = fps;
        PushState();
    }

    public void OnSceneChanged()
    {
        if ((_pres.On || _pres.Pick) && _cam.Licence is { } licence && !licence.ProUnlocked) StopSharing();
        _gate.ResetIfSceneChanged(_cam.Current.Id);
        if (_cam.Current.Id != _statesScene)
        {
            _statesScene = _cam.Current.Id;
            _states.Reset();
        }
        _one?.Uncover();
        PushState();
    }

    public void OnSettingChange(nint lParam)
    {
        if ((lParam != 0 ? Marshal.PtrToStringUni(lParam) : null) != Strings.rb()) return;
        App2.PopupMenu.Flush(null, null);
        var dark = IsDarkTheme();
        _tray?.Recreate();
        if (dark != _dark)
        {
            _dark = dark;
            foreach (var w in _wins.Values) w.SetDarkMode(dark);
        }
        PushState();
    }

    private void HandleMessage(string page, string json)
    {
        try
        {
            DispatchMessage(page, json);
        }
        catch (Exception e)
        {
            ConsoleLogger.WriteTimestamped($"{Strings.rC()}{page}{Strings.rc()}{e}");
            LogWriter.Write(Strings.rD() + e.GetType().Name + Strings.au() + e.Message);
        }
    }

    private void DispatchMessage(string page, string json)
    {
        var m = LinkRules.ParseMessage(json);
        if (m == null)
        {
            Console.WriteLine(Strings.rC() + page + Strings.rd() + (json.Length > 120 ? json.Substring(0, 120) : json));
            return;
        }
        if (_wins.TryGetValue(page, out var win))
        {
            HandleWindowMessage(win, m);
            return;
        }
        var isPin = page == Strings.rE();
        var panel = isPin ? _pin : _float;
        var type = m.Type;
        if (type == Strings.bk())
        {
            if (isPin) _pinReady = true;
            else _floatReady = true;
            PushState();
        }
        else if (type == Strings.bD()) panel?.SetLayout(m.Width, m.Height, m.MarginTop, m.MarginLeft);
        else if (type == Strings.dh()) panel?.TryReveal(m.Seq);
        else if (type == Strings.de())
        {
            if (!isPin) _float?.UpdatePreview(m.Rect);
        }
        else if (type == Strings.dE())
        {
            if (!isPin) _float?.ClickAtCursor();
        }
        else if (type == Strings.dd())
        {
            if (!isPin && _float is { IsShown: true } shown) shown.FocusWebView();
        }
        else if (type == Strings.dF()) ApplyOption(m, page);
        else if (type == Strings.DS()) SetCalmMode(m.Value == Strings.dj());
        else if (type == Strings.dG()) ApplyLicenceChoice(m.Value == Strings.dj());
        else if (type == Strings.dH()) ExecuteCommand(m.Cmd, m.Arg, page);
    }

    private void ApplyOption(ViewMessage m, string page)
    {
        var error = SetSceneOption(m.Scene, m.Id, m.Value);
        ConsoleLogger.WriteTimestamped($"{Strings.rC()}{page}{Strings.re()}{m.Scene}{Strings.ab()}{m.Id}{Strings.ar()}{m.Value}{(error == null ? Strings.g() : Strings.rF() + error)}");
    }

    private void HandleWindowMessage(WebHostWindow win, ViewMessage m)
    {
        var type = m.Type;
        if (type == Strings.bk())
        {
            win.MarkReady();
            win.Show(PushState());
        }
        else if (type == Strings.bD()) win.SetHeightDip(m.Height);
        else if (type == Strings.dh()) win.NotifyReady(m.Seq);
        else if (type == Strings.de()) win.SetPreviewRect(m.Rect);
        else if (type == Strings.df()) win.SetMaximizeButtonRect(m.Rect);
        else if (type == Strings.dE()) win.BeginDrag();
        else if (type == Strings.dF()) ApplyOption(m, win.Page);
        else if (type == Strings.DS()) SetCalmMode(m.Value == Strings.dj());
        else if (type == Strings.dG()) ApplyLicenceChoice(m.Value == Strings.dj());
        else if (type == Strings.dg())
        {
            if (m.Arg == Strings.CQ() && win.Page == Strings.Cq() && _sheet == Strings.EH())
            {
                ResetKeyEntry();
                PushState();
            }
            win.HandleCommand(m.Arg);
            if (m.Arg == Strings.CQ() && win.Page == Strings.Cj()) _one.Raise(PresentationSize.Full);
        }
        else if (type == Strings.dH()) ExecuteCommand(m.Cmd, m.Arg, win.Page);
    }

    public string? ExecuteCommand(string cmd, string arg, string from = "harness")
    {
        var (command, value) = LinkRules.GateProCommand(cmd, arg, _cam.Licence);
        if (command != cmd || value != arg)
            ConsoleLogger.WriteTimestamped($"{Strings.rC()}{from}{Strings.au()}{cmd}{Strings.j()}{arg}{Strings.rf()}{command}");
        else
            ConsoleLogger.WriteTimestamped($"{Strings.rC()}{from}{Strings.au()}{cmd}{Strings.j()}{arg}");

        if (command == Strings.dy())
        {
            _cam.Initialize();
        }
        else if (command == Strings.EA())
        {
            _cam.Shutdown();
            _states.Reset();
            _gate.Reset();
        }
        else if (command == Strings.Dv())
        {
            _cam.SetTitle(value);
            _states.Reset();
            _gate.Reset();
        }
        else if (command == Strings.dX())
        {
            var ev = _cam.Events.FirstOrDefault(e => e.Id == value);
            if (ev == null || !_cam.Live) return Strings.rG();
            var phase = _states.Resolve(ev, false).Phase;
            if (phase != RunState.On && _gate.IsActive(Environment.TickCount64)) return Strings.FB();
            if (phase == RunState.Loading) return Strings.rg();
            var at = CacheBuster.ToLeadUnixMs(DateTimeOffset.UtcNow);
            if (_cam.TryHandleEvent(ev, StrikeRules.CanStrike(ev, _pres.Showing, _set.GhostOut), at))
            {
                _states.Press(ev.Id, at);
                if (phase != RunState.On) _gate.TryStart(ev, Environment.TickCount64 + 250, _cam.Current.Id);
                PushIfStatesChanged();
            }
        }
        else if (command == Strings.Ea())
        {
            _set.GhostOut = value == Strings.Cl();
            _set.Save(_settingsFile);
            _cam.SetMuted(_set.Caller);
        }
        else if (command == Strings.dw())
        {
            if (!SizePresets.TryParse(value, out var size)) return Strings.rH();
            _one.Choose(size);
        }
        else if (command == Strings.Ef())
        {
            _one.Settle();
        }
        else if (command == Strings.dY() || command == Strings.dx())
        {
            OpenUrl(LicenceService.BuildPurchaseUrl(LinkRules.ChooseLabel(command, _cam.Licence), _lang, _cam.GetStatusText()));
            return command;
        }
        else if (command == Strings.EB())
        {
            _ = OpenPageAsync(Strings.Cq());
            return command;
        }
        else if (command == Strings.dq())
        {
            var url = LinkRules.ResolvePage(value, _lang);
            if (url != null) OpenUrl(url);
            return command;
        }
        else if (command == Strings.ds())
        {
            HandleUpdate(value);
        }
        else if (command == Strings.Eb())
        {
            _one.Choose(PresentationSize.Full);
            return command;
        }
        else if (command == Strings.CK())
        {
            _ = OpenPageAsync(Strings.CK());
            return command;
        }
        else if (command == Strings.CQ())
        {
            if (from == Strings.rE()) HidePin(Strings.rh());
            else _float?.RestoreForeground();
            return Strings.rI();
        }
        else if (command == Strings.EG())
        {
            OpenUrl(Strings.ri());
            return command;
        }
        else if (command == Strings.Eg())
        {
            _set.PinDone++;
            _set.Save(_settingsFile);
            HidePin($"{Strings.rJ()}{_set.PinDone}{Strings.pw()}{3}{Strings.bB()}");
            return command;
        }
        else if (command == Strings.dp())
        {
            Console.WriteLine(Strings.rj() + (_cam.Library.RemoveScene(value, _cam.OnAir) ?? Strings.rK()));
        }
        else if (command == Strings.dQ())
        {
            if (HeaderParser.ParseHeader(value) is { } header)
                Console.WriteLine(Strings.rk() + (_cam.Library.RenameScene(header.Item1, header.Item2) ?? Strings.rK()));
        }
        else if (command == Strings.dS())
        {
            _set.KeepOnTop = WebHostWindow.IsMaximizeRequest(_set.KeepOnTop, value);
            _set.Save(_settingsFile);
            if (_wins.TryGetValue(Strings.Cj(), out var main)) main.UpdateKeepOnTop(_set.KeepOnTop, _localizer[Strings.eN()]);
        }
        else if (command == Strings.EC())
        {
            if (AtLoginEligible) StartupRegistry.WriteStartupEntry(Exe, value == Strings.Cl(), Strings.of(), Strings.Ro());
            else Console.WriteLine(Strings.rL());
        }
        else if (command == Strings.dR())
        {
            if (!_webcams.Contains(value)) return Strings.rl();
            _set.Webcam = value;
            _set.Save(_settingsFile);
            _cam.SelectCamera(value);
        }
        else if (command == Strings.dU())
        {
            _set.Webcam = null;
            _set.Save(_settingsFile);
            _cam.SelectCamera(Strings.g());
        }
        else if (command == Strings.dt())
        {
            _ = RefreshWebcamsAsync();
            return command;
        }
        else if (command == Strings.dr())
        {
            _set.RestSeconds = int.Parse(value, CultureInfo.InvariantCulture);
            _set.Save(_settingsFile);
        }
        else if (command == Strings.EI())
        {
            _set.SceneLighting = value == Strings.Cl();
            _set.Save(_settingsFile);
            _cam.SetCompact(_set.SceneLighting);
        }
        else if (command == Strings.Ei())
        {
            _set.IncludeOthers = value == Strings.Cl();
            _set.Save(_settingsFile);
            _cam.SetFullscreen(_set.IncludeOthers);
        }
        else if (command == Strings.Ec())
        {
            if (AtLoginEligible) StartupRegistry.SetStartupFromChoice(Exe, value, Strings.of(), Strings.Ro());
            var first = !_set.SetupDone;
            _set.SetupDone = true;
            _set.Save(_settingsFile);
            if (_wins.TryGetValue(Strings.CK(), out var setup)) setup.Hide();
            _one.Refresh();
            MaybeShowPin(false);
            if (first) _cam.Initialize();
            return command;
        }
        else if (command == Strings.ED())
        {
            OpenUrl(DefaultPathBuilder.BuildDefaultPath(_lang));
            return command;
        }
        else if (command == Strings.Ed())
        {
            var text = (NativeApi.GetClipboardText(_hwnd) ?? Strings.g()).Trim();
            if (text.StartsWith(Strings.mF(), StringComparison.OrdinalIgnoreCase) && text.Length <= 1024 && !text.Any(char.IsWhiteSpace))
            {
                _keyText = text;
                _keyError = null;
            }
            else
            {
                _keyError = Strings.rM();
            }
        }
        else if (command == Strings.Ee())
        {
            if (_keyText.Length == 0) return Strings.rm();
            var result = _cam.GetLicenceFor(_keyText);
            Console.WriteLine(Strings.rN() + (result?.ToString() ?? Strings.rn()));
            if (result is { } activation)
            {
                _keyError = StateSerializer.GetActivationError(activation);
                if (activation == ActivationResult.Revoked) _sheet = Strings.rO();
                if (activation == ActivationResult.NeedsConfirm)
                {
                    _sheet = Strings.EH();
                    _replaceEditions = _cam.PendingEditions;
                }
                if (activation == default)
                {
                    _keyText = Strings.g();
                    if (_wins.TryGetValue(Strings.Cq(), out var licencePage)) licencePage.Hide();
                }
            }
        }
        else if (command == Strings.EH())
        {
            if (_sheet != Strings.EH()) return Strings.ro();
            var confirm = _cam.GetCurrentLicence();
            Console.WriteLine(Strings.rP() + (confirm?.ToString() ?? Strings.rn()));
            _keyText = Strings.g();
            if (confirm is not { } confirmed || confirmed == default || confirmed == ActivationResult.NotAKey)
            {
                _sheet = StateSerializer.GetLicenseLabel(_cam.Licence);
                _keyError = null;
                HideLicencePage();
            }
            else
            {
                _sheet = confirmed == ActivationResult.Revoked ? Strings.rO() : StateSerializer.GetLicenseLabel(_cam.Licence);
                _keyError = StateSerializer.GetActivationError(confirmed);
            }
        }
        else if (command == Strings.Eh())
        {
            if (_sheet != Strings.EH()) return Strings.ro();
            ResetKeyEntry();
        }
        else if (command == Strings.dP())
        {
            _ = CheckLinkAsync(value);
            return command;
        }
        else if (command == Strings.dV())
        {
            CancelLinkCheck();
            return command;
        }
        else if (command == Strings.EE())
        {
            var file = NativeApi.ShowOpenFileDialog(OwnerFor(from), _localizer[Strings.rp()], _localizer[Strings.rQ()]);
            if (file != null) ImportFile(file);
            return command;
        }
        else if (command == Strings.EF())
        {
            _problem = null;
            _cam.Stop();
        }
        else if (command == Strings.dW())
        {
            OpenUrl(PrivacySettings.BuildPrivacyPath(_lang, value));
            return command;
        }
        else if (command == Strings.dv())
        {
            OpenUrl(Strings.rq());
            return command;
        }
        else if (command == Strings.du())
        {
            _slowNote = false;
            ConsoleLogger.WriteTimestamped(Strings.rR());
        }
        else if (command == Strings.Du())
        {
            if (value == Strings.Dv())
            {
                StopSharing();
            }
            else if (!_pres.Showing)
            {
                _pres.Pick = true;
                _pres.Error = null;
                if (from == Strings.rr() && _one.Showing == default) _one.Choose(PresentationSize.Medium);
            }
        }
        else if (command == Strings.lF())
        {
            _pres.Pick = value == Strings.Cl();
            _pres.Error = null;
            if (_pres.Pick && from == Strings.rr() && _one.Showing == default) _one.Choose(PresentationSize.Medium);
        }
        else if (command == Strings.lg())
        {
            _ = ShareAsync(value, from);
            return command;
        }
        else if (command == Strings.lG() || command == Strings.lf())
        {
            if (command == Strings.lf())
            {
                _set.Corner = value;
                _pres.Corner = value;
            }
            else
            {
                _set.CornerSize = value;
                _pres.Size = value;
            }
            _set.Save(_settingsFile);
            if (_pres.Showing) _ = PresentAsync(_pres.Item);
        }
        PushState();
        return command;
    }

    private async Task RefreshWebcamsAsync()
    {
        _webcams = CameraNameFilter.FilterCameraNames(await NativeApi.FindDeviceNamesAsync());
        PushState();
    }

    private async Task ShareAsync(string arg, string from)
    {
        var gen = ++_shareGen;
        try
        {
            if (arg == Strings.lH())
            {
                ConsoleLogger.WriteTimestamped(Strings.wF());
                var it = await WindowCaptureSession.PickItemAsync(OwnerFor(from));
                if (it == null)
                {
                    if (gen == _shareGen) ConsoleLogger.WriteTimestamped(Strings.wG());
                    return;
                }
                if (gen != _shareGen) return;
                ConsoleLogger.WriteTimestamped(string.Concat(Strings.wg(), it.DisplayName, Strings.ex()));
                var known = _store.Recent.Any(p => ReferenceEquals(p.Handle, it));
                var item = _store.TouchItem(it.DisplayName, it);
                if (!known)
                    it.Closed += (_, _) => RunOnCamera(() =>
                    {
                        if (_store.RemoveByHandle(it))
                        {
                            ConsoleLogger.WriteTimestamped(string.Concat(Strings.vr(), item.Name, Strings.ex()));
                            PushState();
                        }
                    });
                await PresentAsync(item);
            }
            else
            {
                var item = ShareCommands.ParseShareArg(arg, _store);
                if (item == null) return;
                ConsoleLogger.WriteTimestamped(string.Concat(Strings.wH(), item.Name, Strings.ex()));
                await PresentAsync(item);
            }
        }
        catch (Exception e)
        {
            ConsoleLogger.WriteTimestamped(string.Concat(Strings.wh(), e.Message));
            ShareFailed(Strings.lH());
        }
    }

    private nint OwnerFor(string page)
    {
        if (page == Strings.rr() && _float is { IsShown: true }) return _float.Hwnd;
        if (_wins.TryGetValue(page, out var win) && win.IsShown) return win.Hwnd;
        if (_wins.TryGetValue(Strings.Cj(), out var main) && main.IsShown) return main.Hwnd;
        return _float is { IsShown: true } ? _float.Hwnd : _hwnd;
    }

    private async Task PresentAsync(PageRecord item)
    {
        if (!_cam.IsReady())
        {
            _pres.On = false;
            _pres.Pick = false;
            _pres.Item = null;
            _cam.Close();
            ExecuteCommand(Strings.dx(), Strings.g(), Strings.DV());
            PushState();
            return;
        }
        var changed = !_pres.On || _pres.Item?.Id != item.Id;
        _pres.Item = item;
        _pres.Error = null;
        var error = await _cam.SaveAsync(new CaptureRequest((GraphicsCaptureItem)item.Handle, _pres.Corner, _pres.Size));
        if (error != null)
        {
            ConsoleLogger.WriteTimestamped(Strings.wj() + item.Name + Strings.ex());
            _pres.Item = null;
            ShareFailed(error);
            return;
        }
        _pres.On = true;
        _pres.Pick = false;
        if (changed)
            ConsoleLogger.WriteTimestamped($"{Strings.wK()}{item.Name}{Strings.ly()}{_pres.Corner}{Strings.cN()}{_pres.Size}");
        _store.TouchItem(item.Name, item.Handle);
        PushState();
    }

    private void StopSharing()
    {
        _shareGen++;
        if (_pres.On) ConsoleLogger.WriteTimestamped(Strings.rS() + _pres.Item?.Name + Strings.ex());
        _pres.On = false;
        _pres.Pick = false;
        _pres.Error = null;
        _pres.Item = null;
        _cam.Close();
    }

    private void ShareFailed(string error)
    {
        _pres.On = false;
        _pres.Error = error;
        _pres.Pick = true;
        _cam.Close();
        PushState();
    }

    private void OnPresentEnded(string reason)
    {
        if (!_pres.On) return;
        ConsoleLogger.WriteTimestamped($"{Strings.rs()}{_pres.Item?.Name}{Strings.rT()}{reason}{Strings.rt()}");
        _pres.Item = null;
        _pres.On = false;
        _pres.Error = reason;
        _cam.Close();
        PushState();
    }

    private void HandleUpdate(string action)
    {
        var updates = _opt.Updates;
        if (updates?.Available is not { } info) return;
        if (action == Strings.dT())
        {
            if (!updates.TryStartCheck()) ConsoleLogger.WriteTimestamped(Strings.rU());
        }
        else if (action == Strings.bM())
        {
            OpenUrl(info.Url);
        }
        else if (action == Strings.BX())
        {
            OpenUrl(UpdateFeed.ResolveNotesPath(info.Notes, _lang));
        }
    }

    private void OpenUrl(string url)
    {
        if (_opt.LogUrls)
        {
            Console.WriteLine(Strings.ru() + LicenceService.StripUnsafeChars(url));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.rV() + e.GetType().Name);
        }
    }

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            return WindowProcCore(hwnd, msg, wParam, lParam);
        }
        catch (Exception e)
        {
            ConsoleLogger.WriteTimestamped($"{Strings.CW()}{e}");
            LogWriter.Write(Strings.Cw() + e.GetType().Name + Strings.au() + e.Message);
            return 0;
        }
    }

    private nint WindowProcCore(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == 0x8014) // the tray icon's callback message
        {
            var ev = (uint)(lParam & 0xFFFF);
            if (ev == 0x400 || ev == 0x401) ToggleWindow(ev == 0x401);
            else if (ev == 0x7B) ShowTrayMenu(App2.NativeMethods.GetLowWord(wParam), App2.NativeMethods.GetHighWord(wParam));
            return 0;
        }
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            _tray?.Recreate();
            UpdateTray();
            foreach (var w in _wins.Values) w.BringToFront();
            return 0;
        }
        switch (msg)
        {
            case 0x1A: // WM_SETTINGCHANGE
                OnSettingChange(lParam);
                break;
            case 0x2E0: // WM_DPICHANGED
                _tray?.Recreate();
                UpdateTray();
                break;
            case 0x113: // WM_TIMER
                if (wParam == 32002)
                {
                    _tray?.Advance();
                    return 0;
                }
                break;
            case 0x312: // WM_HOTKEY
                if (wParam == HotkeyId)
                {
                    ConsoleLogger.WriteTimestamped(Strings.rv());
                    ToggleWindow(true);
                    return 0;
                }
                break;
        }
        return App.NativeMethods.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    private void ToggleWindow(bool focus)
    {
        if (_toggledAt != 0 && Stopwatch.GetElapsedTime(_toggledAt).TotalMilliseconds < 300) return;
        _toggledAt = Stopwatch.GetTimestamp();
        var shown = _one.Shown;
        _focusOnShow = focus && !shown && _one.Showing != PresentationSize.Full;
        _one.Reshow();
        ConsoleLogger.WriteTimestamped(Strings.rW() + (_one.Shown ? SizePresets.LabelFor(_one.Showing) : Strings.rw()));
    }

    private void ShowTrayMenu(int x, int y)
    {
        var licence = _cam.Licence;
        var pro = licence?.ProUnlocked ?? true;
        var locked = SceneExport.LicenceStatusText(licence) == Strings.DP();
        var running = _cam.Live && !locked;
        var events = _cam.Events;
        var feed = _opt.Updates;
        var update = feed?.Available;
        var ready = update != null && _opt.Updates.IsCurrentVersionReady(update);
        var current = _cam.Current;
        var scenes = new[] { current }.Concat(SceneExport.MergeRelatedScenes(current,
            _cam.Library.Recent.Select(id => _cam.Library.FindScene(id)).OfType<SceneDefinition>().ToList(), _cam.Library.All, 5)).ToList();
        var menu = App2.NativeMethods.CreatePopupMenu();
        var eventsMenu = App2.NativeMethods.CreatePopupMenu();
        var scenesMenu = App2.NativeMethods.CreatePopupMenu();
        if (update != null)
        {
            App2.NativeMethods.AppendMenuW(menu, 0, (nuint)MenuUpdate, MenuText(_localizer.Format(ready ? Strings.rx() : Strings.rX(), Strings.BW(), update.Version)));
            App2.NativeMethods.AppendMenuW(menu, MF_SEPARATOR, 0, null);
        }
        App2.NativeMethods.AppendMenuW(menu, locked ? MF_GRAYED : 0, (nuint)MenuPause, MenuText(_localizer[running ? Strings.ry() : Strings.rY()]));
        App2.NativeMethods.AppendMenuW(menu, _set.GhostOut ? MF_CHECKED : 0, (nuint)MenuGhost, MenuText(_localizer[Strings.rZ()]));
        App2.NativeMethods.AppendMenuW(menu, _set.IncludeOthers ? MF_CHECKED : 0, (nuint)MenuOthers, MenuText(_localizer[Strings.rz()]));
        var views = ResolveViews().Views;
        var quiet = _gate.IsActive(Environment.TickCount64);
        for (var i = 0; i < events.Count; i++)
        {
            var (label, on, disabled) = SceneExport.EventButtonState(_cam.Current, _lang, events[i], views[i], quiet);
            App2.NativeMethods.AppendMenuW(eventsMenu, (on ? MF_CHECKED : 0) | (disabled ? MF_GRAYED : 0), (nuint)(MenuEvent + i), MenuText(label));
        }
        App2.NativeMethods.AppendMenuW(menu, MF_POPUP | (pro && running && events.Count > 0 ? 0 : MF_GRAYED), (nuint)eventsMenu, MenuText(_localizer[Strings.SA()]));
        for (var i = 0; i < scenes.Count; i++)
            App2.NativeMethods.AppendMenuW(scenesMenu, i == 0 ? MF_CHECKED : 0, (nuint)(MenuScene + i), MenuText(_localizer.Translate(scenes[i])));
        App2.NativeMethods.AppendMenuW(scenesMenu, MF_SEPARATOR, 0, null);
        App2.NativeMethods.AppendMenuW(scenesMenu, 0, (nuint)MenuAll, MenuText(_localizer[Strings.Sa()]));
        App2.NativeMethods.AppendMenuW(menu, MF_POPUP | (locked ? MF_GRAYED : 0), (nuint)scenesMenu, MenuText(_localizer[Strings.SB()]));
        App2.NativeMethods.AppendMenuW(menu, MF_SEPARATOR, 0, null);
        App2.NativeMethods.AppendMenuW(menu, 0, (nuint)MenuOpen, MenuText(_localizer[Strings.Sb()]));
        foreach (var (size, key) in new[] { (PresentationSize.Small, Strings.SC()), (PresentationSize.Medium, Strings.Sc()), (PresentationSize.Full, Strings.SD()) })
            App2.NativeMethods.AppendMenuW(menu, (_one.Showing == size ? MF_CHECKED : 0) | (size == default && !pro ? MF_GRAYED : 0), (nuint)(MenuSize + (int)size), MenuText(_localizer[key]));
        App2.NativeMethods.AppendMenuW(menu, _set.KeepOnTop ? MF_CHECKED : 0, (nuint)MenuKeepOnTop, MenuText(_localizer[Strings.eN()]));
        App2.NativeMethods.AppendMenuW(menu, MF_SEPARATOR, 0, null);
        App2.NativeMethods.AppendMenuW(menu, 0, (nuint)MenuQuit, MenuText(_localizer[Strings.Sd()]));
        App2.NativeMethods.SetForegroundWindow(_hwnd);
        ConsoleLogger.WriteTimestamped($"{Strings.SE()}{x}{Strings.Cu()}{y}");
        var picked = App2.NativeMethods.TrackPopupMenuEx(menu, 0x128u, x, y, _hwnd, 0);
        App.NativeMethods.PostMessageW(_hwnd, 0, 0, 0);
        App2.NativeMethods.DestroyMenu(menu);
        ConsoleLogger.WriteTimestamped($"{Strings.Se()}{picked}");

        if (picked >= MenuScene && picked - MenuScene < scenes.Count)
        {
            if (picked > MenuScene) ExecuteCommand(Strings.Dv(), scenes[picked - MenuScene].Id, Strings.SF());
        }
        else if (picked >= MenuEvent)
        {
            if (picked - MenuEvent < events.Count) ExecuteCommand(Strings.dX(), events[picked - MenuEvent].Id, Strings.SF());
        }
        else if (picked >= MenuSize)
        {
            if (picked < MenuSize + 3) ExecuteCommand(Strings.dw(), SizePresets.LabelFor((PresentationSize)(picked - MenuSize)), Strings.SF());
        }
        else
        {
            switch (picked)
            {
                case MenuOpen:
                    _one.Refresh();
                    break;
                case MenuQuit:
                    _cam.Resume();
                    break;
                case MenuUpdate:
                    if (update == null) break;
                    if (ready) Task.Run(() => ConsoleLogger.WriteTimestamped($"{Strings.bP()}{feed.GetStatus()}"));
                    else OpenUrl(update.Url);
                    break;
                case MenuAll:
                    ExecuteCommand(Strings.Eb(), Strings.g(), Strings.SF());
                    break;
                case MenuPause:
                    ExecuteCommand(running ? Strings.EA() : Strings.dy(), Strings.g(), Strings.SF());
                    break;
                case MenuGhost:
                    ExecuteCommand(Strings.Ea(), _set.GhostOut ? Strings.DU() : Strings.Cl(), Strings.SF());
                    break;
                case MenuKeepOnTop:
                    ExecuteCommand(Strings.dS(), _set.KeepOnTop ? Strings.DU() : Strings.Cl(), Strings.SF());
                    break;
                case MenuOthers:
                    ExecuteCommand(Strings.Ei(), _set.IncludeOthers ? Strings.DU() : Strings.Cl(), Strings.SF());
                    break;
            }
        }
    }

    private static string MenuText(string text) => text.Replace(Strings.BT(), Strings.CM());

    public static bool HasLogPrefix(string line) => line.StartsWith(Strings.rC());

    public async Task<string> RunCommandLineAsync(string line)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var verb = parts.Length > 1 ? parts[1] : Strings.g();
        var rest = parts.Length > 2 ? parts[2] : Strings.g();

        if (verb == Strings.WI())
        {
            _one.Refresh();
            return string.Concat(Strings.WO(), SizePresets.LabelFor(_one.Showing));
        }
        if (verb == Strings.CQ())
        {
            _one.Settle();
            return Strings.rI();
        }
        if (verb == Strings.CL())
        {
            _toggledAt = 0;
            ToggleWindow(rest == Strings.EB());
            return _one.Shown ? string.Concat(Strings.WP(), SizePresets.LabelFor(_one.Showing)) : Strings.Wo();
        }
        if (verb == Strings.qP())
        {
            return $"{Strings.Wp()}{SizePresets.LabelFor(_one.Last)}{Strings.WQ()}{(_one.Shown ? SizePresets.LabelFor(_one.Showing) : Strings.FS())}{Strings.Wq()}{_float?.IsShown ?? false}{Strings.WR()}{_wins.TryGetValue(Strings.Cj(), out var main) && main.IsShown}{Strings.Wr()}{_pin?.IsShown ?? false}";
        }
        if (verb == Strings.Ds())
        {
            var events = _cam.Events;
            var views = ResolveViews().Views;
            var rows = new List<string>();
            for (var i = 0; i < events.Count && i < views.Count; i++)
            {
                var view = views[i];
                var span = view.LineStartMs is { } start && view.LineEndMs is { } end ? (end - start).ToString() : Strings.FS();
                rows.Add($"{view.Id}{Strings.ar()}{view.Name}{Strings.WS()}{view.Label}{Strings.Ws()}{SceneExport.EventButtonState(_cam.Current, _lang, events[i], view, false).Item1}{Strings.WT()}{span}");
            }
            return rows.Count > 0 ? string.Join(Strings.IA(), rows) : Strings.Wt();
        }
        if (verb == Strings.dH())
        {
            var cmd = rest.Split(' ', 2);
            var arg = cmd.Length > 1 ? cmd[1] : Strings.g();
            if (cmd[0] == Strings.dw() && arg == Strings.Wo()) return ExecuteCommand(Strings.Ef(), Strings.g(), Strings.WU());
            if (cmd[0] == Strings.dw() && arg == Strings.Wu()) arg = Strings.cQ();
            return ExecuteCommand(cmd[0], arg, Strings.WU());
        }
        if (verb == Strings.rE())
        {
            if (rest == Strings.qP())
            {
                var pinned = App2.Tray.Keeps(Exe);
                return $"{Strings.WV()}{Exe}{Strings.Wv()}{pinned?.ToString() ?? Strings.FS()}{Strings.WW()}{_set.PinDone}";
            }
            if (rest == Strings.Ww())
            {
                MaybeShowPin(true);
                return Strings.WX();
            }
            if (rest == Strings.Ef())
            {
                HidePin(Strings.WU());
                return Strings.Wx();
            }
            return Strings.WY();
        }
        if (verb == Strings.Wi())
        {
            return await CaptureWindowsAsync(rest);
        }
        if (verb == Strings.dF())
        {
            var opt = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            return opt.Length == 3
                ? SetSceneOption(opt[0], opt[1], opt[2]) ?? string.Concat(Strings.Wy(), opt[0], Strings.ab(), opt[1])
                : Strings.WZ();
        }
        if (verb == Strings.DS())
        {
            if (rest != Strings.Cl() && rest != Strings.DU()) return Strings.Wz();
            SetCalmMode(rest == Strings.Cl());
            return string.Concat(Strings.ji(), rest);
        }
        if (verb == Strings.dG())
        {
            if (rest != Strings.Cl() && rest != Strings.DU()) return Strings.wA();
            ApplyLicenceChoice(rest == Strings.Cl());
            return string.Concat(Strings.wa(), rest);
        }
        if (verb == Strings.lH())
        {
            return CaptureScreen(rest, WorkArea());
        }
        if (verb == Strings.WL())
        {
            ShowBackdrop(rest == Strings.Cl());
            return string.Concat(Strings.wB(), rest);
        }
        if (verb == Strings.Wj())
        {
            return await MeasureRevealAsync(int.TryParse(rest, out var rounds) ? rounds : 50);
        }
        if (verb == Strings.WK())
        {
            return await ReportMemoryAsync();
        }
        if (verb == Strings.WJ())
        {
            var lines = new List<string>();
            foreach (var w in _wins.Values.Where(v => v.IsShown)) lines.Add(w.DescribeState(w.Page));
            if (_float is { IsShown: true }) lines.Add(_float.BuildDiagnostics(SizePresets.LabelFor(_one.Showing)));
            if (_pin is { IsShown: true }) lines.Add(_pin.BuildDiagnostics(Strings.rE()));
            return lines.Count == 0 ? Strings.wC() : string.Join(Strings.wb(), lines);
        }
        if (verb == Strings.dg())
        {
            var page = rest.Split(' ', 2);
            if (page[0] != Strings.Cj() && page[0] != Strings.CK() && page[0] != Strings.Cq()) return Strings.wc();
            if (page[0] == Strings.Cj())
            {
                _one.Choose(PresentationSize.Full);
                return Strings.wD();
            }
            await OpenPageAsync(page[0], page.Length > 1 ? page[1] : null);
            return string.Concat(Strings.WO(), page[0]);
        }
        if (verb == Strings.Wl())
        {
            foreach (var w in _wins.Values) w.Hide();
            _one.Raise(PresentationSize.Full);
            return Strings.rI();
        }
        return Strings.we();
    }

    private async Task<string> CaptureWindowsAsync(string prefix)
    {
        var shots = new List<string>();
        var pad = 28d * (App2.NativeMethods.GetDpiForWindow(_hwnd) / 96d);
        foreach (var w in _wins.Values.Where(v => v.IsShown))
        {
            shots.Add(CaptureScreen(prefix + Strings.gL() + w.Page + Strings.Jr(), Inflate(w.GetWindowRect(), pad)));
            await w.CapturePreviewAsync(prefix + Strings.gL() + w.Page + Strings.wI());
        }
        if (_float is { IsShown: true })
        {
            var label = SizePresets.LabelFor(_one.Showing);
            shots.Add(CaptureScreen(prefix + Strings.gL() + label + Strings.Jr(), Inflate(_float.GetWindowRect(), 0d)));
            await _float.SavePreviewAsync(prefix + Strings.gL() + label + Strings.wI());
        }
        if (_pin is { IsShown: true })
        {
            shots.Add(CaptureScreen(prefix + Strings.wi(), Inflate(_pin.GetWindowRect(), 0d)));
            await _pin.SavePreviewAsync(prefix + Strings.wJ());
        }
        return shots.Count == 0 ? Strings.wC() : string.Join(Strings.Gl(), shots);
    }

    private static App.NativeMethods.Rect Inflate(App.NativeMethods.Rect r, double by) => new()
    {
        left = r.left - (int)by,
        top = r.top - (int)by,
        right = r.right + (int)by,
        bottom = r.bottom + (int)by
    };

    private static App.NativeMethods.Rect WorkArea() => App2.NativeMethods.GetMonitorWorkArea(0, 0).Item2;

    private static string CaptureScreen(string path, App.NativeMethods.Rect rect)
    {
        try
        {
            var width = rect.right - rect.left;
            var height = rect.bottom - rect.top;
            using var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(rect.left, rect.top, 0, 0, new System.Drawing.Size(width, height));
            bmp.Save(path, ImageFormat.Png);
            return $"{Path.GetFileName(path)}{Strings.j()}{width}{Strings.Cr()}{height}";
        }
        catch (Exception e)
        {
            return Strings.Sf() + e.Message;
        }
    }

    private void ShowBackdrop(bool on)
    {
        if (!on)
        {
            if (_backdrop != 0)
            {
                App.NativeMethods.DestroyWindow(_backdrop);
                _backdrop = 0;
            }
            return;
        }
        if (_backdrop != 0) return;
        var cls = new App.NativeMethods.WindowClass
        {
            cbSize = (uint)Marshal.SizeOf<App.NativeMethods.WindowClass>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_backProc),
            hInstance = App.NativeMethods.GetModuleHandleW(null),
            lpszClassName = Strings.SG(),
            hbrBackground = CreateSolidBrush(_dark ? 0x302420u : 0xE8DCCFu)
        };
        // Only the first registration takes its brush; a later one fails and frees the brush it made.
        if (App.NativeMethods.RegisterClassExW(ref cls) == 0) DeleteObject(cls.hbrBackground);
        var area = App2.NativeMethods.GetMonitorWorkArea(0, 0).Item1;
        _backdrop = App.NativeMethods.CreateWindowExW(0x08000088u, Strings.SG(), Strings.g(), 0x80000000u, area.left, area.top, area.right - area.left, area.bottom - area.top, 0, 0, cls.hInstance, 0);
        App.NativeMethods.ShowWindow(_backdrop, App.NativeMethods.SW_SHOWNOACTIVATE);
        if (_pin != null) App.NativeMethods.SetWindowPos(_pin.Hwnd, App2.NativeMethods.HWND_TOPMOST, 0, 0, 0, 0, 0x13u);
        if (_float != null) App.NativeMethods.SetWindowPos(_float.Hwnd, App2.NativeMethods.HWND_TOPMOST, 0, 0, 0, 0, 0x13u);
    }

    private async Task<string> MeasureRevealAsync(int count)
    {
        long at = 0;
        var times = new List<double>();
        void RecordSample()
        {
            if (at != 0)
            {
                times.Add(Stopwatch.GetElapsedTime(at).TotalMilliseconds);
                at = 0;
            }
        }

        var before = await ReportMemoryAsync();
        _one.Settle();
        for (var round = 0; round < count; round++)
        {
            if (_float != null)
            {
                _float.Revealed -= RecordSample;
                _float.Revealed += RecordSample;
            }
            if (_wins.TryGetValue(Strings.Cj(), out var main))
            {
                main.Revealed -= RecordSample;
                main.Revealed += RecordSample;
            }
            at = Stopwatch.GetTimestamp();
            _one.Refresh();
            for (var wait = 0; wait < 100 && at != 0; wait++)
                await Task.Delay(10);
            await Task.Delay(250);
            _one.Settle();
            await Task.Delay(150);
        }
        if (_float != null) _float.Revealed -= RecordSample;
        if (_wins.TryGetValue(Strings.Cj(), out var last)) last.Revealed -= RecordSample;
        var after = await ReportMemoryAsync();
        times.Sort();
        var stats = times.Count != 0
            ? $"{Strings.vW()}{times[times.Count / 2].ToString(Strings.Cn())}{Strings.vw()}{times[(int)(times.Count * 0.95)].ToString(Strings.Cn())}{Strings.vX()}{times[times.Count - 1].ToString(Strings.Cn())}{Strings.CO()}"
            : Strings.FS();
        return $"{Strings.vx()}{count}{Strings.PH()}{SizePresets.LabelFor(_one.Showing)}{Strings.vY()}{stats}{Strings.vy()}{before}{Strings.vZ()}{after}";
    }

    /// <summary>
    /// This process's working set, the WebView2 processes that show local
    /// pages, and all other WebView2 processes, for the status row.
    /// </summary>
    public async Task<string> ReportMemoryAsync()
    {
        using var me = Process.GetCurrentProcess();
        me.Refresh();
        long ws = 0; int n = 0; long other = 0;
        try
        {
            foreach (var p in await _env.GetProcessExtendedInfosAsync())
            {
                var bw = 0L;
                try { using var bp = Process.GetProcessById(p.ProcessInfo.ProcessId); bw = bp.WorkingSet64; }
                catch { /* a process that already went away */ }
                if (p.AssociatedFrameInfos.Any(f => f.Source.StartsWith(Strings.SV())))
                { ws += bw; n++; }
                else
                    other += bw;
            }
        }
        catch (Exception r) { return Strings.WE() + r.Message; }
        return $"{Strings.We()}{me.WorkingSet64 / 1048576}{Strings.WF()}{ws / 1048576}{Strings.Wf()}{n}{Strings.WG()}{other / 1048576}{Strings.PA()}";
    }

    public void Dispose()
    {
        _tray?.Dispose();
        if (_hwnd != 0) App2.NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
        ShowBackdrop(false);
        Current = null;
    }

    private void OnEventRefused(string id)
    {
        _states.Release(id);
        _gate.Reset();
        PushState();
    }

    private void OnUpdatesChanged() => _cam.RunOnUiThread(() => PushState());

    private LicenseState CurrentLicence() => _cam.Licence ?? LicenseState.FromEdition(2);

    private void SaveSize(PresentationSize size)
    {
        _set.Size = size;
        _set.Save(_settingsFile);
    }

    private void OnFloatMessage(string json) => HandleMessage(Strings.rr(), json);

    private void SavePanelPosition(int x, int y)
    {
        _set.PanelX = x;
        _set.PanelY = y;
        _set.Save(_settingsFile);
    }

    private void OnFloatRevealed()
    {
        if (_focusOnShow)
        {
            _focusOnShow = false;
            FocusFloat();
        }
    }

    private void OnPinMessage(string json) => HandleMessage(Strings.rE(), json);
}
