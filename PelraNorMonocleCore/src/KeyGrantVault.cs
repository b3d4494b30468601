/*
 * Keeps an in-memory list of secret entries that is sealed as a whole for storage. EncodeEntries
 * turns the entries into a JSON array, an IVaultCipher seals it with a key, and RestoreFromAtRest
 * runs the same path in reverse. Every store, every successful read and every cipher switch
 * appends a receipt to the shared ReceiptStore; the receipt carries kind and label but never the
 * value. AdoptCipher re-seals the entries under a new cipher and checks that the result decodes to
 * the same entries before it switches. The file also holds the mandate record, its canonical JSON
 * form, and the token mappings that serialization uses.
 */
using System.Text.Json;

namespace PelraNor.Monocle.Core;

/// <summary>One vault entry, with an optional expiry.</summary>
public sealed class VaultEntry : IEquatable<VaultEntry>
{
    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string Value { get; }
    /// <summary>
    /// ExpiresAt is an optional timestamp string that RenewalPrompts reads through TimeFormat.Date;
    /// a value that fails to parse produces no prompt.
    /// </summary>
    public string? ExpiresAt { get; }

    public VaultEntry(string id, string kind, string label, string value, string? expiresAt)
    {
        Id = id;
        Kind = kind;
        Label = label;
        Value = value;
        ExpiresAt = expiresAt;
    }

    /// <summary>
    /// Compares all five fields by value; AdoptCipher uses this to compare each re-read entry with
    /// the original at the same position.
    /// </summary>
    public bool Equals(VaultEntry? other) =>
        other != null && Id == other.Id && Kind == other.Kind
        && Label == other.Label && Value == other.Value
        && ExpiresAt == other.ExpiresAt;

    public override bool Equals(object? obj) => Equals(obj as VaultEntry);
    /// <summary>
    /// Hashes Id only; entries that are equal under Equals share an Id, so equal entries always
    /// hash alike.
    /// </summary>
    public override int GetHashCode() => Id?.GetHashCode() ?? 0;
}

/// <summary>A renewal prompt for an expiring vault item.</summary>
public sealed class RenewalPrompt
{
    public string Kind { get; }     // "oneDay" | "sevenDay"
    public string EntryID { get; }
    public RenewalPrompt(string kind, string entryID) { Kind = kind; EntryID = entryID; }
}

/// <summary>Vault of entries sealed at rest by a pluggable cipher; stores, reads
/// and cipher migrations are recorded in the receipt store.</summary>
public sealed class KeyGrantVault
{
    /// <summary>
    /// _cipher and _key change together only in AdoptCipher, after the re-sealed copy has been
    /// checked; SerializedAtRest and RestoreFromAtRest always use the current pair.
    /// </summary>
    private IVaultCipher _cipher;
    private byte[] _key;
    private readonly ReceiptStore _store;
    /// <summary>
    /// Insertion order is kept, and it is the order EncodeEntries writes.
    /// </summary>
    private List<VaultEntry> _entries = new List<VaultEntry>();

    public KeyGrantVault(ReceiptStore store, IVaultCipher cipher, byte[] key)
    {
        _store = store;
        _cipher = cipher;
        _key = key;
    }

    public IReadOnlyList<VaultEntry> Entries => _entries;
    public string CipherIdentifier => _cipher.CipherIdentifier;

    public void Put(VaultEntry entry)
    {
        // Removing by Id first keeps at most one entry per Id; putting an existing Id again
        // replaces that entry and moves it to the end of the list.
        _entries.RemoveAll(e => e.Id == entry.Id);
        _entries.Add(entry);
        // The store receipt records kind and label only, so the secret value stays out of the
        // journal.
        _store.Append("monocle://vault", "", null, OperationClass.VaultUse,
            new Dictionary<string, string> { ["event"] = "store", ["kind"] = entry.Kind, ["label"] = entry.Label });
    }

    public VaultEntry? Get(string id)
    {
        VaultEntry? e = _entries.Find(x => x.Id == id);
        // A read receipt is appended only when the Id is found; a miss returns null and leaves no
        // journal entry.
        if (e != null)
            _store.Append("monocle://vault", "", null, OperationClass.VaultUse,
                new Dictionary<string, string> { ["event"] = "read", ["kind"] = e.Kind, ["label"] = e.Label });
        return e;
    }

    internal static byte[] EncodeEntries(IReadOnlyList<VaultEntry> entries)
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes it into the stream before ToArray
        // reads the buffer.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartArray();
            foreach (VaultEntry e in entries)
            {
                w.WriteStartObject();
                // Properties are written in alphabetical order, and expiresAt is left out entirely
                // when it is null, so equal lists always encode to the same bytes.
                if (e.ExpiresAt != null) w.WriteString("expiresAt", e.ExpiresAt);
                w.WriteString("id", e.Id);
                w.WriteString("kind", e.Kind);
                w.WriteString("label", e.Label);
                w.WriteString("value", e.Value);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        return ms.ToArray();
    }

    internal static List<VaultEntry> DecodeEntries(byte[] json)
    {
        var result = new List<VaultEntry>();
        using var doc = JsonDocument.Parse(json);
        // The root must be a JSON array, or EnumerateArray throws InvalidOperationException; a
        // missing id, kind, label or value throws from GetProperty.
        foreach (JsonElement el in doc.RootElement.EnumerateArray())
        {
            string? expires = null;
            // An expiresAt that is absent, null or not a string decodes as null instead of
            // failing.
            if (el.TryGetProperty("expiresAt", out JsonElement exp) && exp.ValueKind == JsonValueKind.String)
                expires = exp.GetString();
            result.Add(new VaultEntry(
                el.GetProperty("id").GetString()!,
                el.GetProperty("kind").GetString()!,
                el.GetProperty("label").GetString()!,
                el.GetProperty("value").GetString()!,
                expires));
        }
        return result;
    }

    /// <summary>
    /// Encodes the current list and seals it with the current cipher and key; RestoreFromAtRest
    /// takes this output back.
    /// </summary>
    public byte[] SerializedAtRest() => _cipher.Encrypt(EncodeEntries(_entries), _key);

    public void RestoreFromAtRest(byte[] data)
    {
        // Replaces the whole list; if decryption or decoding throws, the assignment does not
        // happen and the previous entries stay.
        _entries = DecodeEntries(_cipher.Decrypt(data, _key));
    }

    public void AdoptCipher(IVaultCipher newCipher, byte[] newKey)
    {
        byte[] plain = EncodeEntries(_entries);
        byte[] resealed = newCipher.Encrypt(plain, newKey);
        // Verify the sealed bytes round-trip BEFORE adopting: copy, verify,
        // replace — a failed verify leaves the old cipher in place.
        List<VaultEntry> reread = DecodeEntries(newCipher.Decrypt(resealed, newKey));
        // The count check comes first so the loop below can compare position by position; a
        // mismatch raises AuthenticationFailed before any state changes.
        if (reread.Count != _entries.Count) throw new VaultCipherException(VaultCipherErrorKind.AuthenticationFailed, 0);
        for (int i = 0; i < reread.Count; i++)
        {
            // The comparison is by position and full value equality, so reordered or altered
            // entries fail the check.
            if (!reread[i].Equals(_entries[i])) throw new VaultCipherException(VaultCipherErrorKind.AuthenticationFailed, 0);
        }
        // The old identifier is read before _cipher is replaced so that the receipt can name both
        // ciphers.
        string from = _cipher.CipherIdentifier;
        _cipher = newCipher;
        _key = newKey;
        // content-free migration receipt: cipher names + counts only.
        _store.Append("monocle://vault", "", null, OperationClass.VaultUse,
            new Dictionary<string, string>
            {
                ["event"] = "cipher-migration", ["from"] = from, ["to"] = newCipher.CipherIdentifier,
                ["items"] = _entries.Count.ToString()
            });
    }

    /// <summary>MigrateSerializedAtRest: re-seal serialized at-rest bytes under the new cipher.</summary>
    public static byte[] MigrateSerializedAtRest(byte[] data, IVaultCipher fromCipher, byte[] fromKey,
        IVaultCipher toCipher, byte[] toKey)
    {
        // Works on bytes only, touches no vault instance and appends no receipt; exceptions from
        // either cipher or from decoding propagate to the caller.
        List<VaultEntry> entries = DecodeEntries(fromCipher.Decrypt(data, fromKey));
        return toCipher.Encrypt(EncodeEntries(entries), toKey);
    }

    /// <summary>RenewalPrompts(now:): one-day and seven-day prompts per expiring item.</summary>
    public List<RenewalPrompt> RenewalPrompts(DateTimeOffset now)
    {
        var prompts = new List<RenewalPrompt>();
        foreach (VaultEntry e in _entries)
        {
            if (e.ExpiresAt == null) continue;
            DateTimeOffset? exp = TimeFormat.Date(e.ExpiresAt);
            if (exp == null) continue;
            // TotalDays is fractional: an expiry 36 hours ahead gives 1.5 and a sevenDay prompt,
            // and 12 hours ahead gives 0.5 and a oneDay prompt.
            double until = (exp.Value - now).TotalDays;
            // The bands are (0,1] for oneDay and (1,7] for sevenDay, so exactly 1.0 counts as
            // oneDay. Items already expired or more than seven days out get no prompt, and each
            // entry yields at most one prompt.
            if (until <= 1.0 && until > 0.0) prompts.Add(new RenewalPrompt("oneDay", e.Id));
            else if (until <= 7.0 && until > 1.0) prompts.Add(new RenewalPrompt("sevenDay", e.Id));
        }
        return prompts;
    }
}

/// <summary>kind tokens for GrantEntry, as serialized in mandate JSON.</summary>
public static class GrantEntryNames
{
    /// <summary>
    /// The token is the enum member name lowercased in full, so GrantEntry.Navigate gives
    /// "navigate".
    /// </summary>
    public static string ToRaw(GrantEntry e) => e.ToString().ToLowerInvariant();

    public static GrantEntry FromRaw(string raw)
    {
        foreach (GrantEntry e in Enum.GetValues(typeof(GrantEntry)))
        {
            // Scans the enum's values linearly and compares tokens exactly and case-sensitively;
            // no match throws ArgumentException.
            if (ToRaw(e) == raw) return e;
        }
        throw new ArgumentException("unknown grant entry: " + raw);
    }
}

public static class DataClassNames
{
    /// <summary>
    /// Tokens are explicit camelCase strings; any value outside the three mapped members throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ToRaw(DataClass c) => c switch
    {
        DataClass.PageContent => "pageContent",
        DataClass.Egress => "egress",
        DataClass.VaultedFacts => "vaultedFacts",
        _ => throw new ArgumentOutOfRangeException()
    };

    public static DataClass FromRaw(string raw)
    {
        foreach (DataClass c in Enum.GetValues(typeof(DataClass)))
        {
            // Calls ToRaw on each enum value in turn, so FromRaw accepts exactly the tokens ToRaw
            // produces; anything else throws ArgumentException.
            if (ToRaw(c) == raw) return c;
        }
        throw new ArgumentException("unknown data class: " + raw);
    }
}

/// <summary>A bounded authorization grant for one origin scope, with grants,
/// data classes and a lifetime.</summary>
public sealed class Mandate : IEquatable<Mandate>
{
    public string Id { get; }
    public string OriginScope { get; }
    public IReadOnlyCollection<GrantEntry> Grants { get; }
    public IReadOnlyCollection<DataClass> DataClasses { get; }
    public string GrantedAt { get; }
    public string ExpiresAt { get; }

    public Mandate(string id, string originScope, IEnumerable<GrantEntry> grants, IEnumerable<DataClass> dataClasses,
        string grantedAt, string expiresAt)
    {
        Id = id;
        OriginScope = originScope;
        // Grants and data classes are copied into sets, so duplicates collapse and iteration order
        // carries no meaning; Serialize sorts them to get a stable order.
        Grants = new HashSet<GrantEntry>(grants);
        DataClasses = new HashSet<DataClass>(dataClasses);
        GrantedAt = grantedAt;
        ExpiresAt = expiresAt;
    }

    /// <summary>
    /// Membership check on the stored set.
    /// </summary>
    public bool HasGrant(GrantEntry e) => Grants.Contains(e);

    public bool Validate()
    {
        // An empty data-class set is allowed, but an empty grant set makes the mandate invalid.
        if (string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(OriginScope) || Grants.Count == 0) return false;
        DateTimeOffset? grantedDate = TimeFormat.Date(GrantedAt);
        DateTimeOffset? expiresDate = TimeFormat.Date(ExpiresAt);
        if (grantedDate == null || expiresDate == null) return false;
        // Expiry must fall strictly after grant time, so equal timestamps are rejected. For the
        // cap below, a grant at 10:00:00 that expires at 10:00:02 the next day spans 24h 2s and
        // passes, while 10:00:03 fails.
        if (expiresDate <= grantedDate) return false;
        // lifetimeCap: two-second arithmetic tolerance
        return expiresDate.Value - grantedDate.Value <= MandateManager.MaxLifetime.Add(TimeSpan.FromSeconds(2));
    }

    public bool IsExpired(DateTimeOffset now)
    {
        DateTimeOffset? expiresDate = TimeFormat.Date(ExpiresAt);
        // An unparseable expiry counts as already expired, and so does the exact expiry instant,
        // because now >= expiry holds there.
        if (expiresDate == null) return true;
        return now >= expiresDate.Value;
    }

    /// <summary>
    /// Grants and data classes compare as sets, so order differences do not matter; MandateManager
    /// relies on this equality through List.Contains.
    /// </summary>
    public bool Equals(Mandate? other)
    {
        if (other == null) return false;
        return Id == other.Id && OriginScope == other.OriginScope
            && new HashSet<GrantEntry>(Grants).SetEquals(other.Grants)
            && new HashSet<DataClass>(DataClasses).SetEquals(other.DataClasses)
            && GrantedAt == other.GrantedAt && ExpiresAt == other.ExpiresAt;
    }

    public override bool Equals(object? obj) => Equals(obj as Mandate);
    /// <summary>
    /// Hashes Id only, which stays consistent with Equals because equal mandates share an Id.
    /// </summary>
    public override int GetHashCode() => Id?.GetHashCode() ?? 0;

    /// <summary>Canonical mandate JSON: sorted keys, sorted arrays —
    /// {id, originScope, grants: [gentries], dataClasses: [dclasses], grantedAt, expiresAt}.</summary>
    public string Serialize()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            // Keys are written by hand in ordinal order (dataClasses, expiresAt, grantedAt,
            // grants, id, originScope), so two equal mandates produce identical strings.
            w.WritePropertyName("dataClasses");
            w.WriteStartArray();
            var dataClassesSorted = new List<string>();
            foreach (DataClass c in DataClasses) dataClassesSorted.Add(DataClassNames.ToRaw(c));
            // Ordinal sorting makes the array order independent of the set's iteration order and
            // of culture.
            dataClassesSorted.Sort(StringComparer.Ordinal);
            foreach (string s in dataClassesSorted) w.WriteStringValue(s);
            w.WriteEndArray();
            w.WriteString("expiresAt", ExpiresAt);
            w.WriteString("grantedAt", GrantedAt);
            w.WritePropertyName("grants");
            w.WriteStartArray();
            var grantsSorted = new List<string>();
            foreach (GrantEntry e in Grants) grantsSorted.Add(GrantEntryNames.ToRaw(e));
            grantsSorted.Sort(StringComparer.Ordinal);
            foreach (string s in grantsSorted) w.WriteStringValue(s);
            w.WriteEndArray();
            w.WriteString("id", Id);
            w.WriteString("originScope", OriginScope);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    public static Mandate Deserialize(string json)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var grants = new List<GrantEntry>();
        // Tokens go through FromRaw, so an unknown grant or data-class name throws
        // ArgumentException, and a missing key throws from GetProperty; the result is not
        // validated here.
        foreach (JsonElement e in root.GetProperty("grants").EnumerateArray())
            grants.Add(GrantEntryNames.FromRaw(e.GetString()!));
        var dataClasses = new List<DataClass>();
        foreach (JsonElement e in root.GetProperty("dataClasses").EnumerateArray())
            dataClasses.Add(DataClassNames.FromRaw(e.GetString()!));
        return new Mandate(
            root.GetProperty("id").GetString()!,
            root.GetProperty("originScope").GetString()!,
            grants, dataClasses,
            root.GetProperty("grantedAt").GetString()!,
            root.GetProperty("expiresAt").GetString()!);
    }
}
