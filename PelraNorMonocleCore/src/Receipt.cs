/*
 * Each receipt is an immutable journal event whose seal is the SHA-256 hex of the canonical JSON
 * of its flattened body. The constructor copies the detail entries, CanonicalBody turns every
 * field except Seal into a string map, and ComputeSeal hashes that map. Because the seal is left
 * out of its own input, a receipt built with an empty seal computes the same seal as the final
 * one. Equality compares every field and the detail entries by content, and the hash code comes
 * from the seal alone.
 */
using System;
using System.Collections.Generic;

namespace PelraNor.Monocle.Core;

/// <summary>
/// A Monocle receipt. The journal is a compact seal chain.
/// A receipt is a sealed event: sequence, page URL, bytes hash, fetch
/// time, optional mandate, operation class, detail, previous seal and
/// its own seal.
/// </summary>
public sealed class Receipt : IEquatable<Receipt>
{
    public int Sequence { get; }
    public string PageURL { get; }
    public string BytesHash { get; }
    public string FetchTime { get; }
    public string? MandateID { get; }
    public OperationClass OperationClass { get; }
    public IReadOnlyDictionary<string, string> Detail { get; }

    /// <summary>Hash of the previous receipt, chaining events.</summary>
    public string PreviousHash { get; }

    /// <summary>This receipt's own seal.</summary>
    public string Seal { get; }

    public Receipt(
        int sequence,
        string pageURL,
        string bytesHash,
        string fetchTime,
        string? mandateID,
        OperationClass operationClass,
        IDictionary<string, string> detail,
        string previousHash,
        string seal)
    {
        Sequence = sequence;
        PageURL = pageURL;
        BytesHash = bytesHash;
        FetchTime = fetchTime;
        MandateID = mandateID;
        OperationClass = operationClass;
        // Copying the entries means later changes to the caller's dictionary cannot alter a sealed
        // receipt; a null detail becomes an empty map.
        Detail = new Dictionary<string, string>(detail ?? new Dictionary<string, string>());
        PreviousHash = previousHash;
        Seal = seal;
    }

    /// <summary>Canonical body (everything except the seal).</summary>
    public Dictionary<string, string> CanonicalBody()
    {
        var body = new Dictionary<string, string>
        {
            ["sequence"] = Sequence.ToString(),
            ["pageURL"] = PageURL,
            ["bytesHash"] = BytesHash,
            ["fetchTime"] = FetchTime,
            ["operationClass"] = OperationClassNames.ToRaw(OperationClass),
            ["previousHash"] = PreviousHash,
        };
        // A null mandate leaves the key out of the body entirely, so it hashes differently from an
        // empty-string mandate.
        if (MandateID is not null)
        {
            body["mandateID"] = MandateID;
        }
        // The "detail." prefix keeps detail keys apart from top-level fields: a detail key
        // "sequence" becomes "detail.sequence" and cannot overwrite the real sequence.
        foreach (var kv in Detail)
        {
            body["detail." + kv.Key] = kv.Value;
        }
        return body;
    }

    /// <summary>Compute this receipt's seal.</summary>
    public string ComputeSeal() =>
        Sha256.HashHex(CanonicalJSON.Encode(CanonicalBody()));

    public bool Equals(Receipt? other)
    {
        if (other is null)
        {
            return false;
        }
        if (Sequence != other.Sequence
            || PageURL != other.PageURL
            || BytesHash != other.BytesHash
            || FetchTime != other.FetchTime
            || MandateID != other.MandateID
            || OperationClass != other.OperationClass
            || PreviousHash != other.PreviousHash
            || Seal != other.Seal)
        {
            return false;
        }
        // Matching counts plus a successful lookup for every key proves both maps hold the same
        // pairs, whatever their enumeration order.
        if (Detail.Count != other.Detail.Count)
        {
            return false;
        }
        foreach (var kv in Detail)
        {
            if (!other.Detail.TryGetValue(kv.Key, out var v) || v != kv.Value)
            {
                return false;
            }
        }
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as Receipt);

    /// <summary>
    /// Receipts that are Equals share a seal, so hashing on the seal alone stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => Seal?.GetHashCode() ?? 0;
}
