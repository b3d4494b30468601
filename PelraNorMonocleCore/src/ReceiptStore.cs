using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace PelraNor.Monocle.Core;

/// <summary>
/// Result of verifying the receipt chain.
/// </summary>
/// <param name="Ok">Every receipt's correspondence hash matches.</param>
/// <param name="CheckedCount">Receipts checked.</param>
/// <param name="FirstMismatchSequence">First receipt whose chain or seal does not check out.</param>
/// <param name="Head">The chain's current head hash.</param>
/// <param name="VerifiedAt">ISO-8601 instant of the verification run.</param>
public sealed class ChainVerification(
    bool ok,
    int checkedCount,
    int? firstMismatchSequence,
    string head,
    string verifiedAt)
{
    public bool Ok { get; } = ok;
    public int CheckedCount { get; } = checkedCount;
    public int? FirstMismatchSequence { get; } = firstMismatchSequence;
    public string Head { get; } = head;
    public string VerifiedAt { get; } = verifiedAt;
}

/// <summary>
/// Append-only receipt journal with a hash-chained seal log.
/// Every authority-relevant event gets a sealed receipt with a monotonic
/// sequence and a link to the previous receipt's seal.
/// </summary>
public sealed class ReceiptStore
{
    /// <summary>The all-zero previous-hash seed for the first receipt.</summary>
    public static readonly string GenesisHash = new('0', 64);

    private readonly IMonocleClock _clock;
    private readonly List<Receipt> _receipts = new();

    public ReceiptStore(IMonocleClock? clock = null)
    {
        _clock = clock ?? new SystemClock();
    }

    /// <summary>The journal, oldest-first.</summary>
    public IReadOnlyList<Receipt> Receipts => _receipts;

    /// <summary>
    /// Verification status: populated by <see cref="Verify"/> and
    /// <see cref="VerifyAtLaunch"/>.
    /// </summary>
    public ChainVerification? LastVerification { get; private set; }

    /// <summary>The chain head: the last receipt's seal, or genesis on an empty journal.</summary>
    public string Head => _receipts.Count > 0 ? _receipts[^1].Seal : GenesisHash;

    public int Count => _receipts.Count;

    /// <summary>
    /// Strip the URL hash fragment and query before recording it.
    /// Derived receipts carrying these values as <c>detail</c> entries
    /// are normalised through this same function, so a fragment or query
    /// is never journaled verbatim.
    /// </summary>
    public static string JournalURL(string url)
    {
        // Normalising first means a fragment or query hidden behind TAB/LF/CR or a backslash is
        // still cut.
        var normalized = Origin.WhatwgNormalized(url);
        var cut = normalized.Length;
        var q = normalized.IndexOf('?');
        if (q >= 0 && q < cut)
        {
            cut = q;
        }
        var h = normalized.IndexOf('#');
        if (h >= 0 && h < cut)
        {
            cut = h;
        }
        return normalized[..cut];
    }

    /// <summary>Append a sealed receipt, chaining from <see cref="Head"/>.</summary>
    public Receipt Append(
        string pageURL,
        string bytesHash,
        string? mandateID,
        OperationClass operationClass,
        IDictionary<string, string>? detail = null)
    {
        var journalURL = JournalURL(pageURL);
        var d = new Dictionary<string, string>(detail ?? new Dictionary<string, string>());
        // Only a changed URL gets the hash, so clean URLs carry no extra detail entry.
        if (journalURL != pageURL)
        {
            // Full-URL correlation: hash of the URL before stripping.
            d["pageURLHash"] = Sha256.HashHex(pageURL)[..16];
        }
        // A frozen authorised URL in detail, carrying its fragment or
        // query, is normalised through the same discipline. Only rewrite
        // the entry when something changed, so clean events are logged
        // exactly as given.
        if (d.TryGetValue("frozenPageURL", out var frozen))
        {
            var frozenJournal = JournalURL(frozen);
            if (frozenJournal != frozen)
            {
                d["frozenPageURL"] = frozenJournal;
                // A caller-supplied frozenPageURLHash is kept rather than overwritten.
                if (!d.ContainsKey("frozenPageURLHash"))
                {
                    d["frozenPageURLHash"] = Sha256.HashHex(frozen)[..16];
                }
            }
        }
        // The first receipt gets sequence 0 (-1 + 1) and chains from GenesisHash through Head.
        var pending = new Receipt(
            (_receipts.Count > 0 ? _receipts[^1].Sequence : -1) + 1,
            journalURL,
            bytesHash,
            TimeFormat.String(_clock.Now()),
            mandateID,
            operationClass,
            d,
            Head,
            "");
        // The seal is computed on a sealless copy, since CanonicalBody leaves the seal out; the
        // second receipt then carries it.
        var receipt = new Receipt(
            pending.Sequence,
            pending.PageURL,
            pending.BytesHash,
            pending.FetchTime,
            pending.MandateID,
            pending.OperationClass,
            new Dictionary<string, string>(d),
            pending.PreviousHash,
            pending.ComputeSeal());
        _receipts.Add(receipt);
        return receipt;
    }

    /// <summary>
    /// Walk the journal and check every receipt's correspondence hash and
    /// the chain link.
    /// </summary>
    public ChainVerification Verify()
    {
        var previous = GenesisHash;
        int? firstMismatch = null;
        for (var index = 0; index < _receipts.Count; index++)
        {
            var receipt = _receipts[index];
            // Sequence must equal its index, so a gap, reorder or duplicate fails even with valid
            // seals.
            if (receipt.Sequence != index
                || receipt.PreviousHash != previous
                || receipt.ComputeSeal() != receipt.Seal)
            {
                // Stops at the first failure; receipts after it are not inspected, although
                // CheckedCount still reports the whole journal.
                firstMismatch = receipt.Sequence;
                break;
            }
            previous = receipt.Seal;
        }
        var verification = new ChainVerification(
            firstMismatch is null,
            _receipts.Count,
            firstMismatch,
            Head,
            TimeFormat.String(_clock.Now()));
        LastVerification = verification;
        return verification;
    }

    /// <summary>
    /// Verify the chain is intact <i>and</i> anchored at the
    /// externally held head. A tamper that rewrites the whole log forward
    /// consistently still verifies on its own (<see cref="Verify"/>
    /// recomputes the chain as stored); it cannot forge a match against an
    /// independently held head.
    /// </summary>
    public bool VerifyAnchored(string externalHead)
    {
        if (!Verify().Ok)
        {
            return false;
        }
        // A genesis anchor matches only an empty journal.
        if (externalHead == GenesisHash)
        {
            return _receipts.Count == 0;
        }
        // Any receipt's seal counts as a match, so a journal that has grown past the held head
        // still anchors.
        foreach (var receipt in _receipts)
        {
            if (receipt.Seal == externalHead)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Run the chain self-check at launch and append the result.</summary>
    public ChainVerification VerifyAtLaunch()
    {
        // Verification runs before the launch receipt is appended, so the result describes the
        // journal as found, and the new receipt chains onto it.
        var verification = Verify();
        Append(
            "monocle://journal",
            verification.Head,
            null,
            OperationClass.ChainVerification,
            new Dictionary<string, string>
            {
                ["result"] = verification.Ok ? "verified" : "chain-mismatch",
                ["checked"] = verification.CheckedCount.ToString(),
            });
        return verification;
    }

    /// <summary>
    /// Filter by WHATWG origin string and/or operation class.
    /// </summary>
    public List<Receipt> Filter(string? origin = null, OperationClass? operationClass = null)
    {
        var selected = new List<Receipt>();
        foreach (var receipt in _receipts)
        {
            // Compares the origin of the stored, already-stripped URL against the given string
            // exactly, so the caller must pass a canonical origin.
            if (origin is not null && Origin.Of(receipt.PageURL) != origin)
            {
                continue;
            }
            if (operationClass is not null && receipt.OperationClass != operationClass)
            {
                continue;
            }
            selected.Add(receipt);
        }
        return selected;
    }

    /// <summary>
    /// Export the journal as NDJSON, one canonical-JSON seal per line,
    /// oldest first.
    /// </summary>
    public string ExportData()
    {
        var lines = new List<string>();
        foreach (var receipt in _receipts)
        {
            lines.Add(ExportLine(receipt));
        }
        return string.Join("\n", lines);
    }

    /// <summary>One canonical-JSON seal line: sorted keys, no extra whitespace.</summary>
    internal static string ExportLine(Receipt r)
    {
        // Keys are written by hand in ordinal order to keep each line canonical; a new field must
        // go in its sorted place.
        using var stream = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("bytesHash", r.BytesHash);
            writer.WritePropertyName("detail");
            writer.WriteStartObject();
            var detailKeys = new List<string>(r.Detail.Keys);
            detailKeys.Sort(StringComparer.Ordinal);
            foreach (var key in detailKeys)
            {
                writer.WriteString(key, r.Detail[key]);
            }
            writer.WriteEndObject();
            writer.WriteString("fetchTime", r.FetchTime);
            if (r.MandateID is not null)
            {
                writer.WriteString("mandateID", r.MandateID);
            }
            writer.WriteString("operationClass",
                OperationClassNames.ToRaw(r.OperationClass));
            writer.WriteString("pageURL", r.PageURL);
            writer.WriteString("previousHash", r.PreviousHash);
            writer.WriteString("seal", r.Seal);
            writer.WriteNumber("sequence", r.Sequence);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Parse one canonical-JSON seal line. Detail values stay verbatim strings.</summary>
    internal static Receipt ParseLine(string line)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        var detail = new Dictionary<string, string>();
        if (root.TryGetProperty("detail", out var detailElement) && detailElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in detailElement.EnumerateObject())
            {
                // A non-string detail value throws here rather than being coerced.
                detail[prop.Name] = prop.Value.GetString()!;
            }
        }
        string? mandateID = null;
        if (root.TryGetProperty("mandateID", out var mandateElement) && mandateElement.ValueKind == JsonValueKind.String)
        {
            mandateID = mandateElement.GetString();
        }
        return new Receipt(
            root.GetProperty("sequence").GetInt32(),
            root.GetProperty("pageURL").GetString()!,
            root.GetProperty("bytesHash").GetString()!,
            root.GetProperty("fetchTime").GetString()!,
            mandateID,
            OperationClassNames.FromRaw(root.GetProperty("operationClass").GetString()!),
            detail,
            root.GetProperty("previousHash").GetString()!,
            root.GetProperty("seal").GetString()!);
    }

    /// <summary>
    /// Import the NDJSON into a fresh store (trusted backup restore),
    /// verify the chain, and — when supplied — check the recomputed head.
    /// Throws <see cref="JournalImportException"/> on any non-verifying input.
    /// </summary>
    public static ReceiptStore ImportData(string data, IMonocleClock? clock = null, string? expectedHead = null)
    {
        var store = new ReceiptStore(clock);
        // Blank lines and CRLF line endings are tolerated; anything else that fails to parse
        // throws from ParseLine, not JournalImportException.
        foreach (var raw in (data ?? "").Split('\n'))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            // Lines are added raw, bypassing Append, so Verify is what admits them.
            store._receipts.Add(ParseLine(trimmed));
        }
        var verification = store.Verify();
        if (!verification.Ok)
        {
            // -1 marks no sequence, which cannot occur here since a failed Verify always records
            // one.
            throw new JournalImportException("chainMismatch",
                verification.FirstMismatchSequence ?? -1, null, null);
        }
        // The head is part of what was authenticated; a restore whose
        // recomputed head disagrees is as suspect as a broken chain.
        if (expectedHead is not null && store.Head != expectedHead)
        {
            throw new JournalImportException("headMismatch", -1, expectedHead, store.Head);
        }
        return store;
    }
}

/// <summary>Import rejection kinds.</summary>
public sealed class JournalImportException(string kind, int sequence, string? expected, string? actual)
    : Exception(kind + (kind == "chainMismatch"
        ? "(sequence: " + sequence + ")"
        : "(expected: " + expected + ", actual: " + actual + ")"))
{
    public string Kind { get; } = kind;
    public int Sequence { get; } = sequence;
    public string? Expected { get; } = expected;
    public string? Actual { get; } = actual;
}
