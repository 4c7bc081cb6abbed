/*
 * Settable properties whose initializers give the launcher's defaults; callers override single
 * values with object initializers.
 */
using System;

/// <summary>Timings and limits of <see cref="BackendWatchdog"/>; the defaults are the launcher's.</summary>
internal sealed class BackendWatchdogOptions
{
    public TimeSpan ProbeInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(2);
    public int FailureThreshold { get; set; } = 3;
    /// <summary>
    /// The tests show its use: with thresholds 2 and 4, a live host is restarted after 4 failures
    /// and a dead one after 2.
    /// </summary>
    public int LiveHostFailureThreshold { get; set; } = 6;
    public int MaxRestartsPerWindow { get; set; } = 3;
    public TimeSpan RestartWindow { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan[] BackoffSequence { get; set; } =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
    };
}
