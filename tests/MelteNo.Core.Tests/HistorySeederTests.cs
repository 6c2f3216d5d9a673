/*
 * Runs HistorySeeder on a temporary directory with a fixed end time and UTC zone. The tests check
 * the exit code for missing or invalid profiles, that no database appears in those cases, and that
 * existing real history is replaced only with force, which leaves a backup.
 */
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class HistorySeederTests : IDisposable
{
    private static readonly DateTimeOffset End = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Output is discarded. Each call targets the same metrics.db in the temporary directory.
    /// </summary>
    private int Seed(string profile, bool force = false)
        => HistorySeeder.Run(profile, force, _dir.File("metrics.db"), TextWriter.Null, End, TimeZoneInfo.Utc);

    [Fact]
    public void A_missing_or_bad_profile_is_refused_before_any_history_is_made()
    {
        Assert.Equal(HistorySeeder.ExitNoInput, Seed(_dir.File("absent.json")));
        File.WriteAllText(_dir.File("broken.json"), "{ \"name\": ");
        Assert.Equal(HistorySeeder.ExitDataError, Seed(_dir.File("broken.json")));
        // The unknown severity "dire" makes the profile invalid.
        Assert.Equal(HistorySeeder.ExitDataError, Seed(_dir.Profile(1,
            """[{ "metric": "cpu.usage", "severity": "dire", "expected": 10, "actual": 90, "startMinutesBeforeEnd": 30 }]""")));
        // None of the refused runs created the database.
        Assert.False(File.Exists(_dir.File("metrics.db")));
    }

    [Fact]
    public void Real_history_is_replaced_only_with_force_and_a_seeded_one_without()
    {
        // Opening the store creates real, unseeded history.
        using (var real = new MetricHistoryStore(_dir.File("metrics.db")))
            Assert.True(real.Open());

        // Without force the seeder refuses and writes no backup.
        Assert.Equal(HistorySeeder.ExitCannotCreate, Seed(_dir.Profile(1)));
        Assert.False(File.Exists(_dir.File("metrics.db.before-seed.bak")));

        Assert.Equal(HistorySeeder.ExitOk, Seed(_dir.Profile(1), force: true));
        Assert.True(File.Exists(_dir.File("metrics.db.before-seed.bak")));
        // A database the seeder made itself can be seeded again without force.
        Assert.Equal(HistorySeeder.ExitOk, Seed(_dir.Profile(1)));
    }
}
