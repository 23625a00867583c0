/*
 * Mirrors a picked window into a composition visual. The constructor creates a drawing surface and
 * a sprite visual sized to the canvas. It then creates a free-threaded two-buffer frame pool,
 * whose FrameArrived handler copies each frame into a GPU texture while holding the shared context
 * lock. Surface updates run on the dispatcher, and one is posted only when _pending was 0. Dispose
 * sets _closed before tearing down, so the frame loop and any posted callbacks stop acting.
 */
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI.Composition;

using Vortice.Direct3D11;

namespace Licensing;

internal sealed partial class WindowCaptureSession : IDisposable
{
    private static readonly Guid IidSurfaceInterop = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");

    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    private readonly Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice _wdev;
    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    /// <summary>
    /// This lock is shared with other users of the same device context. Every use of _ctx and _copy
    /// here holds it, because a D3D11 immediate context is not thread-safe.
    /// </summary>
    private readonly object _ctxLock;
    private readonly CompositionGraphicsDevice _graphicsDevice;
    private readonly CompositionDrawingSurface _surface;
    private readonly Action<Action> _post; // runs a continuation on the UI/dispatcher thread
    private readonly TypedEventHandler<GraphicsCaptureItem, object> _onClosed;
    /// <summary>
    /// Holds the latest frame. It is recreated whenever the frame size changes and is freed in
    /// Dispose.
    /// </summary>
    private ID3D11Texture2D? _copy;
    private Windows.Graphics.SizeInt32 _size;
    /// <summary>
    /// Set to 1 by the frame handler when it posts UpdateSurface; a post happens only when the
    /// previous value was 0.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Written by Dispose and read on the frame-pool thread and the dispatcher, so it is volatile.
    /// </summary>
    private volatile bool _closed;

    public SpriteVisual Visual { get; }
    public string Name => _item.DisplayName;

    public static async Task<GraphicsCaptureItem?> PickItemAsync(nint owner)
    {
        var picker = new GraphicsCapturePicker();
        // A desktop app must associate the picker with an owner window handle before showing it.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, owner);
        return await picker.PickSingleItemAsync();
    }

    public WindowCaptureSession(Compositor compositor, ID3D11Device device, ID3D11DeviceContext ctx, object ctxLock,
                         Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice wdev, GraphicsCaptureItem item,
                         int canvasW, int canvasH, Action<Action> postToDispatcher, Action ended)
    {
        _dev = device;
        _ctx = ctx;
        _ctxLock = ctxLock;
        _wdev = wdev;
        _item = item;
        _post = postToDispatcher;
        _size = item.Size;

        _graphicsDevice = CreateGraphicsDevice(compositor, device);
        _surface = _graphicsDevice.CreateDrawingSurface(new Windows.Foundation.Size(_size.Width, _size.Height),
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            Windows.Graphics.DirectX.DirectXAlphaMode.Premultiplied);

        var brush = compositor.CreateSurfaceBrush(_surface);
        brush.Stretch = CompositionStretch.Fill;
        Visual = compositor.CreateSpriteVisual();
        Visual.Size = new System.Numerics.Vector2(canvasW, canvasH);
        Visual.Brush = brush;

        // A free-threaded pool raises FrameArrived on a worker thread. That is why the handler
        // locks the context and posts its UI work to the dispatcher.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(wdev,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(item);

        // The handler is kept in a field so Dispose can unsubscribe this same delegate.
        _onClosed = (_, _) => { if (!_closed) _post(ended); };
        item.Closed += _onClosed;

        _session.StartCapture();
        App.ConsoleLogger.WriteTimestamped($"watching \"{item.DisplayName}\" ({_size.Width}x{_size.Height})");
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool pool, object _)
    {
        // Drains every frame that is ready in a single event, stopping when none remain or the
        // session closes.
        while (!_closed)
        {
            using var frame = pool.TryGetNextFrame();
            if (frame == null) break;
            var cs = frame.ContentSize;
            // For example, if the window grows from 800x600 to 1024x768, the pool is recreated at
            // 1024x768, Resize is posted and this frame is dropped.
            if (cs.Width != _size.Width || cs.Height != _size.Height)
            {
                _size = cs;
                pool.Recreate(_wdev, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, cs);
                _post(() => { if (!_closed) Resize(cs); });
                break; // re-pull at new size next tick
            }

            using var tex = App.FrameConverter.FromSurface(frame.Surface);
            lock (_ctxLock)
            {
                // Dispose may have freed _copy since the loop's check; no new copy is made after it.
                if (_closed) break;
                var desc = tex.Description;
                // The existing copy is reused when its size matches. It is created on the first
                // frame and recreated after a size change.
                if (_copy == null || _copy.Description.Width != desc.Width || _copy.Description.Height != desc.Height)
                {
                    _copy?.Dispose();
                    _copy = _dev.CreateTexture2D(new Texture2DDescription
                    {
                        Width = desc.Width, Height = desc.Height, Format = desc.Format,
                        MipLevels = 1, ArraySize = 1, SampleDescription = new(1, 0),
                        Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource
                    });
                }
                // The copy happens under the lock, so Dispose cannot free _copy while it is in
                // use.
                _ctx.CopyResource(_copy!, tex);
            }

            if (Interlocked.Exchange(ref _pending, 1) == 0)
                _post(UpdateSurface);
        }
    }

    public void Dispose()
    {
        // Set first so the frame loop and pending posted callbacks see the session as closed.
        _closed = true;
        _item.Closed -= _onClosed;
        // Teardown errors are swallowed so the remaining resources are still released.
        try { _session.Dispose(); } catch { }
        try { _pool.Dispose(); } catch { }
        // Taking the lock waits for any in-progress copy to finish before the texture is freed.
        lock (_ctxLock) { _copy?.Dispose(); _copy = null; }
        _surface.Dispose();
        _graphicsDevice.Dispose();
    }

    private struct Dimensions
    {
        public int Width;
        public int Height;

        public Dimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    private struct Offset
    {
        public int X;
        public int Y;
    }
}
