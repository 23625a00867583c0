/*
 * Carries one-line UTF-8 requests between processes of the same user over a named pipe whose name
 * embeds that user's SID. StartPipeServer owns the single instance of the pipe and answers clients
 * one at a time in a background loop, using the supplied handler. SendPipeRequest connects, uses
 * VerifyPipeOwner to confirm that the server runs the expected executable under the current user,
 * then writes one line and waits for one line back.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Licensing;

internal static partial class PipeIpc
{
    /// <summary>
    /// The name is \\.\pipe\, then Pipe, then the current user's SID string, then "." and the
    /// suffix if one is given, so each user and suffix gets a separate pipe.
    /// </summary>
    public static string BuildPipeName(string suffix = null) =>
        @"\\.\pipe\" + Pipe + System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value +
        (suffix == null ? "" : "." + suffix);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint proc, uint flags, System.Text.StringBuilder name, ref uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint proc, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int cls, nint info, int len, out int outLen);

    /// <summary>
    /// Returns true only if the process can be opened, its full image path equals exe's full path
    /// ignoring case, and its token's user SID equals the current user's; any failed call gives
    /// false.
    /// </summary>
    internal static bool VerifyPipeOwner(uint pid, string exe)
    {
        var proc = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
        if (proc == 0)
        {
            return false;
        }
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            var n = 1024u;
            if (!QueryFullProcessImageNameW(proc, 0, sb, ref n))
            {
                return false;
            }
            if (!string.Equals(Path.GetFullPath(sb.ToString()), Path.GetFullPath(exe),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The pipe's ACL names only the interactive user, so a same-path process of another account must not pass.
            if (!OpenProcessToken(proc, 8, out var tok))
            {
                return false;
            }
            try
            {
                var p = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
                try
                {
                    // Class 1 is TokenUser, whose buffer starts with a pointer to the SID that
                    // ReadIntPtr picks up. A token needing more than 256 bytes makes the call
                    // fail, and the check then returns false.
                    if (!GetTokenInformation(tok, 1, p, 256, out _))
                    {
                        return false;
                    }
                    return new System.Security.Principal.SecurityIdentifier(System.Runtime.InteropServices.Marshal.ReadIntPtr(p)) ==
                           System.Security.Principal.WindowsIdentity.GetCurrent().User;
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
                }
            }
            finally
            {
                CloseHandle(tok);
            }
        }
        finally
        {
            CloseHandle(proc);
        }
    }

    public static string SendPipeRequest(string line, string suffix = null, int connect = 1500, int read = 15000, string appExe = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", BuildPipeName(suffix), PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(connect);
            // When both appExe and the process path are unavailable, the empty path makes
            // Path.GetFullPath throw, and the catch below turns that into null.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid) || !VerifyPipeOwner(pid, appExe ?? Environment.ProcessPath ?? ""))
            {
                return null;
            }
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            using var cts = new CancellationTokenSource(read);
            using var sr = new StreamReader(pipe, Encoding.UTF8);
            return sr.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult();
        }
        catch
        {
            return null; // whatever the reason, the unprivileged side carries on as a no-op
        }
    }

    public static IDisposable StartPipeServer(Func<string, Task<string>> handle, Action<string> log, string suffix = null)
    {
        var acl = new PipeSecurity();
        // Only the current user is granted access, and the network SID is denied so that remote
        // clients cannot connect.
        acl.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        NamedPipeServerStream server;
        try
        {
            // FirstPipeInstance is what keeps this process-per-pipe: once such an instance exists every later creation fails,
            // so no one we never asked can appear behind our back and be answered instead of us.
            server = NamedPipeServerStreamAcl.Create(BuildPipeName(suffix), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, acl);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("! host disabled");
            // Creation fails when another process already holds the pipe name; callers then get
            // null rather than an exception.
            return null;
        }
        var cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        await server.WaitForConnectionAsync(cts.Token);
                        // A client gets five seconds to send its request line. The resulting
                        // cancellation lands in the OperationCanceledException catch, and the
                        // session is then disconnected.
                        using var deadline = new CancellationTokenSource(5000);
                        var line = await ReadLineAsync(server, deadline.Token);
                        // A request that is missing, longer than 1024 bytes or never terminated is
                        // answered with EmptyRequestReply instead of reaching handle.
                        var reply = (line == null ? EmptyRequestReply : await handle(line)) + "\n";
                        var o = Encoding.UTF8.GetBytes(reply);
                        await server.WriteAsync(o, cts.Token);
                        await server.FlushAsync(cts.Token);
                        // Without this the caller can see the session end before the answer has been handed to it.
                        if (server.IsConnected)
                        {
                            server.WaitForPipeDrain();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        log("! host: " + e.GetType().Name);
                        await Task.Delay(250);
                    }
                    finally
                    {
                        // Disconnecting after every session, including failed ones, lets the next
                        // WaitForConnectionAsync accept a new client on the single instance.
                        try { server.Disconnect(); } catch { }
                    }
                }
            }
            finally
            {
                server.Dispose();
            }
        });
        // Disposing the returned handle only requests cancellation; the loop stops at its next
        // cancellation check or await, and then the server is disposed.
        return new PipeServerHandle(cts);
    }

    private sealed class PipeServerHandle : IDisposable
    {
        private readonly CancellationTokenSource _cancel;
        public PipeServerHandle(CancellationTokenSource c) => _cancel = c;
        public void Dispose() => _cancel.Cancel();
    }

    private static async Task<string> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var sb = new List<byte>();
        var one = new byte[1];
        // Reading one byte at a time never consumes data past the newline, and decoding only the
        // whole line avoids splitting a multibyte UTF-8 character. For example, the bytes a, b,
        // \r, \n give "ab".
        while (await s.ReadAsync(one, ct) > 0)
        {
            if (one[0] == (byte)'\n')
            {
                return Encoding.UTF8.GetString(sb.ToArray()).TrimEnd('\r');
            }
            sb.Add(one[0]);
            // Reaching 1024 bytes without a newline, or the stream ending before one arrives,
            // returns null.
            if (sb.Count >= 1024)
            {
                break;
            }
        }
        return null;
    }
}
