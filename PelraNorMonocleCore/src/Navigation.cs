namespace PelraNor.Monocle.Core;

public sealed class GateResult
{
    public NavigationDecision Decision { get; }

    /// <summary>The typed refusal code; <see cref="ReasonCodes.Of"/> convenience accessor.</summary>
    public RefusalReason ReasonCode { get; }
    /// <summary>
    /// Derived on each access from ReasonCode, so the typed code is the only stored state.
    /// </summary>
    public string Reason => ReasonCodes.Of(ReasonCode);
    public string? MandateID { get; }

    /// <summary>Whether this origin had ever been refused BEFORE this gate call —
    /// the journal's own record, not shell state (web-behaviour-contract.md §3.3).</summary>
    public bool RefusedEarlier { get; }

    public GateResult(NavigationDecision d, RefusalReason reason, string? mandateID)
        : this(d, reason, mandateID, false) { }

    public GateResult(NavigationDecision d, RefusalReason reason, string? mandateID, bool refusedEarlier)
    {
        Decision = d;
        ReasonCode = reason;
        MandateID = mandateID;
        RefusedEarlier = refusedEarlier;
    }

    /// <summary>Parses a reason string (<see cref="ReasonCodes"/>) into a typed code.</summary>
    public GateResult(NavigationDecision d, string reason, string? mandateID)
        : this(d, ReasonCodes.Parse(reason), mandateID) { }
}

/// <summary>The context one grant request carries to the consent prompt (detailed-shell
/// builds only — compact builds receive a plain origin string; web-behaviour-contract.md §3.3).</summary>
public sealed class GrantPrompt
{
    /// <summary>The origin a grant is requested for (the navigation's own origin).</summary>
    public string Origin { get; }

    /// <summary>The origin whose page the navigation began on, when that is a DIFFERENT origin
    /// (cross-origin navigation) — otherwise null.</summary>
    public string? InitiatedFromOrigin { get; }

    /// <summary>Whether this origin had ever been refused before this gate call.</summary>
    public bool RefusedEarlier { get; }

    /// <summary>
    /// Defaults to refusedEarlier false.
    /// </summary>
    public GrantPrompt(string origin, string? initiatedFromOrigin) : this(origin, initiatedFromOrigin, false) { }

    public GrantPrompt(string origin, string? initiatedFromOrigin, bool refusedEarlier)
    {
        Origin = origin;
        InitiatedFromOrigin = initiatedFromOrigin;
        RefusedEarlier = refusedEarlier;
    }
}

/// <summary>The chokepoint every navigation passes through; grant-on-consent navigation mandates.</summary>
public sealed class NavigationGate
{
    /// <summary>
    /// These are the only grants and data classes a navigation mandate carries; Authorize checks
    /// Navigate against them.
    /// </summary>
    public static readonly HashSet<GrantEntry> NavigationGrants = new() { GrantEntry.Navigate, GrantEntry.Read };
    public static readonly HashSet<DataClass> NavigationDataClasses = new() { DataClass.PageContent };

    private readonly MandateManager _mandates;
    private readonly Func<string, GrantAnswer>? _confirmGrant;
    private readonly Func<GrantPrompt, GrantAnswer>? _confirmGrantDetailed;
    private readonly Action<Mandate>? _onGranted;
    private readonly TimeSpan _grantLifetime;

    public NavigationGate(
        MandateManager mandates,
        Func<string, bool>? confirmGrant,
        Action<Mandate>? onGranted = null,
        TimeSpan? grantLifetime = null,
        Func<GrantPrompt, bool>? confirmGrantDetailed = null)
        : this(
            mandates,
            confirmGrant == null ? null : new Func<string, GrantAnswer>(origin => confirmGrant(origin) ? GrantAnswer.Granted : GrantAnswer.Declined),
            onGranted,
            grantLifetime,
            confirmGrantDetailed == null ? null : new Func<GrantPrompt, GrantAnswer>(p => confirmGrantDetailed(p) ? GrantAnswer.Granted : GrantAnswer.Declined)) { }

    public NavigationGate(
        MandateManager mandates,
        Func<string, GrantAnswer>? confirmGrant,
        Action<Mandate>? onGranted = null,
        TimeSpan? grantLifetime = null,
        Func<GrantPrompt, GrantAnswer>? confirmGrantDetailed = null)
    {
        _mandates = mandates;
        _confirmGrant = confirmGrant;
        _onGranted = onGranted;
        // Defaults to one hour, well inside MandateManager.MaxLifetime of 24 hours.
        _grantLifetime = grantLifetime ?? TimeSpan.FromHours(1);
        _confirmGrantDetailed = confirmGrantDetailed;
    }

    /// <summary>Asks the registered prompt — detailed callback first when wired
    /// (web-behaviour-contract.md §3.3), plain callback otherwise; no prompt at all → Dismissed.</summary>
    private GrantAnswer Ask(GrantPrompt prompt)
    {
        if (_confirmGrantDetailed != null) return _confirmGrantDetailed(prompt);
        if (_confirmGrant != null) return _confirmGrant(prompt.Origin);
        return GrantAnswer.Dismissed;
    }

    /// <summary>No mandate in force → ask → mandate → authorize the navigation.</summary>
    public GateResult GateNavigation(string url) => GateNavigation(url, null);

    /// <summary>When <paramref name="initiatedFromUrl"/> is given, the origin the prompt names is
    /// THIS navigation's own origin; the initiating origin, when different, is carried separately
    /// in the prompt's context. A prompt with no initiating URL carries no initiating origin.</summary>
    public GateResult GateNavigation(string url, string? initiatedFromUrl)
    {
        var origin = Origin.Of(url);
        var refusedEarlier = false;
        if (_mandates.MandateInForce(origin) == null)
        {
            // Read before Ask and before anything is journalled, so it reflects history prior to
            // this call only.
            refusedEarlier = _mandates.WasRefusedEarlier(origin);
            string? initiating = null;
            if (!string.IsNullOrEmpty(initiatedFromUrl))
            {
                var from = Origin.Of(initiatedFromUrl);
                // A same-origin initiator is dropped, so InitiatedFromOrigin is non-null only for
                // cross-origin navigations.
                if (from != origin) initiating = from;
            }
            var prompt = new GrantPrompt(origin, initiating, refusedEarlier);
            var answer = Ask(prompt);
            // Declined falls through to Authorize, which journals the refusal with its own reason;
            // only Dismissed returns early with a PromptDismissed receipt.
            if (answer == GrantAnswer.Granted)
            {
                var mandate = _mandates.Grant(origin, NavigationGrants, NavigationDataClasses, _grantLifetime, GrantSource.Chrome);
                _onGranted?.Invoke(mandate);
            }
            else if (answer == GrantAnswer.Dismissed)
            {
                _mandates.RecordPromptDismissed(url);
                return new GateResult(NavigationDecision.Refuse, RefusalReason.PromptDismissed, null, refusedEarlier);
            }
        }
        var result = _mandates.Authorize(origin, GrantEntry.Navigate, url, "");
        if (result.IsSuccess)
            return new GateResult(NavigationDecision.Allow, RefusalReason.Unknown, result.Mandate!.Id);
        return new GateResult(NavigationDecision.Refuse, ReasonCodes.FromError(result.Error!.Kind), null, refusedEarlier);
    }

    /// <summary>Connection-command grant seam (the consent prompt): true when the origin now
    /// has an in-force navigation mandate.</summary>
    public bool RequestGrant(string origin)
    {
        var target = Origin.Of(origin);
        if (_mandates.MandateInForce(target) != null) return true;
        var prompt = new GrantPrompt(target, null, _mandates.WasRefusedEarlier(target));
        if (Ask(prompt) != GrantAnswer.Granted) return false;
        var mandate = _mandates.Grant(target, NavigationGrants, NavigationDataClasses, _grantLifetime, GrantSource.Chrome);
        _onGranted?.Invoke(mandate);
        // This re-checks rather than returning true, so it reports whether the new grant is
        // actually live.
        return _mandates.MandateInForce(target) != null;
    }
}
