using System.Globalization;
using Messages = Licensing.Resources.Messages;

namespace Licensing;

/// <summary>Filtre des demandes de tunnel : uniquement vers le port 443 d'un
/// hôte autorisé, et seulement quand une page est chargée.</summary>
internal static class ConnectPolicy
{
    public static bool IsAllowedHttpsHost(string method, string authority, Uri page, Func<string, bool>? hostAllowed = null)
    {
        // With no loaded page, every tunnel is refused.
        if (page == null || method != Messages.ConnectVerb())
        {
            return false;
        }

        // The last colon is used so bracketed IPv6 authorities split at the port.
        // NumberStyles.None refuses signs and blanks.
        var colon = authority.LastIndexOf(':');
        if (colon <= 0 ||
            !int.TryParse(authority[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
        {
            return false;
        }

        var host = authority[..colon].Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        return port == 443 && host.Length > 0 &&
            !host.EndsWith(Messages.DotLocalhost(), StringComparison.Ordinal) &&
            (hostAllowed == null || hostAllowed(host));
    }
}
