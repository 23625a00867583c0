/*
 * Joins Strings.bI(), an optional language segment and a path into one page path.
 */
using Resources;

namespace App2;

internal static class PrefixHelper
{
    /// <summary>
    /// Only languages in Prefixed, matched case-sensitively, get lang plus Strings.cN() inserted;
    /// any other language gets Strings.g() in that place.
    /// </summary>
    public static string BuildPrefixedPath(string lang, string path)
        => Strings.bI() + (Prefixed.Contains(lang) ? lang + Strings.cN() : Strings.g()) + path;

    static readonly HashSet<string> Prefixed = new()
    {
        Strings.ES(), Strings.Es(), Strings.ET(), Strings.Et(), Strings.EU(), Strings.Eu(),
    };
}
