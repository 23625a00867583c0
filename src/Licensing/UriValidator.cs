using System.Linq;
using System.Net;
using System.Net.Sockets;
using Messages = Licensing.Resources.Messages;

namespace Licensing;

/// <summary>Filtre SSRF pour les URL de cast : https uniquement, hôtes globaux
/// (IPv4/IPv6), 2000 car max.</summary>
internal static class UriValidator
{
    /// <summary>Normalise une URL de cast : null si invalide, schéma imposé.
    /// Tout caractère de contrôle ou blanc interne est rejeté.</summary>
    public static Uri? ParseSafeUri(string? url)
    {
        // A null URL is replaced by a fixed fallback before trimming, so it goes through the same
        // checks as any other input.
        var raw = (url ?? Messages.AboutBlank()).Trim();
        // Whitespace is tested after Trim, so only inner blanks are refused. The 2000 cap applies
        // before any scheme prefix is added.
        if (raw.Length > 2000 || raw.Length == 0 ||
            raw.Any(static c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return null;
        }

        // Input without the scheme separator gets a prefix. The scheme test below still decides
        // whether the result is accepted.
        if (!raw.Contains(Messages.SchemeSep(), StringComparison.Ordinal))
        {
            raw = Messages.SchemePlus() + raw;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Anything but https is refused, and so is any URL carrying user info before the host.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
        {
            return null;
        }

        // IdnHost gives the ASCII form of the name. Trailing dots and case are removed so the
        // ordinal suffix tests and later host matching see one spelling.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0 || host == Messages.Localhost() ||
            host.EndsWith(Messages.DotLocal(), StringComparison.Ordinal) ||
            host.EndsWith(Messages.DotLocalhost(), StringComparison.Ordinal))
        {
            return null;
        }

        // IPv6 literals arrive bracketed. Literals only get the public test here; IsPrivateAddress
        // is not applied.
        if (IPAddress.TryParse(host.Trim('[', ']'), out var literal))
        {
            if (!IsPublicAddress(literal))
            {
                return null;
            }
        }
        else if (!host.Contains('.'))
        {
            // Names with no dot are refused.
            return null; // SSRF: mono-label — TLD obligatoire
        }

        return uri;
    }

    /// <summary>Extrait l'IPv4 embarquée d'une IPv6 (mapped, compatible,
    /// ::ffff:0:0/96, NAT64 64:ff9b::/96) ; sinon renvoie l'adresse telle quelle.</summary>
    public static IPAddress NormalizeAddress(IPAddress input)
    {
        if (input.IsIPv4MappedToIPv6)
        {
            return input.MapToIPv4();
        }

        if (input.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return input;
        }

        var b = input.GetAddressBytes();
        // Three forms are unwrapped: ::/96, ::ffff:0:0/96 and 64:ff9b::/96. Example:
        // 64:ff9b::a00:1 becomes 10.0.0.1.
        var shouldUnwrap =
            (AllZero(0, 12, ref b)) ||
            (AllZero(0, 8, ref b) && b[8] == 0xff && b[9] == 0xff &&
             b[10] == 0 && b[11] == 0) ||
            (b[0] == 0x00 && b[1] == 0x64 && b[2] == 0xff && b[3] == 0x9b &&
             AllZero(4, 12, ref b));
        return shouldUnwrap
            ? new IPAddress(new byte[] { b[12], b[13], b[14], b[15] })
            : input;
    }

    /// <summary>Préfixe NAT64 local 64:ff9b:1::/48 (RFC 8215).</summary>
    private static bool IsNat64Synth(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        // Checks only the first six bytes, the 64:ff9b:1::/48 prefix.
        var b = ip.GetAddressBytes();
        return b[0] == 0 && b[1] == 0x64 && b[2] == 0xff &&
            b[3] == 0x9b && b[4] == 0 && b[5] == 0x01;
    }

    /// <summary>Refuse loopback, adresse non spécifiée, link-local, 169.254/16,
    /// 0/8 et NAT64 local, après extraction de l'IPv4 embarquée.</summary>
    public static bool IsPublicAddress(IPAddress ip)
    {
        ip = NormalizeAddress(ip);

        if (IsNat64Synth(ip))
        {
            return false;
        }

        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) ||
            ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal)
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var o = ip.GetAddressBytes();
            if ((o[0] == 169 && o[1] == 254) || o[0] == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Premier refus d’un ensemble d’IP résolu : null si tout est accepté.
    /// Adresse privée rejetée sauf <paramref name="trustLan"/>.</summary>
    public static string? ValidateAddresses(IReadOnlyList<IPAddress> ips, bool trustLan)
    {
        // An empty resolution is a refusal, not an acceptance.
        if (ips.Count == 0)
        {
            return Messages.NoAddress();
        }

        // One refused address rejects the whole set.
        foreach (var ip in ips)
        {
            if (!IsPublicAddress(ip))
            {
                return Messages.PrivateAddress();
            }

            if (!trustLan && IsPrivateAddress(ip))
            {
                return Messages.LanAddress();
            }
        }

        return null;
    }

    /// <summary>Adresse privée, partagée, de test, multicast ou réservée ; en IPv6,
    /// tout ce qui est hors 2000::/3 ainsi que 6to4 et Teredo.</summary>
    public static bool IsPrivateAddress(IPAddress ip)
    {
        ip = NormalizeAddress(ip);
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var o = ip.GetAddressBytes();
            // 10/8, 172.16/12, 192.168/16, 100.64/10, 198.18/15, and everything from 224 up
            // (multicast and reserved).
            return o[0] == 10 ||
                (o[0] == 172 && o[1] >= 16 && o[1] <= 31) ||
                (o[0] == 192 && o[1] == 168) ||
                (o[0] == 100 && o[1] >= 64 && o[1] <= 127) ||
                (o[0] == 198 && (o[1] == 18 || o[1] == 19)) ||
                o[0] >= 224;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            // Outside 2000::/3, or 2002::/16 (6to4), or 2001::/32 (Teredo).
            return (b[0] & 0xe0) != 0x20 ||
                (b[0] == 0x20 && b[1] == 0x02) ||
                (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0 && b[3] == 0);
        }

        // Any other address family counts as private.
        return true;
    }

    /// <summary>Vrai si <paramref name="host"/> désigne l'hôte de l'URL : même IP
    /// normalisée pour un littéral, sinon l'une des variantes du nom.</summary>
    public static bool MatchesHost(Uri uri, string host)
    {
        host = host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (IPAddress.TryParse(uri.IdnHost.TrimEnd('.').ToLowerInvariant().Trim('[', ']'), out var pageIp))
        {
            return IPAddress.TryParse(host, out var hostIp) &&
                NormalizeAddress(hostIp).Equals(NormalizeAddress(pageIp));
        }

        // Names match exactly against the variants; subdomains do not match.
        return GetHostVariants(uri).Contains(host);
    }

    /// <summary>Nom d'hôte de l'URL, avec et sans son préfixe.</summary>
    public static string[] GetHostVariants(Uri uri)
    {
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (IPAddress.TryParse(host.Trim('[', ']'), out _))
        {
            return new[] { host };
        }

        if (!host.StartsWith(Messages.HostPrefix(), StringComparison.Ordinal))
        {
            return new[] { host, Messages.HostPrefix() + host };
        }

        // This slice assumes HostPrefix is four characters long.
        return new[] { host, host[4..] };
    }

    /// <summary>Vrai si les octets [from, to) sont tous nuls.</summary>
    private static bool AllZero(int from, int to, ref byte[] b)
    {
        for (var i = from; i < to; i++)
        {
            if (b[i] != 0)
            {
                return false;
            }
        }

        return true;
    }
}
