/*
 * Keeps a per-shop copy of catalogue articles in SQLite together with the sync position reached
 * for it. ApplyPage writes a page of upserts and deletions along with the new cursor in one
 * transaction, and a version check on each row means a stale page changes nothing. Cursor and
 * LastSuccess read back the shop's single "catalog" row of sync_cursor, and Search serves filtered
 * reads from the same articles table. Every method opens its own connection through LocalStore, so
 * the tables must already exist through LocalStore.Migrate.
 */
using System.Globalization;
using NorvaNor.Domain.Catalog;
using Microsoft.Data.Sqlite;

namespace NorvaNor.Infrastructure.Local;

/// <summary>
/// Cache des articles et curseur de sync catalogue par boutique.
///
/// Les écarts de prix sont dangereux à l'encaissement : la recherche client et la recherche caisse lisent donc ce même cache.
/// Un backend plus ancien NE DOIT PAS écraser une ligne plus récente. La clause <c>excluded.version &gt; articles.version</c> interdit ce
/// recul même si une page arrive en retard, hors ordre, ou se chevauche (la dernière ligne du lot précédent est renvoyée avec le suivant).
/// La suppression logique est TERMINALE : on ne supprime jamais une ligne dont une version ultérieure a déjà abouti.
/// </summary>
public sealed class CatalogCache
{
    /// <summary>
    /// Key of this class's row in sync_cursor, whose primary key is (stream, site_id), so other
    /// streams can keep their own cursor per shop in the same table.
    /// </summary>
    public const string Stream = "catalog";

    private readonly LocalStore _store;

    public CatalogCache(LocalStore store)
    {
        _store = store;
    }

    /// <summary>Dernière version acquise pour une boutique. Persistante : aucun rechargement complet après redémarrage.</summary>
    public long Cursor(string siteId) => ReadCursor(siteId).Cursor;

    /// <summary>
    /// Null until a page has been applied for this shop.
    /// </summary>
    public DateTimeOffset? LastSuccess(string siteId) => ReadCursor(siteId).Last;

    /// <summary>
    /// Applique une page de modifications et avance le curseur, le tout en une seule transaction : une coupure en cours de page ne
    /// laisse ni article partiel ni curseur en avance. Rejouer une page déjà appliquée ne change rien (idempotence).
    /// </summary>
    public void ApplyPage(string siteId, IEnumerable<Article> changes, long newCursor, DateTimeOffset now)
    {
        // Connection and transaction are disposed when the method ends, so an exception before
        // Commit rolls back every row and the cursor together.
        using var conn = _store.Open();
        using var tx = conn.BeginTransaction();

        foreach (var change in changes)
        {
            // One command per change, each enlisted in the transaction, because
            // Microsoft.Data.Sqlite rejects a command that is not bound to the connection's open
            // transaction.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$site", siteId);
            cmd.Parameters.AddWithValue("$id", change.Id);

            if (change.Deleted)
            {
                // Suppression logique TERMINALE : seulement si on n'a rien reçu de plus récent pour cette ligne.
                cmd.CommandText =
                    """
                    INSERT INTO articles(site_id,id,product_id,reference,designation,price,stock,track_stock,active,version,updated_utc,deleted)
                    VALUES($site,$id,'','','','0',0,0,0,$ver,'',1)
                    ON CONFLICT(site_id,id) DO UPDATE SET deleted=1, version=excluded.version WHERE excluded.version >= articles.version
                    """;
                // Example: a stored version 7 with a tombstone at version 5 changes nothing and
                // the row stays, while a tombstone at version 9 marks it deleted at version 9, so a
                // late page at version 8 finds it and changes nothing; a tombstone for a row that is
                // not there inserts it already deleted, for the same reason.
                cmd.Parameters.AddWithValue("$ver", change.Version);
            }
            else
            {
                // Inserts a new row, otherwise overwrites only on a strictly higher version: with
                // 7 stored, an incoming 9 updates, while an incoming 7 (a replayed page) or 5 (a
                // late page) leaves the row untouched; a higher version also clears a deleted mark.
                cmd.CommandText =
                    """
                    INSERT INTO articles(site_id,id,product_id,variant_id,reference,designation,variant_label,category,price,regular_price,stock,track_stock,active,version,updated_utc)
                    VALUES($site,$id,$pid,$vid,$ref,$des,$vl,$cat,$price,$reg,$stock,$track,$act,$ver,$upd)
                    ON CONFLICT(site_id,id) DO UPDATE SET product_id=excluded.product_id, variant_id=excluded.variant_id,
                      reference=excluded.reference, designation=excluded.designation, variant_label=excluded.variant_label,
                      category=excluded.category, price=excluded.price, regular_price=excluded.regular_price, stock=excluded.stock,
                      track_stock=excluded.track_stock, active=excluded.active, version=excluded.version, updated_utc=excluded.updated_utc, deleted=0
                    WHERE excluded.version > articles.version
                    """;
                cmd.Parameters.AddWithValue("$pid", change.ProductId);
                // Optional fields are stored as SQL NULL, which Search maps back to null through
                // Str.
                cmd.Parameters.AddWithValue("$vid", (object?)change.VariantId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ref", change.Reference);
                cmd.Parameters.AddWithValue("$des", change.Designation);
                cmd.Parameters.AddWithValue("$vl", (object?)change.VariantLabel ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cat", (object?)change.Category ?? DBNull.Value);
                // Prices are stored as invariant-culture text so the decimal comes back exactly,
                // scale included (12.50m is stored as "12.50"), whatever the machine's culture.
                cmd.Parameters.AddWithValue("$price", change.Price.ToString(CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$reg", change.RegularPrice is { } r ? r.ToString(CultureInfo.InvariantCulture) : DBNull.Value);
                cmd.Parameters.AddWithValue("$stock", change.Stock);
                cmd.Parameters.AddWithValue("$track", change.TrackStock ? 1 : 0);
                cmd.Parameters.AddWithValue("$act", change.Active ? 1 : 0);
                cmd.Parameters.AddWithValue("$ver", change.Version);
                // Round-trip format, which Search parses back with DateTimeOffset.Parse.
                cmd.Parameters.AddWithValue("$upd", change.UpdatedUtc.ToString("O"));
            }

            cmd.ExecuteNonQuery();
        }

        using (var cur = conn.CreateCommand())
        {
            cur.Transaction = tx;
            // Written last, inside the same transaction, and always overwritten with newCursor;
            // LastSuccess is set to now on every applied page, even an empty one.
            cur.CommandText =
                """
                INSERT INTO sync_cursor(stream,site_id,cursor,last_success_utc) VALUES($s,$site,$c,$t)
                ON CONFLICT(stream,site_id) DO UPDATE SET cursor=excluded.cursor, last_success_utc=excluded.last_success_utc
                """;
            cur.Parameters.AddWithValue("$s", Stream);
            cur.Parameters.AddWithValue("$site", siteId);
            cur.Parameters.AddWithValue("$c", newCursor);
            cur.Parameters.AddWithValue("$t", now.ToString("O"));
            cur.ExecuteNonQuery();
        }

        // Other connections see none of the page until this commit.
        tx.Commit();
    }

    /// <summary>
    /// Recherche dans le cache local. C'est LA source de la caisse : pas d'autre recherche embarquée.
    /// Les inactifs sont exclus par défaut.
    /// </summary>
    public IReadOnlyList<Article> Search(string siteId, string? text, bool includeInactive = false, int limit = 500)
    {
        using var conn = _store.Open();
        using var cmd = conn.CreateCommand();
        // A NULL $q disables the text filter. A NULL optional column never matches LIKE, so an
        // article without a category is found only through its other fields. SQLite's LIKE ignores
        // case for ASCII letters only.
        cmd.CommandText =
            """
            SELECT id,product_id,variant_id,reference,designation,variant_label,category,price,regular_price,stock,track_stock,active,version,updated_utc
            FROM articles
            WHERE site_id = $site
              AND ($q IS NULL OR reference LIKE $like OR designation LIKE $like OR variant_label LIKE $like OR category LIKE $like)
              AND ($inactive = 1 OR active = 1) AND deleted = 0
            ORDER BY designation, variant_label LIMIT $limit
            """;
        // Blank or whitespace-only text becomes null and returns every article of the shop up to
        // limit; otherwise " abc " is trimmed and matched as "%abc%" anywhere in the field.
        var q = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        cmd.Parameters.AddWithValue("$site", siteId);
        cmd.Parameters.AddWithValue("$q", (object?)q ?? DBNull.Value);
        // Bound even when q is null (as "%%"), because the SQL names this parameter in every case.
        cmd.Parameters.AddWithValue("$like", "%" + q + "%");
        cmd.Parameters.AddWithValue("$inactive", includeInactive ? 1 : 0);
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<Article>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Column indexes follow the SELECT order above, so changing one means changing both.
            list.Add(new Article
            {
                Id = r.GetString(0),
                ProductId = r.GetString(1),
                VariantId = Str(r, 2),
                Reference = r.GetString(3),
                Designation = r.GetString(4),
                VariantLabel = Str(r, 5),
                Category = Str(r, 6),
                Price = decimal.Parse(r.GetString(7), CultureInfo.InvariantCulture),
                RegularPrice = r.IsDBNull(8) ? null : decimal.Parse(r.GetString(8), CultureInfo.InvariantCulture),
                Stock = r.GetInt32(9),
                TrackStock = r.GetInt32(10) == 1,
                Active = r.GetInt32(11) == 1,
                Version = r.GetInt64(12),
                UpdatedUtc = DateTimeOffset.Parse(r.GetString(13), CultureInfo.InvariantCulture),
            });
        }

        return list;
    }

    private (long Cursor, DateTimeOffset? Last) ReadCursor(string siteId)
    {
        using var conn = _store.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT cursor,last_success_utc FROM sync_cursor WHERE stream=$s AND site_id=$site";
        cmd.Parameters.AddWithValue("$s", Stream);
        cmd.Parameters.AddWithValue("$site", siteId);
        using var r = cmd.ExecuteReader();
        // A shop that has never been synced reads as cursor 0 with no success time.
        if (!r.Read())
            return (0, null);

        DateTimeOffset? last = r.IsDBNull(1) ? null : DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture);
        return (r.GetInt64(0), last);
    }

    /// <summary>
    /// Maps SQL NULL to null for the optional text columns.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
