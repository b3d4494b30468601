/*
 * Exercises MandateManager against a ReceiptStore that shares one FixedClock starting at 10:00
 * UTC, so lifetimes, expiries and receipt times are set only by _clock.Advance. Each test grants,
 * authorizes, reauthorizes, revokes or restores mandates, then checks both the returned result and
 * the receipts the manager journalled into the shared store. Many assertions read
 * _store.Receipts[^1] to see the most recent event. xUnit builds a new class instance for each
 * test, so every test gets a fresh store and manager.
 */
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

public class MandateTests
{
    private readonly FixedClock _clock = new(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));
    private readonly ReceiptStore _store;
    private readonly MandateManager _mandates;

    public MandateTests()
    {
        _store = new ReceiptStore(_clock);
        _mandates = new MandateManager(_store, _clock);
    }

    /// <summary>
    /// Grants navigate plus read when no grants are passed. Passed grants replace that set rather
    /// than adding to it. Also uses a PageContent data class, a one-hour lifetime and a Chrome
    /// source, the only source the grant theory below accepts.
    /// </summary>
    private Mandate GrantNavigation(string origin, TimeSpan? lifetime = null, params GrantEntry[] grants) =>
        _mandates.Grant(origin, grants.Length == 0 ? new[] { GrantEntry.Navigate, GrantEntry.Read } : grants,
            new[] { DataClass.PageContent }, lifetime ?? TimeSpan.FromHours(1), GrantSource.Chrome);

    [Fact]
    public void GrantedMandateAuthorizesItsOriginAndIsJournalled()
    {
        // Granted with an uppercase host and a path so normalization can be checked: the scope
        // keeps only the lowercased scheme and host.
        var mandate = GrantNavigation("https://Example.com/path");

        // The explicit default port 443 and a different path still match the stored scope, so
        // authorization compares normalized origins rather than raw strings.
        var result = _mandates.Authorize("https://example.com:443/other", GrantEntry.Navigate, "https://example.com/other", "");

        Assert.True(result.IsSuccess);
        Assert.Same(mandate, result.Mandate);
        Assert.Equal("https://example.com", mandate.OriginScope);
        // A successful Authorize adds no receipt, so the only receipt is the grant itself.
        var receipt = Assert.Single(_store.Receipts);
        Assert.Equal(OperationClass.MandateGrant, receipt.OperationClass);
        // Grants are journalled as a comma list in the order given. expiresAt is the start time
        // plus the default hour: 10:00 + 1h = 11:00 UTC.
        Assert.Equal("navigate,read", receipt.Detail["grants"]);
        Assert.Equal("2026-12-01T11:00:00Z", receipt.Detail["expiresAt"]);
    }

    /// <summary>
    /// Each row breaks one rule: a non-Chrome source, a zero lifetime, a lifetime just over 24
    /// hours, and a file-scheme scope. The last three share InvalidMandate.
    /// </summary>
    [Theory]
    [InlineData(GrantSource.PageContent, 1.0, "https://example.com", MandateErrorKind.NotChromeSource)]
    [InlineData(GrantSource.Chrome, 0.0, "https://example.com", MandateErrorKind.InvalidMandate)]
    [InlineData(GrantSource.Chrome, 24.01, "https://example.com", MandateErrorKind.InvalidMandate)]
    [InlineData(GrantSource.Chrome, 1.0, "file:///etc/passwd", MandateErrorKind.InvalidMandate)]
    public void InvalidGrantsAreRefusedWithoutJournalling(GrantSource source, double hours, string scope, MandateErrorKind kind)
    {
        var error = Assert.Throws<MandateException>(() => _mandates.Grant(scope, new[] { GrantEntry.Navigate },
            new[] { DataClass.PageContent }, TimeSpan.FromHours(hours), source));

        Assert.Equal(kind, error.Error.Kind);
        // A refused grant leaves neither a receipt nor a mandate, so validation finishes before
        // anything is journalled or stored.
        Assert.Empty(_store.Receipts);
        Assert.Empty(_mandates.Mandates);
    }

    [Fact]
    public void AuthorizeWithoutAnyMandateRefusesWithNoMandateId()
    {
        // Even with no mandate at all the refusal is journalled, but with a null MandateID because
        // there is nothing to attribute it to.
        var result = _mandates.Authorize("https://example.com", GrantEntry.Navigate, "https://example.com/a", "");

        Assert.Equal(MandateErrorKind.NoMandateInForce, result.Error!.Kind);
        Assert.Null(result.Mandate);
        var refusal = Assert.Single(_store.Receipts);
        Assert.Null(refusal.MandateID);
        Assert.Equal("no-mandate-in-force", refusal.Detail["reason"]);
    }

    [Fact]
    public void AuthorizeRefusalPrecedenceIsGrantClassThenRevokedThenExpired()
    {
        // Mandates for one origin are layered so each refusal kind can be isolated: first a
        // revoked one, then a read-only one that is in force.
        var revoked = GrantNavigation("https://a.example");
        _mandates.Revoke(revoked.Id);
        var readOnly = GrantNavigation("https://a.example", null, GrantEntry.Read);

        // The in-force read-only mandate lacks fill. The refusal names the missing class and is
        // attributed to that mandate rather than the revoked one.
        var missing = _mandates.Authorize("https://a.example", GrantEntry.Fill, "https://a.example/", "");
        Assert.Equal("grantClassMissing(fill)", missing.Error!.ToString());
        Assert.Equal(readOnly.Id, _store.Receipts[^1].MandateID);
        Assert.Equal("grant-class-missing", _store.Receipts[^1].Detail["reason"]);

        _mandates.Revoke(readOnly.Id);
        // After the read-only mandate is revoked, a five-minute grant is added and the clock moved
        // ten minutes, leaving the origin with only a revoked and a lapsed mandate.
        GrantNavigation("https://a.example", TimeSpan.FromMinutes(5));
        _clock.Advance(TimeSpan.FromMinutes(10));
        // Revoked takes precedence over Expired: the refusal carries the first revoked mandate's
        // ID, and the lapsed grant has produced exactly one MandateExpire receipt.
        var revokedResult = _mandates.Authorize("https://a.example", GrantEntry.Navigate, "https://a.example/", "");
        Assert.Equal(MandateErrorKind.Revoked, revokedResult.Error!.Kind);
        Assert.Equal(revoked.Id, _store.Receipts[^1].MandateID);
        Assert.Single(_store.Filter(operationClass: OperationClass.MandateExpire));

        // A second manager over the same store holds only a restored mandate that ended at 10:05,
        // while the clock now reads 10:10. Expired is therefore the only refusal left.
        var onlyExpired = new MandateManager(_store, _clock);
        var restored = new Mandate("MND-40-X", "https://b.example", new[] { GrantEntry.Navigate }, new[] { DataClass.PageContent },
            "2026-12-01T10:00:00Z", "2026-12-01T10:05:00Z");
        onlyExpired.RestoreMandate(restored);
        var expiredResult = onlyExpired.Authorize("https://b.example", GrantEntry.Navigate, "https://b.example/", "");
        Assert.Equal(MandateErrorKind.Expired, expiredResult.Error!.Kind);
        Assert.Equal("mandate-expired", _store.Receipts[^1].Detail["reason"]);
        // The expiry receipt is written just before the refusal, so Receipts[^2] is MandateExpire
        // and Receipts[^1] is the refusal.
        Assert.Equal(OperationClass.MandateExpire, _store.Receipts[^2].OperationClass);
    }

    [Fact]
    public void ExpiredReauthorizeJournalsExpiryOnceThenReportsRevoked()
    {
        var mandate = GrantNavigation("https://example.com", TimeSpan.FromMinutes(30));
        Assert.True(_mandates.Reauthorize(mandate, "https://example.com/", "").IsSuccess);
        // Advancing exactly 30 minutes lands on the expiry instant, and the next call already
        // treats the mandate as expired, so the window's end is exclusive.
        _clock.Advance(TimeSpan.FromMinutes(30));

        var first = _mandates.Reauthorize(mandate, "https://example.com/", "");
        // The first expired call retires the mandate and journals its expiry. The second call then
        // sees it as revoked, so the expiry is journalled once, not on every check.
        var second = _mandates.Reauthorize(mandate, "https://example.com/", "");

        Assert.Equal(MandateErrorKind.Expired, first.Error!.Kind);
        Assert.Equal(MandateErrorKind.Revoked, second.Error!.Kind);
        Assert.Single(_store.Filter(operationClass: OperationClass.MandateExpire));
        var refusals = _store.Filter(operationClass: OperationClass.Refusal);
        Assert.Equal(new[] { "mandate-expired", "mandate-revoked" }, refusals.Select(r => r.Detail["reason"]));
        // Both refusals carry via=reauthorize, which sets them apart from refusals raised through
        // Authorize.
        Assert.All(refusals, r => Assert.Equal("reauthorize", r.Detail["via"]));
        // Built directly and never granted or restored, this mandate is unknown to the manager. It
        // is refused as not in force even though its window covers the current time.
        var stranger = new Mandate("MND-9-Y", "https://example.com", new[] { GrantEntry.Navigate }, new[] { DataClass.PageContent },
            "2026-12-01T10:00:00Z", "2026-12-01T12:00:00Z");
        Assert.Equal(MandateErrorKind.NoMandateInForce, _mandates.Reauthorize(stranger, "https://example.com/", "").Error!.Kind);
        Assert.Equal("mandate-not-in-force", _store.Receipts[^1].Detail["reason"]);
    }

    [Fact]
    public void RevokeHaltsPendingOperationsOnce()
    {
        var mandate = GrantNavigation("https://example.com");
        _mandates.Enqueue(new PendingOperation("op-1", mandate.Id, GrantEntry.Read, "https://example.com"));
        _mandates.Enqueue(new PendingOperation("op-2", mandate.Id, GrantEntry.Navigate, "https://example.com"));
        // op-3 names another mandate ID, so revoking the first mandate must leave it alone.
        _mandates.Enqueue(new PendingOperation("op-3", "MND-other", GrantEntry.Read, "https://example.com"));

        // Revoke returns the operations it halted, in queue order. The repeated call finds none
        // left and returns an empty list.
        var halted = _mandates.Revoke(mandate.Id);
        var again = _mandates.Revoke(mandate.Id);

        Assert.Equal(new[] { "op-1", "op-2" }, halted.Select(o => o.Id));
        Assert.Empty(again);
        // Pending still holds all three operations, and op-3 at index 2 stays uncancelled.
        Assert.False(_mandates.Pending[2].Cancelled);
        Assert.Null(_mandates.MandateInForce("https://example.com"));
        var revokes = _store.Filter(operationClass: OperationClass.MandateRevoke);
        // Both revoke calls are journalled, even the second no-op, with pendingHalted counting 2
        // and then 0.
        Assert.Equal(new[] { "2", "0" }, revokes.Select(r => r.Detail["pendingHalted"]));
    }

    [Fact]
    public void RestoreMandateRaisesTheIdCounterAndDropsInvalidMandates()
    {
        // The numeric part of this restored ID is 7, so the next grant must be numbered 8.
        _mandates.RestoreMandate(new Mandate("MND-7-ABC", "https://example.com", new[] { GrantEntry.Navigate },
            new[] { DataClass.PageContent }, "2026-12-01T10:00:00Z", "2026-12-01T11:00:00Z"));
        // This mandate spans two days, beyond the 24-hour limit, so restoring drops it. Its 99
        // never raises the counter, as the next ID shows.
        _mandates.RestoreMandate(new Mandate("MND-99-BAD", "https://bad.example", new[] { GrantEntry.Navigate },
            new[] { DataClass.PageContent }, "2026-12-01T10:00:00Z", "2026-12-03T10:00:00Z"));

        var next = GrantNavigation("https://other.example");

        Assert.StartsWith("MND-8-", next.Id);
        Assert.NotNull(_mandates.MandateInForce("https://example.com"));
        Assert.Null(_mandates.MandateInForce("https://bad.example"));
    }

    [Fact]
    public void TheLaterOfRefusalAndGrantSettlesWasRefusedEarlier()
    {
        // A refused Authorize marks the origin. The path and query of the URL play no part in the
        // origin-level lookup.
        _mandates.Authorize("https://example.com", GrantEntry.Navigate, "https://example.com/x?q=1", "");
        Assert.True(_mandates.WasRefusedEarlier("https://example.com"));
        // A later grant for the same origin clears the flag, because whichever of refusal and
        // grant is more recent decides.
        GrantNavigation("https://example.com");
        Assert.False(_mandates.WasRefusedEarlier("https://example.com"));
        Assert.False(_mandates.WasRefusedEarlier("https://other.example"));
    }
}
