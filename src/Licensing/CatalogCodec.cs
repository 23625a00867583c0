/*
 * Produces a canonical JSON text from trees of dictionaries, lists, strings, booleans and
 * integers, and uses prefix plus that text as the bytes for Ed25519 signatures over signed feeds.
 * SignCatalog serializes a tree, signs it with a private key and splices the base64 signature in
 * as a final "sig" member. ParseCatalog goes the other way: ToCanon turns the parsed JsonDocument
 * into the same tree shape, "sig" is removed, and the rest is re-serialized and checked against
 * each candidate public key. Only after a signature matches are the fields validated into
 * SignedCatalog and SceneEntry records, so the sender's key order and whitespace need not match
 * the canonical text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Catalog;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Licensing;

/// <summary>
/// In company feeds Id is the decimal text of a positive integer id; in the catalogue it is the
/// string id accepted by SceneLibrary.IsValidSceneId. MinApp is 1 when min_app is absent or null.
/// </summary>
internal sealed record SceneEntry(string Id, long Version, string Name, string Sha256, long Size,
    bool Code, string? LightingTip, int MinApp, string? Url = null, long? SceneVersion = null);

/// <summary>
/// Org and Code are filled only when ParseCatalog ran with requireOrgCode, and are null otherwise.
/// </summary>
internal sealed record SignedCatalog(
    long Issued, string? Org, bool? Code,
    IReadOnlyList<SceneEntry> Scenes
);

/// <summary>Canonical form, signing, verification and parsing of the signed feeds. Domain-separation prefixes:
/// <see cref="CompanyPrefix"/> for the company feed, <see cref="CatalogPrefix"/> for the catalogue.</summary>
internal static class CatalogCodec
{
    /// <summary>
    /// Prepended before the canonical text, so identical trees give different signed bytes for the
    /// two feed kinds.
    /// </summary>
    public const string CompanyPrefix = "VCBS1";
    public const string CatalogPrefix = "VCBC1";
    public const int ContractVersion = 1;
    /// <summary>
    /// ParseCatalog compares this with the string's Length, which counts UTF-16 characters, not
    /// UTF-8 bytes.
    /// </summary>
    public const int MaxBody = 1048576;
    public const int MaxScenes = 5000;

    /// <summary>Canonical JSON: integers only, keys in UTF-8 byte order, and every character in a string outside printable ASCII escaped.</summary>
    public static string Serialize(object? v)
    {
        var sb = new StringBuilder();
        Emit(sb, v);
        return sb.ToString();
    }

    private static void Emit(StringBuilder sb, object? v)
    {
        switch (v)
        {
            case null: sb.Append("null"); return;
            // Strings must be matched before the IEnumerable case below, because a string is also
            // an enumerable of chars.
            case string s: EmitString(sb, s); return;
            case bool b: sb.Append(b ? "true" : "false"); return;
            // Invariant formatting keeps culture-specific signs and separators out of the text;
            // double, decimal and other numeric types fall to the default case and throw.
            case int or long: sb.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture)); return;
            case IReadOnlyDictionary<string, object?> dict:
                sb.Append('{');
                var first = true;
                // Keys are sorted by ordinal comparison of their UTF-8 bytes, so "Z" (0x5A) comes
                // before "a" (0x61), and "é" (0xC3 0xA9) after "z" (0x7A).
                foreach (var k in dict.Keys.OrderBy(key => Encoding.UTF8.GetBytes(key), ByteArrayComparer.Instance))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    EmitString(sb, k);
                    sb.Append(':');
                    Emit(sb, dict[k]);
                }
                sb.Append('}');
                return;
            // Dictionaries are caught by the case above first; any other enumerable, such as the
            // List<object?> built by ToCanon, becomes a JSON array in its own order.
            case System.Collections.IEnumerable en:
                sb.Append('[');
                var fe = true;
                foreach (var item in en)
                {
                    if (!fe) sb.Append(',');
                    fe = false;
                    Emit(sb, item);
                }
                sb.Append(']');
                return;
            default: throw new FormatException("MALFORMED_JSON:" + v.GetType().Name);
        }
    }

    private static void EmitString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var ch in s)
        {
            // Quote, backslash and each UTF-16 code unit outside 0x20..0x7E are replaced by text
            // from Resources.Messages. A character outside the BMP is therefore written as two
            // escapes, one for each surrogate.
            if (ch == '"') sb.Append(Resources.Messages.Lz());
            else if (ch == '\\') sb.Append(Resources.Messages.ey());
            else if (ch < ' ' || ch > '~') sb.Append(Resources.Messages.lA()).Append(((int)ch).ToString(Resources.Messages.la()));
            else sb.Append(ch);
        }
        sb.Append('"');
    }

    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new();
        /// <summary>
        /// Lexicographic byte comparison in which a shorter prefix sorts first, so "a" sorts before
        /// "ab".
        /// </summary>
        public int Compare(byte[]? a, byte[]? b) => a.AsSpan().SequenceCompareTo(b);
    }

    /// <summary>The signed bytes: <paramref name="prefix"/> followed by the canonical tree (domain separation).</summary>
    public static byte[] ToSigningBytes(string prefix, object? treeWithoutSig)
        => Encoding.ASCII.GetBytes(prefix + Serialize(treeWithoutSig));

    /// <summary>Signs the tree (without sig) and returns the whole JSON text with its "sig" member:
    /// the canonical text without its closing brace + ',"sig":"' + b64 + '"}'.</summary>
    public static string SignCatalog(string prefix, byte[] key, IReadOnlyDictionary<string, object?> tree)
    {
        var pre = ToSigningBytes(prefix, tree);
        var sig = new byte[64];
        Ed25519.Sign(key, 0, pre, 0, pre.Length, sig, 0);
        var canon = Serialize(tree);
        // The canonical text of a dictionary ends in '}', so dropping that character and appending
        // the member keeps the object well formed. "sig" is not in sorted position, but
        // verification removes it before re-serializing.
        return canon[..^1] + ",\"sig\":\"" + Convert.ToBase64String(sig) + "\"}";
    }

    private static object? ToCanon(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Null: return null;
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Number:
                // The raw text is rejected if it contains '.', 'e' or 'E', so 1.0 and 1e3 fail
                // even though they are whole numbers. Values outside Int64 also fail. Every number
                // becomes a long, which is why later checks match long.
                return e.GetRawText().AsSpan().IndexOfAny(".eE") < 0 && e.TryGetInt64(out var n)
                    ? n : throw new FormatException("BAD_NUMBER");
            case JsonValueKind.Array: return e.EnumerateArray().Select(ToCanon).ToList();
            case JsonValueKind.Object:
                var d = new Dictionary<string, object?>();
                foreach (var p in e.EnumerateObject())
                {
                    // JsonDocument allows repeated property names; TryAdd returns false on a
                    // repeat, and the resulting throw ends in a null from ParseCatalog.
                    if (!d.TryAdd(p.Name, ToCanon(p.Value))) throw new FormatException("DUP_KEY");
                }
                return d;
            default: throw new FormatException("MALFORMED_JSON");
        }
    }

    /// <summary>Parses a signed feed: a 1 MB limit, integers only, the domain-separated signature checked on the parsed tree,
    /// then the shape. Any failure returns null.</summary>
    public static SignedCatalog? ParseCatalog(string body, string prefix, bool requireOrgCode,
        IEnumerable<byte[]> keys)
    {
        if (body.Length > MaxBody) return null;
        try
        {
            using var doc = JsonDocument.Parse(body, default(JsonDocumentOptions));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (ToCanon(doc.RootElement) is not Dictionary<string, object?> tree) return null;
            // The version must be a long equal to 1.
            if (tree.GetValueOrDefault("v") is not (long ver and 1)) return null;
            if (tree.GetValueOrDefault("sig") is not string sigB64) return null;
            byte[] sig;
            try { sig = Convert.FromBase64String(sigB64); } catch { return null; }
            if (sig.Length != 64) return null;
            // The signature covers the tree without its own member, so "sig" must be removed
            // before the signing bytes are rebuilt.
            tree.Remove("sig");
            var pre = ToSigningBytes(prefix, tree);
            var ok = false;
            foreach (var k in keys)
            {
                // Keys are tried in order until one verifies. Keys that are not 32 bytes are
                // skipped, and an exception from one key does not stop the others being tried.
                try { if (k.Length == 32 && Ed25519.Verify(sig, 0, k, 0, pre, 0, pre.Length)) { ok = true; break; } }
                catch { }
            }
            if (!ok) return null;
            if (tree.GetValueOrDefault("issued") is not (long issued and >= 0)) return null;
            string? org = null;
            bool? code = null;
            if (requireOrgCode)
            {
                // Trim is used only for the blank check; the org is stored untrimmed, and its
                // 200-character limit applies to the untrimmed length.
                if (tree.GetValueOrDefault("org") is not string o || o.Trim().Length == 0 || o.Length > 200) return null;
                if (tree.GetValueOrDefault("code") is not bool co) return null;
                org = o; code = co;
            }
            if (tree.GetValueOrDefault("scenes") is not List<object?> scenes || scenes.Count > MaxScenes) return null;
            var outL = new List<SceneEntry>();
            var ids = new HashSet<string>();
            foreach (var it in scenes)
            {
                if (it is not Dictionary<string, object?> p) return null;
                string id;
                if (requireOrgCode)
                {
                    // A numeric id of 42 becomes "42", so the same duplicate check below works for
                    // both feed kinds.
                    if (p.GetValueOrDefault("id") is not long lid || lid <= 0) return null;
                    id = lid.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    if (p.GetValueOrDefault("id") is not string sid || !SceneLibrary.IsValidSceneId(sid)) return null;
                    id = sid;
                }
                // One repeated id rejects the whole feed, not just that entry.
                if (!ids.Add(id)) return null;
                if (p.GetValueOrDefault("version") is not (long ver2 and >= 1)) return null;
                if (p.GetValueOrDefault("name") is not string n || n.Length == 0 || n.Length > 200) return null;
                if (p.GetValueOrDefault("sha256") is not string sh || !IsSha(sh)) return null;
                // 200 * 1048576 is 209715200 bytes, which fits in an int without overflow.
                if (p.GetValueOrDefault("size") is not (long sz and > 0 and <= (200 * 1048576))) return null;
                if (p.GetValueOrDefault("code") is not bool cd) return null;
                string? lighting = null;
                if (p.TryGetValue("lighting_tip", out var lt) && lt is not null)
                {
                    if (lt is not string ls) return null;
                    // A tip that is blank after trimming is stored as null; any other tip keeps
                    // its original whitespace.
                    lighting = ls.Trim().Length == 0 ? null : ls;
                }
                // min_app defaults to 1 when it is absent or null; the cap of 1000 keeps the later
                // cast to int exact.
                long mink = 1;
                if (p.TryGetValue("min_app", out var ma) && ma is not null)
                {
                    if (ma is not (long lm and >= 0 and <= 1000)) return null;
                    mink = lm;
                }
                string? url = null;
                if (p.TryGetValue(Resources.Messages.Bw(), out var u) && u is not null)
                {
                    if (u is not string us || us.Length > 2048) return null;
                    url = us;
                }
                long? sver = null;
                if (p.TryGetValue(Resources.Messages.kK(), out var sv) && sv is not null)
                {
                    if (sv is not (long svl and >= 0)) return null;
                    sver = svl;
                }
                outL.Add(new SceneEntry(id, ver2, n, sh, sz, cd, lighting, (int)mink, url, sver));
            }
            return new SignedCatalog(issued, org, code, outL);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only 64 lowercase hex digits are accepted, so an uppercase digest fails.
    /// </summary>
    private static bool IsSha(string h) => h.Length == 64 && h.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
}
