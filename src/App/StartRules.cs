using System.Globalization;
using Microsoft.Win32;
using Resources;

namespace App;

/// <summary>
/// What an install of the program left on this computer for the current user: its data folder,
/// its start-at-login entry and its link-scheme registration, each named only when present.
/// </summary>
internal static class InstallTraces
{
    public static IEnumerable<string> Find(string processPath, string folder, string runKey, string classesRoot)
    {
        if (Directory.Exists(folder)) yield return folder;
        if (!OperatingSystem.IsWindows()) yield break;
        using (var run = Registry.CurrentUser.OpenSubKey(runKey))
            foreach (var name in run?.GetValueNames() ?? [])
                if (run!.GetValue(name) is string command && command.Contains(processPath, StringComparison.OrdinalIgnoreCase))
                    yield return @"HKCU\" + runKey + @"\" + name;
        var scheme = classesRoot + @"\" + Licensing.LicenceService.Scheme;
        using var key = Registry.CurrentUser.OpenSubKey(scheme);
        if (key != null) yield return @"HKCU\" + scheme;
    }
}

/// <summary>
/// The restart after a crash: the new process is given the old one's id (after <c>Strings.Eq()</c>)
/// and how many restarts came before it (after <c>Strings.ER()</c>).
/// </summary>
internal static class RestartPolicy
{
    public const int MaxRestarts = 3;

    /// <summary>A run that lasted this long counts as healthy, and the count starts again.</summary>
    public static readonly TimeSpan Healthy = TimeSpan.FromMinutes(10);

    private static int? ValueAfter(string[] args, string flag)
    {
        int i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : null;
    }

    /// <summary>The id of the process to wait for before starting, or null.</summary>
    public static int? ReadProcessToWaitFor(string[] args) => ValueAfter(args, Strings.Eq());

    public static int NextRestartCount(string[] args, TimeSpan uptime) =>
        uptime >= Healthy ? 1 : (ValueAfter(args, Strings.ER()) ?? 0) + 1;

    public static bool ShouldStopRestarting(string[] args, TimeSpan uptime) => NextRestartCount(args, uptime) > MaxRestarts;

    /// <summary>The arguments without the restart pairs; a live session starts live again.</summary>
    public static IEnumerable<string> WithoutRestartArgs(string[] args, bool live)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == Strings.Eq() || args[i] == Strings.ER()) { i++; continue; }
            if (args[i] != Strings.Er()) yield return args[i];
        }
        if (live) yield return Strings.Er();
    }
}

/// <summary>The language the pages are shown in.</summary>
internal static class LanguageSelector
{
    /// <summary>The asked-for language, else the first of the user's languages the pages have, else the default.</summary>
    public static string ResolveLanguage(string? requested)
    {
        var known = Catalog.Translations.Languages.Prepend(Strings.Br()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in (requested == null ? [] : new[] { requested }).Concat(App2.NativeApi.GetPreferredUILanguages()))
        {
            var language = tag.Split('-')[0];
            if (known.Contains(language)) return language.ToLowerInvariant();
        }
        return Strings.Br();
    }
}

/// <summary>How the tray program opens at start.</summary>
internal static class StartupArguments
{
    public static bool HasNoArguments(string[] args) => args.Length == 0;

    /// <summary>
    /// Before setup is done the main window opens with the setup page; a start without arguments
    /// opens the saved view; any other start stays in the tray.
    /// </summary>
    public static (App2.PresentationSize? StartPage, bool OpenNow) ResolveStartupMode(bool openWindow, bool setupDone, App2.PresentationSize size) =>
        !setupDone ? (App2.PresentationSize.Full, true) : openWindow ? (size, false) : (null, false);
}
