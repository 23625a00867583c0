using App;
using Resources;
using Xunit;

namespace Program.Tests;

public class UpdateFeedTests
{
    /// <summary>
    /// Prerelease ranks below its release, numeric identifiers compare as numbers (11 beats 2), a
    /// longer prerelease beats its own prefix, and leading zeros or two-part versions never count
    /// as newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.4", "1.2.3", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("1.2.3-beta.2", "1.2.3", false)]
    [InlineData("1.2.3", "1.2.3-beta.2", true)]
    [InlineData("1.2.3-beta.11", "1.2.3-beta.2", true)]
    [InlineData("1.2.3-beta.2.1", "1.2.3-beta.2", true)]
    [InlineData("01.2.3", "1.0.0", false)]
    [InlineData("1.2", "1.0.0", false)]
    public void VersionsCompareAsSemVer(string candidate, string current, bool newer)
        => Assert.Equal(newer, UpdateFeed.IsNewerVersion(candidate, current));

    [Fact]
    public void FeedIsParsedOnlyForANewerWellFormedEntry()
    {
        // Triple-dollar raw string, so single and double braces stay literal JSON and only the
        // triple-brace holes interpolate.
        string Feed(string version) => $$$"""{"{{{Strings.BV()}}}":{"{{{Strings.BW()}}}":"{{{version}}}","{{{Strings.Bw()}}}":"x"}}""";
        Assert.Null(UpdateFeed.ParseFeed("[]", "1.0.0", out _));
        Assert.Null(UpdateFeed.ParseFeed("{", "1.0.0", out _));
        Assert.Null(UpdateFeed.ParseFeed("""{"a":1}""", "1.0.0", out _));
        // An entry that is not newer gives null yet still reports its version through the out
        // value.
        Assert.Null(UpdateFeed.ParseFeed(Feed("1.0.0"), "1.0.0", out string older));
        Assert.StartsWith("1.0.0", older);
        // A newer entry whose page address is not the gallery's is still refused.
        Assert.Null(UpdateFeed.ParseFeed(Feed("2.0.0"), "1.0.0", out _));
    }
}
