/*
 * Holds launch settings as a plain bag of public fields, and serves WebView2 resource requests
 * through a CachingFetcher. The request handler takes a deferral, reads the caller's user-agent
 * header, fetches the URL, wraps the returned body and content type in a WebView2 response, and
 * logs one line with status, mode and size.
 */
using Microsoft.Web.WebView2.Core;

namespace App;

internal sealed class LaunchOptions
{
    public string Scene = Resources.Strings.g();
    public string Convert = Resources.Strings.ae();
    public string ControlFile = null!;
    public int Seconds;
    public bool NoCamera;
    public double? RestAfter;
    public string FakeWebcam = null!;
    public bool Caller = true;
    public string CallerClip = null!;
    public string Webcam = Resources.Strings.g();
    public global::Licensing.LicenseManager Licence = null!;
    public string StartCommand = null!;
    public string PipeSuffix = null!;
    public global::Catalog.SceneLibrary Library = null!;
    public AppSettings UiOptions = new();
    public bool Ui;
    public bool UiLive;
    public string UiSettingsFile = null!;
}

internal static class WebResourceHandler
{
    public static async Task HandleRequestAsync(CoreWebView2Environment env,
        CoreWebView2WebResourceRequestedEventArgs e, string url, CachingFetcher fetcher, Action<string> log)
    {
        // The deferral makes WebView2 wait for this async reply, and the finally block completes
        // it even when fetching or building the response throws.
        var deferral = e.GetDeferral();
        try
        {
            string userAgent = Resources.Strings.g();
            // A failure to read the header is swallowed, so the fetch still runs with the fallback
            // user agent.
            try
            {
                userAgent = e.Request.Headers.GetHeader(Resources.Strings.Pb()) ?? Resources.Strings.g();
            }
            catch { }
            var (reply, mode) = await fetcher.FetchAsync(url, userAgent);
            string headers = Resources.Strings.gJ() + reply.ContentType + Resources.Strings.Pf();
            // Status 200 gets one reason phrase and every other status, including the fetcher's
            // 502, gets the other.
            e.Response = env.CreateWebResourceResponse(new MemoryStream(reply.Body), reply.Status,
                reply.Status == 200 ? Resources.Strings.gl() : Resources.Strings.PG(), headers);
            log(DateTime.Now.ToString(Resources.Strings.n()) + Resources.Strings.Pg() + reply.Status +
                Resources.Strings.PH() + mode + Resources.Strings.Gl() + reply.Body.Length +
                Resources.Strings.Ph() + Shorten(url));
        }
        catch (Exception ex)
        {
            // Nested try, so a failure to build the 502 reply still lets the log line and deferral
            // completion run.
            try { e.Response = env.CreateWebResourceResponse(null, 502, Resources.Strings.PG(), Resources.Strings.g()); } catch { }
            log(DateTime.Now.ToString(Resources.Strings.n()) + Resources.Strings.PI() + Shorten(url) +
                Resources.Strings.au() + ex.GetType().Name);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Example: a 250-character URL logs as its first 200 characters plus a suffix; 200 or fewer
    /// pass unchanged.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length > 200 ? text.Substring(0, 200) + Resources.Strings.ad() : text;
}
