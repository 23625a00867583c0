/*
 * Cleans a list of camera device names and picks which camera to use, preferring a saved choice
 * when it is still in the list.
 */
using System.Text.RegularExpressions;
using Resources;

namespace App2;

internal static class CameraNameFilter
{
    /// <summary>
    /// Drops blank names, names containing Strings.SU() or Strings.Su() in any case, and names
    /// matching Infrared. It then trims the rest, removes exact duplicates after trimming and keeps
    /// at most the first 12.
    /// </summary>
    public static System.Collections.Generic.List<string> FilterCameraNames(System.Collections.Generic.IEnumerable<string> names)
    {
        return names
            .Where(n => !string.IsNullOrWhiteSpace(n)
                && !n.Contains(Strings.SU(), StringComparison.OrdinalIgnoreCase)
                && !n.Contains(Strings.Su(), StringComparison.OrdinalIgnoreCase)
                && !Infrared.IsMatch(n))
            .Select(n => n.Trim())
            .Distinct()
            .Take(12).ToList();
    }

    /// <summary>
    /// A null saved value, or one not in cams, falls back to the first camera, or to Strings.g()
    /// when cams is empty.
    /// </summary>
    public static string ChooseCamera(System.Collections.Generic.IReadOnlyList<string> cams, string saved)
        => saved != null && cams.Contains(saved) ? saved : cams.FirstOrDefault() ?? Strings.g();

    static readonly Regex Infrared = new(Strings.eX(), RegexOptions.IgnoreCase);
}
