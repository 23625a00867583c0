using System.Runtime.InteropServices;
using Resources;

namespace App2;

/// <summary>
/// Win32 P/Invoke methods for the clipboard, the open file dialog, locale data and foreground window handling.
/// </summary>
internal static class NativeApi
{
  /// <summary>
  /// Clipboard format for Unicode text.
  /// See: https://learn.microsoft.com/en-us/windows/win32/dataxchg/standard-clipboard-formats
  /// </summary>
  private const uint CF_UNICODETEXT = 13u;

  /// <summary>
  /// Waits until a named pipe instance is available or the time-out elapses.
  /// See: https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-waitnamedpipea
  /// </summary>
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool WaitNamedPipeW(string name, uint timeout);

  /// <summary>
  /// Enables the specified process to set the foreground window.
  /// See: https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-allowsetforegroundwindow
  /// </summary>
  /// <param name="dwProcessId">
  /// The identifier of the process that will be allowed to set the foreground window.
  /// If this parameter is ASFW_ANY, all processes will be allowed to set the foreground window.
  /// </param>
  /// <returns>If the method succeeds, it returns true; otherwise, it returns false.</returns>
  [DllImport("user32.dll")]
  private static extern bool AllowSetForegroundWindow(int dwProcessId);

  /// <summary>
  /// The GetUserPreferredUILanguages function retrieves the list of the user preferred UI languages.
  /// See: https://learn.microsoft.com/en-us/windows/win32/api/winnls/nf-winnls-getuserpreferreduilanguages
  /// </summary>
  /// <param name="dwFlags">
  /// Flags identifying the language format to use for the UI languages.
  /// </param>
  /// <param name="pulNumLanguages">
  /// A variable that receives the number of languages in the list.
  /// </param>
  /// <param name="pwszLanguagesBuffer">
  /// A variable that receives the list of languages, where each language is delimited by a null character and the list by a double null. If pwszLanguagesBuffer is NULL, the function succeeds and pcchLanguagesBuffer receives the number of characters required for the buffer.
  /// </param>
  /// <param name="pcchLanguagesBuffer">
  /// A pointer to a variable that, on input, specifies the size, in characters, of the pwszLanguagesBuffer buffer. If pwszLanguagesBuffer is NULL, the function receives the number of characters required for the buffer.
  /// </param>
  /// <returns>True if the function succeeds; otherwise, false.</returns>
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  private static extern bool GetUserPreferredUILanguages(uint dwFlags, out uint pulNumLanguages, char[]? pwszLanguagesBuffer, ref uint pcchLanguagesBuffer);

  /// <summary>
  /// Opens the clipboard for examination and prevents other applications from modifying the clipboard content.
  /// See: https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-openclipboard
  /// </summary>
  /// <param name="hWndNewOwner">
  /// A handle to the window to be associated with the open clipboard. If this parameter is NULL, the open clipboard is associated with the current task.
  /// </param>
  /// <returns>
  /// If the clipboard is opened, the return value is true.
  /// If the clipboard is not opened, the return value is false. To get extended error information, call GetLastError.
  /// </returns>
  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool OpenClipboard(nint hWndNewOwner);

  /// <summary>
  /// Closes the clipboard.
  /// </summary>
  /// <returns>If the function succeeds, the return value is true. If the function fails, the return value is false. To get extended error information, call GetLastError.</returns>
  [DllImport("user32.dll")]
  private static extern bool CloseClipboard();

  /// <summary>
  /// Retrieves data from the clipboard in a specified format.
  /// The clipboard must have been opened previously.
  /// </summary>
  /// <param name="uFormat">A clipboard format.</param>
  /// <returns>If the function succeeds, the return value is the handle to a clipboard object in the specified format.</returns>
  [DllImport("user32.dll")]
  private static extern nint GetClipboardData(uint uFormat);

  /// <summary>
  /// Locks a global memory object and returns a pointer to the first byte of the object's memory block.
  /// </summary>
  /// <param name="hMem">
  /// A handle to the global memory object. This handle is returned by either the GlobalAlloc or GlobalReAlloc function.
  /// </param>
  /// <returns>
  /// If the function succeeds, the return value is a pointer to the first byte of the memory block.
  /// If the function fails, the return value is NULL. To get extended error information, call GetLastError.
  /// </returns>
  [DllImport("kernel32.dll")]
  private static extern nint GlobalLock(nint hMem);

  /// <summary>
  /// Decrements the lock count associated with a memory object that was allocated with GMEM_MOVEABLE. This function has no effect on memory objects allocated with GMEM_FIXED.
  /// </summary>
  /// <param name="hMem">A handle to the global memory object. This handle is returned by either the GlobalAlloc or GlobalReAlloc function.</param>
  /// <returns>If the memory object is still locked after decrementing the lock count, the return value is true. If the function fails, the return value is false.</returns>
  [DllImport("kernel32.dll")]
  private static extern bool GlobalUnlock(nint hMem);

  /// <summary>
  /// The GetOpenFileNameW function creates an Open dialog box that lets the user specify the drive, directory, and the name of a file or set of files to open.
  /// See: https://learn.microsoft.com/en-us/windows/win32/api/commdlg/nf-commdlg-getopenfilenamew
  /// </summary>
  /// <param name="ofn">A pointer to an OPENFILENAME structure that contains information used to initialize the dialog box.</param>
  /// <returns>True if the user selected a file; otherwise, false.</returns>
  [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
  private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

  /// <summary>
  /// Returns the number of characters written including the terminating null, or 0 on failure.
  /// </summary>
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  private static extern int GetUserDefaultGeoName(char[] geoId, int geoIdCount);

  /// <summary>
  /// Retrieves text data from the clipboard using the Unicode format.
  /// </summary>
  /// <param name="hWnd">Window handle.</param>
  /// <returns>The Unicode text data from the clipboard, if any and no longer than 8192 characters; otherwise, null.</returns>
  public static string? GetClipboardText(nint hWnd)
  {
    // The clipboard stays unopened on failure, so nothing needs closing. Every later return,
    // including the null ones, goes through the outer finally and closes it.
    if (!OpenClipboard(hWnd)) { return null; }
    try
    {
      nint handle = GetClipboardData(CF_UNICODETEXT);
      if (handle == 0) { return null; }

      nint pointer = GlobalLock(handle);
      if (pointer == 0) { return null; }

      // This finally is nested inside the outer one, so GlobalUnlock always runs before
      // CloseClipboard. The handle belongs to the clipboard and is only usable while the clipboard
      // is open.
      try
      {
        // The string is read from the locked pointer up to the first null character.
        string data = Marshal.PtrToStringUni(pointer) ?? Strings.g();
        // Text longer than 8192 characters is rejected whole rather than truncated.
        return data.Length > 8192 ? null : data;
      }
      finally { GlobalUnlock(handle); }
    }
    finally { CloseClipboard(); }
  }

  /// <summary>
  /// Opens the native file dialog box that lets the user specify the drive, directory, and the name of a file to open.
  /// </summary>
  /// <param name="hWnd">Window handle.</param>
  /// <param name="title">Title of the dialog</param>
  /// <param name="filterText">The filter text for the file types shown in the dialog.</param>
  /// <returns>If the function succeeds, it returns the path of the file; otherwise, it returns null.</returns>
  public static string? ShowOpenFileDialog(nint hWnd, string title, string filterText)
  {
    // nMaxFile is this length in characters. If the selected path does not fit, the dialog call
    // fails and the method returns null.
    char[] buffer = new char[1024];
    OpenFileName openFileName = new()
    {
      lStructSize = Marshal.SizeOf<OpenFileName>(),
      hwndOwner = hWnd,
      lpstrFilter = filterText + Strings.Fu(),
      lpstrTitle = title,
      nMaxFile = buffer.Length,
      Flags = 0x00081808
    };

    // The dialog writes the chosen path through a raw pointer, so the buffer is pinned until the
    // call returns. It is freed whether the user picks a file or cancels.
    GCHandle h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    try
    {
      openFileName.lpstrFile = h.AddrOfPinnedObject();
      if (!GetOpenFileNameW(ref openFileName)) { return null; }
      // The path ends at the first null. If there is none, the whole buffer is taken.
      int length = Array.IndexOf(buffer, '\0');
      return new(buffer, 0, length < 0 ? buffer.Length : length);
    }
    finally
    {
      h.Free();
    }
  }

  /// <summary>
  /// Gets the user's default geographical location name.
  /// </summary>
  /// <returns>The location name, or null if it could not be retrieved.</returns>
  public static string? GetDefaultGeoName()
  {
    char[] buffer = new char[16];
    int length = GetUserDefaultGeoName(buffer, buffer.Length);
    // The count includes the terminating null, and 0 means failure, so a result of 0 or 1 gives no
    // name. For example, a result of 3 yields a two-character name.
    if (length <= 1) { return null; }
    return new string(buffer, 0, length - 1);
  }

  /// <summary>
  /// Finds the enabled video capture devices asynchronously.
  /// </summary>
  /// <returns>
  /// A <see cref="Task{TResult}"/> that represents the asynchronous operation, containing a list of device names.
  /// If an error occurs, the task result will be an empty list.
  /// </returns>
  public static async Task<List<string>> FindDeviceNamesAsync()
  {
    try
    {
      // Disabled devices are skipped, and only their names are returned.
      return [.. (await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture)).Where(static x => x.IsEnabled).Select(static x => x.Name)];
    }
    catch (Exception e)
    {
      Console.WriteLine(Strings.Sx() + e.Message);
      return [];
    }
  }

  public static bool IsPipeAvailable(string pipeName)
  {
    // Waits at most 1 ms. If the wait fails, only error 2 counts as the pipe being absent. Any
    // other error, such as every instance being busy, still reports the pipe as present.
    // SetLastError on the import keeps the error code readable here.
    return WaitNamedPipeW(Strings.FV() + pipeName, 1u) || !(Marshal.GetLastWin32Error() == 2);
  }

  /// <summary>
  /// Grants foreground rights to every process rather than to one process id. The return value is
  /// ignored.
  /// </summary>
  public static void AllowAnyForegroundWindow()
  {
    AllowSetForegroundWindow(-1);
  }

  /// <summary>
  /// Gets the user preferred UI languages.
  /// </summary>
  /// <returns>The user preferred UI languages.</returns>
  public static List<string> GetPreferredUILanguages()
  {
    try
    {
      uint length = 0;
      // The first call passes no buffer and only learns the required size in characters, including
      // the null separators. Failure or a size of zero gives an empty list.
      if (!GetUserPreferredUILanguages(8, out _, null, ref length) || length == 0) { return new(); }

      char[] buffer = new char[length];
      if (!GetUserPreferredUILanguages(8, out _, buffer, ref length)) { return new(); }

      // Empty entries from the final double null are dropped. "en-US\0fr-FR\0\0" gives ["en-US",
      // "fr-FR"].
      return [.. new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)];
    }
    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return new(); }
  }

  /// <summary>
  /// Field order and types must match the native OPENFILENAMEW layout, since lStructSize is taken
  /// from this struct's marshaled size. String fields marshal as Unicode pointers.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct OpenFileName
  {
    public int lStructSize;
    public nint hwndOwner;
    public nint hInstance;
    public string lpstrFilter;
    public nint lpstrCustomFilter;
    public int nMaxCustFilter;
    public int nFilterIndex;
    public nint lpstrFile;
    public int nMaxFile;
    public nint lpstrFileTitle;
    public int nMaxFileTitle;
    public string lpstrInitialDir;
    public string lpstrTitle;
    public int Flags;
    public short nFileOffset;
    public short nFileExtension;
    public string DefaultExtension;
    public nint lCustData;
    public nint HookProcedure;
    public string lpTemplateName;
    public nint pvReserved;
    public int dwReserved;
    public int FlagsEx;
  }
}
