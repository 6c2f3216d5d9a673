using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class IssueRulesTests
{
    private const ulong GiB = 1024UL * 1024 * 1024;

    private static BasicSystemInfoDto System(ulong total, ulong available, params DriveInfoDto[] drives) =>
        new("core", "m", "u", "os", "X64", "X64", "cpu", 8, total, available, drives, 100, "rt", DateTimeOffset.UtcNow, 1);

    private static DefenderStatusDto Defender(bool available, bool? realTime) =>
        new("defender", available, realTime, null, null, null, null, null, null, null, null, "unreadable", DateTimeOffset.UtcNow);

    [Fact]
    public void Memory_thresholds_raise_high_then_critical()
    {
        // 8 of 16 GiB in use raises nothing; 14 of 16 raises memoryHigh; 15 of 16 is critical.
        Assert.Empty(IssueRules.Evaluate(new IssueInputs(System(16 * GiB, 8 * GiB), null, null, null, null)));
        Assert.Equal("memoryHigh", Assert.Single(IssueRules.Evaluate(new IssueInputs(System(16 * GiB, 2 * GiB), null, null, null, null))).Kind);
        var critical = Assert.Single(IssueRules.Evaluate(new IssueInputs(System(16 * GiB, GiB), null, null, null, null)));
        Assert.Equal(("memory-critical", "critical"), (critical.Id, critical.Severity));
    }

    [Fact]
    public void Full_local_drives_are_raised_per_drive_and_cloud_drives_are_skipped()
    {
        // C: has 8% free and is critical, D: 15% and a warning; O: is skipped at 1% free because
        // it belongs to OneDrive.
        var issues = IssueRules.Evaluate(new IssueInputs(System(16 * GiB, 8 * GiB,
            new DriveInfoDto("C:\\", "Fixed", "NTFS", 500 * GiB, 40 * GiB, null),
            new DriveInfoDto("D:\\", "Fixed", "NTFS", 100 * GiB, 15 * GiB, null),
            new DriveInfoDto("O:\\", "Fixed", "NTFS", 100 * GiB, 1 * GiB, "OneDrive")), null, null, null, null));
        Assert.Equal(["disk-critical-C:\\", "disk-warning-D:\\"], issues.Select(i => i.Id));
        // The critical drive issue can be fixed automatically.
        Assert.True(issues[0].AutoFixable);
    }

    [Fact]
    public void Temp_size_over_two_gib_is_raised_and_an_unmeasured_size_is_not()
    {
        // An unmeasured temp size raises nothing; 3 GiB is over the 2 GiB limit.
        Assert.Empty(IssueRules.Evaluate(new IssueInputs(null, null, null, null, null)));
        Assert.Equal("tempLarge", Assert.Single(IssueRules.Evaluate(new IssueInputs(null, null, null, null, 3L * (long)GiB))).Kind);
    }

    [Fact]
    public void Defender_rules_stand_aside_for_an_active_third_party_antivirus()
    {
        // Protection known to be off raises an issue pointing to the settings page; unavailable
        // Defender raises its own issue.
        var off = Assert.Single(IssueRules.Evaluate(new IssueInputs(null, null, Defender(true, false), null, null)));
        Assert.Equal(("defender-rtp-off", "settings"), (off.Id, off.WindowsSecurityPage));
        Assert.Equal("defender-unavailable", Assert.Single(IssueRules.Evaluate(new IssueInputs(null, null, Defender(false, null), null, null))).Id);
        // Protection in an unknown state raises nothing.
        Assert.Empty(IssueRules.Evaluate(new IssueInputs(null, null, Defender(true, null), null, null)));

        // An enabled third-party antivirus in the posture makes the Defender rules stand aside.
        var posture = new SecurityPostureDto("securitycenter", true, "protected",
            [new SecurityProductDto("Other AV", "antivirus", true, true, false, false, "full", null)],
            new FirewallPostureDto(true, true, true), null, DateTimeOffset.UtcNow);
        Assert.Empty(IssueRules.Evaluate(new IssueInputs(null, null, Defender(true, false), null, null, posture)));
    }

    [Fact]
    public void Active_threats_recommend_a_scan_only_from_an_available_report()
    {
        static ThreatDetectionReportDto Report(bool available) =>
            new("defender", available, 2, 3, [], "", DateTimeOffset.UtcNow);
        // An unavailable report raises nothing, even with nonzero counts.
        Assert.Empty(IssueRules.Evaluate(new IssueInputs(null, null, null, Report(false), null)));
        var threats = Assert.Single(IssueRules.Evaluate(new IssueInputs(null, null, null, Report(true), null)));
        // The count parameter carries 2, the first of the two counts.
        Assert.Equal(("threatsActive", "scan", (object)2), (threats.Kind, threats.WindowsSecurityPage, threats.Params["count"]));
    }
}
