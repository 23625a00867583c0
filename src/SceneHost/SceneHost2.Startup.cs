using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App;
using Catalog;
using Licensing;
using Resources;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.UI.Composition;
using Microsoft.Web.WebView2.Core;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
	/// <summary>
	/// This is async void, so every exception must be caught here or it would take down the
	/// process.
	/// </summary>
	async void PollStatsAsync()
	{
		try
		{
			if (compositionController == null) return;
			string s = await compositionController.CoreWebView2.CallDevToolsProtocolMethodAsync(Strings.un(), Strings.GT());
			using JsonDocument j = JsonDocument.Parse(s); JsonElement r = j.RootElement;
			// Counters arrive in bytes and are divided into MiB. For example, 52428800 becomes 50.
			double js = r.GetProperty(Strings.uO()).GetDouble() / 1048576.0, dom = r.GetProperty(Strings.uo()).GetDouble() / 1048576.0;
			Console.WriteLine(string.Concat(DateTime.Now.ToString(Strings.aK()), Strings.uP(), js.ToString(Strings.oy()), Strings.up(), dom.ToString(Strings.oy()), Strings.uQ(), _netTotal, Strings.uq(), _netExternal, Strings.uR(), _netBlocked));
			// The script result is a JSON-encoded string. If decoding yields null the raw text is
			// kept, and the output is capped at 4000 characters.
			if (SceneStats) { string st = await compositionController.CoreWebView2.ExecuteScriptAsync(Strings.ur()); string s2 = JsonSerializer.Deserialize<string>(st) ?? st; Console.WriteLine(string.Concat(DateTime.Now.ToString(Strings.aK()), Strings.uS(), Truncate(s2, 4000))); }
		}
		catch (Exception e) { Console.WriteLine(string.Concat(Strings.us(), e.Message)); }
	}
	static async Task LogWorkAsync(Task<string> work) { ConsoleLogger.WriteTimestamped(Strings.uL() + await work); }
	async Task ProbeMarkAsync() { try { string j = await compositionController.CoreWebView2.ExecuteScriptAsync(Strings.ul() + _markNonce + Strings.uM()); Console.WriteLine(string.Concat(Strings.um(), JsonSerializer.Deserialize<string>(j))); } catch (Exception e) { Console.WriteLine(string.Concat(Strings.uN(), e.Message)); } }
	async Task PollEventsAsync()
	{
		if (compositionController == null || !_live || _onPresentPage || !_navDone || _events.Count == 0 || OnLinkScene || OnCustomScene) return;
		// At most one event query runs at a time. A poll is skipped while the previous one is
		// still pending.
		if (_eventsAsking is { IsCompleted: false }) return;
		List<string> keys = _events.Select(z => z.Id).ToList();
		int myGen = _navGen;
		// A reply is dropped if it takes longer than 400 ms or a navigation happened meanwhile
		// (generation changed). The fault continuation observes errors from abandoned tasks.
		try { Task<string> asking = _eventsAsking = compositionController.CoreWebView2.ExecuteScriptAsync(SceneReportJson.BuildClearScript(keys)); asking.ContinueWith(a => a.Exception, TaskContinuationOptions.OnlyOnFaulted); if (await Task.WhenAny(asking, Task.Delay(400)) != asking || myGen != _navGen) return; var p = SceneReportJson.ParseLightState(asking.Result); if (p is {} t && SceneReportJson.ParseEventMap(t.Item2, keys) is {} m) uiHost?.ApplyStates(m); }
		catch (Exception e) when (e is COMException or InvalidOperationException or AggregateException) { }
	}
	async Task CheckVeilAsync()
	{
		// Volatile.Write makes the last good tick visible to other threads reading _veilOkAt.
		try { string j = await compositionController.CoreWebView2.ExecuteScriptAsync(string.Concat(Strings.uT(), _veilNonce, Strings.uM())); if (IsValidJsonLine(j)) Volatile.Write(ref _veilOkAt, Environment.TickCount64); else ReinjectVeil(); }
		catch { }
	}

	async Task StartAsync()
	{
		FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
		// BGRA support lets the device work with the B8G8R8A8 surfaces that composition uses.
		DeviceCreationFlags flags = DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport;
		// A hardware device is tried first and WARP only if that fails. hr holds the last attempt,
		// so CheckError throws only when both fail.
		Result hr = D3D11.D3D11CreateDevice(null, DriverType.Hardware, flags, levels, out _dev, out FeatureLevel _, out _ctx);
		if (hr.Failure) hr = D3D11.D3D11CreateDevice(null, DriverType.Warp, flags, levels, out _dev, out FeatureLevel _, out _ctx);
		hr.CheckError();
		string g; using (IDXGIDevice dg = _dev.QueryInterface<IDXGIDevice>()) using (IDXGIAdapter ga = dg.GetAdapter()) g = ga.Description.Description;
		// The context is shared by the UI thread and the render and publish threads started below.
		// Multithread protection serializes their calls.
		using (var mt = _ctx.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
		Console.WriteLine(string.Concat(Strings.uG(), g));
		_compositor = new Compositor(); _target = CreateDesktopWindowTarget(_compositor, windowHandle);
		// _page sits above _content inside _web. The browser draws into _page, and the backdrop
		// under it starts hidden.
		Vector2 size = new(CanvasWidth, CanvasHeight); _root = _compositor.CreateContainerVisual(); _root.Size = size;
		_web = _compositor.CreateContainerVisual(); _web.Size = size; _root.Children.InsertAtTop(_web);
		_content = _compositor.CreateContainerVisual(); _content.Size = size;
		_backdrop = _compositor.CreateSpriteVisual(); _backdrop.Size = size;
		_backdrop.Brush = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, 255, 250, 241)); _backdrop.IsVisible = false;
		_content.Children.InsertAtBottom(_backdrop);
		_page = _compositor.CreateContainerVisual(); _page.Size = size;
		_web.Children.InsertAtBottom(_content);
		_web.Children.InsertAtTop(_page);
		_target.Root = _root;

		string ss = AppConfig.CombinePath(new[] { Strings.ug() });
		string addArgs = Strings.uH();
		bool devScene = BuildFlags.IsLocalPath(options.Scene); _devUrlScene = BuildFlags.IsDebugPathEnabled(options.Scene, false);
		if (devScene && !_devUrlScene) { ConsoleLogger.WriteTimestamped(Strings.uh()); options.Scene = Lib.Selected; }
		if (!_devUrlScene) addArgs += Strings.uI();
		if (options.FakeWebcam is { } fake) addArgs = string.Concat(addArgs, Strings.ui(), Path.GetFullPath(fake), Strings.ex());
		var envOptions = new CoreWebView2EnvironmentOptions(null, null, null, false, null) { AdditionalBrowserArguments = addArgs };
		ProcessArguments.RemoveHostileEnvironment(false);
		string pol = ProcessArguments.FindHostileRegistryValue(false);
		// A matching policy value withholds content and locks the session, but start-up still
		// continues.
		if (pol != null) { _policyBlocked = true; _locked = true; ContentResolver.Withhold = true; ConsoleLogger.WriteTimestamped(string.Concat(Strings.uJ(), pol, Strings.jL())); }
		_env = await CoreWebView2Environment.CreateAsync(null, ss, envOptions);
		Console.WriteLine(string.Concat(Strings.uj(), _env.BrowserVersionString));

		if (options.Ui)
		{
			string uiSettings = options.UiSettingsFile ?? Path.Combine(Path.GetDirectoryName(Lib.CustomRoot), Strings.Bb());
			uiHost = new TrayHost(this, _env, _compositor, options.UiOptions, uiSettings, ScenesRoot);
			_eventsPoll = new Timer(OnEventsPollTick, null, 250, 250);
		}
		compositionController = await _env.CreateCoreWebView2CompositionControllerAsync(windowHandle);
		compositionController.RootVisualTarget = _page;
		_pageBg = compositionController.DefaultBackgroundColor;
		// Scale and bounds are pinned so the page always renders at exactly CanvasWidth×CanvasHeight, whatever the
		// monitor DPI.
		compositionController.ShouldDetectMonitorScaleChanges = false; compositionController.RasterizationScale = 1.0; compositionController.Bounds = new System.Drawing.Rectangle(0, 0, CanvasWidth, CanvasHeight);
		compositionController.IsVisible = true;
		compositionController.CoreWebView2.NavigationStarting += OnNavigationStarting;
		compositionController.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
		compositionController.CoreWebView2.ProcessFailed += OnProcessFailed;
		compositionController.CoreWebView2.DocumentTitleChanged += OnDocumentTitleChanged;

		string url = await HandleFirstNavigationAsync(compositionController.CoreWebView2);
		WireLicence();
		bool linkReplay = _loading?.Link != null;
		if (linkReplay) _loadedUrl = null;
		// With a UI, navigation is deferred through _pendingUrl instead of starting now.
		if (options.Ui)
		{
			_pendingUrl = url;
			if (_loading != null) Lib.Touch(_loading.Id);
		}
		else if (linkReplay) RequestScene(_loading.Id);
		else NavigateTo(url);
		StartMonitors();

		// These are background threads, so they never keep the process alive after exit.
		new Thread(RenderLoop) { Name = Strings.uK(), IsBackground = true }.Start();
		_publishThread = new Thread(PublishLoop) { Name = Strings.uk(), IsBackground = true, Priority = ThreadPriority.AboveNormal }; _publishThread.Start();

		if (uiHost != null)
		{
			await uiHost.Show();
			if (options.UiLive) ((ISessionHost)this).Initialize();
		}
		// This one-shot timer fires once after Seconds. For example, 30 gives 30000 ms.
		if (options.Seconds > 0) _quitTimer = new Timer(OnLayoutChanged, null, options.Seconds * 1000, Timeout.Infinite);
		ProcessQueueAsync();
	}
}
