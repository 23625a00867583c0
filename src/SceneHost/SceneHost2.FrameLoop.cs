using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using App;
using App2;
using NativeMethods = App.NativeMethods;
using Catalog;
using Licensing;
using Resources;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
    // ---------- frame loop ----------
    /// <summary>
    /// Extension lookups here and in Mime ignore case.
    /// </summary>
    private static readonly HashSet<string> DocumentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Strings.Extension10(), Strings.DocumentExtension1(), Strings.DocumentExtension2(),
        Strings.DocumentExtension3(), Strings.DocumentExtension4(), Strings.DocumentExtension5(),
    };

    internal static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [Strings.Extension01()] = Strings.MimeType01(),
        [Strings.Extension02()] = Strings.MimeType01(),
        [Strings.Extension03()] = Strings.MimeType02(),
        [Strings.Extension04()] = Strings.MimeType03(),
        [Strings.Extension05()] = Strings.MimeType04(),
        [Strings.Extension06()] = Strings.MimeType05(),
        [Strings.Extension07()] = Strings.MimeType05(),
        [Strings.Extension08()] = Strings.MimeType06(),
        [Strings.Extension09()] = Strings.MimeType07(),
        [Strings.Extension10()] = Strings.MimeType08(),
        [Strings.Extension11()] = Strings.MimeType09(),
        [Strings.Extension12()] = Strings.MimeType10(),
        [Strings.Extension13()] = Strings.MimeType11(),
        [Strings.Extension14()] = Strings.MimeType12(),
        [Strings.Extension15()] = Strings.MimeType13(),
        [Strings.Extension16()] = Strings.MimeType14(),
        [Strings.Extension17()] = Strings.MimeType15(),
        [Strings.Extension18()] = Strings.MimeType16(),
        [Strings.Extension19()] = Strings.MimeType17(),
        [Strings.Extension20()] = Strings.MimeType18(),
        [Strings.Extension21()] = Strings.MimeType19(),
        [Strings.Extension22()] = Strings.MimeType20(),
        [Strings.Extension23()] = Strings.MimeType21(),
    };

    private static readonly Task<string> Loads = Task.FromResult(Strings.LoadedResult());

    private static readonly bool SceneStats = Environment.GetEnvironmentVariable(Strings.SceneStatsVariable()) == Strings.EnabledValue();

    private unsafe void RunCaptureLoop()
    {
        FineFlag boost = default;
        boost.fine = false;
        ApplyMmBoost(true, ref boost);
        uint taskIndex = 0u;
        // Register the capture thread with MMCSS. Priority 1 is AVRT_PRIORITY_HIGH. Failure is
        // only logged, and the loop runs at normal scheduling.
        IntPtr task = AvSetMmThreadCharacteristicsW(Strings.MmcssTaskName(), ref taskIndex);
        if (task != IntPtr.Zero)
            AvSetMmThreadPriority(task, 1);
        // GetLastWin32Error is meaningful here only because the import sets SetLastError.
        Console.WriteLine(task == IntPtr.Zero
            ? Strings.MmcssFailed() + Marshal.GetLastWin32Error() + Strings.MmcssFailedSuffix()
            : Strings.MmcssEnabled());

        Stopwatch clock = Stopwatch.StartNew();
        Process self = Process.GetCurrentProcess();
        TimeSpan cpuAtWindow = self.TotalProcessorTime;
        FrameSource? source = null;
        bool locked = false;
        bool paused = false;
        VeilRenderer veil = new VeilRenderer(SourceOrigin.Genuine);
        Task<SourceOrigin>? verify = null;
        double nextFrameAt = 0d, nextOpenAt = 0d, lastTickAt = 0d, maxGap = 0d, windowStart = 0d;
        bool gapAfterStats = false;
        long framesInWindow = 0L, capturedAtWindow = 0L, totalFrames = 0L;
        Console.WriteLine(Strings.CaptureLoopStarted());

        while (!_stop)
        {
            double now = clock.Elapsed.TotalMilliseconds;
            if (source == null && !options.NoCamera)
            {
                if (now >= nextOpenAt)
                {
                    // Retry opening every 250 ms. A failure with a message backs off to 5 s and is
                    // logged, while a silent failure keeps the 250 ms pace.
                    nextOpenAt = now + 250d;
                    bool lockedNow = _locked;
                    // The locked state is sampled once, so the card passed in and the locked flag
                    // recorded below always agree.
                    source = FrameSource.Open(out string error, lockedNow, lockedNow ? LockedCard() : null);
                    if (source == null && error != Strings.Empty())
                    {
                        Console.WriteLine(Strings.CameraOpenFailed() + error);
                        LogWriter.Write(Strings.CameraOpenFailed() + error);
                        nextOpenAt = now + 5000d;
                    }
                    if (source != null)
                    {
                        locked = lockedNow;
                        _frames = source;
                        source.Lang = FrameSource.ParseLanguage(options.UiOptions.Lang);
                        // Verification starts only once a source exists. Its result is picked up
                        // on a later frame tick.
                        verify = Task.Run<SourceOrigin>(SignatureVerifier.VerifyAll);
                        Console.WriteLine(DateTime.Now.ToString(Strings.TimeFormat()) + Strings.CameraOpened());
                        // Restart pacing and the stats window from the moment of opening, so time
                        // spent without a camera doesn't count as gaps or a burst.
                        nextFrameAt = now;
                        windowStart = now;
                        framesInWindow = 0L;
                        maxGap = 0d;
                        lastTickAt = now;
                        cpuAtWindow = self.TotalProcessorTime;
                        lock (_bufLock)
                        {
                            capturedAtWindow = _captured;
                        }
                        ApplyMmBoost(true, ref boost);
                    }
                }
                // Drop the boost only while no source is open. A successful open re-applied it
                // above.
                if (source == null)
                    ApplyMmBoost(false, ref boost);
                Thread.Sleep(20);
                continue;
            }

            if (source != null && _locked != locked)
            {
                locked = _locked;
                source.SetLocked(locked, locked ? LockedCard() : null);
                ConsoleLogger.WriteTimestamped(Strings.CameraStatePrefix() + (locked ? Strings.CameraLocked() : Strings.CameraLive()));
            }
            if (source != null && locked)
            {
                // Reset paused so that after unlocking, a still-paused UI calls SetPaused again on
                // the source.
                paused = false;
                Thread.Sleep(50);
                continue;
            }

            if (source != null && options.Ui)
            {
                bool haveFrame;
                lock (_bufLock)
                {
                    haveFrame = _haveFrame;
                }
                // In UI mode, hold output when the scene isn't live or no frame has been produced
                // yet.
                bool pause = !_live || !haveFrame;
                if (pause != paused)
                {
                    paused = pause;
                    source.SetPaused(pause);
                    ApplyMmBoost(!pause, ref boost);
                    ConsoleLogger.WriteTimestamped(Strings.CameraStatePrefix() + (pause ? Strings.CameraPaused() : Strings.CameraLive()));
                    // On resume, restart pacing and stats, for the same reason as after opening.
                    if (!pause)
                    {
                        nextFrameAt = now;
                        lastTickAt = now;
                        framesInWindow = 0L;
                        maxGap = 0d;
                        windowStart = now;
                        cpuAtWindow = self.TotalProcessorTime;
                        lock (_bufLock) capturedAtWindow = _captured;
                    }
                }
                if (pause)
                {
                    Thread.Sleep(20);
                    continue;
                }
            }

            if (_stallMs > 0)
            {
                // A stall is consumed once: the request is cleared before sleeping, so it runs a
                // single time.
                int stall = _stallMs;
                _stallMs = 0;
                Console.WriteLine(DateTime.Now.ToString(Strings.TimeFormat()) + Strings.StallPrefix() + stall + Strings.StallSuffix());
                Thread.Sleep(stall);
            }
            else if (now < nextFrameAt)
            {
                double wait = nextFrameAt - now;
                // Sleep to about 1 ms short of the deadline and spin for the last stretch, because
                // Thread.Sleep can overshoot by a timer tick.
                if (wait > 2d)
                    Thread.Sleep((int)(wait - 1d));
                else
                    Thread.SpinWait(200);
            }
            else
            {
                // The first gap after opening or resuming is skipped because framesInWindow is 0
                // there, but the gap that spans a stats report is still counted through
                // gapAfterStats.
                if (framesInWindow > 0L || gapAfterStats)
                    maxGap = Math.Max(maxGap, now - lastTickAt);
                gapAfterStats = false;
                lastTickAt = now;
                // Advance from the previous deadline rather than from now, so 30 fps holds on
                // average (about 33.33 ms per frame) and a late tick doesn't shift every later
                // one.
                nextFrameAt += 1000d / 30;
                // If the loop is more than 100 ms behind, for example after a stall, resynchronise
                // instead of presenting a burst of catch-up frames.
                if (nextFrameAt < now - 100d)
                    nextFrameAt = now + 1000d / 30;

                if (verify != null && verify.IsCompleted)
                {
                    // A faulted or cancelled verification is treated as Unknown rather than
                    // rethrown, so the loop keeps running.
                    SourceOrigin origin = verify.IsCompletedSuccessfully ? verify.Result : SourceOrigin.Unknown;
                    veil = new VeilRenderer(origin);
                    verify = null;
                    if (origin == SourceOrigin.Foreign)
                    {
                        Volatile.Write(ref _foreign, 1);
                        QueueUiAction(StartVeilPoll);
                    }
                }

                bool veilOk = IsWithinWindow(Volatile.Read(ref _veilOkAt), Environment.TickCount64);
                if (Volatile.Read(ref _foreign) == 1)
                {
                    // _veilLogged holds 1 (lifted) or 2 (shown), so only transitions are logged,
                    // not every frame.
                    int logged = veilOk ? 1 : 2;
                    if (logged != _veilLogged)
                    {
                        _veilLogged = logged;
                        ConsoleLogger.WriteTimestamped(veilOk ? Strings.VeilLifted() : Strings.VeilShown());
                    }
                }

                bool hadFrame;
                lock (_bufLock)
                {
                    hadFrame = _haveFrame;
                    if (hadFrame && source != null)
                    {
                        // Copy under _bufLock so the front buffer can't be replaced mid-copy. The
                        // copy assumes both the veiled frame and the camera buffer hold at least
                        // 1382400 bytes.
                        fixed (byte* frame = veil.ApplyVeil(_front, veilOk))
                        {
                            Buffer.MemoryCopy(frame, (void*)source.GetBuffer(), 1382400L, 1382400L);
                        }
                    }
                }
                if (hadFrame)
                {
                    // Present runs outside the lock so a slow present doesn't block producers of
                    // _front. With NoCamera set, source is null and frames are still paced and
                    // counted but not presented.
                    source?.Present();
                    totalFrames++;
                    framesInWindow++;
                }

                if (now - windowStart >= 5000d)
                {
                    self.Refresh();
                    // CPU percentage is process CPU time over wall time. It can exceed 100 on
                    // several cores, e.g. 7500 ms over a 5000 ms window reads 150.
                    double cpuMs = (self.TotalProcessorTime - cpuAtWindow).TotalMilliseconds;
                    double span = now - windowStart;
                    long captured, converted;
                    double convertSum, convertMax;
                    // Snapshot and reset the conversion counters in one lock so a conversion can't
                    // land between the read and the reset.
                    lock (_bufLock)
                    {
                        captured = _captured;
                        converted = _convertedFrames;
                        convertSum = _convMsSum;
                        convertMax = _convMsMax;
                        _convMsSum = 0d;
                        _convMsMax = 0d;
                        _convertedFrames = 0L;
                    }
                    string web = ConsoleAttach.OutputGoesSomewhere ? FormatWebCpuStats(span) : Strings.Empty();
                    // Example: 150 frames over a 5000 ms window gives 30 fps.
                    _fps = (int)Math.Round(framesInWindow * 1000d / span);
                    if (ConsoleAttach.OutputGoesSomewhere)
                    {
                        Console.WriteLine(DateTime.Now.ToString(Strings.TimeFormat())
                            + Strings.StatsFrames() + totalFrames
                            + Strings.StatsFps() + (framesInWindow * 1000d / span).ToString(Strings.NumberFormatFine())
                            + Strings.StatsMaxGap() + maxGap.ToString(Strings.NumberFormatCoarse())
                            + Strings.StatsCaptureRate() + ((captured - capturedAtWindow) * 1000d / span).ToString(Strings.NumberFormatCoarse())
                            + Strings.StatsConvertAverage() + (converted > 0L ? convertSum / converted : 0d).ToString(Strings.NumberFormatFine())
                            + Strings.StatsConvertMax() + convertMax.ToString(Strings.NumberFormatCoarse())
                            + Strings.StatsState() + _state
                            + Strings.StatsCpu() + (cpuMs / span * 100d).ToString(Strings.NumberFormatCoarse())
                            + Strings.StatsWeb() + web
                            + Strings.StatsMemory() + self.WorkingSet64 / 1048576L
                            + Strings.MegabyteSuffix());
                    }
                    capturedAtWindow = captured;
                    windowStart = now;
                    framesInWindow = 0L;
                    maxGap = 0d;
                    // The CPU baseline is taken after the report is written, so the time spent
                    // formatting it is not charged to the next window.
                    cpuAtWindow = self.TotalProcessorTime;
                    gapAfterStats = true;
                }
            }
        }
        // Clear the shared reference before disposing, so other readers stop reaching the source
        // first.
        _frames = null;
        source?.Dispose();
        ApplyMmBoost(false, ref boost);
    }

    // ---------- stats ----------
    private string FormatWebCpuStats(double span)
    {
        try
        {
            TimeSpan cpu = TimeSpan.Zero;
            long memory = 0L;
            int count = 0;
            foreach (Process process in Process.GetProcessesByName(Strings.WebViewProcessName()))
            {
                using (process)
                {
                    try
                    {
                        // Skip WebView2 processes started before this instance; they belong to
                        // something else.
                        if (process.StartTime < _started)
                            continue;
                        TimeSpan total = process.TotalProcessorTime;
                        // Per-process CPU is measured as a delta since the last report. A process
                        // seen for the first time contributes its whole lifetime CPU, since
                        // previous defaults to zero.
                        webCpuTimes.TryGetValue(process.Id, out TimeSpan previous);
                        cpu += total - previous;
                        webCpuTimes[process.Id] = total;
                        memory += process.WorkingSet64;
                        count++;
                    }
                    catch
                    {
                    }
                }
            }
            return Strings.WebCpuPrefix() + (cpu.TotalMilliseconds / span * 100d).ToString(Strings.NumberFormatCoarse())
                + Strings.WebCpuProcesses() + count
                + Strings.WebCpuMemory() + memory / 1048576L
                + Strings.MegabyteSuffix();
        }
        catch (Exception ex)
        {
            return Strings.WebCpuFailed() + ex.GetType().Name;
        }
    }

    // ---------- control file (the only way to interact while chrome is hidden) ----------
    private void ProcessControlCommand()
    {
        if (options.ControlFile == null)
            return;
        string command;
        try
        {
            // A missing file and an empty or whitespace-only file both mean no command.
            command = File.Exists(options.ControlFile) ? File.ReadAllText(options.ControlFile).Trim() : Strings.Empty();
        }
        catch
        {
            return;
        }
        if (command == Strings.Empty())
            return;
        try
        {
            // The file is deleted before dispatch so a command is not run again on the next poll.
            // A failed delete is ignored.
            File.Delete(options.ControlFile);
        }
        catch
        {
        }
        ConsoleLogger.WriteTimestamped(Strings.ControlCommandPrefix() + LicenseRouter.MapCommand(command));
        // Dispatch order matters: licence commands, then line commands, then log-prefixed
        // commands, and only then the fixed command words.
        if (options.Licence != null && LicenseRouter.IsLicenseCommand(command))
        {
            AwaitLoadAsync(ExecuteCommandAsync(command));
            return;
        }
        if (LineClassifier.IsLineCommand(command))
        {
            AwaitLoadAsync(RunSceneLineAsync(command));
            return;
        }
        if (uiHost != null && TrayHost.HasLogPrefix(command))
        {
            _ = RunDeckCommandAsync(command);
            return;
        }

        if (command == Strings.CommandStatus())
        {
            // Status prints nothing when no licence is configured.
            if (options.Licence == null)
                return;
            string pending = options.Licence.Pending is LicenseState next
                ? Strings.PendingPrefix() + next + Strings.ClosingSuffix()
                : Strings.Empty();
            Console.WriteLine(Strings.LicenceStatusPrefix() + options.Licence.State + pending
                + Strings.FpsLabel() + _frames?.GetRate()?.ToString(Strings.NumberFormatCoarse())
                + Strings.LineSuffix());
            return;
        }
        if (command == Strings.CommandReopen())
        {
            ReopenSceneAsync();
            return;
        }
        if (command == Strings.CommandNormal())
        {
            ShowWindow();
            NativeMethods.ShowWindow(windowHandle, NativeMethods.SW_RESTORE);
            NativeMethods.SetWindowPos(windowHandle, 0, 100, 60, 0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
            _state = Strings.CommandNormal();
            return;
        }
        if (command == Strings.CommandMinimize())
        {
            NativeMethods.ShowWindow(windowHandle, NativeMethods.SW_SHOWMINNOACTIVE);
            _state = Strings.StateMinimized();
            return;
        }
        if (command == Strings.CommandOffscreen())
        {
            ShowWindow();
            NativeMethods.ShowWindow(windowHandle, NativeMethods.SW_RESTORE);
            NativeMethods.SetWindowPos(windowHandle, 0, -3000, 0, 0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
            _state = Strings.CommandOffscreen();
            return;
        }
        if (command == Strings.CommandCloak())
        {
            // 1 cloaks the window through DWM while it stays shown; ShowWindow passes 0 to
            // uncloak.
            SetWindowState(1);
            _state = Strings.StateCloaked();
            return;
        }
        if (command == Strings.CommandReload())
        {
            compositionController.CoreWebView2.Reload();
            return;
        }
        if (command == Strings.CommandQuit())
        {
            ExitApp();
            return;
        }
        if (command == Strings.CommandIgnored())
            return;

        // The offset 6 must equal the length of the stall prefix. The value is clamped to 0–10000
        // ms and applied by the capture loop on its next pass.
        if (command.StartsWith(Strings.CommandStallPrefix()) && int.TryParse(command.Substring(6), out int stall))
        {
            _stallMs = Math.Clamp(stall, 0, 10000);
            return;
        }
        if (command == Strings.CommandScript1())
        {
            _ = compositionController.CoreWebView2.ExecuteScriptAsync(Strings.Script1());
            return;
        }
        if (command == Strings.CommandScript2())
        {
            _ = compositionController.CoreWebView2.ExecuteScriptAsync(Strings.Script2());
            return;
        }
        if (command == Strings.CommandScript3())
        {
            _ = compositionController.CoreWebView2.ExecuteScriptAsync(Strings.Script3());
            return;
        }
        if (command == Strings.CommandScript4())
        {
            _ = compositionController.CoreWebView2.ExecuteScriptAsync(Strings.Script4());
            return;
        }
        // Only a parsed integer is spliced into the script, so text after the prefix never reaches
        // the page verbatim. The offset 13 must equal the prefix length.
        if (command.StartsWith(Strings.CommandValuePrefix()) && int.TryParse(command.Substring(13), out int value))
        {
            _ = compositionController.CoreWebView2.ExecuteScriptAsync(Strings.ValueScriptPrefix() + value + Strings.ClosingSuffix());
            return;
        }
        if (command.StartsWith(Strings.CommandPathPrefix()))
            NavigateToPathAsync(command.Substring(5).Trim());
    }

    private void SetWindowState(int cloak)
    {
        // The attribute value is passed as a 4-byte int.
        NativeMethods.DwmSetWindowAttribute(windowHandle, 13, ref cloak, 4);
    }

    private void ShowWindow()
    {
        SetWindowState(0);
    }

    // ---------- scene loading ----------
    private void AwaitLoadAsync(Task task)
    {
        if (task.IsFaulted)
        {
            Exception error = task.Exception.GetBaseException();
            Console.WriteLine(Strings.LoadFailed() + error?.ToString());
            LogWriter.Write(Strings.LoadFailedLog() + error.GetType().Name + Strings.Separator() + error.Message);
            _boxKey = StartupFailures.GetStartFailureKey(error);
            _boxDetail = StartupFailures.GetStartFailureMessage(error);
            QueueUiAction(DelegateCache.Instance.ExitAfterFailedStart);
        }
    }

    private void OnEventsPollTick(object result)
    {
        var closure = new EventsPollClosure { Owner = this, Result = result };
        QueueUiAction(closure.Poll);
    }

    // ---------- WebView2 handlers ----------
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        _navDone = false;
        gfxScheduler.Reset();
        // Interlocked, because the navigation counter is bumped here and may be read off this
        // thread.
        Interlocked.Increment(ref _navGen);
        _events = new List<EffectDefinition>();
        uiHost?.ResetStates();
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args)
    {
        HandleProcessFailure(args.ProcessFailedKind, args.Reason.ToString());
    }

    private void OnDocumentTitleChanged(object? sender, object? args)
    {
        ConsoleLogger.WriteTimestamped(Strings.TitlePrefix() + compositionController.CoreWebView2.DocumentTitle);
    }

    private void OnLayoutChanged(object? sender)
    {
        QueueUiAction(DelegateCache.Instance.ExitAfterTimedRun);
    }

    private IReadOnlyList<CacheEntry> GetSceneColors()
    {
        return Warm.BeginReplay(GetLicenceStamp);
    }

    private double? GetFrameStats()
    {
        return _frames?.Age();
    }

    private void ApplyLicenceState(LicenseState state)
    {
        var closure = new LicenceAppliedClosure { Owner = this, Site = state };
        QueueUiAction(closure.Apply);
    }

    private void RequestUiRefresh()
    {
        QueueUiAction(RefreshUi);
    }

    private void RefreshUi()
    {
        uiHost?.OnSceneChanged();
    }

    private Task<string> FetchTextAsync(string url)
    {
        return DispatchLineAsync(url);
    }

    private void OnVeilPollTick(object message)
    {
        var closure = new VeilPollClosure { Owner = this, Result = message };
        QueueUiAction(closure.Poll);
    }

    internal static bool HasTrueProperty(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }

    private Task<string> ActivateUiAsync()
    {
        uiHost.Close();
        return Task.FromResult(Strings.UiActivated());
    }

    private void OnCustomRemoved(string url)
    {
        var closure = new CustomRemovedClosure { Owner = this, Url = url };
        QueueUiAction(closure.Activate);
    }

    private string? GetLoadingScene()
    {
        SceneDefinition scene = _loading;
        if (scene is null)
            return null;
        return Lib.GetSceneFolder(scene);
    }

    private void RequestReconcile()
    {
        QueueUiAction(Reconcile);
    }

    private void Reconcile()
    {
        _reconcile = true;
        uiHost?.OnSceneChanged();
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        // An unparsable URI yields an empty origin, which then falls to deny.
        string origin = Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : Strings.Empty();
        // Only camera access is ever granted, and only for an approved origin outside a dev URL
        // scene. Every other permission is denied.
        bool allow = args.PermissionKind == CoreWebView2PermissionKind.Camera && UrlPolicy.IsCameraOrigin(origin) && !_devUrlScene;
        args.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        ConsoleLogger.WriteTimestamped(Strings.PermissionPrefix() + args.PermissionKind + Strings.PermissionOrigin() + origin
            + Strings.Separator() + (allow ? Strings.PermissionAllowed() : Strings.PermissionDenied()));
    }

    private void OnDevToolsEvent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
    {
        LogRequest(args.ParameterObjectAsJson);
    }

    private void OnDomContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs args)
    {
        ReinjectVeil();
    }

    private void OnDomContentLoadedReset(object? sender, CoreWebView2DOMContentLoadedEventArgs args)
    {
        ExecuteMarkScript(null);
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        string url = args.Request.Uri;
        // Locally served requests are answered first and never reach the handler or the block
        // list.
        if (TryServeRequest(args, url))
            return;
        bool handled = false;
        try
        {
            handled = HandleResourceRequest(args, url);
        }
        catch (Exception ex)
        {
            ConsoleLogger.WriteTimestamped(Strings.ResourceFailedPrefix() + Truncate(url, 120) + Strings.Separator()
                + ex.GetType().Name + Strings.DetailSeparator() + ex.Message);
            // A handler exception answers 500 rather than letting the request fall through to the
            // network.
            args.Response = _env.CreateWebResourceResponse(null, 500, Strings.InternalServerError(), Strings.Empty());
            return;
        }
        if (handled)
            return;
        // Allowed URLs get no response set, so WebView2 fetches them normally. Everything else is
        // answered 403 and counted.
        if (IsAllowedUrl(url))
            return;
        _netBlocked++;
        args.Response = _env.CreateWebResourceResponse(null, 403, Strings.Forbidden(), Strings.Empty());
        ConsoleLogger.WriteTimestamped(Strings.ResourceBlockedPrefix() + args.ResourceContext
            + Strings.ResourceBlockedSeparator() + Truncate(url, 200));
    }

    private void OnNavigationBlocked(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Explicitly blocked navigations are cancelled and counted without logging. Only otherwise
        // unallowed ones are logged.
        if (TryBlockNavigation(args.Uri))
        {
            args.Cancel = true;
            _netBlocked++;
            return;
        }
        if (IsAllowedUrl(args.Uri))
            return;
        args.Cancel = true;
        _netBlocked++;
        ConsoleLogger.WriteTimestamped(Strings.NavigationBlockedPrefix() + Truncate(args.Uri, 200));
    }
}
