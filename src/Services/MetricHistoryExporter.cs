/*
 * Exports a local SQLite metric history to one compact JSON document and reports the outcome as a
 * process exit code. Run resolves the output and history paths, opens the database read-only, and
 * refuses any schema newer than this build knows. It then hands the open connection and a JSON
 * writer to Write. Write emits a header and a machine block, loads every series into memory, then
 * streams each series' minute and hour rows through WriteRows, adding up the row counts that Run
 * logs at the end.
 */
using System;
using System.IO;
using System.Text.Json;
using MelteNo.Core.Services;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace MelteNo.Core.Services;

/// <summary>
/// Writes the minute and hour tiers out as one JSON file: every series, its identity
/// columns, and rows of (ts, count, sum, sum_sq, min, max).
///
/// The history is opened read-only and without pooling.
/// </summary>
public static class MetricHistoryExporter
{
    public const string Format = "teldalix-metric-history";
    public const int FormatVersion = 1;

    // Exit codes follow sysexits.h, which is what a shell script can already tell apart.
    public const int ExitOk = 0;
    public const int ExitNoInput = 66;
    public const int ExitDataError = 65;
    public const int ExitCannotCreate = 73;

    /// <param name="outputPath">A file to write, or a directory to write the stamped file into.</param>
    public static int Run(string outputPath, string? historyPath = null, TextWriter? log = null, DateTimeOffset? now = null)
    {
        log ??= Console.Out;
        historyPath ??= MetricHistoryStore.DefaultPath;

        // For an existing directory the name is stamped only to the minute, so two exports into
        // that directory within one minute get the same path and the later one replaces the
        // earlier.
        if (Directory.Exists(outputPath))
        {
            string stamp = (now ?? DateTimeOffset.Now).ToString("yyyyMMdd-HHmm");
            outputPath = Path.Combine(outputPath, $"metrics-export-{stamp}.json");
        }

        // This check runs before the try, so a missing history gives ExitNoInput rather than a
        // SQLite error.
        if (!File.Exists(historyPath))
        {
            log.WriteLine($"No metric history at {historyPath}. Run the app for a while first.");
            return ExitNoInput;
        }

        try
        {
            Batteries_V2.Init();
            // Read-only mode keeps the export from changing the history, and with pooling off,
            // disposing the connection releases the file.
            using var connection = new SqliteConnection($"Data Source={historyPath};Mode=ReadOnly;Pooling=False");
            connection.Open();

            long schema = MetricHistorySchema.ReadVersion(connection);
            // A build that knows less than the file cannot promise to read all of it.
            if (schema > MetricHistorySchema.LatestVersion)
            {
                log.WriteLine($"The history was written by a newer build (schema {schema}); use that build to export it.");
                return ExitDataError;
            }

            using FileStream stream = File.Create(outputPath);
            // The schema check has passed by this point, so a refused history never creates or
            // truncates the output file that File.Create opens above.
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });

            var counts = Write(writer, connection, schema);
            // Flushing before the success message means the counts are logged only after the whole
            // document has been pushed into the file stream.
            writer.Flush();

            log.WriteLine($"Exported {counts.Series} series ({counts.MinuteRows} minute rows, {counts.HourRows} hour rows) to {outputPath}.");
            return ExitOk;
        }
        catch (SqliteException ex)
        {
            // Any SQLite failure, including one while reading the schema version, maps to
            // ExitDataError.
            log.WriteLine("The history could not be read: " + ex.Message);
            return ExitDataError;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to create the output and failing partway through writing it both land here.
            log.WriteLine($"The export could not be written to {outputPath}: {ex.Message}");
            return ExitCannotCreate;
        }
    }

    private static (int Series, long MinuteRows, long HourRows) Write(
        Utf8JsonWriter writer, SqliteConnection connection, long schema)
    {
        writer.WriteStartObject();
        writer.WriteString("format", Format);
        writer.WriteNumber("formatVersion", FormatVersion);
        writer.WriteNumber("schemaVersion", schema);
        // exportedAt always comes from the UTC clock, not from the now argument used for the file
        // name stamp.
        writer.WriteString("exportedAt", DateTimeOffset.UtcNow);
        writer.WriteString("sqliteVersion", connection.ServerVersion);

        writer.WriteStartObject("machine");
        writer.WriteString("osVersion", Environment.OSVersion.Version.ToString());
        writer.WriteNumber("logicalCores", Environment.ProcessorCount);
        writer.WriteString("timeZone", TimeZoneInfo.Local.Id);
        writer.WriteEndObject();

        // Rows are compact arrays, not objects, so property names don't dwarf the numbers.
        writer.WriteString("rowLayout", "ts,count,sum,sumOfSquares,min,max");

        // All series are read into a list first, which gives the series count for the result and
        // closes that reader before any row query runs.
        var series = ReadSeries(connection);
        long minuteRows = 0;
        long hourRows = 0;

        writer.WriteStartArray("series");
        foreach (var s in series)
        {
            writer.WriteStartObject();
            writer.WriteString("metric", s.Metric);
            writer.WriteString("key", s.Key);
            writer.WriteString("unit", s.Unit);

            // Each series object gets a "minutes" array and an "hours" array, either of which may
            // be empty, and their lengths add into the totals.
            minuteRows += WriteRows(writer, connection, "minutes", "minute_samples", s.Id);
            hourRows += WriteRows(writer, connection, "hours", "hour_samples", s.Id);

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        return (series.Count, minuteRows, hourRows);
    }

    private static System.Collections.Generic.List<(long Id, string Metric, string Key, string Unit)> ReadSeries(SqliteConnection connection)
    {
        var list = new System.Collections.Generic.List<(long, string, string, string)>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, metric, key, unit FROM series ORDER BY metric, key;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        return list;
    }

    private static long WriteRows(Utf8JsonWriter writer, SqliteConnection connection, string property, string table, long seriesId)
    {
        long written = 0;
        writer.WriteStartArray(property);
        using var command = connection.CreateCommand();
        // The table name is a fixed token from this file, never user input, so it cannot inject.
        command.CommandText = $"SELECT ts, count, sum, sum_sq, min_value, max_value FROM {table} WHERE series_id = $id ORDER BY ts;";
        command.Parameters.AddWithValue("$id", seriesId);
        using var reader = command.ExecuteReader();
        // Each row becomes a six-number array in rowLayout order: for samples 1, 2 and 3, that is
        // count 3, sum 6, sumOfSquares 14, min 1 and max 3 after ts.
        while (reader.Read())
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(reader.GetInt64(0));
            writer.WriteNumberValue(reader.GetInt64(1));
            writer.WriteNumberValue(reader.GetDouble(2));
            writer.WriteNumberValue(reader.GetDouble(3));
            writer.WriteNumberValue(reader.GetDouble(4));
            writer.WriteNumberValue(reader.GetDouble(5));
            writer.WriteEndArray();
            written++;
        }
        writer.WriteEndArray();
        // Returns the number of rows in this array, which is zero when the series has none in this
        // tier.
        return written;
    }
}
