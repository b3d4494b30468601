namespace PelraNor.Monocle.Core;

/// <summary>Info labels the per-store keys are derived under.</summary>
public static class StoreKeyInfo
{
    /// <summary>
    /// Each store gets its own label, so keys taken from one install key stay separate per store;
    /// changing a label changes the key and makes existing data unreadable.
    /// </summary>
    public const string Vault = "monocle/vault";
    public const string PageWitness = "monocle/page-witness";
    public const string ApplyAssist = "monocle/apply-assist";
}
