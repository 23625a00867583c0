/*
 * Wraps a WebViewHost whose visual sits in a composition tree and pairs it with a PageWatcher that
 * runs scripts through that host. Pages come only from the async factories, since the constructor
 * is private. Script calls go through RunScriptAsync, which turns COM and invalid-operation
 * failures into a fixed reply.
 */
namespace Catalog;

using System.Drawing;
using System.Runtime.InteropServices;
using App2;
using Licensing;
using Windows.UI.Composition;

/// <summary>A web page shown on a composition visual, with a bridge to the page's script.</summary>
internal sealed class WebPage : IDisposable
{
    private readonly WebViewHost _share;
    private readonly PageWatcher _bridge;

    public string Folder { get; }
    public string? PageUrl { get; }

    public ContainerVisual Visual => _share.Visual;

    public event Action Failed
    {
        add => _share.Failed += value;
        remove => _share.Failed -= value;
    }

    private WebPage(WebViewHost share, string folder, string? pageUrl)
    {
        _share = share; Folder = folder; PageUrl = pageUrl;
        // The watcher runs script through the host and treats the page as live only while
        // share.Page is not null.
        _bridge = new PageWatcher(share.ExecuteScriptAsync, () => share.Page != null);
    }

    public static async Task<WebPage> CreateAsync(nint hwnd, Compositor comp, int w, int h, BridgeOptions host, Color bg, string? pageUrl)
    {
        WebViewHost share = await WebViewHost.CreateHostAsync(hwnd, comp, w, h, host, bg);
        return new WebPage(share, host.Folder, pageUrl);
    }

    /// <summary>Creates the page over a transparent background.</summary>
    public static Task<WebPage> CreateWithDefaultColorAsync(nint hwnd, Compositor comp, int w, int h, BridgeOptions host, string pageUrl)
        => CreateAsync(hwnd, comp, w, h, host, Color.Transparent, pageUrl);

    /// <summary>
    /// This needs a non-null PageUrl, because CreateAsync accepts null and new Uri(null) throws.
    /// </summary>
    public Task<bool> CheckPageAsync() => _share.NavigateAsync(new Uri(PageUrl!));

    public void SetVisible(bool on) => _share.SetVisible(on);

    public void StartBridge() => _bridge.ResetResend();

    public void ConfigureBridge(Func<string, Task> playAt, Func<bool> getMuted,
                     Func<bool>? readLight = null, Func<Task>? tick = null,
                     Func<IReadOnlyList<string>>? eventIds = null,
                     Action<IReadOnlyDictionary<string, TimeWindow>>? onEvents = null) => _bridge.Start(playAt, getMuted, readLight, tick, eventIds, onEvents);

    public async Task<string> ReadStateAsync()
    {
        // Any failure becomes text, a prefix plus the exception type name, so callers never get an
        // exception.
        try { return await _share.EvaluateAsync(Resources.Strings.sL(), 9000) ?? Resources.Strings.sl(); }
        catch (Exception e) { return Resources.Strings.sM() + e.GetType().Name; }
    }

    public async Task<string> RunScriptAsync(string js)
    {
        try { return await _share.ExecuteScriptAsync(js); }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        { return Resources.Strings.jW(); }
    }

    /// <summary>
    /// Fire-and-forget: the script's result and any fault are dropped.
    /// </summary>
    public void PostJson(string cfg) => _ = RunScriptAsync(SceneScripts.Configure(cfg));

    /// <summary>
    /// The script's reply is passed to SceneScripts.WasTaken, whose answer becomes the task result.
    /// </summary>
    public Task<bool> PostJsonChecked(string cfg, long revision)
        => RunScriptAsync(SceneScripts.Configure(cfg, revision)).ContinueWith(t => SceneScripts.WasTaken(t.Result));

    /// <summary>
    /// Passes the host with the FO prefix from UrlPolicy.PrefixPath to
    /// WebViewHost.SetDevToolsOriginAsync.
    /// </summary>
    public static async Task<bool> NavigateHostAsync(nint hwnd, string host)
        => await WebViewHost.SetDevToolsOriginAsync(hwnd, UrlPolicy.PrefixPath(host));

    public void Dispose()
    {
        // The watcher goes first because its script delegate points into the host that is disposed
        // next.
        _bridge.Dispose();
        _share.Dispose();
    }
}
