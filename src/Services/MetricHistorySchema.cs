using Microsoft.Data.Sqlite;

namespace MelteNo.Core.Services;

/// <summary>
/// The metric history store's schema: an ordered list of migrations and the logic that applies the
/// missing ones. SQLite records the applied migration version in its <c>user_version</c> pragma.
/// Each migration runs in its own transaction together with the stamp of its version, so a store
/// is never left between two versions. A fresh store switches to incremental auto-vacuum before
/// its first table is created.
/// </summary>
internal static class MetricHistorySchema
{
    /// <summary>
    /// Versions are stamped into user_version as given, so an entry must never be renumbered or
    /// edited once shipped; a change to the layout goes in as a new entry with the next higher
    /// version. LatestVersion is read from the last entry, so new entries go at the end.
    /// </summary>
    internal static readonly IReadOnlyList<(int Version, string Sql)> Migrations =
    [
        (
            1,
            """
            CREATE TABLE series (
                id INTEGER PRIMARY KEY,
                metric TEXT NOT NULL,
                key TEXT NOT NULL,
                unit TEXT NOT NULL,
                UNIQUE (metric, key)
            );
            CREATE TABLE minute_samples (
                series_id INTEGER NOT NULL REFERENCES series (id),
                ts INTEGER NOT NULL,
                count INTEGER NOT NULL,
                sum REAL NOT NULL,
                sum_sq REAL NOT NULL,
                min_value REAL NOT NULL,
                max_value REAL NOT NULL,
                PRIMARY KEY (series_id, ts)
            ) WITHOUT ROWID;
            CREATE INDEX minute_samples_ts ON minute_samples (ts);
            CREATE TABLE hour_samples (
                series_id INTEGER NOT NULL REFERENCES series (id),
                ts INTEGER NOT NULL,
                count INTEGER NOT NULL,
                sum REAL NOT NULL,
                sum_sq REAL NOT NULL,
                min_value REAL NOT NULL,
                max_value REAL NOT NULL,
                PRIMARY KEY (series_id, ts)
            ) WITHOUT ROWID;
            CREATE INDEX hour_samples_ts ON hour_samples (ts);
            CREATE TABLE meta (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            ) WITHOUT ROWID;
            """),
        (
            2,
            // A shared name table keeps each process sample row to integers and reals instead of
            // repeating the process name every minute.
            """
            CREATE TABLE process_names (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL UNIQUE
            );
            CREATE TABLE process_samples (
                ts INTEGER NOT NULL,
                name_id INTEGER NOT NULL REFERENCES process_names (id),
                cpu_percent REAL NOT NULL,
                memory_mb REAL NOT NULL,
                peak_memory_mb REAL NOT NULL,
                PRIMARY KEY (ts, name_id)
            ) WITHOUT ROWID;
            """),
        (
            // The rolling baseline: counts and moments for every (series, tier, bucket) key.
            3,
            """
            CREATE TABLE baselines (
                series_id INTEGER NOT NULL REFERENCES series (id),
                tier INTEGER NOT NULL,
                bucket INTEGER NOT NULL,
                count INTEGER NOT NULL,
                mean REAL NOT NULL,
                variance REAL NOT NULL,
                PRIMARY KEY (series_id, tier, bucket)
            ) WITHOUT ROWID;
            """),
        (
            4,
            // One row per incident: opened on detection, updated in place on resolution.
            """
            CREATE TABLE anomalies (
                id TEXT PRIMARY KEY,
                metric TEXT NOT NULL,
                key TEXT NOT NULL,
                unit TEXT NOT NULL,
                component TEXT NOT NULL,
                process_name TEXT,
                expected_value REAL NOT NULL,
                actual_value REAL NOT NULL,
                deviation_percent REAL NOT NULL,
                severity INTEGER NOT NULL,
                status INTEGER NOT NULL,
                started_at INTEGER NOT NULL,
                resolved_at INTEGER,
                last_seen_at INTEGER NOT NULL,
                baseline_tier INTEGER NOT NULL,
                synthetic INTEGER NOT NULL,
                resolved_reason TEXT
            ) WITHOUT ROWID;
            CREATE INDEX anomalies_started_at ON anomalies (started_at);
            """),
        (
            // Whether an incident's notification has been delivered.
            5,
            "ALTER TABLE anomalies ADD COLUMN delivered INTEGER NOT NULL DEFAULT 0;"),
        (6, "CREATE INDEX process_samples_name ON process_samples (name_id, ts);"),
        (
            7,
            // Reordering the natural key to (ts, series_id) keeps retention purges as clustered
            // prefix ranges. The data is copied into a new table, the old one dropped and the copy
            // renamed into its place.
            """
            CREATE TABLE minute_samples_v7 (
                ts INTEGER NOT NULL,
                series_id INTEGER NOT NULL REFERENCES series (id),
                count INTEGER NOT NULL,
                sum REAL NOT NULL,
                sum_sq REAL NOT NULL,
                min_value REAL NOT NULL,
                max_value REAL NOT NULL,
                PRIMARY KEY (ts, series_id)
            ) WITHOUT ROWID;
            INSERT INTO minute_samples_v7 (ts, series_id, count, sum, sum_sq, min_value, max_value)
                SELECT ts, series_id, count, sum, sum_sq, min_value, max_value FROM minute_samples;
            DROP TABLE minute_samples;
            ALTER TABLE minute_samples_v7 RENAME TO minute_samples;
            CREATE TABLE hour_samples_v7 (
                ts INTEGER NOT NULL,
                series_id INTEGER NOT NULL REFERENCES series (id),
                count INTEGER NOT NULL,
                sum REAL NOT NULL,
                sum_sq REAL NOT NULL,
                min_value REAL NOT NULL,
                max_value REAL NOT NULL,
                PRIMARY KEY (ts, series_id)
            ) WITHOUT ROWID;
            INSERT INTO hour_samples_v7 (ts, series_id, count, sum, sum_sq, min_value, max_value)
                SELECT ts, series_id, count, sum, sum_sq, min_value, max_value FROM hour_samples;
            DROP TABLE hour_samples;
            ALTER TABLE hour_samples_v7 RENAME TO hour_samples;
            """),
        // Durable issue history.
        (8, """
            CREATE TABLE issue_occurrences (
                issue_id TEXT NOT NULL,
                kind TEXT NOT NULL,
                category TEXT NOT NULL,
                severity TEXT NOT NULL,
                params TEXT NOT NULL,
                started_at INTEGER NOT NULL,
                ended_at INTEGER,
                PRIMARY KEY (issue_id, started_at)
            ) WITHOUT ROWID;
            CREATE INDEX issue_occurrences_ended_at ON issue_occurrences (ended_at);
            """)
    ];

    /// <summary>The version a fully migrated store reports.</summary>
    internal static int LatestVersion => Migrations[^1].Version;

    /// <summary>The applied migration version. Zero on a fresh store.</summary>
    internal static long ReadVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>Migrates to the newest schema.</summary>
    internal static void Migrate(SqliteConnection connection)
    {
        // Always targets the last entry's version, 8 for the list as it stands.
        Migrate(connection, LatestVersion);
    }

    /// <summary>
    /// Applies every migration above the store's recorded version up to and including
    /// <paramref name="targetVersion"/>, each in its own transaction with its version stamp.
    /// </summary>
    internal static void Migrate(SqliteConnection connection, int targetVersion)
    {
        // Read once, before any step runs; later steps compare against this value, not against the
        // stamp each step writes.
        var version = ReadVersion(connection);
        // Zero means no migration has ever been stamped, which is treated as an empty file.
        if (version == 0)
        {
            // auto_vacuum only takes effect when set before the first table is created.
            Execute(connection, "PRAGMA auto_vacuum = INCREMENTAL;");
        }

        // The list must stay in ascending version order: a step is applied only when its version
        // is above the version read once at the start, and each step may rely on the tables
        // created by earlier ones. A store already at or above the target applies nothing.
        foreach (var (migrationVersion, migrationSql) in Migrations)
        {
            // The upper bound lets a store be brought to an intermediate version, for example to
            // apply 1 through 6 and stop before the version 7 rebuild.
            if (migrationVersion > version && migrationVersion <= targetVersion)
            {
                // Each step commits on its own, so a failure in step 7 leaves the store at version
                // 6 with the earlier steps kept.
                using var transaction = connection.BeginTransaction();
                Execute(connection, migrationSql, transaction);
                // The version stamp shares the migration's transaction, so a failure rolls back
                // both the schema change and the stamp and the same migration is retried on the
                // next run.
                Execute(connection, $"PRAGMA user_version = {migrationVersion};", transaction);
                transaction.Commit();
            }
        }
    }

    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // ExecuteNonQuery runs every statement in a multi-statement script, which the migrations
        // depend on.
        command.ExecuteNonQuery();
    }
}
