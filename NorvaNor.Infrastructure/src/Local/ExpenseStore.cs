/*
 * Records an expense entered offline as two rows in one transaction: a queued "expense.create"
 * operation carrying the serialized draft, and a row in expenses keyed by the same new Guid. List
 * joins the two tables on that id and takes the draft from the queued payload, and the sync state
 * and last error from the queue.
 */
using System.Globalization;
using System.Text.Json;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sync;

namespace NorvaNor.Infrastructure.Local;

/// <summary>
/// One expense as List returns it; State and Error come from the queued operation, not from the
/// expense row.
/// </summary>
public sealed record LocalExpense(Guid OperationId, ExpenseDraft Draft, string CreatedBy, SyncState State, string? Error);

/// <summary>
/// Dépense saisie hors ligne : ligne locale + opération de file d'attente dans le MÊME DÉPÔT que la vente.
/// </summary>
public sealed class ExpenseStore
{
    public const string Kind = "expense.create";

    private readonly LocalStore _store;

    public ExpenseStore(LocalStore store)
    {
        _store = store;
    }

    public Guid Save(ExpenseDraft draft, string actor, DateTimeOffset now)
    {
        // Validation runs before any connection is opened, so a rejected draft writes nothing; all
        // messages are joined with spaces into one exception.
        var errors = ExpenseRules.Validate(draft);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", errors.Select(e => e.Message)));

        // Returned to the caller and used both as the operation id and as the expenses primary
        // key.
        var id = Guid.NewGuid();

        using var conn = _store.Open();
        using var tx = conn.BeginTransaction();

        // expenses.operation_id references outbox(operation_id) and LocalStore.Open enables
        // foreign keys, so the expense insert succeeds only once the queued row exists in this
        // transaction, which is why this call comes first.
        Outbox.Enqueue(conn, tx, new SyncOperation
        {
            OperationId = id,
            SiteId = draft.SiteId,
            Actor = actor,
            Kind = Kind,
            PayloadJson = JsonSerializer.Serialize(draft, Json.Options),
            CreatedUtc = now,
        });

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            INSERT INTO expenses(operation_id,site_id,scope,date,expense_type,payment_method,amount,label,beneficiary,affects_cash,created_by,created_utc)
            VALUES($id,$site,$scope,$date,$type,$pm,$amt,$label,$ben,$cash,$by,$now)
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$site", draft.SiteId);
        cmd.Parameters.AddWithValue("$scope", draft.Scope.ToString());
        cmd.Parameters.AddWithValue("$date", draft.Date.ToString("O"));
        cmd.Parameters.AddWithValue("$type", draft.ExpenseType);
        cmd.Parameters.AddWithValue("$pm", draft.PaymentMethod);
        cmd.Parameters.AddWithValue("$amt", draft.Amount.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$label", draft.Label);
        cmd.Parameters.AddWithValue("$ben", (object?)draft.Beneficiary ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cash", draft.AffectsCash ? 1 : 0);
        cmd.Parameters.AddWithValue("$by", actor);
        cmd.Parameters.AddWithValue("$now", now.ToString("O"));
        cmd.ExecuteNonQuery();

        // Neither row is committed before this point; an exception in either write rolls both back
        // when the transaction is disposed.
        tx.Commit();
        return id;
    }

    public IReadOnlyList<LocalExpense> List(string siteId, int limit = 200)
    {
        using var conn = _store.Open();
        using var cmd = conn.CreateCommand();
        // Newest expense date first, at most limit rows; an expense with no matching queue row is
        // dropped by the inner join.
        cmd.CommandText =
            """
            SELECT e.operation_id, o.payload_json, e.created_by, o.state, o.last_error
            FROM expenses e JOIN outbox o ON o.operation_id = e.operation_id
            WHERE e.site_id = $site ORDER BY e.date DESC LIMIT $limit
            """;
        cmd.Parameters.AddWithValue("$site", siteId);
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<LocalExpense>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LocalExpense(
                Guid.Parse(r.GetString(0)),
                JsonSerializer.Deserialize<ExpenseDraft>(r.GetString(1), Json.Options)!,
                r.GetString(2),
                Enum.Parse<SyncState>(r.GetString(3)),
                r.IsDBNull(4) ? null : r.GetString(4)));

        return list;
    }
}
