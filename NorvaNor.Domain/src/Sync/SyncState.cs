/*
 * States of an item queued for the website; Pending is the default.
 */
namespace NorvaNor.Domain.Sync;

/// Sync-queue state

public enum SyncState
{
    Pending,
    Sending,
    Confirmed,
    Rejected,
    Conflict,
    Failed
}
