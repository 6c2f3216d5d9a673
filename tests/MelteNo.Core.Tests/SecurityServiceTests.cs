using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class SecurityServiceTests
{
    private static readonly string LocalExe = Path.Combine(Path.GetTempPath(), "av", "av.exe");

    private static RawSecurityProduct Product(string name, uint state, string? path = null) => new(name, state, path);

    private static RawSecurityPosture Posture(RawSecurityProduct[] antivirus, bool? firewall = true, string? mode = "Normal") => new(
        true, antivirus, Array.Empty<RawSecurityProduct>(),
        new RawDefenderPosture(true, mode, DateTimeOffset.UnixEpoch),
        new RawFirewallPosture(firewall, true, true), null);

    /// <summary>
    /// Unless a test says otherwise, every registered path counts as existing.
    /// </summary>
    private static Task<SecurityPostureDto> PostureOf(RawSecurityPosture raw, Func<string, bool>? exists = null) =>
        new SecurityPostureService(_ => Task.FromResult(raw), null, exists ?? (_ => true), null).GetAsync(CancellationToken.None);

    [Fact]
    public async Task Defender_status_maps_the_raw_reading_and_carries_the_running_scan()
    {
        var scanned = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var raw = new RawDefenderStatus(true, false, true, true, true, true, "4.18", scanned, null, scanned, null);
        // The last argument supplies the running full scan's start, which is passed through as
        // FullScanRunningSince.
        var status = await new DefenderService(_ => Task.FromResult(raw), () => true, null, null, null, () => "since")
            .GetStatusAsync(CancellationToken.None);

        Assert.True(status.Available);
        Assert.Equal((false, true, "4.18"), (status.RealTimeProtectionEnabled, status.TamperProtectionEnabled, status.ProductVersion));
        Assert.Equal((scanned.ToString("o"), null, "since"), (status.FullScanEndTime, status.QuickScanEndTime, status.FullScanRunningSince));
        Assert.Equal("Real-time protection is off.", status.Message);

        // An unreadable source leaves every field null and puts the error into the message.
        var unread = raw with { Available = false, Error = "Invalid namespace" };
        var failed = await new DefenderService(_ => Task.FromResult(unread), () => true, null, null, null, null)
            .GetStatusAsync(CancellationToken.None);
        Assert.False(failed.Available);
        Assert.Null(failed.RealTimeProtectionEnabled);
        Assert.Contains("Invalid namespace", failed.Message);
    }

    [Fact]
    public async Task Invalidate_makes_the_next_read_fresh()
    {
        var reads = 0;
        var raw = new RawThreatReport(true, Array.Empty<RawThreatDetection>(), Array.Empty<RawThreat>(), null);
        var threats = new ThreatDetectionService(_ => { reads++; return Task.FromResult(raw); }, null);
        // The second read comes from the cache, not the source.
        await threats.GetAsync(CancellationToken.None);
        await threats.GetAsync(CancellationToken.None);
        Assert.Equal(1, reads);
        threats.Invalidate();
        await threats.GetAsync(CancellationToken.None);
        Assert.Equal(2, reads);
    }

    [Fact]
    public async Task Posture_verdicts_follow_the_active_antivirus_its_definitions_and_the_firewall()
    {
        var defender = Product("Windows Defender", 0x061100, "windowsdefender://");
        var protectedPosture = await PostureOf(Posture([defender]));
        Assert.Equal(SecurityVerdicts.Protected, protectedPosture.Verdict);
        var product = Assert.Single(protectedPosture.Products);
        Assert.Equal((true, true, true, SecurityDetectionVisibility.Full), (product.IsDefender, product.Enabled, product.DefinitionsCurrent, product.DetectionVisibility));

        Assert.Equal(SecurityVerdicts.Degraded, (await PostureOf(Posture([Product("Windows Defender", 0x061110, "windowsdefender://")]))).Verdict);
        // A firewall that is off degrades an otherwise protected posture.
        Assert.Equal(SecurityVerdicts.Degraded, (await PostureOf(Posture([defender], firewall: false))).Verdict);
        // Off, passive, or registered for a file that is gone: none of them protects.
        Assert.Equal(SecurityVerdicts.Unprotected, (await PostureOf(Posture([Product("Windows Defender", 0x060100, "windowsdefender://")]))).Verdict);
        var passive = await PostureOf(Posture([defender], mode: "Passive Mode"));
        Assert.Equal((SecurityVerdicts.Unprotected, true), (passive.Verdict, passive.Products[0].IsPassive));
        // The exists check reports the registered exe as gone, so the registration is stale and
        // protects nothing.
        var stale = await PostureOf(Posture([Product("Some AV", 0x041000, LocalExe)]), _ => false);
        Assert.Equal((SecurityVerdicts.Unprotected, true), (stale.Verdict, stale.Products[0].RegistrationStale));

        // An unavailable reading gives an Unknown verdict and passes the error through as the
        // message.
        var unavailable = await PostureOf(Posture([]) with { Available = false, Error = "no SecurityCenter2" });
        Assert.Equal((false, SecurityVerdicts.Unknown, "no SecurityCenter2"), (unavailable.Available, unavailable.Verdict, unavailable.Message));
    }

    [Fact]
    public async Task Mac_posture_reads_the_tool_outputs()
    {
        // FileVault off and the firewall disabled give Degraded, and XProtect is listed as the
        // single product.
        var outputs = new MacPostureOutputs("FileVault is Off.", "assessments enabled",
            "System Integrity Protection status: enabled.", "Firewall is disabled. (State = 0)", "5287", DateTimeOffset.UnixEpoch);
        var posture = await new SecurityPostureService(null, () => outputs, _ => true, null).GetAsync(CancellationToken.None);
        Assert.Equal((false, true, true, false), (posture.DiskEncryption, posture.AppGating, posture.SystemIntegrity, posture.Firewall.Enabled));
        Assert.Equal(SecurityVerdicts.Degraded, posture.Verdict);
        Assert.Equal("XProtect", Assert.Single(posture.Products).DisplayName);

        // With no tool output at all, nothing can be judged.
        var none = SecurityPostureNormalizationCore.Normalize(new MacPostureOutputs(null, null, null, null, null, null), DateTimeOffset.UnixEpoch);
        Assert.Equal((false, SecurityVerdicts.Unknown), (none.Available, none.Verdict));
    }

    [Fact]
    public void Launch_target_is_refused_unless_a_registered_local_signed_exe()
    {
        var raw = Posture([
            Product("Windows Defender", 0x061100, "windowsdefender://"), Product("No Path", 0x041000),
            Product("Remote", 0x041000, @"\\server\share\av.exe"), Product("Some AV", 0x041000, LocalExe)]);
        // Every case starts from a target that would pass and changes one input, so each status
        // isolates one check.
        string Status(string? name, RawSecurityPosture? posture = null, bool exists = true, bool? valid = true) =>
            SecurityPostureNormalizationCore.LaunchTarget(posture ?? raw, name, _ => exists, _ => (valid, null)).Status;

        Assert.Equal(SecurityProductLaunchStatus.InvalidName, Status(" "));
        Assert.Equal(SecurityProductLaunchStatus.Unavailable, Status("Some AV", raw with { Available = false }));
        Assert.Equal(SecurityProductLaunchStatus.NotRegistered, Status("Other AV"));
        Assert.Equal(SecurityProductLaunchStatus.Defender, Status("Windows Defender"));
        Assert.Equal(SecurityProductLaunchStatus.NoPath, Status("No Path"));
        // A UNC path is not a local exe.
        Assert.Equal(SecurityProductLaunchStatus.NotALocalExe, Status("Remote"));
        Assert.Equal(SecurityProductLaunchStatus.Missing, Status("Some AV", exists: false));
        Assert.Equal(SecurityProductLaunchStatus.Unsigned, Status("Some AV", valid: false));
        // An undetermined signature is reported apart from one found invalid.
        Assert.Equal(SecurityProductLaunchStatus.SignatureUnknown, Status("Some AV", valid: null));
        // Only a registered, existing, validly signed local exe yields Ok together with its path.
        var ok = SecurityPostureNormalizationCore.LaunchTarget(raw, "Some AV", _ => true, _ => (true, "Vendor"));
        Assert.Equal((SecurityProductLaunchStatus.Ok, LocalExe), (ok.Status, ok.Path));
    }

    [Fact]
    public async Task Threat_report_joins_the_catalog_and_counts_only_unresolved_detections()
    {
        var at = DateTimeOffset.UnixEpoch;
        var raw = new RawThreatReport(true,
            [new(1, at, 1), new(2, at.AddDays(1), 3), new(3, at.AddDays(2), null), new(9, at.AddDays(3), 102)],
            [new(1, "Trojan:Win32/A", 5, true), new(2, "PUA:Win32/B", 1, true), new(3, "Virus:Win32/C", 4, false)], null);
        var report = await new ThreatDetectionService(_ => Task.FromResult(raw), null).GetAsync(CancellationToken.None);

        // Of the four detections, only the Trojan and the uncatalogued threat 9 are active, while
        // the total counts all four.
        Assert.Equal((true, 2, 4), (report.Available, report.ActiveCount, report.TotalCount));
        var byName = report.Detections.ToDictionary(d => d.ThreatName ?? "?");
        Assert.Equal((ThreatSeverities.Severe, ThreatStatuses.Detected, true), (byName["Trojan:Win32/A"].Severity, byName["Trojan:Win32/A"].Status, byName["Trojan:Win32/A"].Active));
        // Quarantined stays inactive though the catalog still calls the threat active.
        Assert.Equal((ThreatSeverities.Low, ThreatStatuses.Quarantined, false), (byName["PUA:Win32/B"].Severity, byName["PUA:Win32/B"].Status, byName["PUA:Win32/B"].Active));
        // No action on record gives an Unknown status, and the catalog marks this threat inactive.
        Assert.Equal((ThreatSeverities.High, ThreatStatuses.Unknown, false), (byName["Virus:Win32/C"].Severity, byName["Virus:Win32/C"].Status, byName["Virus:Win32/C"].Active));
        // A failed quarantine of a threat missing from the catalog is still active.
        Assert.Equal((ThreatSeverities.Unknown, true), (byName["?"].Severity, byName["?"].Active));

        // An unavailable report carries no detections.
        var unavailable = await new ThreatDetectionService(_ => Task.FromResult(new RawThreatReport(false, [], [], "gone")), null).GetAsync(CancellationToken.None);
        Assert.Equal((false, 0), (unavailable.Available, unavailable.TotalCount));
    }

    [Fact]
    public void Device_security_reads_its_sources_only_when_available()
    {
        var device = new DeviceSecurityService(new FakeSources(true)).Get();
        Assert.Equal((true, 1, 0, 2, "TPM 2.0"), (device.Available, device.SecureBoot, device.MemoryIntegrity, device.ControlledFolderAccess, device.Tpm));
        Assert.Equal(new BitLockerVolumeDto("C:\\", 1), Assert.Single(device.BitLocker));

        var sources = new FakeSources(false);
        var unavailable = new DeviceSecurityService(sources).Get();
        // Reads stays 0 because an unavailable source is never queried.
        Assert.Equal((false, null, 0), (unavailable.Available, unavailable.SecureBoot, sources.Reads));
    }

    [Fact]
    public async Task Full_scan_starts_once_and_tracks_until_it_ends()
    {
        var scan = new TaskCompletionSource();
        var full = new DefenderFullScan(() => scan.Task, null);
        Assert.Null(full.RunningSince);
        // The first start runs the scan and records when it began. A second start while it runs
        // launches nothing.
        Assert.Equal(ActionResultCodes.Started, (await full.StartAsync(CancellationToken.None)).Code);
        Assert.NotNull(full.RunningSince);
        Assert.Equal(ActionResultCodes.StillRunning, (await full.StartAsync(CancellationToken.None)).Code);
        // No await follows, so RunningSince must clear as the scan task completes.
        scan.SetResult();
        Assert.Null(full.RunningSince);

        // A scan that cannot even start reports ExecutionFailed and never marks itself running.
        var failing = new DefenderFullScan(() => throw new FileNotFoundException("MpCmdRun.exe"), null);
        var failed = await failing.StartAsync(CancellationToken.None);
        Assert.Equal((false, ActionResultCodes.ExecutionFailed), (failed.Ok, failed.Code));
        Assert.Null(failing.RunningSince);
    }

    private sealed class FakeSources(bool available) : IDeviceSecuritySources
    {
        /// <summary>
        /// Counts every read so the test can tell whether the sources were touched.
        /// </summary>
        public int Reads { get; private set; }
        public bool Available => available;
        public int? ReadSecureBoot() { Reads++; return 1; }
        public int? ReadMemoryIntegrity() { Reads++; return 0; }
        public int? ReadControlledFolderAccess() { Reads++; return 2; }
        public string? ReadTpmName() { Reads++; return "TPM 2.0"; }
        public IReadOnlyList<(string MountPoint, int? Status)> ReadBitLocker() { Reads++; return [("C:\\", 1)]; }
    }
}
