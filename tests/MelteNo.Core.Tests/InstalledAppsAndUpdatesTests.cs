/*
 * Checks that the installed-apps service lists measured apps largest first and finishes its update
 * check in the background. Also checks that Windows update history is sorted into latest install,
 * monthly and definition updates, failures, and an expired pause.
 */
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class InstalledAppsAndUpdatesTests
{
    private sealed class Apps : IInstalledAppsSources
    {
        /// <summary>
        /// Large and Small have sizes. Unmeasured has none and Empty has zero, and neither appears
        /// in the largest list.
        /// </summary>
        public IReadOnlyList<InstalledApp>? ReadInstalledApps() =>
            [new("Small", null, 10, null), new("Unmeasured", null, null, null), new("Large", "Vendor", 900, null), new("Empty", null, 0, null)];

        public bool CanCheckUpdates => true;

        public IReadOnlyList<AvailableUpdate>? ReadAvailableUpdates() => [new("Git", "Git.Git", "2.43.0", "2.44.0")];
    }

    [Fact]
    public async Task Installed_apps_list_the_measured_largest_first_and_the_updates_once_checked()
    {
        var clock = new TestClock(DateTimeOffset.UnixEpoch);
        var service = new InstalledAppsService(new Apps(), clock);

        var first = service.Get();
        // The first Get returns at once with the update check still running. WhenChecked waits for
        // it to finish.
        Assert.Equal((true, 4, true), (first.Available, first.TotalApps, first.UpdatesChecking));
        Assert.Equal(["Large", "Small"], first.Largest.Select(app => app.Name));

        await service.WhenChecked();
        var checkedApps = service.Get();
        // The check time comes from the test clock.
        Assert.Equal((false, (DateTimeOffset?)clock.Now), (checkedApps.UpdatesChecking, checkedApps.UpdatesCheckedAt));
        Assert.Equal("Git.Git", Assert.Single(checkedApps.Updates).Id);
    }

    private sealed class History(IReadOnlyList<UpdateHistoryEntry> entries, DateTimeOffset pausedUntil) : IWindowsUpdateSources
    {
        public IReadOnlyList<UpdateHistoryEntry>? ReadHistory() => entries;
        public bool RestartPending() => false;
        public DateTimeOffset? PausedUntil() => pausedUntil;
        public bool ServiceDisabled() => false;
    }

    [Fact]
    public void Windows_update_status_finds_the_latest_monthly_and_definition_updates_and_fixed_failures()
    {
        var now = new DateTimeOffset(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);
        // Entries default to a result of 2 and an HRESULT of 0. The failed entry uses a result of
        // 4.
        UpdateHistoryEntry Installed(int daysAgo, string title, int result = 2, int hresult = 0) => new(now.AddDays(-daysAgo), result, 1, hresult, title);
        const string monthly = "2025-05 Cumulative Update for Windows 11 (KB5058411)";
        // The monthly update failed twelve days ago and was installed two days later. Its failure
        // is listed with the HRESULT in hex and a final true.
        var status = new WindowsUpdateStatusService(new History([
            Installed(12, monthly, result: 4, hresult: unchecked((int)0x80070002)),
            Installed(10, monthly),
            Installed(3, ".NET Framework Security Update (KB5056580)"),
            Installed(2, "Security Intelligence Update for Microsoft Defender Antivirus - KB2267602"),
            Installed(1, "9NBLGGH4NNS1-Microsoft.DesktopAppInstaller"),
        ], pausedUntil: now.AddDays(-1)), new TestClock(now)).Get();

        // A Store app is not a Windows update, and a .NET security update is not the monthly one.
        Assert.Equal((now.AddDays(-3), now.AddDays(-10), now.AddDays(-2)),
            (status.LastInstalledAt, status.LastMonthlyUpdateAt, status.LastDefinitionUpdateAt));
        Assert.Equal(new UpdateEntryDto(monthly, now.AddDays(-12), "0x80070002", true), Assert.Single(status.RecentFailures));
        // A pause that ended a day ago is reported as no pause.
        Assert.Null(status.PausedUntil);
    }
}
