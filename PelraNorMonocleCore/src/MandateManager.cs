/*
 * Issues navigation mandates per origin, decides whether an operation may proceed, and journals
 * every grant, refusal, expiry and revocation to the ReceiptStore. State lives in three
 * collections: the mandates in issue order, the pending operations, and a set of dead mandate IDs
 * that holds both revoked and expired mandates. Authorize and Reauthorize read the injected clock
 * on each call and may expire mandates as a side effect. RestoreMandate and RestoreRevoked rebuild
 * this state from persisted data, while WasRefusedEarlier reads the journal instead of this state.
 */
namespace PelraNor.Monocle.Core;

/// <summary>Ports MandateManager: the navigation mandate, its gate, expiry, revocation, and
/// the reauthorization gap.</summary>
public sealed class MandateManager
{
    /// <summary>
    /// Upper bound on a mandate's lifetime; Mandate.Validate shares it and allows a further two
    /// seconds.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(24);

    private readonly ReceiptStore _store;
    private readonly IMonocleClock _clock;
    /// <summary>
    /// Sequence number embedded in mandate IDs; RestoreMandate raises it past restored IDs so that
    /// new IDs keep climbing.
    /// </summary>
    private int _counter;

    private readonly List<Mandate> _mandates = new();
    private readonly List<PendingOperation> _pending = new();
    /// <summary>
    /// Holds the IDs of revoked mandates and also of those Expire has handled, so a mandate reports
    /// Revoked instead of Expired on checks after its expiry.
    /// </summary>
    private readonly HashSet<string> _revokedIDs = new();

    public MandateManager(ReceiptStore store, IMonocleClock? clock = null)
    {
        _store = store;
        _clock = clock ?? new SystemClock();
    }

    public IReadOnlyList<Mandate> Mandates => _mandates;
    public IReadOnlyList<PendingOperation> Pending => _pending;
    public bool IsRevoked(string id) => _revokedIDs.Contains(id);

    public Mandate Grant(
        string originScope,
        IEnumerable<GrantEntry> grants,
        IEnumerable<DataClass> dataClasses,
        TimeSpan lifetime,
        GrantSource source)
    {
        // Only grants from the Chrome source are accepted; any other source fails before state
        // changes.
        if (source != GrantSource.Chrome)
            throw new MandateException(new MandateError(MandateErrorKind.NotChromeSource, null, null));
        // Lifetime must lie in (0, MaxLifetime], so zero, a negative value or more than 24 hours
        // is invalid.
        if (lifetime <= TimeSpan.Zero || lifetime > MaxLifetime)
            throw new MandateException(new MandateError(MandateErrorKind.InvalidMandate, null, null));
        if (!Origin.IsGrantableScope(originScope))
            throw new MandateException(new MandateError(MandateErrorKind.InvalidMandate, null, null));

        // The counter advances before Validate runs, so a mandate rejected below still uses up a
        // number.
        _counter += 1;
        var issued = _clock.Now();
        // Origin.Of normalizes the stored scope, while the grant receipt below uses the caller's
        // originScope as given.
        var mandate = new Mandate(
            $"MND-{_counter}-{Guid.NewGuid().ToString().ToUpperInvariant()}",
            Origin.Of(originScope),
            grants,
            dataClasses,
            TimeFormat.String(issued),
            TimeFormat.String(issued.Add(lifetime)));
        // Validate catches an empty grant list, which the earlier checks let through.
        if (!mandate.Validate())
            throw new MandateException(new MandateError(MandateErrorKind.InvalidMandate, null, null));

        _mandates.Add(mandate);

        var sorted = new List<string>();
        foreach (var g in mandate.Grants)
            sorted.Add(GrantEntryNames.ToRaw(g));
        // Sorting the grant tokens ordinally lists them in a stable order in the receipt.
        sorted.Sort(StringComparer.Ordinal);
        _store.Append(
            originScope,
            "",
            mandate.Id,
            OperationClass.MandateGrant,
            new Dictionary<string, string>
            {
                ["grants"] = string.Join(",", sorted),
                ["expiresAt"] = mandate.ExpiresAt,
            });
        return mandate;
    }

    public Mandate? MandateInForce(string forOrigin)
    {
        var target = Origin.Of(forOrigin);
        // Scans in issue order and returns the first mandate for the origin that is neither
        // revoked nor expired; unlike Authorize, it expires nothing and writes no receipt.
        foreach (var mandate in _mandates)
        {
            if (mandate.OriginScope != target) continue;
            if (_revokedIDs.Contains(mandate.Id)) continue;
            if (mandate.IsExpired(_clock.Now())) continue;
            return mandate;
        }
        return null;
    }

    public MandateError? LivenessError(Mandate mandate)
    {
        // Contains uses Mandate.Equals, so an equal copy counts as known; the checks run in the
        // order unknown, revoked, expired.
        if (!_mandates.Contains(mandate))
            return new MandateError(MandateErrorKind.NoMandateInForce, null, null);
        if (_revokedIDs.Contains(mandate.Id))
            return new MandateError(MandateErrorKind.Revoked, null, null);
        if (mandate.IsExpired(_clock.Now()))
            return new MandateError(MandateErrorKind.Expired, null, null);
        return null;
    }

    public bool IsLive(Mandate mandate) => LivenessError(mandate) == null;

    public AuthorizeResult Reauthorize(Mandate mandate, string pageURL, string bytesHash)
    {
        var error = LivenessError(mandate);
        if (error != null)
        {
            // An expired mandate is expired on the spot: it moves into the dead set, and its
            // expiry receipt is appended before the refusal receipt.
            if (error.Kind == MandateErrorKind.Expired)
                Expire(mandate);
            var code = ReasonCodes.LivenessCode(error.Kind);
            _store.Append(pageURL, bytesHash, mandate.Id, OperationClass.Refusal, new Dictionary<string, string>
            {
                ["reason"] = code,
                ["via"] = "reauthorize",
            });
            return AuthorizeResult.Failure(error);
        }
        // Success appends nothing; only refusals are journaled.
        return AuthorizeResult.Success(mandate);
    }

    public AuthorizeResult Authorize(string origin, GrantEntry entry, string pageURL, string bytesHash)
    {
        var target = Origin.Of(origin);
        var candidates = new List<Mandate>();
        foreach (var mandate in _mandates)
            if (mandate.OriginScope == target) candidates.Add(mandate);

        // When no mandate was ever issued for the origin, the refusal receipt carries no mandate
        // ID.
        if (candidates.Count == 0)
        {
            _store.Append(pageURL, bytesHash, null, OperationClass.Refusal, new Dictionary<string, string>
            {
                ["reason"] = ReasonCodes.NoMandateInForce,
                ["entry"] = GrantEntryNames.ToRaw(entry),
            });
            return AuthorizeResult.Failure(new MandateError(MandateErrorKind.NoMandateInForce, null, null));
        }

        Mandate? grantClassMiss = null;
        var revokedSeen = false;
        // Revoked candidates are skipped and expired ones are expired on the spot. The first live
        // candidate is remembered, and the first live one that holds the grant wins.
        foreach (var mandate in candidates)
        {
            if (_revokedIDs.Contains(mandate.Id)) { revokedSeen = true; continue; }
            if (mandate.IsExpired(_clock.Now())) { Expire(mandate); continue; }
            if (grantClassMiss == null) grantClassMiss = mandate;
            if (mandate.HasGrant(entry))
                return AuthorizeResult.Success(mandate);
        }

        // Failure precedence is: a live mandate that lacks the grant, then revoked, then expired.
        // For example, one revoked mandate plus one live mandate without the entry yields
        // GrantClassMissing against the live one.
        if (grantClassMiss != null)
        {
            _store.Append(pageURL, bytesHash, grantClassMiss.Id, OperationClass.Refusal, new Dictionary<string, string>
            {
                ["reason"] = ReasonCodes.GrantClassMissing,
                ["entry"] = GrantEntryNames.ToRaw(entry),
            });
            return AuthorizeResult.Failure(new MandateError(MandateErrorKind.GrantClassMissing, entry, null));
        }
        // The revoked and expired refusals name candidates[0], the earliest mandate issued for the
        // origin.
        if (revokedSeen)
        {
            _store.Append(pageURL, bytesHash, candidates[0].Id, OperationClass.Refusal, new Dictionary<string, string>
            {
                ["reason"] = ReasonCodes.MandateRevoked,
                ["entry"] = GrantEntryNames.ToRaw(entry),
            });
            return AuthorizeResult.Failure(new MandateError(MandateErrorKind.Revoked, null, null));
        }
        // Reached only when every candidate expired during this call, because expiries from
        // earlier calls are already in the dead set.
        _store.Append(pageURL, bytesHash, candidates[0].Id, OperationClass.Refusal, new Dictionary<string, string>
        {
            ["reason"] = ReasonCodes.MandateExpired,
            ["entry"] = GrantEntryNames.ToRaw(entry),
        });
        return AuthorizeResult.Failure(new MandateError(MandateErrorKind.Expired, null, null));
    }

    /// <summary>The journal's record (not shell state) of whether a format had EVER been
    /// refused for this origin (web-behaviour-contract.md §3.3 "Durable, cross-session"): scans
    /// this origin's own log in order — the later of its most recent refusal or most
    /// recent mandate-grant entry settles it; a grant after a refusal means the format was later
    /// granted.</summary>
    public bool WasRefusedEarlier(string origin)
    {
        var target = Origin.Of(origin);
        var wasRefused = false;
        foreach (var r in _store.Receipts)
        {
            // Receipts are matched by normalizing their PageURL; grant receipts store the scope
            // there, so both receipt kinds line up with the target origin.
            if (Origin.Of(r.PageURL) != target) continue;
            // The last Refusal or MandateGrant decides the result: refusal then grant gives false,
            // and grant then refusal gives true. Other receipt classes leave the flag unchanged.
            if (r.OperationClass == OperationClass.Refusal)
                wasRefused = true;
            else if (r.OperationClass == OperationClass.MandateGrant)
                wasRefused = false;
        }
        return wasRefused;
    }

    /// <summary>Journals a dismissed (unanswered) grant prompt for <paramref name="pageURL"/>.</summary>
    public Receipt RecordPromptDismissed(string pageURL)
    {
        // Returns the appended receipt; the recorded entry is always navigate.
        return _store.Append(
            pageURL,
            "",
            null,
            OperationClass.PromptDismissed,
            new Dictionary<string, string>
            {
                ["event"] = "grant-prompt-dismissed",
                ["reason"] = ReasonCodes.PromptUnanswered,
                ["entry"] = GrantEntryNames.ToRaw(GrantEntry.Navigate),
            });
    }

    public void Enqueue(PendingOperation op) => _pending.Add(op);

    public List<PendingOperation> Revoke(string id)
    {
        // The ID is marked dead even when no such mandate exists, so that ID can never authorize
        // later.
        _revokedIDs.Add(id);
        var cancelled = new List<PendingOperation>();
        foreach (var op in _pending)
        {
            // Only operations not already cancelled are flipped and returned, so a repeated Revoke
            // returns an empty list.
            if (op.MandateID == id && !op.Cancelled)
            {
                op.Cancelled = true;
                cancelled.Add(op);
            }
        }
        Mandate? mandate = null;
        foreach (var m in _mandates)
            if (m.Id == id) { mandate = m; break; }
        // The revoke receipt is written only for a known mandate, and it records how many pending
        // operations this call halted.
        if (mandate != null)
        {
            _store.Append(
                mandate.OriginScope,
                "",
                id,
                OperationClass.MandateRevoke,
                new Dictionary<string, string> { ["pendingHalted"] = cancelled.Count.ToString() });
        }
        return cancelled;
    }

    private void Expire(Mandate m)
    {
        // Expiry reuses the dead-ID set, so Authorize and LivenessError treat the mandate as
        // revoked from then on.
        _revokedIDs.Add(m.Id);
        _store.Append(
            m.OriginScope,
            "",
            m.Id,
            OperationClass.MandateExpire,
            new Dictionary<string, string> { ["expiresAt"] = m.ExpiresAt });
    }

    public void RestoreMandate(Mandate? m)
    {
        // Null or invalid mandates are dropped silently; Validate checks form and lifetime, not
        // whether the mandate has already expired.
        if (m == null || !m.Validate()) return;
        // Contains compares by equality, so repeated restores add no duplicates.
        if (!_mandates.Contains(m)) _mandates.Add(m);
        if (m.Id.StartsWith("MND-"))
        {
            // For example, "MND-12-ABC…" leaves "12-ABC…", where the dash sits at index 2 and n is
            // 12, so the next Grant issues MND-13 if the counter was lower.
            var rest = m.Id.Substring(4);
            var dash = rest.IndexOf('-');
            if (dash > 0 && int.TryParse(rest.Substring(0, dash), out var n) && n > _counter)
                _counter = n;
        }
    }

    /// <summary>
    /// Marks an ID dead without writing a receipt or cancelling pending operations.
    /// </summary>
    public void RestoreRevoked(string id) => _revokedIDs.Add(id);
}
