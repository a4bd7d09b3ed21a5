/*
 * Records a point in time as three values: the wall clock, an awake-only counter, and an estimated
 * boot moment. Later it works out how long the machine was actually running between two such
 * samples, so sleep or hibernation does not count. Now takes samples, AwakeTimeSince compares
 * them, and ToString and TryParse carry a sample through text as three tick counts joined by '|'.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ThymeApp;

internal struct FileSearchWatchHeartbeat
{
    public DateTime Utc;
    public TimeSpan Awake;
    public DateTime BootUtc;

    // Interrupt time that excludes sleep and hibernation, in 100 ns units.
    [DllImport("kernel32.dll")]
    private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);

    // Awake counters are only comparable within the same boot. Boot times derived from two
    // samples differ slightly, hence the tolerance. The result never exceeds the wall-clock span.
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Boot time is estimated by subtracting the milliseconds since startup from the current wall
    /// clock, so samples taken within one boot land near the same value.
    /// </summary>
    public static FileSearchWatchHeartbeat Now()
    {
        DateTime utc = DateTime.UtcNow;
        QueryUnbiasedInterruptTime(out ulong ticks);
        return new FileSearchWatchHeartbeat
        {
            Utc = utc,
            Awake = TimeSpan.FromTicks((long)ticks),
            BootUtc = utc - TimeSpan.FromMilliseconds(Environment.TickCount64)
        };
    }

    /// <summary>
    /// Worked example: samples two hours apart with Awake up 30 minutes and boot times within
    /// tolerance give 30 minutes. After a reboot the boot times differ, so the full two hours is
    /// returned.
    /// </summary>
    public TimeSpan AwakeTimeSince(FileSearchWatchHeartbeat earlier)
    {
        TimeSpan wallClock = Utc - earlier.Utc;
        if (wallClock <= TimeSpan.Zero)
            return TimeSpan.Zero;

        TimeSpan sameBootAwake = (BootUtc - earlier.BootUtc).Duration() < SameBootTolerance
            && Awake >= earlier.Awake
            ? Awake - earlier.Awake
            : wallClock;
        return sameBootAwake < wallClock ? sameBootAwake : wallClock;
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture,
        "{0}|{1}|{2}", Utc.Ticks, Awake.Ticks, BootUtc.Ticks);

    /// <summary>
    /// Rejects text that lacks exactly three integers, has a zero, negative or out-of-range Utc or
    /// BootUtc, or has a negative Awake.
    /// </summary>
    public static bool TryParse(string? text, out FileSearchWatchHeartbeat heartbeat)
    {
        heartbeat = default;
        string[] parts = (text ?? string.Empty).Split('|');
        if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long utcTicks) ||
                !long.TryParse(parts[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long awakeTicks) ||
                !long.TryParse(parts[2], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long bootUtcTicks) ||
                utcTicks <= 0 || utcTicks > DateTime.MaxValue.Ticks ||
                awakeTicks < 0 || bootUtcTicks <= 0 ||
                bootUtcTicks > DateTime.MaxValue.Ticks)
            return false;
        heartbeat = new FileSearchWatchHeartbeat
        {
            Utc = new DateTime(utcTicks, DateTimeKind.Utc),
            Awake = TimeSpan.FromTicks(awakeTicks),
            BootUtc = new DateTime(bootUtcTicks, DateTimeKind.Utc)
        };
        return true;
    }
}
