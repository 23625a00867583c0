using System.Net.Http;
using Licensing;

namespace Catalog;

/// <summary>Brings the company and catalogue scenes up to date; runs after each revocation fetch.</summary>
internal sealed class ContentSync(SceneLibrary library, LicenseManager licence,
    Func<HttpMessageHandler>? handler = null, string? baseUrl = null, Action<string>? log = null)
{
    public const string Channel = "release";

    public async Task SynchronizeAsync(CancellationToken ct)
    {
        var write = log ?? Console.WriteLine;
        var root = baseUrl ?? App.UpdateFeed.Site.TrimEnd('/');
        using var http = (handler ?? LicenceService.CreateHttpHandler)();
        // Only a seat key can ask for the organisation's scenes.
        if (library.Company is { } company && licence.GetSeatActivationCode() is { } seat)
            write("company scenes: " + await company.CheckSeat(seat, http, root, ct).ConfigureAwait(false));
        if (library.Catalog is { } catalog)
            write("catalogue scenes: " + await catalog.FetchUpdate(http, root, Channel, ct).ConfigureAwait(false));
    }
}
