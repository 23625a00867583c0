using System.Text.Json.Nodes;
using Messages = Licensing.Resources.Messages;

namespace Licensing;

/// <summary>Recently shown pages, most recent first, capped at
/// <see cref="MaxRecent"/> entries. Entries are identified by their handle
/// reference.</summary>
internal sealed class RecentList
{
    public const int MaxRecent = 6;

    public IReadOnlyList<PageRecord> Recent => _recent;

    /// <summary>1 to 40 characters, ASCII letters, digits or dash.</summary>
    public static bool IsValidId(string s)
    {
        return s is { Length: > 0 and <= 40 } &&
            s.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-');
    }

    /// <summary>UTC timestamp followed by 3 random bytes in hex.</summary>
    public static string CreateId()
    {
        // The random suffix is 3 bytes, giving 6 lowercase hex characters.
        return DateTime.UtcNow.ToString(Messages.UlidFormat(), System.Globalization.CultureInfo.InvariantCulture) +
            Messages.IdSeparator() + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
    }

    public PageRecord? FindById(string id)
    {
        return _recent.FirstOrDefault(entry => entry.Id == id);
    }

    /// <summary>Adds the handle if absent (name cut to 80 characters), moves it
    /// to the front, and drops entries beyond the cap.</summary>
    public PageRecord TouchItem(string key, object handle)
    {
        // Handles are compared by reference. For an existing entry, key is ignored and its name
        // stays unchanged.
        var found = _recent.FirstOrDefault(entry => entry.Handle == handle) ??
            new PageRecord(CreateId(), key.Length > 80 ? key[..80] : key, handle);
        // Removing a newly created record is a no-op. The record is then moved to the front.
        _recent.Remove(found);
        _recent.Insert(0, found);
        if (_recent.Count > MaxRecent)
        {
            // Only one entry is added per call, so this drops at most the seventh.
            _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
        }

        return found;
    }

    public bool RemoveByHandle(object handle)
    {
        return _recent.RemoveAll(entry => entry.Handle == handle) > 0;
    }

    /// <summary>Deletes the folder if present; IO or access failures are
    /// logged, never thrown.</summary>
    public static void TryDeleteFolder(string spaceRoot, Action<string> log)
    {
        try
        {
            // A log line is written only when a folder was actually deleted. Other exception types
            // propagate.
            if (Directory.Exists(spaceRoot))
            {
                Directory.Delete(spaceRoot, true);
                log(Messages.WebClearAtClose());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log(Messages.WebClearFailed() + e.Message);
        }
    }

    private readonly List<PageRecord> _recent = new();
}

/// <summary>Overlay UI state: picker, shown item, corner, size and last error,
/// written to JSON together with the recent pages.</summary>
internal sealed class OverlayState
{
    public bool On;
    public bool Pick;
    public PageRecord? Item;
    public string? Error;

    public bool Showing => On && Item != null;

    public JsonObject ToJson(RecentList recent)
    {
        // On is not written. A missing Item is written as JSON null.
        return new JsonObject
        {
            [Messages.PickKey()] = Pick,
            [Messages.ItemKey()] = Item is null
                ? null
                : new JsonObject
                {
                    [Messages.IdKey()] = Item.Id,
                    [Messages.NameKey()] = Item.Name,
                },
            [Messages.CornerKey()] = Corner,
            [Messages.SizeKey()] = Size,
            [Messages.RecentKey()] = new JsonArray(recent.Recent.Select(static JsonNode (entry) => new JsonObject
            {
                [Messages.IdKey()] = entry.Id,
                [Messages.NameKey()] = entry.Name,
            }).ToArray()),
            [Messages.ErrorKey()] = Error,
        };
    }

    public string Corner = Messages.DefaultCorner();
    public string Size = Messages.DefaultSize();
}

/// <summary>Tunnel limits: maximum count and timeouts.</summary>
internal sealed record TunnelOptions
{
    public int MaxTunnels { get; init; } = 16;
    public TimeSpan Idle { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan Connect { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ConnectTotal { get; init; } = TimeSpan.FromSeconds(10);
}
