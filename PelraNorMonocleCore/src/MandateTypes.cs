/*
 * Value types passed between MandateManager and its callers: an error kind with optional detail,
 * an exception that carries it, a success-or-failure result, and a cancellable pending operation.
 */
namespace PelraNor.Monocle.Core;

/// <summary>MandateError: a kind, plus the missing grant entry or data class
/// where the kind names one.</summary>
public sealed class MandateError
{
    public MandateErrorKind Kind { get; }
    public GrantEntry? Entry { get; }
    public DataClass? Data { get; }
    /// <summary>
    /// Entry is expected for GrantClassMissing and Data for DataClassMissing; ToString reads them
    /// through .Value, which throws InvalidOperationException when they are null.
    /// </summary>
    public MandateError(MandateErrorKind kind, GrantEntry? entry = null, DataClass? data = null)
    {
        Kind = kind;
        Entry = entry;
        Data = data;
    }

    // The lowercased entry and data-class names are the wire reasons.
    public override string ToString() => Kind switch
    {
        MandateErrorKind.GrantClassMissing => "grantClassMissing(" + GrantEntryNames.ToRaw(Entry!.Value) + ")",
        MandateErrorKind.DataClassMissing => "dataClassMissing(" + DataClassNames.ToRaw(Data!.Value) + ")",
        _ => Kind.ToString(),
    };
}

public sealed class MandateException : Exception
{
    public MandateError Error { get; }
    /// <summary>
    /// The exception message is the error's ToString text.
    /// </summary>
    public MandateException(MandateError error) : base(error.ToString()) { Error = error; }
}

public sealed class AuthorizeResult
{
    public Mandate? Mandate { get; }
    public MandateError? Error { get; }
    /// <summary>
    /// Success is decided by Error alone: Failure sets Error and leaves Mandate null, while Success
    /// leaves Error null.
    /// </summary>
    public bool IsSuccess => Error == null;

    private AuthorizeResult(Mandate? m, MandateError? e)
    {
        Mandate = m;
        Error = e;
    }

    public static AuthorizeResult Success(Mandate m) => new AuthorizeResult(m, null);
    public static AuthorizeResult Failure(MandateError e) => new AuthorizeResult(null, e);
}

/// <summary>A pending operation (id/mandateID/grant/origin/cancelled).</summary>
public sealed class PendingOperation
{
    public string Id { get; }
    public string MandateID { get; }
    public GrantEntry Entry { get; }
    public string Origin { get; }
    /// <summary>
    /// Cancelled is the only mutable member; MandateManager.Revoke sets it and skips operations
    /// already cancelled.
    /// </summary>
    public bool Cancelled { get; set; }
    public PendingOperation(string id, string mandateID, GrantEntry entry, string origin)
    {
        Id = id;
        MandateID = mandateID;
        Entry = entry;
        Origin = origin;
        Cancelled = false;
    }
}
