/*
 * Exercises ReceiptStore as a hash-chained journal on a fixed clock. The tests append receipts and
 * check their sequence, previous hash and seal, and how URLs are stripped and hashed. They also
 * check verification, the launch-time check receipt, and export and import with the errors it
 * raises. Filtering by origin and operation class is covered last.
 */
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

public class JournalTests
{
    private readonly FixedClock _clock = new(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));
    private readonly ReceiptStore _store;

    public JournalTests()
    {
        _store = new ReceiptStore(_clock);
    }

    /// <summary>
    /// Three receipts on two origins, the middle one a refusal with a mandate id and a reason
    /// detail, give the chain, tamper and filter tests a known layout.
    /// </summary>
    private void AppendThree()
    {
        _store.Append("https://a.example/one", "h1", null, OperationClass.Fetch);
        _store.Append("https://b.example/two", "h2", "MND-1-X", OperationClass.Refusal,
            new Dictionary<string, string> { ["reason"] = "no-mandate-in-force" });
        _store.Append("https://a.example/three", "h3", null, OperationClass.Fetch);
    }

    [Fact]
    public void AppendedReceiptsAreSealedChainedAndVerify()
    {
        AppendThree();

        var verification = _store.Verify();

        // The first receipt links to GenesisHash and each later one to the previous seal.
        // Sequences run 0, 1, 2 and Head is the last seal. Verify keeps its result as
        // LastVerification.
        Assert.True(verification.Ok);
        Assert.Equal(3, verification.CheckedCount);
        Assert.Equal(ReceiptStore.GenesisHash, _store.Receipts[0].PreviousHash);
        Assert.Equal(_store.Receipts[0].Seal, _store.Receipts[1].PreviousHash);
        Assert.Equal(new[] { 0, 1, 2 }, _store.Receipts.Select(r => r.Sequence));
        Assert.Equal(_store.Receipts[2].Seal, _store.Head);
        Assert.All(_store.Receipts, r => Assert.Equal(r.ComputeSeal(), r.Seal));
        Assert.Same(verification, _store.LastVerification);
    }

    [Fact]
    public void QueryAndFragmentAreStrippedWithAHashOfTheFullUrl()
    {
        // Query and fragment are cut from the page URL, and the first 16 hex characters of the
        // SHA-256 of the full URL go to pageURLHash. The frozenPageURL detail is treated the same
        // way under its own hash key.
        var stripped = _store.Append("https://a.example/p?token=secret#frag", "", null, OperationClass.Fetch,
            new Dictionary<string, string> { ["frozenPageURL"] = "https://a.example/f#x" });
        var hidden = _store.Append("https://a.example/p\\x?\ny=1", "", null, OperationClass.Fetch);
        var clean = _store.Append("https://a.example/p", "", null, OperationClass.Fetch);

        Assert.Equal("https://a.example/p", stripped.PageURL);
        Assert.Equal(Sha256.HashHex("https://a.example/p?token=secret#frag")[..16], stripped.Detail["pageURLHash"]);
        Assert.Equal("https://a.example/f", stripped.Detail["frozenPageURL"]);
        Assert.True(stripped.Detail.ContainsKey("frozenPageURLHash"));
        Assert.Equal("https://a.example/p/x", hidden.PageURL);
        Assert.False(clean.Detail.ContainsKey("pageURLHash"));
        Assert.DoesNotContain("secret", _store.ExportData());
    }

    [Theory]
    [InlineData("\"pageURL\":\"https://b.example/two\"", "\"pageURL\":\"https://b.example/changed\"", 1)]
    [InlineData("\"sequence\":1}", "\"sequence\":5}", 5)]
    public void ATamperedJournalIsRefusedAtItsFirstMismatch(string from, string to, int sequence)
    {
        AppendThree();
        var data = _store.ExportData();
        Assert.Contains(from, data);

        // Changing a field of receipt 1 breaks its seal and is reported at sequence 1. Rewriting
        // the sequence to 5 is reported at 5, the value read from the altered line.
        var error = Assert.Throws<JournalImportException>(() => ReceiptStore.ImportData(data.Replace(from, to), _clock));

        Assert.Equal("chainMismatch", error.Kind);
        Assert.Equal(sequence, error.Sequence);
    }

    [Fact]
    public void ABrokenPreviousHashIsFound()
    {
        AppendThree();
        var lines = _store.ExportData().Split('\n');
        // Relinking receipt 2 to receipt 0's seal must fail at sequence 2; this import also uses
        // the overload without a clock.
        var relinked = lines[2].Replace(_store.Receipts[1].Seal, _store.Receipts[0].Seal);

        var error = Assert.Throws<JournalImportException>(() =>
            ReceiptStore.ImportData(string.Join("\n", lines[0], lines[1], relinked)));

        Assert.Equal(2, error.Sequence);
    }

    [Fact]
    public void VerifyAnchoredChecksTheHeldHead()
    {
        // On an empty store, genesis is the held head. After appends, an earlier seal still
        // anchors the chain, but genesis and an unknown hash do not.
        Assert.True(_store.VerifyAnchored(ReceiptStore.GenesisHash));
        AppendThree();
        var heldHead = _store.Receipts[1].Seal;

        Assert.True(_store.VerifyAnchored(heldHead));
        Assert.False(_store.VerifyAnchored(ReceiptStore.GenesisHash));
        Assert.False(_store.VerifyAnchored(new string('a', 64)));
    }

    [Fact]
    public void VerifyAtLaunchAppendsItsResult()
    {
        AppendThree();
        var head = _store.Head;

        // The launch check appends its own receipt, which records the head before it and checks 3
        // receipts, not counting itself. The chain with that receipt added still verifies.
        var verification = _store.VerifyAtLaunch();

        Assert.True(verification.Ok);
        var launch = _store.Receipts[^1];
        Assert.Equal(OperationClass.ChainVerification, launch.OperationClass);
        Assert.Equal("monocle://journal", launch.PageURL);
        Assert.Equal(head, launch.BytesHash);
        Assert.Equal("verified", launch.Detail["result"]);
        Assert.Equal("3", launch.Detail["checked"]);
        Assert.True(_store.Verify().Ok);
    }

    [Fact]
    public void ExportImportRoundTripsAndChecksTheExpectedHead()
    {
        AppendThree();
        var data = _store.ExportData();

        // Import accepts CRLF line ends and trailing blank lines and rebuilds equal receipts and
        // identical export text. An expected head that differs raises headMismatch, carrying the
        // real head as Actual.
        var imported = ReceiptStore.ImportData(data.Replace("\n", "\r\n") + "\n\n", _clock, _store.Head);
        var error = Assert.Throws<JournalImportException>(() =>
            ReceiptStore.ImportData(data, _clock, _store.Receipts[0].Seal));

        Assert.Equal(_store.Receipts, imported.Receipts);
        Assert.Equal(data, imported.ExportData());
        Assert.Equal("headMismatch", error.Kind);
        Assert.Equal(_store.Head, error.Actual);
    }

    [Fact]
    public void FilterSelectsByOriginAndOperationClass()
    {
        AppendThree();

        // Filter narrows by origin, by operation class or both, and with no arguments returns all
        // receipts.
        Assert.Equal(new[] { 0, 2 }, _store.Filter("https://a.example").Select(r => r.Sequence));
        Assert.Equal(new[] { 1 }, _store.Filter(operationClass: OperationClass.Refusal).Select(r => r.Sequence));
        Assert.Empty(_store.Filter("https://b.example", OperationClass.Fetch));
        Assert.Equal(3, _store.Filter().Count);
    }
}
