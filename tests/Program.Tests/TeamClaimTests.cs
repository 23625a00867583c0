using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Licensing;
using SceneHost;
using Xunit;

namespace Program.Tests;

public class TeamClaimTests
{
    static readonly DateTime T0 = new(2026, 11, 14, 12, 0, 0, DateTimeKind.Utc);

    sealed class Responder(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Bodies = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return answer(request);
        }
    }

    [Fact]
    public async Task ClaimFlagsNoSeatAndWaitsForTheGate()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var lic = new LicenseManager(new TrustStateManager(new MemoryStore(), new MemoryStore()), new MemoryStore(), new MemoryStore(),
            () => T0, () => new[] { LicenseKey.DerivePublicKey(seed) });
        var policy = new LicenseRecord("VCBK-" + new string('A', 32), null, null);
        var status = HttpStatusCode.Forbidden;
        var handler = new Responder(_ => new HttpResponseMessage(status) { Content = new StringContent("{\"message\":\"full\"}") });
        var device = new IByteStore[] { new MemoryStore(), new MemoryStore() };
        var gate = new IByteStore[] { new MemoryStore(), new MemoryStore() };
        var clock = T0;
        var client = new TeamClaimClient(lic, () => policy, device, gate, () => "DOMAIN\\someone", () => handler, () => clock);

        Assert.Equal(TeamClaimClient.Gate, await client.ClaimAsync(CancellationToken.None));
        Assert.True(lic.CompanyNoSeat);
        Assert.Contains(policy.Key, handler.Bodies[0]);
        Assert.Contains(client.GetOrCreateDeviceId(), handler.Bodies[0]);

        // Within the hour nothing is sent, and the flag is read back from the gate.
        lic.CompanyNoSeat = false;
        clock = T0.AddMinutes(20);
        Assert.Equal(TimeSpan.FromMinutes(40), await client.ClaimAsync(CancellationToken.None));
        Assert.True(lic.CompanyNoSeat);
        Assert.Single(handler.Bodies);

        clock = T0.AddHours(2);
        status = HttpStatusCode.OK;
        handler = new Responder(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"key\":\"" + LicenseKey.CreateKey(0x01000009, seed, LicenseKey.Pro) + "\"}") });
        client = new TeamClaimClient(lic, () => policy, device, gate, () => null, () => handler, () => clock);
        Assert.Equal(TeamClaimClient.Gate, await client.ClaimAsync(CancellationToken.None));
        Assert.False(lic.CompanyNoSeat);
        Assert.Null(await new TeamClaimClient(lic, () => null, device, gate).ClaimAsync(CancellationToken.None));
    }
}
