using Microsoft.Web.WebView2.Core;

namespace Licensing;

/// <summary>The program's own pages: where they are, their language, and the web views that show them.</summary>
internal sealed partial class WebViewHost
{
  /// <summary>The virtual host the pages are served from.</summary>
  public const string PagesHost = "app.vcb";

  /// <summary>The folder that holds the pages, their strings and prices.</summary>
  public static string Folder => Path.Combine(AppContext.BaseDirectory, "pages");

  /// <summary>The language the pages are shown in.</summary>
  public static string Lang { get; set; } = "en";

  /// <summary>
  /// Sets a web view up for a page: the defaults off, the page's messages on and handed to
  /// <paramref name="onMessage"/>, the pages and the scene thumbnails served from disk.
  /// </summary>
  public static void ConfigureWebView(CoreWebView2Environment env, CoreWebView2 core, string scenesRoot, Action<string> onMessage)
  {
    DisableDefaults(core.Settings);
    core.Settings.IsWebMessageEnabled = true;
    core.SetVirtualHostNameToFolderMapping(PagesHost, Folder, CoreWebView2HostResourceAccessKind.DenyCors);
    core.SetVirtualHostNameToFolderMapping(App2.SceneExport.ThumbHost, scenesRoot, CoreWebView2HostResourceAccessKind.DenyCors);
    core.NewWindowRequested += static (_, a) => a.Handled = true;
    core.WebMessageReceived += (_, e) =>
    {
      string? message;
      try { message = e.TryGetWebMessageAsString(); }
      catch (ArgumentException) { message = e.WebMessageAsJson; }
      if (message != null) onMessage(message);
    };
  }

  /// <summary>The address of a page in the current language.</summary>
  public static string Localize(string page) => "https://" + PagesHost + "/" + page + "?lang=" + Uri.EscapeDataString(Lang);
}
