/*
 * Gives each check an isolated world: a unique temp directory whose upload folder holds one still
 * image, a fresh fake transport, and a SceneLibrary wired to that directory, the fake's public key
 * and an in-memory log. The sync helpers go through the fake at a fixed base URL, and Dispose
 * deletes the whole directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Catalog;
using Messages = Licensing.Resources.Messages;

namespace Licensing
{
    /// One test's fresh world.
    internal sealed class LibraryFixture : System.IDisposable
    {
        /// <summary>
        /// The Guid in N format gives every fixture its own directory, so runs never share files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), $"vb-adtest-{System.Guid.NewGuid():N}");
        public readonly FakeCatalogHandler Server = new FakeCatalogHandler();
        public readonly List<string> Log = new List<string>();
        public readonly SceneLibrary Lib;
        public const string Base = "https://fake.test";

        public LibraryFixture()
        {
            var wall = Path.Combine(Dir, "upload");
            Directory.CreateDirectory(wall);
            File.WriteAllText(Path.Combine(wall, "static.jpg"), "sd");
            Lib = CreateLibrary();
        }

        /// <summary>
        /// Each call builds a new library over the same three directories, which reports to the
        /// same Log list.
        /// </summary>
        public SceneLibrary CreateLibrary() => new SceneLibrary(
            Path.Combine(Dir, "upload"), Path.Combine(Dir, "ad-cache"), Path.Combine(Dir, Messages.ko()),
            () => new[] { FakeCatalogHandler.PublicKey }, l => Log.Add(l));

        public Task<SeatStore.SeatResult> SyncCompany(SceneLibrary lib = null, string seat = "VCB-FAKE-SEAT") =>
            (lib ?? Lib).Company.CheckSeat(seat, Server, Base, default);

        public Task<BundleStore.UpdateResult> SyncCatalog(SceneLibrary lib = null) =>
            (lib ?? Lib).Catalog.FetchUpdate(Server, Base, "test", default);

        public string GetCompanyArchivePath(string scene, long version) =>
            Path.Combine(Dir, Messages.ko(), "company", scene, version.ToString());

        public string GetCatalogArchivePath(string scene, long version) =>
            Path.Combine(Dir, Messages.ko(), "catalog", scene, version.ToString());

        public void Dispose() => ArchiveCache.DeleteDirectoryQuietly(Dir);
    }
}
