/*
 * Holds identifying fields for a managed API process, plus a three-way status describing whether
 * it is alive, exited or unknown.
 */
using System;

internal sealed class ManagedApiIdentity {
    public int ProcessId;
    public DateTime StartedAtUtc;
    public string ExecutablePath;
    public string ProjectRoot;
    public string ApiPidFile;
    public string GenerationId;
}

internal enum ManagedApiStatus {
    OwnedAlive,
    ConfirmedExited,
    Unknown
}
