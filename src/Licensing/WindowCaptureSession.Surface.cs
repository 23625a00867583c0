using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Windows.UI.Composition;

namespace Licensing;

// The drawing-surface side of the capture: the composition device over the Direct3D device, and
// the copy of each captured frame into the surface, through the composition interop interfaces.
internal sealed partial class WindowCaptureSession
{
    private static readonly Guid IidCompositorInterop = new("25297D5C-3AD4-4C9C-B5CF-E36A38512330");
    private static readonly Guid IidDrawingSurfaceInterop = new("FD04E6E3-FE0C-4C3C-AB19-A07601A576EE");

    /// <summary>ICompositorInterop::CreateGraphicsDevice over the Direct3D device.</summary>
    private static unsafe CompositionGraphicsDevice CreateGraphicsDevice(Compositor compositor, ID3D11Device device) =>
        WithInterop(WinRT.MarshalInspectable<Compositor>.FromManaged(compositor), IidCompositorInterop, interop =>
        {
            nint graphics;
            var create = (delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)(*(nint**)interop)[5];
            Marshal.ThrowExceptionForHR(create(interop, device.NativePointer, &graphics));
            try { return CompositionGraphicsDevice.FromAbi(graphics); }
            finally { Marshal.Release(graphics); }
        });

    /// <summary>
    /// Calls <paramref name="call"/> with the interface <paramref name="iid"/> of a WinRT object's
    /// pointer, then releases both.
    /// </summary>
    internal static T WithInterop<T>(nint inspectable, Guid iid, Func<nint, T> call)
    {
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(inspectable, in iid, out nint interop));
            try { return call(interop); }
            finally { Marshal.Release(interop); }
        }
        finally { Marshal.Release(inspectable); }
    }

    /// <summary>Calls a drawing-surface interop method with the surface's interface pointer.</summary>
    private T WithSurfaceInterop<T>(Func<nint, T> call) =>
        WithInterop(WinRT.MarshalInspectable<CompositionDrawingSurface>.FromManaged(_surface), IidDrawingSurfaceInterop, call);

    /// <summary>Gives the surface the captured window's new size.</summary>
    private unsafe void Resize(Windows.Graphics.SizeInt32 size) => WithSurfaceInterop(interop =>
    {
        var dims = new Dimensions(size.Width, size.Height);
        var resize = (delegate* unmanaged[Stdcall]<nint, Dimensions, int>)(*(nint**)interop)[5];
        Marshal.ThrowExceptionForHR(resize(interop, dims));
        return 0;
    });

    /// <summary>Copies the newest captured frame into the surface; runs on the dispatcher.</summary>
    private unsafe void UpdateSurface()
    {
        Interlocked.Exchange(ref _pending, 0);
        if (_closed) return;
        WithSurfaceInterop(interop =>
        {
            var iid = typeof(ID3D11Texture2D).GUID;
            nint target;
            Offset offset;
            var begin = (delegate* unmanaged[Stdcall]<nint, void*, Guid*, nint*, Offset*, int>)(*(nint**)interop)[3];
            var end = (delegate* unmanaged[Stdcall]<nint, int>)(*(nint**)interop)[4];
            if (begin(interop, null, &iid, &target, &offset) < 0) return 0;
            try
            {
                using var texture = new ID3D11Texture2D(target);
                lock (_ctxLock)
                {
                    if (_copy != null)
                        _ctx.CopySubresourceRegion(texture, 0, (uint)offset.X, (uint)offset.Y, 0, _copy, 0);
                }
            }
            finally { end(interop); }
            return 0;
        });
    }
}
