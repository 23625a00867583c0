/*
 * Routes text commands for licensing. IsLicenseCommand checks for either of two prefixes.
 * RouteCommandAsync sends an activation line to LicenseManager.Activate and a link line to
 * LicenceService.ResolveLinkAsync, and Reply maps an activation outcome to a message. MapCommand
 * rewrites a command line into a fixed form chosen by its prefix, and returns any other line
 * unchanged.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Licensing;

internal static class LicenseRouter
{
    public static bool IsLicenseCommand(string line) =>
        line.StartsWith(Resources.Messages.Mc(), StringComparison.Ordinal)
        || line.StartsWith(Resources.Messages.MD(), StringComparison.Ordinal);

    public static async Task<string> RouteCommandAsync(string line, LicenseManager license, Func<HttpMessageHandler>? handler = null)
    {
        if (line.StartsWith(Resources.Messages.Mc(), StringComparison.Ordinal))
        {
            // Skips the first 9 characters of the line, then leading whitespace.
            string rest = line.Substring(9).TrimStart();
            // When the remainder has the further prefix, 10 characters are skipped and Replace
            // mode is used; otherwise the whole remainder is activated in Normal mode.
            bool prefixed = rest.StartsWith(Resources.Messages.oN(), StringComparison.Ordinal);
            return Reply(license.Activate(prefixed ? rest.Substring(10) : rest, prefixed ? InsertMode.Replace : InsertMode.Normal, null, false));
        }

        if (line.StartsWith(Resources.Messages.MD(), StringComparison.Ordinal))
            return await LicenceService.ResolveLinkAsync(line.Substring(9).Trim(), license, handler, null);

        // Reached only when neither prefix matches.
        return Resources.Messages.bl();
    }

    /// <summary>The reply to an activation, by its result.</summary>
    internal static string Reply(ActivationResult result) => result switch
    {
        ActivationResult.NeedsConfirm => Resources.Messages.nZ(),
        ActivationResult.Ok => Resources.Messages.nU(),
        ActivationResult.AlreadyLicensed => Resources.Messages.nY(),
        ActivationResult.Revoked => Resources.Messages.TX(),
        _ => Resources.Messages.mg(),
    };

    public static string MapCommand(string line)
    {
        if (line.StartsWith(Resources.Messages.Mc(), StringComparison.Ordinal))
            return line.StartsWith(Resources.Messages.ME(), StringComparison.Ordinal)
                ? Resources.Messages.MF()
                : Resources.Messages.Me();

        if (line.StartsWith(Resources.Messages.MD(), StringComparison.Ordinal))
            return Resources.Messages.Md();

        return line;
    }
}
