/*
 * Builds the default page path for a language by passing Strings.FA() through
 * PrefixHelper.BuildPrefixedPath.
 */
using Resources;

namespace App2;

internal static class DefaultPathBuilder
{
    public static string BuildDefaultPath(string lang)
        => PrefixHelper.BuildPrefixedPath(lang, Strings.FA());
}
