using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SceneHost;

namespace Licensing;

/// <summary>
/// Company device claim. The install-stable device key and the next-attempt
/// gate are each kept in a pair of stores so that either half can heal the
/// other.
///
/// Reads that fail are treated as missing values; the refresh loop logs an
/// unexpected failure and stops instead of throwing into the caller.
/// </summary>
internal sealed partial class TeamClaimClient
{
    public static readonly TimeSpan Gate = TimeSpan.FromHours(1);

    private const string BaseUrl = "https://mivirio.com";
    private const string Path = "/api/teams/claim";

    /// <summary>A response body is small JSON; anything bigger is rejected.</summary>
    public const int MaxBody = 4096;

    public const bool ReadsTestServer = false;

    private readonly LicenseManager _lic;
    private readonly Func<LicenseRecord?> _policy;
    private readonly IByteStore[] _device;
    private readonly IByteStore[] _gate;
    private readonly Func<string?> _displayName;
    private readonly Func<HttpMessageHandler>? _handler;
    private readonly Func<DateTime> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<string?> _testBase;
    public TeamClaimClient(
        LicenseManager lic, Func<LicenseRecord?> policy,
        IByteStore[] device, IByteStore[] gate,
        Func<string?>? displayName = null, Func<HttpMessageHandler>? handler = null,
        Func<DateTime>? now = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string?>? testBase = null)
    {
        _lic = lic;
        _policy = policy;
        _device = device;
        _gate = gate;
        _displayName = displayName ?? GetWindowsUserName;
        _handler = handler;
        _now = now ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
        _testBase = testBase ?? (() => null);
    }

    /// <summary>
    /// The production claim. Both the device key and the gate are kept in
    /// paired stores.
    /// </summary>
    public static TeamClaimClient Create(LicenseManager lic, StoreLocations where, Action<string> log)
    {
        var (device, deviceCopy) = where.RoamingStores();
        var (gate, gateCopy) = where.ArchiveStores();
        return new TeamClaimClient(lic, () => where.ReadMachineKey ? LicenseRecord.FromRegistry(log) : null,
            [device, deviceCopy], [gate, gateCopy]);
    }

    /// <summary>
    /// The device's install-stable key, created once: 32 random bytes as
    /// unpadded URL-safe Base64, written to every store. Any store that
    /// already holds a valid key wins; a half-filled pair is healed from
    /// whichever half survived.
    /// </summary>
    public string GetOrCreateDeviceId()
    {
        foreach (var slot in _device)
        {
            var v = Read(slot);
            // A valid key is exactly 43 URL-safe characters: 32 bytes make 44 Base64 characters,
            // the last being one '=' pad, which is trimmed.
            if (v is { Length: 43 } && v.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                // The first valid store wins and is copied into any other store that is missing or
                // differs, so one surviving half heals the pair.
                Map(_device, v);
                return v;
            }
        }

        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Map(_device, key);
        return key;
    }

    private static string? Read(IByteStore s)
    {
        try { var b = s.GetData(); return b is null ? null : Encoding.UTF8.GetString(b); }
        catch { return null; }
    }

    private static void Map(IByteStore[] slots, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        foreach (var s in slots)
        {
            // Only stores whose current value differs are rewritten, which avoids needless writes
            // on every read.
            if (Read(s) != value)
            {
                s.SetData(bytes);
            }
        }
    }

    /// <summary>
    /// The next-attempt gate, kept paired across the gate stores. A record
    /// without <c>noSeat</c> reads as false.
    /// </summary>
    private readonly record struct ClaimState(long Next, bool NoSeat);

    private ClaimState ReadGate()
    {
        // Stores are tried in order, and the first one that parses wins. Unlike the device key,
        // reading the gate never rewrites the other store.
        foreach (var slot in _gate)
        {
            try
            {
                var s = Read(slot);
                if (s is not { Length: > 0 })
                {
                    continue;
                }

                using var d = JsonDocument.Parse(s);
                var r = d.RootElement;
                // A missing "next" throws KeyNotFoundException, and a non-object root or a
                // non-integer value throws InvalidOperationException or FormatException. Any of
                // these moves on to the next store.
                return new ClaimState(r.GetProperty("next").GetInt64(),
                    r.TryGetProperty("noSeat", out var f) && f.ValueKind == JsonValueKind.True);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
            }
        }

        // When no store is readable, Next is 0, which is at or before any current Unix time.
        return new ClaimState(0, false);
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON. The bool is spelled out because
    /// bool.ToString gives "True", which is not valid JSON.
    /// </summary>
    private void WriteGate(ClaimState v) => Map(_gate,
        $$"""{"next":{{v.Next}},"noSeat":{{(v.NoSeat ? "true" : "false")}}}""");

    /// <summary>
    /// _now must give a UTC or unspecified-kind time; a Local-kind value with a zero offset throws
    /// unless the local offset is zero.
    /// </summary>
    private long NowUnix() => new DateTimeOffset(_now(), TimeSpan.Zero).ToUnixTimeSeconds();

    [DllImport("secur32.dll", EntryPoint = "GetUserNameExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserNameExW(
        int nameFormat,
        System.Text.StringBuilder nameBuffer,
        ref uint bufferSize);

    /// <summary>
    /// <c>DOMAIN\user</c> of the current Windows user. Null off Windows or
    /// when the API is unavailable.
    /// </summary>
    public static string? GetWindowsUserName()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            uint size = 256;
            var sb = new StringBuilder((int)size);
            return GetUserNameExW(3, sb, ref size) ? sb.ToString() : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Trim, cap to 120 <b>characters</b>, then re-trim — a cut can land on a
    /// space.
    /// </summary>
    private static string? Truncate(string? s)
    {
        var t = s?.Trim();
        if (t is not { Length: > 0 })
        {
            return null;
        }

        // For example, a 125-character name whose 120th character is a space comes back as 119
        // characters.
        return t.Length <= 120 ? t : t[..120].Trim();
    }

    /// <summary>
    /// A failing display-name source counts as no name.
    /// </summary>
    private string? Ask() { try { return _displayName(); } catch { return null; } }

    private void Seat(bool v) => _lic.CompanyNoSeat = v;

    /// <summary>
    /// Reads at most <see cref="MaxBody"/> bytes of the response; a longer
    /// body yields null.
    /// </summary>
    private static async Task<string?> ReadBodyAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One byte beyond MaxBody is read so an oversized body can be detected: filling all 4097
        // bytes means the body was too long.
        var buffer = new byte[MaxBody + 1];
        var total = 0;
        int read;
        while (total < buffer.Length
            && (read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0)
        {
            total += read;
        }

        // The UTF-8 text is decoded only after the size check passes.
        return total > MaxBody ? null : Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// The server's message for a refusal, or null.
    /// </summary>
    private static string? Message(string? body, string name)
    {
        if (body is null)
        {
            return null;
        }

        try
        {
            using var d = JsonDocument.Parse(body);
            if (d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String)
            {
                return v.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Starts the refresh loop on the thread pool; the caller owns the
    /// returned <see cref="CancellationTokenSource"/>.
    /// </summary>
    public CancellationTokenSource StartRefreshLoop()
    {
        var cts = new CancellationTokenSource();
        // The task is discarded; cancelling the returned source is the only way to stop it.
        _ = Task.Run(() => RefreshLoop(cts.Token));
        return cts;
    }

    public async Task RefreshLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                TimeSpan? d;
                try
                {
                    d = await ClaimAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Only the exception type name is logged, and the loop stops without retrying.
                    _lic.Log(Resources.Messages.TZ() + ex.GetType().Name + Resources.Messages.bB());
                    break;
                }

                // A null delay means no further attempt is scheduled.
                if (d == null)
                {
                    break;
                }

                // Cancelling during the wait throws OperationCanceledException, which the outer
                // catch absorbs.
                await _delay(d.Value, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
}
