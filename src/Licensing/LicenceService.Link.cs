using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Licensing;

internal static partial class LicenceService
{
    public const string Host = "activate";
    public const string WelcomePath = "/welcome";
    public const string SecretPath = "/redeem";
    public const string ThankYouPath = "/thanks";
    public const string TxnParameter = "txn";
    public const string CheckoutParameter = "nc";
    public const string UnsafeCharsPattern = @"[\p{C}""]";
    public const string UnsafeCharsReplacement = "";
    public const string RedirectMessage = "txn";
    public const string OpenCommandSuffix = " \"%1\"";

    /// <summary>The property of the licence endpoint's JSON answer that holds the key.</summary>
    private const string KeyProperty = "key";

    /// <summary>The marker argument the registered link command passes before the link.</summary>
    internal static class Mutex
    {
        public static readonly string Argument = global::Resources.Strings.Mk();
    }

    /// <summary>
    /// Redeems a purchase link: the licence endpoint is asked for the key of its transaction,
    /// polled while it answers 202, and the key it returns is activated as a link insert.
    /// </summary>
    public static async Task<string> ResolveLinkAsync(string link, LicenseManager license, Func<HttpMessageHandler>? handler, string? nonce)
    {
        var txn = ExtractTransactionId(link);
        if (txn is null) return Resources.Messages.bl();
        if (license.IsPro) return Resources.Messages.nY();
        using var client = new HttpClient((handler ?? CreateHttpHandler)(), true) { Timeout = TimeSpan.FromSeconds(PollSeconds) };
        for (int attempt = 0; ; attempt++)
        {
            string? body;
            try
            {
                using var response = await client.GetAsync(BaseUrl + Uri.EscapeDataString(txn));
                if (response.StatusCode == HttpStatusCode.Accepted)
                {
                    // The payment is not settled yet: ask again, 30 times at most.
                    if (attempt >= 30) return Resources.Messages.nV();
                    await PollDelay(TimeSpan.FromSeconds(PollSeconds));
                    continue;
                }
                if (response.StatusCode != HttpStatusCode.OK) return Resources.Messages.nv();
                var bytes = await response.Content.ReadAsByteArrayAsync();
                body = bytes.Length > MaxBody ? null : Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                return Resources.Messages.nv();
            }
            if (body is null || ReadKey(body) is not { } key) return Resources.Messages.bl();
            return LicenseRouter.Reply(license.Activate(key, InsertMode.Link, nonce ?? ExtractCheckoutId(link), false));
        }
    }

    private static string? ReadKey(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(KeyProperty, out var key)
                && key.ValueKind == JsonValueKind.String ? key.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
