/*
 * Holds a constant debug flag and tests whether a path is local by its prefix.
 */
namespace Catalog;

internal static class BuildFlags
{
    public const bool IsDebugBuild = false;

    /// <summary>
    /// FO is also the prefix that UrlPolicy.PrefixPath puts before host names, so addresses built
    /// that way count as local.
    /// </summary>
    public static bool IsLocalPath(string path)
        => path.StartsWith(Resources.Strings.GJ(), StringComparison.OrdinalIgnoreCase) || path.StartsWith(Resources.Strings.FO(), StringComparison.OrdinalIgnoreCase);

    public static bool IsDebugPathEnabled(string path, bool enabled) => enabled && IsLocalPath(path);
}
