/*
 * Sync: SyncEngine over HttpSyncApi on a fake server (push verdicts, catalogue paging, outage,
 * expired session), and the outbox's backoff and manual retry.
 */
using System.Net;
using System.Web;
using NorvaNor.Domain.Sync;
using NorvaNor.Infrastructure.Local;
using NorvaNor.Infrastructure.Sync;

namespace NorvaNor.Tests;

/// <summary>
/// Each test builds its own temporary store, so no outbox or catalogue state carries over between
/// tests.
/// </summary>
public class SyncTests
{
    /// <summary>
    /// The clock and every saved timestamp come from this one instant, so each expected backoff
    /// time is exact.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 18, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The engine, outbox, catalogue and expense store all share one store, so an expense saved
    /// through ExpenseStore shows up as an outbox operation. The fake server's function decides
    /// every answer, and the token delegate always returns the same value.
    /// </summary>
    static (SyncEngine Engine, Outbox Outbox, CatalogCache Catalog, ExpenseStore Expenses, FakeHandler Handler) Setup(
        Func<HttpRequestMessage, HttpResponseMessage> server)
    {
        var store = TestSupport.TempStore();
        var handler = new FakeHandler(server);
        var outbox = new Outbox(store);
        var catalog = new CatalogCache(store);
        var engine = new SyncEngine(new HttpSyncApi(TestSupport.Client(handler), () => "jeton"), outbox, catalog, new FixedClock(Now));
        return (engine, outbox, catalog, new ExpenseStore(store), handler);
    }

    [Fact]
    public async Task RunOnce_records_push_verdicts_and_pulls_catalogue_pages_until_done()
    {
        Guid confirmed = default, rejected = default;
        var (engine, outbox, catalog, expenses, handler) = Setup(req =>
        {
            if (req.RequestUri!.AbsolutePath.EndsWith("sync/push"))
                return TestSupport.Answer(new[]
                {
                    new PushResult(confirmed, SyncState.Confirmed, null, 41),
                    new PushResult(rejected, SyncState.Rejected, "Type de dépense inconnu ou désactivé.", null),
                });
            // Cursor "0" returns a page that carries next cursor 5 and a true flag. Any other
            // cursor returns the last page, with cursor 7 and a false flag. Paging must stop after
            // that page for the request counts below to hold.
            var cursor = HttpUtility.ParseQueryString(req.RequestUri.Query)["cursor"];
            return TestSupport.Answer(cursor == "0"
                ? new CatalogPage([CatalogTests.Art("a", 3), CatalogTests.Art("b", 5)], 5, true)
                : new CatalogPage([CatalogTests.Art("c", 7)], 7, false));
        });
        confirmed = expenses.Save(ExpenseTests.Draft(), "ali", Now.AddMinutes(-3));
        rejected = expenses.Save(ExpenseTests.Draft(), "ali", Now.AddMinutes(-2));
        var unanswered = expenses.Save(ExpenseTests.Draft(), "ali", Now.AddMinutes(-1));

        var report = await engine.RunOnceAsync("s1");

        Assert.Equal(new SyncReport(true, 3, 1, 1, 1, 3, null), report);
        var ops = outbox.All().ToDictionary(o => o.OperationId);
        Assert.Equal((SyncState.Confirmed, 41L), (ops[confirmed].State, ops[confirmed].ServerVersion!.Value));
        Assert.Equal("Type de dépense inconnu ou désactivé.", ops[rejected].LastError);
        Assert.Equal(SyncState.Failed, ops[unanswered].State);
        // Seen[0] is the push request, and its Bearer value comes from the token delegate in
        // Setup.
        Assert.Equal("Bearer jeton", handler.Seen[0].Request.Headers.Authorization!.ToString());
        Assert.Contains(confirmed.ToString(), handler.Seen[0].Body);
        // Seen[1] asks for cursor 0, so Seen[2] must carry the cursor 5 that the first page
        // returned.
        Assert.Contains("cursor=5&limit=500", handler.Seen[2].Request.RequestUri!.Query);
        Assert.Equal(7, catalog.Cursor("s1"));
        // Articles a and b come from the first page and c from the second, which gives three in
        // total.
        Assert.Equal(3, catalog.Search("s1", null).Count);
    }

    [Fact]
    public async Task RunOnce_with_the_server_down_goes_offline_and_fails_the_batch_with_backoff()
    {
        // Every request throws, so no verdicts come back.
        var (engine, outbox, _, expenses, _) = Setup(_ => throw new HttpRequestException("refused"));
        expenses.Save(ExpenseTests.Draft(), "ali", Now);

        var report = await engine.RunOnceAsync("s1");

        Assert.False(report.Online);
        Assert.Equal("Serveur injoignable.", report.Error);
        var op = Assert.Single(outbox.All());
        Assert.Equal((SyncState.Failed, 1, "Serveur injoignable."), (op.State, op.Attempts, op.LastError));
        // With the fixed clock, the next attempt is exactly one delay after Now, so Due at that
        // same instant returns nothing.
        Assert.Equal(Now + Backoff.Delay(1), op.NextAttemptUtc);
        Assert.Empty(outbox.Due(Now));
    }

    [Fact]
    public async Task RunOnce_with_an_expired_token_reports_the_session_expired()
    {
        // Every request gets a 401. The report still counts as online because the server answered,
        // but the operation is failed.
        var (engine, outbox, _, expenses, _) = Setup(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        expenses.Save(ExpenseTests.Draft(), "ali", Now);

        var report = await engine.RunOnceAsync("s1");

        Assert.True(report.Online);
        Assert.StartsWith("Session expirée", report.Error);
        Assert.Equal(SyncState.Failed, Assert.Single(outbox.All()).State);
    }

    [Fact]
    public void Outbox_backs_off_failures_and_parks_them_after_the_last_attempt()
    {
        var store = TestSupport.TempStore();
        var outbox = new Outbox(store);
        var id = new ExpenseStore(store).Save(ExpenseTests.Draft(), "ali", Now);

        // Each MarkSending call counts one attempt, and after three of them the test expects a
        // 60-second wait.
        for (var i = 0; i < 3; i++) outbox.MarkSending([id]);
        outbox.Apply(new PushResult(id, SyncState.Failed, "x", null), Now);
        Assert.Equal(Now + TimeSpan.FromSeconds(60), outbox.All()[0].NextAttemptUtc);
        // The boundary is inclusive: the operation is not due at 59 seconds but is due at exactly
        // 60.
        Assert.Empty(outbox.Due(Now.AddSeconds(59)));
        Assert.Single(outbox.Due(Now.AddSeconds(60)));

        // After eight attempts in total, the failure is parked with a year-9999 time, so it never
        // becomes due on its own.
        for (var i = 0; i < 5; i++) outbox.MarkSending([id]);
        outbox.Apply(new PushResult(id, SyncState.Failed, "x", null), Now);
        Assert.Equal(9999, outbox.All()[0].NextAttemptUtc!.Value.Year);
        Assert.Equal(TimeSpan.FromSeconds(1800), Backoff.Delay(9));
    }

    [Fact]
    public void Retry_restarts_only_failed_or_conflict_operations()
    {
        var store = TestSupport.TempStore();
        var outbox = new Outbox(store);
        var expenses = new ExpenseStore(store);
        var failed = expenses.Save(ExpenseTests.Draft(), "ali", Now);
        var confirmed = expenses.Save(ExpenseTests.Draft(), "ali", Now);
        // Both operations are sent once before their verdicts are applied.
        outbox.MarkSending([failed, confirmed]);
        outbox.Apply(new PushResult(failed, SyncState.Failed, "x", null), Now);
        outbox.Apply(new PushResult(confirmed, SyncState.Confirmed, null, 1), Now);

        outbox.Retry(failed);
        // Retrying a confirmed operation must leave it untouched.
        outbox.Retry(confirmed);

        var ops = outbox.All().ToDictionary(o => o.OperationId);
        // Retry clears the attempt count and the next time, so the operation is due again at once.
        Assert.Equal((SyncState.Pending, 0, (DateTimeOffset?)null), (ops[failed].State, ops[failed].Attempts, ops[failed].NextAttemptUtc));
        Assert.Equal(SyncState.Confirmed, ops[confirmed].State);
        // Only the retried operation remains unconfirmed.
        Assert.Equal(1, outbox.CountUnconfirmed());
    }
}
