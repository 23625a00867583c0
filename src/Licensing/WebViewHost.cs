/*
 * Hosts a WebView2 composition controller inside a composition ContainerVisual in one of two
 * modes. In the filtered mode built by CreateAsync, browser traffic goes through a local
 * TunnelProxy and is limited to https on port 443 for hosts passing HostAllowlist.MachineFilter.
 * In the custom mode built by CreateHostAsync, a BridgeOptions host is mapped onto a local folder
 * and requests are judged by UrlPolicy, with page console and exception events forwarded to it.
 * Both factories configure the controller, call Attach to register handlers and then add startup
 * scripts before any navigation happens. NavigateAsync records the page that the filters check
 * against and shows the surface only after a successful load.
 */
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using App;
using Catalog;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using Messages = Licensing.Resources.Messages;

namespace Licensing;

internal sealed partial class WebViewHost : IDisposable
{
  /// <summary>
  /// Its port is written into the browser arguments in filtered mode; it is null in custom mode, so
  /// every null-conditional call on it is skipped there.
  /// </summary>
  private readonly TunnelProxy _proxy;
  /// <summary>
  /// Set only through the object initializer in CreateHostAsync. Being non-null switches Attach to
  /// the custom handlers and changes the navigation log label and permission logging.
  /// </summary>
  private BridgeOptions _custom;
  private CoreWebView2Environment _env;
  private CoreWebView2CompositionController _ctl;
  /// <summary>
  /// The current navigation target. While it is null, IsAllowedUrl rejects every URL and SetVisible
  /// does nothing.
  /// </summary>
  private Uri _page;
  private readonly Func<string, bool> _hostAllowed;
  // null means "allow any https host"

  public ContainerVisual Visual { get; }
  public event Action Failed;                  // raised when the browser or renderer process dies

  /// <summary>
  /// The unfiltered form creates no proxy and no host filter, so custom hosts depend on UrlPolicy
  /// alone.
  /// </summary>
  private WebViewHost(Compositor comp, int w, int h, bool unfiltered = false)
  {
    _hostAllowed = unfiltered ? null : HostAllowlist.MachineFilter;
    _proxy       = unfiltered ? null : new TunnelProxy(null, _hostAllowed, null, null, null);
    Visual       = comp.CreateContainerVisual();
    Visual.Size  = new Vector2(w, h);
  }

  public static async Task<WebViewHost> CreateAsync(nint hwnd, Compositor comp, int w, int h)
  {
    var host = new WebViewHost(comp, w, h);
    var data = AppConfig.CombinePath(new[] { Messages.ProxiedDataFolderName() });
    // The proxy port is spliced between a prefix and a suffix. This dereferences _proxy, so it
    // only works with the filtered constructor used above.
    var args = Messages.ProxyArgumentPrefix() + host._proxy.Port + Messages.ProxyArgumentSuffix() + Messages.ExtraBrowserArguments();
    ProcessArguments.RemoveHostileEnvironment(false);
    // Uses a data folder separate from the one in CreateEnvironmentAsync, and clears the process
    // environment first so the browser starts from the cleaned state.
    host._env = await CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = args });

    var ctl  = await host._env.CreateCoreWebView2CompositionControllerAsync(hwnd);
    host._ctl = ctl;

    ctl.RootVisualTarget             = host.Visual;
    // Scale detection is off and the scale is pinned at 1.0, so the pixel Bounds match the
    // visual's w by h Size exactly.
    ctl.ShouldDetectMonitorScaleChanges = false;
    ctl.RasterizationScale           = 1.0;
    ctl.Bounds                       = new Rectangle(0, 0, w, h);
    ctl.DefaultBackgroundColor       = Color.White;
    ctl.IsVisible                    = false;     // shown once a page has loaded

    // Attach runs before the startup scripts and before any navigation, so the settings, filters
    // and handlers cover the very first request.
    host.Attach(ctl.CoreWebView2);

    await ctl.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Messages.StartupScript());
    await ctl.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Messages.SecondStartupScript());
    return host;
  }

  private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
  {
    var data = AppConfig.CombinePath(new[] { Messages.DataFolderName() });
    ProcessArguments.RemoveHostileEnvironment(false);
    return CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = Messages.BrowserArguments() });
  }

  /// <summary>
  /// Opens a throwaway windowed controller in the shared data folder, sends one DevTools call
  /// carrying the origin and a fixed permission, and closes the controller in finally. COM, invalid
  /// operation and argument failures return false; any other exception propagates.
  /// </summary>
  public static async Task<bool> SetDevToolsOriginAsync(nint hwnd, string origin)
  {
    try
    {
      var env  = await CreateEnvironmentAsync();
      var ctl  = await env.CreateCoreWebView2ControllerAsync(hwnd);
      try
      {
        await ctl.CoreWebView2.CallDevToolsProtocolMethodAsync(Messages.DevToolsOriginMethod(), JsonSerializer.Serialize(new { origin, permission = Messages.DevToolsOriginPermission() }));
        return true;
      }
      finally
      {
        ctl.Close();
      }
    }
    catch (Exception e) when (e is COMException or InvalidOperationException or ArgumentException) { return false; }
  }

  public static async Task<WebViewHost> CreateHostAsync(nint hwnd, Compositor comp, int w, int h, BridgeOptions host, Color bg)
  {
    // The initializer assigns _custom right after construction and before Attach reads it, which
    // routes this instance to the custom handlers.
    var custom = new WebViewHost(comp, w, h, unfiltered: true) { _custom = host };
    custom._env = await CreateEnvironmentAsync();
    var ctl    = await custom._env.CreateCoreWebView2CompositionControllerAsync(hwnd);
    custom._ctl = ctl;

    ctl.RootVisualTarget                = custom.Visual;
    ctl.ShouldDetectMonitorScaleChanges = false;
    ctl.RasterizationScale              = 1.0;
    ctl.Bounds                          = new Rectangle(0, 0, w, h);
    ctl.DefaultBackgroundColor          = bg;
    ctl.IsVisible                       = false;

    var wv = ctl.CoreWebView2;
    custom.Attach(wv);
    await wv.AddScriptToExecuteOnDocumentCreatedAsync(Messages.StartupScript());
    await wv.AddScriptToExecuteOnDocumentCreatedAsync(Messages.SecondStartupScript());
    // Serves the BridgeOptions folder under its virtual host name with DenyCors resource access.
    wv.SetVirtualHostNameToFolderMapping(host.Host, host.Folder, CoreWebView2HostResourceAccessKind.DenyCors);

    // The two handlers forward each event's JSON parameters to the BridgeOptions Console and
    // Exception methods.
    var logger = new
    {
      host,
      console = new EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>((_, a) => host.Console(a.ParameterObjectAsJson)),
      errors  = new EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>((_, a) => host.Exception(a.ParameterObjectAsJson))
    };
    wv.GetDevToolsProtocolEventReceiver(Messages.ConsoleEventName()).DevToolsProtocolEventReceived += logger.console;
    wv.GetDevToolsProtocolEventReceiver(Messages.ExceptionEventName()).DevToolsProtocolEventReceived += logger.errors;

    // Both receivers are registered either way, but the DevTools call below is made only when
    // ConsoleAttach.OutputGoesSomewhere is true.
    if (ConsoleAttach.OutputGoesSomewhere)
      await wv.CallDevToolsProtocolMethodAsync(Messages.EnableRuntimeMethod(), Messages.EmptyParams());
    return custom;
  }

  /// <summary>
  /// Shared by both modes through Attach. It switches off page-to-host messaging, host objects,
  /// built-in dialogs, menus, accelerators, autofill, password saving and error pages.
  /// </summary>
  internal static void DisableDefaults(CoreWebView2Settings s)
  {
    s.IsWebMessageEnabled                = false;
    s.AreHostObjectsAllowed              = false;
    s.AreDefaultScriptDialogsEnabled     = false;
    s.AreDefaultContextMenusEnabled      = false;
    s.IsStatusBarEnabled                 = false;
    s.IsZoomControlEnabled               = false;
    s.AreBrowserAcceleratorKeysEnabled    = false;
    s.IsGeneralAutofillEnabled           = false;
    s.IsPasswordAutosaveEnabled          = false;
    s.IsBuiltInErrorPageEnabled          = false;
    s.AreDevToolsEnabled                 = false;  // DevTools protocol calls stay available
  }

  private void Attach(CoreWebView2 wv)
  {
    DisableDefaults(wv.Settings);

    // New windows are marked handled without supplying a window, and downloads and basic-auth
    // prompts are cancelled, so none of them reach the user.
    wv.IsMuted = true;
    wv.ProcessFailed        += OnProcessFailed;
    wv.PermissionRequested  += OnPermissionRequested;
    wv.NewWindowRequested          += static (_, a) => a.Handled = true;
    wv.DownloadStarting            += static (_, a) => a.Cancel  = true;
    wv.BasicAuthenticationRequested += static (_, a) => a.Cancel  = true;

    // Custom mode returns here, so the filtered navigation and resource handlers below are never
    // registered for it.
    if (_custom is not null) { AttachCustom(wv); return; }

    wv.NavigationStarting    += OnNavigationStarting;
    wv.FrameNavigationStarting += OnFrameNavigationStarting;
    // The all-requests filter with every context and source kind makes each request raise
    // WebResourceRequested.
    wv.AddWebResourceRequestedFilter(Messages.AllRequestsFilter(), CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
    wv.WebResourceRequested  += OnWebResourceRequested;
  }

  private void AttachCustom(CoreWebView2 wv)
  {
    wv.NavigationStarting      += OnCustomNavigationStarting;
    wv.FrameNavigationStarting += static (_, e) =>
    {
      // The comment and log call leave this handler closed under static.
      e.Cancel = true;   // no subframes; the page is the whole surface
      ConsoleLogger.WriteTimestamped(Messages.FrameBlockedPrefix() + Truncate(e.Uri));
    };
    wv.WebMessageReceived      += static (_, _) => ConsoleLogger.WriteTimestamped(Messages.WebMessageIgnored());
    wv.AddWebResourceRequestedFilter(Messages.AllRequestsFilter(), CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
    wv.WebResourceRequested    += OnCustomWebResourceRequested;
  }

  private bool IsAllowedUrl(string url) =>
    _page is not null
    && Uri.TryCreate(url, UriKind.Absolute, out var u)
    && u.Scheme == Uri.UriSchemeHttps && u.Port == 443
    && (_hostAllowed is null || _hostAllowed(u.IdnHost));

  /// <summary>
  /// A 250-character URL becomes its first 200 characters plus the marker. Strings of 200
  /// characters or fewer pass through unchanged.
  /// </summary>
  private static string Truncate(string u) => u.Length > 200 ? u[..200] + Messages.TruncationMarker() : u;

  /// <summary>
  /// Returns true only if NavigationCompleted reports success within 20000 ms. A timeout or a
  /// Failed event gives false. _page and the proxy page are set before Navigate so the first
  /// NavigationStarting for this URL passes IsAllowedUrl. Continuations run asynchronously so that
  /// completing the task from an event handler does not resume this method inline.
  /// </summary>
  public async Task<bool> NavigateAsync(Uri url)
  {
    var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    void OnCompleted(object s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
    var wv = _ctl.CoreWebView2;
    _page = url;
    _proxy?.SetPage(url);
    wv.NavigationCompleted += OnCompleted;
    Failed += OnFailed;
    try
    {
      wv.Navigate(url.AbsoluteUri);

      // A completion that arrives after the timeout is ignored, because both handlers are detached
      // in finally.
      var first = await Task.WhenAny(done.Task, Task.Delay(20000));
      var ok    = first == done.Task && done.Task.Result;
      // The surface becomes visible only on success and is hidden again otherwise.
      _ctl.IsVisible = ok;
      ConsoleLogger.WriteTimestamped($"{(_custom is not null ? Messages.CustomLabel() : Messages.BuiltInLabel())}{Messages.HostSeparator()}{url.Host}{Messages.FieldSeparator()}{(ok ? Messages.LoadedStatus() : Messages.FailedStatus())}");
      return ok;
    }
    finally
    {
      Failed -= OnFailed;
      // Detaching can throw once the controller is gone. Those two exception types are swallowed
      // so the result or the original exception still propagates.
      try { wv.NavigationCompleted -= OnCompleted; }
      catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    void OnFailed() => done.TrySetResult(false);
  }

  public Uri Page => _page;

  public Task<string> ExecuteScriptAsync(string script) => _ctl.CoreWebView2.ExecuteScriptAsync(script);

  /// <summary>
  /// Returns null on timeout, while the evaluation keeps running, and also when the result has no
  /// value property. A value that is neither a string nor null makes GetString throw.
  /// </summary>
  public async Task<string> EvaluateAsync(string expression, int timeoutMs)
  {
    var eval = _ctl.CoreWebView2.CallDevToolsProtocolMethodAsync(Messages.EvaluateMethod(), JsonSerializer.Serialize(new { expression, returnByValue = true, awaitPromise = true }));
    var first = await Task.WhenAny(eval, Task.Delay(timeoutMs));
    if (first != eval) return null;
    using var doc = JsonDocument.Parse(await eval);
    return doc.RootElement.GetProperty(Messages.ResultProperty()).TryGetProperty(Messages.ValueProperty(), out var v) ? v.GetString() : null;
  }

  /// <summary>
  /// Ignored until a controller exists and a page has been set.
  /// </summary>
  public void SetVisible(bool visible) { if (_ctl is not null && _page is not null ) _ctl.IsVisible = visible; }

  public void Reset()
  {
    // Clearing the page first makes IsAllowedUrl and the proxy stop accepting the old page before
    // the surface is hidden.
    _page = null;
    _proxy?.SetPage(null);
    if (_ctl is null) return;
    _ctl.IsVisible = false;
    try { _ctl.CoreWebView2.Navigate(Messages.BlankPageUri()); }
    catch (Exception e) when (e is COMException or InvalidOperationException) { }
  }

  /// <summary>
  /// Proxy disposal sits outside the try, so it still runs if Reset or Close throws one of the
  /// swallowed exception types.
  /// </summary>
  public void Dispose()
  {
    try {
      Reset();
      _ctl?.Close();
    } catch (Exception e) when (e is COMException or InvalidOperationException ) { }
    _proxy?.Dispose();
  }

  private void OnProcessFailed(object _, CoreWebView2ProcessFailedEventArgs e)
  {
    ConsoleLogger.WriteTimestamped(Messages.ProcessFailedPrefix() + e.ProcessFailedKind + Messages.FieldSeparator() + e.Reason);
    // Only browser exits and renderer exits or hangs raise Failed. Other kinds are logged only.
    if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
      Failed?.Invoke();
  }

  // Every permission request is denied explicitly.
  private void OnPermissionRequested(object _, CoreWebView2PermissionRequestedEventArgs e)
  {
    e.State = CoreWebView2PermissionState.Deny;
    // Only custom mode logs denials. The origin is reduced to scheme and authority, and NoValue is
    // used when the URI does not parse.
    if (_custom is not null) ConsoleLogger.WriteTimestamped(
      Messages.PermissionDeniedPrefix()
      + e.PermissionKind
      + Messages.PermissionOriginPrefix()
      + (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : Messages.NoValue())
      + Messages.PermissionSuffix());
  }

  private void OnNavigationStarting(object _, CoreWebView2NavigationStartingEventArgs e)
  {
    if (!IsAllowedUrl(e.Uri)) { e.Cancel = true; ConsoleLogger.WriteTimestamped(Messages.NavigationBlockedPrefix() + Truncate(e.Uri)); }
  }

  private void OnFrameNavigationStarting(object _, CoreWebView2NavigationStartingEventArgs e)
  {
    // Subframes may also load the blank page and one fixed extra URI, in addition to allowlisted
    // URLs.
    if (!IsAllowedUrl(e.Uri) && e.Uri != Messages.BlankPageUri() && e.Uri != Messages.AllowedFrameUri()) e.Cancel = true;
  }

  private void OnWebResourceRequested(object _, CoreWebView2WebResourceRequestedEventArgs e)
  {
    var url = e.Request.Uri;
    // URLs with either fixed prefix pass unchecked. Any other request failing IsAllowedUrl gets a
    // synthetic 403 instead of reaching the network.
    if (url.StartsWith(Messages.FirstAllowedPrefix()) || url.StartsWith(Messages.SecondAllowedPrefix()) || IsAllowedUrl(url)) return;
    e.Response = _env.CreateWebResourceResponse(null, 403, Messages.ForbiddenReason(), Messages.NoValue());
  }

  private void OnCustomNavigationStarting(object _, CoreWebView2NavigationStartingEventArgs e)
  {
    if (!UrlPolicy.IsAllowedOrigin(e.Uri, _custom.Host)) { e.Cancel = true; ConsoleLogger.WriteTimestamped(Messages.CustomNavigationBlockedPrefix() + Truncate(e.Uri)); }
  }

  private void OnCustomWebResourceRequested(object _, CoreWebView2WebResourceRequestedEventArgs e)
  {
    var url = e.Request.Uri;
    // The policy sees the method, URL, resource context and mapped host. Allow passes the request
    // through, Library hands it off, and anything else is answered with 403 and logged.
    switch (UrlPolicy.EvaluateResourcePolicy(e.Request.Method, url, e.ResourceContext, _custom.Host))
    {
      case AccessDecision.Allow:
        return;
      case AccessDecision.Library:
        // The task is discarded, so this handler returns without awaiting the fetch through the
        // host's fetcher.
        _ = WebResourceHandler.HandleRequestAsync(_env, e, url, _custom.Fetcher(), Console.WriteLine);
        return;
      default:
        e.Response = _env.CreateWebResourceResponse(null, 403, Messages.ForbiddenReason(), Messages.NoValue());
        ConsoleLogger.WriteTimestamped(Messages.ResourceBlockedPrefix() + e.ResourceContext + Messages.ResourceUrlPrefix() + Truncate(url));
        return;
    }
  }
}
