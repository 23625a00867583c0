using System.Runtime.InteropServices;

namespace App2
{
  /// <summary>
  /// The light/dark mode of the classic win32 popup menus of this process.
  /// </summary>
  internal static class PopupMenu
  {
    /// <summary>Follows the system light/dark preference.</summary>
    public const int AllowDark = 1;

    /// <summary>Always dark, regardless of the preference.</summary>
    public const int ForceDark = 2;

    /// <summary>Always light, regardless of the preference.</summary>
    public const int ForceLight = 3;

    /// <summary>Once a setup has failed, later calls do nothing.</summary>
    private static bool _failed;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SetModeDelegate(int mode);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void FlushMenuThemesDelegate();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, IntPtr ordinal);

    /// <summary>The mode for an appearance setting.</summary>
    public static int ModeFor(string appearance) =>
      appearance switch { "light" => ForceLight, "dark" => ForceDark, _ => AllowDark };

    /// <summary>
    /// Sets the menu rendering mode of this process and flushes the menu themes.
    /// </summary>
    internal static bool SetMode(int mode, Func<int, IntPtr> resolve = null, Action<string>? log = null)
    {
      try
      {
        // Passing a resolver replaces the uxtheme lookup; the ordinals asked for are the same
        // either way.
        resolve ??= ResolveFromShell32;
        var set = resolve(135);
        var flush = resolve(136);

        // Both exports must resolve before either is called, so the mode is never set without the
        // flush that applies it.
        if (set == IntPtr.Zero || flush == IntPtr.Zero)
          return Failure("the menu rendering API is not present on this Windows build", log);

        Marshal.GetDelegateForFunctionPointer<SetModeDelegate>(set)(mode);
        // The flush comes after the mode change, so menus drawn next follow the new mode.
        Marshal.GetDelegateForFunctionPointer<FlushMenuThemesDelegate>(flush)();
        return true;
      }
      catch (Exception ex)
      {
        // Any exception ends in the same logged failure and a false result instead of propagating.
        return Failure($"{ex.GetType().Name}: {ex.Message}", log);
      }
    }

    /// <summary>
    /// Flushes the menu themes, so that menus drawn from now on follow the current mode.
    /// </summary>
    public static void Flush(Func<int, IntPtr> resolve = null, Action<string>? log = null)
    {
      // After a failure, flushing is skipped until Reset clears the flag.
      if (_failed) return;

      try
      {
        var flush = (resolve ?? ResolveFromShell32)(136);

        if (flush == IntPtr.Zero)
          Failure("the menu rendering API is not present on this Windows build", log);
        else
          Marshal.GetDelegateForFunctionPointer<FlushMenuThemesDelegate>(flush)();
      }
      catch (Exception ex)
      {
        Failure($"{ex.GetType().Name}: {ex.Message}", log);
      }
    }

    /// <summary>Logs the first failure only, and marks the setup as failed.</summary>
    private static bool Failure(string reason, Action<string>? log)
    {
      if (!_failed)
      {
        // Setting the flag first means only the first reason is ever logged.
        _failed = true;
        (log ?? new Action<string>(App.LogWriter.Write))(("The headers and the footers are off for good, ") + reason);
      }

      return false;
    }

    /// <summary>Makes the setup usable again after a failure.</summary>
    internal static void Reset() => _failed = false;

    /// <summary>Resolves a uxtheme export by its ordinal.</summary>
    private static IntPtr ResolveFromShell32(int ordinal)
    {
      var shell32 = LoadLibraryW("uxtheme.dll");

      // A zero module handle yields zero, which callers report as the API being absent.
      return shell32 == (IntPtr)0 ? IntPtr.Zero : GetProcAddress(shell32, ordinal);
    }
  }
}
