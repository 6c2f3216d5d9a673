using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelteNo.Core.Services;

public sealed class MetricHistoryStore : IDisposable
{
    /// <summary>
    /// Minute samples for 48 hours: 2,880 rows per recorded series, worst case. Restart
    /// continuity and "what is happening now" need minutes; anything longer is hours.
    /// </summary>
    public static readonly TimeSpan MinuteRetention = TimeSpan.FromHours(48);

    /// <summary>
    /// Hour rollups for 90 days: 2,160 rows per series, a few MB for the whole store.
    /// </summary>
    public static readonly TimeSpan HourRetention = TimeSpan.FromDays(90);

    /// <summary>
    /// Per-process slots for one week only: the most frequently written table by far, and
    /// spike attribution only ever needs the recent past.
    /// </summary>
    public static readonly TimeSpan ProcessRetention = TimeSpan.FromDays(7);

    /// <summary>
    /// Resolved anomalies for 90 days. Active ones are kept until they resolve, even past the
    /// date: a detector that stopped producing samples must not lose the record of a live issue.
    /// </summary>
    public static readonly TimeSpan AnomalyRetention = TimeSpan.FromDays(90);

    /// <summary>Closed issue occurrences for 90 days; open ones are kept until they close.</summary>
    public static readonly TimeSpan IssueRetention = TimeSpan.FromDays(90);

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<MetricSeries, long> _seriesIds = new();
    private readonly Dictionary<string, long> _processNameIds = new(StringComparer.Ordinal);
    // upsert stages its ids here and only the successful commit publishes them into the two
    // caches: handing the statement back early would let the next batch reuse an id that a
    // rolled-back transaction never made visible.
    private readonly Dictionary<MetricSeries, long> _pendingSeriesIds = new();
    private readonly Dictionary<string, long> _pendingProcessNameIds = new(StringComparer.Ordinal);
    private SqliteConnection? _connection;

    /// <summary>
    /// Points history at another existing local folder, taking effect at the next open.
    /// Without it history lives at <see cref="DefaultPath"/>. The variable is read only on
    /// builds that declare anomaly seeding enabled (a test-platform build); every other build
    /// ignores it.
    /// </summary>
    public const string DirectoryOverrideVariable = "TELDALIX_HISTORY_DIR";

    /// <summary>The oldest SQLite library this store accepts (3.24.0), as the library reports its version number.</summary>
    public const int MinimumSqliteVersion = 3024000;
    // the ON CONFLICT body shared by the minute and hour rollups, where the column list is
    // several times the length of the arithmetic. Each statement states its own columns once.
    private const string MergeColumns =
        """
        ON CONFLICT (ts, series_id) DO UPDATE SET
            count = count + excluded.count,
            sum = sum + excluded.sum,
            sum_sq = sum_sq + excluded.sum_sq,
            min_value = min(min_value, excluded.min_value),
            max_value = max(max_value, excluded.max_value);
        """;

    /// <summary>
    /// Where the history of this build lives. See <see cref="ResolvePath"/>.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "365 IT Guard", "history", "metrics.db");

    /// <summary>
    /// The history path for this build: the override directory when the build enables anomaly
    /// seeding (a test-platform build) and the variable is set, otherwise <see cref="DefaultPath"/>.
    /// </summary>
    public static string ResolvePath(
        IReadOnlyDictionary<string, string> buildConfig,
        Func<string, string?>? environment = null)
    {
        // Only the text "true", in any letter case, enables the override; a missing key or any
        // other value leaves it off.
        var enabled = buildConfig.TryGetValue("anomalySeedingEnabled", out var value)
                      && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        var directory = enabled
            ? (environment ?? Environment.GetEnvironmentVariable)(DirectoryOverrideVariable)
            : null;
        // An empty variable is treated the same as an unset one.
        if (directory is not { Length: > 0 })
        {
            return DefaultPath;
        }
        // A relative override is resolved against the process's current directory at the moment
        // this is called.
        return Path.Combine(Path.GetFullPath(directory), "metrics.db");
    }

    public MetricHistoryStore(string path) => _path = path;

    /// <summary>Why history is off, for the service and the settings screen.</summary>
    public string UnavailableReason { get; private set; } = "History has not been opened yet.";

    public string FilePath => _path;

    public bool IsAvailable
    {
        get { lock (_gate) { return _connection is not null; } }
    }

    /// <summary>
    /// Why the previous history file was set aside, when that happened at the last open, so
    /// history that was replaced does not disappear silently.
    /// </summary>
    public string? SetAsideReason { get; private set; }

    /// <summary>
    /// Opens the store, creating it on first run and migrating when the build is newer than the
    /// database. A monitoring service whose history cannot be written must keep monitoring, so
    /// a locked or corrupt file is set aside and replaced, and failures return false.
    /// </summary>
    public bool Open()
    {
        lock (_gate)
        {
            // Opening an already open store does nothing and returns true.
            if (_connection is not null)
            {
                return true;
            }
            if (!TryLoadSqlite(out var failure))
            {
                UnavailableReason = failure;
                return false;
            }

            // every failure path below either returns false or sets a path aside and loops, so
            // at most one retry can ever happen
            try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                UnavailableReason = $"The history folder could not be created: {ex.Message}";
                return false;
            }
            // Two attempts: the original file, then at most one fresh file after the original was
            // set aside.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                SqliteConnection? connection = null;
                try
                {
                    var exists = File.Exists(_path);
                    // one physical file per open, no pool: this class owns its connection and
                    // serialises every call itself
                    connection = new SqliteConnection($"Data Source={_path};Pooling=False");
                    connection.Open();
                    var version = MetricHistorySchema.ReadVersion(connection);
                    if (version > MetricHistorySchema.LatestVersion)
                    {
                        // written by a newer release: this build cannot migrate it, so set it
                        // aside and start a fresh file
                        connection.Dispose();
                        if (!TrySetAside($"v{version}",
                                $"written by a newer build (schema {version}, this build knows {MetricHistorySchema.LatestVersion})"))
                        {
                            return false;
                        }
                        continue;
                    }
                    // The integrity check runs only on a file that already existed and already
                    // carries a schema version. A file created by this very open, or one still at
                    // version 0, has no history in it worth checking, so it goes straight to
                    // migration.
                    if (exists && version > 0 && !PassesQuickCheck(connection))
                    {
                        connection.Dispose();
                        if (!TrySetAside("corrupt", "failed its integrity check"))
                        {
                            return false;
                        }
                        continue;
                    }
                    MetricHistorySchema.Migrate(connection);
                    Execute(connection, "PRAGMA journal_mode = WAL;");
                    Execute(connection, "PRAGMA synchronous = NORMAL;");
                    // A write that finds the database locked retries for up to 5,000 ms before it
                    // fails with a busy error.
                    Execute(connection, "PRAGMA busy_timeout = 5000;");
                    // keep the page cache small and memory mapping off: the store's working set
                    // is small and SQLite must never commit more to the cache than it needs.
                    Execute(connection, "PRAGMA cache_size = -256;");
                    Execute(connection, "PRAGMA mmap_size = 0;");
                    // keep the write-ahead log from staying large after a big commit.
                    Execute(connection, "PRAGMA journal_size_limit = 1048576;");
                    _connection = connection;
                    UnavailableReason = null;
                    return true;
                }
                catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
                {
                    connection?.Dispose();
                    // Only the first attempt may replace the file, and only when something is
                    // actually at the path. A second failure, or a failure with no file to move (a
                    // folder that cannot be written, say), ends in false with the reason recorded,
                    // so the loop can never keep replacing files.
                    if (attempt == 0 && File.Exists(_path))
                    {
                        // a database this service cannot open or migrate is replaced, not
                        // stopped over: disk history is a convenience, monitoring is not
                        if (!TrySetAside("corrupt", $"could not be opened or migrated ({ex.Message})"))
                        {
                            return false;
                        }
                        continue;
                    }
                    UnavailableReason = $"The history database could not be opened: {ex.Message}";
                    return false;
                }
            }
            // Reached only when the second attempt also set its file aside and continued, so no
            // usable connection was produced.
            UnavailableReason = "The history database could not be opened.";
            return false;
        }
    }

    /// <summary>Stores completed minutes, merging with whatever is already saved at the same slot.</summary>
    public void Write(IReadOnlyList<MetricMinute> minutes)
        => WriteTick(minutes, [], [], []);

    /// <summary>
    /// Stores one tick of everything the detector computed: the minutes it rolled up, the
    /// anomalies it opened, resolved or changed, and the baselines it learned. All of it commits
    /// together, so a restart never sees a tier's baselines without the anomalies written
    /// alongside them.
    /// </summary>
    /// <param name="resetSeries">
    /// Series whose learned baselines are untrustworthy (a backwards clock). They are removed in
    /// the same transaction that writes the tick's other state, so the reset and the
    /// reset-anomaly's existence become visible together or not at all.
    /// </param>
    public void WriteTick(
        IReadOnlyList<MetricMinute> minutes,
        IReadOnlyList<AnomalyRecord> anomalies,
        IReadOnlyList<MetricSeries> resetSeries,
        IReadOnlyList<(BaselineKey Key, BaselineStats Stats)> buckets)
    {
        // An empty tick returns before taking the lock, so it never opens a transaction, even when
        // the store is closed.
        if (minutes.Count == 0 && anomalies.Count == 0 && resetSeries.Count == 0 && buckets.Count == 0)
        {
            return;
        }
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }
            // Clearing at the start drops ids staged by an earlier write that threw before
            // committing. Those ids belong to a transaction that was rolled back and must never
            // reach the caches.
            DiscardPendingIds();
            using var transaction = _connection.BeginTransaction();
            MergeMinutes(minutes, transaction);
            UpsertAnomalies(anomalies, transaction);
            DeleteBaselines(resetSeries, transaction);
            UpsertBaselines(buckets, transaction);
            // If Commit throws, the next line is skipped and the staged ids stay uncached.
            // Disposing the transaction then rolls back every row written above.
            transaction.Commit();
            CommitPendingIds();
        }
    }

    private void MergeMinutes(IReadOnlyList<MetricMinute> minutes, SqliteTransaction transaction)
    {
        if (minutes.Count == 0)
        {
            return;
        }
        using var command = MergeCommand("minute_samples", transaction);
        using var hourCommand = MergeCommand("hour_samples", transaction);
        foreach (var minute in minutes)
        {
            // One id serves both the minute row and its hour rollup.
            var seriesId = SeriesId(minute.Series, transaction);
            Bind(command, seriesId, minute.MinuteStartUnixSeconds, minute.Aggregate);
            command.ExecuteNonQuery();

            // the rollup rides the same batch and the same transaction, so hour_samples is
            // always exactly the sum of the minutes it was folded from
            Bind(hourCommand, seriesId, MetricMinuteAggregator.HourStart(minute.MinuteStartUnixSeconds), minute.Aggregate);
            hourCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// One slot of per-process samples. A second batch for the same slot replaces the numbers
    /// rather than adding them, because a slot is a point reading and not a window of one.
    /// </summary>
    public void WriteProcessSamples(long slotStartUnixSeconds, IReadOnlyList<ProcessSample> samples)
    {
        if (samples.Count == 0)
        {
            return;
        }
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }
            DiscardPendingIds();
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO process_samples (ts, name_id, cpu_percent, memory_mb, peak_memory_mb)
                VALUES ($ts, $name, $cpu, $memory, $peak)
                ON CONFLICT (ts, name_id) DO UPDATE SET
                    cpu_percent = excluded.cpu_percent,
                    memory_mb = excluded.memory_mb,
                    peak_memory_mb = excluded.peak_memory_mb;
                """;
            // Parameters are created once and only their values change per row. The SQL stays
            // fixed for every row of the batch.
            foreach (var parameter in new[] { "$ts", "$name", "$cpu", "$memory", "$peak" })
            {
                command.Parameters.Add(new SqliteParameter { ParameterName = parameter });
            }
            foreach (var sample in samples)
            {
                // Every sample in the batch shares the one slot timestamp.
                command.Parameters["$ts"].Value = slotStartUnixSeconds;
                command.Parameters["$name"].Value = ProcessNameId(sample.Name, transaction);
                command.Parameters["$cpu"].Value = sample.CpuPercent;
                command.Parameters["$memory"].Value = sample.MemoryMb;
                command.Parameters["$peak"].Value = sample.PeakMemoryMb;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            CommitPendingIds();
        }
    }

    /// <summary>Stores anomalies, keyed by id so a re-send updates the existing row.</summary>
    public void WriteAnomalies(IReadOnlyList<AnomalyRecord> anomalies)
        => WriteTick(Array.Empty<MetricMinute>(), anomalies, [],
            Array.Empty<(BaselineKey, BaselineStats)>());

    /// <summary>
    /// Stores anomalies on the caller's transaction, so a tick's minutes and incidents commit
    /// together. The conflict clause deliberately leaves the id, metric, component, start and
    /// baseline tier alone: one incident row stays one incident row however many minutes it
    /// spans, and the tier it was admitted under is part of the record.
    /// </summary>
    private void UpsertAnomalies(IReadOnlyList<AnomalyRecord> anomalies, SqliteTransaction transaction)
    {
        if (anomalies.Count == 0)
        {
            return;
        }
        using var command = _connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO anomalies (id, metric, key, unit, component, process_name, expected_value, actual_value,
                deviation_percent, severity, status, started_at, resolved_at, last_seen_at, baseline_tier, synthetic, resolved_reason)
            VALUES ($id, $metric, $key, $unit, $component, $process, $expected, $actual,
                $deviation, $severity, $status, $started, $resolved, $lastSeen, $tier, $synthetic, $reason)
            ON CONFLICT (id) DO UPDATE SET
                -- Re-send only for a change the API cares about: a new peak, severity or status.
                -- An active anomaly's last-seen moves every minute and must not mean a resend.
                delivered = CASE
                    WHEN actual_value != excluded.actual_value OR severity != excluded.severity OR status != excluded.status
                    THEN 0 ELSE delivered END,
                process_name = excluded.process_name, actual_value = excluded.actual_value,
                deviation_percent = excluded.deviation_percent, severity = excluded.severity,
                status = excluded.status, resolved_at = excluded.resolved_at,
                last_seen_at = excluded.last_seen_at, resolved_reason = excluded.resolved_reason;
            """;
        foreach (var anomaly in anomalies)
        {
            // Parameters are cleared and added again for each row, so every row binds only its own
            // values.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$id", anomaly.Id);
            command.Parameters.AddWithValue("$metric", anomaly.Metric);
            command.Parameters.AddWithValue("$key", anomaly.Key);
            command.Parameters.AddWithValue("$unit", anomaly.Unit);
            command.Parameters.AddWithValue("$component", anomaly.Component);
            // A missing process name, resolved time or reason is bound as SQL NULL.
            command.Parameters.AddWithValue("$process", (object?)anomaly.ProcessName ?? DBNull.Value);
            command.Parameters.AddWithValue("$expected", anomaly.ExpectedValue);
            command.Parameters.AddWithValue("$actual", anomaly.ActualValue);
            command.Parameters.AddWithValue("$deviation", anomaly.DeviationPercent);
            command.Parameters.AddWithValue("$severity", (int)anomaly.Severity);
            command.Parameters.AddWithValue("$status", (int)anomaly.Status);
            command.Parameters.AddWithValue("$started", anomaly.StartedAt.ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$resolved", anomaly.ResolvedAt?.ToUnixTimeSeconds() ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$lastSeen", anomaly.LastSeenAt.ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$tier", (int)anomaly.BaselineTier);
            command.Parameters.AddWithValue("$synthetic", anomaly.Synthetic ? 1 : 0);
            command.Parameters.AddWithValue("$reason", (object?)anomaly.ResolvedReason ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Incidents the pipeline has not yet delivered, oldest first, so a connection drop blocks
    /// nothing: undelivered rows simply wait for the next time the pipeline runs.
    /// </summary>
    public IReadOnlyList<AnomalyRecord> ReadUndelivered(int limit) => QueryAnomalies(
        "delivered = 0 ORDER BY started_at LIMIT $limit",
        ("$limit", limit));

    /// <summary>
    /// Marks incidents the pipeline has delivered. The conditions match what <see cref="WriteTick"/>
    /// re-arms on, inside SQL, so an incident that changed its peak or severity after it was read
    /// stays undelivered for the API to receive again.
    /// </summary>
    public void MarkDelivered(IEnumerable<AnomalyRecord> sent)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                UPDATE anomalies SET delivered = 1
                WHERE id = $id AND actual_value = $actual AND severity = $severity AND status = $status;
                """;
            foreach (var anomaly in sent)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$id", anomaly.Id);
                command.Parameters.AddWithValue("$actual", anomaly.ActualValue);
                command.Parameters.AddWithValue("$severity", (int)anomaly.Severity);
                command.Parameters.AddWithValue("$status", (int)anomaly.Status);
                command.ExecuteNonQuery();
            }
            // All marks commit together; an exception before this line leaves every row of the
            // batch undelivered.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Every incident still in effect plus every one observed at or after <paramref name="since"/>,
    /// oldest first.
    /// </summary>
    public IReadOnlyList<AnomalyRecord> ReadAnomalies(DateTimeOffset since) => QueryAnomalies(
        "status = $active OR last_seen_at >= $since ORDER BY started_at",
        ("$active", (int)AnomalyStatus.Active),
        ("$since", since.ToUnixTimeSeconds()));

    private IReadOnlyList<AnomalyRecord> QueryAnomalies(
        string where,
        params (string Name, object Value)[] parameters)
    {
        var results = new List<AnomalyRecord>();
        lock (_gate)
        {
            if (_connection is null)
            {
                return results;
            }
            using var command = _connection.CreateCommand();
            command.CommandText =
                $"""
                SELECT id, metric, key, unit, component, process_name, expected_value, actual_value, deviation_percent,
                    severity, status, started_at, resolved_at, last_seen_at, baseline_tier, synthetic, resolved_reason
                FROM anomalies WHERE {where};
                """;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new AnomalyRecord(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.GetDouble(6),
                    reader.GetDouble(7),
                    reader.GetDouble(8),
                    (AnomalySeverity)reader.GetInt32(9),
                    (AnomalyStatus)reader.GetInt32(10),
                    DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(11)),
                    reader.IsDBNull(12) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(12)),
                    DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(13)),
                    (BaselineTier)reader.GetInt32(14),
                    reader.GetInt64(15) != 0,
                    reader.IsDBNull(16) ? null : reader.GetString(16)));
            }
        }
        return results;
    }

    /// <summary>
    /// Hourly means for one metric across every recorded component, oldest first, at the
    /// 90-day depth of the hour rollups rather than the 48 hours the minute rollups keep.
    /// One row per component per hour.
    /// </summary>
    public IReadOnlyList<HourPoint> ReadHourMeans(string metric, DateTimeOffset since)
    {
        var results = new List<HourPoint>();
        lock (_gate)
        {
            if (_connection is null)
            {
                return results;
            }
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT s.key, h.ts, h.sum / h.count
                FROM hour_samples h JOIN series s ON s.id = h.series_id
                WHERE s.metric = $metric AND h.ts >= $since AND h.count > 0
                ORDER BY h.ts;
                """;
            command.Parameters.AddWithValue("$metric", metric);
            command.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // the mean is stored as sum/count rather than as a column because merging two
                // rollups is two additions, and storing the mean would lose the weighting
                results.Add(new HourPoint(reader.GetString(0), reader.GetInt64(1), reader.GetDouble(2)));
            }
        }
        return results;
    }

    /// <summary>
    /// Per-process memory samples from <paramref name="since"/> onward, oldest first. The names
    /// in the window are read once from <c>process_names</c> and matched to the samples in memory.
    /// </summary>
    public IReadOnlyList<ProcessPoint> ReadProcessMemory(DateTimeOffset since)
    {
        var results = new List<ProcessPoint>();
        lock (_gate)
        {
            if (_connection is null)
            {
                return results;
            }
            var names = new Dictionary<long, string>();
            using (var nameCommand = _connection.CreateCommand())
            {
                nameCommand.CommandText =
                    """
                    SELECT id, name FROM process_names
                    WHERE id IN (SELECT name_id FROM process_samples WHERE ts >= $since);
                    """;
                nameCommand.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
                using var nameReader = nameCommand.ExecuteReader();
                while (nameReader.Read())
                {
                    names[nameReader.GetInt64(0)] = nameReader.GetString(1);
                }
            }
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT ts, name_id, memory_mb FROM process_samples
                WHERE ts >= $since
                ORDER BY ts;
                """;
            command.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A sample whose name id is missing from the name map is skipped instead of
                // failing the read.
                if (names.TryGetValue(reader.GetInt64(1), out var name))
                {
                    results.Add(new ProcessPoint(reader.GetInt64(0), name, reader.GetDouble(2)));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// One process's memory slots inside a window, oldest first: the handful of slots it
    /// actually appears in, not the week the unfiltered read returns.
    /// </summary>
    public IReadOnlyList<ProcessPoint> ReadProcessMemory(string name, DateTimeOffset since, DateTimeOffset until)
    {
        var results = new List<ProcessPoint>();
        lock (_gate)
        {
            if (_connection is null)
            {
                return results;
            }
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT p.ts, p.memory_mb
                FROM process_samples p JOIN process_names n ON n.id = p.name_id
                WHERE n.name = $name AND p.ts >= $since AND p.ts < $until
                ORDER BY p.ts;
                """;
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$until", until.ToUnixTimeSeconds());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new ProcessPoint(reader.GetInt64(0), name, reader.GetDouble(1)));
            }
        }
        return results;
    }

    /// <summary>
    /// A marker stored with the file rather than in a config beside it, so it cannot be lost
    /// independently of the history it describes.
    /// </summary>
    public string? ReadMeta(string key)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return null;
            }
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT value FROM meta WHERE key = $key;";
            command.Parameters.AddWithValue("$key", key);
            // No matching row gives null here, and so does a value stored as something other than
            // text.
            return command.ExecuteScalar() as string;
        }
    }

    public void WriteMeta(string key, string value)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO meta (key, value) VALUES ($key, $value)
                ON CONFLICT (key) DO UPDATE SET value = excluded.value;
                """;
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>The learned baselines, so restart continuity does not start them at zero.</summary>
    public IReadOnlyList<(BaselineKey Key, BaselineStats Stats)> ReadBaselines()
    {
        var results = new List<(BaselineKey, BaselineStats)>();
        lock (_gate)
        {
            if (_connection is null)
            {
                return results;
            }
            var series = ReadSeries();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT series_id, tier, bucket, count, mean, variance FROM baselines;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A baseline whose series id is not in the series table is skipped.
                if (series.TryGetValue(reader.GetInt64(0), out var metricSeries))
                {
                    results.Add((
                        new BaselineKey(metricSeries, (BaselineTier)reader.GetInt32(1), reader.GetInt32(2)),
                        new BaselineStats(reader.GetInt64(3), reader.GetDouble(4), reader.GetDouble(5))));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Starts these series' baselines again, as after a backwards clock. Clearing per series
    /// leaves the other series' learned baselines intact.
    /// </summary>
    public void DeleteBaselines(IReadOnlyList<MetricSeries> series)
        => WriteTick(Array.Empty<MetricMinute>(), Array.Empty<AnomalyRecord>(), series,
            Array.Empty<(BaselineKey, BaselineStats)>());

    private void DeleteBaselines(IReadOnlyList<MetricSeries> series, SqliteTransaction transaction)
    {
        if (series.Count == 0)
        {
            return;
        }
        using var command = _connection!.CreateCommand();
        command.Transaction = transaction;
        // matched on metric and key rather than an IN (...) list, which has no parameter form
        command.CommandText =
            """
            DELETE FROM baselines WHERE series_id IN (SELECT id FROM series WHERE metric = $metric AND key = $key);
            """;
        foreach (var metricSeries in series)
        {
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$metric", metricSeries.Metric);
            command.Parameters.AddWithValue("$key", metricSeries.Key);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Stores learned baselines, replacing any saved for the same series, tier and bucket.</summary>
    public void WriteBaselines(IReadOnlyList<(BaselineKey Key, BaselineStats Stats)> buckets)
        => WriteTick(Array.Empty<MetricMinute>(), Array.Empty<AnomalyRecord>(), [], buckets);

    private void UpsertBaselines(
        IReadOnlyList<(BaselineKey Key, BaselineStats Stats)> buckets,
        SqliteTransaction transaction)
    {
        if (buckets.Count == 0)
        {
            return;
        }
        using var command = _connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO baselines (series_id, tier, bucket, count, mean, variance)
            VALUES ($series, $tier, $bucket, $count, $mean, $variance)
            ON CONFLICT (series_id, tier, bucket) DO UPDATE SET
                count = excluded.count, mean = excluded.mean, variance = excluded.variance;
            """;
        foreach (var name in new[] { "$series", "$tier", "$bucket", "$count", "$mean", "$variance" })
        {
            command.Parameters.Add(new SqliteParameter { ParameterName = name });
        }
        foreach (var (key, stats) in buckets)
        {
            command.Parameters["$series"].Value = SeriesId(key.Series, transaction);
            command.Parameters["$tier"].Value = (int)key.Tier;
            command.Parameters["$bucket"].Value = key.Bucket;
            command.Parameters["$count"].Value = stats.Count;
            command.Parameters["$mean"].Value = stats.Mean;
            command.Parameters["$variance"].Value = stats.Variance;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Oldest-first minutes for series that pass <paramref name="include"/>, streamed row by
    /// row rather than buffered into a list. <paramref name="visit"/> runs inside the store's
    /// lock, so it must not call back into the store.
    /// </summary>
    public void ForEachMinute(Func<MetricSeries, bool> include, Action<MetricMinute> visit)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }
            // The include filter runs while the lock is held. Like visit, it must not call back
            // into the store.
            var series = ReadSeries().Where(s => include(s.Value)).ToDictionary(s => s.Key, s => s.Value);
            // This return also keeps the query below from being built with an empty IN () list,
            // which SQLite rejects.
            if (series.Count == 0)
            {
                return;
            }
            // series ids are local INTEGER PRIMARY KEY values, not user input, so splicing
            // them keeps the query one statement (there is no IN (...) parameter form)
            using var command = _connection.CreateCommand();
            command.CommandText =
                $"""
                SELECT series_id, ts, count, sum, sum_sq, min_value, max_value
                FROM minute_samples
                WHERE series_id IN ({string.Join(",", series.Keys)})
                ORDER BY ts;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // visit runs while the reader is still open and the lock is held, so slow work
                // here blocks every other call on the store.
                visit(new MetricMinute(
                    series[reader.GetInt64(0)],
                    reader.GetInt64(1),
                    new MetricAggregate(
                        reader.GetInt64(2),
                        reader.GetDouble(3),
                        reader.GetDouble(4),
                        reader.GetDouble(5),
                        reader.GetDouble(6))));
            }
        }
    }

    private Dictionary<long, MetricSeries> ReadSeries()
    {
        var results = new Dictionary<long, MetricSeries>();
        using var command = _connection!.CreateCommand();
        command.CommandText = "SELECT id, metric, key, unit FROM series;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var series = new MetricSeries(
                reader.GetString(1), reader.GetString(2), reader.GetString(3));
            results[reader.GetInt64(0)] = series;
            // Ids read here are already committed rows, so they go straight into the cache without
            // staging. Later writes then skip the insert-and-select for these series.
            _seriesIds[series] = reader.GetInt64(0);
        }
        return results;
    }

    /// <summary>Deletes everything past each tier's retention, in one transaction.</summary>
    public void Prune(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return;
            }
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                DELETE FROM minute_samples WHERE ts < $minuteCutoff;
                DELETE FROM hour_samples WHERE ts < $hourCutoff;
                DELETE FROM process_samples WHERE ts < $processCutoff;
                DELETE FROM anomalies WHERE status = $resolved AND started_at < $anomalyCutoff;
                DELETE FROM issue_occurrences WHERE ended_at IS NOT NULL AND ended_at < $issueCutoff;
                """;
            // Parameters are matched by name, so the order in which they are added does not
            // matter.
            command.Parameters.AddWithValue("$issueCutoff", (now - IssueRetention).ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$resolved", (int)AnomalyStatus.Resolved);
            command.Parameters.AddWithValue("$anomalyCutoff", (now - AnomalyRetention).ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$minuteCutoff", (now - MinuteRetention).ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$hourCutoff", (now - HourRetention).ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$processCutoff", (now - ProcessRetention).ToUnixTimeSeconds());
            // The single command runs all five DELETE statements in order, inside the one
            // transaction, so the cutoffs apply together or not at all.
            command.ExecuteNonQuery();

            // drop interned process names that no remaining sample refers to, and forget the
            // cached ids with them
            using var intern = _connection.CreateCommand();
            intern.Transaction = transaction;
            intern.CommandText =
                """
                DELETE FROM process_names
                WHERE NOT EXISTS (SELECT 1 FROM process_samples p WHERE p.name_id = process_names.id);
                """;
            // This runs in the same transaction, after the sample deletes, so names used only by
            // samples that were just pruned count as unreferenced and are removed.
            var removed = intern.ExecuteNonQuery();
            transaction.Commit();
            if (removed > 0)
            {
                // The whole name cache is dropped because the store does not know which names were
                // deleted. A cached id for a deleted name would point samples at a missing row,
                // and a dropped name is simply looked up again on its next write.
                _processNameIds.Clear();
            }
        }
    }

    /// <summary>
    /// Asks the connection to return its idle cache to the operating system, so a service that
    /// peaked on a crowded run of minutes does not stay peaked until it restarts.
    /// </summary>
    public void ReleaseMemory()
    {
        lock (_gate)
        {
            if (_connection is not null)
            {
                Execute(_connection, "PRAGMA shrink_memory;");
            }
        }
    }

    /// <summary>
    /// Returns freed history-deletion pages to the filesystem. Cheap when nothing is freed,
    /// so the caller may run it unconditionally after prune.
    /// </summary>
    public void IncrementalVacuum()
    {
        lock (_gate)
        {
            if (_connection is not null)
            {
                Execute(_connection, "PRAGMA incremental_vacuum;");
            }
        }
    }

    /// <summary>
    /// Machine-minutes of recorded history and the oldest reading. Counted from the hour
    /// rollups of the monitored-agent series rather than kept as a separate counter, so the
    /// number is exact at every retention cutoff.
    /// </summary>
    public MonitoringCoverage ReadCoverage()
    {
        lock (_gate)
        {
            if (_connection is null)
            {
                return new MonitoringCoverage(0, null);
            }
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT COALESCE(SUM(h.count), 0), MIN(h.ts)
                FROM hour_samples h JOIN series s ON s.id = h.series_id
                WHERE s.metric = $metric;
                """;
            // Coverage is the sum of the stored count values for this one metric across all its
            // components.
            command.Parameters.AddWithValue("$metric", "agent.monitored");
            using var reader = command.ExecuteReader();
            // An aggregate query with no GROUP BY always returns exactly one row. SUM gives NULL
            // when no row matches, hence the COALESCE to 0, and MIN gives NULL, which becomes a
            // null start.
            reader.Read();
            var minutes = reader.GetInt64(0);
            var since = reader.IsDBNull(1) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(1));
            return new MonitoringCoverage(minutes, since);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _connection?.Dispose();
            // After Dispose every member quietly does nothing, and IsAvailable is false. A later
            // Open would open the file again.
            _connection = null;
            UnavailableReason = "History has been closed.";
        }
    }

    /// <summary>
    /// Builds the merging insert for one rollup table, with its parameters ready for
    /// <see cref="Bind"/>.
    /// </summary>
    private SqliteCommand MergeCommand(string table, SqliteTransaction transaction)
    {
        var command = _connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"""
            INSERT INTO {table} (series_id, ts, count, sum, sum_sq, min_value, max_value)
            VALUES ($series, $ts, $count, $sum, $sumSq, $min, $max)
            {MergeColumns}
            """;
        foreach (var name in new[] { "$series", "$ts", "$count", "$sum", "$sumSq", "$min", "$max" })
        {
            command.Parameters.Add(new SqliteParameter { ParameterName = name });
        }
        return command;
    }

    private static void Bind(SqliteCommand command, long seriesId, long ts, MetricAggregate aggregate)
    {
        command.Parameters["$series"].Value = seriesId;
        command.Parameters["$ts"].Value = ts;
        command.Parameters["$count"].Value = aggregate.Count;
        command.Parameters["$sum"].Value = aggregate.Sum;
        command.Parameters["$sumSq"].Value = aggregate.SumOfSquares;
        command.Parameters["$min"].Value = aggregate.Min;
        command.Parameters["$max"].Value = aggregate.Max;
    }

    /// <summary>
    /// Returns the series row's id, creating it on first use. The lookup includes ids staged by
    /// the active write, because the same series can appear more than once in one batch and one
    /// transaction.
    /// </summary>
    private long SeriesId(MetricSeries series, SqliteTransaction transaction)
    {
        if (_seriesIds.TryGetValue(series, out var cached))
        {
            return cached;
        }
        if (_pendingSeriesIds.TryGetValue(series, out cached))
        {
            return cached;
        }
        using var command = _connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO series (metric, key, unit) VALUES ($metric, $key, $unit)
            ON CONFLICT (metric, key) DO NOTHING;
            SELECT id FROM series WHERE metric = $metric AND key = $key;
            """;
        command.Parameters.AddWithValue("$metric", series.Metric);
        command.Parameters.AddWithValue("$key", series.Key);
        command.Parameters.AddWithValue("$unit", series.Unit);
        // The INSERT returns no rows, so the scalar is the id from the SELECT. That holds whether
        // the row was just created or already existed. The ON CONFLICT clause is upsert syntax,
        // which first appeared in SQLite 3.24.0, the floor that MinimumSqliteVersion enforces.
        var id = (long)command.ExecuteScalar()!;
        _pendingSeriesIds[series] = id;
        return id;
    }

    private long ProcessNameId(string name, SqliteTransaction transaction)
    {
        if (_processNameIds.TryGetValue(name, out var cached))
        {
            return cached;
        }
        if (_pendingProcessNameIds.TryGetValue(name, out cached))
        {
            return cached;
        }
        using var command = _connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO process_names (name) VALUES ($name) ON CONFLICT (name) DO NOTHING;
            SELECT id FROM process_names WHERE name = $name;
            """;
        command.Parameters.AddWithValue("$name", name);
        // Same two-statement pattern as SeriesId: the id comes from the SELECT whether or not the
        // insert added a row.
        var id = (long)command.ExecuteScalar()!;
        _pendingProcessNameIds[name] = id;
        return id;
    }

    /// <summary>Called under the lock at the start of a write, before any value is handed out.</summary>
    private void DiscardPendingIds()
    {
        _pendingSeriesIds.Clear();
        _pendingProcessNameIds.Clear();
    }

    /// <summary>Called under the lock only after the transaction committed, so no caller can see
    /// an id the store has rolled back away.</summary>
    private void CommitPendingIds()
    {
        foreach (var (series, id) in _pendingSeriesIds)
        {
            _seriesIds[series] = id;
        }
        foreach (var (name, id) in _pendingProcessNameIds)
        {
            _processNameIds[name] = id;
        }
        DiscardPendingIds();
    }

    private static bool PassesQuickCheck(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        // quick_check returns the single row "ok" when it finds nothing. Otherwise the first row
        // is an error message, and a NULL result counts as a failure.
        return string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the database and its -wal/-shm sidecars aside under a tagged name and leaves
    /// nothing at the live path. The sidecars travel with the file, because deleting them would
    /// lose committed pages the file itself never got to hold. Any set aside before this one is
    /// removed first, which keeps at most one generation.
    /// </summary>
    private bool TrySetAside(string tag, string why)
    {
        try
        {
            SetAside(tag, why);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // left in place and still unusable: history stays off rather than reusing the file
            UnavailableReason = $"The history file {why}, and could not be set aside: {ex.Message}";
            return false;
        }
    }

    private void SetAside(string tag, string why)
    {
        var folder = Path.GetDirectoryName(_path)!;
        var name = Path.GetFileName(_path);
        // The pattern matches every earlier set-aside file and its sidecars, such as
        // metrics.db.corrupt.bak and metrics.db.corrupt.bak-wal, whatever tag they carry.
        foreach (var old in Directory.EnumerateFiles(folder, name + ".*.bak*"))
        {
            // If a delete throws here, nothing has been moved yet; the caller turns the exception
            // into false with a reason.
            File.Delete(old);
        }
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var source = _path + suffix;
            if (File.Exists(source))
            {
                // For example, tag "v5" turns metrics.db-wal into metrics.db.v5.bak-wal, in the
                // same folder as the database.
                File.Move(source, Path.Combine(folder, $"{name}.{tag}.bak{suffix}"));
            }
        }
        SetAsideReason = $"The previous history file was set aside because it {why}.";
    }

    private static bool TryLoadSqlite(out string reason)
    {
        try
        {
            // The native provider must be initialised before any connection is created, and before
            // the version can be queried.
            SQLitePCL.Batteries_V2.Init();
            // The library reports its version as major × 1,000,000 + minor × 1,000 + patch. For
            // example, 3.24.0 is 3,024,000, the value MinimumSqliteVersion holds.
            var version = SQLitePCL.raw.sqlite3_libversion_number();
            if (version < MinimumSqliteVersion)
            {
                reason = $"Windows provides SQLite {SQLitePCL.raw.sqlite3_libversion().utf8_to_string()}, " +
                         $"older than the 3.24 that history needs.";
                return false;
            }
            reason = null!;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
        {
            // These exceptions mean the native library is missing or incompatible. The store
            // reports this instead of throwing, so monitoring keeps running without history.
            reason = $"SQLite could not be loaded from Windows (winsqlite3.dll): {ex.Message}";
            return false;
        }
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    // -- Issue occurrences ----------------------------------------------------

    /// <summary>
    /// Records that an issue became active at <paramref name="startedAt"/>. Nothing is written
    /// while an episode of the same issue is still open.
    /// </summary>
    public void OpenIssue(DetectedIssue issue, DateTimeOffset startedAt)
    {
        lock (_gate)
        {
            if (_connection is null) return;
            // one open episode per issue id: re-opening one that never closed would make the
            // runs overlap for the rest of time
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                INSERT OR IGNORE INTO issue_occurrences (issue_id, kind, category, severity, params, started_at, ended_at)
                SELECT $id, $kind, $category, $severity, $params, $startedAt, NULL
                WHERE NOT EXISTS (SELECT 1 FROM issue_occurrences WHERE issue_id = $id AND ended_at IS NULL);
                """;
            command.Parameters.AddWithValue("$id", issue.Id);
            command.Parameters.AddWithValue("$kind", issue.Kind);
            command.Parameters.AddWithValue("$category", issue.Category);
            command.Parameters.AddWithValue("$severity", issue.Severity);
            // Params are stored as JSON text and read back by ParseParams. Anything that does not
            // serialise to a JSON object comes back as an empty dictionary.
            command.Parameters.AddWithValue("$params", System.Text.Json.JsonSerializer.Serialize(issue.Params));
            command.Parameters.AddWithValue("$startedAt", startedAt.ToUnixTimeSeconds());
            command.ExecuteNonQuery();
        }
    }

    public void ReopenIssue(DetectedIssue issue, DateTimeOffset at)
    {
        // Declared outside the lock so the fallback below can run after the lock has been
        // released.
        int reopened;
        lock (_gate)
        {
            if (_connection is null) return;
            // clear the end of the latest episode, unless another episode is already open
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                UPDATE issue_occurrences SET ended_at = NULL
                WHERE issue_id = $id AND started_at = (SELECT MAX(started_at) FROM issue_occurrences WHERE issue_id = $id)
                  AND NOT EXISTS (SELECT 1 FROM issue_occurrences WHERE issue_id = $id AND ended_at IS NULL);
                """;
            command.Parameters.AddWithValue("$id", issue.Id);
            reopened = command.ExecuteNonQuery();
        }
        // The update matches no row when the issue has no episodes yet, or when one is already
        // open. OpenIssue takes the lock itself and adds nothing while an open episode exists, so
        // this fallback creates at most one episode.
        if (reopened == 0)
        {
            OpenIssue(issue, at);
        }
    }

    public void CloseIssue(string issueId, DateTimeOffset endedAt)
    {
        lock (_gate)
        {
            if (_connection is null) return;
            using var command = _connection.CreateCommand();
            // Closes every open episode of this issue; when none is open, nothing changes.
            command.CommandText = "UPDATE issue_occurrences SET ended_at = $endedAt WHERE issue_id = $id AND ended_at IS NULL;";
            command.Parameters.AddWithValue("$id", issueId);
            command.Parameters.AddWithValue("$endedAt", endedAt.ToUnixTimeSeconds());
            command.ExecuteNonQuery();
        }
    }

    public void CloseIssuesNotIn(IReadOnlySet<string> activeIssueIds, DateTimeOffset endedAt)
    {
        lock (_gate)
        {
            if (_connection is null) return;
            var open = new List<string>();
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "SELECT issue_id FROM issue_occurrences WHERE ended_at IS NULL;";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    open.Add(reader.GetString(0));
                }
            }
            // Ids are gathered into a list first so the reader is finished before any update runs.
            // CloseIssue takes the same lock again, which is allowed because a C# lock is
            // re-entrant on the thread that already holds it.
            foreach (var id in open.Where(id => !activeIssueIds.Contains(id)))
            {
                CloseIssue(id, endedAt);
            }
        }
    }

    /// <summary>
    /// Every occurrence that ended at or after <paramref name="since"/> or is still open,
    /// oldest first.
    /// </summary>
    public IReadOnlyList<IssueOccurrence> ReadIssueOccurrences(DateTimeOffset since)
    {
        var results = new List<IssueOccurrence>();
        lock (_gate)
        {
            if (_connection is null) return results;
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT issue_id, kind, category, severity, params, started_at, ended_at
                FROM issue_occurrences
                WHERE ended_at IS NULL OR ended_at >= $since
                ORDER BY started_at;
                """;
            command.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new IssueOccurrence(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    ParseParams(reader.GetString(4)),
                    DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(5)),
                    reader.IsDBNull(6) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6))));
            }
        }
        return results;
    }

    /// <summary>
    /// Every hour rollup of one metric from <paramref name="since"/> onward, one row per
    /// component per hour, oldest first.
    /// </summary>
    public IReadOnlyList<HourAggregate> ReadHourAggregates(string metric, DateTimeOffset since)
    {
        var results = new List<HourAggregate>();
        lock (_gate)
        {
            if (_connection is null) return results;
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT s.key, h.ts, h.count, h.sum, h.sum_sq, h.min_value, h.max_value
                FROM hour_samples h JOIN series s ON s.id = h.series_id
                WHERE s.metric = $metric AND h.ts >= $since AND h.count > 0
                ORDER BY h.ts;
                """;
            command.Parameters.AddWithValue("$metric", metric);
            command.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new HourAggregate(
                    reader.GetString(0),
                    reader.GetInt64(1),
                    new MetricAggregate(
                        reader.GetInt64(2),
                        reader.GetDouble(3),
                        reader.GetDouble(4),
                        reader.GetDouble(5),
                        reader.GetDouble(6))));
            }
        }
        return results;
    }

    /// <summary>
    /// Every per-process slot from <paramref name="since"/> onward, joined with its name, oldest
    /// first, with CPU, memory and peak memory.
    /// </summary>
    public IReadOnlyList<ProcessSlot> ReadProcessSlots(DateTimeOffset since)
    {
        var results = new List<ProcessSlot>();
        lock (_gate)
        {
            if (_connection is null) return results;
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT p.ts, n.name, p.cpu_percent, p.memory_mb, p.peak_memory_mb
                FROM process_samples p JOIN process_names n ON n.id = p.name_id
                WHERE p.ts >= $since
                ORDER BY p.ts;
                """;
            command.Parameters.AddWithValue("$since", since.ToUnixTimeSeconds());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new ProcessSlot(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetDouble(2),
                    reader.GetDouble(3),
                    reader.GetDouble(4)));
            }
        }
        return results;
    }

    private static IReadOnlyDictionary<string, JsonElement> ParseParams(string json)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json)
                ?? new Dictionary<string, System.Text.Json.JsonElement>();
        }
        catch (System.Text.Json.JsonException)
        {
            // A malformed params column yields empty params rather than failing the whole read of
            // occurrences.
            return new Dictionary<string, System.Text.Json.JsonElement>();
        }
    }
}
