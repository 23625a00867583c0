/*
 * Lets one process own a named mutex, while another waits for a pipe to appear and sends to it
 * until a reply arrives or time runs out.
 */
namespace App;

internal static class SingleInstance
{
    public static string PrefixName(string name) => Resources.Strings.aE() + name;

    public static Mutex? TryAcquireMutex(string name)
    {
        var mutex = new Mutex(false, PrefixName(name), out bool createdNew);
        if (createdNew)
            return mutex;
        mutex.Dispose();
        return null;
    }

    public static string? WaitAndSend(Func<bool> pipeExists, Func<string?> send, int timeoutMs = 10000, int intervalMs = 100,
        Action<int>? sleep = null)
    {
        sleep ??= Thread.Sleep;
        int waited = 0;
        for (;;)
        {
            if (pipeExists())
            {
                string? reply = send();
                if (reply != null)
                    return reply;
            }
            // The timeout is checked after each attempt, so the defaults give at most 101 attempts
            // and timeoutMs 0 gives exactly one.
            if (waited >= timeoutMs)
                return null;
            sleep(intervalMs);
            waited += intervalMs;
        }
    }
}
