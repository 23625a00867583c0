using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SceneHost;

namespace Licensing;

/// <summary>
/// Single-use tokens. Each one is good for <see cref="Life"/>, and at most
/// <see cref="Max"/> are held at once. They are written to both stores, and a
/// named mutex keeps processes from racing each other.
/// </summary>
internal sealed partial class TokenLedger
{
    /// <summary>A token is good for exactly this long and no longer.</summary>
    public static readonly TimeSpan Life = TimeSpan.FromHours(24);

    /// <summary>The default name of the cross-process lock.</summary>
    public const string MutexName = "Local\\VibeBackgrounds.Returns";

    /// <summary>The most tokens held, durably, at once.</summary>
    public const int Max = 4;

    private readonly IByteStore copy;

    private readonly IByteStore pair;

    private readonly Func<DateTime> now;

    private readonly object _gate = new();

    private readonly string mutexName;

    public TokenLedger(IByteStore copy, IByteStore pair, Func<DateTime> now, string mutexName = MutexName)
    {
        this.copy = copy;
        this.pair = pair;
        this.now = now;
        this.mutexName = mutexName;
    }

    /// <summary>
    /// The tokens still alive in either store, newest first, at most
    /// <see cref="Max"/> of them. Entries that are malformed are skipped.
    /// </summary>
    private List<(string Token, DateTime Issued)> Alive()
    {
        // Both stores are read and merged, so a token survives when one of them is lost or
        // unreadable.
        byte[]? file = copy.GetData();
        byte[]? other = pair.GetData();
        var issued = new Dictionary<string, DateTime>();
        foreach (byte[]? wire in new[] { file, other })
        {
            // A missing store, a root that is not an array, or JSON that fails to parse each just
            // contributes nothing.
            if (wire == null) continue;
            try
            {
                using var document = JsonDocument.Parse(wire);
                if (document.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (JsonElement entry in document.RootElement.EnumerateArray())
                {
                    if (!entry.TryGetProperty("value", out JsonElement value)) continue;
                    string? text = value.GetString();
                    // Only 22-character tokens in the issuing alphabet are kept, which also lets
                    // Save write them without JSON escaping.
                    if (text == null || !Identity().IsMatch(text)) continue;
                    if (!entry.TryGetProperty("t", out JsonElement t) ||
                        !t.TryGetInt64(out long seconds)) continue;
                    // When both stores hold the same token, the time from the second store wins.
                    issued[text] = DateTime.UnixEpoch.AddSeconds(seconds);
                }
            }
            catch (JsonException)
            {
            }
        }

        // An entry must be strictly later than the cutoff, so a token issued exactly 24 hours ago
        // is already dead.
        var cutoff = now() - Life;
        return issued.Where(i => i.Value > cutoff)
            .OrderByDescending(i => i.Value).Take(Max)
            .Select(i => (Token: i.Key, Issued: i.Value)).ToList();
    }

    private void Save(List<(string Token, DateTime Issued)> tokens)
    {
        byte[] wire = System.Text.Encoding.UTF8.GetBytes("[" +
            string.Join(",", tokens.Select(t => "{\"value\":\"" + t.Token + "\",\"t\":" +
                ((long)(t.Issued - DateTime.UnixEpoch).TotalSeconds) + "}")) + "]");
        copy.SetData(wire);
        pair.SetData(wire);
    }

    /// <summary>Runs <paramref name="act"/> while holding the cross-process lock.</summary>
    /// <returns><c>false</c> if the lock could not be taken.</returns>
    private bool WithLock(Action act)
    {
        lock (_gate)
        {
            using var mutex = new Mutex(false, mutexName);
            // When WaitOne throws AbandonedMutexException the mutex has still been acquired, so
            // the work goes ahead and the finally releases it.
            try
            {
                if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) return false;
            }
            catch (AbandonedMutexException)
            {
            }

            try
            {
                act();
                return true;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Issues a fresh token, displacing the oldest when at the limit.
    /// </summary>
    public string Issue()
    {
        // 16 random bytes give 24 base64 characters ending in "==". Trimming leaves 22, and the
        // URL-safe swaps put them in the alphabet Identity accepts.
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        WithLock(() =>
        {
            List<(string Token, DateTime Issued)> tokens = Alive();
            // Alive is newest first, so the new token goes in front and Take(Max) drops the
            // oldest. With four alive, the previous oldest is discarded.
            tokens.Insert(0, (token, now()));
            Save(tokens.Take(Max).ToList());
        });
        return token;
    }

    /// <summary>
    /// True, at most once, for 24 hours.
    /// </summary>
    public bool Redeem(string token)
    {
        if (!IsValidToken(token)) return false;
        bool taken = false;
        bool locked = WithLock(() =>
        {
            List<(string Token, DateTime Issued)> tokens = Alive();
            byte[] wire = System.Text.Encoding.ASCII.GetBytes(token);
            int index = -1;
            for (int i = 0; i < tokens.Count; i++)
            {
                // Every entry is compared with no early exit, and only the first match is kept.
                if (CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(tokens[i].Token), wire) &&
                    index < 0)
                    index = i;
            }

            if (index < 0) return;
            tokens.RemoveAt(index);
            Save(tokens);
            taken = true;
        });
        // This is false both when the token is absent and when the lock was not taken within five
        // seconds.
        return locked && taken;
    }

    [GeneratedRegex(@"^[A-Za-z0-9_-]{22}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Identity();

    /// <summary>Whether <paramref name="identity"/> is shaped like a token this issuer makes.</summary>
    public static bool IsValidToken(string? identity) =>
        identity != null && Identity().IsMatch(identity);
}
