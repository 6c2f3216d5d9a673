/*
 * Builds a device profile for a Mac from one `system_profiler -json` run that covers five data
 * types, turning each section into hardware components that carry a status verdict. GetProfile
 * serializes callers with a lock and caches the last profile for sixty seconds, so the probe runs
 * at most once per window unless a fresh profile is asked for. Build is a pure function of the
 * JSON text, the OS string and a timestamp. It walks each data type through small tolerant helpers
 * (Items, First, Text) that return empty or null instead of throwing. The component verdicts are
 * then folded into one overall score.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

// macOS hardware through `system_profiler -json`.
//
// Each component carries a status verdict rather than raw numbers, and
// the device gets an overall score from those verdicts.
public sealed class MacHardwareProfile : IHardwareProfile
{
    /// <summary>
    /// Source of the raw profiler JSON; by default it is RunSystemProfiler, which can return null
    /// on failure or timeout.
    /// </summary>
    private readonly Func<string> _read;
    private readonly Func<string> _os;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Last built profile with the instant it was taken; it is read and written only while holding
    /// _gate.
    /// </summary>
    private (DeviceProfileDto Value, DateTimeOffset Taken)? _cached;

    /// <summary>
    /// Passed to system_profiler in one call, and the same names are the top-level keys Build looks
    /// up.
    /// </summary>
    private static readonly string[] DataTypes =
        ["SPHardwareDataType", "SPMemoryDataType", "SPDisplaysDataType",
         "SPNVMeDataType", "SPPowerDataType"];
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each dependency can be supplied by the caller; a null argument selects the default.
    /// </summary>
    public MacHardwareProfile(
        Func<string>? read = null, Func<string>? os = null, TimeProvider? time = null)
    {
        _read = read ?? RunSystemProfiler;
        _os = os ?? (() => WindowsOsInfo.GetCommercialDescription());
        _time = time ?? TimeProvider.System;
    }

    public DeviceProfileDto GetProfile(bool fresh = false)
    {
        // The lock is held across the probe itself, so a second caller waits for a build in
        // progress and then finds it cached.
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // With the profile taken at t, a call at t+59s returns the cached value; at t+60s the
            // difference equals CacheTtl, the test fails and the profile is rebuilt.
            if (!fresh && _cached is var (value, taken) && now - taken < CacheTtl)
                return value;
            var result = Build(_read(), _os(), now);
            _cached = (result, now);
            return result;
        }
    }

    public static DeviceProfileDto Build(string? json, string os, DateTimeOffset now)
    {
        JsonElement root;
        try
        {
            // A null or unparseable input becomes a default JsonElement whose ValueKind is
            // Undefined, so every later lookup through Items or Text returns nothing.
            root = json is null ? default : JsonDocument.Parse(json).RootElement;
        }
        catch (JsonException)
        {
            root = default;
        }

        var hardware = First(root, "SPHardwareDataType");
        var components = new List<HardwareComponentDto>();
        // The CPU and logic board come only from the hardware section, so they are left out when
        // that section is absent.
        if (hardware is { } hw)
        {
            components.Add(Cpu(hw, now));
            components.Add(Motherboard(hw, now));
        }
        components.AddRange(Memory(root, hardware, now));
        components.AddRange(Graphics(root, now));
        components.AddRange(Storage(root, now));
        components.AddRange(Battery(root, now));

        // Any critical component makes the score "critical". Otherwise two warnings or any unknown
        // give "fair", a single warning gives "good", and none gives "excellent".
        var bad = components.Count(c => c.Status == "critical");
        var warn = components.Count(c => c.Status == "warning");
        var unknown = components.Count(c => c.Status == "unknown");
        var score = bad > 0 ? "critical"
            : warn >= 2 || unknown > 0 ? "fair"
            : warn == 1 ? "good" : "excellent";

        // The match is ordinal and case-sensitive: "MacBook Pro" gives "laptop" and "Mac mini"
        // gives "desktop".
        var chassis = hardware is null ? "unknown"
            : (Text(hardware, "machine_name") ?? "Mac")!.Contains("Book", StringComparison.Ordinal)
                ? "laptop" : "desktop";
        var machineName = Text(hardware, "machine_name") ?? "Mac";
        var model = Text(hardware, "machine_model");
        // The name appends the model identifier in parentheses when one is present, e.g. "MacBook
        // Pro (M)"; the last argument counts the components flagged for replacement.
        return new DeviceProfileDto(
            model is null ? machineName : $"{machineName} ({model})", chassis, "Apple",
            Text(hardware, "serial_number") ?? "", os,
            Text(hardware, "boot_rom_version") ?? "", now,
            components, score, components.Count(c => c.RequiresReplacement));
    }

    private static HardwareComponentDto Cpu(JsonElement hw, DateTimeOffset now)
    {
        var chip = Text(hw, "chip_type") ?? Text(hw, "cpu_type") ?? "Unknown chip";
        var details = new Dictionary<string, string>();
        // "number_processors" looks like "proc 12:8:4": total cores, then
        // performance and efficiency cores. A flat "proc 14" has nothing
        // to break down.
        if (Text(hw, "number_processors")?.Split(' ', 2) is [_, var count]
            && count.Split(':') is [var cores, var performance, var efficiency, ..])
        {
            details["cores"] = cores;
            details["performanceCores"] = performance;
            details["efficiencyCores"] = efficiency;
        }
        // The processor is always reported as healthy, since the data carries no CPU verdict.
        return Component("cpu-0", "cpu", "Processor", chip, "Apple", "healthy",
            details, now);
    }

    private static HardwareComponentDto Motherboard(JsonElement hw, DateTimeOffset now)
    {
        var details = new Dictionary<string, string>();
        AddIf(details, "modelIdentifier", Text(hw, "machine_model"));
        AddIf(details, "modelNumber", Text(hw, "model_number"));
        AddIf(details, "firmware", Text(hw, "boot_rom_version"));
        // The machine name stands in for the board name.
        return Component("motherboard-0", "motherboard", "Logic board",
            Text(hw, "machine_name") ?? "Mac", "Apple", "healthy", details, now);
    }

    private static IEnumerable<HardwareComponentDto> Memory(
        JsonElement root, JsonElement? hardware, DateTimeOffset now)
    {
        var memory = First(root, "SPMemoryDataType");
        // The total is read from the first memory entry, falling back to the hardware section's
        // physical_memory; with neither, no memory component is produced.
        var total = Text(memory, "SPMemoryDataType") ?? Text(hardware, "physical_memory");
        if (total is null) yield break;
        // Only capacity and type are reported; the part number is left out.
        var details = new Dictionary<string, string> { ["capacity"] = total };
        AddIf(details, "type", Text(memory, "dimm_type"));
        // Trim drops the trailing space when dimm_type is missing, so "16 GB " becomes "16 GB".
        yield return Component("ram-0", "ram", "Memory",
            $"{total} {Text(memory, "dimm_type")}".Trim(), Text(memory, "dimm_manufacturer") ?? "Apple",
            "healthy", details, now);
    }

    private static IEnumerable<HardwareComponentDto> Graphics(JsonElement root, DateTimeOffset now)
    {
        var index = 0;
        foreach (var gpu in Items(root, "SPDisplaysDataType"))
        {
            // Apple Silicon exposes the integrated GPU as a display
            // controller; the cores figure is for the chip when present.
            var details = new Dictionary<string, string>();
            AddIf(details, "cores", Text(gpu, "sppci_cores"));
            var name = Text(gpu, "sppci_model") ?? Text(gpu, "_name") ?? "Graphics";
            // The index runs across all display entries, giving gpu-0, gpu-1 and so on in document
            // order.
            yield return Component($"gpu-{index++}", "gpu", "Graphics", name, "Apple",
                "healthy", details, now);
        }
    }

    private static IEnumerable<HardwareComponentDto> Storage(JsonElement root, DateTimeOffset now)
    {
        var index = 0;
        // Drives are nested under each controller's _items array; a controller without that array
        // contributes nothing, and the storage index keeps counting across controllers.
        foreach (var controller in Items(root, "SPNVMeDataType"))
        foreach (var drive in controller.TryGetProperty("_items", out var devices)
                                && devices.ValueKind == JsonValueKind.Array
            ? devices.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            // "Verified" is the only value that means healthy; "Failing"
            // is the verdict and everything else is an absence of data.
            var smart = Text(drive, "smart_status");
            var status = smart switch { "Verified" => "healthy",
                "Failing" => "critical", _ => "unknown" };
            var details = new Dictionary<string, string>();
            AddIf(details, "capacity", Text(drive, "size"));
            AddIf(details, "smartStatus", smart);
            var model = Text(drive, "device_model") ?? Text(drive, "_name") ?? "SSD";
            // Only a model name starting with "APPLE", in any case, gets "Apple" as manufacturer;
            // any other model gets an empty string.
            yield return Component($"storage-{index++}", "storage", "Storage", model,
                model.StartsWith("APPLE", StringComparison.OrdinalIgnoreCase) ? "Apple" : "",
                status, details, now,
                status == "critical" ? ["SMART reports the drive is failing"] : null,
                requiresReplacement: status == "critical");
        }
    }

    private static IEnumerable<HardwareComponentDto> Battery(JsonElement root, DateTimeOffset now)
    {
        foreach (var power in Items(root, "SPPowerDataType"))
        {
            // Power entries without a battery-health block, such as AC charger information, are
            // skipped.
            if (!power.TryGetProperty("sppower_battery_health_info", out var health)) continue;
            var condition = Text(health, "sppower_battery_health");
            // Poor and Service Recommended both call for servicing.
            var status = condition switch
            {
                "Good" => "healthy",
                "Fair" => "warning",
                "Poor" or "Service Recommended" => "critical",
                _ => "unknown",
            };
            var details = new Dictionary<string, string>();
            AddIf(details, "condition", condition);
            AddIf(details, "maximumCapacity",
                Text(health, "sppower_battery_health_maximum_capacity"));
            // Read with ToString rather than Text, so a numeric cycle count is kept even though
            // Text accepts only strings.
            if (health.TryGetProperty("sppower_battery_cycle_count", out var cycles))
                details["cycleCount"] = cycles.ToString();
            yield return Component("battery-0", "battery", "Battery", "Internal battery", "Apple",
                status, details, now,
                status == "critical" ? ["macOS recommends servicing the battery"] : null,
                status == "critical");
        }
    }

    /// <summary>
    /// Centralizes construction: missing flags become an empty list, and the four fields this
    /// source never fills are passed as null.
    /// </summary>
    private static HardwareComponentDto Component(
        string id, string category, string name, string model, string manufacturer,
        string status, IReadOnlyDictionary<string, string> details, DateTimeOffset now,
        IReadOnlyList<string>? flags = null, bool requiresReplacement = false) => new(
            id, category, name, model, manufacturer, status, details,
            flags ?? [], null, null, null, null, requiresReplacement, now);

    // system_profiler returns each data type as an array under its own key.
    private static IEnumerable<JsonElement> Items(JsonElement root, string dataType) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(dataType, out var array)
        && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Casting to the nullable type makes an empty section yield null instead of a default
    /// JsonElement.
    /// </summary>
    private static JsonElement? First(JsonElement root, string dataType) =>
        Items(root, dataType).Select(e => (JsonElement?)e).FirstOrDefault();

    /// <summary>
    /// Returns null for a missing element, a non-object element, an absent property or any value
    /// that is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement? element, string property) =>
        element is { ValueKind: JsonValueKind.Object } e
        && e.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Blank values are skipped so they never show up as empty details; an existing key is
    /// overwritten.
    /// </summary>
    private static void AddIf(Dictionary<string, string> details, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) details[key] = value;
    }

    // 30s guards against a hung probe.
    private static string? RunSystemProfiler()
    {
        try
        {
            // system_profiler accepts several data types in one call and
            // answers with them all, which is far cheaper than five runs.
            using var process = Process.Start(new ProcessStartInfo(
                "/usr/sbin/system_profiler", ["-json", ..DataTypes])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            // Process.Start can return null when no new process is started, and that is treated
            // like a failed probe.
            if (process is null) return null;
            // Both outputs are drained asynchronously before waiting, so a full pipe cannot stall the
            // child while the wait runs.
            var reading = process.StandardOutput.ReadToEndAsync();
            // Standard error is read only so its pipe keeps draining; its text is discarded.
            _ = process.StandardError.ReadToEndAsync();
            // On timeout the child is killed and null is returned, which Build treats as no data.
            if (!process.WaitForExit(TimeSpan.FromSeconds(30))) { process.Kill(); return null; }
            return reading.GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // Only launch and I/O failures are caught, such as the executable being absent; they
            // yield null so the profile degrades to empty sections.
            return null;
        }
    }
}
