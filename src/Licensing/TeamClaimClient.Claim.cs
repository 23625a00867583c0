using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Licensing;

internal sealed partial class TeamClaimClient
{
    /// <summary>
    /// One claim attempt for the IT-deployed key: the device asks for a seat and activates the
    /// seat key it is given, or is flagged as having no seat. Returns the wait until the next
    /// attempt, or null when this machine has no deployed key.
    /// </summary>
    public async Task<TimeSpan?> ClaimAsync(CancellationToken ct)
    {
        if (_policy() is not { } policy)
        {
            return null;
        }

        var gate = ReadGate();
        var now = NowUnix();
        // The gate survives restarts, so a restart loop cannot claim more often than hourly.
        if (gate.Next > now)
        {
            Seat(gate.NoSeat);
            return TimeSpan.FromSeconds(gate.Next - now);
        }

        var request = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["key"] = policy.Key,
            ["device"] = GetOrCreateDeviceId(),
            ["name"] = Truncate(Ask()),
        });
        using var client = new HttpClient(_handler?.Invoke() ?? LicenceService.CreateHttpHandler(), true) { Timeout = TimeSpan.FromSeconds(30) };
        using var content = new StringContent(request, Encoding.UTF8, "application/json");
        bool? noSeat = null;
        try
        {
            using var resp = await client.PostAsync(((ReadsTestServer ? _testBase() : null) ?? BaseUrl) + Path, content, ct).ConfigureAwait(false);
            var body = await ReadBodyAsync(resp, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.OK && Message(body, "key") is { } seatKey)
            {
                _lic.Activate(seatKey, InsertMode.Extra);
                noSeat = false;
            }
            else if (resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Conflict)
            {
                // Every seat of the team is taken, or this device was removed from it.
                _lic.Log(Resources.Messages.TZ() + (Message(body, "message") ?? resp.StatusCode.ToString()) + Resources.Messages.bB());
                noSeat = true;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The server is unreachable or timed out: keep the seat flag and try again after the gate.
        }

        if (noSeat is { } flag)
        {
            Seat(flag);
        }
        WriteGate(new ClaimState(NowUnix() + (long)Gate.TotalSeconds, noSeat ?? gate.NoSeat));
        return Gate;
    }
}
