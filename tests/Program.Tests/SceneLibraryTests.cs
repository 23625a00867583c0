using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Catalog;
using Licensing;
using Resources;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Each test gets its own instance and so its own temporary directory, which is deleted again after
/// the test.
/// </summary>
public sealed class SceneLibraryTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the folder name is unique per
    /// instance and holds no separators.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "scene-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => ArchiveCache.DeleteDirectoryQuietly(_dir);

    /// <summary>
    /// Builds a package on disk: every entry's text is written as UTF-8, and the path of the
    /// finished .zip is returned.
    /// </summary>
    string Zip(string name, params (string Path, string Text)[] files)
    {
        // ZipFile.Open in Create mode needs the folder to exist already.
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, name + ".zip");
        // A using declaration closes the archive when the method returns, so the file is complete
        // before the caller reads it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in files)
            using (var s = zip.CreateEntry(entry).Open()) s.Write(Encoding.UTF8.GetBytes(text));
        return path;
    }

    [Fact]
    public async Task SceneLineImportsAPackageAndRefusesBadOnes()
    {
        var lib = new SceneLibrary(Path.Combine(_dir, "builtin"), Path.Combine(_dir, "custom"));
        // The command is the Strings.oK() prefix followed by the package path. The Strings.GD()
        // entry is what makes this package acceptable.
        string line = Strings.oK() + Zip("Rainy Window", (Strings.GD(), "<html></html>"), ("img/a.png", "x"));
        Assert.True(LineClassifier.IsLineCommand(line));
        string reply = await LineClassifier.RunAsync(line, lib, null, () => null);
        Assert.False(LineClassifier.IsFailure(reply));
        // The id comes from the zip name: "Rainy Window" becomes "rainy-window".
        var scene = lib.FindScene("rainy-window");
        Assert.NotNull(scene);
        Assert.Equal("Rainy Window", scene.Name);
        Assert.Equal("rainy-window", lib.Selected);
        Assert.True(File.Exists(Path.Combine(lib.CustomRoot, "rainy-window", "img", "a.png")));
        // The same package again gets a name of its own.
        await LineClassifier.RunAsync(line, lib, null, () => null);
        Assert.NotNull(lib.FindScene("rainy-window-2"));

        // An entry named "../evil.html" would land outside the scene folder, so the whole package
        // is refused.
        Assert.True(LineClassifier.IsFailure(await LineClassifier.RunAsync(Strings.oK() + Zip("evil", ("../evil.html", "x")), lib, null, () => null)));
        // Neither entry is the Strings.GD() entry, so there is nothing to show and the import
        // fails.
        Assert.True(LineClassifier.IsFailure(await LineClassifier.RunAsync(Strings.oK() + Zip("empty", ("a.txt", "x"), ("b.txt", "y")), lib, null, () => null)));
        Assert.True(LineClassifier.IsFailure(await LineClassifier.RunAsync(Strings.oj() + "nothing-here", lib, null, () => null)));
        Assert.False(LineClassifier.IsLineCommand("hello"));
        // Only the two good imports count; refused packages add no scene.
        Assert.Equal(2, lib.All.Count);
    }

    [Fact]
    public async Task SceneLineShowsAKnownSceneThroughTheHost()
    {
        var lib = new SceneLibrary(Path.Combine(_dir, "builtin"), Path.Combine(_dir, "custom"));
        await LineClassifier.RunAsync(Strings.oK() + Zip("Forest", (Strings.GD(), "x")), lib, null, () => null);
        var loaded = new List<string>();
        // The loader's reply starts with Strings.pH(), which counts as success and records the id.
        Assert.False(LineClassifier.IsFailure(await LineClassifier.RunAsync(Strings.oj() + "forest", lib, id => { loaded.Add(id); return Task.FromResult(Strings.pH() + id); }, () => "other")));
        // Any other loader reply is a failure.
        Assert.True(LineClassifier.IsFailure(await LineClassifier.RunAsync(Strings.oj() + "forest", lib, _ => Task.FromResult("page failed"), () => "other")));
        // The host already reports "forest" as current, so the line succeeds although the loader
        // throws.
        Assert.False(LineClassifier.IsFailure(await LineClassifier.RunAsync(Strings.oj() + "forest", lib, _ => throw new InvalidOperationException(), () => "forest")));
        Assert.Equal(new[] { "forest" }, loaded);
    }

    [Fact]
    public async Task CompanyFeedIsVerifiedFetchedPrunedAndDroppedOn403()
    {
        using var fx = new LibraryFixture();
        byte[] one = ManifestBuilder.CreateManifestBytes("<b>1</b>"), two = ManifestBuilder.CreateManifestBytes("<b>2</b>");
        // Feed issued at 1000. The fifth argument lets Lobby run its code and keeps Cafe a still
        // picture.
        fx.Server.CompanyBody = FakeCatalogHandler.SignCompanyManifest(1000, "Acme", true,
            FakeCatalogHandler.BuildSceneEntry(12L, 1L, one, "Lobby", true, "Face a window"),
            FakeCatalogHandler.BuildSceneEntry(14L, 1L, two, "Cafe", false));
        // No package is served: each download is asked for once and refused.
        Assert.Equal(SeatStore.SeatResult.Accepted, await fx.SyncCompany(null, "SEAT"));
        // One feed request plus one refused request per scene: 1 + 2 = 3.
        Assert.Equal(3, fx.Server.Requests.Count);
        Assert.Equal(2, fx.Log.Count(l => l.Contains("refused")));
        Assert.Equal("Bearer SEAT", fx.Server.Requests[0].Auth);
        Assert.Equal("Acme", fx.Lib.Company!.Org);

        // Unpacked copies on disk are shown by the accepted feed: a scene whose code the feed
        // doesn't allow is kept as a still picture.
        foreach (var id in new[] { "12", "14" })
        {
            // Nothing was downloaded, so the unpacked copies are written by hand to give the feed
            // something to show.
            var dir = fx.GetCompanyArchivePath(id, 1);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Licensing.Resources.Messages.GD()), "x");
            File.WriteAllText(Path.Combine(dir, Licensing.Resources.Messages.Id()), "x");
        }
        var group = fx.Lib.CompanyGroup!;
        Assert.Equal("Acme", group.Name);
        var lobby = group.Scenes.Single(x => x.Name == "Lobby");
        Assert.False(lobby.StillOnly);
        Assert.Equal("Face a window", lobby.LightingTip);
        Assert.True(group.Scenes.Single(x => x.Name == "Cafe").StillOnly);
        // A scene the next feed leaves out is removed from disk; the other stays.
        fx.Server.CompanyBody = FakeCatalogHandler.SignCompanyManifest(2000, "Acme", true,
            FakeCatalogHandler.BuildSceneEntry(12L, 1L, one, "Lobby", true));
        Assert.Equal(SeatStore.SeatResult.Accepted, await fx.SyncCompany(null, "SEAT"));
        Assert.False(Directory.Exists(fx.GetCompanyArchivePath("14", 1)));
        Assert.True(Directory.Exists(fx.GetCompanyArchivePath("12", 1)));

        // An older feed, or one signed by another key, is refused and changes nothing.
        fx.Server.CompanyBody = FakeCatalogHandler.SignCompanyManifest(1500, "Other", true);
        Assert.Equal(SeatStore.SeatResult.Failed, await fx.SyncCompany(null, "SEAT"));
        // Issued at 3000, newer than 2000, so only the signature can cause this refusal.
        fx.Server.CompanyBody = CatalogCodec.SignCatalog(Licensing.Resources.Messages.Gb(), new byte[32],
            new Dictionary<string, object?> { ["v"] = 1L, ["issued"] = 3000L, ["org"] = "Other", ["code"] = true, ["scenes"] = new List<object>() });
        Assert.Equal(SeatStore.SeatResult.Failed, await fx.SyncCompany(null, "SEAT"));
        Assert.Equal("Acme", fx.Lib.Company.Org);

        // A 403 drops the seat entirely: the org is cleared, the unpacked scenes are deleted and
        // the group disappears.
        fx.Server.CompanyStatus = 403;
        Assert.Equal(SeatStore.SeatResult.Removed, await fx.SyncCompany(null, "SEAT"));
        Assert.Null(fx.Lib.Company.Org);
        Assert.False(Directory.Exists(fx.GetCompanyArchivePath("12", 1)));
        Assert.Null(fx.Lib.CompanyGroup);
    }

    [Fact]
    public async Task CatalogueUpdateChecksTheHashAndHonoursTheEtag()
    {
        using var fx = new LibraryFixture();
        // The built-in list has to exist before CreateLibrary, so that "castle-hall" matches a
        // built-in id.
        File.WriteAllText(Path.Combine(fx.Dir, "upload", "scenes.json"),
            """{"scenes":[{"id":"castle-hall","name":"Castle","file":"castle-hall/index.html"}]}""");
        var lib = fx.CreateLibrary();
        byte[] package = FakeCatalogHandler.BuildVersionedZip("castle-hall", 2);
        var entry = FakeCatalogHandler.BuildSceneEntry("castle-hall", 2L, package, "Castle", true);
        fx.Server.CatalogBody = FakeCatalogHandler.SignCatalogManifest(1000, entry,
            FakeCatalogHandler.BuildSceneEntry("not-built-in", 1L, package));
        // The served bytes differ from the signed hash, so the package is refused.
        fx.Server.CatalogZips["castle-hall/package/package"] = package.Concat(new byte[] { 0 }).ToArray();
        // The response carries no length, so the download cannot rely on one.
        fx.Server.CatalogNoLength = true;
        // The catalogue itself is accepted even though its one package is refused.
        Assert.Equal(BundleStore.UpdateResult.Updated, await fx.SyncCatalog(lib));
        Assert.Equal(new[] { "/catalog", "/" + Licensing.Resources.Messages.iF() + "/scenes/castle-hall/package.zip" },
            fx.Server.Requests.Select(r => r.Path));
        Assert.Contains(fx.Log, l => l.Contains("castle-hall refused"));
        Assert.Null(lib.Catalog!.LookupScene("castle-hall"));
        // The second sync sends back the stored ETag in If-None-Match and gets Unchanged.
        Assert.Equal(BundleStore.UpdateResult.Unchanged, await fx.SyncCatalog(lib));
        Assert.Equal(fx.Server.CatalogEtag, fx.Server.Requests[^1].IfNoneMatch);
        // A server error leaves the catalogue alone and reports Failed.
        fx.Server.CatalogStatus = 500;
        Assert.Equal(BundleStore.UpdateResult.Failed, await fx.SyncCatalog(lib));
    }

    [Fact]
    public void PackRoundTripsAndServesItsFiles()
    {
        var dir = Path.Combine(_dir, "pack");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "beta!");
        File.WriteAllText(Path.Combine(dir, "skip.txt"), "no");
        var pack = Path.Combine(dir, Licensing.Resources.Messages.hC());
        // The filter drops skip.txt, so 2 files are packed.
        Assert.Equal(2, PackageWriter.Write(dir, pack, rel => rel != "skip.txt"));
        var reader = new PackReader(pack);
        // Names use forward slashes; their order in the pack is not fixed, so they are sorted
        // first.
        Assert.Equal(new[] { "a.txt", "sub/b.txt" }, reader.Entries.Select(e => e.Name).Order());
        Assert.Equal(5, reader.Find("sub/b.txt")!.Length);
        Assert.Null(reader.Find("skip.txt"));
        // With the loose file deleted, its text and its length ("beta!", 5 bytes) can only come
        // from the pack written beside it.
        File.Delete(Path.Combine(dir, "sub", "b.txt"));
        Assert.Equal("beta!", ContentResolver.ReadText(Path.Combine(dir, "sub", "b.txt")));
        Assert.Equal(5, ContentResolver.GetLength(Path.Combine(dir, "sub", "b.txt")));
        Assert.False(ContentResolver.Exists(Path.Combine(dir, "sub", "c.txt")));
    }

    [Theory]
    [InlineData("a/b.png", true)]
    [InlineData("a/", true)]
    [InlineData("../a.png", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a./b", false)]
    public void PathGuardRefusesEscapingPaths(string path, bool safe) => Assert.Equal(safe, PathGuard.Problem(path) == null);

    [Fact]
    public void ManifestKeepsGoodEntriesAndNamesTheBadOnes()
    {
        using var doc = JsonDocument.Parse("""
            {"description":"Rain","screenshots":["a.png","../b.png",{"file":"c.jpg","speed":2}],
             "options":[{"id":"mode","label":"Mode","type":"choice","default":"y","choices":[{"id":"x","label":"X"},{"id":"y","label":"Y"}]},
                        {"id":"mode","label":"Again"},{"id":"glow","type":"bool","default":true},{"id":"none","type":"choice","choices":[]}],
             "events":[{"id":"wave","label":"Wave","description":"Hi"},{"label":"no id"}],
             "calm":{"id":"x"}}
            """);
        var r = doc.RootElement;
        var problems = new List<string>();
        // Bad entries are skipped and named in problems, not thrown: "../b.png", the second
        // "mode", the choice with no choices and the event with no id.
        var level = ManifestParser.ParseScene(r.GetProperty("description"), r.GetProperty("screenshots"), r.GetProperty("options"),
            r.GetProperty("events"), problems, r.GetProperty("calm"))!;
        Assert.Equal("Rain", level.Description);
        Assert.Equal(new[] { "a.png", "c.jpg" }, level.Screenshots);
        // Index 1 is c.jpg once "../b.png" is dropped, so its speed is 2.
        Assert.Equal(2, level.GetShotSpeed(1));
        Assert.Equal(new[] { "mode", "glow" }, level.Options.Select(o => o.Id));
        Assert.Equal("y", level.Options[0].Default);
        // A bool default is kept as text.
        Assert.Equal("true", level.Options[1].Default);
        Assert.Equal("wave", Assert.Single(level.Events).Id);
        Assert.Empty(level.Calm!);
        // Five problems are expected from this input.
        Assert.Equal(5, problems.Count);
        // With every element missing there is no scene at all.
        Assert.Null(ManifestParser.ParseScene(default, default, default, default, problems, default));
    }

    /// <summary>
    /// Always hands back the same key, and ignores writes so that key stays in place.
    /// </summary>
    sealed class HeldKeyStore(string key) : SceneHost.IByteStore
    {
        public byte[] GetData() => Encoding.UTF8.GetBytes(key);
        public void SetData(byte[] data) { }
    }

    [Fact]
    public async Task ContentSyncAsksForTheSeatsScenesAndTheCatalogue()
    {
        using var fx = new LibraryFixture();
        var seed = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // The trusted public key comes from the same seed as the test keys, so keys made with
        // CreateKey verify.
        LicenseManager Licence(string key) => new(new SceneHost.TrustStateManager(new SceneHost.MemoryStore()), new HeldKeyStore(key), new SceneHost.MemoryStore(),
            null, () => new[] { LicenseKey.DerivePublicKey(seed) });
        await new ContentSync(fx.Lib, Licence(LicenseKey.CreateKey(0x01000007, seed, LicenseKey.Pro)), () => fx.Server, LibraryFixture.Base, fx.Log.Add).SynchronizeAsync(default);
        // A seat key asks for the company feed first, with the key as a bearer token, and then the
        // catalogue.
        Assert.Equal(new[] { "/company", "/catalog" }, fx.Server.Requests.Select(r => r.Path));
        Assert.StartsWith("Bearer ", fx.Server.Requests[0].Auth);
        // A key that is not a seat's asks for the catalogue only.
        await new ContentSync(fx.Lib, Licence(LicenseKey.CreateKey(0x80000007, seed, LicenseKey.Pro)), () => fx.Server, LibraryFixture.Base, fx.Log.Add).SynchronizeAsync(default);
        Assert.Equal("/catalog", fx.Server.Requests[^1].Path);
        // 2 requests from the first sync plus 1 from the second.
        Assert.Equal(3, fx.Server.Requests.Count);
    }
}
