/*
 * Runs a self-test that prints ok or FAIL for each check and returns 0 if all passed, 1 otherwise.
 * It first verifies the feed contract for both company and catalog manifests. The manifest
 * dictionaries must serialize to stored canonical text, and signing with the fixed seed must
 * reproduce the stored signed text. Parsing must accept that text but reject it under the wrong
 * kind or when altered. It then drives one LibraryFixture through three company syncs against the
 * fake transport: two scenes promoted, one dropped, then a 403.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Catalog;
using Messages = Licensing.Resources.Messages;

namespace Licensing
{
    /// Self-test: the shared feed contract (canonical bytes and signatures) plus a company
    /// lifecycle against an in-process fake transport — promote, still-only path, drop,
    /// and the 403 "account removed" path.
    internal static class SceneLibraryChecks
    {
        /// <summary>
        /// Check increments this on each failure, and RunAllChecks derives its return code from it.
        /// </summary>
        static int _fail;
        public const string CompanyCanonical = "{\"code\":true,\"issued\":1798761600,\"org\":\"Acme \\\"Ltd\\\" Caf\\u00e9\",\"scenes\":[{\"code\":true,\"id\":12,\"lighting_tip\":\"Face a window\",\"min_app\":1,\"name\":\"Lobby \\\\ \\ud83d\\ude00\",\"sha256\":\"abababababababababababababababababababababababababababababababab\",\"size\":1234567,\"version\":3},{\"code\":false,\"id\":14,\"lighting_tip\":null,\"min_app\":2,\"name\":\"Caf\\u00e9\",\"sha256\":\"0101010101010101010101010101010101010101010101010101010101010101\",\"size\":99,\"version\":1}],\"v\":1}";
        public const string CompanySig = "fQp5im0vJT995xlIAJ4MRDpQCezKpgPF4ps3xsYILvSJV232ZDps1mOdOxKIexyRKuXuVgDhl/2u8+vkhBAqBg==";
        public const string CatalogCanonical = "{\"issued\":1798761600,\"scenes\":[{\"code\":false,\"id\":\"castle-hall\",\"lighting_tip\":null,\"min_app\":2,\"name\":\"Caf\\u00e9 Hall\",\"sha256\":\"0101010101010101010101010101010101010101010101010101010101010101\",\"size\":99,\"version\":1},{\"code\":true,\"id\":\"slow-burn-comic\",\"lighting_tip\":\"Warm lamp to one side\",\"min_app\":1,\"name\":\"Slow \\\"Burn\\\" \\\\ \\ud83d\\ude00\",\"sha256\":\"abababababababababababababababababababababababababababababababab\",\"size\":1234567,\"version\":2}],\"v\":1}";
        public const string CatalogSig = "tWpNti/thZcsnrxVIp9q6EXIIN2FRoOCbX+zxCui1MdutlHbrHN08nJ2ZibnS638Hhoycx0bI2TdRlP7wNPyAQ==";

        /// <summary>
        /// Check only prints and counts and never throws, so later checks still run after a
        /// failure.
        /// </summary>
        static void Check(string name, bool ok) { System.Console.WriteLine((ok ? "ok" : "FAIL") + " " + name); if (!ok) _fail++; }

        /// <summary>
        /// Numbers are boxed as long and a missing tip stays an explicit null, so serialization
        /// sees consistent types. The company variant uses numeric ids and adds org and code; the
        /// catalog variant uses string ids.
        /// </summary>
        public static Dictionary<string, object> BuildManifest(bool company)
        {
            string h1 = "abababababababababababababababababababababababababababababababab";
            string h2 = "0101010101010101010101010101010101010101010101010101010101010101";
            // The catalog manifest has two scenes with string ids and no org or code fields.
            if (!company) return new Dictionary<string, object>
            {
                ["v"] = 1L,
                ["issued"] = 1798761600L,
                ["scenes"] = new List<object>
                {
                    BuildSceneRecord("castle-hall", 1L, "castle-hall.clip", h2, 99L, false, null, 2L),
                    BuildSceneRecord("slow-burn-comic", 2L, "slow-burn-comic.clip", h1, 1234567L, true, "Warm lamp to one side", 1L),
                },
            };
            return new Dictionary<string, object>
            {
                ["v"] = 1L,
                ["issued"] = 1798761600L,
                ["org"] = "Acme \"Ltd\" Café",
                ["code"] = true,
                ["scenes"] = new List<object>
                {
                    BuildSceneRecord(12L, 3L, "Lobby \\ 😀", h1, 1234567L, true, "Face a window", 1L),
                    BuildSceneRecord(14L, 1L, "Café", h2, 99L, false, null, 2L),
                },
            };
        }

        /// <summary>
        /// Drops the last character of the canonical resource text and appends three resource
        /// fragments, with the middle one chosen by manifest kind.
        /// </summary>
        public static string BuildManifestJson(bool company)
        {
            string s = company ? Messages.kX() : Messages.kw();
            return s.Substring(0, s.Length - 1) + Messages.kx() + (company ? Messages.ky() : Messages.kY()) + Messages.CP();
        }

        public static int RunAllChecks()
        {
            var keys = new[] { FakeCatalogHandler.PublicKey };
            // Compares against a fixed hex key, so a change to Seed or to key derivation fails
            // here first.
            Check("fake pub matches the shared seed", Convert.ToHexString(FakeCatalogHandler.PublicKey).ToLowerInvariant() == "8a88e3dd7409f195fd52db2d3cba5d72ca6709bf1d94121bf3748801b40f6f5c");

            // Runs the same contract checks for company and for catalog manifests; only the tag,
            // kind and expected strings differ.
            foreach (bool forCompany in new[] { true, false })
            {
                string tag = forCompany ? Messages.La() : Messages.LA();
                string kind = forCompany ? Messages.Gb() : Messages.fu();
                Check(Messages.LB() + tag + " canonical rebuild",
                    CatalogCodec.Serialize(BuildManifest(forCompany)) == (forCompany ? Messages.kX() : Messages.kw()));
                // Signing a freshly built dictionary must give exactly the stored signed text,
                // which covers both the serialization and the signature bytes.
                string built = CatalogCodec.SignCatalog(kind, FakeCatalogHandler.Seed, BuildManifest(forCompany));
                Check(Messages.LB() + tag + " canonical bytes", built == BuildManifestJson(forCompany));
                // Parsing takes the text, the manifest kind, the company flag and the accepted
                // keys; success must yield both scenes and the issued time.
                var got = CatalogCodec.ParseCatalog(BuildManifestJson(forCompany), kind, forCompany, keys);
                Check(Messages.LB() + tag + " signed bytes accepted", got != null && got.Scenes.Count == 2 && got.Issued == 1798761600L);
                // The same bytes parsed under the other kind must give null, so a signature is
                // bound to its manifest kind.
                Check(Messages.LB() + tag + " wrong-key-kind rejected", CatalogCodec.ParseCatalog(BuildManifestJson(forCompany), forCompany ? Messages.fu() : Messages.Gb(), forCompany, keys) == null);
                string hit = BuildManifestJson(forCompany);
                // A one-letter edit to the text must make parsing return null.
                Check(Messages.LB() + tag + " tampered byte rejected", CatalogCodec.ParseCatalog(hit.Replace("Lobby", "LobbZ"), kind, forCompany, keys) == null);
                Check(Messages.LB() + tag + Messages.LF(), CatalogCodec.ParseCatalog(hit.Replace(Messages.Lf(), Messages.LG()), kind, forCompany, keys) == null);
            }

            // Parsing must still return scenes here, and the first scene's name must survive; per
            // its label, keys the parser does not know are tolerated, not rejected.
            Check("unknown manifest key fails open", CatalogCodec.ParseCatalog(BuildManifestJson(true), Messages.Gb(), true, keys).Scenes[0].Name == "Lobby \\ 😀");

            // using var disposes the fixture when the method ends, which deletes its temp
            // directory.
            using var fixture = new LibraryFixture();
            // The two packages differ only in their error.html text, so their hashes differ.
            byte[] company = ManifestBuilder.CreateManifestBytes("<b>1</b>"), other = ManifestBuilder.CreateManifestBytes("<b>2</b>");
            // This manifest, issued at 1000, lists scene 12 with code true and scene 14 with code
            // false, each with a hash and size computed from its own package.
            fixture.Server.CompanyBody = FakeCatalogHandler.SignCompanyManifest(1000, "Acme \"Ltd\" Café", true,
                FakeCatalogHandler.BuildSceneEntry(12L, 1L, company, "Lobby \\ 😀", true, "Face a window"),
                FakeCatalogHandler.BuildSceneEntry(14L, 1L, other, "Café", false));
            // These keys must match the id/package/name form that SendAsync builds from the
            // download path.
            fixture.Server.CompanyZips[Messages.Lj()] = company;
            fixture.Server.CompanyZips[Messages.LK()] = other;

            var first = fixture.SyncCompany(null, Messages.Lk()).GetAwaiter().GetResult();
            var group = fixture.Lib.CompanyGroup;
            // The check expects exactly three recorded requests, which fits one manifest fetch
            // plus one package per scene.
            Check("company promote", first == SeatStore.SeatResult.Accepted && fixture.Server.Requests[0].Auth == Messages.Ll() && fixture.Server.Requests.Count == 3);
            // Groups are expected in this order: two resource-named groups first, then the company
            // group last.
            Check("promoted package present", group != null && group.Name == "Acme \"Ltd\" Café" && group.Scenes?.Count == 2 && fixture.Lib.Groups.Select(x => x.Name).SequenceEqual(new[] { Messages.eo(), Messages.eP(), "Acme \"Ltd\" Café" }));
            var reg = fixture.Lib.All.First(s => s.Name == "Lobby \\ 😀");
            var still = fixture.Lib.All.First(s => s.Name == "Café");
            Check("cover path", reg.LightingTip == "Face a window");
            // The code-false scene must be still-only, with a file name ending in 0.jpg.
            Check("still-only path", still.StillOnly && still.File.EndsWith("0.jpg") && !fixture.Lib.HasVersion(ProfileSource.Company, "None") && fixture.Lib.HasVersion(ProfileSource.Company, "KeepThis"));
            Check("still included in pool", !reg.StillOnly && fixture.Lib.HasVersion(ProfileSource.Company, Messages.Lp()));

            // The newer manifest, issued at 2000, lists only scene 12, so this sync must drop the
            // other scene and its cached archive directory.
            fixture.Server.CompanyBody = FakeCatalogHandler.SignCompanyManifest(2000, "Acme \"Ltd\" Café", true, FakeCatalogHandler.BuildSceneEntry(12L, 1L, company, "Lobby \\ 😀", true, "Face a window"));
            fixture.SyncCompany(null, Messages.Lk()).GetAwaiter().GetResult();
            Check("still dropped", fixture.Lib.CompanyGroup.Scenes.Count == 1 && !Directory.Exists(fixture.GetCompanyArchivePath(Messages.Lq(), 1)));

            // From here on, both the manifest and the company package routes answer 403.
            fixture.Server.CompanyStatus = 403;
            var removed = fixture.SyncCompany(null, Messages.Lk()).GetAwaiter().GetResult();
            // A 403 must return Removed, clear the company group and delete the cached archive.
            Check("account removal path", removed == SeatStore.SeatResult.Removed && fixture.Lib.CompanyGroup == null && !Directory.Exists(fixture.GetCompanyArchivePath(Messages.Lr(), 1)));

            Check(Messages.LS(), CatalogCodec.Serialize(Messages.Ls()) == Messages.LT());
            System.Console.WriteLine(_fail == 0 ? "ALL AD SERVICE FIRST CUT TESTS PASSED" : $"{Messages.hz()}{_fail}{Messages.Lt()}");
            // The result works as a process exit code: 0 when every check passed, 1 after any
            // failure.
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Unlike BuildSceneEntry, this computes no hash. The caller supplies the sha256 text.
        /// </summary>
        internal static Dictionary<string, object> BuildSceneRecord(object id, long version, string name, string sha256, long size, bool code, string tip, long minApp) =>
            new Dictionary<string, object> { ["code"] = code, ["id"] = id, ["version"] = version, ["name"] = name, ["sha256"] = sha256, ["size"] = size, ["lighting_tip"] = tip, ["min_app"] = minApp };
    }
}
