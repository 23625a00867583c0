/*
 * Serves as an in-memory HTTP transport for exercising the scene library. SendAsync first records
 * each request's path and its Authorization, X-VCB-Build and If-None-Match headers. It then routes
 * by path to the company manifest, company packages, the catalog or catalog packages, and answers
 * 404 for anything else. Responses come from the public fields, which a caller sets before a sync
 * and may change between syncs. The static helpers build what is served: zip packages with a
 * scene.json, scene entries whose hash and size match those bytes, and manifests signed with the
 * fixed Seed so that PublicKey verifies them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Messages = Licensing.Resources.Messages;

namespace Licensing
{
    /// In-process fake transport: serves /company and /catalog per instance config and
    /// records every request (including If-None-Match) for assertion.
    internal sealed class FakeCatalogHandler : HttpMessageHandler
    {
        /// <summary>
        /// SendAsync appends to this before any routing, so requests that end in 404 or 304 are
        /// recorded too; only the Offline exception skips recording.
        /// </summary>
        public readonly List<RecordedRequest> Requests = new List<RecordedRequest>();

        /// When set, every request fails as if there were no network.
        public bool Offline;

        /// Raw body served for the company manifest GET.
        public string CompanyBody;
        /// 200 unless set (403 simulates account removal).
        public int CompanyStatus = 200;
        /// Package bytes served for company downloads, keyed by scene id and file name.
        public readonly Dictionary<string, byte[]> CompanyZips = new Dictionary<string, byte[]>();

        /// Raw body served at /catalog.
        public string CatalogBody;
        /// <summary>
        /// Any value other than 200 makes /catalog answer with that status and an empty body, and
        /// this is checked before the ETag comparison.
        /// </summary>
        public int CatalogStatus = 200;
        /// <summary>
        /// Sent as the ETag header on a 200 from /catalog; a request whose first If-None-Match
        /// value equals it exactly, quotes included, gets 304 instead.
        /// </summary>
        public string CatalogEtag = "\"c1\"";
        /// Package bytes served for catalog downloads, keyed by scene id and file name.
        public readonly Dictionary<string, byte[]> CatalogZips = new Dictionary<string, byte[]>();
        /// When set, catalog package downloads are returned without a Content-Length (streaming).
        public bool CatalogNoLength;

        /// The public key belonging to Seed.
        public static byte[] PublicKey { get => LicenseKey.DerivePublicKey(Seed); }
        /// <summary>
        /// A fixed 32-byte seed, so PublicKey and every signature made here come out the same on
        /// each run.
        /// </summary>
        public static readonly byte[] Seed = Enumerable.Repeat((byte)7, 32).ToArray();

        /// <summary>
        /// A header field is null when the request lacked that header; for a repeated header only
        /// the first value is kept.
        /// </summary>
        public sealed record RecordedRequest(string Path, string Auth, string Build, string IfNoneMatch);

        /// <summary>
        /// Every branch returns an already completed task, and the cancellation token is never
        /// consulted.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // HttpRequestException is the exception HttpClient raises for network failures, so
            // callers take their normal offline handling path.
            if (Offline) throw new HttpRequestException("offline");
            string p = request.RequestUri.AbsolutePath;
            Requests.Add(new RecordedRequest(p, request.Headers.Authorization?.ToString(),
                request.Headers.TryGetValues("X-VCB-Build", out var b) ? b.First() : null,
                request.Headers.TryGetValues("If-None-Match", out var n) ? n.First() : null));
            // These are the path segments with the leading and trailing slashes removed; the
            // package routes below match on segment count and fixed segment values.
            string[] seg = p.Trim('/').Split('/');
            // The body is served only when CompanyStatus is 200; any other value returns that code
            // with an empty body.
            if (p == "/company")
                return Task.FromResult(CompanyStatus == 200
                    ? CreateResponse(200, Encoding.UTF8.GetBytes(CompanyBody ?? ""))
                    : CreateResponse(CompanyStatus));
            // Company package route with five segments: seg[3] is the scene id and seg[4] the file
            // name. The lookup key drops ".zip", so "12/lobby.zip" looks up "12/package/lobby". A
            // non-200 CompanyStatus blocks these downloads along with the manifest.
            if (seg is { Length: 5 } && seg[0] == Messages.iF() && seg[1] == Messages.ke() && seg[2] == "scenes" && seg[4].EndsWith(".zip"))
                return Task.FromResult(CompanyStatus != 200
                    ? CreateResponse(CompanyStatus)
                    : CompanyZips.TryGetValue(seg[3] + "/package/" + seg[4][..^4], out byte[] zb)
                        ? CreateResponse(200, zb)
                        : CreateResponse(404));
            if (p == "/catalog")
            {
                // The status is checked before the ETag, so an error status wins over a
                // conditional request.
                if (CatalogStatus != 200) return Task.FromResult(CreateResponse(CatalogStatus));
                // This is an exact string comparison, so a weak tag such as W/"c1" or a list of
                // tags does not match and gets a full 200.
                if (request.Headers.TryGetValues("If-None-Match", out var inm) && inm.First() == CatalogEtag)
                    return Task.FromResult(CreateResponse(304));
                var r = CreateResponse(200, Encoding.UTF8.GetBytes(CatalogBody ?? ""));
                r.Headers.TryAddWithoutValidation("ETag", CatalogEtag);
                return Task.FromResult(r);
            }
            // Catalog package route with four segments: seg[2] is the scene id and seg[3] the file
            // name, keyed the same way as company packages. No status field gates this route.
            if (seg is { Length: 4 } && seg[0] == Messages.iF() && seg[1] == "scenes" && seg[3].EndsWith(".zip"))
            {
                if (!CatalogZips.TryGetValue(seg[2] + "/package/" + seg[3][..^4], out byte[] zip))
                    return Task.FromResult(CreateResponse(404));
                var r = CreateResponse(200, zip);
                // Replaces the content with a non-seekable stream, so StreamContent cannot compute
                // a length, no Content-Length is sent, and the client must read until the end of
                // the stream.
                if (CatalogNoLength) r.Content = new StreamContent(new ForwardOnlyStream(new MemoryStream(zip)));
                return Task.FromResult(r);
            }
            return Task.FromResult(CreateResponse(404));
        }

        /// <summary>
        /// With no sceneId the scene.json text comes whole from resources; otherwise the id is
        /// spliced between two resource fragments.
        /// </summary>
        public static byte[] BuildSceneZip(string sceneId = null, params (string, string)[] extra)
            => CreateZip(sceneId is null ? Messages.kH() : Messages.kG() + sceneId + Messages.kg(), extra);

        /// <summary>
        /// Like BuildSceneZip, except the scene.json text also embeds the version as decimal text.
        /// </summary>
        public static byte[] BuildVersionedZip(string sceneId, long version, params (string, string)[] extra)
            => CreateZip(Messages.kG() + sceneId + Messages.kh() + version.ToString() + Messages.EP(), extra);

        /// <summary>
        /// Entries are written in a fixed order: two fixed entries, then scene.json, then each
        /// (name, text) pair from extra in order, all UTF-8 encoded.
        /// </summary>
        static byte[] CreateZip(string sceneJson, (string, string)[] extra)
        {
            using var ms = new MemoryStream();
            ZipState zip;
            // leaveOpen is true and the archive is disposed before ToArray, because ZipArchive
            // writes its central directory only on dispose; reading ms any earlier would give an
            // incomplete zip.
            using (zip.Archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                AddEntry(Messages.GD(), Encoding.UTF8.GetBytes(Messages.kI()), ref zip);
                AddEntry(Messages.Id(), new byte[] { 137, 80, 78, 71, 1, 2, 3 }, ref zip);
                AddEntry("scene.json", Encoding.UTF8.GetBytes(sceneJson), ref zip);
                foreach (var (name, text) in extra) AddEntry(name, Encoding.UTF8.GetBytes(text), ref zip);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// A read-only wrapper that reports CanSeek as false and throws on Length and Position,
        /// which hides the inner stream's size from HttpClient.
        /// </summary>
        sealed class ForwardOnlyStream : Stream
        {
            System.IO.Stream _inner;
            public ForwardOnlyStream(System.IO.Stream s) => _inner = s;
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        /// <summary>
        /// A null body becomes an empty array, so every response has non-null Content; the int is
        /// cast straight to HttpStatusCode, so 304 or 403 pass through unchanged.
        /// </summary>
        internal static HttpResponseMessage CreateResponse(int status, byte[] body = null)
            => new HttpResponseMessage((HttpStatusCode)status) { Content = new ByteArrayContent(body ?? System.Array.Empty<byte>()) };

        struct ZipState { public ZipArchive Archive; }
        static void AddEntry(string name, byte[] data, ref ZipState zip)
        {
            // Disposing the entry stream finishes the entry; in Create mode ZipArchive allows only
            // one entry stream open at a time, so each stream must close before the next
            // CreateEntry.
            using var s = zip.Archive.CreateEntry(name).Open();
            s.Write(data);
        }

        /// <summary>
        /// The hash and size come from the exact package bytes, so they match what the zip
        /// dictionaries serve.
        /// </summary>
        public static Dictionary<string, object> BuildSceneEntry(object id, long version, byte[] package, string name = "Scene", bool code = true, string tip = null, int minApp = 1)
        {
            // The hash is lowercase hex of SHA-256 over package. Size and minApp are stored as
            // long, and a null tip is kept as an explicit null value rather than left out.
            return new Dictionary<string, object>
            {
                ["code"] = code, ["id"] = id, ["version"] = version, ["name"] = name,
                ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package)).ToLowerInvariant(),
                ["size"] = (long)package.Length,
                ["lighting_tip"] = tip, ["min_app"] = (long)minApp,
            };
        }
        /// <summary>
        /// Wraps the scenes in a company manifest with v, issued, org, code and scenes, then signs
        /// it with Seed under the company kind read from resources.
        /// </summary>
        public static string SignCompanyManifest(long issued, string org, bool code, params Dictionary<string, object>[] scenes)
            => CatalogCodec.SignCatalog(Messages.Gb(), Seed, new Dictionary<string, object>
            {
                ["v"] = 1L, ["issued"] = issued, ["org"] = org, ["code"] = code, ["scenes"] = scenes.ToList<object>(),
            });
        /// <summary>
        /// Same as SignCompanyManifest, but it uses the catalog kind and has no org or code fields.
        /// </summary>
        public static string SignCatalogManifest(long issued, params Dictionary<string, object>[] scenes)
            => CatalogCodec.SignCatalog(Messages.fu(), Seed, new Dictionary<string, object> { ["v"] = 1L, ["issued"] = issued, ["scenes"] = scenes.ToList<object>() });
    }
}
