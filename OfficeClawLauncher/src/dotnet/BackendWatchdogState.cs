/// <summary>The observable states of <see cref="BackendWatchdog"/>.</summary>
internal enum BackendWatchdogState
{
    Healthy,
    Degraded,
    Restarting,
    /// <summary>
    /// Not final: a later healthy probe returns to Healthy.
    /// </summary>
    Failed,
    Disabled
}
