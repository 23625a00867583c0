/*
 * Tracks which presentation size the host currently shows and decides where the popup goes next to
 * the notification area. OneWindow keeps the last chosen size, clamps it to the licence through
 * Showing, and in Apply drives the host with Hide or SetSize. Send releases a size with Show or
 * Close whenever the shown size crosses between Full and the other sizes. Tray works out whether a
 * first-run prompt should appear and whether the taskbar settings in HKCU keep the icon for an
 * executable promoted. It also converts DIP distances into a screen point and a form corner.
 * MessageBox declares the task dialog interop and a callback that raises the dialog.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Rect = App.NativeMethods.Rect;

namespace App2;

/// <summary>Which window shows which of the two, and where a changed one goes.</summary>
sealed class OneWindow
{
    private readonly IPresentationHost _host;
    private readonly Func<Licensing.LicenseState> _licence;
    private readonly Action<PresentationSize> _save;
    /// <summary>
    /// The size last applied to the host; null before the first Apply and after Settle has released
    /// it.
    /// </summary>
    private PresentationSize? _on;

    /// <summary>
    /// Only stores the initial mode as Last; nothing is saved or sent to the host until Choose,
    /// Refresh or Reshow runs.
    /// </summary>
    public OneWindow(IPresentationHost s, PresentationSize mode, Func<Licensing.LicenseState> licence, Action<PresentationSize> save)
    {
        _host = s;
        Last = mode;
        _licence = licence;
        _save = save;
    }

    /// <summary>What was last chosen.</summary>
    public PresentationSize Last { get; private set; }

    /// <summary>What was last chosen, clamped to what the licence allows.</summary>
    public PresentationSize Showing => SizePresets.ClampToEntitlement(Last, _licence());

    /// <summary>Whether a window has been shown at all.</summary>
    public bool Shown => _on != null;

    /// <summary>One of the two was chosen.</summary>
    public void Choose(PresentationSize mode)
    {
        // Only a changed choice is persisted, but Apply runs either way, so a licence that now
        // clamps differently still takes effect.
        if (mode != Last)
        {
            Last = mode;
            _save(mode);
        }

        Apply();
    }

    /// <summary>Something it depends on changed without it being chosen.</summary>
    public void Refresh() => Apply();

    public void Reshow()
    {
        // With nothing applied it applies afresh; with Full applied and not in front it hides
        // again; otherwise it releases the current size through Settle.
        if (_on == null) Apply();
        else if (_on == PresentationSize.Full && !_host.FullInFront) _host.Hide();
        else Settle();
    }

    public void Settle()
    {
        // Releases the applied size through Send and forgets it, so the next Apply starts as if
        // nothing had been shown.
        if (_on is { } on) Send(on);
        _on = null;
    }

    public void Raise(PresentationSize was)
    {
        // Forgets the applied size without calling the host when it is on the same side of Full as
        // the given one.
        if (_on is { } on && Behind(on) == Behind(was)) _on = null;
    }

    public void Uncover()
    {
        if (_on is { } on && on != Showing) Apply();
    }

    private void Apply()
    {
        var want = Showing;

        // Crossing sides, for example from a smaller size to Full, first sends the previous size,
        // which calls Show, and then Hide.
        if (_on is { } prev && Behind(prev) != Behind(want)) Send(prev);

        if (want == PresentationSize.Full) _host.Hide(); else _host.SetSize(want);
        _on = want;
    }

    private void Send(PresentationSize mode)
    {
        if (Behind(mode)) _host.Show(); else _host.Close();
    }

    /// <summary>
    /// True for every size except Full.
    /// </summary>
    private static bool Behind(PresentationSize mode) => mode != PresentationSize.Full;
}

/// <summary>Where the notification area sits, and whether it keeps the icon visible.</summary>
static class Tray
{
    public const int MaxDone = 3;

    public const string Key = "Control Panel\\NotifyIconSettings";

    public const string SettingsUri = "ms-settings:taskbar";

    /// <summary>Distances in DIPs, scaled to the monitor.</summary>
    public const double BeakInDip = 42, BeakDownDip = 7, GapDip = 6, ChevronInDip = 14;

    /// <summary>
    /// A null done counts as false; with MaxDone 3, counts 0 to 2 appear and 3 does not.
    /// </summary>
    public static bool ShouldAppear(bool? done, int count) => !(done ?? false) && count < MaxDone;

    /// <summary>Of the association entries, whether the icon is kept, or <c>null</c> if none names the file.</summary>
    public static bool? Verdict(IEnumerable<(string? Path, int? Behaviour)> entries, string file, Func<Guid, string?> knownFolder)
    {
        bool? found = null;

        // An entry that matches with Behaviour 1 wins at once, whatever its position; a match with
        // any other value only yields false; no match at all yields null.
        foreach (var (path, behaviour) in entries)
        {
            if (path is null || ! Same(Expand(path, knownFolder), file)) continue;

            if (behaviour == 1) return true;

            found = false;
        }

        return found;
    }

    /// <summary>Replaces a leading known folder GUID by that folder's path.</summary>
    public static string Expand(string value, Func<Guid, string?> knownFolder)
    {
        // Only a value longer than 38 characters with braces at 0 and 37 is expanded, so a bare
        // GUID stays as it is, and slashes at the join are reduced to one backslash.
        if (value.Length > 38 && value[0] == '{' && value[37] == '}' && Guid.TryParse(value[..38], out var guid) &&
            knownFolder(guid) is { Length: > 0 } root)
            return root.TrimEnd('\\', '/') + @"\" + value[38..].TrimStart('\\', '/');

        return value;
    }

    private static bool Same(string a, string b) =>
        string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims, turns forward slashes into backslashes and drops trailing ones, so "C:/a/" and "c:\A"
    /// compare equal.
    /// </summary>
    private static string Normalise(string path) => path.Trim().Replace('/', '\\').TrimEnd('\\');

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, nint user, out nint path);

    /// <summary>Whether the notification area settings keep the icon of the file visible, <c>null</c> if unknown.</summary>
    public static bool? Keeps(string? file)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(file)) return null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);

            if (key is null) return null;

            // ToList reads every subkey while the parent key is still open, and each subkey is
            // disposed after its two values are read; subkeys that fail to open are dropped.
            var entries = key.GetSubKeyNames()
                .Select(name => key.OpenSubKey(name))
                .Where(sub => sub is not null)
                .Select(sub =>
                {
                    using var keep = sub!;
                    return (keep.GetValue("ExecutablePath") as string, keep.GetValue("IsPromoted") as int?);
                })
                .ToList();

            return Verdict(entries, file, FolderPath);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            Console.WriteLine("Could not read the notification area overrides: " + ex.Message);
            return null;
        }
    }

    /// <summary>The path of a known folder, or <c>null</c>.</summary>
    private static string? FolderPath(Guid known)
    {
        // A non-zero HRESULT returns null; on success the string is copied and its buffer freed.
        if (SHGetKnownFolderPath(known, 0, 0, out var path) != 0) return null;

        try { return Marshal.PtrToStringUni(path); }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    /// <summary>Where the beak points, and whether the popup hangs below the edge.</summary>
    public static (int X, int Y, bool Below) Place(Rect? icon, Rect area, Rect screen, double scale)
    {
        // The area counts as docked at the bottom when it starts below the screen top and reaches
        // the screen bottom; its top is then the edge, otherwise its bottom.
        var below = area.top > screen.top && area.bottom >= screen.bottom;
        var edge = below ? area.top : area.bottom;

        // An icon rectangle is used only with positive width and its left inside the screen; at
        // scale 1.5, left 1000 gives 1021, and without one x is 375 pixels left of the area's
        // right edge.
        var x = icon is { } glyph && glyph.right > glyph.left && glyph.left >= screen.left && glyph.left < screen.right
            ? glyph.left + (int)Math.Round(ChevronInDip * scale)
            : area.right - (int)Math.Round(250 * scale);

        return (Math.Clamp(x, area.left, area.right), edge, below);
    }

    /// <summary>Where the form's own corner goes, against its size.</summary>
    public static (int X, int Y) Lay((int X, int Y, bool Below) at, int width, int height, double scale)
    {
        // Puts the form's right edge 42 DIPs right of the beak; at scale 1, X 1021 and width 300
        // give 763.
        var x = at.X + (int)Math.Round(BeakInDip * scale) - width;

        var open = (int)Math.Round(13 * scale);
        // When Below, the top sits 13 DIPs under the edge; otherwise the bottom sits 13 DIPs above
        // it, at scale 1.5 that is 20 pixels.
        var y = at.Below ? at.Y + open : at.Y - open - height;

        return (x, y);
    }
}

/// <summary>The task dialog used for errors.</summary>
static partial class MessageBox
{
    private const int HelpId = 100;
    private const int IDOK = 1;
    private const uint TDF_ALLOW_DIALOG_CANCELLATION = 8;
    private const uint TDCBF_OK_BUTTON = 1;
    private const uint TDN_CREATED = 0;
    private const uint MB_OK_ICONERROR_FOREGROUND_TOPMOST = 0x0005_0010;

    [DllImport("comctl32.dll")]
    private static extern unsafe int TaskDialogIndirect(TaskDialogConfig* config, int* buttonClicked, int* commandClicked, int* verificationFlagChecked);
    [DllImport("user32.dll")]
    private static extern int SetForegroundWindow(nint window);
    [DllImport("user32.dll")]
    private static extern int SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Puts the dialog topmost and in the foreground as soon as it has been created.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int RaiseParent(nint dialog, uint notification, nint wParam, nint lParam, nint data)
    {
        if (notification == TDN_CREATED)
        {
            // -1 is HWND_TOPMOST and 0x0001 | 0x0002 is SWP_NOSIZE | SWP_NOMOVE, so only the
            // z-order changes.
            SetWindowPos(dialog, -1, 0, 0, 0, 0, 0x0001 | 0x0002);
            SetForegroundWindow(dialog);
        }

        // Returns S_OK for every notification.
        return 0;
    }

    private static readonly nint TD_ERROR_ICON = 65534;

    /// <summary>
    /// Pack = 1 leaves no padding between fields, as the packed native task dialog structures
    /// expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TaskDialogButton
    {
        public int nButtonID;
        public nint pszButtonText;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TaskDialogConfig
    {
        public uint cbSize;
        public nint hwndParent;
        public nint hInstance;
        public uint dwFlags;
        public uint dwCommonButtons;
        public nint pszWindowTitle;
        public nint pszMainIcon;
        public nint pszMainInstruction;
        public nint pszContent;
        public uint cButtons;
        public unsafe TaskDialogButton* pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public nint pRadioButtons;
        public int nDefaultRadioButton;
        public nint pszVerificationText;
        public nint pszExpandedInformation;
        public nint pszExpandedControlText;
        public nint pszCollapsedControlText;
        public nint pszFooterIcon;
        public nint pszFooter;
        public nint pfCallback;
        public nint lpCallbackData;
        public uint cxWidth;
    }
}
