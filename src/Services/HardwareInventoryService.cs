/*
 * Builds the device hardware profile, with one component per CPU, optional GPU, memory, each disk,
 * motherboard and each network adapter, plus custom test-condition components. Rows come from
 * inventory queries on the acquisition object, and each component is rated by its health service
 * or evaluator. ApplyAvailability turns a "healthy" rating into "unknown" whenever the evidence
 * behind it could not be fully read. The component statuses are then rolled up into one overall
 * rating. GetProfile caches the finished profile for a time-to-live and keeps the newest build
 * when builds overlap.
 */
using System.Globalization;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class HardwareInventoryService(
    IHardwareInventoryAcquisition acquisition,
    CpuHealthEventService cpuHealthEvents, CpuHealthOptions cpuHealthOptions,
    MemoryHealthService memoryHealth, MemoryHealthOptions memoryHealthOptions,
    GpuHealthService gpuHealth, GpuHealthOptions gpuHealthOptions,
    MotherboardHealthService motherboardHealth, MotherboardHealthOptions motherboardHealthOptions,
    StorageHealthOptions storageHealthOptions, NetworkHealthOptions networkHealthOptions,
    CustomDeceptionEventService customEvents,
    TimeProvider? timeProvider = null,
    TimeSpan? profileCacheTtl = null) : IHardwareProfile
{
    /// <summary>
    /// Used when the constructor receives no TTL. A cached profile younger than this is returned
    /// without rebuilding.
    /// </summary>
    public static readonly TimeSpan DefaultProfileCacheTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The status and flags after ApplyAvailability has possibly downgraded "healthy" to "unknown"
    /// and appended the unavailability message.
    /// </summary>
    private sealed record HealthPresentation(string Status, IReadOnlyList<string> Flags);

    private readonly IHardwareInventoryAcquisition _acquisition = acquisition;
    private readonly CpuHealthEventService _cpuHealthEvents = cpuHealthEvents;
    private readonly CpuHealthOptions _cpuHealthOptions = cpuHealthOptions;
    private readonly MemoryHealthService _memoryHealth = memoryHealth;
    private readonly MemoryHealthOptions _memoryHealthOptions = memoryHealthOptions;
    private readonly GpuHealthService _gpuHealth = gpuHealth;
    private readonly GpuHealthOptions _gpuHealthOptions = gpuHealthOptions;
    private readonly MotherboardHealthService _motherboardHealth = motherboardHealth;
    private readonly MotherboardHealthOptions _motherboardHealthOptions = motherboardHealthOptions;
    private readonly StorageHealthOptions _storageHealthOptions = storageHealthOptions;
    private readonly NetworkHealthOptions _networkHealthOptions = networkHealthOptions;
    private readonly CustomDeceptionEventService _customEvents = customEvents;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly TimeSpan _profileCacheTtl = profileCacheTtl ?? DefaultProfileCacheTtl;
    /// <summary>
    /// Guards the three cache fields below. Profile building itself runs outside this lock.
    /// </summary>
    private readonly object _profileGate = new();
    private DeviceProfileDto? _profileCache;
    /// <summary>
    /// Set when the profile is stored, after the build has finished, so the TTL is counted from
    /// completion rather than from the start of the build.
    /// </summary>
    private DateTimeOffset _profileCachedAt;
    /// <summary>
    /// Start time of the build that produced the cached profile. It lets an older build that
    /// finishes late be kept out of the cache.
    /// </summary>
    private DateTimeOffset _profileBuildStartedAt;

    /// <summary>
    /// Passing fresh skips the cache lookup, but the result is still stored. Concurrent callers may
    /// build in parallel. Example: build A starts at 10:00:00 and a fresh build B starts at
    /// 10:00:05. B finishes first and is cached. When A finishes, 10:00:00 is earlier than
    /// 10:00:05, so A's caller gets A's profile while the cache keeps B's.
    /// </summary>
    public DeviceProfileDto GetProfile(bool fresh = false)
    {
        // Taken before the lock so that the TTL check and the build-ordering check use the same
        // instant.
        DateTimeOffset buildStartedAt = _timeProvider.GetUtcNow();
        lock (_profileGate)
        {
            // Example with a 60 s TTL and a profile stored at 12:00:10: a call at 12:01:09 sees an
            // age of 59 s and gets the cached profile, while a call at 12:01:10 sees exactly 60 s,
            // which is not under the TTL, and rebuilds.
            if (!fresh && _profileCache is not null && buildStartedAt - _profileCachedAt < _profileCacheTtl)
            {
                return _profileCache;
            }
        }

        DeviceProfileDto profile = BuildProfile();
        lock (_profileGate)
        {
            // A build that started before the one already cached is returned to its own caller but
            // does not replace the newer cached profile.
            if (_profileCache is not null && buildStartedAt < _profileBuildStartedAt)
            {
                return profile;
            }
            _profileCache = profile;
            _profileBuildStartedAt = buildStartedAt;
            _profileCachedAt = _timeProvider.GetUtcNow();
        }
        return profile;
    }

    private DeviceProfileDto BuildProfile()
    {
        BasicSystemInfoDto os = _acquisition.GetBasicInfo();
        HardwareSensorsDto sensors = _acquisition.GetSensors();
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // Custom test events are read once per build. The network side reuses this list when both
        // lookbacks are equal, which saves a second read.
        IReadOnlyList<WindowsEventLogEntry> storageCustomEvents =
            _customEvents.Read(_storageHealthOptions.EventLookback);
        IReadOnlyList<WindowsEventLogEntry> networkCustomEvents =
            _networkHealthOptions.EventLookback == _storageHealthOptions.EventLookback
                ? storageCustomEvents
                : _customEvents.Read(_networkHealthOptions.EventLookback);

        // The CPU component always comes first. The GPU component may be left out entirely when
        // BuildGpu returns null.
        List<HardwareComponentDto> components =
        [
            BuildCpu(os.CpuModel, os.ProcessorCount, sensors, now)
        ];

        HardwareComponentDto? gpu = BuildGpu(sensors, now);
        if (gpu is not null) components.Add(gpu);

        components.Add(BuildMemory(os.TotalMemoryBytes, now));
        components.AddRange(BuildStorage(sensors, now));
        components.AddRange(BuildCustomStorageConditions(storageCustomEvents, now));
        // This one BIOS query feeds both BuildMotherboard and GetBios, so both read the same rows.
        HardwareInventoryQueryResult biosQuery = _acquisition.Query(
            "SELECT SMBIOSBIOSVersion, SerialNumber, Status FROM Win32_BIOS");
        components.Add(BuildMotherboard(now, biosQuery));
        components.AddRange(BuildNetworkCards(now));
        components.AddRange(BuildCustomNetworkConditions(networkCustomEvents, now));

        int critical = components.Count(c => c.Status == "critical");
        int warning = components.Count(c => c.Status == "warning");
        int unknown = components.Count(c => c.Status == "unknown");
        // The checks run in order: any critical gives "critical"; two or more warnings, or any
        // unknown, gives "fair"; exactly one warning gives "good"; otherwise "excellent". Example:
        // one warning plus one unknown gives "fair", because that test comes before "good".
        string overall = critical > 0 ? "critical" : warning >= 2 || unknown > 0 ? "fair" : warning == 1 ? "good" : "excellent";

        (string manufacturer, string model, string formFactor) = GetComputerIdentity();
        (string biosVersion, string serial) = GetBios(biosQuery);

        // The last argument counts components flagged for replacement. In these builders, only a
        // disk whose storage status is "critical" sets that flag.
        return new DeviceProfileDto(model, formFactor, manufacturer, serial, os.OsDescription,
            biosVersion, now, components, overall,
            components.Count(component => component.RequiresReplacement));
    }

    private HardwareComponentDto BuildCpu(string cpuModel, int logicalProcessors, HardwareSensorsDto sensors, DateTimeOffset now)
    {
        Dictionary<string,string> details = new()
        {
            ["logicalProcessors"] = logicalProcessors.ToString()
        };

        // Only the first processor row is read, because of the break. A missing core count falls
        // back to any value already in details, and since none is set yet that gives an empty
        // string. A missing thread count also becomes empty.
        foreach (HardwareInventoryRecord p in _acquisition.Query(
            "SELECT NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Manufacturer FROM Win32_Processor").Items)
        {
            details["cores"] = p["NumberOfCores"]?.ToString() ?? details.GetValueOrDefault("cores", "");
            details["threads"] = p["NumberOfLogicalProcessors"]?.ToString() ?? "";
            string? clock = p["MaxClockSpeed"]?.ToString();
            if (!string.IsNullOrEmpty(clock)) details["baseClock"] = clock + " MHz";
            break;
        }
        var cpuHealth = _cpuHealthEvents.GetAssessment(_cpuHealthOptions.EventLookback);
        if (sensors.CpuClockMhz is { } cpuClock) details["currentClock"] = $"{cpuClock:0} MHz";
        if (sensors.CpuLoadPercent is { } load) details["load"] = $"{load:0} %";
        details["healthEventLookback"] = $"{_cpuHealthOptions.EventLookbackDays} days";
        if (!cpuHealth.EventLogAvailable && cpuHealth.EventLogMessage is not null) details["healthAssessment"] = cpuHealth.EventLogMessage;
        // Firmware throttling is considered only when there is no fatal error, so at most one
        // repair suggestion is attached. A fatal error takes precedence.
        bool severe = cpuHealth.FatalWheaCount > 0;
        bool firmwareThrottling = cpuHealth.FirmwareThrottlingCount > 0 && !severe;
        var flags = cpuHealth.Flags.ToList();
        if (severe) flags.Add("Back up important files and contact your computer manufacturer for hardware diagnostics before replacing parts.");
        // The service's own event-log message is preferred. The fixed text is used only when that
        // message is null.
        var presentation = ApplyAvailability(cpuHealth.Status, flags,
            cpuHealth.EventLogAvailable,
            cpuHealth.EventLogMessage ?? "Processor event history could not be read; processor health is unknown.");

        // The repair link, title, difficulty and cost are filled for the severe case or the
        // throttling case and left null otherwise. Difficulty and cost are set only for
        // throttling. RepairLink still yields null when the CPU status is "healthy".
        return new(
            "cpu-0", "cpu", "Processor", string.IsNullOrWhiteSpace(cpuModel) ? "Unknown CPU" : cpuModel, ParseCpuManufacturer(cpuModel),
            presentation.Status, details,
            presentation.Flags, severe ? RepairLink(cpuHealth.Status, cpuModel + " WHEA processor hardware error diagnosis tutorial") :
                firmwareThrottling ? RepairLink(cpuHealth.Status, cpuModel + " CPU cooling troubleshooting tutorial") : null,
            severe ? "Diagnose processor hardware errors" :
                firmwareThrottling ? "Check CPU cooling" : null,
            firmwareThrottling ? "medium" : null,
            firmwareThrottling ? "$8-$15 (thermal paste, if needed)" : null, false,
            now);
    }

    /// <summary>
    /// Returns null, meaning no GPU component, only when the controller query succeeded, listed no
    /// controllers, there is no sensor data and the health rating is "healthy". A failed query
    /// always produces a component.
    /// </summary>
    private HardwareComponentDto? BuildGpu(HardwareSensorsDto sensors, DateTimeOffset now)
    {
        HardwareInventoryQueryResult gpuQuery = _acquisition.Query(
            "SELECT Name, AdapterRAM, DriverVersion, AdapterCompatibility, ConfigManagerErrorCode, Status FROM Win32_VideoController");
        HardwareInventoryRecord[] controllers = gpuQuery.Items.ToArray();
        HardwareInventoryRecord? controller = controllers.FirstOrDefault();
        GpuSensorDto? sensor = sensors.Gpu;
        string[] adapterNames = controllers
            .Select(controller => controller["Name"]?.ToString()?.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Cast<string>()
            .ToArray();
        // Examples: two controllers give "2 graphics adapters". One controller gives its trimmed
        // name, falling back to the sensor's name and then to "Graphics Adapter".
        string name = controllers.Length > 1
            ? $"{controllers.Length} graphics adapters"
            : adapterNames.FirstOrDefault() ?? sensor?.Name ?? "Graphics Adapter";
        string manufacturer = controller?["AdapterCompatibility"]?.ToString() ?? "Unknown";

        Dictionary<string,string> details = [];
        // Sensor memory is preferred. Otherwise the first controller's AdapterRAM is used only
        // when it parses to a positive number; example: 4294967296 bytes gives "4.0 GB".
        if (sensor?.MemoryTotalMb is { } mb)
            details["vram"] = $"{mb / 1024:0.0} GB";
        else if (controller?["AdapterRAM"] is { } ram
                 && long.TryParse(ram.ToString(), out long bytes) && bytes > 0)
            details["vram"] = $"{bytes / 1024d / 1024 / 1024:0.0} GB";

        if (controller?["DriverVersion"] is { } drv) details["driverVersion"] = drv.ToString()!;
        // Each controller row becomes one health state. All of them go to the GPU service in a
        // single call, so the worst device decides the status.
        GpuDeviceHealthState[] deviceStates = controllers
            .Select(controller => new GpuDeviceHealthState(
                TryGetUInt32(controller["ConfigManagerErrorCode"]),
                controller["Status"]?.ToString(),
                controller["Name"]?.ToString()))
            .ToArray();
        GpuHealthAssessment gpuHealth = _gpuHealth.GetAssessment(deviceStates, _gpuHealthOptions);
        // Skipping here means a machine with no adapter and no evidence of trouble shows no GPU
        // row, rather than an "unknown" one.
        if (gpuQuery.Available && controllers.Length == 0 && sensor is null && gpuHealth.Status == "healthy")
            return null;
        if (gpuQuery.Available && controllers.Length == 0)
            details["deviceInventory"] = "No graphics controllers were reported by Windows.";
        details["driverEventLookback"] = $"{_gpuHealthOptions.EventLookbackDays} days";
        details["driverRecoveryWarningThreshold"] = _gpuHealthOptions.TdrWarningCount.ToString();
        // With several adapters, per-index keys are written, such as "adapter1Name" and
        // "adapter2DeviceStatus", and every non-null error code is recorded, including 0. The
        // single-adapter branch below omits a code of 0.
        if (deviceStates.Length > 1)
        {
            var names = new List<string>();
            for (var index = 0; index < deviceStates.Length; index++)
            {
                GpuDeviceHealthState controllerState = deviceStates[index];
                string prefix = $"adapter{index + 1}";
                string displayName = string.IsNullOrWhiteSpace(controllerState.Name)
                    ? $"Graphics adapter {index + 1}"
                    : controllerState.Name.Trim();
                names.Add(displayName);
                details[prefix + "Name"] = displayName;
                if (controllerState.ConfigManagerErrorCode is { } deviceError)
                    details[prefix + "DeviceManagerErrorCode"] = deviceError.ToString();
                if (!string.IsNullOrWhiteSpace(controllerState.Status))
                    details[prefix + "DeviceStatus"] = controllerState.Status.Trim();
            }
            details["adapters"] = string.Join(", ", names);
        }
        else if (deviceStates.FirstOrDefault() is { } deviceState)
        {
            if (deviceState.ConfigManagerErrorCode is { } deviceError and not 0)
                details["deviceManagerErrorCode"] = deviceError.ToString();
            if (!string.IsNullOrWhiteSpace(deviceState.Status))
                details["deviceStatus"] = deviceState.Status.Trim();
        }
        if (!gpuHealth.EventLogAvailable && gpuHealth.EventLogMessage is not null)
            details["healthAssessment"] = gpuHealth.EventLogMessage;
        // Written after the event-log message, so an inventory read failure replaces it in
        // healthAssessment.
        if (!gpuQuery.Available)
            details["healthAssessment"] = "Windows graphics-device state could not be read; graphics health may be incomplete.";
        if (sensor?.LoadPercent is { } load) details["load"] = $"{load:0} %";
        if (sensor?.MemoryUsedMb is { } used) details["memoryUsed"] = $"{used / 1024:0.0} GB";

        // Evidence counts as available only when the query succeeded and listed at least one
        // controller. Otherwise a "healthy" status becomes "unknown", with the message that
        // matches the cause.
        var presentation = ApplyAvailability(gpuHealth.Status, gpuHealth.Flags,
            gpuQuery.Available && controllers.Length > 0,
            gpuQuery.Available
                ? "No graphics controllers were reported by Windows; per-device graphics health could not be assessed."
                : "Windows graphics-device state could not be fully read; graphics health is unknown.");
        return new("gpu-0", "gpu", "Graphics Card", name, manufacturer,
            presentation.Status,
            details, presentation.Flags, null, null, null, null, false, now);
    }

    private HardwareComponentDto BuildMemory(ulong totalBytes, DateTimeOffset now)
    {
        // Example: 17179869184 bytes gives a total of "16.0 GB", and the component model reads "16
        // GB RAM" because the name uses whole-number formatting.
        double totalGb = totalBytes / 1024.0 / 1024 / 1024;
        Dictionary<string,string> details = new() { ["total"] = $"{totalGb:0.0} GB" };

        var records = _acquisition.Query("SELECT Capacity, Speed, Manufacturer FROM Win32_PhysicalMemory").Items.ToList();
        // Speed and manufacturer come from the first module only, while "modules" counts every
        // row.
        if (records.Count > 0)
        {
            details["modules"] = records.Count.ToString();
            if (records[0]["Speed"]?.ToString() is { Length: > 0 } s) details["speed"] = s + " MHz";
            if (records[0]["Manufacturer"] is { } m && !string.IsNullOrWhiteSpace(m.ToString())) details["manufacturer"] = m.ToString()!.Trim();
        }
        MemoryHealthAssessment memoryHealth = _memoryHealth.GetAssessment(
            _memoryHealthOptions.ErrorLookback);
        details["healthErrorLookback"] = $"{_memoryHealthOptions.ErrorLookbackDays} days";
        details["errorCorrection"] = memoryHealth.ErrorCorrectionModes.Count == 0 ? "Not reported" :
            string.Join(", ", memoryHealth.ErrorCorrectionModes);
        if (!memoryHealth.FirmwareHealthAvailable && memoryHealth.FirmwareHealthMessage is not null)
            details["healthAssessment"] = memoryHealth.FirmwareHealthMessage;
        // Memory health is downgraded only on the firmware-record flag. The module query's own
        // availability is not consulted.
        var presentation = ApplyAvailability(memoryHealth.Status, memoryHealth.Flags,
            memoryHealth.FirmwareHealthAvailable,
            "Firmware memory-health records could not be read; memory health is unknown.");

        return new("ram-0", "ram", "System Memory", $"{totalGb:0} GB RAM",
            details.GetValueOrDefault("manufacturer", "System"),
            presentation.Status, details, presentation.Flags,
            null, null, null, null, false, now);
    }

    /// <summary>
    /// Produces one component per disk row. An empty row set yields a single "unknown" placeholder
    /// whose message tells "no disks reported" apart from "query failed".
    /// </summary>
    private IEnumerable<HardwareComponentDto> BuildStorage(HardwareSensorsDto sensors, DateTimeOffset now)
    {
        List<HardwareComponentDto> components = [];
        int index = 0;
        HardwareInventoryQueryResult query = _acquisition.Query(
            "SELECT Model, Size, MediaType, SerialNumber, InterfaceType, Status FROM Win32_DiskDrive");
        if (query.Items.Count == 0)
        {
            return
            [
                CreateUnknownComponent(
                    "storage-unavailable", "storage", "Storage",
                    "Storage information unavailable",
                    query.Available
                        ? "Windows did not report any physical disks; storage health is unknown."
                        : "Windows disk inventory could not be read; storage health is unknown.",
                    now)
            ];
        }
        foreach (HardwareInventoryRecord r in query.Items)
        {
            string model = r["Model"]?.ToString()?.Trim() ?? "Disk";
            // An unparsable Size gives 0, which is shown as "Unknown". Example: 512110190592 bytes
            // is about 476.9 GiB, shown as "477 GB".
            double capacity = long.TryParse(r["Size"]?.ToString(), out long bytes)
                ? bytes / 1024d / 1024 / 1024 : 0;
            Dictionary<string, string> details = new()
            {
                ["capacity"] = capacity > 0
                    ? $"{capacity:0} GB"
                    : "Unknown"
            };
            if (r["InterfaceType"]?.ToString() is { } iface && !string.IsNullOrWhiteSpace(iface))
                details["interface"] = iface;
            string? serialNumber = r["SerialNumber"]?.ToString();
            // Provider health is attached only when three things hold: the inventory is complete,
            // exactly one provider entry matches this disk's serial, and that serial matches
            // exactly one inventory disk. Example: two disks reporting the same serial both lose
            // provider health.
            StorageSensorDto[] sensorMatches = sensors.Storage
                .Where(s => StorageDiskIdentity.SerialNumbersMatch(serialNumber, s.SerialNumber))
                .ToArray();
            StorageSensorDto? matched = query.Available && sensorMatches.Length == 1
                ? sensorMatches[0]
                : null;
            bool duplicateInventoryMatch = matched is not null
                && query.Items.Count(candidate => StorageDiskIdentity.SerialNumbersMatch(
                    candidate["SerialNumber"]?.ToString(),
                    matched.SerialNumber)) > 1;
            if (duplicateInventoryMatch) matched = null;
            if (matched is not null)
            {
                if (matched.HealthStatus is { } health && !string.IsNullOrWhiteSpace(health))
                    details["health"] = health;
                if (matched.RemainingLifePercent is { } remaining)
                    details["remainingLife"] = $"{remaining:0} %";
            }
            if (r["Status"]?.ToString() is { } diskStatus && !string.IsNullOrWhiteSpace(diskStatus))
                details["deviceStatus"] = diskStatus.Trim();
            details["remainingLifeWarningThreshold"] =
                $"{_storageHealthOptions.WarningRemainingLifePercent} %";
            details["remainingLifeCriticalThreshold"] =
                $"{_storageHealthOptions.CriticalRemainingLifePercent} %";
            // Only the first reason that applies is recorded, in this order: provider unreadable,
            // incomplete inventory, several provider matches, several inventory matches, no match.
            if (!sensors.StorageProviderAvailable)
                details["healthAssessment"] = sensors.StorageProviderMessage ??
                    "Windows Storage provider health could not be read; the assessment uses direct disk status only.";
            else if (!query.Available)
                details["healthAssessment"] =
                    "Provider health was not associated because the incomplete disk inventory cannot establish serial-number uniqueness.";
            else if (sensorMatches.Length > 1)
                details["healthAssessment"] = "Windows Storage returned multiple disks with this serial number; provider health was not associated with this disk.";
            else if (duplicateInventoryMatch)
                details["healthAssessment"] = "Windows disk inventory returned multiple disks matching this provider serial number; provider health was not associated with this disk.";
            else if (matched is null)
                details["healthAssessment"] = "Windows Storage provider did not expose a matching serial number; the assessment uses direct disk status only.";
            // Passes zeros for the last two inputs. Custom test events are rated separately by
            // BuildCustomStorageConditions as a category-wide component.
            StorageHealthAssessment storageHealth = StorageHealthEvaluator.Evaluate(
                new StorageHealthInput(
                    r["Status"]?.ToString(), matched?.HealthStatus,
                    matched?.RemainingLifePercent, 0, 0),
                _storageHealthOptions);
            if (!query.Available)
                details["inventoryAssessment"] =
                    "Windows disk inventory is incomplete; observed faults are retained, but storage health could not be fully assessed.";
            var presentation = ApplyAvailability(storageHealth.Status, storageHealth.Flags, query.Available,
                "Windows disk inventory is incomplete; observed faults are retained, but storage health could not be fully assessed.");

            // The index advances once per emitted disk, so ids run storage-0, storage-1 and so on.
            // Repair fields are null for a healthy drive, and replacement is required only when
            // the evaluator says "critical".
            components.Add(new(
                $"storage-{index++}", "storage", model, model, ParseStorageManufacturer(model),
                presentation.Status, details, presentation.Flags, RepairLink(storageHealth.Status, "replace " + model + " drive data migration tutorial"),
                storageHealth.Status == "healthy" ? null : "Back up and replace this drive",
                storageHealth.Status == "healthy" ? null : "easy",
                storageHealth.Status == "healthy" ? null : "$50-$120 (replacement drive)",
                storageHealth.Status == "critical", now));
        }

        return components;
    }

    /// <summary>
    /// Uses the first baseboard row. A missing row yields an "unknown" placeholder that tells an
    /// empty result apart from a failed query.
    /// </summary>
    private HardwareComponentDto BuildMotherboard(DateTimeOffset now, HardwareInventoryQueryResult biosQuery)
    {
        HardwareInventoryQueryResult query = _acquisition.Query(
            "SELECT Manufacturer, Product, SerialNumber, Status FROM Win32_BaseBoard");
        HardwareInventoryRecord? r = query.Items.FirstOrDefault();
        if (r is null)
        {
            return CreateUnknownComponent(
                "motherboard-unavailable", "motherboard", "Motherboard",
                "Motherboard information unavailable",
                query.Available
                    ? "Windows did not report motherboard firmware information; motherboard health is unknown."
                    : "Windows motherboard firmware information could not be read; motherboard health is unknown.",
                now);
        }

        string manufacturer = r["Manufacturer"]?.ToString()?.Trim() ?? "Unknown";
        string model = r["Product"]?.ToString()?.Trim() ?? "Motherboard";
        Dictionary<string,string> details = new() { ["product"] = model };
        HardwareInventoryRecord? bios = biosQuery.Items.FirstOrDefault();
        if (bios?["SMBIOSBIOSVersion"] is { } version)
            details["biosVersion"] = version.ToString()!;
        MotherboardFirmwareState firmwareState = new(
            r["Status"]?.ToString(),
            bios?["Status"]?.ToString());
        var motherboardHealth = _motherboardHealth.GetAssessment(
            firmwareState,
            _motherboardHealthOptions);
        details["unexpectedShutdownEventLookback"] =
            $"{_motherboardHealthOptions.EventLookbackDays} days";
        details["unexpectedShutdownWarningThreshold"] =
            _motherboardHealthOptions.UnexpectedShutdownWarningCount.ToString();
        // Shutdown counts are shown only when the event log was readable, and power-button
        // shutdowns only when there was at least one.
        if (motherboardHealth.EventLogAvailable)
        {
            details["unexpectedShutdowns"] = InLast(
                motherboardHealth.UnexpectedShutdownCount,
                _motherboardHealthOptions.EventLookbackDays);
            if (motherboardHealth.PowerButtonShutdownCount > 0)
                details["powerButtonShutdowns"] = InLast(
                    motherboardHealth.PowerButtonShutdownCount,
                    _motherboardHealthOptions.EventLookbackDays);
        }
        if (motherboardHealth.BlueScreenHistoryAvailable)
        {
            IReadOnlyList<BlueScreenRecord> records =
                motherboardHealth.BlueScreens ?? Array.Empty<BlueScreenRecord>();
            details["blueScreens"] = InLast(
                motherboardHealth.BlueScreenCount,
                motherboardHealth.BlueScreenLookbackDays);
            // The first record is shown as lastBlueScreen, and records two to five are joined as
            // earlierBlueScreens; any further records are dropped.
            if (records.Count > 0) details["lastBlueScreen"] = DescribeBlueScreen(records[0]);
            if (records.Count > 1)
                details["earlierBlueScreens"] = string.Join("; ",
                    records.Skip(1).Take(4).Select(DescribeBlueScreen));
        }
        if (!string.IsNullOrWhiteSpace(firmwareState.BaseBoardStatus))
            details["baseBoardStatus"] = firmwareState.BaseBoardStatus!.Trim();
        if (!string.IsNullOrWhiteSpace(firmwareState.BiosStatus))
            details["biosStatus"] = firmwareState.BiosStatus!.Trim();
        if (!motherboardHealth.EventLogAvailable && motherboardHealth.EventLogMessage is not null)
            details["healthAssessment"] = motherboardHealth.EventLogMessage;
        // Written after the event-log message, so a BIOS read failure replaces it in
        // healthAssessment.
        if (!biosQuery.Available)
            details["healthAssessment"] = "Windows BIOS firmware state could not be read; motherboard health may be incomplete.";
        // Only the baseboard query decides availability. A failed BIOS query shows up in the
        // details but does not turn "healthy" into "unknown".
        bool evidenceAvailable = query.Available;
        var presentation = ApplyAvailability(motherboardHealth.Status,
            motherboardHealth.Flags, evidenceAvailable,
            "Windows motherboard health evidence could not be fully read; motherboard health is unknown.");

        return new("motherboard-0", "motherboard", "Motherboard", model, manufacturer,
            presentation.Status, details, presentation.Flags, null, null, null, null,
            false, now);
    }

    /// <summary>
    /// Examples: (0, 7) gives "None in the last 7 days"; (3, 1) gives "3 in the last 1 day".
    /// </summary>
    private static string InLast(int count, int days) =>
        $"{(count == 0 ? "None" : count.ToString(CultureInfo.InvariantCulture))} in the last {days} day{(days == 1 ? string.Empty : "s")}";

    /// <summary>
    /// The timestamp is converted to local time and printed as a culture-invariant date. Without a
    /// timestamp, only the label is shown.
    /// </summary>
    private static string DescribeBlueScreen(BlueScreenRecord record) =>
        record.At is { } when
            ? record.Label + " on " + when.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : record.Label;

    /// <summary>
    /// Produces one component per named physical adapter. Rows with blank names are skipped without
    /// using an index, so if every row is nameless the result is empty and no placeholder is added.
    /// </summary>
    private IEnumerable<HardwareComponentDto> BuildNetworkCards(DateTimeOffset now)
    {
        List<HardwareComponentDto> components = [];
        int index = 0;
        HardwareInventoryQueryResult query = _acquisition.Query(
            "SELECT Name, Manufacturer, AdapterType, MACAddress, GUID, ConfigManagerErrorCode, Status, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
        if (query.Items.Count == 0)
        {
            return
            [
                CreateUnknownComponent(
                    "network-unavailable", "network_card", "Network Adapter",
                    "Network adapter information unavailable",
                    query.Available
                        ? "Windows did not report a physical network adapter; network-adapter health is unknown."
                        : "Windows network-adapter information could not be read; network-adapter health is unknown.",
                    now)
            ];
        }
        foreach (HardwareInventoryRecord r in query.Items)
        {
            string? model = r["Name"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(model)) continue;

            Dictionary<string,string> details = new();
            if (r["AdapterType"]?.ToString() is { } type && !string.IsNullOrWhiteSpace(type)) details["type"] = type;
            if (r["MACAddress"]?.ToString() is { } mac && !string.IsNullOrWhiteSpace(mac)) details["macAddress"] = mac;
            // The virtual-or-physical result is both shown in details and passed to the evaluator.
            bool virtualAdapter = NetworkAdapterClassifier.IsVirtualAdapter(
                model,
                r["Manufacturer"]?.ToString(),
                r["AdapterType"]?.ToString());
            details["adapterKind"] = virtualAdapter ? "Virtual" : "Physical";
            // Packet counters are looked up by the adapter's GUID. When that read fails, its
            // message is recorded under healthAssessment further down.
            NetworkPacketStatisticsReadResult packetRead =
                _acquisition.ReadNetworkPacketStatistics(r["GUID"]?.ToString());
            // The two zeros leave custom test counts out of per-adapter rating. Those counts are
            // handled in BuildCustomNetworkConditions.
            NetworkAdapterHealthState adapterState = new(
                TryGetUInt32(r["ConfigManagerErrorCode"]),
                r["Status"]?.ToString(),
                TryGetUInt32(r["NetConnectionStatus"]),
                packetRead.Statistics,
                virtualAdapter,
                0, 0);
            NetworkHealthAssessment adapterHealth = NetworkHealthEvaluator.Evaluate(
                adapterState, _networkHealthOptions);
            if (adapterState.ConfigManagerErrorCode is { } deviceError and not 0)
                details["deviceManagerErrorCode"] = deviceError.ToString();
            if (!string.IsNullOrWhiteSpace(adapterState.Status))
                details["deviceStatus"] = adapterState.Status.Trim();
            if (adapterState.NetConnectionStatus is { } connection)
                details["connectionStatus"] = DescribeNetworkConnectionStatus(connection);
            if (adapterState.PacketStatistics is { } packetStats)
            {
                details["packetsObserved"] = packetStats.TotalPackets.ToString("N0");
                details["packetErrorsOrDiscards"] =
                    packetStats.ErrorOrDiscardedPackets.ToString("N0");
            }
            // Rates are in basis points. Examples: 125 gives "1.25%", and 100 gives "1%" because
            // the format drops trailing zeros.
            if (adapterHealth.PacketErrorRateBasisPoints is { } packetErrorRate)
                details["packetErrorRate"] = $"{packetErrorRate / 100.0:0.##}%";
            if (!packetRead.Available && packetRead.Message is not null)
                details["healthAssessment"] = packetRead.Message;
            details["packetErrorWarningThreshold"] =
                $"{_networkHealthOptions.WarningPacketErrorRateBasisPoints / 100.0:0.##}%";
            details["packetErrorCriticalThreshold"] =
                $"{_networkHealthOptions.CriticalPacketErrorRateBasisPoints / 100.0:0.##}%";
            details["packetErrorMinimumPackets"] =
                _networkHealthOptions.MinimumPacketsForErrorRate.ToString("N0");
            if (!query.Available)
                details["inventoryAssessment"] =
                    "Windows network-adapter inventory is incomplete; observed faults are retained, but network health could not be fully assessed.";
            var presentation = ApplyAvailability(
                adapterHealth.Status, adapterHealth.Flags, query.Available,
                "Windows network-adapter inventory is incomplete; observed faults are retained, but network health could not be fully assessed.");

            components.Add(new(
                $"network-{index++}", "network_card", "Network Adapter", model,
                r["Manufacturer"]?.ToString()?.Trim() ?? "Unknown",
                presentation.Status, details, presentation.Flags,
                null, null, null, null, false, now));
        }

        return components;
    }

    /// <summary>
    /// Counts events with ids 3001 and 3002 and passes them as the evaluator's last two inputs.
    /// With no such events, no component is added.
    /// </summary>
    private IEnumerable<HardwareComponentDto> BuildCustomStorageConditions(
        IReadOnlyList<WindowsEventLogEntry> events, DateTimeOffset now)
    {
        int hardwareCount = events.Count(e => e.Id == 3001);
        int pressureCount = events.Count(e => e.Id == 3002);
        if (hardwareCount == 0 && pressureCount == 0) return Array.Empty<HardwareComponentDto>();
        StorageHealthAssessment assessment = StorageHealthEvaluator.Evaluate(
            new StorageHealthInput(
                null, null, null,
                hardwareCount, pressureCount),
            _storageHealthOptions);
        return [CreateCustomConditionComponent(
            "storage-custom-condition", "storage", "Storage test condition",
            assessment.Status, assessment.Flags, now)];
    }

    /// <summary>
    /// Counts events with ids 5001 and 5002 for the network evaluator. With no such events, no
    /// component is added.
    /// </summary>
    private IEnumerable<HardwareComponentDto> BuildCustomNetworkConditions(
        IReadOnlyList<WindowsEventLogEntry> events, DateTimeOffset now)
    {
        int hardwareCount = events.Count(e => e.Id == 5001);
        int integrityCount = events.Count(e => e.Id == 5002);
        if (hardwareCount == 0 && integrityCount == 0) return Array.Empty<HardwareComponentDto>();
        NetworkHealthAssessment assessment = NetworkHealthEvaluator.Evaluate(
            new NetworkAdapterHealthState(
                null, null, null, null, false,
                hardwareCount, integrityCount),
            _networkHealthOptions);
        return [CreateCustomConditionComponent(
            "network-custom-condition", "network_card", "Network test condition",
            assessment.Status, assessment.Flags, now)];
    }

    private static HardwareComponentDto CreateCustomConditionComponent(
        string id, string category, string name, string status,
        IReadOnlyList<string> flags, DateTimeOffset now) =>
        new(id, category, name, "Custom local test evidence", "Custom test source",
            status, new Dictionary<string, string>
            {
                ["healthAssessment"] =
                    "This local test event applies to the category and is not attributed to a specific device."
            }, flags, null, null, null, null, false, now);

    /// <summary>
    /// Copies the flags so the caller's list is never changed. When evidence is missing, only
    /// "healthy" becomes "unknown", because "warning" and "critical" reflect faults already
    /// observed, and the message is appended in every case.
    /// </summary>
    private static HealthPresentation ApplyAvailability(
        string status, IReadOnlyList<string> flags, bool evidenceAvailable,
        string unavailableMessage)
    {
        List<string> presentedFlags = [.. flags];
        if (!evidenceAvailable)
        {
            if (status == "healthy") status = "unknown";
            presentedFlags.Add(unavailableMessage);
        }
        return new HealthPresentation(status, presentedFlags);
    }

    /// <summary>
    /// Builds a placeholder row whose only flag and healthAssessment are the same message. It never
    /// requires replacement.
    /// </summary>
    private static HardwareComponentDto CreateUnknownComponent(
        string id, string category, string name, string model, string message,
        DateTimeOffset lastChecked) => new(
        id, category, name, model, "Unknown", "unknown",
        new Dictionary<string, string>
        {
            ["healthAssessment"] = message
        }, [message],
        null, null, null, null, false, lastChecked);

    private static string DescribeNetworkConnectionStatus(uint value) => value switch
    {
        0 => "Disconnected",
        1 => "Connecting",
        2 => "Connected",
        3 => "Disconnecting",
        4 => "Hardware not present",
        5 => "Hardware disabled",
        6 => "Hardware malfunction",
        7 => "Media disconnected",
        8 => "Authenticating",
        9 => "Authentication succeeded",
        10 => "Authentication failed",
        11 => "Invalid address",
        12 => "Credentials required",
        _ => $"Other ({value})"
    };

    /// <summary>
    /// Falls back to the machine name for the model when there is no row or no Model. PCSystemType
    /// 2 maps to "laptop", 4 or 5 to "server", and any other or unparsable value to "desktop".
    /// </summary>
    private (string Manufacturer, string Model, string FormFactor) GetComputerIdentity()
    {
        HardwareInventoryRecord? system = _acquisition.Query(
            "SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem").Items.FirstOrDefault();
        if (system is null) return ("Unknown", Environment.MachineName, "unknown");
        string manufacturer = system["Manufacturer"]?.ToString()?.Trim() ?? "Unknown";
        string model = system["Model"]?.ToString()?.Trim() ?? Environment.MachineName;
        string formFactor = "desktop";
        if (ushort.TryParse(system["PCSystemType"]?.ToString(), out ushort t))
            formFactor = t == 2 ? "laptop" : t is 4 or 5 ? "server" : "desktop";
        return (manufacturer, model, formFactor);
    }

    /// <summary>
    /// Serials that are blank, "0" or contain "To Be Filled" in any case are reported as "Not
    /// available".
    /// </summary>
    private static (string BiosVersion, string Serial) GetBios(HardwareInventoryQueryResult biosQuery)
    {
        HardwareInventoryRecord? bios = biosQuery.Items.FirstOrDefault();
        string version = bios?["SMBIOSBIOSVersion"]?.ToString()?.Trim() ?? "Unknown";
        string? serial = bios?["SerialNumber"]?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(serial) || serial is "0" ||
            serial.Contains("To Be Filled", StringComparison.OrdinalIgnoreCase))
            serial = "Not available";
        return (version, serial);
    }

    /// <summary>
    /// A case-insensitive substring match, checked in order, so a model naming several vendors
    /// takes the first hit. A null model gives "Unknown".
    /// </summary>
    private static string ParseCpuManufacturer(string cpuModel)
    {
        string lower = cpuModel?.ToLowerInvariant() ?? string.Empty;
        if (lower.Contains("amd")) return "AMD";
        if (lower.Contains("intel")) return "Intel";
        if (lower.Contains("qualcomm")) return "Qualcomm";
        return "Unknown";
    }

    /// <summary>
    /// Parses the value's text form. Null, negative or non-numeric values give null rather than
    /// throwing.
    /// </summary>
    private static uint? TryGetUInt32(object? value) =>
        value is not null && uint.TryParse(value.ToString(), out uint parsed)
            ? parsed
            : null;

    /// <summary>
    /// Example: "WDC WD10EZEX" gives "Western Digital", and an otherwise unmatched model containing
    /// "nvme" gives "NVMe". Earlier checks win, so "Samsung" takes precedence.
    /// </summary>
    private static string ParseStorageManufacturer(string model)
    {
        string lower = model.ToLowerInvariant();
        if (lower.Contains("samsung")) return "Samsung";
        if (lower.Contains("seagate")) return "Seagate";
        if (lower.Contains("western digital") || lower.Contains("wdc") || lower.StartsWith("wd")) return "Western Digital";
        if (lower.Contains("crucial")) return "Crucial";
        if (lower.Contains("kingston")) return "Kingston";
        if (lower.Contains("intel")) return "Intel";
        return lower.Contains("nvme") ? "NVMe" : "Unknown";
    }

    /// <summary>
    /// Returns null for a healthy status. Otherwise it returns a video-search address with the
    /// query text URI-escaped.
    /// </summary>
    private static string? RepairLink(string status, string query) => status == "healthy"
        ? null
        : "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query);
}
