/*
 * Hides a window's taskbar button through an ITaskbarList COM object. The object is created from
 * the CLSID string in Resources.Strings.CZ(), initialized with HrInit once and then reused for
 * later windows.
 */
using System.Runtime.InteropServices;

namespace App;

internal static class ComBridge
{
    private static ITaskbarList? _list;
    private static bool _failed;

    public static void Forward(nint hwnd)
    {
        if (_failed)
        {
            return;
        }

        try
        {
            if (_list == null)
            {
                _list = (ITaskbarList)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(Resources.Strings.CZ()))!)!;
                _list.HrInit();
            }

            _list.DeleteTab(hwnd);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            // The flag is set before logging. After the first COM, cast or argument failure, every
            // later call returns at once and creation is never tried again.
            _failed = true;
            Console.WriteLine(Resources.Strings.Cz() + ex.Message);
        }
    }

    [ComImport, Guid("56FDF342-FD6D-11d0-958A-006097C9A090"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
    }
}
