/*
 * Drives scene switching, starting, resting and recovery for a WebView2 page, and exposes that
 * state through ISessionHost. Initialize and TickRest's wake cases go through StartLoad, which
 * resets frame flags and then navigates a pending URL, requests the saved scene, or signals that a
 * frame is ready. ApplySwitch closes a switch: it records the on-air scene, moves bridges and
 * completes the waiting task, and FinishStart ends the starting phase once. Process failures and
 * graphics reports from the page lead to ReloadPage or RestartApp. The shared flags _live,
 * _starting, _navDone, _loading, _loadedUrl and _pendingUrl are read by nearly every member;
 * _haveFrame is guarded by _bufLock and _newFrame by _lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Composition;
using Microsoft.Web.WebView2.Core;
using App;
using App2;
using Catalog;
using Licensing;
using Resources;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
	/// <summary>
	/// Built on first access and stored back into options.Library, so every later access reuses the
	/// same library.
	/// </summary>
	private SceneLibrary Lib => options.Library ??= new SceneLibrary(ScenesRoot, AppConfig.CombinePath(new[] { Strings.Bc() }), AppConfig.CombinePath(Array.Empty<string>()), null, Console.WriteLine);

	private string BuildSceneUrl(SceneDefinition bg) => BuildFileUrl(bg, JoinUrlParts(ResolveSceneUrl(bg), SceneQueryExtra));
	/// <summary>
	/// Linked scenes skip the query; the others build it from scene info and saved options, with
	/// calm mode false when there is no uiHost.
	/// </summary>
	private string ResolveSceneUrl(SceneDefinition bg)
		=> bg.Link == null ? ChoiceResolver.BuildQueryString(bg.Info, uiHost?.SavedOptions(bg.Id), uiHost?.CalmMode == true) : Strings.g();
	/// <summary>
	/// When either part is empty the other is returned alone, so no stray separator appears; "a=1"
	/// and an empty extra give "a=1".
	/// </summary>
	private static string JoinUrlParts(string search, string extra)
		=> search.Length == 0 ? extra : extra.Length == 0 ? search : search + Strings.BT() + extra;
	private static string SceneQueryExtra => Strings.g();

	private bool CanRunFrontLayer(SceneDefinition bg)
		=> _manifest.FrontLayer && options.Caller && !_devUrlScene
			&& !bg.StillOnly && bg.Link == null && !UrlPolicy.IsCustomUnlinked(bg);
	private bool IsFrontLayerActive(SceneDefinition bg, PageConfig m = null)
		=> (m ?? _manifest).FrontLayer && UrlPolicy.IsCustomUnlinked(bg) && !_devUrlScene && !bg.StillOnly && !UnpaidMark;

	private void NavigateTo(string url)
	{
		Warm.Start();
		// The front layer runs only when the URL equals the one already loaded for a loading scene
		// that passes CanRunFrontLayer. Its start time is also added to the URL, so each such
		// reload gets a distinct address.
		_frontLayerOnAir = _loading is { } bg && CanRunFrontLayer(bg) && url == _loadedUrl;
		if (_frontLayerOnAir)
		{
			_startMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			url = CacheBuster.AppendCacheBuster(url, Strings.Py(), _startMs);
		}
		// The separator depends on whether the URL already contains '?'.
		if (SceneStats)
			url += (url.Contains('?') ? Strings.BT() : Strings.f()) + Strings.PZ();
		((CoreWebView2Controller)compositionController).CoreWebView2.Navigate(url);
	}

	internal static string ToScenePath(string q)
	{
		if (q.Length == 0)
			return Strings.pA();
		return Strings.Pz() + q;
	}

	/// <summary>
	/// Linked scenes and custom unlinked scenes take their own paths. Otherwise the query is split
	/// off at the first '?' and each path segment is escaped on its own, which keeps the slashes.
	/// For example, "a b/c.html?x=1" becomes "a%20b/c.html" plus "?x=1", after the prefix chosen by
	/// Source.
	/// </summary>
	private static string BuildFileUrl(SceneDefinition bg, string q = "")
	{
		if (bg.Link != null)
			return Strings.pA();
		if (UrlPolicy.IsCustomUnlinked(bg))
			return ToScenePath(q);
		var head = ChoiceResolver.AppendQuery(bg.File, q);
		var param = Strings.g();
		var at = head.IndexOf('?');
		if (at >= 0)
		{
			param = head[at..];
			head = head[..at];
		}
		var prefix = bg.Source switch
		{
			ProfileSource.Company => Strings.Gh(),
			ProfileSource.Catalog => Strings.fh(),
			_ => Strings.fH(),
		};
		return prefix + Strings.cN() + string.Join('/', head.Split('/').Select(Uri.EscapeDataString)) + param;
	}

	/// <summary>
	/// Returns null when the file is missing. Otherwise it cuts the scene's own URL after its last
	/// '/', so a sibling file resolves into the same folder: ".../dir/index.html" with "img 1.png"
	/// gives ".../dir/img%201.png".
	/// </summary>
	private string ResolveLocalFile(CoreWebView2 wv, SceneDefinition bg, string mapped, string file, string marks, bool isLocal)
	{
		if (file == null || !ContentResolver.Exists(Path.Combine(mapped, file)))
			return null;
		if (UrlPolicy.IsCustomUnlinked(bg))
			return ResolveCustomFile(wv, mapped, file, marks, isLocal);
		var u = BuildFileUrl(bg, Strings.g()).Split('?')[0];
		return u[..(u.LastIndexOf('/') + 1)] + Uri.EscapeDataString(file);
	}

	/// <summary>
	/// Elapsed time is logged only when _switchStart was set. The present page takes a short path
	/// that clears events and returns early. A successful switch records the on-air id, persists
	/// the selection only while live, and navigates under the current _navGen. A failed one hands
	/// the scene back to the library and sets _reconcile. TrySetResult lets a second completion of
	/// _switchDone pass silently.
	/// </summary>
	private void ApplySwitch(bool ok, string what)
	{
		string time;
		if (_switchStart == 0)
			time = Strings.g();
		else
			time = Strings.pE() + Stopwatch.GetElapsedTime(_switchStart).TotalMilliseconds.ToString(Strings.Cn()) + Strings.CO();
		if (_onPresentPage)
		{
			ConsoleLogger.WriteTimestamped(Strings.pe() + (ok ? what : Strings.Hx()) + Strings.bB() + time);
			_switchStart = 0;
			FinishStart(ok ? Strings.pf() : Strings.pF(), false);
			if (uiHost != null)
			{
				if (!_live)
					RunStopScript();
				_events = new List<EffectDefinition>();
				uiHost.OnSceneChanged();
			}
			return;
		}
		if (_loading != null && ok)
		{
			onAirSceneId = _loading.Id;
			if (_live)
				Lib.SelectScene(_loading.Id);
			ConsoleLogger.WriteTimestamped(Strings.pG() + _loading.Id + Strings.PH() + what + Strings.bB() + time);
			NavigateAsync(_navGen);
		}
		else
		{
			ConsoleLogger.WriteTimestamped(Strings.pg() + (ok ? what : Strings.Hx()) + Strings.bB() + time);
			if (_loading != null && !ok)
			{
				Lib.WhenLoaded(_loading);
				_reconcile = true;
			}
		}
		_switchStart = 0;
		if (_loading?.Link != null)
			_link?.StopBridge();
		else if (_loading is { } lv && UrlPolicy.IsCustomUnlinked(lv))
			_custom?.StartBridge();
		_switchDone?.TrySetResult(ok ? Strings.pH() + _loading?.Id : Strings.Hx());
		FinishStart(ok ? Strings.pI() : Strings.ph(), false);
		if (uiHost != null)
		{
			if (!_live)
				RunStopScript();
			Present();
			uiHost.OnSceneChanged();
		}
	}

	LicenseState? ISessionHost.Licence => options.Licence?.State;
	bool ISessionHost.CompanyNoSeat => options.Licence?.CompanyNoSeat ?? false;
	bool ISessionHost.Live => _live;
	bool ISessionHost.Painted => _live && _navDone;
	bool ISessionHost.Starting => _live && _starting;
	bool ISessionHost.Resting => _live && _rest.Resting;
	/// <summary>
	/// With no _frames the lifted comparison yields false, so InCall is false.
	/// </summary>
	bool ISessionHost.InCall => _live && _frames?.Age() < 10d;

	SceneLibrary ISessionHost.Library => Lib;

	/// <summary>
	/// Fallback order: while live, the loading scene; then the selected scene, then the loading
	/// one, then the first scene. The last step needs the library to hold at least one scene.
	/// </summary>
	SceneDefinition ISessionHost.Current => (_live ? _loading : null) ?? Lib.FindScene(Lib.Selected) ?? _loading ?? Lib.All[0];

	IReadOnlyList<EffectDefinition> ISessionHost.Events => _events;

	Visual ISessionHost.SceneVisual => _web;

	/// <summary>
	/// The action is queued before the message is posted, so it is already present when the message
	/// is handled.
	/// </summary>
	private void QueueUiAction(Action a)
	{
		_posted.Enqueue(a);
		App.NativeMethods.PostMessageW(windowHandle, 0x8000u, 0, 0);
	}

	void ISessionHost.RunOnUiThread(Action a) => QueueUiAction(a);

	void ISessionHost.Resume() => ExitApp();

	/// <summary>
	/// EndMenu runs before the quit message is posted; exit code 0.
	/// </summary>
	private static void ExitApp()
	{
		App2.NativeMethods.EndMenu();
		App.NativeMethods.PostQuitMessage(0);
	}

	/// <summary>
	/// Does nothing without a controller, while locked, or when already live. A missing load, or a
	/// finished one that is not the shared Loads task, means the start waits for a frame. If a
	/// frame is already cached, it finishes at once as synthetic. A different running task is
	/// awaited instead; when the task is Loads itself, nothing waits here.
	/// </summary>
	void ISessionHost.Initialize()
	{
		if (compositionController == null || _locked || _live)
			return;
		_live = true;
		_rest.MarkActive(MonotonicSeconds());
		_starting = true;
		_startingSince = Environment.TickCount64;
		var load = StartLoad(Strings.pi());
		if (load == null || (load.IsCompleted && !ReferenceEquals(load, Loads)))
		{
			_startWaitsFrame = true;
			bool cached;
			lock (_bufLock)
				cached = _haveFrame;
			if (cached)
				FinishStart(null, synthetic: true);
		}
		else if (!ReferenceEquals(load, Loads))
			AwaitLoadAsync(load);
	}

	/// <summary>
	/// _startWaitsFrame is cleared on every call. Only the first call while starting logs the
	/// elapsed ticks, and only synthetic finishes push UI state.
	/// </summary>
	private void FinishStart(string file, bool synthetic = true)
	{
		_startWaitsFrame = false;
		if (!_starting)
			return;
		_starting = false;
		ConsoleLogger.WriteTimestamped(Strings.pJ() + (file ?? Strings.pj()) + Strings.pK() + (Environment.TickCount64 - _startingSince) + Strings.pk());
		if (synthetic)
			uiHost?.PushState();
	}

	/// <summary>
	/// Frame flags are reset before any branch, so a stale frame cannot finish the new load. Null
	/// means no task to await. A saved scene is requested only if its id or built URL differs from
	/// what is loaded, and _pendingUrl is dropped first so an older queued URL cannot overtake it.
	/// </summary>
	private Task<string> StartLoad(string because)
	{
		ResetFrameFlags();
		ConsoleLogger.WriteTimestamped(because ?? Strings.g());
		if (compositionController == null)
			return null;
		if (_onPresentPage)
		{
			if (_pendingUrl != null) { NavigateTo(_pendingUrl); _pendingUrl = null; return Loads; }
			_ = ((CoreWebView2Controller)compositionController).CoreWebView2.ExecuteScriptAsync(Strings.pL());
			_frameReady.Set();
			return null;
		}
		if (SwitchTarget(Lib.FindScene(Lib.Selected)) is { } saved)
		{
			if (saved.Id != _loading?.Id || BuildSceneUrl(saved) != _loadedUrl)
			{
				_pendingUrl = null;
				return RequestScene(saved.Id);
			}
		}
		if (_pendingUrl != null) { NavigateTo(_pendingUrl); _pendingUrl = null; return Loads; }
		if (uiHost?.CallerWanted ?? options.Caller)
			_ = ((CoreWebView2Controller)compositionController).CoreWebView2.ExecuteScriptAsync(Strings.pL());
		_frameReady.Set();
		return null;
	}

	private void ResetFrameFlags()
	{
		if (compositionController != null)
			((CoreWebView2Controller)compositionController).IsVisible = true;
		// Each flag uses its own lock, matching how the readers take them.
		lock (_lock) _newFrame = false;
		lock (_bufLock) _haveFrame = false;
		if (!_onPresentPage)
		{
			_link?.SetSuspended(false);
			_custom?.SetVisible(true);
			_customFront?.SetVisible(true);
		}
	}

	/// <summary>
	/// Stopwatch ticks divided by frequency give seconds that do not move with wall-clock changes.
	/// </summary>
	private static double MonotonicSeconds() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

	/// <summary>
	/// Skipped without a controller or when NoCamera is set. The uiHost RestAfter is adopted only
	/// when options sets none. While live and not yet navigated, the page is kept marked active, so
	/// rest cannot begin during a load.
	/// </summary>
	private void TickRest()
	{
		if (compositionController == null || options.NoCamera)
			return;
		var now = MonotonicSeconds();
		if (options.RestAfter == null && uiHost != null)
			_rest.After = uiHost.RestAfter;
		if (_live && !_locked && !_navDone && !_rest.Resting)
		{
			_rest.MarkActive(now);
			return;
		}
		switch (_rest.Evaluate(_live && !_locked, _frames?.Age(), now, uiHost?.PreviewShown == true))
		{
			case RestPolicy.RestState.Rest:
				// Rest drops the cached frame and hides every layer, the mirror of
				// ResetFrameFlags.
				lock (_bufLock) _haveFrame = false;
				_link?.SetSuspended(true);
				_custom?.SetVisible(false);
				_customFront?.SetVisible(false);
				((CoreWebView2Controller)compositionController).IsVisible = false;
				ConsoleLogger.WriteTimestamped(Strings.pl() + _rest.After.ToString(Strings.pM()) + Strings.pm());
				RunStopScript();
				uiHost?.PushState();
				break;
			case RestPolicy.RestState.Wake:
				StartLoad(Strings.pN());
				uiHost?.PushState();
				break;
			case RestPolicy.RestState.WakePreview:
				StartLoad(Strings.pn());
				uiHost?.PushState();
				break;
		}
	}

	/// <summary>
	/// Does nothing unless live. Besides hiding the layers, it clears both starting flags and
	/// starts RecompileProgramsAsync without awaiting it. MarkActive restarts the rest timer from
	/// this moment.
	/// </summary>
	void ISessionHost.Shutdown()
	{
		if (!_live)
			return;
		_live = false;
		_starting = false;
		_startWaitsFrame = false;
		_ = RecompileProgramsAsync();
		_rest.MarkActive(MonotonicSeconds());
		lock (_bufLock)
			_haveFrame = false;
		_link?.SetSuspended(true);
		_custom?.SetVisible(false);
		_customFront?.SetVisible(false);
		if (compositionController != null)
			((CoreWebView2Controller)compositionController).IsVisible = false;
		ConsoleLogger.WriteTimestamped(Strings.pO());
		RunStopScript();
	}

	private void RunStopScript()
	{
		((CoreWebView2Controller)compositionController)?.CoreWebView2.ExecuteScriptAsync(Strings.po());
	}

	/// <summary>
	/// Unknown ids are ignored and machine-blocked links are logged and refused. While live off the
	/// present page the scene is switched now; otherwise only selected, for the next StartLoad to
	/// pick up.
	/// </summary>
	void ISessionHost.SetTitle(string id)
	{
		var box = Lib.FindScene(id);
		if (box == null)
			return;
		if (HostAllowlist.IsBlockedByMachine(box.Link))
		{
			ConsoleLogger.WriteTimestamped(Strings.pP() + id + Strings.pp());
			return;
		}
		if (_live && !_onPresentPage)
		{
			RequestScene(id);
			return;
		}
		Lib.SelectScene(id);
	}

	void ISessionHost.OpenSession(string v, Setting m, string _route)
		=> PresentRequest(v, m, _route);
	/// <summary>
	/// The value passed on is the normalized route; the log text keeps the raw route.
	/// </summary>
	private Task PresentRequest(string id, Setting m, string route)
		=> SetSceneValueAsync(id, m.Id, m.NormalizeValue(route), Strings.jm() + m.Id + Strings.ar() + route);

	void ISessionHost.SetVisible(bool c)
	{
		// Only scenes whose info declares calm receive this value.
		if (_loading is { } bg && bg.Info is { } info && info.DeclaresCalm)
			SetSceneValueAsync(bg.Id, Strings.DS(), c, Strings.jw() + (c ? 1 : 0));
	}

	event Action<string> ISessionHost.EventRefused { add => _eventRefused += value; remove => _eventRefused -= value; }

	/// <summary>
	/// Returns true once the post is fired; the outcome of PostEventAsync is not awaited.
	/// </summary>
	bool ISessionHost.TryHandleEvent(EffectDefinition e, bool callerPart, long at)
	{
		if (compositionController == null || !_live)
			return false;
		PostEventAsync(e, callerPart, at);
		return true;
	}

	/// <summary>
	/// The named image is tried first, then a default one. Null results when neither exists, when
	/// the size differs from the canvas, or on any exception, which is logged. Bits are locked as
	/// 32bpp ARGB and unlocked in finally even if conversion throws.
	/// </summary>
	private static byte[] LoadFrameSignature(string name)
	{
		try
		{
			var mapped = Path.Combine(AppContext.BaseDirectory, Strings.Fn(), Strings.pQ());
			var p = Path.Combine(mapped, Strings.pq() + name + Strings.Jr());
			if (!File.Exists(p))
				p = Path.Combine(mapped, Strings.pR());
			if (!File.Exists(p))
				return null;
			using var src = new Bitmap(p);
			if (src.Width != CanvasWidth || src.Height != CanvasHeight)
				return null;
			var d = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try { return SplashRenderer.ConvertToYuv(d.Scan0, d.Stride, src.Width, src.Height); }
			finally { src.UnlockBits(d); }
		}
		catch (Exception ex)
		{
			Console.WriteLine(Strings.pr() + ex.Message);
			return null;
		}
	}

	string ISessionHost.GetStatusText() => options.Licence?.GetStatusText();

	ActivationResult? ISessionHost.GetLicenceFor(string code) => options.Licence?.Activate(code, InsertMode.Paste, null, false);

	ActivationResult? ISessionHost.GetCurrentLicence() => options.Licence?.Import();

	void ISessionHost.Refresh() => options.Licence?.Refresh();

	(byte, byte)? ISessionHost.PendingEditions => options.Licence?.PendingEditions;

	bool ISessionHost.HoldsNonSeatPro => options.Licence?.HoldsNonSeatPro ?? false;

	int ISessionHost.Fps => _live ? _fps : 0;
	string ISessionHost.OnAir => onAirSceneId;

	void ISessionHost.SelectCamera(string scenePath)
	{
		// Runs only with a boot template and config and when the Webcam option equals one fixed
		// value; an unchanged path is skipped.
		if (compositionController == null || _bootTemplate == null || _bootCfg == null || options.Webcam != Strings.g())
			return;
		if (Equals(_bootCfg[Strings.dR()], scenePath))
			return;
		_ = ActivateBackdropAsync(scenePath);
	}

	void ISessionHost.Stop() => ReloadPage();

	/// <summary>
	/// Browser exit restarts the app. Render exits or hangs are counted over a sliding 60000 ms
	/// window, and more than 3 restarts the app. Crashes at 0, 10000, 20000 and 30000 give 4
	/// entries and a restart. A fourth at 70000 instead drops the entry at 0 (70000 &gt; 60000) but
	/// keeps 10000, leaving 3 entries and a page reload.
	/// </summary>
	private void HandleProcessFailure(CoreWebView2ProcessFailedKind kind, string reason)
	{
		ConsoleLogger.WriteTimestamped(Strings.pS() + kind + Strings.j() + reason);
		if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
		{
			RestartApp(Strings.ps());
			return;
		}
		if (kind != CoreWebView2ProcessFailedKind.RenderProcessExited && kind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
			return;
		long now = Environment.TickCount64;
		while (_pageCrashes.Count > 0 && now - _pageCrashes.Peek() > 60000)
			_pageCrashes.Dequeue();
		_pageCrashes.Enqueue(now);
		if (_pageCrashes.Count > 3)
		{
			Console.WriteLine(Strings.pT());
			RestartApp(Strings.pt());
			return;
		}
		_navDone = false;
		ReloadPage();
	}

	/// <summary>
	/// _restarting makes the first call win. When the policy stops restarting, it only sets _boxKey
	/// and exits. Otherwise the same executable is relaunched with the current process id and the
	/// next restart count ahead of the filtered arguments, unless its file name matches one
	/// excluded name. The process exits in every case.
	/// </summary>
	private void RestartApp(string reason)
	{
		if (_restarting)
			return;
		_restarting = true;
		var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
		var uptime = DateTime.Now - _started;
		if (RestartPolicy.ShouldStopRestarting(args, uptime))
		{
			ConsoleLogger.WriteTimestamped(Strings.pU() + reason + Strings.pu() + 3 + Strings.pV());
			LogWriter.Write(Strings.pv() + reason + Strings.pu() + 3 + Strings.pV());
			_boxKey = Strings.Fk();
			ExitApp();
			return;
		}
		ConsoleLogger.WriteTimestamped(Strings.pW() + RestartPolicy.NextRestartCount(args, uptime) + Strings.pw() + 3 + Strings.au() + reason);
		LogWriter.Write(Strings.pW() + RestartPolicy.NextRestartCount(args, uptime) + Strings.pw() + 3 + Strings.au() + reason);
		var exe = Environment.ProcessPath;
		if (exe != null && !Path.GetFileName(exe).Equals(Strings.eZ(), StringComparison.OrdinalIgnoreCase))
		{
			var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
			psi.ArgumentList.Add(Strings.Eq());
			psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
			psi.ArgumentList.Add(Strings.ER());
			psi.ArgumentList.Add(RestartPolicy.NextRestartCount(args, uptime).ToString(CultureInfo.InvariantCulture));
			foreach (var arg in RestartPolicy.WithoutRestartArgs(args, _live))
				psi.ArgumentList.Add(arg);
			try
			{
				Process.Start(psi);
				Console.WriteLine(Strings.pX());
			}
			catch (Exception ex)
			{
				Console.WriteLine(Strings.px() + ex.Message);
			}
		}
		else
		{
			Console.WriteLine(Strings.pY());
		}
		ExitApp();
	}

	private bool GfxActive => compositionController != null && _live && _navDone && !_rest.Resting;

	/// <summary>
	/// Only absolute URLs with the expected scheme and host are claimed. The 204 response is set
	/// before parsing, so the page gets it even if handling throws; the error is only logged.
	/// </summary>
	private bool TryServeRequest(CoreWebView2WebResourceRequestedEventArgs args, string url)
	{
		QueryContext query = default;
		if (!Uri.TryCreate(url, UriKind.Absolute, out query.uri) || query.uri.Scheme != Strings.FR() || !query.uri.Host.Equals(Strings.py(), StringComparison.OrdinalIgnoreCase))
			return false;
		args.Response = _env.CreateWebResourceResponse(null, 204, Strings.pZ(), Strings.pz());
		try
		{
			HandleGfxCommand(ExtractQueryValue(Strings.QA(), ref query), ExtractQueryValue(Strings.di(), ref query), ExtractQueryValue(Strings.GG(), ref query) == Strings.dj());
		}
		catch (Exception ex)
		{
			ConsoleLogger.WriteTimestamped(Strings.Qa() + ex.GetType().Name + Strings.j() + ex.Message);
		}
		return true;
	}

	private void HandleGfxCommand(string kind, string id, bool flag)
	{
		// Empty ids and ids over 40 characters are ignored.
		if (id.Length == 0 || id.Length > 40)
			return;
		if (kind == Strings.cP())
		{
			if (!GfxActive)
				return;
			ConsoleLogger.WriteTimestamped(Strings.QB() + (flag ? Strings.QC() : Strings.Qb()));
			if (gfxScheduler.Report(id, flag, true))
				(_gfxTimer ??= new Timer(QueueDeferred)).Change(1500, Timeout.Infinite);
		}
		else if (kind == Strings.Qc() && gfxScheduler.Release(id))
		{
			ConsoleLogger.WriteTimestamped(Strings.QD());
		}
	}

	private void HandleGfxDecision()
	{
		// Reload clears _navDone before reloading and Limit only logs; any other decision does
		// nothing.
		switch (gfxScheduler.Decide(GfxActive))
		{
			case GfxGate.GfxDecision.Reload:
				ConsoleLogger.WriteTimestamped(Strings.Qd() + (_onPresentPage ? Strings.Qe() : (_loading?.Id ?? Strings.QE())));
				_navDone = false;
				ReloadPage();
				break;
			case GfxGate.GfxDecision.Limit:
				ConsoleLogger.WriteTimestamped(Strings.QF());
				break;
		}
	}

	/// <summary>
	/// When not live, the URL is stored for StartLoad to navigate. On the present page it
	/// overwrites any pending URL; for scenes ??= keeps an earlier pending URL.
	/// </summary>
	private void ReloadPage()
	{
		if (compositionController != null && _onPresentPage)
		{
			if (_live)
				NavigateTo(Strings.Qf());
			else
				_pendingUrl = Strings.Qf();
			return;
		}
		if (compositionController == null || _loadedUrl == null)
			return;
		if (_live)
			NavigateTo(_loadedUrl);
		else
			_pendingUrl ??= _loadedUrl;
	}

	void ISessionHost.SetMuted(bool on)
	{
		if (compositionController == null)
			return;
		_ = SetCallerScriptAsync(((CoreWebView2Controller)compositionController).CoreWebView2, on);
		// The installed script covers later pages. The immediate call runs only when live and not
		// resting, unlike fullscreen and compact.
		if (_live && !_rest.Resting)
			_ = ((CoreWebView2Controller)compositionController).CoreWebView2.ExecuteScriptAsync(Strings.QG() + (on ? Strings.HX() : Strings.jW()) + Strings.bB());
	}

	void ISessionHost.SetFullscreen(bool on)
	{
		if (compositionController == null)
			return;
		_ = InstallOthersScriptAsync(((CoreWebView2Controller)compositionController).CoreWebView2, on);
		_ = ((CoreWebView2Controller)compositionController).CoreWebView2.ExecuteScriptAsync(Strings.Qg() + (on ? Strings.HX() : Strings.jW()) + Strings.bB());
		ConsoleLogger.WriteTimestamped(Strings.QH() + (on ? Strings.Cl() : Strings.DU()));
	}

	void ISessionHost.SetCompact(bool on)
	{
		if (compositionController == null)
			return;
		_ = SetLightScriptAsync(((CoreWebView2Controller)compositionController).CoreWebView2, on);
		_ = ((CoreWebView2Controller)compositionController).CoreWebView2.ExecuteScriptAsync(Strings.Qh() + (on ? Strings.HX() : Strings.jW()) + Strings.bB());
		ConsoleLogger.WriteTimestamped(Strings.QI() + (on ? Strings.Cl() : Strings.DU()));
	}

	/// <summary>
	/// The setter replaces the callback instead of adding to it.
	/// </summary>
	Action<string> ISessionHost.PresentEnded { set => _presentEnded = value; }
}
