/*
 * Supplies clocks for the IMonocleClock interface, one reading real UTC time and one advanced by
 * hand, plus the single timestamp format used for mandate and vault times.
 */
using System.Globalization;

namespace PelraNor.Monocle.Core;

public sealed class SystemClock : IMonocleClock
{
    public DateTimeOffset Now() => DateTimeOffset.UtcNow;
}

public sealed class FixedClock : IMonocleClock
{
    public DateTimeOffset Current;
    public FixedClock(DateTimeOffset d) { Current = d; }
    public DateTimeOffset Now() => Current;
    public void Advance(TimeSpan by) { Current = Current.Add(by); }
}

/// <summary>Formats UTC timestamps as "yyyy-MM-dd'T'HH:mm:ss'Z'" and parses them back.</summary>
public static class TimeFormat
{
    /// <summary>
    /// Fractional seconds are dropped, so 10:00:00.9 UTC formats as …T10:00:00Z.
    /// </summary>
    public static string String(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static DateTimeOffset? Date(string? s)
    {
        // A string without an offset is read as UTC; null or unparseable input gives null.
        if (s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset r)) return r;
        return null;
    }
}
