/*
 * Decides whether a launch is an ordinary one and turns WebView2 startup failures into a message
 * key, display text and an optional retry link. A WebView2RuntimeNotFoundException is told apart
 * from every other exception. Message text comes from the language file first and from built-in
 * English text second.
 */
using Microsoft.Web.WebView2.Core;
using Resources;

namespace App2;

internal static class StartupFailures
{
    public const string Generic = "startFailed";
    public const string MissingRuntime = "startFailedRuntime";
    public const string Again = "startFailedAgain";
    public const string RuntimeLink = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Flags must match a Harness entry exactly, including case; if any one of them is present, the
    /// launch is not normal.
    /// </summary>
    public static bool IsNormalLaunch(string[] args)
        => !Harness.Any(flag => Array.IndexOf(args, flag) >= 0);

    public static string GetStartFailureKey(Exception e)
        => e is WebView2RuntimeNotFoundException ? Strings.Ff() : Strings.FF();

    /// <summary>
    /// In the runtime-missing case the fixed text Strings.FG() is shown instead of the exception
    /// message.
    /// </summary>
    public static string GetStartFailureMessage(Exception e)
        => GetStartFailureKey(e) == Strings.Ff() ? Strings.FG() : e.Message;

    /// <summary>
    /// The Strings.Ff() key gets no link; any other key links to the Strings.FC() section path for
    /// lang.
    /// </summary>
    public static string? GetRetryLink(string key, string lang)
        => key == Strings.Ff() ? null : PrivacySettings.BuildSectionPath(lang, Strings.FC());

    public static string ReadLocalizedLabel(string lang)
    {
        // A result equal to the key itself is treated as a missing entry and replaced with
        // Strings.FH().
        string label = Localizer.Load(Licensing.WebViewHost.Folder, lang)[Strings.Fg()];
        return label != Strings.Fg() ? label : Strings.FH();
    }

    // Falls back to the built-in English text when the language file has no entry for the key.
    public static string ComposeErrorMessage(string key, string lang, string detail)
    {
        string text = Localizer.Load(Licensing.WebViewHost.Folder, lang)[key];
        // When the localized lookup misses, key must be one of English's three keys, or the
        // dictionary indexer throws KeyNotFoundException.
        if (text == key) text = English[key];
        // A blank detail leaves the text unchanged; otherwise the detail follows after
        // Strings.Fh().
        return string.IsNullOrWhiteSpace(detail) ? text : text + Strings.Fh() + detail;
    }

    static readonly string[] Harness = { Strings.FI(), Strings.Fi(), Strings.FJ(), Strings.Be() };

    static readonly Dictionary<string, string> English = new()
    {
        [Strings.FF()] = Strings.Fj(),
        [Strings.Ff()] = Strings.FK(),
        [Strings.Fk()] = Strings.FL(),
    };
}
