/*
 * Works out the current license state from stored signed keys, a signed revocation list and a
 * trial record, and publishes each change through Applied. Compute validates every stored entry
 * and drops revoked keys. For revocable keys that have not been observed recently, it caps the
 * edition, marks the state or pauses it; when no key yields an edition it falls back to trial
 * days. Refresh and RefreshIfDue compare the computed state with the applied one under _lock and
 * apply it at once, or hold it in _pending until SecondsSincePull reports idle. Register and
 * Activate validate a key and reject revoked ones, and Activate may park a key in _pendingKey
 * until ConfirmPendingKey or CancelPendingKey; both end with Refresh.
 */
namespace Licensing;

internal sealed class LicenseManager
{
    public event Action<LicenseState>? Applied;

    /// <summary>
    /// Idle() treats the user as idle once at least this many seconds have passed since the last
    /// pull; a deferred state is applied only then.
    /// </summary>
    public const double IdleSeconds = 10;

    /// <summary>
    /// The default returns null, which Idle() counts as idle, so nothing is deferred unless a
    /// caller supplies this.
    /// </summary>
    public Func<double?> SecondsSincePull { get; set; } = static () => null;

    public bool CompanyNoSeat
    {
        get => Volatile.Read(ref _noSeat) == 1;
        set
        {
            // Exchange returns the previous flag, so the event fires only when the stored value
            // really changes; repeated sets with the same value stay silent.
            if (Interlocked.Exchange(ref _noSeat, value ? 1 : 0) != (value ? 1 : 0))
                CompanyNoSeatChanged?.Invoke();
        }
    }

    public event Action? CompanyNoSeatChanged;

    private readonly SceneHost.TrustStateManager _trial;
    private readonly EntryStore _vault;
    private readonly SyncSnapshotStore _rev;
    private readonly TokenLedger _returns;
    private readonly Func<DateTime> _now;
    private readonly Func<byte[][]> _publicKeys;
    private readonly Action<string> _log;

    private readonly object _lock = new();
    private LicenseState _applied;
    private LicenseState? _pending;
    /// <summary>
    /// Environment.TickCount64 deadline, in milliseconds, for the next full Refresh in
    /// RefreshIfDue; 0 forces the next call to refresh.
    /// </summary>
    private long _nextRefreshTick;
    /// <summary>
    /// Holds 1 while an activation is in progress and 0 otherwise; only TryBeginActivation and
    /// EndActivation change it.
    /// </summary>
    private int _activating;
    private int _noSeat;

    /// <summary>
    /// Day windows used by Compute and ImportRevocationList: a stale seat key is capped at edition
    /// 1 after 14 days, a non-seat key is marked after 14 days and paused after 30, and a list
    /// older than 14 days is refused.
    /// </summary>
    public const int SeatStaleDays = 14;
    public const int MaxListAgeDays = 14;
    public const int SingleBuyerMarkDays = 14;
    public const int SingleBuyerPauseDays = 30;

    public LicenseManager(SceneHost.TrustStateManager trial, SceneHost.IByteStore keyRegistry, SceneHost.IByteStore keyFile,
        Func<DateTime>? now = null, Func<byte[][]>? publicKeys = null,
        Action<string>? log = null,
        SceneHost.IByteStore? beaconFile = null,
        SceneHost.IByteStore? revocationsRegistry = null, SceneHost.IByteStore? revocationsFile = null,
        SceneHost.IByteStore? returnsRegistry = null, SceneHost.IByteStore? returnsFile = null)
    {
        _trial = trial;
        _now = now ?? (static () => DateTime.UtcNow);
        _vault = new EntryStore(keyRegistry, keyFile, beaconFile, _now);
        // When no stores are supplied, the ledger and the revocation store fall back to fresh
        // MemoryStore instances.
        _returns = new TokenLedger(returnsRegistry ?? new SceneHost.MemoryStore(), returnsFile ?? new SceneHost.MemoryStore(), _now,
            Resources.Messages.mQ());
        _rev = new SyncSnapshotStore(revocationsRegistry ?? new SceneHost.MemoryStore(), revocationsFile ?? new SceneHost.MemoryStore());
        _publicKeys = publicKeys ?? (static () => AppConfig.LoadKeyBlobs().ToArray());
        _log = log ?? (static _ => { });
        // Computing here means State always has a value; when no key applies, this also records
        // trial use.
        _applied = Compute();
    }

    public static LicenseManager Create(SceneHost.StoreLocations e, Func<DateTime> now, Action<string> log)
    {
        var keyReg = e.FallbackStores();
        var revReg = e.BackupStores();
        var retReg = e.LegacyStores();
        var service = new LicenseManager(new(e.AllStores()), keyReg.Item1, keyReg.Item2, now, log: log, beaconFile: e.MachineKeyStore(),
            revocationsRegistry: revReg.Item1, revocationsFile: revReg.Item2,
            returnsRegistry: retReg.Item1, returnsFile: retReg.Item2);
        service.PruneRedundantKey();
        return service;
    }

    public LicenseState State { get { lock (_lock) return _applied; } }
    public LicenseState? Pending { get { lock (_lock) return _pending; } }
    public bool IsLicensed => State.Kind == LicenseState2.Licensed;
    public bool IsPro => State.IsPro;
    public bool ProUnlocked => State.ProUnlocked;

    private LicenseState Compute()
    {
        // Entries that fail validation yield a null Key and are silently skipped.
        var stored = _vault.GetEntries();
        var pks = _publicKeys();
        var holds = new List<(LicenseKey Key, DateTime Seen)>();
        foreach (var entry in stored)
        {
            var key = LicenseKey.Validate(entry.Text, pks).Key;
            if (key is not null) holds.Add((key, entry.Seen));
        }

        byte raw = 0, trusted = 0;
        var singleBuyerDead = false;
        if (holds.Count > 0)
        {
            var stored_ = _rev.Merge();
            var revoked = stored_.Body is { } b ? SignedIdBatch.Parse(b, pks) : null;
            var now = _now();
            // The reference time is the latest of the clock, the list issue time and the stored
            // high-water mark, so setting the clock back cannot make keys look more recently
            // observed.
            var reference = new[] { now, revoked?.IssuedAt ?? DateTime.MinValue, stored_.HighWater }.Max();
            // The high-water mark is saved only when a revocable key exists and the mark advanced
            // by at least an hour, which limits writes.
            if (holds.Any(x => x.Key.IsRevocable) && reference - stored_.HighWater >= TimeSpan.FromHours(1))
                _rev.Save(stored_ with { HighWater = reference });
            foreach (var (key, seen) in holds)
            {
                var edition = key.Edition;
                if (key.IsRevocable && revoked?.Contains(key.Id) == true) continue;

                var unseen = false;
                if (key.IsRevocable)
                {
                    // Elapsed time counts from the later of the last list fetch and the entry's
                    // own Seen time. Example: Seen on day 0, fetched on day 10, reference on day
                    // 25 gives 15 days. A seat key is then capped at edition 1, and a non-seat key
                    // is not paused (under 30 days) but is marked as unseen (at least 14).
                    var since = (stored_.Fetched is { } f && f > seen ? f : seen);
                    var unobserved = reference - since;
                    if (key.IsSeat)
                    {
                        if (unobserved >= TimeSpan.FromDays(SeatStaleDays))
                            edition = Math.Min(edition, (byte)1);
                    }
                    else if (unobserved >= TimeSpan.FromDays(SingleBuyerPauseDays))
                    {
                        singleBuyerDead = true;
                        continue;
                    }
                    else unseen = unobserved >= TimeSpan.FromDays(MaxListAgeDays);
                }

                // raw is the best edition of any surviving key, and trusted ignores unseen keys;
                // when trusted is lower than raw, the result is the marked form of raw.
                if (edition > raw) raw = edition;
                if (!unseen && edition > trusted) trusted = edition;
            }
        }
        if (raw > 0)
            return trusted < raw ? LicenseState.FromMarkedEdition(raw) : LicenseState.FromEdition(raw);

        // RecordUse is called on every Compute that finds no edition. A paused single-buyer key
        // forces Locked with at least 21 days and the Paused mark.
        var days = _trial.RecordUse(_now());
        return singleBuyerDead ? new LicenseState(LicenseState2.Locked, Math.Max(days, 21), 0, MarkState.Paused) : LicenseState.FromDaysLeft(days);
    }

    public bool ImportRevocationList(string blob)
    {
        // A blob that does not parse or verify against the public keys is logged and refused.
        var list = SignedIdBatch.Parse(blob, _publicKeys());
        if (list is null) { _log(Resources.Messages.mq()); return false; }

        SyncSnapshot stored;
        DateTime now;
        bool supersedes;
        DateTime high;

        lock (_lock)
        {
            stored = _rev.Merge();
            // A list with the same issue number as the stored one is accepted again, and only an
            // older one is refused.
            if (stored.Body is not null && list.Issued < stored.Issued)
            {
                _log(Resources.Messages.mR());
                return false;
            }
            now = _now();
            supersedes = stored.Body is null || list.Issued > stored.Issued;
            // A newer list is aged against the clock. A re-import of the same issue is aged
            // against the latest of the clock, the stored issue (read as Unix seconds) and the
            // high-water mark. Example: issued 10 days before the reference it is accepted, 15
            // days before it is refused.
            var reference = supersedes ? now : new[] { now, DateTime.UnixEpoch.AddSeconds(stored.Issued), stored.HighWater }.Max();
            if (reference - list.IssuedAt > TimeSpan.FromDays(MaxListAgeDays))
            {
                _log(Resources.Messages.mr());
                return false;
            }
            // For a newer list the high-water mark becomes the later of now and its issue time;
            // otherwise the mark can only move forward.
            high = supersedes ? now > list.IssuedAt ? now : list.IssuedAt
                : new[] { now, list.IssuedAt, stored.HighWater }.Max();
            _rev.Save(new(blob, list.Issued, now, high));
        }
        _log(Resources.Messages.mS() + list.Ids.Length + Resources.Messages.ms());
        // Clearing the deadline makes the next RefreshIfDue recompute with the new list at once.
        ResetRefreshTimer();
        return true;
    }

    public bool ApplySignedBatch(string signedBatch) => ImportRevocationList(signedBatch);

    public void ResetRefreshTimer() => Volatile.Write(ref _nextRefreshTick, 0);

    public void Refresh()
    {
        // Compute runs outside the lock because it reads the stores.
        var computed = Compute();
        LicenseState? changed = null;
        lock (_lock)
        {
            // An unchanged state also drops any pending one, so a stale deferral cannot be applied
            // later.
            if (computed == _applied)
            {
                _pending = null;
                return;
            }
            // A state is deferred when its Kind is higher, or when it stays Licensed with a lower
            // Edition or a higher Need. Example: Licensed edition 2 becomes edition 1 while the
            // last pull was 3 seconds ago; it waits in _pending until Idle() holds.
            if (!(computed.Kind > _applied.Kind ||
                (computed.Kind == _applied.Kind && computed.Kind == LicenseState2.Licensed
                    && (computed.Edition < _applied.Edition
                        || computed.Need > _applied.Need))))
            {
                _applied = computed;
                _pending = null;
                changed = computed;
            }
            else if (Idle())
            {
                _applied = computed;
                _pending = null;
                changed = computed;
            }
            else
            {
                _pending = computed;
            }
        }
        // The log and the event run after the lock is released, so handlers do not run while it is
        // held.
        if (changed is { } a)
        {
            _log(Resources.Messages.mT() + a);
            Applied?.Invoke(a);
        }
    }

    private bool Idle() => SecondsSincePull() is not { } sec || sec >= IdleSeconds;

    public void RefreshIfDue()
    {
        // A full Compute runs at most once every 60 seconds; between runs, a call only promotes a
        // pending state once the user is idle.
        var now = Environment.TickCount64;
        if (now >= Volatile.Read(ref _nextRefreshTick))
        {
            Volatile.Write(ref _nextRefreshTick, now + 60_000);
            Refresh();
            return;
        }
        LicenseState? deferred = null;
        lock (_lock)
        {
            if (_pending is { } p && Idle())
            {
                _applied = p;
                _pending = null;
                deferred = p;
            }
        }
        if (deferred is { } d)
        {
            _log(Resources.Messages.mT() + d + Resources.Messages.mt());
            Applied?.Invoke(d);
        }
    }

    public ActivationResult Register(string key)
    {
        var (parsed, rejection) = LicenseKey.Validate(key, _publicKeys());
        if (parsed is null)
        {
            // When the text is not a valid key but a license is already held, AlreadyLicensed is
            // reported instead of the parse error.
            if (IsLicensed) { _log(Resources.Messages.mU()); return ActivationResult.AlreadyLicensed; }
            _log(Resources.Messages.mT() + LicenseKey.DescribeError(rejection!.Value));
            return rejection switch
            {
                KeyFailure.NotAKey => ActivationResult.NotAKey,
                KeyFailure.Incomplete => ActivationResult.Incomplete,
                KeyFailure.Edition => ActivationResult.Edition,
                _ => ActivationResult.Invalid,
            };
        }
        // Only revocable keys are checked against the stored list, and a missing or unverifiable
        // list blocks nothing.
        if (parsed.IsRevocable)
        {
            var stored = _rev.Merge();
            if (stored is not null && stored.Body is not null)
            {
                var latest = SignedIdBatch.Parse(stored.Body, _publicKeys());
                if (latest is not null && latest.Contains(parsed.Id))
                {
                    _log(parsed.IsSeat ? Resources.Messages.mV() : Resources.Messages.mu());
                    return ActivationResult.Revoked;
                }
            }
        }
        // A key counts as redundant when it adds no edition and nothing is owed, unless it is a
        // non-seat key and no non-seat key of at least that edition is held. That way a personal
        // key is still stored when only a seat gives the current edition.
        if (IsLicensed && State.Need == 0 && parsed.Edition <= State.Edition
            && (parsed.IsSeat || BestNonSeatEdition >= parsed.Edition))
        {
            _log(Resources.Messages.mU());
            return ActivationResult.AlreadyLicensed;
        }
        // The key is stored trimmed, and Refresh publishes any resulting change.
        _vault.Add(key.Trim());
        Refresh();
        _log(Resources.Messages.mv());
        return ActivationResult.Ok;
    }

    public ActivationResult Activate(string blob, InsertMode source, string? nonce = null, bool linkReady = false)
    {
        var (parsed, rejection) = LicenseKey.Validate(blob, _publicKeys());
        if (parsed is null)
        {
            _log(Resources.Messages.mT() + LicenseKey.DescribeError(rejection!.Value));
            return rejection switch
            {
                KeyFailure.NotAKey => ActivationResult.NotAKey,
                KeyFailure.Incomplete => ActivationResult.Incomplete,
                KeyFailure.Edition => ActivationResult.Edition,
                _ => ActivationResult.Invalid,
            };
        }
        if (parsed.IsRevocable)
        {
            var stored = _rev.Merge();
            if (stored is not null && stored.Body is not null)
            {
                var latest = SignedIdBatch.Parse(stored.Body, _publicKeys());
                if (latest is not null && latest.Contains(parsed.Id))
                {
                    _log(parsed.IsSeat ? Resources.Messages.mV() : Resources.Messages.mu());
                    return ActivationResult.Revoked;
                }
            }
        }
        // An exact blob that is already stored is reported as held, without changing anything.
        if (_vault.Contains(blob)) { _log(Resources.Messages.mW()); return ActivationResult.AlreadyLicensed; }

        // A Link source skips confirmation when linkReady is set or the nonce redeems, and it also
        // drops any key parked earlier.
        var linkSkip = source == InsertMode.Link && (linkReady || _returns.Redeem(nonce));
        if (linkSkip) lock (_lock) _pendingKey = null;

        lock (_lock)
        {
            // While a key is parked, other inserts need confirmation unless they use Replace or
            // Extra or come through a valid link.
            if (_pendingKey is not null &&
                source is not (InsertMode.Replace or InsertMode.Extra) &&
                !linkSkip)
            {
                _log(Resources.Messages.mw());
                return ActivationResult.NeedsConfirm;
            }
        }

        // When unseen entries already exist, the new key is parked and NeedsConfirm is returned;
        // ConfirmPendingKey later re-enters with Replace.
        var hadGood = _vault.GetUnseenEntries().Count > 0;
        if (hadGood && source is not (InsertMode.Replace or InsertMode.Extra) && !linkSkip)
        {
            lock (_lock) _pendingKey = blob.Trim();
            _log(Resources.Messages.mX());
            return ActivationResult.NeedsConfirm;
        }

        if (!hadGood && IsLicensed && State.Need == 0 && parsed.Edition <= State.Edition
            && (parsed.IsSeat || BestNonSeatEdition >= parsed.Edition))
        {
            _log(Resources.Messages.mU());
            return ActivationResult.AlreadyLicensed;
        }

        // The trimmed blob is handed to PurgeUnseen, then the parked key is cleared and Refresh
        // publishes the result.
        _vault.PurgeUnseen(blob.Trim());
        lock (_lock) _pendingKey = null;
        Refresh();
        _log(Resources.Messages.mv());
        return ActivationResult.Ok;
    }

    public bool IsNonceSpent(string source) => _returns.Redeem(source);
    public string CreateNonce() => _returns.Issue();
    public string GetStatusText() => CreateNonce();

    internal int StoredKeyCount => _vault.GetUnseenEntries().Count;

    private string? _pendingKey;
    public string? PendingKey { get { lock (_lock) return _pendingKey; } }

    public ActivationResult Import() => ConfirmPendingKey();

    public ActivationResult ConfirmPendingKey()
    {
        string? key;
        // Reading and clearing under one lock lets only one caller take a parked key; with none
        // parked, the result is NotAKey.
        lock (_lock) { key = _pendingKey; _pendingKey = null; }
        return key is null ? ActivationResult.NotAKey : Activate(key, InsertMode.Replace);
    }

    public void CancelPendingKey() { lock (_lock) _pendingKey = null; }

    public (byte Held, byte Entering)? PendingEditions
    {
        get
        {
            var key = PendingKey;
            // Returns null when nothing is parked or the parked key no longer validates. Held is
            // the highest edition among unseen entries, or 0 if there are none.
            if (key is null) return null;
            var pks = _publicKeys();
            var entering = LicenseKey.Validate(key, pks).Key;
            if (entering is null) return null;
            byte held = 0;
            foreach (var s in _vault.GetUnseenEntries())
                if (LicenseKey.Validate(s.Text, pks).Key is { } k && k.Edition > held) held = k.Edition;
            return (held, entering.Edition);
        }
    }

    public void PruneRedundantKey()
    {
        var stored = _vault.GetUnseenEntries();
        // With fewer than two unseen entries there is nothing to choose between.
        if (stored.Count < 2) return;
        var pks = _publicKeys();
        var revoked = _rev.Merge();
        var list = revoked.Body is {} b ? SignedIdBatch.Parse(b, pks) : null;
        // Revoked keys are excluded. The order is highest edition first, then non-seat before seat
        // and non-revocable before revocable (false sorts first), then the earliest Seen.
        var best = stored
            .Select(s => (s, LicenseKey.Validate(s.Text, pks).Key))
            .Where(x => x.Key is { } k && (!k.IsRevocable || list?.Contains(k.Id) != true))
            .OrderByDescending(x => x.Key!.Edition)
            .ThenBy(x => x.Key!.IsSeat)
            .ThenBy(x => x.Key!.IsRevocable)
            .ThenBy(x => x.s.Seen)
            .Select(x => x.s)
            .FirstOrDefault();
        if (best is null) return;
        _vault.PurgeUnseen(best.Text);
        Refresh();
        _log(Resources.Messages.mx());
    }

    public void Deactivate(string blob)
    {
        _vault.ClearUnseen(blob);
        Refresh();
        _log(Resources.Messages.mY());
    }

    public bool HoldsNonSeatPro => BestNonSeatEdition >= 2;

    /// <summary>
    /// The highest edition among valid, unrevoked non-seat keys in all entries, or 0 when there are
    /// none.
    /// </summary>
    private byte BestNonSeatEdition
    {
        get
        {
            var pks = _publicKeys();
            var stored = _rev.Merge();
            var list = stored.Body is { } b ? SignedIdBatch.Parse(b, pks) : null;
            byte best = 0;
            foreach (var entry in _vault.GetEntries())
            {
                var key = LicenseKey.Validate(entry.Text, pks).Key;
                if (key is not null && !key.IsSeat && (!key.IsRevocable || list?.Contains(key.Id) != true))
                    if (key.Edition > best) best = key.Edition;
            }
            return best;
        }
    }

    public string? GetSeatActivationCode()
    {
        var pks = _publicKeys();
        var stored = _rev.Merge();
        var list = stored.Body is { } b ? SignedIdBatch.Parse(b, pks) : null;
        foreach (var entry in _vault.GetEntries())
        {
            var parsed = LicenseKey.Validate(entry.Text, pks).Key;
            if (parsed is not null && parsed.IsSeat &&
                list?.Contains(parsed.Id) != true)
            {
                // The code drops the first three characters of the normalized text and splits the
                // rest into groups of six joined by hyphens. Example: 14 characters give (14 + 5)
                // / 6 = 3 groups of 6, 6 and 2.
                var body = EntryStore.NormalizeText(entry.Text)[3..];
                return Resources.Messages.mF() + string.Join('-',
                    Enumerable.Range(0, (body.Length + 5) / 6)
                        .Select(i => body.Substring(i * 6, Math.Min(6, body.Length - i * 6))));
            }
        }
        return null;
    }

    public IReadOnlyList<string> GetStoredKeys()
    {
        // Any exception from the store yields an empty list.
        try { return _vault.GetEntries().Select(static e => e.Text).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    public bool IsTrialActive()
    {
        try
        {
            var cur = _trial.GetMerged(_now());
            // The trial is active when a merged record exists and the first value of ExtendWindow
            // is at most 15; any exception counts as inactive.
            return cur is not null && SceneHost.TimeWindowMath.ExtendWindow(cur, _now()).Item1 <= 15;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the caller that switches the flag from 0 to 1 gets true; later callers get false until
    /// EndActivation.
    /// </summary>
    public bool TryBeginActivation() => Interlocked.CompareExchange(ref _activating, 1, 0) == 0;
    public void EndActivation() => Interlocked.Exchange(ref _activating, 0);

    public void Log(string line) => _log(line);
}
