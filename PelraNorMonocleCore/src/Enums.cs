/*
 * Declares the fixed value sets the core namespace shares for data classes, grants, mandate
 * errors, navigation, operation classes, refusals and vault cipher errors. No member has an
 * explicit number, so each member's value is its position counting from zero.
 */
namespace PelraNor.Monocle.Core;

public enum DataClass
{
    PageContent,
    Egress,
    VaultedFacts,
}

public enum GrantAnswer
{
    Granted,
    Declined,
    Dismissed,
}

public enum GrantEntry
{
    Read,
    Summarize,
    Extract,
    Navigate,
    Fill,
    Click,
    Submit,
}

public enum GrantSource
{
    Chrome,
    PageContent,
}

public enum MandateErrorKind
{
    NotChromeSource,
    InvalidMandate,
    NoMandateInForce,
    OriginOutOfScope,
    GrantClassMissing,
    DataClassMissing,
    Expired,
    Revoked,
}

public enum NavigationDecision
{
    Allow,
    Refuse,
}

public enum OperationClass
{
    Fetch,
    Summary,
    Question,
    Extraction,
    Action,
    MandateGrant,
    MandateRevoke,
    MandateExpire,
    Egress,
    Refusal,
    WallFreeze,
    WallComplete,
    WallResume,
    VaultUse,
    PageWitness,
    FormFill,
    ConsentExecution,
    ChainVerification,
    DownloadCancelled,
    PromptDismissed,
}

public enum RefusalReason
{
    /// <summary>
    /// Unknown comes first, so it is zero, and a default or unset RefusalReason reads as Unknown.
    /// </summary>
    Unknown,
    NoMandateInForce,
    MandateExpired,
    MandateRevoked,
    GrantClassMissing,
    MandateNotInForce,
    PromptDismissed,
}

public enum VaultCipherErrorKind
{
    MalformedEnvelope,
    UnsupportedVersion,
    AuthenticationFailed,
}
