/*
 * Keeps a receipt journal, an encrypted vault, a mandate manager and a navigation gate together
 * for one data directory. It loads them at construction and writes them back after each change.
 * Initialize reads journal.jsonl into the receipt store and builds the vault over that store
 * before restoring vault.bin. It then creates the mandates and gate, replays revoke and expire
 * receipts, and restores unrevoked, unexpired grants held in the vault. A journal or vault that
 * fails to load is moved aside under a timestamped name and replaced by an empty one. Repeated
 * refusals with no mandate are folded into one receipt per origin through an in-memory map.
 */
using System.Text;
using System.Text.Json;

namespace PelraNor.Monocle.Core;

/// <summary>
/// The macOS shell's persistence composition — the single composition point that replaces
/// monocle/App/ReceiptSession: a session on the MonocleCoreNet port, persisted JSONL journal and
/// encrypted vault kept in a data directory, plus the mandate gate.
/// </summary>
public sealed class MonocleSession : IDisposable
{
    public string DataDir { get; }
    /// <summary>
    /// Store, Mandates, Vault and Gate are assigned in Initialize rather than the constructor, so
    /// the null-forgiving initializers only satisfy the nullable check until Initialize runs.
    /// </summary>
    public ReceiptStore Store { get; private set; } = null!;
    public MandateManager Mandates { get; private set; } = null!;
    public KeyGrantVault Vault { get; private set; } = null!;
    public NavigationGate Gate { get; private set; } = null!;
    public IMonocleClock Clock { get; }

    /// <summary>
    /// True when the journal failed to import at startup and was moved aside; the session then
    /// carries on with an empty store.
    /// </summary>
    public bool JournalQuarantined { get; private set; }
    public bool VaultQuarantined { get; private set; }
    /// <summary>
    /// Set only when the import threw a JournalImportException whose Kind is "chainMismatch"; any
    /// other failure leaves it null.
    /// </summary>
    public int? JournalDivergenceSequence { get; private set; }
    public string? JournalQuarantinePath { get; private set; }
    public string? JournalIntegrityWarning { get; private set; }

    /// <summary>
    /// All three files sit directly in DataDir, so they must be read after DataDir is set.
    /// </summary>
    private string JournalPath => Path.Combine(DataDir, "journal.jsonl");
    private string VaultPath => Path.Combine(DataDir, "vault.bin");
    private string KeyPath => Path.Combine(DataDir, "install.key");

    /// <summary>
    /// Nothing is released here because each persist method opens and closes its files within the
    /// call.
    /// </summary>
    public void Dispose() { }

    /// <summary>Dedup for refusal receipts: the last refusal echoed per origin. A refusal without a
    /// mandate is not a mandate operation (mandate-model.md §2), so retrying before a grant echoes
    /// the existing refusal rather than journalling another.</summary>
    private readonly Dictionary<string, Receipt> _refusalEcho = new();

    /// <summary>
    /// Both constructors set DataDir and Clock before Initialize, because Initialize reads the file
    /// paths and passes Clock to the store and mandates.
    /// </summary>
    public MonocleSession(string dataDir, Func<string, GrantAnswer> confirmGrant, IMonocleClock? clock = null,
        Func<GrantPrompt, GrantAnswer>? confirmGrantDetailed = null)
    {
        DataDir = dataDir;
        Clock = clock ?? new SystemClock();
        // The gate is built through a factory because it needs the MandateManager that Initialize
        // creates. OnGranted is wired in so that every grant is persisted at once.
        Initialize(dataDir, mandates => new NavigationGate(mandates, confirmGrant, OnGranted, null, confirmGrantDetailed));
    }

    /// <summary>Bool-consent overload: Granted/Declined only, never Dismissed
    /// (web-behaviour-contract.md §3.3 item 4).</summary>
    public MonocleSession(string dataDir, Func<string, bool> confirmGrant, IMonocleClock? clock = null,
        Func<GrantPrompt, bool>? confirmGrantDetailed = null)
    {
        DataDir = dataDir;
        Clock = clock ?? new SystemClock();
        Initialize(dataDir, mandates => new NavigationGate(mandates, confirmGrant, OnGranted, null, confirmGrantDetailed));
    }

    private void Initialize(string dataDir, Func<MandateManager, NavigationGate> gateFactory)
    {
        Directory.CreateDirectory(DataDir);

        // Starts empty, so a missing journal file yields an empty store rather than an error.
        Store = new ReceiptStore(Clock);
        if (File.Exists(JournalPath))
        {
            try
            {
                // Any exception from reading or importing the journal takes the catch path, not
                // only a chain mismatch.
                Store = ReceiptStore.ImportData(File.ReadAllText(JournalPath, Encoding.UTF8), Clock, null);
            }
            catch (Exception e)
            {
                // The quarantine name carries the UTC time to the second, and the move keeps the
                // original bytes.
                JournalQuarantinePath = Path.Combine(DataDir, $"journal.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}.jsonl");
                File.Move(JournalPath, JournalQuarantinePath);
                Store = new ReceiptStore(Clock);
                JournalQuarantined = true;
                // When no sequence is known, the warning text names "an unparseable journal entry"
                // instead of a sequence number.
                JournalDivergenceSequence = e is JournalImportException ix && ix.Kind == "chainMismatch" ? ix.Sequence : null;
                JournalIntegrityWarning =
                    "RECEIPT JOURNAL INTEGRITY WARNING — the receipt chain diverges at " +
                    (JournalDivergenceSequence is int s ? $"sequence {s}" : "an unparseable journal entry") +
                    $" ({e.Message}). The diverged journal was NOT trusted; its bytes were preserved unchanged as evidence at " +
                    $"{JournalQuarantinePath}. A fresh journal was started only after this quarantine — it was not silently substituted.";
            }
        }

        // The vault is made after the journal is settled, so it is bound to the final Store,
        // whether that store was imported or freshly started after quarantine.
        var environment = VaultEnvironment.Live(new FileInstallKeyStore(KeyPath));
        Vault = environment.MakeVault(Store);
        if (File.Exists(VaultPath))
        {
            try
            {
                // Any failure to restore the vault moves vault.bin aside, starts an empty vault on
                // the same Store and sets VaultQuarantined.
                Vault.RestoreFromAtRest(File.ReadAllBytes(VaultPath));
            }
            catch (Exception)
            {
                File.Move(VaultPath, Path.Combine(DataDir, $"vault.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}.bin"));
                Vault = environment.MakeVault(Store);
                VaultQuarantined = true;
            }
        }

        // The mandates are created after the vault. The gate comes from the factory only once the
        // mandates exist.
        Mandates = new MandateManager(Store, Clock);
        Gate = gateFactory(Mandates);

        // Collects the mandate IDs of every revoke or expire receipt in the journal. A grant that
        // the journal records as revoked therefore stays revoked even if its vault entry survived.
        var revokedIDs = new HashSet<string>();
        foreach (var r in Store.Receipts)
        {
            if (r.OperationClass is OperationClass.MandateRevoke or OperationClass.MandateExpire)
            {
                if (r.MandateID != null) revokedIDs.Add(r.MandateID);
            }
        }
        foreach (var id in revokedIDs)
            Mandates.RestoreRevoked(id);

        // Restores a vault entry only if it is an "account-grant" entry, is not revoked,
        // deserializes, carries an ID that matches the entry ID, and has not expired at
        // Clock.Now(). Entries that fail to parse are skipped silently.
        foreach (var entry in Vault.Entries)
        {
            if (entry.Kind != "account-grant")
                continue;
            if (revokedIDs.Contains(entry.Id))
                continue;
            try
            {
                var mandate = Mandate.Deserialize(entry.Value);
                if (mandate.Id == entry.Id && !mandate.IsExpired(Clock.Now()))
                    Mandates.RestoreMandate(mandate);
            }
            catch (Exception)
            {
                // opaque entry; skipped
            }
        }
    }

    /// <summary>
    /// Stores the serialized mandate under its own ID with kind "account-grant", the kind
    /// Initialize restores from. The method then writes the vault before the journal.
    /// </summary>
    private void OnGranted(Mandate m)
    {
        Vault.Put(new VaultEntry(m.Id, "account-grant", m.OriginScope, m.Serialize(), m.ExpiresAt));
        PersistVault();
        PersistJournal();
    }

    /// <summary>The journal's record of whether this origin had ever been refused — the durable
    /// cross-session side of web-behaviour-contract.md §3.3's "format denied earlier" rule.</summary>
    public bool WasRefusedEarlier(string origin) => Mandates.WasRefusedEarlier(origin);

    public GateResult GateNavigation(string url) => GateNavigation(url, null);

    /// <summary>When <paramref name="initiatedFromUrl"/> is given, the prompt names the
    /// NAVIGATION's own origin (the gate's own contract unchanged); the initiating origin, when
    /// different, is carried separately in the prompt's context.</summary>
    public GateResult GateNavigation(string url, string? initiatedFromUrl)
    {
        // An Allow clears the origin's echo, so any later refusal there is journalled fresh.
        // Otherwise, if the newest receipt is a Refusal or PromptDismissed, that receipt becomes
        // the origin's echo. The journal is written in every case.
        var result = Gate.GateNavigation(url, initiatedFromUrl);
        var origin = Origin.Of(url);
        if (result.Decision == NavigationDecision.Allow)
        {
            _refusalEcho.Remove(origin);
        }
        else if (Store.Count > 0)
        {
            var last = Store.Receipts[Store.Count - 1];
            if (last.OperationClass == OperationClass.Refusal || last.OperationClass == OperationClass.PromptDismissed)
                _refusalEcho[origin] = last;
        }
        PersistJournal();
        return result;
    }

    public bool RequestGrant(string origin)
    {
        // A successful grant clears the origin's echo, as an Allow does in GateNavigation.
        var granted = Gate.RequestGrant(origin);
        if (granted) _refusalEcho.Remove(Origin.Of(origin));
        PersistJournal();
        return granted;
    }

    /// <summary>With a mandate in force, journals [Fetch]; without one there is no mandate
    /// operation to record, so echo the prior refusal receipt if one exists, else journal one
    /// refusal.</summary>
    public Receipt RecordNavigationCompleted(string url, string bytesHash, string? title)
    {
        // With no mandate, the first call for an origin appends one Refusal and stores it as the
        // echo. For example, two completions on an ungranted origin yield one receipt: the second
        // call returns the same receipt and writes nothing.
        var mandate = Mandates.MandateInForce(url);
        if (mandate == null)
        {
            if (_refusalEcho.TryGetValue(Origin.Of(url), out var prior)) return prior;
            var refusal = Store.Append(url, "", null, OperationClass.Refusal,
                new Dictionary<string, string> { ["event"] = "navigation-completed-without-mandate", ["reason"] = ReasonCodes.NoMandateInForce });
            _refusalEcho[Origin.Of(url)] = refusal;
            PersistJournal();
            return refusal;
        }
        var details = new Dictionary<string, string> { ["event"] = "navigation-completed" };
        // The title is added only when it is non-empty.
        if (!string.IsNullOrEmpty(title))
            details["title"] = title!;
        // An empty or null hash is logged in the details as "unavailable-in-shell", while the
        // receipt's own hash field is "".
        if (string.IsNullOrEmpty(bytesHash))
            details["bytesHash"] = "unavailable-in-shell";
        var receipt = Store.Append(url, bytesHash ?? "", mandate.Id, OperationClass.Fetch, details);
        PersistJournal();
        return receipt;
    }

    /// <inheritdoc cref="RecordNavigationCompleted"/>
    public Receipt RecordNavigationFailed(string url, string errorStatus)
    {
        // This follows the same echo logic as RecordNavigationCompleted, and a null errorStatus is
        // recorded as "".
        var mandate = Mandates.MandateInForce(url);
        if (mandate == null)
        {
            if (_refusalEcho.TryGetValue(Origin.Of(url), out var prior)) return prior;
            var refusal = Store.Append(url, "", null, OperationClass.Refusal,
                new Dictionary<string, string> { ["event"] = "navigation-failed", ["error"] = errorStatus ?? "", ["reason"] = ReasonCodes.NoMandateInForce });
            _refusalEcho[Origin.Of(url)] = refusal;
            PersistJournal();
            return refusal;
        }
        var receipt = Store.Append(url, "", mandate.Id, OperationClass.Fetch,
            new Dictionary<string, string> { ["event"] = "navigation-failed", ["error"] = errorStatus ?? "" });
        PersistJournal();
        return receipt;
    }

    /// <summary>A download intercepted at policy and cancelled — this build wires no download
    /// consumer — journalling the cancellation.</summary>
    public Receipt RecordDownloadCancelled(string downloadUrl, string? sourceUrl)
    {
        // A cancellation is journalled whether or not a mandate is in force; without one, the
        // receipt carries a null mandate ID.
        var mandate = Mandates.MandateInForce(downloadUrl);
        var details = new Dictionary<string, string>
        {
            ["event"] = "download-cancelled",
            ["reason"] = "downloads-not-wired-in-this-build",
        };
        // The source origin is recorded only when a non-empty source URL is given.
        if (!string.IsNullOrEmpty(sourceUrl)) details["sourceOrigin"] = Origin.Of(sourceUrl!);
        var receipt = Store.Append(downloadUrl, "", mandate?.Id, OperationClass.DownloadCancelled, details);
        PersistJournal();
        return receipt;
    }

    /// <summary>Journals the outcome a download-disposition response produced (logged
    /// `download-fetch`). When the initiating origin has no mandate in force, journals a refusal
    /// naming what happened instead.</summary>
    public Receipt RecordDownloadFetch(string initiatingUrl, string downloadUrl)
    {
        // The mandate is looked up for the initiating URL, not the download URL. This path has no
        // echo, so each call without a mandate appends a new refusal.
        var mandate = Mandates.MandateInForce(initiatingUrl);
        if (mandate == null)
        {
            var refusal = Store.Append(initiatingUrl, "", null, OperationClass.Refusal,
                new Dictionary<string, string>
                {
                    ["event"] = "download-without-mandate",
                    ["reason"] = ReasonCodes.NoMandateInForce,
                });
            PersistJournal();
            return refusal;
        }
        var details = new Dictionary<string, string>
        {
            ["event"] = "download-fetch",
            ["disposition"] = "response-was-a-download",
        };
        if (!string.IsNullOrEmpty(downloadUrl)) details["downloadOrigin"] = Origin.Of(downloadUrl);
        var receipt = Store.Append(initiatingUrl, "", mandate.Id, OperationClass.Fetch, details);
        PersistJournal();
        return receipt;
    }

    public void PersistJournal()
    {
        // Writes a UTF-8 file without a byte-order mark to a .tmp file, then moves it over the
        // journal. The journal is replaced by one move instead of being truncated and rewritten in
        // place.
        var tmp = JournalPath + ".tmp";
        File.WriteAllText(tmp, Store.ExportData(), new UTF8Encoding(false));
        File.Move(tmp, JournalPath, overwrite: true);
    }

    public void PersistVault()
    {
        // Uses the same temp-file-then-move replacement as PersistJournal, applied to the vault's
        // at-rest bytes.
        var tmp = VaultPath + ".tmp";
        File.WriteAllBytes(tmp, Vault.SerializedAtRest());
        File.Move(tmp, VaultPath, overwrite: true);
    }
}
