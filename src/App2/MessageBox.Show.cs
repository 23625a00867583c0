using System.Diagnostics;
using System.Runtime.InteropServices;

namespace App2;

static partial class MessageBox
{
    /// <summary>
    /// Shows an error with OK and, when there is a link, a button that opens it. Without the task
    /// dialog (no common controls 6), a plain message box shows the text.
    /// </summary>
    public static unsafe void Show(string text, string caption, string? link)
    {
        nint title = Marshal.StringToHGlobalUni(caption), content = Marshal.StringToHGlobalUni(text), linkText = link == null ? 0 : Marshal.StringToHGlobalUni(link);
        try
        {
            var button = new TaskDialogButton { nButtonID = HelpId, pszButtonText = linkText };
            var config = new TaskDialogConfig
            {
                cbSize = (uint)sizeof(TaskDialogConfig),
                dwFlags = TDF_ALLOW_DIALOG_CANCELLATION,
                dwCommonButtons = TDCBF_OK_BUTTON,
                pszWindowTitle = title,
                pszMainIcon = TD_ERROR_ICON,
                pszContent = content,
                cButtons = link == null ? 0u : 1u,
                pButtons = link == null ? null : &button,
                nDefaultButton = IDOK,
                pfCallback = (nint)(delegate* unmanaged<nint, uint, nint, nint, nint, int>)&RaiseParent,
            };
            int clicked = 0;
            if (TaskDialogIndirect(&config, &clicked, null, null) == 0)
            {
                if (clicked == HelpId && link != null) Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                return;
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException or System.ComponentModel.Win32Exception)
        {
        }
        finally
        {
            Marshal.FreeHGlobal(title);
            Marshal.FreeHGlobal(content);
            if (linkText != 0) Marshal.FreeHGlobal(linkText);
        }
        App.NativeMethods.MessageBoxW(0, link == null ? text : text + "\n\n" + link, caption, MB_OK_ICONERROR_FOREGROUND_TOPMOST);
    }
}
