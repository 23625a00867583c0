/*
 * Supplies a package zip for the fake transport: the id-less scene.json plus one error.html entry
 * holding the given content.
 */
namespace Licensing
{
    internal static class ManifestBuilder
    {
        /// The package the fake transport serves.
        public static byte[] CreateManifestBytes(string content = "<b>1</b>")
        {
            return FakeCatalogHandler.BuildSceneZip(null, new System.ValueTuple<string, string>[] { ("error.html", content), });
        }
    }
}
