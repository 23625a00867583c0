using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using SceneHost;
using Xunit;
using Messages = Licensing.Resources.Messages;

namespace Program.Tests;

public class LicensingTests
{
    static readonly DateTime T0 = new(2026, 11, 14, 12, 0, 0, DateTimeKind.Utc);
    readonly byte[] _seed = RandomNumberGenerator.GetBytes(32);

    /// <summary>A key store that always reads the key it was given.</summary>
    sealed class HeldKeyStore(string key) : IByteStore
    {
        public byte[] GetData() => Encoding.UTF8.GetBytes(key);
        public void SetData(byte[] data) { }
    }

    sealed class Responder(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(answer(request));
        }
    }

    LicenseManager Manager(IByteStore? keys = null, Func<DateTime>? now = null) =>
        new(new TrustStateManager(new MemoryStore(), new MemoryStore()), keys ?? new MemoryStore(), new MemoryStore(),
            now ?? (() => T0), () => new[] { LicenseKey.DerivePublicKey(_seed) });

    static HttpResponseMessage Answer(HttpStatusCode status, string body = "") => new(status) { Content = new StringContent(body) };

    [Fact]
    public async Task KeyCommandActivatesASignedKeyAndRefusesAnother()
    {
        // The router drops nine characters of the command before the key.
        string Command(string key) => Messages.Mc().PadRight(9) + key;
        var manager = Manager();
        var refused = await LicenseRouter.RouteCommandAsync(Command(LicenseKey.CreateKey(9, RandomNumberGenerator.GetBytes(32))), manager);
        Assert.Equal(Messages.mg(), refused);
        var accepted = await LicenseRouter.RouteCommandAsync(Command(LicenseKey.CreateKey(9, _seed)), manager);
        Assert.Equal(Messages.nU(), accepted);
        Assert.Equal(Messages.bl(), await LicenseRouter.RouteCommandAsync("something else", manager));
    }

    [Fact]
    public void SchemeArgumentsAreAcceptedOnlyAfterTheMarker()
    {
        string marker = LicenceService.Mutex.Argument;
        Assert.Equal(LicenceService.LinkStatus.NotALink, LicenceService.ClassifyArguments(new[] { "--other" }));
        Assert.Equal(LicenceService.LinkStatus.WellFormed, LicenceService.ClassifyArguments(new[] { marker, LicenceService.Scheme + "://activate/welcome?txn=txn_1" }));
        Assert.Equal(LicenceService.LinkStatus.Refused, LicenceService.ClassifyArguments(new[] { marker, LicenceService.Scheme + "://a b" }));
        // The registered command passes the marker and the link as the two arguments.
        Assert.Equal("\"C:\\p\\Program.exe\" " + marker + " \"%1\"", LicenceService.BuildOpenCommand("C:\\p\\Program.exe"));
    }

    [Fact]
    public async Task PurchaseLinkIsPolledUntilTheKeyArrives()
    {
        LicenceService.PollDelay = _ => Task.CompletedTask;
        string key = LicenseKey.CreateKey(11, _seed, LicenseKey.Pro);
        int n = 0;
        var handler = new Responder(_ => ++n < 3 ? Answer(HttpStatusCode.Accepted) : Answer(HttpStatusCode.OK, "{\"key\":\"" + key + "\"}"));
        var manager = Manager();
        Assert.Equal(Messages.nU(), await LicenceService.ResolveLinkAsync(LicenceService.Scheme + "://activate/welcome?txn=txn_abc", manager, () => handler, null));
        Assert.Equal(3, handler.Calls);
    }

    [Fact]
    public async Task PurchaseLinkFailuresAreTold()
    {
        LicenceService.PollDelay = _ => Task.CompletedTask;
        const string link = LicenceService.Scheme + "://activate/redeem?txn=txn_abc";
        var missing = new Responder(_ => Answer(HttpStatusCode.NotFound));
        Assert.Equal(Messages.nv(), await LicenceService.ResolveLinkAsync(link, Manager(), () => missing, null));
        var waiting = new Responder(_ => Answer(HttpStatusCode.Accepted));
        Assert.Equal(Messages.nV(), await LicenceService.ResolveLinkAsync(link, Manager(), () => waiting, null));
        Assert.Equal(31, waiting.Calls);
        var huge = new Responder(_ => Answer(HttpStatusCode.OK, new string('x', 5000)));
        Assert.Equal(Messages.bl(), await LicenceService.ResolveLinkAsync(link, Manager(), () => huge, null));
        Assert.Equal(Messages.bl(), await LicenceService.ResolveLinkAsync(LicenceService.Scheme + "://activate/other?txn=txn_abc", Manager(), () => missing, null));
        Assert.Equal(Messages.bl(), await LicenceService.ResolveLinkAsync(LicenceService.Scheme + "://activate/welcome?txn=TXN_ABC", Manager(), () => missing, null));
        var pro = Manager(new HeldKeyStore(LicenseKey.CreateKey(12, _seed, LicenseKey.Pro)));
        Assert.Equal(Messages.nY(), await LicenceService.ResolveLinkAsync(link, pro, () => missing, null));
        Assert.Equal(1, missing.Calls);
    }

    [Fact]
    public void SignedBatchRevokesASeatKeyOnceThePullEnds()
    {
        uint seatId = 0x12345678;
        string seat = LicenseKey.CreateKey(seatId, _seed, LicenseKey.Pro);
        var manager = Manager(new HeldKeyStore(seat));
        double? since = 2;
        manager.SecondsSincePull = () => since;
        Assert.True(manager.IsPro);
        long now = (long)(T0 - DateTime.UnixEpoch).TotalSeconds;
        Assert.True(manager.ApplySignedBatch(SignedIdBatch.Sign(_seed, now, new[] { seatId })));
        Assert.False(manager.ApplySignedBatch(SignedIdBatch.Sign(_seed, now - 3600, Array.Empty<uint>())));
        Assert.False(manager.ApplySignedBatch(SignedIdBatch.Sign(new byte[32], now, Array.Empty<uint>())));
        manager.Refresh();
        // While the camera is pulled the loss waits as pending.
        Assert.True(manager.IsPro);
        Assert.Equal(LicenseState2.Trial, manager.Pending?.Kind);
        since = 11;
        manager.RefreshIfDue();
        Assert.Equal(LicenseState2.Trial, manager.State.Kind);
        Assert.Equal(ActivationResult.Revoked, manager.Register(seat));
    }
}
