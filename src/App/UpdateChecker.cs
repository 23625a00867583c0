/*
 * Looks for a newer version in an update feed, keeps the latest result, and passes staging and
 * installing to an optional installer. CheckForUpdateAsync reads the feed text, parses it, stores
 * the result in _found, cleans stale files, stages an MSI when the feed names one, then raises
 * Changed. RunPeriodicCheckAsync repeats that check on an interval until cancelled, and
 * StartBackgroundCheck runs that loop on the thread pool. TryStartCheck runs one install at a
 * time, guarded by _clicking, which GetSnapshot also reads to report a busy state.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Licensing;
using Resources;

namespace App;

internal sealed class UpdateChecker
{
    private readonly string ownVersion;
    private readonly string? sourceOverride;
    private readonly Func<HttpMessageHandler>? handlerFactory;
    private readonly UpdateInstaller? installer;
    private readonly bool parseOption;

    /// <summary>
    /// Volatile because a background check writes it while other threads read it through Available
    /// and GetSnapshot.
    /// </summary>
    private volatile UpdateFeed.UpdateInfo? _found;
    private Action? _changed;
    /// <summary>
    /// Set to 1 while an install started by TryStartCheck runs and 0 otherwise, changed only
    /// through Interlocked and Volatile calls.
    /// </summary>
    private int _clicking;

    public UpdateChecker(string own, string? source = null, Func<HttpMessageHandler>? handler = null, UpdateInstaller? updateInstaller = null, bool option = false)
    {
        ownVersion = own;
        sourceOverride = source;
        handlerFactory = handler;
        installer = updateInstaller;
        parseOption = option;
    }

    public bool IsCurrentVersionReady(UpdateFeed.UpdateInfo update) => installer?.Ready?.Version == update.Version;

    /// <summary>
    /// Calls the installer's Install on every call, so this starts an install rather than only
    /// reading state; with no installer it gives Refused.
    /// </summary>
    public StartResult GetStatus() => installer?.Install() ?? StartResult.Refused;

    public UpdateFeed.UpdateInfo? Available => _found;

    public event Action? Changed
    {
        // One subscription hears both this class's check results and the installer's own events,
        // and remove must undo both.
        add { _changed += value; if (installer != null) { installer.Changed += value; } }
        remove { _changed -= value; if (installer != null) { installer.Changed -= value; } }
    }

    public UpdateInfo? GetSnapshot(bool flag)
    {
        UpdateFeed.UpdateInfo? update = _found;
        // Stays null until a check has found an update, and always null when there is no
        // installer.
        if (update == null || installer == null) { return null; }

        return UpdateInfo.Create(update.Version, installer.GetBlockReason() != null, installer.ReadyVersion == update.Version,
                   Volatile.Read(ref _clicking) == 1 || installer.Installing, installer.GetRefusalReason(update.Version), flag);
    }

    public bool TryStartCheck()
    {
        // The atomic swap from 0 to 1 lets only one caller through, and later calls get false
        // until InstallInBackground resets the flag.
        if (installer == null || Interlocked.CompareExchange(ref _clicking, 1, 0) != 0) { return false; }

        _ = Task.Run(InstallInBackground);
        return true;
    }

    public async Task<UpdateFeed.UpdateInfo?> CheckForUpdateAsync(CancellationToken token = default)
    {
        string? label = await FetchFeedAsync(token).ConfigureAwait(false);
        UpdateFeed.UpdateInfo? found = null;

        if (label != null)
        {
            found = UpdateFeed.ParseFeed(label, ownVersion, out string show, parseOption);
            ConsoleLogger.WriteTimestamped(Strings.Sk() + show);
        }

        // Written even when null, so a failed fetch or an empty feed clears an earlier result.
        _found = found;

        installer?.CleanUpStaleFiles();

        if (found?.Msi != null && installer != null)
        {
            await installer.StageAsync(found, token).ConfigureAwait(false);
        }

        // Raised only after staging has finished, so handlers see the staged state.
        _changed?.Invoke();

        return found;
    }

    private async Task<string?> FetchFeedAsync(CancellationToken token)
    {
        string source = sourceOverride ?? UpdateFeed.BuildPathSegment(ownVersion);

        try
        {
            // A source with either prefix is fetched with HttpClient, and any other source is
            // opened as a local file path.
            if (source.StartsWith(Strings.FO(), StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(Strings.GJ(), StringComparison.OrdinalIgnoreCase))
            {
                using HttpClient http = new HttpClient(handlerFactory?.Invoke() ?? LicenceService.CreateHttpHandler(), disposeHandler: true);
                http.Timeout = UpdateFeed.Timeout;
                http.DefaultRequestHeaders.UserAgent.ParseAdd(Strings.SL());

                using HttpResponseMessage response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                if (response.StatusCode != global::System.Net.HttpStatusCode.OK)
                {
                    ConsoleLogger.WriteTimestamped(Strings.Sl() + (int)response.StatusCode);
                    return null;
                }

                await using Stream s = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                return await ReadLimitedAsync(s, token).ConfigureAwait(false);
            }

            using Stream file = File.OpenRead(source);
            return await ReadLimitedAsync(file, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
        {
            ConsoleLogger.WriteTimestamped(Strings.SM() + ex.GetType().Name + Strings.bB());
            return null;
        }
    }

    private static async Task<string?> ReadLimitedAsync(Stream s, CancellationToken ct)
    {
        // One byte past the 16384 limit, so a full buffer proves the feed is too large without
        // reading the rest: a 20000-byte feed stops at 16385 and is rejected, and a 16384-byte
        // feed is read until ReadAsync returns 0.
        byte[] buffer = new byte[16385];
        int count = 0;
        while (count < buffer.Length)
        {
            int read = await s.ReadAsync(buffer.AsMemory(count), ct).ConfigureAwait(false);
            if (read <= 0) { break; }
            count += read;
        }

        if (count > 16384)
        {
            ConsoleLogger.WriteTimestamped(Strings.Sm());
            return null;
        }

        return global::System.Text.Encoding.UTF8.GetString(buffer, 0, count);
    }

    public async Task RunPeriodicCheckAsync(CancellationToken token, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= static (d, ct) => Task.Delay(d, ct);

        // Runs once before the loop as well as inside every check.
        installer?.CleanUpStaleFiles();

        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await CheckForUpdateAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
                {
                    ConsoleLogger.WriteTimestamped(Strings.SM() + ex.GetType().Name + Strings.bB());
                }

                // A cancelled delay throws OperationCanceledException, which the outer catch
                // swallows to end the loop quietly.
                await delay(UpdateFeed.Every, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public CancellationTokenSource StartBackgroundCheck()
    {
        CancellationTokenSource cts = new CancellationTokenSource();
        // The returned source is the only way to stop this loop, and the caller owns cancelling
        // and disposing it.
        _ = Task.Run(() => RunPeriodicCheckAsync(cts.Token));
        return cts;
    }

    private void InstallInBackground()
    {
        StartResult result = StartResult.Failed;
        try
        {
            result = GetStatus();
        }
        catch (Exception)
        {
            // A throwing install stays Failed; it is logged and told to subscribers below.
        }
        finally
        {
            // Reset in finally so that even after a throw the next TryStartCheck can proceed.
            Volatile.Write(ref _clicking, 0);
        }

        ConsoleLogger.WriteTimestamped($"{Strings.bP()}{result}{Strings.bp()}");
        // Raised after the flag reset, so a snapshot taken in a handler no longer shows the click
        // as busy.
        _changed?.Invoke();
    }
}
