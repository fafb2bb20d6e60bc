/*
 * Test helpers: a migrated SQLite store in a temp file, an HTTP handler that answers from a
 * function and keeps the requests it saw, JSON answers in the wire format, and a fixed clock.
 */
using System.Net;
using System.Net.Http.Json;
using NorvaNor.Infrastructure;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Tests;

static class TestSupport
{
    public static LocalStore TempStore()
    {
        var store = new LocalStore(Path.Combine(Path.GetTempPath(), "norvanor-tests", Guid.NewGuid() + ".db"));
        store.Migrate();
        return store;
    }

    public static HttpClient Client(FakeHandler handler) => new(handler) { BaseAddress = new Uri("http://server.test/") };

    public static HttpResponseMessage Answer(object? body, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = JsonContent.Create(body, options: Json.Options) };
}

sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        return answer(request);
    }
}

sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}
