/*
 * Declares the cloud calls for sync: paging a site's catalogue from a cursor, and pushing a batch
 * of operations to receive their results.
 */
using NorvaNor.Domain.Sync;

namespace NorvaNor.Infrastructure.Sync;

public interface ISyncApi
{
    Task<CatalogPage> PullCatalogAsync(string siteId, long cursor, int limit, CancellationToken ct);
    Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushItem> batch, CancellationToken ct);
}
