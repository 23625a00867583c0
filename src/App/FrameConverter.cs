using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace App;

/// <summary>
/// Turns the captured BGRA picture into the camera's NV12 frame: the texture is copied to a
/// staging texture the CPU can read, and converted with the BT.601 limited-range matrix.
/// </summary>
internal sealed class FrameConverter
{
    private static readonly Guid IidDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11Texture2D _staging;
    private readonly int _width, _height;

    /// <summary>The conversion in use.</summary>
    public string Path => "cpu";

    /// <summary>Why another conversion than the one asked for is in use, or empty.</summary>
    public string Note { get; }

    public FrameConverter(ID3D11Device device, ID3D11DeviceContext ctx, ID3D11Texture2D latest, string convert)
    {
        _ctx = ctx;
        var desc = latest.Description;
        _width = (int)desc.Width;
        _height = (int)desc.Height;
        _staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = desc.Width, Height = desc.Height, Format = Format.B8G8R8A8_UNorm,
            MipLevels = 1, ArraySize = 1, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Note = convert == Resources.Strings.ae() || convert == Path ? "" : convert + " is not built, the CPU converts";
    }

    /// <summary>Writes the texture as NV12 (a full-size Y plane, then interleaved UV at half size) to <paramref name="nv12"/>.</summary>
    public unsafe void Read(ID3D11Texture2D texture, byte* nv12)
    {
        _ctx.CopyResource(_staging, texture);
        var map = _ctx.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            byte* uv = nv12 + _width * _height;
            for (int y = 0; y < _height; y++)
            {
                byte* row = (byte*)map.DataPointer + y * map.RowPitch;
                for (int x = 0; x < _width; x++)
                {
                    int b = row[4 * x], g = row[4 * x + 1], r = row[4 * x + 2];
                    nv12[y * _width + x] = (byte)((66 * r + 129 * g + 25 * b + 128 >> 8) + 16);
                    if ((x & 1) == 0 && (y & 1) == 0)
                    {
                        uv[y / 2 * _width + x] = (byte)((-38 * r - 74 * g + 112 * b + 128 >> 8) + 128);
                        uv[y / 2 * _width + x + 1] = (byte)((112 * r - 94 * g - 18 * b + 128 >> 8) + 128);
                    }
                }
            }
        }
        finally
        {
            _ctx.Unmap(_staging, 0);
        }
    }

    /// <summary>The Direct3D texture behind a captured WinRT surface.</summary>
    public static unsafe ID3D11Texture2D FromSurface(IDirect3DSurface surface) =>
        Licensing.WindowCaptureSession.WithInterop(WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(surface), IidDxgiInterfaceAccess, access =>
        {
            // IDirect3DDxgiInterfaceAccess::GetInterface follows the three IUnknown methods.
            var iid = typeof(ID3D11Texture2D).GUID;
            nint texture;
            var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)access)[3];
            Marshal.ThrowExceptionForHR(getInterface(access, &iid, &texture));
            return new ID3D11Texture2D(texture);
        });
}
