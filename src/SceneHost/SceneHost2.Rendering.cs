/*
 * Manages a scene host's session: readiness, closing a presentation, switching scenes, tearing
 * down link and custom overlays, and logging page console, exception and request events from JSON.
 * It also runs the capture pipeline. StartMonitors creates a free-threaded capture pool whose
 * FrameArrived handler copies each frame into the shared texture _latest under _lock and signals
 * _frameReady. Loop waits on that signal, reads the texture into the pinned _back buffer, and
 * swaps it with _front under _bufLock. StartMonitors must run before Loop, because Loop uses _conv
 * and _latest. Fatal errors go through Die, which queues a restart on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App;
using App2;
using NativeMethods = App.NativeMethods;
using Catalog;
using Licensing;
using Resources;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{

    /// <summary>
    /// Ready when no licence manager is set. Otherwise the result comes from KeyVerifier.Verify,
    /// which is given the stored-key getter, the trial flag and the timestamped logger.
    /// </summary>
    bool ISessionHost.IsReady()
    {
        LicenseManager licence = options.Licence;
        if (licence != null)
            return KeyVerifier.Verify(licence.GetStoredKeys, licence.IsTrialActive, ConsoleLogger.WriteTimestamped);
        return true;
    }

    /// <summary>
    /// The show, screen and backdrop are cleared even when no presentation page is active. The rest
    /// only runs while _onPresentPage is set.
    /// </summary>
    void ISessionHost.Close()
    {
        _show = null;
        RemoveScreen();
        if (_backdrop != null) _backdrop.IsVisible = false;
        if (compositionController == null || !_onPresentPage) return;
        var wv = compositionController.CoreWebView2;
        // A failure to remove the injected script is ignored, and the id is cleared either way, so
        // a later Close won't try again.
        if (_presentScriptId != null) { try { wv.RemoveScriptToExecuteOnDocumentCreated(_presentScriptId); } catch { } _presentScriptId = null; }
        _onPresentPage = false;
        compositionController.DefaultBackgroundColor = _pageBg;
        _loadedUrl = null; // the blank state is not any scene
        // Only a pending URL equal to Strings.Qf() is dropped. Any other pending navigation is
        // kept.
        if (_pendingUrl == Strings.Qf()) _pendingUrl = null;
        ConsoleLogger.WriteTimestamped(Strings.Qi());
        // Falls back to the scene that was loading when the selected id no longer resolves. It is
        // only requested while live.
        var resumeEntry = Lib.FindScene(Lib.Selected) ?? _loading;
        if (_live && resumeEntry != null) RequestScene(resumeEntry.Id);
    }

    /// <summary>
    /// A failure to detach the visual is swallowed so that Dispose and clearing the field still
    /// happen.
    /// </summary>
    void RemoveScreen()
    {
        if (_screen == null) return;
        try { _content?.Children.Remove(_screen.Visual); } catch (Exception) { }
        _screen.Dispose();
        _screen = null;
    }

    /// <summary>
    /// Each guard returns an already completed task carrying a message string. The guards are
    /// checked in order: controller, dev URL, unknown id (the id is appended), lock, then
    /// presentation page, where only the selection is recorded.
    /// </summary>
    Task<string> RequestScene(string id)
    {
        if (compositionController == null) return Task.FromResult(Strings.ha());
        if (_devUrlScene) return Task.FromResult(Strings.QJ());
        SceneDefinition entry = Lib.FindScene(id);
        if (entry == null) return Task.FromResult(Strings.Qj() + id);
        if (_locked) return Task.FromResult(Strings.hA());
        if (_onPresentPage)
        {
            Lib.SelectScene(id);
            return Task.FromResult(Strings.QK());
        }
        // A repeat request for the scene already loading gets the same unfinished switch task, so
        // no second switch starts.
        if (_loading?.Id == id)
        {
            var pending = _switchDone;
            if (pending != null && pending.Task != null && !pending.Task.IsCompleted) return pending.Task;
        }
        // Leaving the rest state resets the frame flags before the switch begins.
        if (_rest.Resting)
        {
            _rest.MarkActive(MonotonicSeconds());
            ResetFrameFlags();
            ConsoleLogger.WriteTimestamped(Strings.Qk());
        }
        return SwitchSceneAsync(entry)!;
    }

    /// <summary>
    /// Reloads or replaces the loading scene after navigation when its library entry was removed or
    /// its URL changed.
    /// </summary>
    void ReconcilePageSwitch()
    {
        if (compositionController == null || _devUrlScene || _onPresentPage) return;
        SceneDefinition loading = _loading;
        if (loading == null || !_navDone) return;
        // While frames keep arriving, for example 3.2 s idle, the method returns without clearing
        // _reconcile, so it retries later. At 12 s idle, or with no frame tracker, it proceeds.
        if (_live && _frames?.SecondsSinceFrame() is double idle && idle < 10d) return;
        _reconcile = false;
        if (!_live) return;
        SceneDefinition current = Lib.FindScene(loading.Id);
        if (current == null)
        {
            SceneDefinition selected = Lib.FindScene(Lib.Selected);
            if (selected != null)
            {
                ConsoleLogger.WriteTimestamped(Strings.oj() + loading.Id + Strings.QL() + selected.Id);
                RequestScene(selected.Id);
            }
        }
        else if (BuildSceneUrl(current) != _loadedUrl)
        {
            ConsoleLogger.WriteTimestamped(Strings.oj() + loading.Id + Strings.Ql() + current.File + Strings.QM());
            RequestScene(loading.Id);
        }
    }

    bool OnLinkScene => _link != null && _loading?.Link != null && !_onPresentPage;

    /// <summary>
    /// A blocked selection is replaced by the first unblocked entry in enumeration order, or null
    /// if all are blocked. For example, with A blocked and B, C open, selecting A yields B. A null
    /// or unblocked selection is returned unchanged.
    /// </summary>
    internal static SceneDefinition AppliedEntry(SceneDefinition selected, IEnumerable<SceneDefinition> entries, Func<SceneDefinition, bool> blocked) =>
        (selected != null && blocked(selected)) ? System.Linq.Enumerable.FirstOrDefault(entries, b => !blocked(b)) : selected;

    /// <summary>
    /// Blocked here means the link is not allowed by DelegateCache. On substitution the library
    /// selection is moved to the replacement. If there is none, the selection stays and null is
    /// returned.
    /// </summary>
    SceneDefinition SwitchTarget(SceneDefinition e)
    {
        SceneDefinition applied = AppliedEntry(e, Lib.All, s => !DelegateCache.Instance.IsLinkAllowed(s));
        if (e != null && !ReferenceEquals(applied, e))
        {
            ConsoleLogger.WriteTimestamped(Strings.Qm() + e.Id + Strings.QN() + (applied?.Id ?? Strings.Qn()));
            if (applied != null) Lib.SelectScene(applied.Id);
        }
        return applied;
    }

    void RemoveLink()
    {
        // The field is cleared before Dispose, so a DropLink call for this view during teardown
        // fails its identity check.
        var lk = _link;
        if (lk == null) return;
        _link = null;
        try { _content?.Children.Remove(lk.Visual); } catch (Exception) { }
        lk.Dispose();
    }

    void DropLink(SceneView l)
    {
        // The identity check keeps a stale callback from a replaced view from tearing down the
        // current one.
        if (_link != l) return; // already replaced or dropped
        ConsoleLogger.WriteTimestamped(Strings.QO());
        RemoveLink();
        _events = new List<EffectDefinition>();
        uiHost?.OnSceneChanged();
        // Only a link scene that is still current, while live and not presenting, is requested
        // again.
        if (_loading?.Link != null && _live && !_onPresentPage) RequestScene(_loading.Id);
    }

    bool OnCustomScene => _custom != null && _loading is { } cur && UrlPolicy.IsCustomUnlinked(cur) && !_onPresentPage;

    /// <summary>
    /// Both pages are torn down, front first. Each field is nulled before its Dispose, for the same
    /// re-entry reason as RemoveLink.
    /// </summary>
    void RemoveCustom()
    {
        var cb = _customFront;
        if (cb != null)
        {
            _customFront = null;
            try { _content?.Children.Remove(cb.Visual); } catch (Exception) { }
            cb.Dispose();
        }
        var cs = _custom;
        if (cs == null) return;
        _custom = null;
        try { _content?.Children.Remove(cs.Visual); } catch (Exception) { }
        cs.Dispose();
    }

    void DropCustom(WebPage c)
    {
        // Either the custom page or its front page can trigger the drop. A page that is neither is
        // stale.
        if (_custom != c && _customFront != c) return; // already replaced or dropped
        ConsoleLogger.WriteTimestamped(Strings.Qo());
        RemoveCustom();
        _events = new List<EffectDefinition>();
        uiHost?.OnSceneChanged();
        var cur = _loading;
        if (cur != null && UrlPolicy.IsCustomUnlinked(cur) && _live && !_onPresentPage) RequestScene(cur.Id);
    }

    /// <summary>
    /// The caller gets the runner's completion task while the work is queued to the UI thread.
    /// RunContinuationsAsynchronously keeps awaiting continuations from running inline where the
    /// source is completed.
    /// </summary>
    Task<string> RunOnUi(Func<Task<string>> work)
    {
        var runner = new WorkQueueRunner
        {
            work = work,
            completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)
        };
        QueueUiAction(runner.RunWork);
        return runner.completion.Task;
    }

    /// <summary>
    /// Each argument is rendered from its value, else its description, else the property named by
    /// Strings.dD(). The pieces are joined with spaces and cut to 1500 characters.
    /// </summary>
    static void LogConsoleMessage(string json, string source = "page")
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            string type = doc.RootElement.GetProperty(Strings.dD()).GetString() ?? Strings.g();
            var parts = new List<string>();
            foreach (JsonElement arg in doc.RootElement.GetProperty(Strings.QP()).EnumerateArray())
            {
                string text;
                if (arg.TryGetProperty(Strings.dJ(), out JsonElement value))
                    text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                else if (arg.TryGetProperty(Strings.DQ(), out JsonElement description))
                    text = description.GetString() ?? Strings.g();
                else
                    text = arg.GetProperty(Strings.dD()).GetString() ?? Strings.g();
                parts.Add(text);
            }
            ConsoleLogger.WriteTimestamped(source + Strings.j() + type + Strings.au() + Truncate(string.Join(' ', parts), 1500));
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.Qp() + e.Message);
        }
    }

    static void LogException(string json, string source = "page")
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement details = doc.RootElement.GetProperty(Strings.QQ());
            // Prefers the nested exception's description and otherwise falls back to the detail
            // property read through Strings.QR().
            string text = details.TryGetProperty(Strings.Qq(), out JsonElement exception) && exception.TryGetProperty(Strings.DQ(), out JsonElement description)
                ? description.GetString() ?? Strings.g()
                : details.GetProperty(Strings.QR()).GetString() ?? Strings.g();
            ConsoleLogger.WriteTimestamped(source + Strings.Qr() + Truncate(text, 1500));
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.QS() + e.Message);
        }
    }

    void LogRequest(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            string url = doc.RootElement.GetProperty(Strings.Qs()).GetProperty(Strings.Bw()).GetString() ?? Strings.g();
            // Counters only advance once the URL has been extracted, so unparsable payloads are
            // not counted. Every extracted URL counts toward _netTotal, and those rejected by
            // IsAllowedUrl also count toward _netExternal.
            _netTotal++;
            bool allowed = IsAllowedUrl(url);
            if (!allowed) _netExternal++;
            ConsoleLogger.WriteTimestamped(Strings.PE() + (allowed ? Strings.g() : Strings.QT()) + Strings.au() + Truncate(url, 200));
        }
        catch (Exception e)
        {
            Console.WriteLine(Strings.Qt() + e.Message);
        }
    }

    void StartMonitors()
    {
        // The texture is canvas-sized and bindable as both shader resource and render target.
        // Capture frames are copied into it and the converter reads from it.
        var description = new Texture2DDescription
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            Format = Format.B8G8R8A8_UNorm,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
        };
        _latest = _dev.CreateTexture2D(description);
        _conv = new FrameConverter(_dev, _ctx, _latest, options.Convert);
        Console.WriteLine(Strings.Qu() + _conv.Path + (_conv.Note.Length > 0 ? Strings.PH() + _conv.Note + Strings.bB() : Strings.g()));
        // The buffers are pinned so that Loop's fixed statement gets a stable address. They are
        // swapped, never reallocated.
        _front = GC.AllocateArray<byte>(1382400, pinned: true);
        _back = GC.AllocateArray<byte>(1382400, pinned: true);
        using IDXGIDevice dxgiDevice = _dev.QueryInterface<IDXGIDevice>();
        // The out pointer holds a reference that the finally releases once the managed wrapper
        // exists, even if wrapping throws.
        Marshal.ThrowExceptionForHR(NativeMethods.CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out nint inspectable));
        IDirect3DDevice device;
        try
        {
            device = _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            Marshal.Release(inspectable);
        }
        GraphicsCaptureItem item = GraphicsCaptureItem.CreateFromVisual(_web);
        // A free-threaded pool raises FrameArrived off the UI thread and holds two frame buffers.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, new SizeInt32 { Width = CanvasWidth, Height = CanvasHeight });
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(item);
        // Either setting may throw where unsupported. Each failure is only logged and capture
        // still starts.
        try { _session.IsBorderRequired = false; }
        catch (Exception e) { Console.WriteLine(Strings.QV() + e.Message); }
        try { _session.IsCursorCaptureEnabled = false; }
        catch (Exception e) { Console.WriteLine(Strings.Qv() + e.Message); }
        _session.StartCapture();
        Console.WriteLine(Strings.QW() + item.Size.Width + Strings.Cr() + item.Size.Height);
    }

    void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // Drains every queued frame until TryGetNextFrame returns null. Several frames before Loop
        // wakes just overwrite _latest, so only the newest is read back.
        while (true)
        {
            using Direct3D11CaptureFrame frame = sender.TryGetNextFrame();
            if (frame == null) break;
            if (frame.ContentSize.Width != CanvasWidth || frame.ContentSize.Height != CanvasHeight)
            {
                // The size mismatch is warned about once per instance via the exchange. The frame
                // is still copied.
                if (Interlocked.Exchange(ref _sizeWarned, 1) == 0)
                    Console.WriteLine($"{Strings.Qw()}{frame.ContentSize.Width}{Strings.Cr()}{frame.ContentSize.Height}{Strings.QX()}{CanvasWidth}{Strings.Cr()}{CanvasHeight}");
            }
            using ID3D11Texture2D texture = FrameConverter.FromSurface(frame.Surface);
            // Copying under _lock keeps Loop from reading _latest mid-copy. The event is set after
            // the lock is released.
            lock (_lock)
            {
                _ctx.CopyResource(_latest, texture);
                _newFrame = true;
                Interlocked.Increment(ref _captured);
            }
            _frameReady.Set();
        }
    }

    /// <summary>
    /// The filter only handles exceptions thrown while _stop is false. During shutdown they are not
    /// caught here.
    /// </summary>
    void RenderLoop() { try { Loop(); } catch (Exception e) when (!_stop) { Die(Strings.Qx() + e.Message, e); } }

    void Die(string reason, Exception e = null)
    {
        var closure = new RestartClosure { Owner = this, reason = reason };
        // The log gets the full exception. The restart reason only gets its type name appended.
        ConsoleLogger.WriteTimestamped(closure.reason + (e == null ? Strings.g() : Strings.p() + e));
        if (e != null) closure.reason += Strings.PH() + e.GetType().Name + Strings.bB();
        QueueUiAction(closure.Restart);
    }

    // ---------- main pump ----------
    unsafe void Loop()
    {
        while (!_stop)
        {
            // the GPU copy already happened on the event pump, inside the captured
            // callback. Only readback, convert and the handoff run here.
            if (!_frameReady.WaitOne(200))
            {
                // A wait that times out while live checks for device removal, so a static page is
                // not treated as a failure.
                if (!_live) continue;
                // no new frame came: distinguish "the page is legitimately static"
                // from "the device itself is gone"
                if (_dev.DeviceRemovedReason.Failure)
                {
                    Die(Strings.QY() + ((uint)_dev.DeviceRemovedReason.Code).ToString(Strings.bZ()) + Strings.bB());
                    return;
                }
                continue;
            }
            long t0 = Stopwatch.GetTimestamp();
            lock (_lock)
            {
                // continue leaves the lock and waits again when the frame was already consumed,
                // navigation is unfinished or the session is not live.
                if (!_newFrame || !_navDone || !_live) continue;
                _newFrame = false;
                fixed (byte* p = _back) _conv.Read(_latest, p);
            }
            // The measured time starts before the lock is taken, so it includes any wait for the
            // capture callback as well as the readback.
            double sinceLast = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            lock (_bufLock)
            {
                (_front, _back) = (_back, _front);
                _haveFrame = true;
                _convertedFrames++;
                _convMsSum += sinceLast;
                _convMsMax = Math.Max(_convMsMax, sinceLast);
            }
            // The first converted frame after a start queues ResetLoadState on the UI thread,
            // once.
            if (_startWaitsFrame)
            {
                _startWaitsFrame = false;
                QueueUiAction(ResetLoadState);
            }
        }
    }

    /// <summary>
    /// Same shutdown filter and restart path as RenderLoop, around the capture loop.
    /// </summary>
    void PublishLoop() { try { RunCaptureLoop(); } catch (Exception e) when (!_stop) { Die(Strings.Qy() + e.Message, e); } }
}
