using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using SceneHost;
using Xunit;

namespace Program.Tests;

public class TeamClaimTests
{
    /// <summary>
    /// A fixed clock makes the waits exact.
    /// </summary>
    static readonly DateTime T0 = new(2026, 11, 14, 12, 0, 0, DateTimeKind.Utc);

    sealed class Responder(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Bodies = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering, so every request sent is recorded.
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return answer(request);
        }
    }

    [Fact]
    public async Task ClaimFlagsNoSeatAndWaitsForTheGate()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var keys = new MemoryStore();
        var lic = new LicenseManager(new TrustStateManager(new MemoryStore(), new MemoryStore()), keys, new MemoryStore(),
            () => T0, () => new[] { LicenseKey.DerivePublicKey(seed) });
        var policy = new LicenseRecord("VCBK-" + new string('A', 32), null, null);
        var status = HttpStatusCode.Forbidden;
        var handler = new Responder(_ => new HttpResponseMessage(status) { Content = new StringContent("{\"message\":\"full\"}") });
        var device = new IByteStore[] { new MemoryStore(), new MemoryStore() };
        var gate = new IByteStore[] { new MemoryStore(), new MemoryStore() };
        var clock = T0;
        // The lambda captures clock, so changing clock moves this client's time.
        var client = new TeamClaimClient(lic, () => policy, device, gate, () => "DOMAIN\\someone", () => handler, () => clock);

        // A 403 sets CompanyNoSeat and makes the client wait a full Gate before asking again.
        Assert.Equal(TeamClaimClient.Gate, await client.ClaimAsync(CancellationToken.None));
        Assert.True(lic.CompanyNoSeat);
        Assert.Contains(policy.Key, handler.Bodies[0]);
        Assert.Contains(client.GetOrCreateDeviceId(), handler.Bodies[0]);

        // Within the hour nothing is sent, and the flag is read back from the gate.
        lic.CompanyNoSeat = false;
        clock = T0.AddMinutes(20);
        // 20 minutes into the hour: 60 - 20 = 40 minutes are left to wait.
        Assert.Equal(TimeSpan.FromMinutes(40), await client.ClaimAsync(CancellationToken.None));
        Assert.True(lic.CompanyNoSeat);
        Assert.Single(handler.Bodies);

        clock = T0.AddHours(2);
        status = HttpStatusCode.OK;
        string seatKey = LicenseKey.CreateKey(0x01000009, seed, LicenseKey.Pro);
        handler = new Responder(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"key\":\"" + seatKey + "\"}") });
        // The new client reuses the device and gate stores, so the device id and the elapsed wait
        // carry over.
        client = new TeamClaimClient(lic, () => policy, device, gate, () => null, () => handler, () => clock);
        Assert.Equal(TeamClaimClient.Gate, await client.ClaimAsync(CancellationToken.None));
        Assert.False(lic.CompanyNoSeat);
        // The seat key the server gave is held by the licence.
        Assert.Contains(seatKey, Encoding.UTF8.GetString(keys.GetData()));
        // With no policy there is nothing to claim, and the result is null.
        Assert.Null(await new TeamClaimClient(lic, () => null, device, gate).ClaimAsync(CancellationToken.None));
    }

    /// <summary>Answers as HttpClient does when its timeout passes: a cancellation the caller did not ask for.</summary>
    sealed class TimesOut : HttpMessageHandler
    {
        /// <summary>
        /// The caller's token is never cancelled; the inner TimeoutException marks a timeout.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromException<HttpResponseMessage>(new TaskCanceledException("timed out", new TimeoutException()));
    }

    [Fact]
    public async Task ATimeoutIsAnUnreachableServerNotTheLoopsCancellation()
    {
        var lic = new LicenseManager(new TrustStateManager(new MemoryStore(), new MemoryStore()), new MemoryStore(), new MemoryStore(), () => T0, () => []);
        var policy = new LicenseRecord("VCBK-" + new string('A', 32), null, null);
        var client = new TeamClaimClient(lic, () => policy, new IByteStore[] { new MemoryStore(), new MemoryStore() },
            new IByteStore[] { new MemoryStore(), new MemoryStore() }, () => null, () => new TimesOut(), () => T0);
        // A timeout counts as an unreachable server, so the client waits a Gate instead of
        // stopping.
        Assert.Equal(TeamClaimClient.Gate, await client.ClaimAsync(CancellationToken.None));
        using var fx = new LibraryFixture();
        // The seat check and the catalogue fetch treat the same timeout as Failed, not as
        // cancellation.
        Assert.Equal(Catalog.SeatStore.SeatResult.Failed, await fx.Lib.Company!.CheckSeat("SEAT", new TimesOut(), LibraryFixture.Base, default));
        Assert.Equal(Catalog.BundleStore.UpdateResult.Failed, await fx.Lib.Catalog!.FetchUpdate(new TimesOut(), LibraryFixture.Base, "test", default));
    }
}
