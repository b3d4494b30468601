namespace PelraNor.Monocle.Core;

/// <summary>Decides whether pressing Go/Enter on the current address bar value should
/// re-issue a navigation — the compact shell's repeat-navigation recovery seam
/// (web-behaviour-contract.md §3.3, edge E16): same target as the already-displayed page →
/// no re-issue (still within watch/re-auth); different target → navigate.</summary>
/// <remarks>
/// Mirrors Rust parity `host/src/navigation.rs::should_navigate`.
/// </remarks>
public static class NavigationRetry
{
    /// <inheritdoc cref="NavigationRetry"/>
    public static bool ShouldNavigate(string addressTarget, string shownUri)
    {
        // An empty address never navigates; an empty shown page always does.
        if (string.IsNullOrEmpty(addressTarget)) return false;
        if (string.IsNullOrEmpty(shownUri)) return true;
        // The comparison is case-insensitive over the whole string, so URLs that differ only in
        // path case count as the same target.
        return !string.Equals(addressTarget, shownUri, StringComparison.OrdinalIgnoreCase);
    }
}
