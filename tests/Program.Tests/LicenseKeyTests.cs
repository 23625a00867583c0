using System.Security.Cryptography;
using Licensing;
using Xunit;

namespace Program.Tests;

public class LicenseKeyTests
{
    static byte[] Seed() => RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void KeyFromFreshSeedValidatesAndKeepsItsFields()
    {
        var seed = Seed();
        string key = LicenseKey.CreateKey(0x01020304, seed, LicenseKey.Pro, 812);
        var (item, memo) = LicenseKey.Validate(key.ToLowerInvariant(), LicenseKey.DerivePublicKey(seed));
        Assert.Null(memo);
        Assert.Equal(new LicenseKey(0x01020304, LicenseKey.Pro, 812), item);
        Assert.Equal(0x01020304u, LicenseKey.ParseId(key));
    }

    [Fact]
    public void DamagedCutOrForeignTextIsRefusedWithItsReason()
    {
        var seed = Seed();
        var pub = LicenseKey.DerivePublicKey(seed);
        string key = LicenseKey.CreateKey(7, seed);
        int at = key.Length - 3;
        string changed = key[..at] + (key[at] == 'A' ? 'B' : 'A') + key[(at + 1)..];
        Assert.Equal(KeyFailure.Signature, LicenseKey.Validate(changed, pub).memo);
        Assert.Equal(KeyFailure.Signature, LicenseKey.Validate(key, LicenseKey.DerivePublicKey(Seed())).memo);
        Assert.Equal(KeyFailure.Incomplete, LicenseKey.Validate(key[..^8], pub).memo);
        Assert.Equal(KeyFailure.NotAKey, LicenseKey.Validate("hello world", pub).memo);
        Assert.Equal(KeyFailure.Edition, LicenseKey.Validate(LicenseKey.CreateKey(7, seed, 0), pub).memo);
        Assert.Null(LicenseKey.ParseId(key[..^8]));
    }

    [Fact]
    public void Base32RoundTripsWithAPartialLastGroup()
    {
        var bytes = new byte[] { 0xFF, 0x00, 0x81, 0x42, 0x07, 0x99, 0x10 };
        string text = LicenseKey.EncodeBase32(bytes);
        Assert.Equal(12, text.Length);
        Assert.Equal(bytes, LicenseKey.DecodeBase32(text));
        Assert.Null(LicenseKey.DecodeBase32("abc"));
    }
}
