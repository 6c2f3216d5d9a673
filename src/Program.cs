/*
 * Starts a loopback-only HTTP service that gathers system telemetry and serves it as JSON to a
 * browser console. Startup first resolves the metric-history path and handles the two offline
 * history commands, which exit before a host is built. Each remaining setting is read from a
 * command-line option, then an environment variable, then build-config.json, a built-in default or
 * a refusal; bad or missing input ends the process with code 78. Services are registered as
 * container singletons, several also as hosted services, and their lambdas resolve peers only when
 * called. After Build, notification handlers are attached, a CORS middleware and a token filter
 * wrap the /api group, and the host runs until shutdown.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelteNo.Core.Models;
using MelteNo.Core.Services;
using Microsoft.AspNetCore.Http.Json;
using static Microsoft.AspNetCore.Http.Results;

// ---------------------------------------------------------------------------------------------
// MelteNo.Core — the local system-snapshot engine.
// It runs on the end user's machine, collects system telemetry and serves it over a small
// local JSON API for the web console to render.
// ---------------------------------------------------------------------------------------------

var historyPath = MetricHistoryStore.ResolvePath(LoadSharedBuildConfig());

// Offline history maintenance — dispatched and exited before any networking or enrollment
// work. Neither starts the host.
string? exportHistoryOut = GetArg(args, "--export-history");
// Export runs before the port, token, API URL or thresholds are read, so a missing apiUrl or a bad
// tuning value does not block it; only the history path and this option's own value matter.
if (exportHistoryOut is not null)
{
    // The process exit code is whatever the exporter returns; Environment.Exit does not return, so
    // the following return is never reached.
    Environment.Exit(MetricHistoryExporter.Run(exportHistoryOut, historyPath));
    return;
}
// The seed command is checked only when --export-history is absent, so giving both runs only the
// export.
string? seedHistoryFile = GetArg(args, "--seed-history");
if (seedHistoryFile is not null)
{
    // A build can disable history seeding: unless anomalySeedingEnabled is true in
    // build-config.json, the flag is refused.
    if (!string.Equals(LoadSharedBuildConfig().GetValueOrDefault("anomalySeedingEnabled"), "true", StringComparison.OrdinalIgnoreCase))
    {
        // GetValueOrDefault yields null for an absent key, and null never equals "true", so an
        // absent key is refused like "false"; the match ignores case, so "TRUE" passes.
        await Console.Error.WriteLineAsync("This build does not accept --seed-history (anomalySeedingEnabled is not true in build-config.json).");
        // 78 is the exit code used for every configuration refusal in this file.
        Environment.Exit(78);
        return;
    }
    // --force is a bare flag found anywhere in args, so it is matched directly; GetArg would
    // demand a value after it.
    Environment.Exit(HistorySeeder.Run(seedHistoryFile, Array.Exists(args, a => string.Equals(a, "--force", StringComparison.OrdinalIgnoreCase)), historyPath));
    return;
}
// Precedence is option, then environment variable, then the literal 41731; the value is not
// checked here and is inserted into the listen URL as given.
var port = GetArg(args, "--port") ?? Environment.GetEnvironmentVariable("SENTINEL_CORE_PORT") ?? "41731";
// With neither source set the token is empty; the host still starts and /health answers, but the
// /api filter rejects every call.
var token = GetArg(args, "--token") ?? Environment.GetEnvironmentVariable("SENTINEL_CORE_TOKEN") ?? string.Empty;
// Each LoadSharedBuildConfig call reads the file again from disk; this copy feeds the event-log
// options, apiUrl and webappOrigin.
var buildConfig = LoadSharedBuildConfig();
// Validate the configured custom Event Log set once, before the host is built.
CustomEventLogOptions customEventLogOptions;
// Validation happens once here, so a bad custom log set ends the process before any service is
// registered.
try
{
    customEventLogOptions = CustomEventLogOptions.FromBuildConfig(buildConfig);
}
catch (ArgumentException exception)
{
    // Only ArgumentException is caught; the message from FromBuildConfig is shown followed by the
    // recovery advice.
    Console.Error.WriteLine($"Invalid custom build configuration: {exception.Message} Rebuild the configuration artifact for development, or reinstall an updated application.");
    Environment.Exit(78);
    return;
}
// Deployment targeting — ADR 0003: a packaged build supplies the API base via a
// build-generated build-config.json beside the executable; --api-url and SENTINEL_API_URL
// still override, for dev and ops. This value feeds enrollment AND the /api/device/ai relay.
var apiUrl = GetArg(args, "--api-url")
    ?? Environment.GetEnvironmentVariable("SENTINEL_API_URL")
    ?? buildConfig.GetValueOrDefault("apiUrl") ?? RequireBuildSetting("apiUrl", "--api-url", "SENTINEL_API_URL");

var appVersionArg = GetArg(args, "--app-version");
var identity = new MachineIdentityService(appVersionArg);
// Warns only when the option was given but the service kept no version; without the option nothing
// is printed, and startup continues in both cases.
if (appVersionArg is not null && identity.AppVersion is null)
    Console.Error.WriteLine("Ignoring --app-version: it is empty or longer than 64 characters. Check-ins will not report an app version.");
// Same chain as apiUrl: option, environment variable, build config, then RequireBuildSetting,
// which exits with 78.
var allowedOrigin = GetArg(args, "--webapp-origin")
    ?? Environment.GetEnvironmentVariable("SENTINEL_WEBAPP_ORIGIN")
    ?? buildConfig.GetValueOrDefault("webappOrigin")
    ?? RequireBuildSetting("webappOrigin", "--webapp-origin", "SENTINEL_WEBAPP_ORIGIN");
// Default 60 with bounds 30 and 600; for example a value of 45 passes and becomes a 45-second
// CheckInOptions.Interval at registration, while a value outside the bounds ends startup inside
// ParseTuningInt.
var checkInIntervalSeconds = ParseTuningInt(
    GetArg(args, "--check-in-interval-seconds") ?? Environment.GetEnvironmentVariable("SENTINEL_CHECK_IN_INTERVAL_SECONDS"),
    60, 30, 600,
    "--check-in-interval-seconds",
    "SENTINEL_CHECK_IN_INTERVAL_SECONDS");
// Operational timespans are bounded where each setting is parsed, before DI registration or
// host start.
var cpuHealthLookbackDays = ParseTuningInt(
    GetArg(args, "--cpu-health-lookback-days") ?? Environment.GetEnvironmentVariable("SENTINEL_CPU_HEALTH_LOOKBACK_DAYS"),
    CpuHealthOptions.DefaultEventLookbackDays, CpuHealthOptions.MinimumEventLookbackDays, CpuHealthOptions.MaximumEventLookbackDays,
    "--cpu-health-lookback-days",
    "SENTINEL_CPU_HEALTH_LOOKBACK_DAYS");
var memoryHealthLookbackDays = ParseTuningInt(
    GetArg(args, "--memory-health-lookback-days") ?? Environment.GetEnvironmentVariable("SENTINEL_MEMORY_HEALTH_LOOKBACK_DAYS"),
    MemoryHealthOptions.DefaultErrorLookbackDays, MemoryHealthOptions.MinimumErrorLookbackDays, MemoryHealthOptions.MaximumErrorLookbackDays,
    "--memory-health-lookback-days",
    "SENTINEL_MEMORY_HEALTH_LOOKBACK_DAYS");
var gpuHealthLookbackDays = ParseTuningInt(
    GetArg(args, "--gpu-health-lookback-days") ?? Environment.GetEnvironmentVariable("SENTINEL_GPU_HEALTH_LOOKBACK_DAYS"),
    GpuHealthOptions.DefaultEventLookbackDays, GpuHealthOptions.MinimumEventLookbackDays, GpuHealthOptions.MaximumEventLookbackDays,
    "--gpu-health-lookback-days",
    "SENTINEL_GPU_HEALTH_LOOKBACK_DAYS");
// The count bounds come from GpuHealthOptions constants, the same type that receives the parsed
// value at registration.
var gpuHealthTdrWarningCount = ParseTuningInt(
    GetArg(args, "--gpu-health-tdr-warning-count") ?? Environment.GetEnvironmentVariable("SENTINEL_GPU_HEALTH_TDR_WARNING_COUNT"),
    GpuHealthOptions.DefaultTdrWarningCount, GpuHealthOptions.MinimumTdrWarningCount, GpuHealthOptions.MaximumTdrWarningCount,
    "--gpu-health-tdr-warning-count",
    "SENTINEL_GPU_HEALTH_TDR_WARNING_COUNT");
var motherboardHealthLookbackDays = ParseTuningInt(
    GetArg(args, "--motherboard-health-lookback-days") ?? Environment.GetEnvironmentVariable("SENTINEL_MOTHERBOARD_HEALTH_LOOKBACK_DAYS"),
    MotherboardHealthOptions.DefaultEventLookbackDays, MotherboardHealthOptions.MinimumEventLookbackDays, MotherboardHealthOptions.MaximumEventLookbackDays,
    "--motherboard-health-lookback-days",
    "SENTINEL_MOTHERBOARD_HEALTH_LOOKBACK_DAYS");
var motherboardUnexpectedShutdownWarningCount = ParseTuningInt(
    GetArg(args, "--motherboard-health-unexpected-shutdown-warning-count") ?? Environment.GetEnvironmentVariable("SENTINEL_MOTHERBOARD_HEALTH_UNEXPECTED_SHUTDOWN_WARNING_COUNT"),
    MotherboardHealthOptions.DefaultUnexpectedShutdownWarningCount, MotherboardHealthOptions.MinimumUnexpectedShutdownWarningCount, MotherboardHealthOptions.MaximumUnexpectedShutdownWarningCount,
    "--motherboard-health-unexpected-shutdown-warning-count",
    "SENTINEL_MOTHERBOARD_HEALTH_UNEXPECTED_SHUTDOWN_WARNING_COUNT");
var storageHealthLookbackDays = ParseTuningInt(
    GetArg(args, "--storage-health-lookback-days") ?? Environment.GetEnvironmentVariable("SENTINEL_STORAGE_HEALTH_LOOKBACK_DAYS"),
    StorageHealthOptions.DefaultEventLookbackDays, StorageHealthOptions.MinimumEventLookbackDays, StorageHealthOptions.MaximumEventLookbackDays,
    "--storage-health-lookback-days",
    "SENTINEL_STORAGE_HEALTH_LOOKBACK_DAYS");
// Each remaining-life percent is range-checked alone here; their relative order is checked after
// both are parsed.
var storageHealthCriticalRemainingLifePercent = ParseTuningInt(
    GetArg(args, "--storage-health-critical-remaining-life-percent") ?? Environment.GetEnvironmentVariable("SENTINEL_STORAGE_HEALTH_CRITICAL_REMAINING_LIFE_PERCENT"),
    StorageHealthOptions.DefaultCriticalRemainingLifePercent, StorageHealthOptions.MinimumCriticalRemainingLifePercent, StorageHealthOptions.MaximumCriticalRemainingLifePercent,
    "--storage-health-critical-remaining-life-percent",
    "SENTINEL_STORAGE_HEALTH_CRITICAL_REMAINING_LIFE_PERCENT");
var storageHealthWarningRemainingLifePercent = ParseTuningInt(
    GetArg(args, "--storage-health-warning-remaining-life-percent") ?? Environment.GetEnvironmentVariable("SENTINEL_STORAGE_HEALTH_WARNING_REMAINING_LIFE_PERCENT"),
    StorageHealthOptions.DefaultWarningRemainingLifePercent, StorageHealthOptions.MinimumWarningRemainingLifePercent, StorageHealthOptions.MaximumWarningRemainingLifePercent,
    "--storage-health-warning-remaining-life-percent",
    "SENTINEL_STORAGE_HEALTH_WARNING_REMAINING_LIFE_PERCENT");
// A cross-field rule that single-value parsing cannot see: warning must be strictly above
// critical, so warning 10 with critical 10 is refused because equal values meet the <= test.
if (storageHealthWarningRemainingLifePercent <= storageHealthCriticalRemainingLifePercent)
{
    await Console.Error.WriteLineAsync("Storage health warning remaining-life threshold must be greater than the critical threshold.");
    // Environment.Exit does not return, so no bad pair reaches registration even without a return
    // statement.
    Environment.Exit(78);
}
var networkHealthLookbackDays = ParseTuningInt(
    GetArg(args, "--network-health-lookback-days") ?? Environment.GetEnvironmentVariable("SENTINEL_NETWORK_HEALTH_LOOKBACK_DAYS"),
    NetworkHealthOptions.DefaultEventLookbackDays, NetworkHealthOptions.MinimumEventLookbackDays, NetworkHealthOptions.MaximumEventLookbackDays,
    "--network-health-lookback-days",
    "SENTINEL_NETWORK_HEALTH_LOOKBACK_DAYS");
// The rates are in basis points, hundredths of a percent; both thresholds share the same minimum
// and maximum constants.
var networkHealthWarningPacketErrorRateBasisPoints = ParseTuningInt(
    GetArg(args, "--network-health-warning-packet-error-rate-basis-points") ?? Environment.GetEnvironmentVariable("SENTINEL_NETWORK_HEALTH_WARNING_PACKET_ERROR_RATE_BASIS_POINTS"),
    NetworkHealthOptions.DefaultWarningPacketErrorRateBasisPoints, NetworkHealthOptions.MinimumPacketErrorRateBasisPoints, NetworkHealthOptions.MaximumPacketErrorRateBasisPoints,
    "--network-health-warning-packet-error-rate-basis-points",
    "SENTINEL_NETWORK_HEALTH_WARNING_PACKET_ERROR_RATE_BASIS_POINTS");
var networkHealthCriticalPacketErrorRateBasisPoints = ParseTuningInt(
    GetArg(args, "--network-health-critical-packet-error-rate-basis-points") ?? Environment.GetEnvironmentVariable("SENTINEL_NETWORK_HEALTH_CRITICAL_PACKET_ERROR_RATE_BASIS_POINTS"),
    NetworkHealthOptions.DefaultCriticalPacketErrorRateBasisPoints, NetworkHealthOptions.MinimumPacketErrorRateBasisPoints, NetworkHealthOptions.MaximumPacketErrorRateBasisPoints,
    "--network-health-critical-packet-error-rate-basis-points",
    "SENTINEL_NETWORK_HEALTH_CRITICAL_PACKET_ERROR_RATE_BASIS_POINTS");
// This value is a packet count, not a rate, and has its own bounds.
var networkHealthMinimumPacketsForErrorRate = ParseTuningInt(
    GetArg(args, "--network-health-minimum-packets-for-error-rate") ?? Environment.GetEnvironmentVariable("SENTINEL_NETWORK_HEALTH_MINIMUM_PACKETS_FOR_ERROR_RATE"),
    NetworkHealthOptions.DefaultMinimumPacketsForErrorRate, NetworkHealthOptions.MinimumPacketCountForErrorRate, NetworkHealthOptions.MaximumPacketCountForErrorRate,
    "--network-health-minimum-packets-for-error-rate",
    "SENTINEL_NETWORK_HEALTH_MINIMUM_PACKETS_FOR_ERROR_RATE");
// The order here is the reverse of the remaining-life rule: critical must be strictly above
// warning, so warning 50 with critical 50 is refused.
if (networkHealthCriticalPacketErrorRateBasisPoints <= networkHealthWarningPacketErrorRateBasisPoints)
{
    await Console.Error.WriteLineAsync("Network health critical packet-error rate threshold must be greater than the warning threshold.");
    Environment.Exit(78);
}
// CPU performance thresholds are overridable; the operational default remains 90% / 15 samples.
var cpuPerformanceWarningPercent = ParseTuningInt(
    GetArg(args, "--cpu-performance-warning-percent") ?? Environment.GetEnvironmentVariable("SENTINEL_CPU_PERFORMANCE_WARNING_PERCENT"),
    CpuPerformanceOptions.DefaultWarningUsagePercent, CpuPerformanceOptions.MinimumWarningUsagePercent, CpuPerformanceOptions.MaximumWarningUsagePercent,
    "--cpu-performance-warning-percent",
    "SENTINEL_CPU_PERFORMANCE_WARNING_PERCENT");
// The percent and sample count are parsed independently; no rule here ties one to the other.
var cpuPerformanceWarningSampleCount = ParseTuningInt(
    GetArg(args, "--cpu-performance-warning-samples") ?? Environment.GetEnvironmentVariable("SENTINEL_CPU_PERFORMANCE_WARNING_SAMPLES"),
    CpuPerformanceOptions.DefaultWarningSampleCount, CpuPerformanceOptions.MinimumWarningSampleCount, CpuPerformanceOptions.MaximumWarningSampleCount,
    "--cpu-performance-warning-samples",
    "SENTINEL_CPU_PERFORMANCE_WARNING_SAMPLES");
// The latency probe pings 1.1.1.1 unless set; a development or test machine points it at one of
// its own addresses.
var latencyProbeHost = GetArg(args, "--latency-probe-host") ?? Environment.GetEnvironmentVariable("SENTINEL_LATENCY_PROBE_HOST");

// The slim builder still receives args, so its own configuration sources see the same command line
// parsed above.
var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
// With providers cleared, framework logging is silent; the only output is the Console writes in
// this file.
builder.Logging.ClearProviders();

// Services.
PlatformServices.Add(builder.Services, customEventLogOptions);
// Every service registered with a factory lambda is built on first resolution, so registration
// order among singletons does not decide construction order.
builder.Services.AddSingleton<SystemInfoService>(sp => new SystemInfoService(sp.GetRequiredService<CloudStorageDetector>()));
builder.Services.AddSingleton<DefenderFullScan>();
// Passes null for the first five parameters and a delegate that resolves DefenderFullScan only
// when called, so each status read sees the full scan's current RunningSince.
builder.Services.AddSingleton<DefenderService>(sp => new DefenderService(
    null, null, null, null, null,
    () => sp.GetRequiredService<DefenderFullScan>().RunningSince));
builder.Services.AddSingleton<SecurityPostureService>(_ => new SecurityPostureService());
builder.Services.AddSingleton<ThreatDetectionService>(_ => new ThreatDetectionService());
// The container hands out the shared ProcessCatalog.Default instance rather than a new catalog.
builder.Services.AddSingleton<ProcessCatalog>(_ => ProcessCatalog.Default);
builder.Services.AddSingleton<ProcessInspectorService>(sp => new ProcessInspectorService(
    processList: sp.GetRequiredService<ISystemProcessList>(),
    catalog: sp.GetRequiredService<ProcessCatalog>(),
    services: sp.GetRequiredService<IServiceHostMap>()));
// A ready-made instance: every resolution of CpuPerformanceOptions returns this one object
// carrying the parsed thresholds.
builder.Services.AddSingleton(new CpuPerformanceOptions
{
    WarningUsagePercent = cpuPerformanceWarningPercent,
    WarningSampleCount = cpuPerformanceWarningSampleCount
});
// The aggregator is registered once as itself and once as IMetricSampleSink pointing at the same
// instance, so samples the performance sampler pushes into the sink are the ones the history
// recorder reads.
builder.Services.AddSingleton<MetricMinuteAggregator>(_ => new MetricMinuteAggregator());
builder.Services.AddSingleton<IMetricSampleSink>(sp => sp.GetRequiredService<MetricMinuteAggregator>());
// The store is created at the path resolved before argument handling, the same path the offline
// export and seed commands used.
builder.Services.AddSingleton<MetricHistoryStore>(_ => new MetricHistoryStore(historyPath));

// Announce only an override of the history directory: a default start emits no history line.
if (!string.Equals(historyPath, MetricHistoryStore.DefaultPath, StringComparison.Ordinal))
    Console.WriteLine($"Metric history: {historyPath} (TELDALIX_HISTORY_DIR)");

// The recorder gets three suppliers that resolve their services on each call; for example a fixed
// drive with 250,000,000,000 available bytes is reported as 250.0, since the byte count is divided
// by 1e9.
builder.Services.AddSingleton<MetricHistoryRecorderService>(sp => new MetricHistoryRecorderService(
    sp.GetRequiredService<MetricMinuteAggregator>(),
    sp.GetRequiredService<MetricHistoryStore>(),
    // Drive-coverage supplier — the fixed disks, cloud-only volumes excluded.
    readVolumes: () => sp.GetRequiredService<SystemInfoService>().GetFixedDrivesCached()
        .Where(d => d.CloudProvider is null)
        .Select(d => (SystemInfoService.VolumeKey(d.Name), d.AvailableBytes / 1.0e9))
        .ToList(),
    readTempBytes: () => sp.GetRequiredService<SystemSnapshotService>().GetTempBytes(),
    readProcesses: () => sp.GetRequiredService<ProcessHistorySamplerService>().GetSummary()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<MetricHistoryRecorderService>());

// latencyProbeHost may be null when neither the option nor the variable is set; the sampler
// receives it as is.
builder.Services.AddSingleton<PerformanceSamplerService>(sp =>
    new PerformanceSamplerService(sp.GetRequiredService<CpuPerformanceOptions>(), metricSink: sp.GetRequiredService<IMetricSampleSink>(), latencyProbeHost: latencyProbeHost));
builder.Services.AddHostedService(sp => sp.GetRequiredService<PerformanceSamplerService>());
builder.Services.AddSingleton<ProcessHistorySamplerService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<ProcessHistorySamplerService>());
builder.Services.AddSingleton<DnsClientCacheService>();
builder.Services.AddSingleton<IGeoIpLookup, GeoIpService>();
builder.Services.AddSingleton<NetworkInspectorService>();
// The same options object given to PlatformServices.Add is registered, so both paths see identical
// values.
builder.Services.AddSingleton(customEventLogOptions);
builder.Services.AddSingleton(new CpuHealthOptions { EventLookbackDays = cpuHealthLookbackDays });
builder.Services.AddSingleton(new MemoryHealthOptions { ErrorLookbackDays = memoryHealthLookbackDays });
builder.Services.AddSingleton(new GpuHealthOptions { EventLookbackDays = gpuHealthLookbackDays, TdrWarningCount = gpuHealthTdrWarningCount });
builder.Services.AddSingleton(new MotherboardHealthOptions { EventLookbackDays = motherboardHealthLookbackDays, UnexpectedShutdownWarningCount = motherboardUnexpectedShutdownWarningCount });
builder.Services.AddSingleton(new StorageHealthOptions { EventLookbackDays = storageHealthLookbackDays, CriticalRemainingLifePercent = storageHealthCriticalRemainingLifePercent, WarningRemainingLifePercent = storageHealthWarningRemainingLifePercent });
builder.Services.AddSingleton(new NetworkHealthOptions { EventLookbackDays = networkHealthLookbackDays, WarningPacketErrorRateBasisPoints = networkHealthWarningPacketErrorRateBasisPoints, CriticalPacketErrorRateBasisPoints = networkHealthCriticalPacketErrorRateBasisPoints, MinimumPacketsForErrorRate = networkHealthMinimumPacketsForErrorRate });
// Built before the snapshot service, which joins startup impact onto its startup inventory.
builder.Services.AddSingleton(sp => new StartupImpactService(
    processList: sp.GetRequiredService<ISystemProcessList>(),
    startupItemSource: SystemSnapshotService.ScanStartupItems,
    persistencePath: Path.Combine(Path.GetDirectoryName(historyPath)!, "startup-impact.json")));
// The startup-impact file sits in the directory containing historyPath; with historyPath a\b\c it
// is a\b\startup-impact.json.
builder.Services.AddHostedService(sp => sp.GetRequiredService<StartupImpactService>());

// ImpactOf is passed as a method group, so the snapshot service calls into the startup-impact
// singleton on demand.
builder.Services.AddSingleton(sp => new SystemSnapshotService(
    sp.GetRequiredService<SystemInfoService>(),
    sp.GetRequiredService<DefenderService>(),
    sp.GetRequiredService<ProcessInspectorService>(),
    sp.GetRequiredService<PerformanceSamplerService>(),
    posture: sp.GetRequiredService<SecurityPostureService>(),
    detections: sp.GetRequiredService<ThreatDetectionService>(),
    impactOf: sp.GetRequiredService<StartupImpactService>().ImpactOf));
// The interface resolves to the same snapshot instance, which is what lets
// /security/posture/refresh clear that service's cache.
builder.Services.AddSingleton<ISnapshotCacheInvalidation>(sp => sp.GetRequiredService<SystemSnapshotService>());
// Readers that take a CancellationToken are async and receive the caller's token; the others are
// synchronous reads of cached state.
builder.Services.AddSingleton(sp => new IssueMonitorService(
    readSystem: () => sp.GetRequiredService<SystemInfoService>().GetIssueInfo(),
    readPerformance: () => sp.GetRequiredService<PerformanceSamplerService>().GetLatest(),
    readDefender: ct => sp.GetRequiredService<DefenderService>().GetStatusAsync(ct),
    readDetections: ct => sp.GetRequiredService<ThreatDetectionService>().GetAsync(ct),
    readTempBytes: () => sp.GetRequiredService<SystemSnapshotService>().GetTempBytes(),
    readPosture: ct => sp.GetRequiredService<SecurityPostureService>().GetAsync(ct)));
builder.Services.AddHostedService(sp => sp.GetRequiredService<IssueMonitorService>());
// The recorder receives the same store and monitor singletons the rest of the host uses.
builder.Services.AddSingleton(sp => new IssueHistoryRecorder(
    sp.GetRequiredService<MetricHistoryStore>(),
    sp.GetRequiredService<IssueMonitorService>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<IssueHistoryRecorder>());
// The scan store is created immediately at registration, beside the history path, rather than by a
// lazy factory.
builder.Services.AddSingleton(LastStorageScanStore.BesideHistory(historyPath));

builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.MaxDepth = LastStorageScanStore.TreeJsonMaxDepth);

// The report service reads the history store plus the last storage scans, the same store instance
// the scan service writes.
builder.Services.AddSingleton(sp => new ReportSummaryService(
    sp.GetRequiredService<MetricHistoryStore>(),
    lastScans: sp.GetRequiredService<LastStorageScanStore>()));
// Deduped alert records, fed by the issue transition handler and the anomaly handler
// wired after the app builds.
builder.Services.AddSingleton<NotificationCenter>(_ => new NotificationCenter());
// The scan service shares the scan store and the cloud-storage detector with SystemInfoService.
builder.Services.AddSingleton(sp => new StorageScanService(
    sp.GetRequiredService<LastStorageScanStore>(),
    sp.GetRequiredService<CloudStorageDetector>()));
builder.Services.AddSingleton<DictationService>();
// OptimizationService gets its process runner through this interface mapping.
builder.Services.AddSingleton<IOptimizationProcessRunner, WindowsOptimizationProcessRunner>();
builder.Services.AddSingleton<OptimizationService>();
// Cached maintenance signals (System page).
builder.Services.AddSingleton(sp => new MaintenanceSignalsService(
    sp.GetRequiredService<IOptimizationFileSystem>(),
    sp.GetRequiredService<IPowerStatusReader>(),
    sp.GetRequiredService<IAppCrashReader>(),
    browserCachePaths: () => sp.GetRequiredService<OptimizationService>().GetBrowserCacheDirectoryPaths()));
// The invalidation interface resolves to the same maintenance-signals instance, so invalidating
// through it clears that service's cache.
builder.Services.AddSingleton<IMaintenanceSignalsInvalidation>(sp => sp.GetRequiredService<MaintenanceSignalsService>());
builder.Services.AddSingleton<MachineIdentityService>(identity);
builder.Services.AddSingleton<DeviceIdentityStore>();
// This HttpClient is the one any service gets when it asks the container for HttpClient; it
// bypasses proxies, times out after 20 seconds, and sends bodies without waiting for a
// 100-continue reply.
builder.Services.AddSingleton(new HttpClient(new SocketsHttpHandler { UseProxy = false })
{
    Timeout = TimeSpan.FromSeconds(20),
    DefaultRequestHeaders = { ExpectContinue = false },
});
// The API client uses the shared HttpClient and the apiUrl resolved from option, variable or build
// config.
builder.Services.AddSingleton(sp => new SentinelApiClient(
    sp.GetRequiredService<HttpClient>(),
    baseUrl: apiUrl));
// First-party AI relay. Separate client with the relay's own timeout.
builder.Services.AddSingleton(sp => new AiRelayService(
    new HttpClient(new SocketsHttpHandler { UseProxy = false })
    {
        // The relay builds its own HttpClient with AiRelayService.Timeout, so the shared client's
        // 20-second limit does not apply to relayed calls.
        Timeout = AiRelayService.Timeout,
        DefaultRequestHeaders = { ExpectContinue = false },
    },
    baseUrl: apiUrl,
    loadIdentity: sp.GetRequiredService<DeviceIdentityStore>().Load));
// The parsed seconds, already bounded, become the check-in interval.
builder.Services.AddSingleton(new CheckInOptions { Interval = TimeSpan.FromSeconds(checkInIntervalSeconds) });
// Check-ins carry the snapshot's summary; the suppliers resolve on first use, like the recorder's.
builder.Services.AddSingleton(sp => new EnrollmentService(
    sp.GetRequiredService<SentinelApiClient>(),
    sp.GetRequiredService<DeviceIdentityStore>(),
    sp.GetRequiredService<MachineIdentityService>(),
    snapshot: ct => sp.GetRequiredService<SystemSnapshotService>().GetAsync(ct),
    processHistory: () => sp.GetRequiredService<ProcessHistorySamplerService>().GetHistory(),
    connections: ct => sp.GetRequiredService<NetworkInspectorService>().GetConnectionsAsync(ct)));
// CheckInHostedService is built by the container from its constructor's dependencies, unlike the
// factory registrations above.
builder.Services.AddHostedService<CheckInHostedService>();

// Build freezes the registrations; the container exists from here and can resolve the singletons
// wired below.
var app = builder.Build();

// Issue transitions and anomaly changes feed NotificationCenter, served out of
// GET /api/notifications/pending. Subscribed after Build because that is when the service
// provider exists.
var center = app.Services.GetRequiredService<NotificationCenter>();
// Resolving the monitor here constructs it; the handler is attached before RunAsync starts the
// hosted services, so transitions raised after start reach the center.
app.Services.GetRequiredService<IssueMonitorService>().Transitions += center.OnIssues;
// The same recorder instance that runs as a hosted service raises AnomalyChanged, because both
// registrations share one singleton.
app.Services.GetRequiredService<MetricHistoryRecorderService>().AnomalyChanged += center.OnAnomaly;

// CORS for the configured web app origin.
app.Use(async (context, next) =>
{
    // These headers are set on every response, including /health and rejected /api calls, so the
    // browser can read error statuses too.
    context.Response.Headers.AccessControlAllowOrigin = allowedOrigin;
    // x-sentinel-token must be listed here for a browser to send the token header on a
    // cross-origin request.
    context.Response.Headers.AccessControlAllowHeaders = "content-type,x-sentinel-token";
    context.Response.Headers.AccessControlAllowMethods = "GET,POST,OPTIONS";
    // Preflight OPTIONS requests are answered with 204 before routing, so they never reach the
    // token filter, since browsers send preflights without the token header.
    if (context.Request.Method == HttpMethods.Options)
    {
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        return;
    }
    await next();
});

// /health sits outside the /api group and needs no token.
app.MapGet("/health", () => Json(new { status = "ok" }));

// The filter runs before every /api endpoint handler, so each route in the group inherits the
// token check.
var group = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    // Without a configured token the API refuses every request.
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Unauthorized();
    }
    // A missing header becomes an empty string through StringValues.ToString, which then fails the
    // comparison.
    var supplied = context.HttpContext.Request.Headers["x-sentinel-token"].ToString();
    // Constant-time comparison: the local token must not leak through a
    // response-time side channel.
    if (!TokenEquals(supplied, token))
    {
        return Results.Unauthorized();
    }
    return await next(context);
});

// Each endpoint gets its service from the container by parameter type and its other parameters
// from the route, query or body.
group.MapGet("/system/info", (SystemInfoService systemInfo) => Json(systemInfo.GetBasicInfo()));
group.MapGet("/system/snapshot", async (SystemSnapshotService snapshot, CancellationToken ct) => Json(await snapshot.GetAsync(ct)));
group.MapGet("/system/processes", async (ProcessInspectorService processes, CancellationToken ct) =>
{
    // The handler returns both the total process count and the visible list, so the two numbers
    // can differ.
    var (processCount, visible) = await processes.GetAllProcessesAsync(ct);
    return Json(new { processCount, processes = visible });
});
group.MapGet("/system/processes/history", (ProcessHistorySamplerService history) => Json(history.GetHistory()));
// seconds is an optional query value; when it is omitted, null is passed to GetHistory.
group.MapGet("/system/performance/history", (PerformanceSamplerService performance, int? seconds) => Json(performance.GetHistory(seconds)));
// period is a required query string, so omitting it fails binding with 400; a present value that
// IsPeriod rejects gets the explicit 400 message.
group.MapGet("/reports/summary", (string period, ReportSummaryService reports) =>
    ReportSummaryService.IsPeriod(period)
        ? Json(reports.Get(period))
        : Results.BadRequest(new { error = "period must be 24h or 7d." }));
// The anomaly DTO is built against the current UTC time at request time.
group.MapGet("/anomalies", (MetricHistoryRecorderService history) => Json(AnomalyLogDto.From(history, DateTimeOffset.UtcNow)));
// Active issues. ?cached=1 reads the monitor's snapshot without forcing a scan.
group.MapGet("/issues", async (IssueMonitorService issues, string? cached, CancellationToken ct) =>
    Json((await issues.GetIssuesAsync(ct, cached is "1" || string.Equals(cached, "true", StringComparison.OrdinalIgnoreCase))).Select(a => new
    {
        id = a.Issue.Id, kind = a.Issue.Kind, category = a.Issue.Category, severity = a.Issue.Severity,
        autoFixable = a.Issue.AutoFixable,
        windowsSecurityPage = a.Issue.WindowsSecurityPage, @params = a.Issue.Params, since = a.Since
    })));

// Pending notification records.
group.MapGet("/notifications/pending", (NotificationCenter center) => Json(center.GetPending()));
// Acknowledge the ids fetched.
group.MapPost("/notifications/ack", (NotificationAckRequest request, NotificationCenter center) =>
{
    // A body without ids acknowledges nothing instead of failing on null.
    center.Acknowledge(request.Ids ?? []);
    return Json(new { ok = true });
});

group.MapGet("/defender/status", async (DefenderService defender, CancellationToken ct) => Json(await defender.GetStatusAsync(ct)));
group.MapGet("/security/posture", async (SecurityPostureService posture, CancellationToken ct) => Json(await posture.GetAsync(ct)));
group.MapPost("/security/posture/refresh", (ISnapshotCacheInvalidation snapshot) =>
{
    // Only the security part of the snapshot cache is cleared; the next snapshot or posture read
    // rebuilds it.
    snapshot.InvalidateSecurity();
    return Json(new { ok = true });
});
// name is a required query value passed straight to the posture service.
group.MapGet("/security/products/launch-target", async (string name, SecurityPostureService posture, CancellationToken ct) =>
    Json(await posture.GetLaunchTargetAsync(name, ct)));
group.MapGet("/security/device", (DeviceSecurityService device) => Json(device.Get()));
group.MapGet("/apps/installed", (InstalledAppsService apps) => Json(apps.Get()));
group.MapGet("/power/battery", (BatteryHealthService battery) => Json(battery.Get()));
group.MapGet("/windows-update/status", (WindowsUpdateStatusService updates) => Json(updates.Get()));
group.MapGet("/security/detections", async (ThreatDetectionService detections, CancellationToken ct) => Json(await detections.GetAsync(ct)));
group.MapGet("/system/network", async (NetworkInspectorService network, CancellationToken ct) => Json(await network.GetConnectionsAsync(ct)));
// Hardware pages: device sensors, CPU sensors, the machine inventory, and the connection status.
group.MapGet("/hardware/sensors", (IHardwareSensors sensors) => Json(sensors.GetSensors()));
group.MapGet("/hardware/cpu", (IHardwareSensors sensors) => Json(sensors.GetCpuSensors()));
// fresh defaults to false, letting the inventory serve its cached profile unless fresh=true is
// sent.
group.MapGet("/hardware/profile", (IHardwareProfile inventory, bool? fresh) => Json(inventory.GetProfile(fresh ?? false)));
group.MapGet("/network/status", (ConnectionStatusService status) => Json(status.Get()));
group.MapGet("/storage/drives", (StorageScanService storage) => Json(storage.GetDrives()));
// StartScan returns a status at once; the console then polls /storage/scan/{scanId} or cancels
// through the cancel route.
group.MapPost("/storage/scan", (StorageScanRequest request, StorageScanService storage) => Json(storage.StartScan(request)));
group.MapGet("/storage/scans/saved", (StorageScanService storage) => Json(storage.ListSaved()));
group.MapPost("/storage/scans/saved/open", (StorageOpenSavedScanRequest request, StorageScanService storage) =>
{
    // A root path with no saved scan yields null and a 404.
    var status = storage.OpenSaved(request.RootPath);
    return status is null ? Results.NotFound() : Json(status);
});
group.MapGet("/storage/scan/{scanId}", (string scanId, StorageScanService storage) =>
{
    // Unknown scan ids return null from GetStatus and map to 404, as in the cancel route.
    var status = storage.GetStatus(scanId);
    return status is null ? Results.NotFound() : Json(status);
});
group.MapPost("/storage/scan/{scanId}/cancel", (string scanId, StorageScanService storage) =>
{
    var status = storage.Cancel(scanId);
    return status is null ? Results.NotFound() : Json(status);
});
// A failed start is reported as 400 with the result body, not as an exception.
group.MapPost("/dictation/start", async (DictationService dictation, CancellationToken ct) =>
{
    var result = await dictation.StartAsync(ct);
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
});
group.MapGet("/dictation/stream/{id}", async (string id, DictationService dictation, HttpContext http, CancellationToken ct) =>
{
    // An unknown stream id yields 404 with an empty body, and no event-stream headers are written.
    var channel = dictation.GetStream(id);
    if (channel is null) { http.Response.StatusCode = StatusCodes.Status404NotFound; return; }
    // text/event-stream makes this a server-sent events response the browser reads incrementally.
    http.Response.Headers.ContentType = "text/event-stream";
    http.Response.Headers.CacheControl = "no-cache";
    // This header asks a buffering reverse proxy to pass each event through unbuffered.
    http.Response.Headers["X-Accel-Buffering"] = "no";
    try
    {
        // The loop ends when the dictation channel completes or the request token is cancelled,
        // for example by a client disconnect.
        await foreach (var ev in channel.ReadAllAsync(ct))
        {
            // JsonSerializerOptions.Web serializes with camelCase names, matching the other JSON
            // responses.
            var payload = JsonSerializer.Serialize(ev, JsonSerializerOptions.Web);
            // Each event is framed as an event line, a data line and a blank line; for example
            // Kind X and payload {"a":1} become "event: X", "data: {"a":1}" and an empty line.
            await http.Response.WriteAsync($"event: {ev.Kind}\ndata: {payload}\n\n", ct);
            // Flushing after each event sends it immediately instead of waiting for the response
            // buffer to fill.
            await http.Response.Body.FlushAsync(ct);
        }
    }
    catch (OperationCanceledException) { }
});
// A failed stop, such as an unknown id, maps to 404.
group.MapPost("/dictation/stop/{id}", async (string id, DictationService dictation) =>
{
    var result = await dictation.StopAsync(id);
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status404NotFound);
});
// The catalog is the static OptimizationService.Available, so no service instance is resolved.
group.MapGet("/actions/catalog", () => Json(OptimizationService.Available));
group.MapGet("/actions/disabled-startup-items", (OptimizationService optimizer) => Json(optimizer.GetDisabledStartupItems()));
group.MapGet("/actions/disableable-startup-items", (OptimizationService optimizer) => Json(optimizer.GetDisableableStartupItems()));
group.MapGet("/system/maintenance-signals", (MaintenanceSignalsService signals, bool? fresh) => Json(signals.Get(fresh ?? false)));
group.MapGet("/actions/power-plans", async (OptimizationService optimizer, CancellationToken ct) => Json(await optimizer.GetPowerPlansAsync(ct)));
group.MapGet("/actions/winget-applications", async (OptimizationService optimizer, CancellationToken ct) => Json(await optimizer.GetWingetApplicationsAsync(ct)));
group.MapGet("/actions/browser-cache/running-browsers", async (OptimizationService optimizer, CancellationToken ct) => Json(await optimizer.GetRunningBrowsersAsync(ct)));
group.MapPost("/actions/browser-cache/stop-browser", async (StopBrowserForCacheRequest request, OptimizationService optimizer, CancellationToken ct) =>
{
    var result = await optimizer.StopBrowserForCacheAsync(request.BrowserId, ct);
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
});
group.MapPost("/actions/execute", async (ActionExecuteRequest request, OptimizationService optimizer, CancellationToken ct) =>
{
    // A missing ActionId is passed as an empty string, leaving the rejection to ExecuteAsync's
    // result.
    var result = await optimizer.ExecuteAsync(request.ActionId ?? "", request.Params, ct);
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
});

// Device identity / enrollment / cloud connection — the device side only.
group.MapGet("/device/identity", (EnrollmentService enrollment) => Json(enrollment.GetStatus()));
// Enrollment failures return 400 with the result body, like the other device POST routes.
group.MapPost("/device/enroll", async (EnrollDeviceRequest request, EnrollmentService enrollment, CancellationToken ct) =>
{
    var result = await enrollment.EnrollAsync(request, ct);
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
});
group.MapPost("/device/check-in", async (EnrollmentService enrollment, CancellationToken ct) =>
{
    // sendDiagnostics: true — the user triggered this check.
    var result = await enrollment.CheckInAsync(ct, sendDiagnostics: true);
    // The status code follows result.Ok, so a failed manual check-in still returns its result body
    // with 400.
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
});
group.MapPost("/device/feedback", async (SubmitFeedbackRequest request, EnrollmentService enrollment, CancellationToken ct) =>
{
    var result = await enrollment.SubmitFeedbackAsync(request.Category, request.Message, request.ContactEmail, request.Rating, request.MayContact, ct);
    // A failure exposes only the error text and rate-limit seconds, with 400.
    return result.Ok ? Json(new { ok = true }) : Json(new { ok = false, error = result.Error, rateLimitedSeconds = result.RateLimitedSeconds }, statusCode: StatusCodes.Status400BadRequest);
});
// First-party AI proxy: the request body passes through to the relay and the
// server's bytes come back as JSON with the relayed status.
group.MapPost("/device/ai/{route}", async (string route, HttpRequest http, AiRelayService relay, CancellationToken ct) =>
{
    // The body is read as raw text with no model binding, so any content is forwarded unchanged to
    // the relay.
    using var reader = new StreamReader(http.Body);
    var body = await reader.ReadToEndAsync(ct);
    var result = await relay.RelayAsync(route, body, ct);
    // The relay's JSON text and status code are returned as-is, so upstream errors keep their
    // status.
    return Results.Content(result.Json, "application/json", statusCode: result.Status);
});
// Query-carrying help-video search: the guide list, OS and language ride the query string.
group.MapGet("/device/help/videos", async (string? guides, string? os, string? lang, AiRelayService relay, CancellationToken ct) =>
{
    // All three query values are optional and reach the relay as null when absent.
    var result = await relay.RelayHelpVideosAsync(guides, os, lang, ct);
    return Results.Content(result.Json, "application/json", statusCode: result.Status);
});
group.MapPost("/device/claim-account", async (ClaimAccountRequest request, EnrollmentService enrollment, CancellationToken ct) =>
{
    // Claim results map to 200 or 400 by result.Ok, like enrollment.
    var result = await enrollment.ClaimAccountAsync(request, ct);
    return Json(result, statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
});
// ADR 0018: Reset recovery — synchronous and local.
group.MapPost("/device/reset", (EnrollmentService enrollment) => Json(enrollment.Reset()));

// Printed just before the host starts, showing the bound port and resolved API base.
Console.WriteLine($"MelteNo.Core listening on 127.0.0.1:{port} (api: {apiUrl})");
// RunAsync starts the hosted services and serves requests until shutdown.
await app.RunAsync();

// Reads the build-config.json beside the executable; only string properties are kept.
static Dictionary<string, string> LoadSharedBuildConfig()
{
    // Keys ignore case, so "ApiUrl" in the file satisfies a lookup for "apiUrl".
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // The file is looked up beside the executable, not in the working directory.
    var path = Path.Combine(AppContext.BaseDirectory, "build-config.json");
    // A missing file yields an empty dictionary, so callers fall back to options, environment
    // variables, defaults or a refusal.
    if (!System.IO.File.Exists(path)) return result;
    try
    {
        using var document = JsonDocument.Parse(System.IO.File.ReadAllText(path));
        // Only string values are kept; for example "anomalySeedingEnabled": true as a JSON boolean
        // is dropped, so seeding stays refused unless the value is the string "true".
        foreach (var property in document.RootElement.EnumerateObject())
            if (property.Value.ValueKind == JsonValueKind.String) result[property.Name] = property.Value.GetString()!;
    }
    catch (Exception ex)
    {
        // A parse or read error is printed and not rethrown; the dictionary returned is empty when
        // parsing itself fails.
        Console.Error.WriteLine($"build-config.json could not be read ({path}): {ex.Message}");
    }
    return result;
}

// A deployment binary fails closed — never a silent compiled-in fallback (ADR 0002).
static string RequireBuildSetting(string key, string option, string envVar)
{
    // The message names all three ways to supply the setting, then the process exits.
    Console.Error.WriteLine($"MelteNo.Core has no {key}. Supply {option}, set {envVar}, or ship a build-config.json beside the executable (generated by the build -- see ADR 0002).");
    // Exit does not return, so the empty string below is never used as a setting.
    Environment.Exit(78);
    return string.Empty;
}

static bool TokenEquals(string supplied, string expected)
{
    // Both strings are compared as UTF-8 bytes, so characters outside ASCII compare byte for byte.
    var suppliedBytes = Encoding.UTF8.GetBytes(supplied);
    var expectedBytes = Encoding.UTF8.GetBytes(expected);
    // A length mismatch fails before FixedTimeEquals runs; for equal lengths FixedTimeEquals
    // checks every byte without stopping at the first difference.
    return suppliedBytes.Length == expectedBytes.Length && CryptographicOperations.FixedTimeEquals(suppliedBytes, expectedBytes);
}

// A set but invalid or out-of-range value refuses startup — the service would otherwise
// silently keep its default.
static int ParseTuningInt(string? raw, int defaultValue, int min, int max, string option, string environmentVariable)
{
    try
    {
        // Option and variable names are passed so the parser's error message can name the source
        // of the bad value.
        return OperationalTuningParser.ParseBoundedInt(raw, defaultValue, min, max, option, environmentVariable);
    }
    catch (OperationalTuningConfigurationException exception)
    {
        // The parser's message is shown as is before exiting with the configuration code.
        Console.Error.WriteLine(exception.Message);
        Environment.Exit(78);
        // Exit does not return, so the default is never used after a bad value.
        return defaultValue;
    }
}

static string? GetArg(string[] args, string name)
{
    for (var i = 0; i < args.Length; i++)
    {
        // Option names match case-insensitively, and the first occurrence wins if an option is
        // repeated.
        if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
        {
            // An option at the end of args, or followed by another "--" token, is refused; for
            // example "--port --token x" exits with "Missing value for --port", so a value cannot
            // itself start with "--".
            if (i == args.Length - 1 || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine($"Missing value for {name}. Supply a value after the option.");
                Environment.Exit(78);
                return null;
            }
            // The next token is returned as the value and is not removed from args, so the host
            // builder still sees it.
            return args[i + 1];
        }
    }
    // Null means the option is absent, which lets callers chain the environment variable and other
    // fallbacks with ??.
    return null;
}
