/*
 * Calls the health evaluators and services directly with values on either side of their
 * thresholds. The cases cover storage, disk serial matching, memory errors, GPU driver recoveries
 * and device codes, motherboard restarts, blue-screen merging, bug check parsing and network
 * packet error rates. Event evidence comes from FakeEventLog keyed as each service reads it.
 */
#pragma warning disable CA1416 // the health rules are plain logic over the readers each test hands in
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class HealthRulesTests
{
    /// <summary>
    /// The null-forgiving arguments let tests pass missing device and provider readings.
    /// </summary>
    private static string Storage(string? device, string? provider, double? life, int warnings = 0, int failures = 0) =>
        StorageHealthEvaluator.Evaluate(new(device!, provider!, life, warnings, failures), new StorageHealthOptions()).Status;

    [Fact]
    public void Storage_rates_status_provider_life_and_test_events_at_their_thresholds()
    {
        // With default options, a remaining life of 51 is healthy, 50 is a warning and 20 is
        // critical.
        Assert.Equal("healthy", Storage("OK", "Healthy", 51));
        Assert.Equal("warning", Storage("OK", "Healthy", 50));
        Assert.Equal("critical", Storage("OK", "Healthy", 20));
        // A failing device status alone is critical even without provider or life data.
        Assert.Equal("critical", Storage("Pred Fail", null, null));
        Assert.Equal("warning", Storage("Degraded", "Unknown", null));
        Assert.Equal("warning", Storage(null, "Warning", null));
        Assert.Equal("warning", Storage(null, null, null, warnings: 1));
        Assert.Equal("critical", Storage(null, null, null, failures: 1));
    }

    [Fact]
    public void Disk_serials_match_across_padding_separators_and_case_but_never_blank()
    {
        // Padding, case, underscores and a trailing dot are all ignored when comparing serials.
        Assert.True(StorageDiskIdentity.SerialNumbersMatch("  s3z9nb0k123456 ", "S3Z9NB0K123456"));
        Assert.True(StorageDiskIdentity.SerialNumbersMatch("0025_3881_0100_1234.", "0025388101001234"));
        Assert.False(StorageDiskIdentity.SerialNumbersMatch("S3Z9NB0K123457", "S3Z9NB0K123456"));
        // Null against empty never counts as a match.
        Assert.False(StorageDiskIdentity.SerialNumbersMatch(null, ""));
    }

    [Fact]
    public void Memory_errors_rate_by_correctability_and_recency()
    {
        // The reader has no firmware data, and the window is seven days.
        static MemoryHealthAssessment Assess(params MemoryErrorRecord[] errors) =>
            new MemoryHealthService(new FakeMemoryReader(new(errors, []))).GetAssessment(TimeSpan.FromDays(7));
        var recent = DateTimeOffset.UtcNow.AddDays(-1);

        // A type 14 record flagged false and eight days old is healthy. The same type, recent and
        // with the flag unknown, is critical. A type 6 record is a warning whether recent or
        // undated.
        Assert.Equal("healthy", Assess(new MemoryErrorRecord(14, false, DateTimeOffset.UtcNow.AddDays(-8))).Status);
        Assert.Equal("warning", Assess(new MemoryErrorRecord(6, null, recent)).Status);
        Assert.Equal("critical", Assess(new MemoryErrorRecord(14, null, recent)).Status);
        Assert.Equal("warning", Assess(new MemoryErrorRecord(6, null, null)).Status);
        // A read error leaves firmware health marked unavailable.
        Assert.False(new MemoryHealthService(new FakeMemoryReader(new([], [], "denied"))).GetAssessment(TimeSpan.FromDays(7)).FirmwareHealthAvailable);
    }

    [Fact]
    public void Gpu_rates_driver_recoveries_at_the_threshold_and_device_code_43_as_critical()
    {
        // Builds the given number of event 4101 entries under the Display key.
        static string Assess(int tdrs, uint code) => new GpuHealthService(new FakeEventLog(new()
            { ["Display"] = Events.Of([.. Enumerable.Range(0, tdrs).Select(_ => Events.Id(4101))]) }))
            .GetAssessment(new GpuDeviceHealthState(code, "OK"), new GpuHealthOptions()).Status;

        // Two recoveries are healthy and three reach the warning threshold. Device code 22 is a
        // warning and 43 is critical.
        Assert.Equal("healthy", Assess(2, 0));
        Assert.Equal("warning", Assess(3, 0));
        Assert.Equal("warning", Assess(0, 22));
        Assert.Equal("critical", Assess(0, 43));
    }

    [Fact]
    public void Motherboard_counts_unexpected_restarts_at_the_threshold_and_firmware_errors()
    {
        // Builds the given number of Kernel-Power event 41 entries.
        static string Assess(int restarts, string board = "OK") => new MotherboardHealthService(new FakeEventLog(new()
            { ["Microsoft-Windows-Kernel-Power"] = Events.Of([.. Enumerable.Range(0, restarts).Select(_ => Events.Id(41))]) }))
            .GetAssessment(new(board, "OK"), new MotherboardHealthOptions()).Status;

        Assert.Equal("healthy", Assess(2));
        Assert.Equal("warning", Assess(3));
        Assert.Equal("critical", Assess(0, "Error"));
    }

    [Fact]
    public void Blue_screens_merge_a_wer_report_with_its_kernel_power_41_and_name_the_stop()
    {
        // The WER report is at the given time and its Kernel-Power 41 three minutes later,
        // carrying 159, which is 0x9F. A second 41 a day earlier has a power-button timestamp.
        var at = DateTimeOffset.UtcNow.AddDays(-2);
        var events = new FakeEventLog(new()
        {
            ["Microsoft-Windows-Kernel-Power"] = Events.Of(
                Events.Id(41, at.AddMinutes(3), new() { ["BugcheckCode"] = "159" }),
                Events.Id(41, at.AddDays(-1), new() { ["BugcheckCode"] = "0", ["PowerButtonTimestamp"] = "1234" })),
            ["Microsoft-Windows-WER-SystemErrorReporting"] = Events.Of(
                Events.Id(1001, at, new() { ["param1"] = "0x0000009f (0x0000000000000003, 0xffffc10f7a1e0060)" })),
        });

        var health = new MotherboardHealthService(events).GetAssessment(new("OK", "OK"), new MotherboardHealthOptions());

        var stop = Assert.Single(health.BlueScreens!);
        Assert.Equal("0x0000009F DRIVER_POWER_STATE_FAILURE", stop.Label);
        // Both 41 events count as unexpected shutdowns, the earlier one also as a power-button
        // shutdown, and only the matched pair becomes a blue screen.
        Assert.Equal((2, 1, true), (health.UnexpectedShutdownCount, health.PowerButtonShutdownCount, health.BlueScreenHistoryAvailable));
    }

    [Fact]
    public void Bug_check_codes_parse_only_a_leading_nonzero_hex_code()
    {
        // The leading hex code is parsed and the parenthesised parameters are ignored. The
        // extended 0x1000007E code has its own _M name.
        Assert.True(BugCheckCodes.TryParseReported("0x00000124 (0x0, 0x1)", out var code));
        Assert.Equal(("WHEA_UNCORRECTABLE_ERROR", "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED_M"), (BugCheckCodes.NameOf(code), BugCheckCodes.NameOf(0x1000007E)));
        Assert.False(BugCheckCodes.TryParseReported("0x00000000", out _));
        Assert.False(BugCheckCodes.TryParseReported("bugcheck", out _));
        // An unknown code has no name.
        Assert.Null(BugCheckCodes.NameOf(0x12345));
    }

    [Fact]
    public void Network_rates_packet_errors_at_their_thresholds_and_missing_hardware_by_kind()
    {
        static NetworkHealthAssessment Assess(long packets, long errors, uint? connection = 2, bool isVirtual = false) =>
            NetworkHealthEvaluator.Evaluate(new(0, "OK", connection, new(packets, errors), isVirtual), new NetworkHealthOptions());

        // Fewer than 10,000 packets gives no rate. At 10,000 packets, 99 errors is 99 basis points
        // (healthy), 100 is a warning and 500 is critical.
        Assert.Null(Assess(99, 99).PacketErrorRateBasisPoints);
        Assert.Equal("healthy", Assess(10_000, 99).Status);
        Assert.Equal(("warning", 100), (Assess(10_000, 100).Status, Assess(10_000, 100).PacketErrorRateBasisPoints));
        Assert.Equal("critical", Assess(10_000, 500).Status);
        // The same connection state 4 is a warning for a virtual adapter and critical for a
        // physical one.
        Assert.Equal("warning", Assess(0, 0, 4, isVirtual: true).Status);
        Assert.Equal("critical", Assess(0, 0, 4).Status);
    }
}
