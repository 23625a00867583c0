using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App;

namespace Licensing;

/// <summary>
/// Loopback CONNECT proxy for the wallpaper webview. A target's addresses are tried one after another,
/// each connect attempt bounded by its own time limit and all of them together by an overall budget
/// (<see cref="TunnelOptions"/>); a tunnel that carries no data for the idle limit is torn down.
/// </summary>
internal sealed partial class TunnelProxy : IDisposable {
	private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
	private readonly CancellationTokenSource _cts = new();

	/// <summary>The page currently being rendered; null when there is none.</summary>
	private volatile Uri? _page;

	/// <summary>Number of connects refused.</summary>
	public int Refused;

	/// <summary>Currently open tunnels.</summary>
	private int _tunnels;
	public int Port { get; }
	public int Tunnels => Volatile.Read(ref _tunnels);

	/// <param name="resolve">Host to addresses, cancellable. Defaults to the system resolver.</param>
	/// <param name="hostAllowed">Optional filter on target host names.</param>
	/// <param name="limits">The time limits for connecting and idling out tunnels.</param>
	/// <param name="dial">Address and port to connected tcp client; defaults to an ordinary connection.</param>
	/// <param name="log">Callback for log lines; defaults to <see cref="ConsoleLogger"/>.</param>
	public TunnelProxy(Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null, Func<string, bool>? hostAllowed = null, TunnelOptions? limits = null, Func<IPAddress, int, CancellationToken, Task<TcpClient>>? dial = null, Action<string>? log = null) {
		_resolve = resolve ?? ((name, ct) => Dns.GetHostAddressesAsync(name, ct));
		_dial = dial ?? ((ip, port, ct) => ConnectOneAsync(ip, port, ct));
		_hostAllowed = hostAllowed;
		_limits = limits ?? new();
		_log = log ?? ConsoleLogger.WriteTimestamped;
		_listener.Start();
		// Port 0 lets the system choose; the real port is known only after Start.
		Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
		_ = AcceptLoopAsync();
	}

	private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;
	private readonly Func<IPAddress, int, CancellationToken, Task<TcpClient>> _dial;
	private readonly Func<string, bool>? _hostAllowed;
	private readonly TunnelOptions _limits;
	private readonly Action<string> _log;
	private static async Task<TcpClient> ConnectOneAsync(IPAddress ip, int port, CancellationToken ct) {
		var c = new TcpClient(ip.AddressFamily);
		// A failed client is disposed here; a returned one belongs to the caller.
		try { await c.ConnectAsync(ip, port, ct); return c; } catch { c.Dispose(); throw; }
	}

	/// <summary>Sets the page being rendered (null for none).</summary>
	public void SetPage(Uri? page) => _page = page;

	private readonly object _pinLock = new();
	private Uri? _pinPage; private bool _pinPrivate;

	private async Task AcceptLoopAsync() {
		while (!_cts.IsCancellationRequested) {
			TcpClient c;
			try { c = await _listener.AcceptTcpClientAsync(_cts.Token); }
			catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { break; }
			// Not awaited, so one slow client never holds up accepting the next.
			_ = HandleClientAsync(c);
		}
	}

	/// <summary>Tries the addresses in order, each attempt with its own time limit, until one connects or
	/// the overall budget runs out; null when none connected.</summary>
	private async Task<TcpClient?> ConnectAttemptsAsync(IPAddress[] ips, int port, string target) {
		// Linked to the proxy token, so Dispose also aborts pending connects.
		using var ct = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token); ct.CancelAfter(_limits.ConnectTotal);
		foreach (var ip in ips) {
			if (ct.IsCancellationRequested) { if (!_cts.IsCancellationRequested) _log($"Connect to {target} gave up after {_limits.ConnectTotal.TotalSeconds:0}s, unresolved addresses untried"); break; }
			// Linked to the overall budget, so no single attempt outlives it.
			using var perConnect = CancellationTokenSource.CreateLinkedTokenSource(ct.Token);
			// Mapped IPv4 addresses are unwrapped first, so the default dial opens an IPv4 socket
			// rather than an IPv6 one. When the proxy itself is shutting down, cancellation is not
			// caught here and propagates to the caller instead of yielding null.
			try { perConnect.CancelAfter(_limits.Connect); return await _dial(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip, port, perConnect.Token); }
			catch (OperationCanceledException) when (!_cts.IsCancellationRequested) { if (!ct.IsCancellationRequested) _log($"Connect to {target} timed out after {_limits.Connect.TotalSeconds:0}s"); }
			catch (SocketException) { }
		}
		return null;
	}

	private async Task RunTunnelAsync(NetworkStream s, NetworkStream up, string target)
	{
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
		var last = Environment.TickCount64;

		async Task PumpAsync(Stream from, Stream to) {
			var buf = new byte[16 << 10];
			try {
				while (await from.ReadAsync(buf, stop.Token) is var n and > 0) {
					await to.WriteAsync(buf.AsMemory(0, n), stop.Token);
					// Traffic in either direction pushes back the idle deadline.
					Volatile.Write(ref last, Environment.TickCount64);
				}
			}
			catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
		}

		async Task<bool> WatchIdleAsync()
		{
			try
			{
				while (true)
				{
					// Example: Idle 30 s with the last write 29.4 s ago gives left = 600, so the
					// next check comes at the deadline; otherwise it rechecks at least once a
					// second.
					var left = (long)_limits.Idle.TotalMilliseconds - (Environment.TickCount64 - Volatile.Read(ref last));
					if (left <= 0) return true;
					await Task.Delay((int)Math.Min(left, 1000), stop.Token);
				}
			}
			catch (OperationCanceledException) { return false; }
		}

		Task<bool> s3 = WatchIdleAsync();
		Task s1 = PumpAsync(s, up);
		Task s2 = PumpAsync(up, s);
		// The first task to finish decides: either side closing or failing, or the idle limit.
		// Only an idle expiry is logged, since the watcher returns false when cancelled.
		if (await Task.WhenAny(s1, s2, s3) == s3 && s3.Result) _log($"Closed tunnel to {target} after {_limits.Idle.TotalSeconds:0}s of silence");
		stop.Cancel();
	}

	private async Task RefuseAsync(NetworkStream s, string what) {
		Interlocked.Increment(ref Refused);
		_log("Blocked connect to " + what);
		await WriteStatusAsync(s, "403 Forbidden");
	}

	private static async Task WriteStatusAsync(NetworkStream s, string status) {
		try { await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")); }
		catch (IOException) { }
	}

	/// <summary>
	/// Returns the offset of the first CRLFCRLF within the first length bytes, or -1. "A\r\n\r\n"
	/// with length 5 gives 1.
	/// </summary>
	private static int FindHeaderEnd(byte[] buf, int length) {
		for (var i = 0; i + 3 < length; i++)
			if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10) return i;
		return -1;
	}

	public void Dispose() { _cts.Cancel(); _listener.Stop(); }
}
