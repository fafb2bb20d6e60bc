using Microsoft.Data.Sqlite;

namespace NorvaNor.Infrastructure.Local;

/// <summary>
/// Magasin local : une base SQLite propre au poste (mono-utilisateur — aucun accès réseau).
/// Trois composants s'y branchent dans la version complète : la file d'attente (Outbox), le cache catalogue
/// et la sauvegarde locale — les migrations appartiennent à cette chaîne transverse.
/// </summary>
public sealed class LocalStore
{
    // Le schéma est le socle commun : les colonnes sont NÉCESSAIRES dès maintenant
    // pour que l'IndexedDB web soit à l'identique le moment venu. Les tables caisse s'y ajouteront par les
    // migrations 3..n ; elles ne sont pas créées ici pour ne pas figer des formes qu'on a dû
    // déduire.
    public static readonly IReadOnlyList<(int Version, string Name, string Sql)> Migrations =
    [
        (1, "initial",
        """
        CREATE TABLE outbox (
          operation_id TEXT PRIMARY KEY,
          site_id TEXT NOT NULL,
          actor TEXT NOT NULL,
          kind TEXT NOT NULL,
          payload_json TEXT NOT NULL,
          created_utc TEXT NOT NULL,
          schema_version INTEGER NOT NULL,
          state TEXT NOT NULL,
          attempts INTEGER NOT NULL DEFAULT 0,
          last_error TEXT,
          next_attempt_utc TEXT,
          server_version INTEGER
        );
        CREATE INDEX ix_outbox_state ON outbox(state, next_attempt_utc);

        CREATE TABLE articles (
          site_id TEXT NOT NULL,
          id TEXT NOT NULL,
          product_id TEXT NOT NULL,
          variant_id TEXT,
          reference TEXT NOT NULL,
          designation TEXT NOT NULL,
          variant_label TEXT,
          category TEXT,
          price TEXT NOT NULL,
          regular_price TEXT,
          stock INTEGER NOT NULL,
          track_stock INTEGER NOT NULL,
          active INTEGER NOT NULL,
          version INTEGER NOT NULL,
          updated_utc TEXT NOT NULL,
          PRIMARY KEY (site_id, id)
        );
        CREATE INDEX ix_articles_ref ON articles(site_id, reference);

        CREATE TABLE sync_cursor (
          stream TEXT NOT NULL,
          site_id TEXT NOT NULL,
          cursor INTEGER NOT NULL,
          last_success_utc TEXT,
          PRIMARY KEY (stream, site_id)
        );

        CREATE TABLE expenses (
          operation_id TEXT PRIMARY KEY REFERENCES outbox(operation_id),
          site_id TEXT NOT NULL,
          scope TEXT NOT NULL,
          date TEXT NOT NULL,
          expense_type TEXT NOT NULL,
          payment_method TEXT NOT NULL,
          amount TEXT NOT NULL,
          label TEXT NOT NULL,
          beneficiary TEXT,
          affects_cash INTEGER NOT NULL,
          created_by TEXT NOT NULL,
          created_utc TEXT NOT NULL
        );

        CREATE TABLE app_state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        """),
        // A tombstone keeps its row, marked deleted, so that a late page cannot bring the article
        // back (CatalogCache.ApplyPage).
        (2, "articles_deleted", "ALTER TABLE articles ADD COLUMN deleted INTEGER NOT NULL DEFAULT 0;"),
    ];

    /// <summary>
    /// Built once in the constructor and reused by every Open.
    /// </summary>
    private readonly string _connectionString;

    public LocalStore(string databasePath)
    {
        DatabasePath = databasePath;
        // Creates the file's parent folder so that ReadWriteCreate mode can create the database on
        // first use.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();
    }

    public string DatabasePath { get; }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var p = c.CreateCommand();
        // WAL durable et attente sur verrou occupé : une écriture concurrente (autre onglet) ne casse pas la saisie.
        p.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        // foreign_keys applies only to the connection it is set on, so it must run on every Open;
        // busy_timeout makes a locked write wait up to 5000 ms before failing instead of failing
        // at once.
        p.ExecuteNonQuery();
        return c;
    }

    public int CurrentVersion()
    {
        using var c = Open();
        EnsureMigrationTable(c);
        using var cmd = c.CreateCommand();
        // Yields 0 on an empty table, which is the case for a database that has never been
        // migrated.
        cmd.CommandText = "SELECT COALESCE(MAX(version),0) FROM schema_migrations";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Applique les migrations manquantes, dans l'ordre, chacune dans une transaction.</summary>
    public void Migrate()
    {
        using var c = Open();
        EnsureMigrationTable(c);
        // Read through a second connection. Applied versions only move forward: with current at 1
        // and migrations 1 to 3, Migrate runs 2 then 3.
        var current = CurrentVersion();
        // Sorted by version, so the order of entries in Migrations does not matter; versions must
        // be unique, because schema_migrations.version is a primary key and a repeated version
        // would fail its transaction.
        foreach (var (version, name, sql) in Migrations.Where(m => m.Version > current).OrderBy(m => m.Version))
        {
            using var tx = c.BeginTransaction();
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            // A migration's text may hold several statements, and ExecuteNonQuery runs all of
            // them.
            cmd.ExecuteNonQuery();
            using var mark = c.CreateCommand();
            mark.Transaction = tx;
            mark.CommandText = "INSERT INTO schema_migrations(version,name,applied_utc) VALUES ($v,$n,$t)";
            mark.Parameters.AddWithValue("$v", version);
            mark.Parameters.AddWithValue("$n", name);
            mark.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
            mark.ExecuteNonQuery();
            // Schema changes and their marker commit together, so an interrupted migration leaves
            // neither behind and is retried on the next Migrate.
            tx.Commit();
        }
    }

    /// <summary>Sauvegarde à chaud : vrai instantané même pendant les écritures (API Online Backup de SQLite).</summary>
    public string Backup(string directory)
    {
        Directory.CreateDirectory(directory);
        // The file name carries the UTC time to the second in the pattern yyyyMMdd-HHmmss, so
        // successive backups sort by name.
        var file = Path.Combine(directory, $"local-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
        using var src = Open();
        using var dst = new SqliteConnection($"Data Source={file};Pooling=False");
        dst.Open();
        // Copies every page of the open database into the new file while other connections may
        // keep writing, then returns the new file's path.
        src.BackupDatabase(dst);
        return file;
    }

    public string? GetState(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_state WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // With no row, ExecuteScalar gives null, and the cast keeps it null.
        return cmd.ExecuteScalar() as string;
    }

    public void SetState(string key, string value)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Upsert: the first call for a key inserts it and later calls replace its value.
        cmd.CommandText = "INSERT INTO app_state(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    private static void EnsureMigrationTable(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        // IF NOT EXISTS makes this idempotent, so CurrentVersion and Migrate can both call it on
        // any database, new or existing.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, name TEXT NOT NULL, applied_utc TEXT NOT NULL)";
        cmd.ExecuteNonQuery();
    }
}
