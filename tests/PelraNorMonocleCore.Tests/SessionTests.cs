/*
 * Drives MonocleSession end to end over a temporary directory, reopening sessions on that
 * directory to check what survives a restart. The session is given a prompt callback; Open counts
 * its calls in _asked and answers with _answer, so tests can grant or decline without a user. The
 * session keeps its receipt journal in journal.jsonl and its vault in vault.bin. On reopen it
 * restores from them, or quarantines a file that fails verification or decryption, so several
 * tests tamper with those files between sessions.
 */
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

public class SessionTests : IDisposable
{
    /// <summary>
    /// Created for each test instance. Dispose deletes it recursively, including any quarantined
    /// copies.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("monocle-session-").FullName;
    private readonly FixedClock _clock = new(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));
    private GrantAnswer _answer = GrantAnswer.Granted;
    private int _asked;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Every call builds a session over the same directory and clock, so a second Open behaves as a
    /// restart.
    /// </summary>
    private MonocleSession Open() => new(_dir, _ => { _asked++; return _answer; }, _clock);

    private string JournalPath => Path.Combine(_dir, "journal.jsonl");

    [Fact]
    public void AGrantSurvivesARestart()
    {
        // The first session is disposed before the second opens, so the second sees only what was
        // written to disk.
        using (var first = Open())
        {
            Assert.Equal(NavigationDecision.Allow, first.GateNavigation("https://example.com/a").Decision);
        }

        using var second = Open();

        // The second navigation is allowed by the restored mandate, so the prompt count stays at
        // one.
        Assert.Equal(NavigationDecision.Allow, second.GateNavigation("https://example.com/b").Decision);
        Assert.Equal(1, _asked);
        Assert.True(second.Store.Verify().Ok);
        Assert.False(second.JournalQuarantined || second.VaultQuarantined);
        Assert.Equal(OperationClass.MandateGrant, second.Store.Receipts[0].OperationClass);
        // The grant is also held in the vault as one account-grant entry. A restart restores it
        // from there, as the broken-vault test shows.
        Assert.Equal("account-grant", Assert.Single(second.Vault.Entries).Kind);
    }

    [Fact]
    public void RevokedOrExpiredGrantsAreNotRestored()
    {
        using (var first = Open())
        {
            first.GateNavigation("https://revoked.example/");
            first.GateNavigation("https://expiring.example/");
            // The revocation is persisted to the journal before the session closes.
            first.Mandates.Revoke(first.Mandates.MandateInForce("https://revoked.example")!.Id);
            first.PersistJournal();
        }
        // Moving 61 minutes ahead takes the grant on expiring.example past its lifetime by the
        // time of reopen.
        _clock.Advance(TimeSpan.FromMinutes(61));

        using var second = Open();

        Assert.Null(second.Mandates.MandateInForce("https://revoked.example"));
        Assert.Null(second.Mandates.MandateInForce("https://expiring.example"));
        // Neither mandate is restored at all, not even held as inactive.
        Assert.Empty(second.Mandates.Mandates);
    }

    [Fact]
    public void ABrokenJournalIsQuarantinedWithItsDivergence()
    {
        using (var first = Open())
        {
            first.GateNavigation("https://example.com/a");
            // The second receipt is this completed navigation, which carries the title.
            first.RecordNavigationCompleted("https://example.com/a", "abc", "A");
        }
        var original = File.ReadAllText(JournalPath);
        // Changing the title inside the journal breaks verification from that receipt onward.
        File.WriteAllText(JournalPath, original.Replace("\"title\":\"A\"", "\"title\":\"B\""));
        var tampered = File.ReadAllBytes(JournalPath);

        using var second = Open();

        Assert.True(second.JournalQuarantined);
        Assert.Equal(2, second.JournalDivergenceSequence);
        Assert.Contains("diverges at sequence 2", second.JournalIntegrityWarning);
        // The quarantine copy keeps the tampered bytes unchanged. The live journal is removed and
        // the store starts empty.
        Assert.Equal(tampered, File.ReadAllBytes(second.JournalQuarantinePath!));
        Assert.Equal(0, second.Store.Count);
        Assert.False(File.Exists(JournalPath));
    }

    [Fact]
    public void AnUnparseableJournalIsQuarantinedWithoutASequence()
    {
        // Text that is not JSON fails before any sequence can be compared, so no divergence
        // sequence is set.
        File.WriteAllText(JournalPath, "not json");

        using var session = Open();

        Assert.True(session.JournalQuarantined);
        Assert.Null(session.JournalDivergenceSequence);
        Assert.Contains("an unparseable journal entry", session.JournalIntegrityWarning);
    }

    [Fact]
    public void ABrokenVaultIsQuarantined()
    {
        using (var first = Open())
            first.GateNavigation("https://example.com/a");
        // Forty bytes that do not decrypt replace the vault, which is then moved aside to a
        // vault.corrupt-*.bin file.
        File.WriteAllBytes(Path.Combine(_dir, "vault.bin"), new byte[40]);

        using var second = Open();

        Assert.True(second.VaultQuarantined);
        Assert.Empty(second.Vault.Entries);
        Assert.Single(Directory.GetFiles(_dir, "vault.corrupt-*.bin"));
        // With the vault lost, the grant stored in it is not restored. The intact journal is not
        // quarantined.
        Assert.Null(second.Mandates.MandateInForce("https://example.com"));
        Assert.False(second.JournalQuarantined);
    }

    [Fact]
    public void NavigationWithoutAMandateEchoesOneRefusal()
    {
        // Declining the prompt leaves the origin without a mandate.
        _answer = GrantAnswer.Declined;
        using var session = Open();

        session.GateNavigation("https://example.com/a");
        var refusal = session.Store.Receipts[^1];
        // Outcomes for the refused URL return that same refusal receipt instead of adding new
        // receipts.
        var echoed = session.RecordNavigationCompleted("https://example.com/a", "abc", "A");
        var echoedFailure = session.RecordNavigationFailed("https://example.com/a", "Timeout");
        // A navigation that was never gated gets its own Refusal receipt, which brings the count
        // to two.
        var fresh = session.RecordNavigationCompleted("https://unasked.example/", "abc", null);

        Assert.Same(refusal, echoed);
        Assert.Same(refusal, echoedFailure);
        Assert.Equal("navigation-completed-without-mandate", fresh.Detail["event"]);
        Assert.Equal(OperationClass.Refusal, fresh.OperationClass);
        Assert.Equal(2, session.Store.Count);
        Assert.True(session.WasRefusedEarlier("https://example.com"));
    }

    [Fact]
    public void NavigationOutcomesWithAMandateAreSealedAsFetches()
    {
        using var session = Open();
        var mandateId = session.GateNavigation("https://example.com/a").MandateID;

        // An empty hash is journalled as unavailable-in-shell rather than left blank.
        var completed = session.RecordNavigationCompleted("https://example.com/a", "", "Title");
        var failed = session.RecordNavigationFailed("https://example.com/b", "HostNameNotResolved");

        Assert.Equal(OperationClass.Fetch, completed.OperationClass);
        Assert.Equal(mandateId, completed.MandateID);
        Assert.Equal("Title", completed.Detail["title"]);
        Assert.Equal("unavailable-in-shell", completed.Detail["bytesHash"]);
        Assert.Equal("navigation-failed", failed.Detail["event"]);
        Assert.Equal("HostNameNotResolved", failed.Detail["error"]);
        // Each record is written through to journal.jsonl at once, so the file matches the store's
        // export without an explicit persist.
        Assert.Equal(session.Store.ExportData(), File.ReadAllText(JournalPath));
    }

    [Fact]
    public void DownloadsSealTheirFetchAndCancellation()
    {
        using var session = Open();
        session.GateNavigation("https://example.com/");

        // The fetch is judged by the page origin that started it. The download's own origin is
        // kept separately as downloadOrigin.
        var fetch = session.RecordDownloadFetch("https://example.com/get", "https://files.example/f.zip");
        // A cancellation with a source page takes that page's mandate and records sourceOrigin.
        var cancelled = session.RecordDownloadCancelled("https://example.com/f.zip", "https://example.com/");
        // A download from an origin without a mandate is journalled as a Refusal.
        var refused = session.RecordDownloadFetch("https://other.example/get", "https://other.example/f.zip");
        // A null source gives neither a mandate ID nor a sourceOrigin entry.
        var unmandated = session.RecordDownloadCancelled("https://other.example/f.zip", null);

        Assert.Equal(OperationClass.Fetch, fetch.OperationClass);
        Assert.Equal("https://files.example", fetch.Detail["downloadOrigin"]);
        Assert.Equal(OperationClass.DownloadCancelled, cancelled.OperationClass);
        Assert.NotNull(cancelled.MandateID);
        Assert.Equal("https://example.com", cancelled.Detail["sourceOrigin"]);
        Assert.Equal("download-without-mandate", refused.Detail["event"]);
        Assert.Equal(OperationClass.Refusal, refused.OperationClass);
        Assert.Null(unmandated.MandateID);
        Assert.False(unmandated.Detail.ContainsKey("sourceOrigin"));
    }
}
