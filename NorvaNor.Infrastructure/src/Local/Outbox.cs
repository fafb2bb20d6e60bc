/*
 * Keeps a SQLite table of operations waiting to be pushed to the cloud. Enqueue adds a row in
 * Pending state with zero attempts, using the caller's connection and transaction, so the row
 * commits or rolls back together with the business write. A sender reads Due rows, calls
 * MarkSending (which counts an attempt), then passes each server PushResult to Apply, which either
 * schedules a retry after a backoff or stores the final state and server version. Retry manually
 * restarts Failed or Conflict rows. Every method except Enqueue opens its own connection from the
 * LocalStore.
 */
using System.Globalization;
using NorvaNor.Domain.Sync;
using Microsoft.Data.Sqlite;

namespace NorvaNor.Infrastructure.Local;

/// <summary>The pipe between local truth and the cloud. Enqueue is meant to be called INSIDE the same transaction as the business write.</summary>
public sealed class Outbox(LocalStore store)
{
    public static void Enqueue(SqliteConnection c, SqliteTransaction tx, SyncOperation op)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO outbox(operation_id,site_id,actor,kind,payload_json,created_utc,schema_version,state,attempts)
            VALUES ($id,$site,$actor,$kind,$payload,$created,$schema,$state,0)
            """;
        cmd.Parameters.AddWithValue("$id", op.OperationId.ToString());
        cmd.Parameters.AddWithValue("$site", op.SiteId);
        cmd.Parameters.AddWithValue("$actor", op.Actor);
        cmd.Parameters.AddWithValue("$kind", op.Kind);
        cmd.Parameters.AddWithValue("$payload", op.PayloadJson);
        // The round-trip "O" format is what Read parses back with DateTimeOffset.Parse, and Due
        // compares next_attempt_utc against text in this same format.
        cmd.Parameters.AddWithValue("$created", op.CreatedUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$schema", op.SchemaVersion);
        // The state is stored as the enum name. Read uses Enum.Parse, and the SQL filters use
        // literal names such as 'Pending', so renaming a SyncState member breaks both.
        cmd.Parameters.AddWithValue("$state", SyncState.Pending.ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns at most limit rows, oldest first. Sending rows are included, so an operation marked
    /// Sending whose result was never applied is picked up again. A NULL next_attempt_utc (a new
    /// row, or one reset by Retry) is due at once.
    /// </summary>
    public IReadOnlyList<SyncOperation> Due(DateTimeOffset now, int limit = 50)
    {
        using var c = store.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM outbox
            WHERE state IN ('Pending','Sending','Failed')
              AND (next_attempt_utc IS NULL OR next_attempt_utc <= $now)
            ORDER BY created_utc LIMIT $limit
            """;
        cmd.Parameters.AddWithValue("$now", now.ToString("O"));
        cmd.Parameters.AddWithValue("$limit", limit);
        return Read(cmd);
    }

    public IReadOnlyList<SyncOperation> All(int limit = 500)
    {
        using var c = store.Open();
        using var cmd = c.CreateCommand();
        // Returns rows in any state, newest first, for display.
        cmd.CommandText = "SELECT * FROM outbox ORDER BY created_utc DESC LIMIT $limit";
        cmd.Parameters.AddWithValue("$limit", limit);
        return Read(cmd);
    }

    public int CountUnconfirmed()
    {
        using var c = store.Open();
        using var cmd = c.CreateCommand();
        // Counts Failed, Conflict and permanently parked rows as well as Pending and Sending ones.
        cmd.CommandText = "SELECT COUNT(*) FROM outbox WHERE state NOT IN ('Confirmed')";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// All ids are updated in one transaction. The attempts count raised here is the one Apply
    /// reads to choose the backoff, so this must run before Apply for the same batch.
    /// </summary>
    public void MarkSending(IEnumerable<Guid> ids) =>
        Update(ids, "UPDATE outbox SET state='Sending', attempts=attempts+1 WHERE operation_id=$id");

    public void Apply(PushResult r, DateTimeOffset now)
    {
        using var c = store.Open();
        using var cmd = c.CreateCommand();
        if (r.State == SyncState.Failed)
        {
            cmd.CommandText = "SELECT attempts FROM outbox WHERE operation_id=$id";
            cmd.Parameters.AddWithValue("$id", r.OperationId.ToString());
            // If no row matches, ExecuteScalar returns null and attempts is taken as 0.
            var attempts = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            // Example: with attempts = 3, next = now + Backoff.Delay(3). At 8 or more, next is
            // null and a far-future timestamp is stored, so Due never returns the row again until
            // Retry resets it.
            var next = attempts >= Backoff.MaxAttempts ? (DateTimeOffset?)null
                : now + Backoff.Delay(attempts);
            // Removes the SELECT's $id parameter. $id and $err are added again after the branch so
            // that both UPDATE statements get them.
            cmd.Parameters.Clear();
            cmd.CommandText = "UPDATE outbox SET state='Failed', last_error=$err, next_attempt_utc=$next WHERE operation_id=$id";
            cmd.Parameters.AddWithValue("$next", next?.ToString("O") ?? "9999-12-31T00:00:00+00:00");
        }
        else
        {
            // Any outcome other than Failed clears the schedule. Due selects only Pending, Sending
            // and Failed, so a Conflict row waits for Retry, and a Confirmed row drops out of
            // CountUnconfirmed.
            cmd.CommandText = "UPDATE outbox SET state=$state, last_error=$err, server_version=$ver, next_attempt_utc=NULL WHERE operation_id=$id";
            cmd.Parameters.AddWithValue("$state", r.State.ToString());
            cmd.Parameters.AddWithValue("$ver", r.ServerVersion ?? (object)DBNull.Value);
        }
        cmd.Parameters.AddWithValue("$id", r.OperationId.ToString());
        cmd.Parameters.AddWithValue("$err", r.Message ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes only Failed or Conflict rows. Resetting attempts to 0 restarts the backoff sequence.
    /// An unknown id, or a row in any other state, is left unchanged.
    /// </summary>
    public void Retry(Guid id) => Update([id],
        "UPDATE outbox SET state='Pending', next_attempt_utc=NULL, attempts=0 WHERE operation_id=$id AND state IN ('Failed','Conflict')");

    /// <summary>
    /// Runs the same statement once per id inside one transaction, so either every row changes or
    /// none does.
    /// </summary>
    private void Update(IEnumerable<Guid> ids, string sql)
    {
        using var c = store.Open();
        using var tx = c.BeginTransaction();
        foreach (var id in ids)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Columns are looked up by name. Nullable columns are checked with IsDBNull first. A state or
    /// timestamp that does not parse throws.
    /// </summary>
    private static List<SyncOperation> Read(SqliteCommand cmd)
    {
        var list = new List<SyncOperation>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new SyncOperation
            {
                OperationId = Guid.Parse(reader.GetString(reader.GetOrdinal("operation_id"))),
                SiteId = reader.GetString(reader.GetOrdinal("site_id")),
                Actor = reader.GetString(reader.GetOrdinal("actor")),
                Kind = reader.GetString(reader.GetOrdinal("kind")),
                PayloadJson = reader.GetString(reader.GetOrdinal("payload_json")),
                CreatedUtc = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_utc")), CultureInfo.InvariantCulture),
                SchemaVersion = reader.GetInt32(reader.GetOrdinal("schema_version")),
                State = Enum.Parse<SyncState>(reader.GetString(reader.GetOrdinal("state"))),
                Attempts = reader.GetInt32(reader.GetOrdinal("attempts")),
                LastError = reader.IsDBNull(reader.GetOrdinal("last_error")) ? null : reader.GetString(reader.GetOrdinal("last_error")),
                ServerVersion = reader.IsDBNull(reader.GetOrdinal("server_version")) ? null : reader.GetInt64(reader.GetOrdinal("server_version")),
                NextAttemptUtc = reader.IsDBNull(reader.GetOrdinal("next_attempt_utc"))
                    ? null : DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("next_attempt_utc")), CultureInfo.InvariantCulture),
            });
        return list;
    }
}
