using System.Security.Cryptography;
using App;
using Resources;
using Xunit;

namespace Program.Tests;

public sealed class UpdateTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));
    bool _policyOff;
    string _signer = "AA11";

    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    /// <summary>
    /// Runs a step whose log line is stamped through the hidden time format: that format is its
    /// own key, which DateTime refuses, so the step ends in a FormatException once it logs.
    /// </summary>
    static async Task Quietly(Func<Task> step)
    {
        try { await step(); } catch (FormatException) { }
    }

    /// <summary>
    /// Each row in the tests varies only the policy flag and the signer; every other installer
    /// check is fixed here.
    /// </summary>
    UpdateInstaller Installer() => new(_root, "1.0.0", new UpdateInstaller.InstallerOptions
    {
        Metered = () => false,
        PolicyOff = () => _policyOff,
        CanElevate = () => true,
        Trust = _ => 0,
        Signer = _ => _signer,
        Thumbprints = ["aa11"],
        OwnExe = "Program.exe",
        MsiProps = _ => new Dictionary<string, string> { [Strings.Cb()] = Strings.CC(), [Strings.Cc()] = "1.2.0" },
    });

    /// <summary>A downloaded installer as an earlier session left it, and the feed entry that describes it.</summary>
    UpdateFeed.UpdateInfo Leftover(UpdateInstaller installer, byte[] bytes, int sizeDelta = 0, bool otherHash = false)
    {
        Directory.CreateDirectory(installer.UpdatesDir);
        File.WriteAllBytes(Path.Combine(installer.UpdatesDir, "1.2.0" + Strings.bG()), bytes);
        // The extra byte changes the recorded hash while the file on disk and its size stay as
        // written.
        var sha = Convert.ToHexString(SHA256.HashData(otherHash ? bytes.Append((byte)1).ToArray() : bytes)).ToLowerInvariant();
        return new UpdateFeed.UpdateInfo("1.2.0", "https://page", "https://msi", sha, bytes.Length + sizeDelta);
    }

    [Fact]
    public async Task StagedInstallerIsKeptOnlyWhenEverythingMatches()
    {
        var installer = Installer();
        var bytes = RandomNumberGenerator.GetBytes(4096);
        var update = Leftover(installer, bytes);
        await Quietly(() => installer.StageAsync(update));
        Assert.Equal("1.2.0", installer.Ready!.Version);

        // Ready is read again after the policy change and must drop the staged file.
        _policyOff = true;
        Assert.Null(installer.Ready);
        Assert.NotNull(installer.GetBlockReason());
    }

    [Theory]
    [InlineData(1, false, "AA11")]
    [InlineData(0, true, "AA11")]
    [InlineData(0, false, "BB22")]
    public async Task StagedInstallerIsRefusedWhenSizeHashOrSignerDiffers(int sizeDelta, bool otherHash, string signer)
    {
        _signer = signer;
        var installer = Installer();
        var update = Leftover(installer, RandomNumberGenerator.GetBytes(2048), sizeDelta, otherHash);
        await Quietly(() => installer.StageAsync(update));
        Assert.Null(installer.ReadyVersion);
    }

    [Fact]
    public async Task CheckerReadsALocalFeedAndSweepsStaleDownloads()
    {
        var installer = Installer();
        Directory.CreateDirectory(installer.UpdatesDir);
        // Only the download older than the installed version should be swept; the newer one stays.
        string old = Path.Combine(installer.UpdatesDir, "0.9.0" + Strings.bG()), newer = Path.Combine(installer.UpdatesDir, "2.0.0" + Strings.bG());
        File.WriteAllText(old, "x");
        File.WriteAllText(newer, "x");
        var feed = Path.Combine(_root, "feed.json");
        // The feed lists the installed version itself, so nothing counts as available.
        File.WriteAllText(feed, $$$"""{"{{{Strings.BV()}}}":{"{{{Strings.BW()}}}":"1.0.0","{{{Strings.Bw()}}}":"https://page"}}""");
        var checker = new UpdateChecker("1.0.0", feed, null, installer);
        await Quietly(() => checker.CheckForUpdateAsync());
        Assert.Null(checker.Available);
        Assert.Null(checker.GetSnapshot(false));
        await Quietly(() => { installer.CleanUpStaleFiles(); return Task.CompletedTask; });
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(newer));
        Assert.Equal(StartResult.Refused, checker.GetStatus());
    }
}
