/*
 * Translates between typed refusal reasons, mandate error kinds and the string codes written into
 * receipt "reason" entries. It also maps operation classes to their wire names and journal groups.
 * Of and Parse invert each other for the six named reasons. The only odd pairing is
 * PromptDismissed, whose code is "prompt-unanswered". Unknown maps to the empty string, and any
 * unrecognised string parses back to Unknown.
 */
namespace PelraNor.Monocle.Core;

/// <summary>Stable reason codes for a navigation refusal, logged in the receipt's `reason` entry.</summary>
public static class ReasonCodes
{
    public const string NoMandateInForce = "no-mandate-in-force";
    public const string MandateExpired = "mandate-expired";
    public const string MandateRevoked = "mandate-revoked";
    public const string GrantClassMissing = "grant-class-missing";
    public const string MandateNotInForce = "mandate-not-in-force";
    public const string PromptUnanswered = "prompt-unanswered";

    /// <summary>
    /// Unknown and any unlisted value give "". For example, Of(PromptDismissed) is
    /// "prompt-unanswered", and Parse of that string returns PromptDismissed.
    /// </summary>
    public static string Of(RefusalReason reason) => reason switch
    {
        RefusalReason.NoMandateInForce => NoMandateInForce,
        RefusalReason.MandateExpired => MandateExpired,
        RefusalReason.MandateRevoked => MandateRevoked,
        RefusalReason.GrantClassMissing => GrantClassMissing,
        RefusalReason.MandateNotInForce => MandateNotInForce,
        RefusalReason.PromptDismissed => PromptUnanswered,
        _ => "",
    };

    public static RefusalReason Parse(string code) => code switch
    {
        NoMandateInForce => RefusalReason.NoMandateInForce,
        MandateExpired => RefusalReason.MandateExpired,
        MandateRevoked => RefusalReason.MandateRevoked,
        GrantClassMissing => RefusalReason.GrantClassMissing,
        MandateNotInForce => RefusalReason.MandateNotInForce,
        PromptUnanswered => RefusalReason.PromptDismissed,
        _ => RefusalReason.Unknown,
    };

    /// <summary>
    /// Only four error kinds are mapped, and any other kind becomes Unknown. MandateNotInForce is
    /// never produced here.
    /// </summary>
    public static RefusalReason FromError(MandateErrorKind kind) => kind switch
    {
        MandateErrorKind.NoMandateInForce => RefusalReason.NoMandateInForce,
        MandateErrorKind.GrantClassMissing => RefusalReason.GrantClassMissing,
        MandateErrorKind.Revoked => RefusalReason.MandateRevoked,
        MandateErrorKind.Expired => RefusalReason.MandateExpired,
        _ => RefusalReason.Unknown,
    };

    /// <summary>
    /// Anything other than Expired or Revoked collapses to "mandate-not-in-force".
    /// NoMandateInForce, for example, yields "mandate-not-in-force", not "no-mandate-in-force".
    /// </summary>
    public static string LivenessCode(MandateErrorKind kind) => kind switch
    {
        MandateErrorKind.Expired => MandateExpired,
        MandateErrorKind.Revoked => MandateRevoked,
        _ => MandateNotInForce,
    };
}

/// <summary>String operationClass wire names mirroring the Rust OperationClass serde renames.</summary>
public static class OperationClassNames
{
    /// <summary>
    /// FromRaw scans this same map, so wire names must stay distinct for a round trip. ToRaw throws
    /// KeyNotFoundException for any enum value missing from the map.
    /// </summary>
    private static readonly Dictionary<OperationClass, string> ToRawMap = new()
    {
        [OperationClass.Fetch] = "fetch",
        [OperationClass.Summary] = "summary",
        [OperationClass.Question] = "question",
        [OperationClass.Extraction] = "extraction",
        [OperationClass.Action] = "action",
        [OperationClass.MandateGrant] = "mandateGrant",
        [OperationClass.MandateRevoke] = "mandateRevoke",
        [OperationClass.MandateExpire] = "mandateExpire",
        [OperationClass.Egress] = "egress",
        [OperationClass.Refusal] = "refusal",
        [OperationClass.WallFreeze] = "wallFreeze",
        [OperationClass.WallComplete] = "wallComplete",
        [OperationClass.WallResume] = "wallResume",
        [OperationClass.VaultUse] = "vaultUse",
        [OperationClass.PageWitness] = "pageWitness",
        [OperationClass.FormFill] = "formFill",
        [OperationClass.ConsentExecution] = "consentExecution",
        [OperationClass.ChainVerification] = "chainVerification",
        [OperationClass.DownloadCancelled] = "downloadCancelled",
        [OperationClass.PromptDismissed] = "promptDismissed",
    };

    public static string ToRaw(OperationClass c) => ToRawMap[c];

    /// <summary>
    /// The comparison is exact and case-sensitive; an unlisted name throws ArgumentException.
    /// </summary>
    public static OperationClass FromRaw(string raw)
    {
        foreach (var kv in ToRawMap)
            if (kv.Value == raw) return kv.Key;
        throw new ArgumentException("unknown operationClass: " + raw);
    }

    /// <summary>
    /// Unlisted classes, including Fetch, Refusal, DownloadCancelled and PromptDismissed, fall into
    /// "aiOperations".
    /// </summary>
    public static string JournalClass(OperationClass c) => c switch
    {
        OperationClass.MandateGrant or OperationClass.MandateRevoke or OperationClass.MandateExpire => "mandates",
        OperationClass.WallFreeze or OperationClass.WallComplete or OperationClass.WallResume => "wallEvents",
        OperationClass.VaultUse => "vaultUse",
        OperationClass.PageWitness => "pageWitnesses",
        OperationClass.FormFill => "formFills",
        OperationClass.ConsentExecution => "consentExecutions",
        _ => "aiOperations",
    };
}
