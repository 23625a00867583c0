/*
 * Checks with the licence server whether the current licence has been revoked, and repeats that
 * check on a background loop. CheckAsync downloads a body of at most 1 MiB and hands its text to
 * LicenseManager.ImportRevocationList; a bad status, an oversized body or an exception gives false
 * plus a log entry. RunLoopAsync calls CheckAsync, then an optional after-fetch callback, checks
 * once more after a short pause on failure, and then sleeps for a day. Start launches that loop
 * and returns the token source that stops it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Licensing;

namespace SceneHost;

// Talks to the licence-server revocation list. The only questions it answers are "was my licence revoked?"
// and, run in a loop, "does anyone need to know?".
internal sealed class RevocationChecker
{
    // How often we ask.
    public static readonly TimeSpan Every = TimeSpan.FromHours(24);

    // After a failed check, ask again soon instead of waiting another day.
    public static readonly TimeSpan Retry = TimeSpan.FromMinutes(10);

    // Budget for one exchange with the licence server.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public const string Url = "https://licence.example/api/licence/revoked";

    private readonly LicenseManager licenses;

    private readonly Func<HttpMessageHandler>                 handlerFactory;
    private readonly Func<TimeSpan, CancellationToken, Task>  delayProvider;
    private readonly Func<CancellationToken, Task>            afterFetchCallback;

    /// <summary>
    /// Null arguments fall back to defaults: the handler to LicenceService.CreateHttpHandler and
    /// the delay to Task.Delay, while a null afterFetch just skips the callback.
    /// </summary>
    public RevocationChecker(LicenseManager licenses, Func<HttpMessageHandler> handler = null, Func<TimeSpan, CancellationToken, Task> delay = null, Func<CancellationToken, Task> afterFetch = null)
    {
              this.licenses = licenses;
              handlerFactory = handler;
              delayProvider = delay;
              afterFetchCallback = afterFetch;
    }

    // Does the licence server list this licence as revoked? The HTTP handler is construction-injected,
    // so a test can serve the response from memory.
    public async Task<bool> CheckAsync(CancellationToken token = default)
    {
        try
        {
            // A new client for each call, with disposeHandler set so that disposing the client in
            // the outer finally also releases the handler.
            var client = new HttpClient(handlerFactory?.Invoke() ?? LicenceService.CreateHttpHandler(), disposeHandler: true);

                client.Timeout = Timeout;

            try
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd(Resources.Strings.SL()); // HttpClient requires a UA

                using var response = await client.GetAsync(Resources.Strings.ty(), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

                // Any status other than 200, including other 2xx codes, is logged with its numeric
                // value and returns false.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                                                    licenses.Log($"{Resources.Strings.tZ()}{(int)response.StatusCode}");
                    return false;
                }

                Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);

                try
                {
                    // One byte over the 1 MiB limit lets an oversized body be detected without
                    // reading all of it, because the loop stops when the buffer is full or the
                    // stream ends.
                    byte[] buffer = new byte[1024 * 1024 + 1];
                    int total = 0;

                    for (int read; total < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(total), token).ConfigureAwait(false)) > 0; total += read) { }

                    // A 1,048,576-byte body passes, while a 2 MiB body stops reading at 1,048,577
                    // bytes and is rejected here.
                    if (total > 1024 * 1024)
                    {
                                        licenses.Log(Resources.Strings.tz());
                        return false;
                    }

                    // The outcome of the check is whatever ImportRevocationList reports for the
                    // decoded text.
                    return licenses.ImportRevocationList(Encoding.UTF8.GetString(buffer, 0, total));
                }
                finally
                {
                    await stream.DisposeAsync();
                }
            }
            finally
            {
                client.Dispose();
            }
        }
        catch (Exception ex)
        {
                          // Any exception, including cancellation and the client's timeout, is
                          // logged by type name only and becomes false, so this method does not
                          // throw.
                          licenses.Log(Resources.Strings.UA() + ex.GetType().Name + Resources.Strings.bB());
            return false;
        }
    }

    // Daily while there is a licence to check, on a timer that is its own. The token is the shutdown.
    public async Task RunLoopAsync(CancellationToken token)
    {
        var scheduler = new PauseScheduler();

            // Falls back to Task.Delay when no delay was injected.
            scheduler.pause = delayProvider ?? ((span, cancel) => Task.Delay(span, cancel));

        try
        {
            while (!token.IsCancellationRequested)
            {
                // Cancellation during a check comes back as false, not an exception, so the loop
                // ends at the next wait instead.
                bool succeeded = await CheckAsync(token).ConfigureAwait(false);

                if (afterFetchCallback != null)
                {
                    try
                    {
                        await afterFetchCallback(token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                                            // Callback failures are logged and swallowed so that
                                            // one failing callback does not stop the loop, but
                                            // cancellation still propagates and ends it.
                                            licenses.Log(Resources.Strings.Ua() + ex.GetType().Name);
                    }
                }

                if (!succeeded)
                {
                    await scheduler.WaitAsync(Retry, token).ConfigureAwait(false);

                    // The result of this second check is not used when choosing the next wait.
                    await CheckAsync(token).ConfigureAwait(false);
                }

                await scheduler.WaitAsync(Every, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    public CancellationTokenSource Start()
    {
        var source = new CancellationTokenSource();

        // The loop runs on the thread pool, and the returned source is the way to stop it.
        _ = Task.Run(() => RunLoopAsync(source.Token));

        return source;
    }

    private sealed class PauseScheduler
    {
        /// <summary>
        /// Set by RunLoopAsync before the first wait.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> pause;

        public async Task WaitAsync(TimeSpan span, CancellationToken token)
        {
            await pause(span, token).ConfigureAwait(false);

                           // Throws after the pause even if an injected delay ignored the token,
                           // so a cancelled loop still exits through RunLoopAsync's
                           // OperationCanceledException catch.
                           token.ThrowIfCancellationRequested();
        }
    }
}
