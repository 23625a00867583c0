/*
 * Wraps a WebView2 host for one fixed scene URL, together with a PageWatcher that runs scripts
 * through that host. CreateAsync awaits the host before construction, and IsLoadedAsync navigates
 * to Url. The bridge is started and stopped on its own.
 */
using App2;
using Licensing;
using Windows.UI.Composition;

namespace Catalog;

// A scene page in a WebView2 composition surface, with a bridge that watches the page.
internal sealed class SceneView : IDisposable
{
    readonly WebViewHost _share;
    readonly PageWatcher _bridge;

    public Uri Url { get; }
    public ContainerVisual Visual => _share.Visual;
    public event Action? Failed { add => _share.Failed += value; remove => _share.Failed -= value; }

    SceneView(WebViewHost c, Uri d)
    {
        _share = c;
        Url = d;
        // The watcher gets the host's script runner and a check of whether the host currently has
        // a page.
        _bridge = new PageWatcher(_share.ExecuteScriptAsync, () => _share.Page != null);
    }

    public static async Task<SceneView> CreateAsync(nint hwnd, Compositor comp, int w, int h, Uri url)
        => new(await WebViewHost.CreateAsync(hwnd, comp, w, h), url);
    public Task<bool> IsLoadedAsync()
        => _share.NavigateAsync(Url);

    /// <summary>
    /// Suspending hides the view and resuming shows it.
    /// </summary>
    public void SetSuspended(bool c)
        => _share.SetVisible(!c);

    public void StopBridge()
        => _bridge.ResetResend();

    public void StartBridge(Func<string, Task>? c, Func<bool> d, Func<bool>? readLight = null,
                  Func<IReadOnlyList<string>>? eventIds = null, Action<IReadOnlyDictionary<string, TimeWindow>>? onEvents = null)
        => _bridge.Start(c, d, readLight, null, eventIds, onEvents);

    public Task<string?> ExecuteScript(string c)
        => _share.ExecuteScriptAsync(c);

    // The page's scene declaration JSON, if it has one.
    public Task<string?> ReadStateAsync()
        => _share.EvaluateAsync(SceneManifest.ManifestScript, 3000);
    /// <summary>
    /// The bridge is disposed before the host that its script runner points at.
    /// </summary>
    public void Dispose()
    {
        _bridge.Dispose();
        _share.Dispose();
    }
}
