/*
 * Reads, checks and issues signed license keys. A key is the text VB1 followed by base32 text of a
 * 7-byte payload (edition, big-endian 32-bit id, big-endian 16-bit issue day) and a 64-byte
 * Ed25519 signature over the fixed domain bytes plus that payload. CreateKey signs and groups the
 * text with dashes. Validate removes whitespace and dashes, uppercases and decodes the line, then
 * tries each candidate public key in turn and returns either the key or a failure reason. ParseId
 * reads only the id.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Licensing;

sealed record LicenseKey(uint Id, byte Edition, ushort IssuedDay) {
    static readonly byte[] Domain = "VCB1"u8.ToArray();
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    const int PayloadLength = 7, SignatureLength = 64;
    public const byte Standard = 1, Pro = 2;

    public bool IsPro => Edition >= Pro;
    public bool IsSeat => Id >= 0x01000000u && Id <= 0x7FFFFFFFu;
    public bool IsRevocable => Id > 0x00FFFFFFu;
    /// <summary>
    /// Takes 5 bits per character and emits a byte whenever 8 are buffered; fewer than 8 leftover
    /// bits are dropped, so a 114-character body (570 bits) yields 71 bytes. A character outside
    /// the alphabet makes the result null.
    /// </summary>
    public static byte[] DecodeBase32(string unformatted) {
        int buf = 0, bits = 0;
        var bytes = new List<byte>(unformatted.Length * 5 / 8);
        foreach (char ch in unformatted) {
            int v = Alphabet.IndexOf(ch); if (v < 0) return null;
            buf = (buf << 5) | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)((buf >> (bits - 8)) & 0xFF)); bits -= 8; }
            // Keeps only the unconsumed low bits, so buf never holds more than 12 bits.
            buf &= (1 << bits) - 1;
        }
        return bytes.ToArray();
    }

    public static string EncodeBase32(byte[] bytes) {
        int buf = 0, bits = 0;
        var sb = new StringBuilder();
        foreach (byte b in bytes) {
            buf = (buf << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buf >> (bits - 5)) & 31]); bits -= 5; }
            buf &= (1 << bits) - 1;
        }
        // For 71 bytes (568 bits) this yields 113 full characters plus one made from the last 3
        // bits shifted left and zero-padded.
        if (bits > 0) sb.Append(Alphabet[(buf << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>A key places its id in payload bytes 1-4, readable without checking the signature. <see langword="null"/> when the line isn't a well-formed key.</summary>
    public static uint? ParseId(string line) {
        string t = new string(line.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (!t.StartsWith("VB1", StringComparison.Ordinal)) return null;
        // Everything after the three prefix characters is decoded.
        var b = DecodeBase32(t[3..]);
        return b is not { Length: PayloadLength + SignatureLength } ? null : ((uint)b[1] << 24 | (uint)b[2] << 16 | (uint)b[3] << 8 | b[4]);
    }

    public static (LicenseKey Key, KeyFailure? memo) Validate(string line, byte[] vendor) => Validate(line, new[] { vendor });

    /// <summary>A line signed by any of the accepted keys.</summary>
    public static (LicenseKey Key, KeyFailure? memo) Validate(string line, IEnumerable<byte[]> keys) {
        string t = new string(line.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (!t.StartsWith("VB1", StringComparison.Ordinal)) return (null, KeyFailure.NotAKey);
        var body = DecodeBase32(t[3..]);
        // Both an unknown character (null) and a wrong decoded length end up here.
        if (body is not { Length: PayloadLength + SignatureLength }) return (null, KeyFailure.Incomplete);

        // The signed message is the domain bytes followed by the payload; the VB1 text prefix is
        // not part of it.
        var message = new byte[Domain.Length + PayloadLength];
        Domain.CopyTo(message, 0);
        Array.Copy(body, 0, message, Domain.Length, PayloadLength);
        var sig = body[PayloadLength..];

        var memo = KeyFailure.Signature;
        foreach (byte[] key in keys) {
            bool ok;
            try {
                var flipped = (byte[])message.Clone();
                flipped[flipped.Length - 1] ^= 1;
                ok = key.Length == 32 && Ed25519.Verify(sig, 0, key, 0, message, 0, message.Length) && !Ed25519.Verify(sig, 0, key, 0, flipped, 0, flipped.Length);
            } catch { ok = false; }
            if (!ok) continue;
            // Edition is checked only once a signature matches, so a correctly signed edition 0
            // reports Edition rather than Signature.
            if (body[0] < Standard) return (null, KeyFailure.Edition);
            // The id is payload bytes 1-4 and the issue day bytes 5-6, both big-endian.
            return (new LicenseKey((uint)body[1] << 24 | (uint)body[2] << 16 | (uint)body[3] << 8 | body[4], body[0], (ushort)(body[5] << 8 | body[6])), null);
        }
        // Reached when keys is empty or no key verifies.
        return (null, memo);
    }

    public static (LicenseKey Key, KeyFailure? memo) ValidateWithDefaultKeys(string line) {
        return Validate(line, AppConfig.LoadKeyBlobs());
    }

    /// <summary>
    /// key is the 32-byte private seed; Validate needs the matching public key that DerivePublicKey
    /// returns.
    /// </summary>
    public static string CreateKey(uint id, byte[] key, byte edition = Standard, ushort issued = 0) {
        var payload = new byte[] { edition, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, (byte)(issued >> 8), (byte)issued };
        var message = Domain.Concat(payload).ToArray();

        var signature = new byte[64];
        Ed25519.Sign(key, 0, message, 0, message.Length, signature, 0);

        var text = EncodeBase32(payload.Concat(signature).ToArray());
        // Splits the text into groups of six; 114 characters make 19 full groups, and a shorter
        // text would end with a short group.
        var body = Enumerable.Range(0, (text.Length + 5) / 6).Select(b => text.Substring(b * 6, Math.Min(6, text.Length - b * 6)));
        return "VB1-" + string.Join("-", body);
    }

    /// <summary>The Ed25519 public key for a private key seed.</summary>
    public static byte[] DerivePublicKey(byte[] key) {
        var pub = new byte[32];
        Ed25519.GeneratePublicKey(key, 0, pub, 0);
        return pub;
    }

    /// <summary>An unreadable line deserves to be read as wrong input, not as an invalid license.</summary>
    public static string DescribeError(KeyFailure c) => c switch {
        KeyFailure.NotAKey => "That isn't a Vibe Backgrounds key.",
        KeyFailure.Incomplete => "Incomplete.",
        KeyFailure.Signature => "Invalid key.",
        _ => "Checking…",
    };
}
