using System;
using System.Security.Principal;

namespace App;

internal static class SidValidator
{
    /// <summary>The canonical form of a security identifier, or null when the
    /// text is blank, padded or not a valid SID.</summary>
    public static string ValidateSid(string sid)
    {
        // Blank text, or text with surrounding whitespace, is rejected before parsing.
        if (string.IsNullOrWhiteSpace(sid) || sid != sid.Trim()) return null;

        try
        {
            // Invalid text throws ArgumentException, which maps to null.
            return new SecurityIdentifier(sid).Value;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
