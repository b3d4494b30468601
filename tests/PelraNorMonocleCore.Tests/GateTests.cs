/*
 * Drives NavigationGate against a real MandateManager and ReceiptStore on a fixed clock. The
 * detailed prompt callback records each GrantPrompt it is shown and answers with the current
 * _answer. The tests check that a grant allows and hands on a one-hour mandate, and that declines
 * and dismissals refuse with their reason codes. They also check what each prompt carries and
 * which outcomes are journalled.
 */
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

public class GateTests
{
    private readonly FixedClock _clock = new(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));
    private readonly ReceiptStore _store;
    private readonly MandateManager _mandates;
    private readonly List<GrantPrompt> _prompts = new();
    /// <summary>
    /// What the recording prompt answers; a test sets it before the gate asks.
    /// </summary>
    private GrantAnswer _answer = GrantAnswer.Granted;

    public GateTests()
    {
        _store = new ReceiptStore(_clock);
        _mandates = new MandateManager(_store, _clock);
    }

    /// <summary>
    /// The second argument, the plain yes/no prompt, is null, so every question goes to the
    /// recording detailed prompt.
    /// </summary>
    private NavigationGate Gate(Action<Mandate>? onGranted = null) =>
        new(_mandates, (Func<string, GrantAnswer>?)null, onGranted, null, p => { _prompts.Add(p); return _answer; });

    [Fact]
    public void GrantedPromptAllowsAndHandsTheMandateOn()
    {
        Mandate? handed = null;
        var gate = Gate(m => handed = m);

        var result = gate.GateNavigation("https://example.com/page");
        // The second page on the same origin is allowed by the mandate already in force, so only
        // one prompt is recorded.
        var again = gate.GateNavigation("https://example.com/next");

        Assert.Equal(NavigationDecision.Allow, result.Decision);
        Assert.Equal(handed!.Id, result.MandateID);
        Assert.Equal("", result.Reason);
        Assert.Equal(NavigationDecision.Allow, again.Decision);
        Assert.Single(_prompts);
        Assert.Equal(TimeSpan.FromHours(1), TimeFormat.Date(handed.ExpiresAt) - TimeFormat.Date(handed.GrantedAt));
    }

    [Fact]
    public void DeclinedPromptRefusesAndTheNextPromptSaysSo()
    {
        _answer = GrantAnswer.Declined;
        var gate = Gate();

        // A decline grants no mandate, so the same URL prompts again, and that second prompt and
        // result both report the earlier refusal.
        var first = gate.GateNavigation("https://example.com/page");
        var second = gate.GateNavigation("https://example.com/page");

        Assert.Equal(NavigationDecision.Refuse, first.Decision);
        Assert.Equal(RefusalReason.NoMandateInForce, first.ReasonCode);
        Assert.Equal("no-mandate-in-force", first.Reason);
        Assert.False(first.RefusedEarlier);
        Assert.True(second.RefusedEarlier);
        Assert.True(_prompts[1].RefusedEarlier);
        Assert.All(_store.Receipts, r => Assert.Equal(OperationClass.Refusal, r.OperationClass));
    }

    [Fact]
    public void DismissedPromptJournalsAPromptDismissedReceipt()
    {
        _answer = GrantAnswer.Dismissed;

        // The unwired gate has no prompt at all and still refuses as a dismissal. Both refusals
        // are journalled (Count 2), and the receipt's page URL loses its fragment.
        var result = Gate().GateNavigation("https://example.com/page#top");
        var unwired = new NavigationGate(_mandates, (Func<string, GrantAnswer>?)null).GateNavigation("https://other.example");

        Assert.Equal(RefusalReason.PromptDismissed, result.ReasonCode);
        Assert.Equal("prompt-unanswered", result.Reason);
        Assert.Equal(RefusalReason.PromptDismissed, unwired.ReasonCode);
        var receipt = _store.Receipts[0];
        Assert.Equal(OperationClass.PromptDismissed, receipt.OperationClass);
        Assert.Equal("https://example.com/page", receipt.PageURL);
        Assert.Equal("grant-prompt-dismissed", receipt.Detail["event"]);
        Assert.Equal(2, _store.Count);
    }

    [Fact]
    public void PromptCarriesTheInitiatingOriginOnlyWhenItDiffers()
    {
        _answer = GrantAnswer.Declined;
        var gate = Gate();

        // Origins keep a non-default port. InitiatedFromOrigin is set only when the initiating
        // origin differs, compared after canonicalising, so "APP.example" counts as the same
        // origin.
        gate.GateNavigation("https://files.example:8444/blob", "https://app.example/download");
        gate.GateNavigation("https://app.example/two", "https://APP.example/one");
        gate.GateNavigation("https://third.example/");

        Assert.Equal("https://files.example:8444", _prompts[0].Origin);
        Assert.Equal("https://app.example", _prompts[0].InitiatedFromOrigin);
        Assert.Null(_prompts[1].InitiatedFromOrigin);
        Assert.Null(_prompts[2].InitiatedFromOrigin);
    }

    [Fact]
    public void PlainPromptIsUsedWhenNoDetailedPromptIsWired()
    {
        var asked = new List<string>();
        // With only the plain bool prompt wired, it receives the canonical origin, and false
        // refuses as NoMandateInForce.
        var gate = new NavigationGate(_mandates, (Func<string, bool>)(o => { asked.Add(o); return false; }));

        var result = gate.GateNavigation("https://Example.com/a");

        Assert.Equal(new[] { "https://example.com" }, asked);
        Assert.Equal(RefusalReason.NoMandateInForce, result.ReasonCode);
    }

    [Fact]
    public void RequestGrantAsksOnlyWithoutAMandateInForce()
    {
        // Unlike GateNavigation, a declined RequestGrant journals no receipt. Once the grant is
        // made, the next RequestGrant finds the mandate in force without prompting, so only two
        // prompts are recorded.
        _answer = GrantAnswer.Declined;
        Assert.False(Gate().RequestGrant("https://example.com/x"));
        Assert.Empty(_store.Receipts);

        _answer = GrantAnswer.Granted;
        Assert.True(Gate().RequestGrant("https://example.com/x"));
        Assert.True(Gate().RequestGrant("https://example.com"));

        Assert.Equal(2, _prompts.Count);
        Assert.NotNull(_mandates.MandateInForce("https://example.com"));
    }
}
