using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

using Resources;

namespace App;

/// <summary>
/// Downloads a newer build in the background and installs it on request.
///
/// A downloaded MSI is accepted only when its size and SHA-256 match the feed entry, its
/// Authenticode signature is trusted, its signer's thumbprint is one of the known ones, and its
/// upgrade code and version match what is expected. The accepted file is kept open so it cannot
/// change before it is handed to the Windows Installer.
/// </summary>
internal sealed class UpdateInstaller {
    internal const string UpgradeCode = "{2BBEC37E-D4C8-4877-96EF-0AD792A33530}";
    /// <summary>
    /// These are trust levels for a trusted signature whose revocation could not be checked.
    /// IsSuccessCode accepts both.
    /// </summary>
    private const int RevocationNotChecked = -2146885614;
    private const int RevocationOffline = -2146885613;

    /// <summary>How long a refused digest is remembered before the same digest may be fetched again.</summary>
    internal static readonly TimeSpan RefusalLife = TimeSpan.FromDays(7);

    private string _installRoot;
    private string _currentVersion;
    private readonly InstallerOptions _options;
    /// <summary>
    /// This lock guards _ready, _installing and _page.
    /// </summary>
    private readonly object _gate;
    private StagedUpdate _ready;
    private bool _installing;
    /// <summary>
    /// This holds the version and notice kind recorded by the last StageAsync, or null.
    /// </summary>
    private (string version, string kind)? _page;

    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returnLength);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    /// <summary>
    /// A null options object means every check uses the real machine and network.
    /// </summary>
    public UpdateInstaller(string installRoot, string currentVersion, InstallerOptions options = null) {
        _installRoot = installRoot;
        _currentVersion = currentVersion;
        _options = options ?? new InstallerOptions();
        _gate = new object();
    }

    /// <summary>Raised on a thread of the updater's own when an install has ended. Callers marshal to their UI themselves.</summary>
    public event Action Changed;

    public string UpdatesDir => Path.Combine(_installRoot, Strings.bT());
    private string RefusedPath => Path.Combine(UpdatesDir, Strings.bl());

    private bool Test => UpdateFeed.IsDisabled(_options.Test);
    /// <summary>The verified build waiting to be installed, or null if there is none or installing is currently blocked.</summary>
    public StagedUpdate Ready { get { lock (_gate) return GetBlockReason() == null ? _ready : null; } }
    /// <summary>The version of the verified build, whether or not installing is currently blocked.</summary>
    public string ReadyVersion { get { lock (_gate) return _ready?.Version; } }
    /// <summary>True from the moment <see cref="Install"/> starts its process until that process ends.</summary>
    public bool Installing { get { lock (_gate) return _installing; } }

    /// <summary>The notice recorded by the last check for <paramref name="version"/>, or null if none is due.</summary>
    public string GetRefusalReason(string version) { lock (_gate) return _page is { } p && p.version == version ? p.kind : null; }

    /// <summary>Why an install cannot be offered, or null if it can: the installer is off by policy, or this process cannot elevate.</summary>
    public string GetBlockReason() {
        // Option delegates replace the machine checks for tests.
        if (_options.PolicyOff?.Invoke() ?? WindowsInstallerPolicyOff()) {
            return Strings.bt();
        }
        if (!(_options.CanElevate?.Invoke() ?? ProcessCanElevate())) {
            return Strings.bU();
        }
        return null;
    }

    /// <summary>Reads the machine's installer policy value. Anything that cannot be read counts as not off.</summary>
    private static bool WindowsInstallerPolicyOff() {
        try {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey policy = root.OpenSubKey(Strings.bu());
            // Only an integer value of exactly 0 gives true. A missing key, a missing value,
            // another type or another number gives false.
            return policy?.GetValue(Strings.bT()) is int v && v == 0;
        } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) {
            return false;
        }
    }

    /// <summary>Can this process get an elevated token for an install to run under? A full or limited (split) token, or membership of the administrators role, answers yes; a token that cannot be asked about also answers yes.</summary>
    private static bool ProcessCanElevate() {
        const int TokenElevationType = 18, TokenElevationTypeFull = 2, TokenElevationTypeLimited = 3;
        try {
            using var id = WindowsIdentity.GetCurrent();
            // Failing to query the token counts as able to elevate.
            if (!GetTokenInformation(id.Token, TokenElevationType, out int kind, sizeof(int), out _))
                return true;
            // A default token still answers yes when the user is in the administrators role.
            return kind is TokenElevationTypeFull or TokenElevationTypeLimited || new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        } catch (Exception) {
            return true;
        }
    }

    /// <summary>Removes half-finished downloads and builds that are not newer than the running version from the updates folder. Called at start-up.</summary>
    public void CleanUpStaleFiles() {
        try {
            // Files only, one level.
            if (!Directory.Exists(UpdatesDir))
                return;
            foreach (string path in Directory.GetFiles(UpdatesDir)) {
                string name = Path.GetFileName(path);
                // Anything with the in-progress suffix is deleted. A finished build is deleted
                // only when it is not newer than the running version, so a newer one survives a
                // restart and StageAsync can reuse it.
                if (!name.EndsWith(Strings.bG(), StringComparison.OrdinalIgnoreCase) && !name.EndsWith(Strings.bV(), StringComparison.OrdinalIgnoreCase))
                    continue;
                string stem = name[..name.LastIndexOf(Strings.bG(), StringComparison.OrdinalIgnoreCase)];
                if (name.EndsWith(Strings.bv(), StringComparison.OrdinalIgnoreCase) || !UpdateFeed.IsNewerVersion(stem, _currentVersion)) {
                    try {
                        File.Delete(path);
                        ConsoleLogger.WriteTimestamped(Strings.bW() + name);
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
            }
        } catch (Exception ex) {
            ConsoleLogger.WriteTimestamped(Strings.bw() + ex.GetType().Name + Strings.bB());
        }
    }

    /// <summary>Fetches and verifies the build described by <paramref name="update"/>; true if it is verified and ready to install. A digest that was refused is not fetched again until the refusal expires or the feed publishes a different digest.</summary>
    public async Task<bool> StageAsync(UpdateFeed.UpdateInfo update, CancellationToken ct = default) {
        // This returns before the try, so the previous notice is left unchanged.
        if (update.Msi == null || update.Sha256 == null) {
            return false;
        }
        string part = null, page = null;
        try {
            if (GetBlockReason() is { } off) {
                ConsoleLogger.WriteTimestamped(Strings.SQ() + off);
                return false;
            }
            // Reading Ready takes the lock and checks the block reason again. A matching staged
            // build is not fetched twice.
            if (Ready?.Version == update.Version) {
                return true;
            }
            Directory.CreateDirectory(UpdatesDir);

            // A digest that was already refused does not come back until the feed publishes a different one.
            string refusedHash = ReadRefusedHash();
            if (refusedHash == update.Sha256) {
                page = Strings.bl();
                ConsoleLogger.WriteTimestamped(Strings.Sq());
                return false;
            }
            if (refusedHash != null) {
                // A live refusal for a different digest is dropped, because the feed has moved on.
                TryDelete(RefusedPath);
            }
            string msiTemp = Path.Combine(UpdatesDir, update.Version + Strings.bG());
            part = msiTemp + Strings.bv();

            // An earlier session's download is used when it still checks out; one that does not is deleted.
            StagedUpdate kept = null;
            if (File.Exists(msiTemp)) {
                // A leftover file that fails is only deleted, never recorded as a refusal. Only a
                // fresh download that fails counts against the digest.
                kept = VerifyFile(msiTemp, update, reverify: false);
                if (kept == null) {
                    try { File.Delete(msiTemp); } catch (IOException) { }
                }
            }
            if (kept == null) {
                // This is asked only when a download is needed. A leftover file that still
                // verifies is staged even on a metered connection.
                if (_options.Metered?.Invoke() ?? ConnectionKnownMetered()) {
                    page = Strings.bL();
                    ConsoleLogger.WriteTimestamped(Strings.SR());
                    return false;
                }
                if (!await DownloadAsync(update, part, ct).ConfigureAwait(false)) {
                    TryDelete(part);
                    return false;
                }
                // The file only takes the final name once every announced byte has arrived.
                File.Move(part, msiTemp, overwrite: true);
                kept = VerifyFile(msiTemp, update, reverify: true);
                if (kept == null) {
                    TryDelete(msiTemp);
                    // Size mismatches and I/O errors record no refusal. The notice is set only
                    // when this failure actually wrote one.
                    if (ReadRefusedHash() == update.Sha256)
                        page = Strings.bl();
                    return false;
                }
            }
            // A build that verifies clears any refusal.
            TryDelete(RefusedPath);

            lock (_gate) {
                // While Install uses the held build it keeps its file; the new one waits for a
                // later check, which finds it already downloaded.
                if (_installing) {
                    kept.Hold.Dispose();
                    return false;
                }
                // The previous build's hold is released so its file can be deleted by the sweep
                // below. Swapping under the lock means readers see either the old build or the new
                // one.
                _ready?.Hold.Dispose();
                _ready = kept;
            }

            // Everything but the build just confirmed goes.
            foreach (string f in Directory.GetFiles(UpdatesDir, Strings.Sr())) {
                if (!string.Equals(Path.GetFileName(f), update.Version + Strings.bG(), StringComparison.OrdinalIgnoreCase))
                    TryDelete(f);
            }
            ConsoleLogger.WriteTimestamped(Strings.SS() + update.Version + Strings.Ss());
            return true;
        } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
            if (part != null) {
                TryDelete(part);
            }
            ConsoleLogger.WriteTimestamped(Strings.ST() + ex.GetType().Name + Strings.bB());
            return false;
        } catch (OperationCanceledException) {
            // A cancelled check neither downloaded nor refused anything; the next one does.
            if (part != null) {
                TryDelete(part);
            }
            throw;
        } finally {
            // This runs on every exit after the early null check, so each check replaces the
            // previous notice. A check that records nothing clears it, and the notice is keyed to
            // this version only.
            lock (_gate)
                _page = page is { } kind ? (update.Version, kind) : null;
        }
    }

    /// <summary>The digest recorded by the last refusal, or null if there is none or it has expired.</summary>
    private string ReadRefusedHash() {
        try {
            if (!File.Exists(RefusedPath)) {
                return null;
            }
            string[] lines = File.ReadAllText(RefusedPath).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only a two-line file of digest and round-trip time that is still younger than
            // RefusalLife is in force. For example, a refusal at 6 days 23 hours still holds, but
            // one at exactly 7 days has expired. A time in the future gives a negative age, so it
            // counts as in force. Any other content deletes the file.
            if (lines.Length == 2 && DateTime.TryParse(lines[1], null, DateTimeStyles.RoundtripKind, out DateTime refusedAt) && DateTime.UtcNow - refusedAt.ToUniversalTime() < RefusalLife) {
                return lines[0];
            }
            TryDelete(RefusedPath);
            return null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>Records that the digest of <paramref name="update"/> was refused, with the time of the refusal.</summary>
    private void RecordRefusal(UpdateFeed.UpdateInfo update) {
        try {
            Directory.CreateDirectory(UpdatesDir);
            File.WriteAllText(RefusedPath, update.Sha256 + Strings.p() + DateTime.UtcNow.ToString(Strings.bX()));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>Writes the MSI to <paramref name="part"/>; true when exactly the announced number of bytes arrived. A source that is not a web address is only copied in a test run.</summary>
    private async Task<bool> DownloadAsync(UpdateFeed.UpdateInfo update, string part, CancellationToken ct) {
        // Sources are matched by ordinal prefix.
        if (!update.Msi.StartsWith(Strings.FO(), StringComparison.Ordinal)) {
            if (!Test) {
                ConsoleLogger.WriteTimestamped(Strings.SN());
                return false;
            }
            File.Copy(update.Msi, part, true);
            return true;
        }
        using var http = new HttpClient(_options.Handler?.Invoke() ?? Licensing.LicenceService.CreateHttpHandler(), true) {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Strings.SL());
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The client timeout is infinite, so this limit (30 minutes by default) bounds the whole
        // transfer, headers and body together.
        cts.CancelAfter(_options.DownloadLimit);
        using HttpResponseMessage response = await http.GetAsync(update.Msi, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) {
            ConsoleLogger.WriteTimestamped(Strings.Sn() + (int)response.StatusCode + Strings.SO());
            return false;
        }
        // A response without a Content-Length has a null length, which never equals the size, so
        // it is refused before any body is read.
        if (response.Content.Headers.ContentLength != update.Size) {
            ConsoleLogger.WriteTimestamped(Strings.So());
            return false;
        }
        await using Stream source = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        await using var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
        // This is the usual copy buffer size, which stays below the large object heap threshold.
        byte[] buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0) {
            total += n;
            // This stops as soon as more than the announced size arrives, so an oversized body is
            // never written in full.
            if (total > update.Size) {
                ConsoleLogger.WriteTimestamped(Strings.SP());
                return false;
            }
            await target.WriteAsync(buffer.AsMemory(0, n), cts.Token).ConfigureAwait(false);
        }
        if (total != update.Size) {
            ConsoleLogger.WriteTimestamped(Strings.Sp());
            return false;
        }
        return true;
    }

    /// <summary>The file at <paramref name="path"/> as a held reference when it is exactly the artifact the feed described: size, then hash, then signature and signer, then MSI properties. Opened sharing reads only, so nothing can change the file between the check and the install. A test run skips the signature checks.</summary>
    private StagedUpdate VerifyFile(string path, UpdateFeed.UpdateInfo update, bool reverify) {
        FileStream fs = null;
        try {
            // Sharing reads only keeps others from writing to or deleting the file while it is
            // held. The stream is handed to StagedUpdate, and every refusal path disposes it.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length != update.Size) {
                ConsoleLogger.WriteTimestamped(Strings.bx());
                fs.Dispose();
                return null;
            }
            if (!HashMatches(fs, update.Sha256)) {
                ConsoleLogger.WriteTimestamped(Strings.bY());
                if (reverify)
                    RecordRefusal(update);
                fs.Dispose();
                return null;
            }
            if (!Test) {
                int trust = (_options.Trust ?? GetTrustLevel)(path);
                if (!IsSuccessCode(trust)) {
                    ConsoleLogger.WriteTimestamped(Strings.by() + trust.ToString(Strings.bZ()) + Strings.bB());
                    if (reverify)
                        RecordRefusal(update);
                    fs.Dispose();
                    return null;
                }
                // Here trust is one of the two revocation codes that IsSuccessCode accepts.
                if (trust != 0) {
                    // Trusted, but revocation could not be checked: noted, not refused.
                    ConsoleLogger.WriteTimestamped(Strings.bz() + trust.ToString(Strings.bZ()) + Strings.CA());
                }
                // An unreadable own signature refuses without recording a refusal, because the
                // cause lies with this machine and not with the digest.
                if (OwnSignerThumbprint() == null) {
                    ConsoleLogger.WriteTimestamped(Strings.Ca());
                    fs.Dispose();
                    return null;
                }
                string thumb = (_options.Signer ?? ReadSignerThumbprint)(path);
                if (thumb == null || !(_options.Thumbprints ?? SceneHost.SignatureVerifier.Thumbprints).Contains(thumb, StringComparer.OrdinalIgnoreCase)) {
                    ConsoleLogger.WriteTimestamped(Strings.CB());
                    if (reverify)
                        RecordRefusal(update);
                    fs.Dispose();
                    return null;
                }
            }
            IReadOnlyDictionary<string, string> props = (_options.MsiProps ?? ReadMsiProperties)(path);
            // Both properties must be present. The version must equal the feed's version exactly,
            // compared ordinally.
            if (props == null || !props.TryGetValue(Strings.Cb(), out string upgradeCode) || !upgradeCode.Equals(Strings.CC(), StringComparison.OrdinalIgnoreCase)
                || !props.TryGetValue(Strings.Cc(), out string msiVersion) || msiVersion != update.Version) {
                ConsoleLogger.WriteTimestamped(Strings.CD());
                if (reverify)
                    RecordRefusal(update);
                fs.Dispose();
                return null;
            }
            return new StagedUpdate(update.Version, path, update.Sha256, update.Size, fs);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) {
            ConsoleLogger.WriteTimestamped(Strings.Cd() + ex.GetType().Name + Strings.bB());
            fs?.Dispose();
            return null;
        }
    }

    private static IReadOnlyDictionary<string, string> ReadMsiProperties(string path) =>
        App2.MsiNativeMethods.ReadProperties(path, new[] { Strings.Cb(), Strings.Cc() });

    private static bool HashMatches(FileStream fs, string sha256) {
        // The same stream is hashed once at verification and again at install, and hashing reads
        // to the end, so it must be rewound first.
        fs.Position = 0;
        string actual = Convert.ToHexString(SHA256.HashData(fs));
        return actual.Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="level"/> is a trusted signature, including the two outcomes where only the revocation check could not be made.</summary>
    public static bool IsSuccessCode(int level) => level == 0 || level == RevocationNotChecked || level == RevocationOffline;

    /// <summary>Authenticode trust level for a file: 0 when its signature is trusted, an error code otherwise.</summary>
    private static int GetTrustLevel(string path) => SceneHost.SignatureVerifier.VerifyFileTrust(path, 1u, 4096u);

    /// <summary>Who signed the file (leaf certificate thumbprint), or null if that cannot be read.</summary>
    private static string ReadSignerThumbprint(string path) {
        try {
            using var x509 = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return x509.Thumbprint;
        } catch (CryptographicException) {
            return null;
        }
    }

    /// <summary>The thumbprint of whoever signed the running binary.</summary>
    private string OwnSignerThumbprint() => (_options.OwnExe ?? Environment.ProcessPath) is { } p
        ? (_options.Signer ?? ReadSignerThumbprint)(p)
        : null;

    /// <summary>
    /// The final path of an open file, without its local-device prefix, or null if it cannot be read or is a network (UNC) path.
    /// </summary>
    private static string GetFinalPath(SafeFileHandle h) {
        var sb = new StringBuilder(1024);
        uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
        // A return value at or above the capacity is the size needed, not a path. Paths of 1024
        // characters or more give null, which refuses the install.
        if (n == 0 || n >= sb.Capacity)
            return null;
        string s = sb.ToString();
        if (s.StartsWith(Strings.CE(), StringComparison.Ordinal))
            return null;
        // The four characters removed are the local-device prefix.
        return s.StartsWith(Strings.Ce(), StringComparison.Ordinal)
            ? s[4..]
            : s;
    }

    /// <summary>
    /// The final path of the directory at <paramref name="path"/>, with junctions and symbolic links resolved, or null if it cannot be opened.
    /// </summary>
    private static string ResolveDirectory(string path) {
        const uint FileShareAll = (uint)(FileShare.Read | FileShare.Write | FileShare.Delete);
        const uint OpenExisting = 3;
        const uint BackupSemantics = 0x02000000;
        // Directories can only be opened with backup semantics. An access mask of zero asks for no
        // rights, and sharing everything blocks no one else.
        using var h = CreateFileW(path, 0, FileShareAll, 0, OpenExisting, BackupSemantics, 0);
        return h.IsInvalid ? null : GetFinalPath(h);
    }

    /// <summary>
    /// Starts the Windows Installer on the verified build, after hashing the held file once more and checking that it still lies in the updates folder.
    /// </summary>
    public StartResult Install() {
        StagedUpdate held;
        lock (_gate) {
            // The flag is set under the same lock, so two concurrent calls cannot both start an
            // installer.
            if (_ready == null || _installing) {
                return StartResult.Refused;
            }
            if (GetBlockReason() is { } off) {
                ConsoleLogger.WriteTimestamped(Strings.CF() + off);
                return StartResult.Refused;
            }
            held = _ready;
            _installing = true;
        }
        bool started = false;
        try {
            // Hashed again at the last moment it is trusted, from the copy held open since verification.
            if (!HashMatches(held.Hold, held.Sha256)) {
                ConsoleLogger.WriteTimestamped(Strings.Cf());
                Discard(held);
                return StartResult.Refused;
            }
            string exe = GetFinalPath(held.Hold.SafeFileHandle);
            string imagesDir = ResolveDirectory(_installRoot);
            // Both sides are final paths with links and junctions resolved, so a link inside the
            // install root cannot make an outside file look as if it were inside. The appended
            // separator stops a sibling folder whose name merely starts with the same text from
            // matching.
            if (exe == null || imagesDir == null || !exe.StartsWith(Path.Combine(imagesDir, Strings.bT()) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                ConsoleLogger.WriteTimestamped(Strings.CG());
                Discard(held);
                return StartResult.Refused;
            }
            var launch = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, Strings.Cg())) {
                UseShellExecute = false,
                Arguments = Strings.CH() + exe + Strings.Ch(),
            };
            // With UseShellExecute off, a declined elevation surfaces as the cancelled error
            // handled below.
            Process process = (_options.Launch ?? Process.Start)(launch);
            if (process != null) {
                started = true;
                // EnableRaisingEvents must be set for Exited to fire. Changed is raised from that
                // handler, off the caller's thread.
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => {
                    lock (_gate)
                        _installing = false;
                    process.Dispose();
                    Changed?.Invoke();
                };
                // The process can end before Exited is hooked up. This clears the flag for that
                // case, and Exited may still fire afterwards.
                if (process.HasExited)
                    lock (_gate) _installing = false;
            }
            ConsoleLogger.WriteTimestamped(Strings.CI() + held.Version);
            return StartResult.Started;
        } catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
            // ERROR_CANCELLED: the elevation prompt was declined; the file stays for a later attempt.
            ConsoleLogger.WriteTimestamped(Strings.Ci());
            return StartResult.Cancelled;
        } catch (Exception ex) {
            ConsoleLogger.WriteTimestamped(Strings.CJ() + ex.GetType().Name + Strings.bB());
            return StartResult.Failed;
        } finally {
            // This clears the flag on every path where no process started, including refusals,
            // cancellations and exceptions. A started process clears it in Exited instead.
            if (!started) {
                lock (_gate) _installing = false;
            }
        }
    }

    /// <summary>Gives up on a build that turned out to be unusable: clears it from the slot if it still holds it, releases the file and deletes it.</summary>
    private void Discard(StagedUpdate update) {
        lock (_gate) {
            // This is a reference comparison. A later StageAsync may already have put a different
            // build in the slot, and that one is left alone.
            if (_ready == update)
                _ready = null;
        }
        // The hold is released before deleting, because its share mode blocks deletion while it is
        // open.
        update.Hold.Dispose();
        TryDelete(update.Path);
    }

    /// <summary>
    /// True when the active connection has a fixed or variable cost, or is roaming. No connection, or no answer, counts as not metered.
    /// </summary>
    private static bool ConnectionKnownMetered() {
        try {
            var cost = global::Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile()?.GetConnectionCost();
            return cost != null && (
                cost.NetworkCostType is global::Windows.Networking.Connectivity.NetworkCostType.Fixed or global::Windows.Networking.Connectivity.NetworkCostType.Variable
                || cost.Roaming);
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Switches for the tests. Everything here defaults to the real machine and real network; none of it is a setting a user sees.
    /// </summary>
    public sealed class InstallerOptions {
        /// <summary>Whether the connection is metered. Null reads the active connection profile.</summary>
        public Func<bool> Metered;
        /// <summary>Where the HTTP handler for the download comes from: null for the ordinary handler.</summary>
        public Func<HttpMessageHandler> Handler;
        public TimeSpan DownloadLimit = TimeSpan.FromMinutes(30);
        /// <summary>Trust level for a file: 0 when its signature is trusted; the two "revocation could not be checked" codes are accepted too, anything else is refused. Null asks the platform.</summary>
        public Func<string, int> Trust;
        /// <summary>Thumbprint of a file's signer; null reads it from the signature.</summary>
        public Func<string, string> Signer;
        /// <summary>Thumbprints accepted as the vendor's own; null uses the built-in set.</summary>
        public string[] Thumbprints;
        /// <summary>Reads the properties of an MSI file; null reads them from the file itself.</summary>
        public Func<string, IReadOnlyDictionary<string, string>> MsiProps;
        /// <summary>True when installing is turned off by policy. Null reads the machine's policy value.</summary>
        public Func<bool> PolicyOff;
        /// <summary>True when this process can get an elevated token for the install. Null asks the platform.</summary>
        public Func<bool> CanElevate;
        /// <summary>The running executable's path, whose signer must be readable; null is <see cref="Environment.ProcessPath"/>.</summary>
        public string OwnExe;
        /// <summary>Starts the installer process; null is <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
        public Func<ProcessStartInfo, Process> Launch;
        /// <summary>Runs as though under the test runner: signature checks are skipped and local sources are copied. Never set by the product.</summary>
        public bool Test;
    }
}
