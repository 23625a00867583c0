using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using App;
using Catalog;
using Licensing;
using Resources;

namespace SceneHost;

internal sealed partial class SceneHost2 : ISessionHost
{
 /// <summary>
 /// Runs once for the first navigation: maps folders, adds start-up scripts and hooks handlers,
 /// then returns the address the view should load.
 /// </summary>
 internal async Task<string> HandleFirstNavigationAsync(CoreWebView2 wv)
 {
  WebViewHost.DisableDefaults(wv.Settings);
  wv.DownloadStarting += DelegateCache.Instance.CancelDownload;
  string req = options.Scene;
  string url;
  // A dev URL scene is loaded as given, and only its own origin is added to the allowed list.
  if (_devUrlScene)
  {
   url = req;
   _allowedOrigins.Add(new Uri(url).GetLeftPart(UriPartial.Authority));
   Console.WriteLine(Strings.uY());
  }
  else
  {
   // A scene given with this prefix is reduced to its local path plus query, so it resolves like a
   // plain name.
   if (req.StartsWith(Strings.uy())) req = new Uri(req).LocalPath + new Uri(req).Query;
   string query = Strings.g();
   int q0 = req.IndexOf('?');
   // The query is split off before path resolution and appended to the final URL again.
   if (q0 >= 0) { query = req.Substring(q0); req = req.Substring(0, q0); }
   if (!BundledFromPack)
    wv.SetVirtualHostNameToFolderMapping(Strings.PY(), ScenesRoot, CoreWebView2HostResourceAccessKind.DenyCors);
   else
    Console.WriteLine(Strings.uZ() + ContentResolver.BundledPack + Strings.uz() + ContentResolver.OpenPack(ContentResolver.BundledPack).Channel + Strings.bB());
   Directory.CreateDirectory(Lib.CustomRoot);
   if (Lib.Company is { } cs) Directory.CreateDirectory(cs.Root);
   if (Lib.Catalog is { } cf) Directory.CreateDirectory(cf.Root);
   wv.SetVirtualHostNameToFolderMapping(Strings.VA(), Path.Combine(AppContext.BaseDirectory, Strings.DV()), CoreWebView2HostResourceAccessKind.DenyCors);
   wv.SetVirtualHostNameToFolderMapping(Strings.Va(), Path.Combine(AppContext.BaseDirectory, Strings.VB()), CoreWebView2HostResourceAccessKind.DenyCors);
   Lib.CustomRemoved += OnCustomRemoved;
   foreach (var pending in Lib.PendingClears)
    QueueUiAction(new PendingHostClosure { Owner = this, pending = pending }.Activate);
   Lib.InUse = GetLoadingScene;
   Lib.Changed += RequestReconcile;
   // A library scene is used only when there is no query; any query forces the folder path below.
   if (query.Length == 0 && Lib.FindScene(req) is { } libScene)
   {
    SceneDefinition scene = SwitchTarget(libScene) ?? libScene;
    url = BuildSceneUrl(scene);
    _loading = scene; _loadedUrl = url; _manifest = Lib.GetManifest(scene, true);
    await LoadSceneAsync(wv, scene);
   }
   else
   {
    // A name containing a slash, backslash or dot is taken as a path; a bare name means that
    // folder under ScenesRoot plus a fixed file name.
    string dir = req.IndexOfAny(new[] { '\\', '/', '.' }) >= 0 ? Path.GetFullPath(req) : Path.Combine(ScenesRoot, req, Strings.GD());
    // Paths that resolve outside ScenesRoot, or don't exist, stop start-up.
    if (!IsInsideRoot(dir, ScenesRoot) || !ContentResolver.Exists(dir)) throw new InvalidOperationException(Strings.Vb() + ScenesRoot + Strings.au() + dir);
    string rel = Path.GetRelativePath(ScenesRoot, dir).Replace('\\', '/');
    // Each segment is escaped on its own so the slashes survive, e.g. "a b/c" becomes "a%20b/c".
    url = Strings.VC() + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)) + query;
   }
  }
  var origin = new Uri(url).GetLeftPart(UriPartial.Authority);
  _allowedOrigins.Add(Strings.fH());
  if (!_devUrlScene) { _allowedOrigins.Add(Strings.Gh()); _allowedOrigins.Add(Strings.fh()); _allowedOrigins.Add(Strings.GI()); _allowedOrigins.Add(Strings.Gi()); }
  // The caller overlay is never enabled for a dev URL scene.
  var caller = options.Caller && !_devUrlScene;
  Console.WriteLine($"{Strings.Vc()}{url}{Strings.VD()}{origin}{Strings.Vd()}{(caller ? Strings.Cl() : _devUrlScene ? Strings.Ve() : Strings.VE())}");
  wv.PermissionRequested += OnPermissionRequested;
  wv.GetDevToolsProtocolEventReceiver(Strings.TS()).DevToolsProtocolEventReceived += DelegateCache.Instance.LogConsoleEvent;
  wv.GetDevToolsProtocolEventReceiver(Strings.Ts()).DevToolsProtocolEventReceived += DelegateCache.Instance.LogExceptionEvent;
  wv.GetDevToolsProtocolEventReceiver(Strings.VF()).DevToolsProtocolEventReceived += OnDevToolsEvent;
  wv.GetDevToolsProtocolEventReceiver(Strings.Vf()).DevToolsProtocolEventReceived += DelegateCache.Instance.LogFrameConsoleEvent;
  wv.GetDevToolsProtocolEventReceiver(Strings.VG()).DevToolsProtocolEventReceived += DelegateCache.Instance.LogFrameExceptionEvent;
  if (ConsoleAttach.OutputGoesSomewhere)
  { await wv.CallDevToolsProtocolMethodAsync(Strings.TT(), Strings.GT()); await wv.CallDevToolsProtocolMethodAsync(Strings.Vg(), Strings.VH()); }
  await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.sr());
  await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.sS());
  if (!_devUrlScene)
   await wv.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Strings.QC(), Strings.Vh())));
  await wv.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Strings.QC(), Strings.VI())));
  if (EmbeddedResources.ReadStyleText() is { } engineCsp)
  {
   await wv.AddScriptToExecuteOnDocumentCreatedAsync(engineCsp.Replace(Strings.Vi(),
    JsonSerializer.Serialize(new Dictionary<string, object> { [Strings.VJ()] = _veilNonce })));
   wv.DOMContentLoaded += OnDomContentLoaded;
  }
  if (options.Licence is not null)
  {
   string nsp = CurrentWatermark(), boot = EmbeddedResources.ReadScriptText();
   // A missing boot script is fatal unless the watermark equals this value.
   if (boot is null && nsp != Strings.FS()) { ConsoleLogger.WriteTimestamped(Strings.Vj()); throw new InvalidOperationException(Strings.VK()); }
   Dictionary<string, object> cfg = new() { [Strings.VJ()] = _markNonce, [Strings.Du()] = nsp, [Strings.Vk()] = EmbeddedResources.ReadFontDataUri() };
   // Empty text stands in for a missing boot script so the Replace below still runs.
   boot ??= Strings.g();
   var bootScript = boot.Replace(Strings.VL(), JsonSerializer.Serialize(cfg));
   // With the caller overlay on, this folder is mapped in the caller block instead.
   if (!caller) { wv.SetVirtualHostNameToFolderMapping(Strings.Vl(), Path.Combine(AppContext.BaseDirectory, Strings.QC()), CoreWebView2HostResourceAccessKind.Allow); _allowedOrigins.Add(Strings.VM()); }
   await wv.AddScriptToExecuteOnDocumentCreatedAsync(bootScript);
   wv.DOMContentLoaded += OnDomContentLoadedReset;
  }
  string? clipEsc = null;
  if (caller)
  {
   string callerSource = Path.Combine(AppContext.BaseDirectory, Strings.QC());
   wv.SetVirtualHostNameToFolderMapping(Strings.Vl(), callerSource, CoreWebView2HostResourceAccessKind.Allow);
   _allowedOrigins.Add(Strings.VM());
   if (options.CallerClip is { } clip)
   {
    // Relative clip names resolve under ClipsRoot, and rooted paths must still lie inside it.
    string clipPath = Path.IsPathRooted(clip) ? clip : Path.Combine(ClipsRoot, clip);
    if (!IsInsideRoot(clipPath, ClipsRoot) || !File.Exists(clipPath))
     throw new InvalidOperationException(Strings.Vm() + ClipsRoot + Strings.au() + clipPath);
    wv.SetVirtualHostNameToFolderMapping(Strings.VN(), ClipsRoot, CoreWebView2HostResourceAccessKind.Allow);
    _allowedOrigins.Add(Strings.Vn());
    clipEsc = Strings.VO() + Uri.EscapeDataString(Path.GetFileName(clipPath));
   }
   var bootCfg = new Dictionary<string, object>();
   bootCfg[Strings.Vo()] = Strings.VP();
   bootCfg[Strings.Vp()] = new[] { Strings.fH(), Strings.Gh(), Strings.fh(), Strings.GI(), Strings.Gi() };
   bootCfg[Strings.ig()] = true;
   // An empty webcam option falls back to the UI host's choice, or to empty text without a UI
   // host.
   bootCfg[Strings.dR()] = options.Webcam == Strings.g() ? uiHost?.WebcamWanted ?? Strings.g() : options.Webcam;
   bootCfg[Strings.Ip()] = clipEsc;
   // The template and settings are kept on the instance so the boot script can be rebuilt later.
   _bootTemplate = File.ReadAllText(Path.Combine(callerSource, Strings.VQ()));
   _bootCfg = bootCfg;
   _bootId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(_bootTemplate.Replace(Strings.uw(), JsonSerializer.Serialize(bootCfg)));
   if (uiHost is not null) { await SetCallerScriptAsync(wv, uiHost.CallerWanted); await SetLightScriptAsync(wv, uiHost.SceneLighting); await InstallOthersScriptAsync(wv, uiHost.IncludeOthers); }
   string mk = Strings.Vq();
   string note;
   if (clipEsc is null)
   {
    if (options.FakeWebcam is null)
    {
     var wanted = bootCfg[Strings.dR()] as string;
     note = Strings.dR() + (wanted is { Length: > 0 } ? Strings.VR() + wanted + Strings.ex() : Strings.g());
    }
    else note = Strings.Vr() + options.FakeWebcam;
   }
   else note = Strings.VS() + clipEsc;
   Console.WriteLine(mk + note);
  }
  wv.AddWebResourceRequestedFilter(Strings.FQ(), CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
  wv.WebResourceRequested += OnWebResourceRequested;
  wv.NavigationStarting += OnNavigationBlocked;
  wv.FrameNavigationStarting += OnFrameNavigationStarting;
  wv.NewWindowRequested += OnNewWindowRequested;
  return url;
 }

 /// <summary>
 /// Failures are written to the console and never thrown, so a partly written file may be left
 /// behind.
 /// </summary>
 internal async Task SaveScreenshotAsync(string path)
 {
  try
  {
   using (var file = File.Create(path))
    await ((CoreWebView2Controller)compositionController).CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
   ConsoleLogger.WriteTimestamped(Strings.Vs() + path);
  }
  catch (Exception e) { Console.WriteLine(Strings.VT() + e.Message); }
 }

 internal async Task SetCallerScriptAsync(CoreWebView2 wv, bool on)
 {
  // The previous script is removed first so toggles don't pile up. Removal errors are ignored, and
  // the id is cleared either way.
  if (_callerScriptId != null) { try { wv.RemoveScriptToExecuteOnDocumentCreated(_callerScriptId); } catch { } _callerScriptId = null; }
  // In this case the call only clears the earlier script.
  if (!options.Caller || _devUrlScene) return;
  _callerScriptId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.Vt() + (on ? Strings.HX() : Strings.jW()) + Strings.VU());
 }

 internal async Task SetLightScriptAsync(CoreWebView2 wv, bool on)
 {
  if (_lightScriptId != null) { try { wv.RemoveScriptToExecuteOnDocumentCreated(_lightScriptId); } catch { } _lightScriptId = null; }
  if (!options.Caller || _devUrlScene) return;
  _lightScriptId = await wv.AddScriptToExecuteOnDocumentCreatedAsync(Strings.Vu() + (on ? Strings.HX() : Strings.jW()) + Strings.VU());
 }
}
