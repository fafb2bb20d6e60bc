/*
 * Defines the immutable outbox record for one queued change, the result of pushing it, and the
 * retry delay curve. Because every property is init-only, a change to State, Attempts, LastError,
 * NextAttemptUtc or ServerVersion makes a new record copy rather than mutating the stored one.
 */
namespace NorvaNor.Domain.Sync;

/// <summary>A single transactional change awaiting (or past) upload, stored in the on-site outbox.</summary>
public sealed record SyncOperation
{
    public required Guid OperationId { get; init; }           // client-generated, idempotency key
    public required string SiteId { get; init; }
    public required string Actor { get; init; }               // login, never to be rewritten elsewhere
    public required string Kind { get; init; }                // e.g. "Invoice", "StockMovement"
    public required string PayloadJson { get; init; }         // canonical JSON the server re-validates
    public required DateTimeOffset CreatedUtc { get; init; }
    public int SchemaVersion { get; init; } = 1;

    public SyncState State { get; init; } = SyncState.Pending;
    public int Attempts { get; init; }
    public string? LastError { get; init; }
    public DateTimeOffset? NextAttemptUtc { get; init; }
    public long? ServerVersion { get; init; }
}

public sealed record PushResult(Guid OperationId, SyncState State, string? Message, long? ServerVersion);

/// <summary>Exponential backoff for the retry worker: 15 s doubling, capped at 30 min.</summary>
public static class Backoff
{
    public const int MaxAttempts = 8;

    /// <summary>
    /// Attempts 0 and 1 both give 15 s, and each further attempt doubles it, so attempt 5 gives
    /// 15·16 = 240 s; from attempt 8 onward, 15·2^7 = 1920 s is clipped to the 1800 s ceiling.
    /// </summary>
    public static TimeSpan Delay(int attempts)
        => TimeSpan.FromSeconds(Math.Min(15 * Math.Pow(2, Math.Max(0, attempts - 1)), 1800));
}
