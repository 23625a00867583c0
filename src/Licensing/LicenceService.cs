/*
 * Validates and builds the links and registry entries behind a custom URL scheme used for licence
 * purchase. ClassifyArguments sorts command-line arguments. ExtractTransactionId and
 * ExtractCheckoutId accept a link only when its scheme, host, path and query values all pass
 * strict checks. BuildPurchaseUrl composes the outgoing web address, and RegisterUrlScheme writes
 * a per-user handler whose command comes from BuildOpenCommand.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Win32;

namespace Licensing;

internal static partial class LicenceService
{
    private const string BaseUrl = "https://licensing.example/api/licence/";
    public const int MaxBody = 4 * 1024;
    public const int MaxLink = 512;
    public const int MaxTxn = 240;
    public const int PollSeconds = 30;
    public const string Scheme = "mivirio";

    internal enum LinkStatus
    {
        NotALink,
        WellFormed,
        Refused
    }

    private static readonly HashSet<string> BuyLanguages = new(["en", "es", "fr", "de", "it", "pt"]);

    internal static Func<TimeSpan, Task> PollDelay { get; set; } = Task.Delay;

    /// <summary>
    /// Returns NotALink unless some argument starts with the scheme (ignoring case) or the first
    /// argument is Mutex.Argument. Anything past that is WellFormed only as exactly two arguments:
    /// Mutex.Argument, then one with no quote or whitespace. A scheme link passed alone is Refused.
    /// </summary>
    internal static LinkStatus ClassifyArguments(string[] args)
    {
        if (!args.Any(s => s.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            && (args.Length == 0 || args[0] != Mutex.Argument))
        {
            return LinkStatus.NotALink;
        }

        return args.Length == 2 && args[0] == Mutex.Argument && !args[1].Any(c => c == '"' || char.IsWhiteSpace(c))
            ? LinkStatus.WellFormed : LinkStatus.Refused;
    }

    public static string ExtractTransactionId(string link)
    {
        if (link.Length > MaxLink || !Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (uri.Scheme != Scheme || !string.Equals(uri.Host, Host, StringComparison.Ordinal))
        {
            return null;
        }
        if (uri.AbsolutePath != WelcomePath && uri.AbsolutePath != SecretPath)
        {
            return null;
        }
        var p = HttpUtility.ParseQueryString(uri.Query)[TxnParameter];
        // Because && binds tighter than ||, the value is rejected when it is missing, longer than
        // MaxTxn, or matches neither pattern.
        return p is null || p.Length > MaxTxn || !TxnTokenPattern().IsMatch(p) && !CheckoutSessionPattern().IsMatch(p) ? null : p;
    }

    /// <summary>
    /// \z rather than $ keeps a trailing newline from slipping past the anchor.
    /// </summary>
    [GeneratedRegex(@"^txn_[a-z0-9]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex TxnTokenPattern();

    [GeneratedRegex(@"^cs_(test|live)_[A-Za-z0-9]{10,200}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CheckoutSessionPattern();

    public static string ExtractCheckoutId(string link)
    {
        // Reusing the transaction checks guarantees that the link is already a valid absolute URI
        // before new Uri parses it again.
        if (ExtractTransactionId(link) is null)
        {
            return null;
        }
        var id = HttpUtility.ParseQueryString(new Uri(link).Query)[CheckoutParameter];
        return TokenLedger.IsValidToken(id) ? id : null;
    }

    public static string StripUnsafeChars(string text) => Regex.Replace(text, UnsafeCharsPattern, UnsafeCharsReplacement);

    public static string BuildPurchaseUrl(string txn, string culture, string nonce = null)
    {
        var path = txn is SecretPath or WelcomePath or ThankYouPath ? txn : throw new ArgumentException(RedirectMessage, RedirectMessage);
        // Takes the two-letter language tag: "fr-CA" gives "fr" and a /fr prefix before
        // WelcomePath. "zh-CN" or a culture shorter than two characters falls back to plain
        // WelcomePath.
        var tag = culture.Length >= 2 ? culture[..2].ToLowerInvariant() : "";
        var prefix = BuyLanguages.Contains(tag) ? '/' + tag + WelcomePath : WelcomePath;
        // The nonce is appended as nc only when TokenLedger.IsValidToken accepts it; otherwise it
        // is dropped without error.
        return $"{BaseUrl}{prefix}{path}?{TxnParameter}" + (TokenLedger.IsValidToken(nonce) ? "&nc=" + nonce : "");
    }

    public static string BuildOpenCommand(string txn) => "\"" + txn + "\" " + Mutex.Argument + OpenCommandSuffix;

    private static string ReadMachineCommand()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + Scheme + @"\shell\open\command");
        return k?.GetValue(null) as string;
    }

    public static bool RegisterUrlScheme(string txn, string root = @"Software\Classes", Func<string> machineCommand = null)
    {
        // Returns true only when it wrote the per-user keys. A matching machine entry, an already
        // matching per-user entry or any exception all give false.
        var expected = BuildOpenCommand(txn);
        try
        {
            // A deliberately installed machine registration is the authority, because HKCU would otherwise shadow it for everyone.
            if (string.Equals((machineCommand ?? (() => ReadMachineCommand()))(), expected, StringComparison.OrdinalIgnoreCase))
            {
                Registry.CurrentUser.DeleteSubKeyTree(root + @"\" + Scheme, throwOnMissingSubKey: false);
                return false;
            }

            using var scheme = Registry.CurrentUser.CreateSubKey(root + @"\" + Scheme);
            using var command = Registry.CurrentUser.CreateSubKey(root + @"\" + Scheme + @"\shell\open\command");
            // This is an exact, case-sensitive compare, unlike the case-insensitive check against
            // the machine command.
            if (scheme.GetValue("URL Protocol") is string && (command.GetValue(null) as string) == expected)
            {
                return false;
            }
            scheme.SetValue(null, "URL:MiviRio");
            scheme.SetValue("URL Protocol", "");
            command.SetValue(null, expected);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Responses are handled without cookie storage and without following redirects, while the
    /// system proxy still applies.
    /// </summary>
    public static HttpMessageHandler CreateHttpHandler()
    {
        return new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            UseProxy = true
        };
    }
}
