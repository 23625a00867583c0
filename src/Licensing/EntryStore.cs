/*
 * Keeps a list of timestamped key texts mirrored in two byte stores, plus an optional machine-wide
 * store that holds one key text. Every public operation starts with Sync. Sync parses both stores,
 * merges them and folds in the machine key. It also gives untimed entries a clock time and writes
 * back when anything was new. Mutating calls then edit the synced result and Save it to both
 * stores. A per-id map keeps the earliest time seen for each id that LicenseKey.ParseId returns,
 * so adding a key again never moves its time later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using SceneHost;
using Messages = Licensing.Resources.Messages;

namespace Licensing;

internal sealed class EntryStore
{
    private readonly IByteStore primary;
    private readonly IByteStore backup;
    /// <summary>
    /// Optional; when null, Sync acts as if no machine key exists.
    /// </summary>
    private readonly IByteStore? machine;
    /// <summary>
    /// Supplies the time given to entries that have none stored.
    /// </summary>
    private readonly Func<DateTime> clock;

    public EntryStore(IByteStore primary, IByteStore backup, IByteStore? machine, Func<DateTime> clock)
    {
        this.primary = primary;
        this.backup = backup;
        this.machine = machine;
        this.clock = clock;
    }

    // Compares keys ignoring case, whitespace and dashes.
    public static string NormalizeText(string text)
    {
        return new string(text.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
    }

    /// <summary>
    /// Null, empty or unparsable data gives an empty snapshot, because JsonDocument.Parse fails
    /// before anything is added. Text that does not start with a brace becomes one untimed key,
    /// which makes Sync save it again in the JSON layout.
    /// </summary>
    private static SyncSnapshot ParseSnapshot(byte[]? data)
    {
        var snapshot = new SyncSnapshot(new List<(string Text, DateTime? Seen)>(), new List<(string Text, DateTime? Seen)>(), new Dictionary<uint, DateTime>());
        if (data == null || data.Length == 0)
            return snapshot;

        var json = Encoding.UTF8.GetString(data).Trim();
        if (json.Length == 0)
            return snapshot;

        // A plain value from an older format holds a single key.
        if (json[0] != '{')
        {
            snapshot.Keys.Add((json, null));
            return snapshot;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // One item loop fills both the key list and the machine list, each read from its own
            // property name.
            foreach (var (name, list) in new[] { (Messages.mA(), snapshot.Keys), (Messages.ma(), snapshot.Machine) })
            {
                if (document.RootElement.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in array.EnumerateArray())
                    {
                        if (item.TryGetProperty(Messages.mB(), out var textElement))
                        {
                            var text = textElement.GetString();
                            if (!string.IsNullOrEmpty(text))
                            {
                                // Times are whole seconds since the Unix epoch. A missing or
                                // non-integer time leaves Seen null, and Sync later replaces it
                                // with the clock time.
                                DateTime? seen = item.TryGetProperty(Messages.Kw(), out var seenElement) && seenElement.TryGetInt64(out var seconds)
                                    ? DateTime.UnixEpoch.AddSeconds(seconds)
                                    : null;
                                list.Add((text, seen));
                            }
                        }
                    }
                }
            }

            // Duplicate ids are allowed here; RecordFirst keeps the earliest time for each.
            if (document.RootElement.TryGetProperty(Messages.mb(), out var firsts) && firsts.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in firsts.EnumerateArray())
                {
                    if (item.TryGetProperty(Messages.mC(), out var idElement) && idElement.TryGetUInt32(out var id) &&
                        item.TryGetProperty(Messages.Kw(), out var seenElement) && seenElement.TryGetInt64(out var seconds))
                    {
                        RecordFirst(snapshot.First, id, DateTime.UnixEpoch.AddSeconds(seconds));
                    }
                }
            }
        }
        catch (JsonException)
        {
        }
        return snapshot;
    }

    // Keeps the earliest time per id; returns whether the dictionary changed.
    private static bool RecordFirst(Dictionary<uint, DateTime> firsts, uint id, DateTime seen)
    {
        if (firsts.TryGetValue(id, out var existing) && existing <= seen)
            return false;
        firsts[id] = seen;
        return true;
    }

    /// <summary>
    /// Adds entries whose normalized text is absent. For a match, the earlier time wins, and a
    /// timed entry fills an untimed one. Example: into has (AB-CD, 100s) and from has (abcd, 50s);
    /// into then holds (AB-CD, 50s). If from has a null time, nothing changes.
    /// </summary>
    private static void Merge(List<(string Text, DateTime? Seen)> into, List<(string Text, DateTime? Seen)> from)
    {
        foreach (var entry in from)
        {
            var index = into.FindIndex(x => NormalizeText(x.Text) == NormalizeText(entry.Text));
            if (index < 0)
            {
                into.Add(entry);
            }
            else if (entry.Seen.HasValue)
            {
                var existing = into[index].Seen;
                if (existing.HasValue && !(entry.Seen.Value < existing.Value))
                    continue;
                into[index] = (into[index].Text, entry.Seen.Value);
            }
        }
    }

    /// <summary>
    /// Ids are sorted so the same map always gives the same bytes. The cast to long drops
    /// fractions, so a reload yields whole-second times.
    /// </summary>
    private static byte[] Serialize(IEnumerable<TimedText> stored, IEnumerable<TimedText> machineSeen, Dictionary<uint, DateTime> firsts)
    {
        var firstsJson = Messages.mc() + string.Join(Messages.Cu(), firsts
            .OrderBy(pair => pair.Key)
            .Select(pair => Messages.tX() + pair.Key.ToString() + Messages.tw() + ((long)(pair.Value - DateTime.UnixEpoch).TotalSeconds).ToString() + Messages.EP())) + Messages.mD();
        return Encoding.UTF8.GetBytes(Messages.md() + SerializeEntries(stored) + Messages.mE() + SerializeEntries(machineSeen) + Messages.me() + firstsJson + Messages.EP());
    }

    private SyncResult Sync()
    {
        // Primary is parsed first, so on a normalized match Merge keeps the primary's spelling of
        // the text.
        var snapshot = ParseSnapshot(primary.GetData());
        var other = ParseSnapshot(backup.GetData());
        Merge(snapshot.Keys, other.Keys);
        Merge(snapshot.Machine, other.Machine);
        foreach (var pair in other.First)
            RecordFirst(snapshot.First, pair.Key, pair.Value);

        var now = clock();
        // An untimed key, for example from the older plain format, forces a save so that its clock
        // time is stored.
        var dirty = snapshot.Keys.Any(k => !k.Seen.HasValue);

        // Takes the stored time or now and pulls it back to the id's earliest known time. It flags
        // a save only when the earliest-time map changes. Example: stored 200s and first 150s give
        // 150s with no change. With no first, the map gets 200s and the result is marked dirty.
        TimedText CreateEntry(string text, DateTime? seen)
        {
            var time = seen.GetValueOrDefault(now);
            var id = LicenseKey.ParseId(text);
            if (id.HasValue)
            {
                if (snapshot.First.TryGetValue(id.Value, out var first) && first < time)
                    time = first;
                if (RecordFirst(snapshot.First, id.Value, time))
                    dirty = true;
            }
            return new TimedText(text, time);
        }

        var stored = snapshot.Keys.Select(k => CreateEntry(k.Text, k.Seen)).ToList();
        var machineSeen = new List<TimedText>();
        var machineData = machine?.GetData();
        if (machineData != null)
        {
            var machineText = Encoding.UTF8.GetString(machineData).Trim();
            if (machineText.Length > 0)
            {
                var known = snapshot.Machine.FirstOrDefault(m => NormalizeText(m.Text) == NormalizeText(machineText));
                // A default tuple (Text null) means the machine key is new to the stores, so it
                // must be saved.
                if (known.Text == null)
                    dirty = true;
                var entry = CreateEntry(machineText, known.Seen);
                machineSeen.Add(entry);
                // The machine key also joins Stored unless an equal normalized text is already
                // there, so Stored covers both sources.
                if (!stored.Any(s => NormalizeText(s.Text) == NormalizeText(machineText)))
                    stored.Add(entry);
            }
        }

        var result = new SyncResult(stored, machineSeen, snapshot.First);
        if (dirty)
            Save(result);
        return result;
    }

    public List<TimedText> GetEntries()
    {
        return Sync().Stored;
    }

    private void Save(SyncResult result)
    {
        // Entries equal to a machine-seen record (same text and time) are written only in the
        // machine section. Both stores get identical bytes.
        var data = Serialize(result.Stored.Where(e => !result.MachineSeen.Contains(e)), result.MachineSeen, result.First);
        primary.SetData(data);
        backup.SetData(data);
    }

    /// <summary>
    /// Saves even when the key already exists. New text is trimmed and gets now, or an earlier
    /// first time recorded for its id.
    /// </summary>
    public void Add(string text)
    {
        var result = Sync();
        if (!result.Stored.Any(e => NormalizeText(e.Text) == NormalizeText(text)))
        {
            var seen = clock();
            var id = LicenseKey.ParseId(text);
            if (id.HasValue)
            {
                if (result.First.TryGetValue(id.Value, out var first) && first < seen)
                    seen = first;
                RecordFirst(result.First, id.Value, seen);
            }
            result.Stored.Add(new TimedText(text.Trim(), seen));
        }
        Save(result);
    }

    public List<TimedText> GetUnseenEntries()
    {
        var result = Sync();
        // Uses record equality, so an entry with the machine key's text but a different time still
        // counts as unseen.
        return result.Stored.Where(e => !result.MachineSeen.Contains(e)).ToList();
    }

    public bool Contains(string text)
    {
        return Sync().Stored.Any(e => NormalizeText(e.Text) == NormalizeText(text));
    }

    // Drops every entry not held machine-wide except the given one, which is added if missing.
    public void PurgeUnseen(string text)
    {
        var result = Sync();
        result.Stored.RemoveAll(e => !result.MachineSeen.Contains(e) && NormalizeText(e.Text) != NormalizeText(text));
        if (!result.Stored.Any(e => NormalizeText(e.Text) == NormalizeText(text)))
        {
            // The purge must be stored before Add, because Add calls Sync again and would
            // otherwise read back the removed entries.
            Save(result);
            Add(text);
            return;
        }
        Save(result);
    }

    public void ClearUnseen(string text)
    {
        var result = Sync();
        // Machine-held entries are kept; Sync would add them back from the machine store anyway.
        result.Stored.RemoveAll(e => NormalizeText(e.Text) == NormalizeText(text) && !result.MachineSeen.Contains(e));
        Save(result);
    }

    internal static string SerializeEntries(IEnumerable<TimedText> entries)
    {
        // Texts go through JsonSerializer.Serialize, so quotes and control characters in a key are
        // escaped.
        return Messages.mc() + string.Join(Messages.Cu(), entries.Select(e =>
            Messages.tW() + JsonSerializer.Serialize(e.Text) + Messages.tw() + ((long)(e.Seen - DateTime.UnixEpoch).TotalSeconds).ToString() + Messages.EP())) + Messages.mD();
    }

    /// <summary>
    /// Raw parsed form; times stay nullable until Sync resolves them.
    /// </summary>
    private sealed record SyncSnapshot(
        List<(string Text, DateTime? Seen)> Keys,
        List<(string Text, DateTime? Seen)> Machine,
        Dictionary<uint, DateTime> First);

    private sealed record SyncResult(
        List<TimedText> Stored,
        List<TimedText> MachineSeen,
        Dictionary<uint, DateTime> First);
}

/// <summary>
/// Value equality on Text and Seen is what the MachineSeen.Contains checks depend on.
/// </summary>
internal sealed record TimedText(string Text, DateTime Seen);
