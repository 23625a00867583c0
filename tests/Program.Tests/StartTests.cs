using System.Reflection;
using App;
using App2;
using Licensing;
using Resources;
using SceneHost;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Main swaps Console.Out for the whole process, so tests in this collection must not run in
/// parallel.
/// </summary>
[CollectionDefinition("Main", DisableParallelization = true)]
public class MainCollection { }

[Collection("Main")]
public class StartTests
{
    // The hidden fallback of each import and licence flag is its own key, so a start names those
    // flags with empty values to get past them.
    static readonly string[] NoImport = { Strings.oI(), "", Strings.oi(), "", Strings.oJ(), "", Strings.oM(), "", Strings.Mk(), "" };

    /// <summary>
    /// Calls the private static Main through reflection and returns its exit code with everything
    /// it printed.
    /// </summary>
    static (int Code, string Output) Main(params string[] args)
    {
        var main = typeof(global::App.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // The Task<int> is waited on synchronously. finally puts the console back even when Main
        // throws.
        try { return (((Task<int>)main.Invoke(null, new object[] { args })!).GetAwaiter().GetResult(), output.ToString()); }
        finally { Console.SetOut(before); }
    }

    [Fact]
    public void TestRunThatWouldOpenTheWebcamIsRefusedWithExitThree()
    {
        // This start is refused with exit code 3 and prints Strings.BH().
        var (code, output) = Main(NoImport.Append(Strings.Bh()).ToArray());
        Assert.Equal(3, code);
        Assert.Contains(Strings.BH(), output);
    }

    [Fact]
    public void VersionAndListingCommandsPrintAndEnd()
    {
        var (code, output) = Main(NoImport.Append(Strings.on()).ToArray());
        Assert.Equal(0, code);
        Assert.Contains(global::App.UpdateFeed.Own, output);
        // The folder is created only if it is missing, and removed afterwards only in that case,
        // so an existing folder under LocalApplicationData is left in place.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Strings.aF());
        bool made = !Directory.Exists(folder);
        Directory.CreateDirectory(folder);
        try
        {
            var listing = Main(Strings.oe());
            Assert.Equal(0, listing.Code);
            Assert.Contains(folder, listing.Output);
        }
        finally
        {
            if (made) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void MalformedSchemeCallIsRefusedBeforeAnythingElse()
    {
        // Exit 2 with no other arguments: a malformed scheme call is rejected before any other
        // handling.
        Assert.Equal(2, Main(LicenceService.Scheme + "://activate/welcome?txn=txn_1").Code);
    }

    [Fact]
    public void StartOpensSetupFirstThenTheSavedView()
    {
        Assert.True(StartupArguments.HasNoArguments(Array.Empty<string>()));
        Assert.False(StartupArguments.HasNoArguments(new[] { Strings.Er() }));
        // Worked cases: (false, false) gives Full and true; (true, true) keeps Small and gives
        // false; (false, true) gives null.
        Assert.Equal((PresentationSize.Full, true), StartupArguments.ResolveStartupMode(false, false, PresentationSize.Small));
        Assert.Equal((PresentationSize.Small, false), StartupArguments.ResolveStartupMode(true, true, PresentationSize.Small));
        Assert.Equal((null, false), StartupArguments.ResolveStartupMode(false, true, PresentationSize.Small));
    }

    [Fact]
    public void RestartsAreCountedAndStopAfterThree()
    {
        // Process 41 is waited for, this is restart 2, and the scene arguments follow.
        string[] after2 = { Strings.Eq(), "41", Strings.ER(), "2", Strings.oq(), "forest", Strings.Er() };
        Assert.Equal(41, RestartPolicy.ReadProcessToWaitFor(after2));
        Assert.Null(RestartPolicy.ReadProcessToWaitFor(new[] { Strings.Eq() }));
        // 2 becomes 3. Three restarts within a minute stop the loop; after an hour they do not.
        Assert.Equal(3, RestartPolicy.NextRestartCount(after2, TimeSpan.FromMinutes(1)));
        Assert.False(RestartPolicy.ShouldStopRestarting(after2, TimeSpan.FromMinutes(1)));
        string[] after3 = { Strings.ER(), "3" };
        Assert.True(RestartPolicy.ShouldStopRestarting(after3, TimeSpan.FromMinutes(1)));
        Assert.False(RestartPolicy.ShouldStopRestarting(after3, TimeSpan.FromHours(1)));
        // The restart pairs are always dropped; Strings.Er() is kept only when the second argument
        // is true.
        Assert.Equal(new[] { Strings.oq(), "forest" }, RestartPolicy.WithoutRestartArgs(after2, false));
        Assert.Equal(new[] { Strings.oq(), "forest", Strings.Er() }, RestartPolicy.WithoutRestartArgs(after2, true));
    }

    [Fact]
    public void PageMessagesAreRead()
    {
        // $$ makes {{ }} the interpolation, so single braces stay JSON.
        var m = LinkRules.ParseMessage($$"""{"{{Strings.dD()}}":"{{Strings.dF()}}","scene":"forest","id":"mode","value":true,"seq":4,"rect":[1,2,3,4]}""")!;
        Assert.Equal(Strings.dF(), m.Type);
        Assert.Equal(("forest", "mode", Strings.dj()), (m.Scene, m.Id, m.Value));
        Assert.Equal(4, m.Seq);
        Assert.Equal((1d, 2d, 3d, 4d), m.Rect);
        // A message without the Strings.dD() key, a non-object, or broken JSON gives null.
        Assert.Null(LinkRules.ParseMessage("""{"scene":"forest"}"""));
        Assert.Null(LinkRules.ParseMessage("[1]"));
        Assert.Null(LinkRules.ParseMessage("{"));
        // A rect with only two numbers is dropped, but the message itself is kept.
        Assert.Null(LinkRules.ParseMessage($$"""{"{{Strings.dD()}}":"x","rect":[1,2]}""")!.Rect);
        Assert.Equal(("forest", "My forest"), HeaderParser.ParseHeader("forest: My forest"));
        // A header with nothing before the colon is refused.
        Assert.Null(HeaderParser.ParseHeader(":name"));
    }

    [Fact]
    public void ProSharingIsGatedForStandardButNotInTrial()
    {
        var share = (Licensing.Resources.Messages.lg(), Licensing.Resources.Messages.lH());
        // The standard edition has the command replaced by Strings.dx(). A trial, or no licence at
        // all, passes it through unchanged.
        Assert.Equal((Strings.dx(), share.Item2), LinkRules.GateProCommand(share.Item1, share.Item2, LicenseState.FromEdition(1)));
        Assert.Equal(share, LinkRules.GateProCommand(share.Item1, share.Item2, new LicenseState(LicenseState2.Trial, 2)));
        Assert.Equal(share, LinkRules.GateProCommand(share.Item1, share.Item2, null));
        // This pair is not gated, even for the standard edition.
        Assert.Equal((Licensing.Resources.Messages.Du(), Licensing.Resources.Messages.Dv()), LinkRules.GateProCommand(Licensing.Resources.Messages.Du(), Licensing.Resources.Messages.Dv(), LicenseState.FromEdition(1)));
        Assert.Equal(LicenceService.SecretPath, LinkRules.ChooseLabel(Strings.dx(), LicenseState.FromEdition(1)));
        Assert.Equal(LicenceService.WelcomePath, LinkRules.ChooseLabel(Strings.dx(), new LicenseState(LicenseState2.Trial, 2)));
        Assert.Equal(global::App.UpdateFeed.Site + "help?lang=de", LinkRules.ResolvePage("help", "de"));
        // A page name that climbs out with ".." gives no address.
        Assert.Null(LinkRules.ResolvePage("../x", "de"));
    }
}
