/*
 * Declares the Win32 calls a native window host needs: window class registration, creating,
 * showing and moving a window, the message loop, timers, DWM attributes, timer resolution, a
 * dispatcher queue controller and a WinRT Direct3D device. The class is registered first, and
 * CreateWindowExW then names it. GetMessageW, TranslateMessage and DispatchMessageW form the loop,
 * which ends once PostQuitMessage makes GetMessageW return 0.
 */
using System.Runtime.InteropServices;

namespace App;

internal static class NativeMethods
{
    public const uint WM_DESTROY = 2u;
    public const uint WM_TIMER = 275u;
    /// <summary>
    /// Private application messages sent with PostMessageW start here; values up to 0xBFFF don't
    /// clash with system messages.
    /// </summary>
    public const uint WM_APP = 32768u;
    public const uint WS_OVERLAPPED = 0u;
    /// <summary>
    /// WS_CAPTION includes the border; ORed with WS_SYSMENU and WS_MINIMIZEBOX it gives a window
    /// with no maximize box or sizing frame.
    /// </summary>
    public const uint WS_CAPTION = 12582912u;
    public const uint WS_SYSMENU = 524288u;
    public const uint WS_MINIMIZEBOX = 131072u;
    public const int SW_SHOWNOACTIVATE = 4;
    public const int SW_SHOWMINNOACTIVE = 7;
    public const int SW_RESTORE = 9;
    /// <summary>
    /// ORed together, these flags move the window but keep its size, Z order and activation.
    /// </summary>
    public const uint SWP_NOSIZE = 1u;
    public const uint SWP_NOZORDER = 4u;
    public const uint SWP_NOACTIVATE = 16u;

    /// <summary>
    /// Returns a class atom, or 0 on failure; because SetLastError is set,
    /// Marshal.GetLastWin32Error then gives the reason.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WindowClass windowClass);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Returns a positive value for a normal message, 0 when WM_QUIT is retrieved and -1 on error.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    public static extern int GetMessageW(out Msg message, nint hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    public static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static extern nint DispatchMessageW(ref Msg message);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    public static extern bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "PostQuitMessage")]
    public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    public static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    public static extern bool DestroyWindow(nint hwnd);

    /// <summary>
    /// Grows a client-area rectangle in place to the outer window size for the given styles, so
    /// CreateWindowExW can be sized to give an exact client area.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "AdjustWindowRectEx")]
    public static extern bool AdjustWindowRectEx(ref Rect rect, uint style, bool hasMenu, uint exStyle);

    /// <summary>
    /// With a zero timerProc, each interval posts WM_TIMER to the window, with the id in wParam.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetTimer")]
    public static extern nint SetTimer(nint hwnd, nint id, uint elapse, nint timerProc);

    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    public static extern nint LoadCursorW(nint instance, nint cursorName);

    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    public static extern bool SetProcessDpiAwarenessContext(nint context);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string moduleName);

    /// <summary>
    /// Each call must be matched by timeEndPeriod with the same period.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    public static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    public static extern uint timeEndPeriod(uint period);

    [DllImport("CoreMessaging.dll", EntryPoint = "CreateDispatcherQueueController")]
    public static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint controller);

    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// A delegate passed through lpfnWndProc must stay referenced while the window exists;
    /// otherwise the garbage collector can free it while messages still arrive.
    /// </summary>
    public delegate nint WindowProcDelegate(nint hwnd, uint message, nint wParam, nint lParam);

    public struct Rect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    public struct Msg
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public Point pt;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WindowClass
    {
        /// <summary>
        /// Must hold the marshalled size of this struct before RegisterClassExW is called, or
        /// registration fails.
        /// </summary>
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    public struct Point
    {
        public int x;
        public int y;
    }

    public struct DispatcherQueueOptions
    {
        /// <summary>
        /// Size of this struct in bytes, which is 12 for its three ints.
        /// </summary>
        public int size;
        public int threadType;
        public int apartmentType;
    }
}
