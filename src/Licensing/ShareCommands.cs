using System.Linq;

namespace Licensing;

internal sealed record PageRecord(string Id, string Name, object Handle);

/// <summary>
/// Grammar checks for share command arguments.
/// </summary>
static class ShareCommands
{
    /// <summary>Upper bound on the length of a share argument.</summary>
    public const int MaxShareArg = 64;

    /// <summary>
    /// Whether <paramref name="value"/> is a legal argument for
    /// <paramref name="command"/>. Unknown commands accept nothing.
    /// </summary>
    public static bool IsValidArgs(string command, string value)
    {
        // The "{ }" pattern fails on null, so a null command falls to the default and is refused.
        // In the lg arm, && binds before ||, and the id is taken after the seventh character.
        return command switch
        {
            { } when command == Resources.Messages.Du() => value == Resources.Messages.Dv() || value == Resources.Messages.DV(),
            { } when command == Resources.Messages.lF() => value == Resources.Messages.Cl() || value == Resources.Messages.DU(),
            { } when command == Resources.Messages.lf() => Corners.Contains(value),
            { } when command == Resources.Messages.lG() => Sizes.Contains(value),
            { } when command == Resources.Messages.lg() => value == Resources.Messages.lH() || IsCustomArg(value) || value.StartsWith(Resources.Messages.lh(), System.StringComparison.Ordinal) && RecentList.IsValidId(value[7..]),
            _ => false,
        };
    }

    private static bool IsCustomArg(string value)
    {
        return false;
    }

    /// <summary>
    /// Looks up the recent item an argument names, or null when the
    /// argument does not carry a valid id.
    /// </summary>
    public static PageRecord? ParseShareArg(string value, RecentList recent)
    {
        // The id starts after the seventh character, so the lh prefix must stay seven characters.
        // The lookup may still return null for a valid id.
        if (!value.StartsWith(Resources.Messages.lh(), System.StringComparison.Ordinal) || !RecentList.IsValidId(value[7..]))
        {
            return null;
        }
        return recent.FindById(value[7..]);
    }

    /// <summary>
    /// Whether <paramref name="command"/> is one of the share commands,
    /// except for the two command and argument pairs that stay free.
    /// </summary>
    public static bool IsRestrictedCommand(string command, string value)
    {
        // Only Du with Dv and lF with DU stay free. Every other value of a listed command counts
        // as restricted, even one IsValidArgs refuses.
        if (Commands.Contains(command)
            && !(command == Resources.Messages.Du() && value == Resources.Messages.Dv())
            && !(command == Resources.Messages.lF() && value == Resources.Messages.DU()))
        {
            return true;
        }
        return false;
    }

    public static readonly string[] Corners = [Resources.Messages.lI(), Resources.Messages.li(), Resources.Messages.lJ(), Resources.Messages.Em()];
    public static readonly string[] Sizes = [Resources.Messages.ah(), Resources.Messages.EN(), Resources.Messages.GS()];
    /// <summary>
    /// Uses the default string comparer, so membership is ordinal and case-sensitive.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> Commands = [Resources.Messages.Du(), Resources.Messages.lF(), Resources.Messages.lg(), Resources.Messages.lf(), Resources.Messages.lG()];
}
