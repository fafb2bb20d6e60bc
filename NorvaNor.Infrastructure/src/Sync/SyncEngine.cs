/*
 * Runs one synchronisation pass for a site. It sends a batch of due outbox operations, records
 * each verdict, then pulls catalog pages from the stored cursor until none remain. A semaphore
 * keeps passes from overlapping. On failure, operations still marked as sending are set to failed,
 * and the report keeps the counts reached so far.
 */
using System.Linq;
using NorvaNor.Domain.Sync;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Infrastructure.Sync;

/// <summary>
/// Pushed equals Confirmed + Rejected + Failed; Online is false only after
/// ServerUnavailableException.
/// </summary>
public sealed record SyncReport(
    bool Online,
    int Pushed,
    int Confirmed,
    int Rejected,
    int Failed,
    int CatalogChanges,
    string? Error);

// Push → pull catalogue. Une seule passe à la fois.
public sealed class SyncEngine
{
    private ISyncApi api;
    private Outbox outbox;
    private CatalogCache catalog;
    private TimeProvider clock;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncEngine(ISyncApi api, Outbox outbox, CatalogCache catalog, TimeProvider clock)
    {
        this.api = api;
        this.outbox = outbox;
        this.catalog = catalog;
        this.clock = clock;
    }

    public async Task<SyncReport> RunOnceAsync(string siteId, CancellationToken ct = default)
    {
        // A zero timeout makes this a try-acquire: an overlapping call returns at once with an
        // error and Online true, without touching the outbox.
        if (!await _gate.WaitAsync(0, ct))
            return new SyncReport(true, 0, 0, 0, 0, 0, "Synchronisation déjà en cours.");

        try
        {
            int pushed = 0, confirmed = 0, rejected = 0, failed = 0, changes = 0;
            try
            {
                var due = outbox.Due(clock.GetUtcNow(), limit: 50);
                if (due.Count > 0)
                {
                    // Marking before the request lets ReleaseInFlight find and fail these
                    // operations if the push throws.
                    outbox.MarkSending(due.Select(d => d.OperationId));
                    var items = due.Select(d => new PushItem(d.OperationId, d.SiteId, d.Kind, d.PayloadJson, d.CreatedUtc, d.SchemaVersion)).ToList();
                    var results = (await api.PushAsync(items, ct)).ToDictionary(r => r.OperationId);
                    foreach (var d in due)
                    {
                        // An operation missing from the server's answer counts as Failed, so none
                        // of the batch stays in Sending.
                        var r = results.GetValueOrDefault(d.OperationId)
                            ?? new PushResult(d.OperationId, SyncState.Failed, "Pas de réponse du serveur pour cette opération.", null);
                        outbox.Apply(r, clock.GetUtcNow());
                        pushed++;
                        switch (r.State)
                        {
                            case SyncState.Confirmed: confirmed++; break;
                            case SyncState.Rejected:
                            case SyncState.Conflict: rejected++; break;
                            default: failed++; break;
                        }
                    }
                }

                // Each page's NextCursor is stored with its changes, so an interrupted pass
                // resumes after the last applied page; e.g. from cursor 1200, a page ending at
                // 1700 with HasMore set leads to a request after 1700.
                long after = catalog.Cursor(siteId);
                CatalogPage page;
                do
                {
                    page = await api.PullCatalogAsync(siteId, after, 500, ct);
                    catalog.ApplyPage(siteId, page.Changes, page.NextCursor, clock.GetUtcNow());
                    changes += page.Changes.Count;
                    after = page.NextCursor;
                } while (page.HasMore);

                return new SyncReport(true, pushed, confirmed, rejected, failed, changes, null);
            }
            catch (ServerUnavailableException sx)
            {
                ReleaseInFlight("Serveur injoignable.");
                return new SyncReport(false, pushed, confirmed, rejected, failed, changes, sx.Message);
            }
            catch (SessionExpiredException sx)
            {
                ReleaseInFlight(sx.Message);
                return new SyncReport(true, pushed, confirmed, rejected, failed, changes, sx.Message);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                ReleaseInFlight("Erreur de synchronisation : " + e.Message);
                return new SyncReport(true, pushed, confirmed, rejected, failed, changes, "Erreur de synchronisation : " + e.Message);
            }
        }
        finally { _gate.Release(); }
    }

    private void ReleaseInFlight(string reason)
    {
        // Only the first 500 entries returned by All are checked for the Sending state.
        foreach (var d in outbox.All(500).Where(o => o.State == SyncState.Sending))
            outbox.Apply(new PushResult(d.OperationId, SyncState.Failed, reason, null), clock.GetUtcNow());
    }
}
