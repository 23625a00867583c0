using System.Net;
using System.Net.Sockets;
using System.Text;
using App;
using App2;
using Catalog;
using Licensing;
using SceneHost;
using Xunit;

namespace Program.Tests;

// Not run beside other classes: one test here flips the static ContentResolver.Withhold they read through.
[Collection("Main")]
public class HostTests
{
    [Fact]
    public void FrameLoopWritesNumberedFramesIntoTheCameraBuffer()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FrameSource.MapPath)!);
        File.WriteAllBytes(FrameSource.MapPath, new byte[FrameSource.MapBytes]);
        try
        {
            using (var source = FrameSource.Open(out string name, false, null))
            {
                Assert.NotNull(source);
                Assert.Equal(FrameSource.MapPath, name);
                source!.Lang = FrameSource.ParseLanguage("de-AT");
                var sink = new TestPattern();
                for (ulong i = 1; i <= 30; i++) { sink.Write(source.GetBuffer(), i); source.Present(); }
            }
            var bytes = File.ReadAllBytes(FrameSource.MapPath);
            Assert.Equal(FrameHeader.Magic, BitConverter.ToUInt32(bytes, 0));
            // The open and the lock state are frames too, then 30 pushed ones.
            Assert.Equal(31L, BitConverter.ToInt64(bytes, 32));
            Assert.Equal((uint)('d' | 'e' << 8), BitConverter.ToUInt32(bytes, 76));
            int bar = 30 * 8 % FrameHeader.Width;
            Assert.Equal(235, bytes[FrameHeader.HeaderBytes + bar]);
            Assert.Equal(128, bytes[FrameHeader.HeaderBytes + (bar + 100) % FrameHeader.Width]);
        }
        finally
        {
            File.Delete(FrameSource.MapPath);
        }
        Assert.Null(FrameSource.Open(out string silent, false, null));
        Assert.Equal(Resources.Strings.Empty(), silent);
    }

    [Fact]
    public void GfxGateReloadsUntilTheLimit()
    {
        long now = 0;
        var gate = new GfxGate(() => now);
        Assert.Equal(GfxGate.GfxDecision.None, gate.Decide(true));
        gate.Report("a", true, true);
        Assert.Equal(GfxGate.GfxDecision.None, gate.Decide(false));
        for (int i = 0; i < GfxGate.MaxReloads; i++)
        {
            gate.Report("a", true, true);
            Assert.Equal(GfxGate.GfxDecision.Reload, gate.Decide(true));
        }
        gate.Report("a", true, true);
        Assert.Equal(GfxGate.GfxDecision.Limit, gate.Decide(true));
        gate.Report("b", true, true);
        Assert.True(gate.Release("b"));
        Assert.False(gate.Release("b"));
        now += GfxGate.WindowMs + 1;
        gate.Report("a", true, true);
        Assert.Equal(GfxGate.GfxDecision.Reload, gate.Decide(true));
    }

    [Fact]
    public void ProgramCacheIsReplayedOnceALoadAndOnlyForInstalledVersions()
    {
        var path = Path.Combine(Path.GetTempPath(), "programs-" + Guid.NewGuid().ToString("N") + ".json");
        var cache = new ProgramCache(path);
        var spec = new ProgramSpec(true, null, new string[0], "void main(){gl_Position=vec4(0);}", "void main(){}");
        Assert.Equal(1, cache.AddEntries("forest", 3, new[] { spec }, 1000));
        Assert.Equal(1, cache.AddEntries("sea", 1, new[] { spec }, 1000));
        var session = new SceneSession(cache);
        var replay = session.BeginReplay(id => id == "forest" ? 3 : null);
        Assert.Equal("forest", Assert.Single(replay).Scene);
        Assert.Empty(session.BeginReplay(_ => 3));
        session.Start();
        Assert.Single(session.BeginReplay(id => id == "forest" ? 3 : null));
        File.Delete(path);
    }

    [Fact]
    public void SceneScriptRepliesAreRead()
    {
        Assert.True(SceneScripts.WasTaken("true"));
        Assert.False(SceneScripts.WasTaken("null"));
        Assert.Equal((1.5, -2d), SceneScripts.ReadOffset("[1.5,-2]"));
        Assert.Null(SceneScripts.ReadOffset("[1]"));
        Assert.Null(SceneScripts.ReadOffset("not json"));
        Assert.Equal(new[] { ("tree", 10L), ("hedge", 20L) }, SceneScripts.ReadStands("""[{"id":"tree","at":10},{"id":"bad"},{"id":"hedge","at":20}]"""));
        Assert.Equal(new[] { """{"x":1}""", "2" }, SceneScripts.ListItems("""[{"x":1},2]"""));
        // A trigger calls the page object the program checks for, with the effect's id, time and choice.
        string trigger = SceneScripts.Trigger("forest", 5L, true);
        Assert.Contains("const s = window.vibeScene;", trigger);
        Assert.Contains(".trigger(\"forest\",5,true)", trigger);
        Assert.DoesNotContain(".set(", trigger);
        // The readiness probe answers String(true), which a script run hands back as JSON text.
        Assert.True(SceneManifest.IsApiReady("\"true\""));
        Assert.False(SceneManifest.IsApiReady("\"false\""));
    }

    [Fact]
    public void ReloadMarkGoesIntoTheQueryBeforeTheFragment()
        => Assert.Equal("https://x/a?k=1&v=m&h=1250#top", CacheBuster.AppendCacheBuster("https://x/a?k=1&h=9#top", "m", 1250));

    [Fact]
    public void WithheldContentIsNotRead()
    {
        var file = Path.Combine(Path.GetTempPath(), "withheld-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "x");
        try
        {
            Assert.True(ContentResolver.Exists(file));
            ContentResolver.Withhold = true;
            Assert.False(ContentResolver.Exists(file));
            Assert.Null(ContentResolver.ReadText(file));
        }
        finally
        {
            ContentResolver.Withhold = false;
            File.Delete(file);
        }
    }

    // The verb the tunnel answers to, as the program's string table names it.
    static readonly string Verb = Licensing.Resources.Messages.ConnectVerb();

    static async Task<string> Ask(TunnelProxy proxy, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var s = client.GetStream();
        await s.WriteAsync(Encoding.ASCII.GetBytes(request));
        var buf = new byte[256];
        int n = await s.ReadAsync(buf);
        return Encoding.ASCII.GetString(buf, 0, n);
    }

    [Fact]
    public async Task TunnelCarriesAllowedConnectsAndRefusesTheRest()
    {
        // The target lives on this machine; the proxy is told a public address for it.
        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        _ = Task.Run(async () =>
        {
            using var c = await target.AcceptTcpClientAsync();
            var s = c.GetStream();
            var b = new byte[4];
            await s.ReadExactlyAsync(b);
            await s.WriteAsync(b.Reverse().ToArray());
        });
        var publicAddress = IPAddress.Parse("8.8.4.4");
        var resolved = new Dictionary<string, IPAddress[]> { ["cdn.example.com"] = new[] { publicAddress }, ["page.example.com"] = new[] { IPAddress.Parse("10.0.0.5") } };
        using var proxy = new TunnelProxy((h, _) => Task.FromResult(resolved[h]), h => h.EndsWith(".example.com"), null,
            async (ip, port, ct) => { var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)target.LocalEndpoint).Port, ct); return c; },
            _ => { });
        Assert.StartsWith("HTTP/1.1 403", await Ask(proxy, Verb + " cdn.example.com:443 HTTP/1.1\r\n\r\n"));
        proxy.SetPage(new Uri("https://news.example.com/"));
        Assert.StartsWith("HTTP/1.1 403", await Ask(proxy, Verb + " cdn.example.com:80 HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 403", await Ask(proxy, Verb + " other.org:443 HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 403", await Ask(proxy, Verb + " page.example.com:443 HTTP/1.1\r\n\r\n"));

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var s = client.GetStream();
        await s.WriteAsync(Encoding.ASCII.GetBytes(Verb + " cdn.example.com:443 HTTP/1.1\r\n\r\nabcd"));
        var seen = new StringBuilder();
        var buf = new byte[256];
        while (!seen.ToString().Contains("dcba"))
        {
            int n = await s.ReadAsync(buf);
            if (n == 0) break;
            seen.Append(Encoding.ASCII.GetString(buf, 0, n));
        }
        Assert.StartsWith("HTTP/1.1 200", seen.ToString());
        Assert.EndsWith("\r\n\r\ndcba", seen.ToString());
        Assert.True(proxy.Refused >= 4);
        target.Stop();
    }
}
