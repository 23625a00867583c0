/*
 * Registers a software virtual camera with Media Foundation and then either starts or removes it.
 * StartVirtualCameraAsync runs the native calls on its own background MTA thread: it starts Media
 * Foundation, creates the camera through MFCreateVirtualCamera with three device categories, then
 * calls Start or Remove on the returned COM interface. The outcome comes back as a status string
 * through a TaskCompletionSource, and failures become a message rather than a faulted task.
 */
namespace App;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The "VibeCam" Media Foundation virtual camera: creates the software
/// camera source and starts or removes it.
/// </summary>
internal static class VirtualCameraInterop
{
    public const string SourceClsid = "{B6F3E4D8-8C1A-4F5B-A7D2-1E9C6A3F5B07}";
    public const string FriendlyName = "VibeCam";

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartup(uint Version, uint Flags);

    [DllImport("mfsensorgroup.dll", EntryPoint = "MFCreateVirtualCamera", CharSet = CharSet.Unicode)]
    private static extern int MFCreateVirtualCamera(
        int Type, int Lifetime, int Access, string FriendlyName,
        string SourceId, Guid[] Category,
        uint CategoryCount, out IMFVirtualCamera Camera);

    /// <summary>
    /// COM calls on this interface go by slot position, not by name: the thirty Reserved members
    /// fill the places before SetName so Start and Remove land on their slots, and adding, removing
    /// or reordering any member shifts every later call.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("1C08A864-EF6C-4C75-AF59-5F2D68DA9563")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFVirtualCamera
    {
        void Reserved01();
        void Reserved02();
        void Reserved03();
        void Reserved04();
        void Reserved05();
        void Reserved06();
        void Reserved07();
        void Reserved08();
        void Reserved09();
        void Reserved10();
        void Reserved11();
        void Reserved12();
        void Reserved13();
        void Reserved14();
        void Reserved15();
        void Reserved16();
        void Reserved17();
        void Reserved18();
        void Reserved19();
        void Reserved20();
        void Reserved21();
        void Reserved22();
        void Reserved23();
        void Reserved24();
        void Reserved25();
        void Reserved26();
        void Reserved27();
        void Reserved28();
        void Reserved29();
        void Reserved30();
        void SetName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void ConfigureSource(nint key, uint type, nint data, uint size);
        void InitializeVirtualCamera([MarshalAs(UnmanagedType.LPWStr)] string root,
            [MarshalAs(UnmanagedType.LPWStr)] string name, uint type, nint data, uint size);
        void Start(nint callback);
        /// <summary>
        /// Fills the slot between Start and Remove; without it Remove would call the method in the
        /// next slot.
        /// </summary>
        void Reserved31();
        void Remove();
        void GetSessionHandle(out nint handle);
        void ConfigureStreams(nint set, nint id, nint flags, nint payload, nint payloadLength, nint data);
        void ConfigureOutput(nint set, nint id, nint flags, nint handle, nint result);
        void ConfigureSink(nint set, nint id, nint flags, nint handle, nint count, nint result);
        void Reserved32();
    }

    /// <summary>
    /// These three are passed to MFCreateVirtualCamera as the camera's categories, in this order.
    /// </summary>
    private static readonly Guid KsCategoryVideoCamera = new(Resources.Strings.BD());
    private static readonly Guid KsCategorySensorCamera = new(Resources.Strings.Bd());
    private static readonly Guid KsCategoryVideo = new(Resources.Strings.BE());

    /// <summary>
    /// Starts Media Foundation, creates the virtual camera and starts it, or
    /// removes it when <paramref name="remove"/> is set. Runs on a background
    /// MTA thread; the task yields a status text.
    /// </summary>
    public static Task<string> StartVirtualCameraAsync(bool remove = false)
    {
        // Each path through the thread sets the result exactly once, so the task always completes
        // and never faults.
        var tcs = new TaskCompletionSource<string>();
        var thread = new Thread(() =>
        {
            // Any exception, including a COM failure from Start or Remove, becomes a status text
            // made of a resource prefix and the exception message.
            try
            {
                // ThrowExceptionForHR turns a failing HRESULT into an exception, so any failure
                // jumps to the catch.
                Marshal.ThrowExceptionForHR(MFStartup(0x00020070, 0)); // MF_VERSION, MFSTARTUP_FULL

                // The count argument is 3 to match the three GUIDs in the array; changing one
                // requires changing the other.
                Marshal.ThrowExceptionForHR(MFCreateVirtualCamera(
                    0, // MFVirtualCameraType_SoftwareCameraSource
                    1, // MFVirtualCameraLifetime_System
                    0, // MFVirtualCameraAccess_CurrentUser
                    Resources.Strings.Rh(),
                    Resources.Strings.RI(),
                    new[] { KsCategoryVideoCamera, KsCategorySensorCamera, KsCategoryVideo },
                    3,
                    out var cam));
                if (remove)
                {
                    cam.Remove();
                    tcs.SetResult(Resources.Strings.Ri());
                }
                else
                {
                    // Start receives a null callback pointer.
                    cam.Start(0);
                    tcs.SetResult(Resources.Strings.RJ());
                }
            }
            catch (Exception e) { tcs.SetResult(Resources.Strings.Rj() + e.Message); }
        });
        // The apartment must be set before Start, since SetApartmentState on a running thread
        // throws.
        thread.SetApartmentState(ApartmentState.MTA);
        // A background thread does not keep the process alive if the app exits before it finishes.
        thread.IsBackground = true;
        thread.Start();
        // Returns immediately; the caller awaits the status text.
        return tcs.Task;
    }
}
