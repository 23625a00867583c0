/*
 * Keeps a verified document with its issue number, last fetch time and a high-water time in two
 * byte stores as a small JSON object, and reconciles the two copies on read. Merge decodes both
 * and keeps the better body, the later fetch time and the later high-water time, so replacing one
 * store with an older copy does not lower them. Save writes identical bytes to both stores.
 * SignedIdBatch writes and checks Ed25519-signed JSON lists of identifiers, and both sides sign
 * the byte layout built by BuildSigningPayload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SceneHost;

namespace Licensing;

/// <summary>
/// A verified document plus the time seen most recently, so the record cannot
/// be rolled back to an older issue. Immutable; store it with
/// <see cref="SyncSnapshotStore.Save"/>.
/// </summary>
internal sealed record SyncSnapshot(string? Body, long Issued, DateTime? Fetched, DateTime HighWater);

/// <summary>
/// Keeps the verified document and the latest time it was seen in both stores,
/// because either can be the only readable one.
/// </summary>
internal sealed class SyncSnapshotStore
{
    private readonly IByteStore primary;

    private readonly IByteStore other;

    public SyncSnapshotStore(IByteStore primary, IByteStore other)
    {
        this.primary = primary;
        this.other = other;
    }

    /// <summary>
    /// Returns null for absent bytes and for anything that throws, such as bad JSON, a non-object
    /// root or a time too large for AddSeconds. A missing or mistyped field falls back alone: body
    /// null, issued 0, fetched null, high-water DateTime.MinValue.
    /// </summary>
    private static SyncSnapshot? Decode(byte[]? content)
    {
        if (content == null) return null;
        try
        {
            using var document = JsonDocument.Parse(content);
            JsonElement root = document.RootElement;
            string? body = root.TryGetProperty("body", out JsonElement raw) && raw.ValueKind == JsonValueKind.String
                ? raw.GetString()
                : null;
            long issued = root.TryGetProperty("issued", out JsonElement number) &&
                          number.TryGetInt64(out long i)
                ? i
                : 0;
            DateTime? fetched = root.TryGetProperty("fetched", out JsonElement fetchedNumber) &&
                                fetchedNumber.TryGetInt64(out long f)
                ? DateTime.UnixEpoch.AddSeconds(f)
                : null;
            DateTime highWater = root.TryGetProperty("high", out JsonElement highNumber) &&
                                 highNumber.TryGetInt64(out long h)
                ? DateTime.UnixEpoch.AddSeconds(h)
                : DateTime.MinValue;
            return new SyncSnapshot(body, issued, fetched, highWater);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Times are stored as whole Unix seconds, truncated, so 90.7 seconds after the epoch is
    /// written as 90. Fields that Decode would default are left out, and only the body goes through
    /// JsonSerializer for escaping.
    /// </summary>
    private static byte[] Encode(SyncSnapshot record)
    {
        string fetched = record.Fetched is DateTime f
            ? ",\"fetched\":" + (long)(f - DateTime.UnixEpoch).TotalSeconds
            : "";
        string high = record.HighWater > DateTime.MinValue
            ? ",\"high\":" + (long)(record.HighWater - DateTime.UnixEpoch).TotalSeconds
            : "";
        string body = record.Body != null ? ",\"body\":" + JsonSerializer.Serialize(record.Body) : "";
        return System.Text.Encoding.UTF8.GetBytes(
            "{\"issued\":" + record.Issued + fetched + high + body + "}");
    }

    /// <summary>
    /// The winning record.
    /// </summary>
    public SyncSnapshot Merge()
    {
        SyncSnapshot? first = Decode(primary.GetData());
        SyncSnapshot? second = Decode(other.GetData());
        // With one copy missing or unreadable, the other is returned as it is. With neither, an
        // empty record is returned with issue 0.
        if (first == null || second == null) return first ?? second ?? new SyncSnapshot(null, 0, null, DateTime.MinValue);

        // The second body wins only with a strictly larger issue and a non-null body, so ties keep
        // the primary. For example, issues 5 and 7 with the second body null keep the first.
        SyncSnapshot newerBody = second.Issued > first.Issued && second.Body != null ? second : first;
        DateTime? lastFetch = first.Fetched != null && second.Fetched != null
            ? (first.Fetched > second.Fetched ? first.Fetched : second.Fetched)
            : (DateTime?)(first.Fetched ?? second.Fetched);
        // `with` copies the chosen record and then sets the fetch and high-water times to the
        // later of both copies.
        return newerBody with
        {
            Fetched = lastFetch,
            HighWater = first.HighWater > second.HighWater ? first.HighWater : second.HighWater
        };
    }

    /// <summary>
    /// Remembers a verified record in both stores at once.
    /// </summary>
    public void Save(SyncSnapshot record)
    {
        // The primary store is written first, then the other.
        byte[] wire = Encode(record);
        primary.SetData(wire);
        other.SetData(wire);
    }
}

/// <summary>
/// A list of identifiers with the time it was issued, accepted only when it
/// carries an Ed25519 signature by one of the supplied keys.
/// </summary>
internal sealed record SignedIdBatch(long Issued, uint[] Ids)
{
    /// <summary>
    /// These bytes prefix every signed message, ahead of the time and identifiers.
    /// </summary>
    private static readonly byte[] Domain = "VCBR1"u8.ToArray();
    /// <summary>
    /// Parse checks MaxBody against the string's character count and MaxIds against the raw array
    /// length, before duplicates are removed.
    /// </summary>
    public const int MaxBody = 1024 * 1024;
    public const int MaxIds = 100000;

    public DateTime IssuedAt => DateTime.UnixEpoch.AddSeconds(Issued);

    /// <summary>Whether the list holds this identifier.</summary>
    public bool Contains(uint release) => Array.BinarySearch(Ids, release) >= 0;

    /// <summary>The bytes a maintainer signs.</summary>
    public static byte[] BuildSigningPayload(long issued, IEnumerable<uint> ids)
    {
        var message = new List<byte>(Domain);
        // The issue time is written as 8 bytes, most significant first. For example, 258 becomes
        // 00 00 00 00 00 00 01 02.
        for (int i = 7; i >= 0; i--) message.Add((byte)(issued >>> (i * 8)));
        // Each identifier is written as 4 big-endian bytes in ascending order, so the message does
        // not depend on the order of the input.
        foreach (uint id in ids.OrderBy(x => x))
        {
            message.Add((byte)(id >> 24));
            message.Add((byte)(id >> 16));
            message.Add((byte)(id >> 8));
            message.Add((byte)id);
        }

        return message.ToArray();
    }

    /// <summary>Reads the document, or returns <c>null</c> if it is malformed or not signed by any of the keys.</summary>
    public static SignedIdBatch? Parse(string body, IEnumerable<byte[]> maintainers)
    {
        if (body.Length > MaxBody) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Only version 1 is accepted.
            if (!root.TryGetProperty("v", out JsonElement version) || !version.TryGetInt32(out int v) || v != 1)
                return null;
            if (!root.TryGetProperty("issued", out JsonElement whenElement) || !whenElement.TryGetInt64(out long when) ||
                when < 0) return null;
            if (!root.TryGetProperty("ids", out JsonElement idsElement) ||
                idsElement.ValueKind != JsonValueKind.Array || idsElement.GetArrayLength() > MaxIds) return null;
            var ids = new List<uint>();
            foreach (JsonElement id in idsElement.EnumerateArray())
            {
                // A negative, fractional or too-large element rejects the whole document.
                if (id.ValueKind != JsonValueKind.Number || !id.TryGetUInt32(out uint value)) return null;
                ids.Add(value);
            }

            if (!root.TryGetProperty("sig", out JsonElement signature) ||
                signature.ValueKind != JsonValueKind.String) return null;
            // Bad base64 throws FormatException, which the filter below turns into null.
            byte[] sig = Convert.FromBase64String(signature.GetString()!);
            if (sig.Length != 64) return null;
            // Duplicates are dropped and the list is sorted before verification, so the order of
            // ids in the JSON does not matter. The sorted array is also what Contains' binary
            // search needs.
            uint[] unique = ids.Distinct().OrderBy(x => x).ToArray();
            byte[] message = BuildSigningPayload(when, unique);
            // Keys are tried in turn and the first that verifies wins. Keys that are not 32 bytes,
            // and keys whose check throws, count as failures, and an empty key list yields null.
            foreach (byte[] key in maintainers)
            {
                bool good;
                try
                {
                    good = key.Length == 32 &&
                           Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(sig, 0, key, 0, message, 0,
                               message.Length);
                }
                catch
                {
                    good = false;
                }

                if (good) return new SignedIdBatch(when, unique);
            }

            return null;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            // Exceptions of other types propagate to the caller.
            return null;
        }
    }

    /// <summary>The document a maintainer publishes, signed with the supplied seed.</summary>
    public static string Sign(byte[] seed, long issued, IEnumerable<uint> ids)
    {
        // Sorting here matches the order the payload uses, and the JSON lists the ids in that same
        // order.
        uint[] unique = ids.OrderBy(x => x).ToArray();
        byte[] message = BuildSigningPayload(issued, unique);
        byte[] signature = new byte[64];
        // The seed is the Ed25519 private key, and the result is the 64-byte signature that Parse
        // requires.
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(seed, 0, message, 0, message.Length, signature, 0);
        // The output has the exact shape Parse reads: v, issued, ids and a base64 sig.
        return "{\"v\":1,\"issued\":" + issued +
               ",\"ids\":[" + string.Join(",", unique) +
               "],\"sig\":\"" + Convert.ToBase64String(signature) + "\"}";
    }
}
