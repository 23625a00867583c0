using System.Globalization;

namespace App2;

/// <summary>
/// <para>
/// Which catalog version a scene page was served at, and whether the page
/// actually loaded is that catalog address.
/// </para>
/// </summary>
internal static class CacheLookup {
  /// <summary>
  /// The origin scene pages are served from.
  /// </summary>
  private const string SceneOrigin = "https://scene.vcb";

  /// <summary>
  /// Used for catalog-sourced scenes. Every other scene is checked against SceneOrigin.
  /// </summary>
  private const string CatalogOrigin = "https://catalog.vcb";

  /// <summary>
  /// The catalog version the scene is served at, or null when it has none.
  /// </summary>
  /// <param name="on">The scene.</param>
  public static long? GetCatalogVersion(Catalog.SceneDefinition on) {
    if (on == null
      || on.Custom
      || on.Link is not null
      || on.Host is not null
      || on.StillOnly || Catalog.UrlPolicy.IsCustomUnlinked(on)) {
      return null;
    }

    // Source scenes all map to version 0.
    if (on.Source == Catalog.ProfileSource.Source) {
      return 0;
    }

    if (on.Source != Catalog.ProfileSource.Catalog) {
      return null;
    }

    // The query is cut first. The path must have exactly three segments with a positive plain
    // integer in the middle, so "a/12/b.html" gives 12. NumberStyles.None rejects signs and
    // spaces.
    string[] s = on.File.Split('?', 2)[0].Split('/');
    return s.Length == 3 && long.TryParse(s[1], NumberStyles.None, CultureInfo.InvariantCulture, out long v) && v > 0 ? v : null;
  }

  /// <param name="on">The scene.</param>
  /// <param name="href">The page's <c>location.href</c>.</param>
  /// <param name="source">When set, nothing is returned.</param>
  /// <param name="wes">When set, nothing is returned.</param>
  /// <returns>The scene id and its served version, or null.</returns>
  public static (string Key, long Version)? GetCacheLookup(Catalog.SceneDefinition on, string? href, bool source, bool wes) {
    long v;
    if (source || wes || href == null || GetCatalogVersion(on) is not { } m) {
      return null;
    }

    v = m;
    string seg = on.Source == Catalog.ProfileSource.Catalog ? CatalogOrigin : SceneOrigin;
    // Each segment is escaped separately so the slashes survive. The href's query and fragment are
    // then dropped and the rest compared ordinally, so case must match exactly.
    string key = seg + "/" + string.Join('/', on.File.Split('?', 2)[0].Split('/').Select(Uri.EscapeDataString));
    return !string.Equals(href.Split('?', '#')[0], key, StringComparison.Ordinal) ? ((string Key, long Version)? )null : (on.Id, v);
  }
}
