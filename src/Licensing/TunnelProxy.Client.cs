using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Licensing;

internal sealed partial class TunnelProxy
{
	/// <summary>
	/// Serves one client: reads its CONNECT request, refuses what the policy or the address check
	/// refuses, and otherwise opens the tunnel and carries it until either side ends it.
	/// </summary>
	private async Task HandleClientAsync(TcpClient c) {
		using var client = c;
		var s = client.GetStream();
		string target = "?";
		try {
			var buf = new byte[8 << 10];
			int length = 0, end;
			using (var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token)) {
				wait.CancelAfter(_limits.Connect);
				while ((end = FindHeaderEnd(buf, length)) < 0) {
					if (length == buf.Length) { await WriteStatusAsync(s, "431 Request Header Fields Too Large"); return; }
					int n = await s.ReadAsync(buf.AsMemory(length), wait.Token);
					if (n == 0) return;
					length += n;
				}
			}
			var line = Encoding.ASCII.GetString(buf, 0, end).Split("\r\n")[0].Split(' ');
			if (line.Length != 3) { await WriteStatusAsync(s, "400 Bad Request"); return; }
			target = line[1];
			var page = _page;
			if (!ConnectPolicy.IsAllowedHttpsHost(line[0], target, page, _hostAllowed)) { await RefuseAsync(s, target); return; }
			Interlocked.Increment(ref _tunnels);
			try {
				if (Tunnels > _limits.MaxTunnels) { await RefuseAsync(s, target + " (too many tunnels)"); return; }
				var host = target[..target.LastIndexOf(':')].Trim('[', ']');
				var ips = await _resolve(host, _cts.Token);
				// The page's own host is pinned to what it first resolved to, so a public page can't
				// later rebind its name to this computer's network.
				bool trustLan = false;
				if (UriValidator.MatchesHost(page!, host))
					lock (_pinLock) {
						if (_pinPage != page) { _pinPage = page; _pinPrivate = ips.Length > 0 && ips.All(UriValidator.IsPrivateAddress); }
						trustLan = _pinPrivate;
					}
				if (UriValidator.ValidateAddresses(ips, trustLan) is { } why) { await RefuseAsync(s, target + ": " + why); return; }
				using var up = await ConnectAttemptsAsync(ips, 443, target);
				if (up == null) { await WriteStatusAsync(s, "502 Bad Gateway"); return; }
				await WriteStatusAsync(s, "200 Connection Established");
				// Bytes the client sent after its request belong to the tunnel.
				if (length > end + 4) await up.GetStream().WriteAsync(buf.AsMemory(end + 4, length - end - 4), _cts.Token);
				await RunTunnelAsync(s, up.GetStream(), target);
			} finally {
				Interlocked.Decrement(ref _tunnels);
			}
		}
		catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) {
			if (!_cts.IsCancellationRequested) _log("Tunnel to " + target + " failed: " + ex.GetType().Name);
		}
	}
}
