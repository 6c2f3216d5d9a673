using System.Globalization;

namespace MelteNo.Core.Services;

/// <summary>
/// Windows stop codes: reading the one a WER bug-check report (event 1001) writes, and the short
/// name Microsoft's bug-check reference gives the common ones.
/// </summary>
public static class BugCheckCodes
{
    private static readonly Dictionary<uint, string> Names = new()
    {
        [0x0A] = "IRQL_NOT_LESS_OR_EQUAL",
        [0x19] = "BAD_POOL_HEADER",
        [0x1A] = "MEMORY_MANAGEMENT",
        [0x1E] = "KMODE_EXCEPTION_NOT_HANDLED",
        [0x24] = "NTFS_FILE_SYSTEM",
        [0x3B] = "SYSTEM_SERVICE_EXCEPTION",
        [0x50] = "PAGE_FAULT_IN_NONPAGED_AREA",
        [0x7A] = "KERNEL_DATA_INPAGE_ERROR",
        [0x7B] = "INACCESSIBLE_BOOT_DEVICE",
        [0x7E] = "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
        [0x7F] = "UNEXPECTED_KERNEL_MODE_TRAP",
        [0x8E] = "KERNEL_MODE_EXCEPTION_NOT_HANDLED",
        [0x9F] = "DRIVER_POWER_STATE_FAILURE",
        [0xA0] = "INTERNAL_POWER_ERROR",
        [0xA5] = "ACPI_BIOS_ERROR",
        [0xC2] = "BAD_POOL_CALLER",
        [0xC4] = "DRIVER_VERIFIER_DETECTED_VIOLATION",
        [0xC5] = "DRIVER_CORRUPTED_EXPOOL",
        [0xD1] = "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
        [0xE2] = "MANUALLY_INITIATED_CRASH",
        [0xEA] = "THREAD_STUCK_IN_DEVICE_DRIVER",
        [0xEF] = "CRITICAL_PROCESS_DIED",
        [0xF4] = "CRITICAL_OBJECT_TERMINATION",
        [0xFC] = "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY",
        [0x101] = "CLOCK_WATCHDOG_TIMEOUT",
        [0x109] = "CRITICAL_STRUCTURE_CORRUPTION",
        [0x10D] = "WDF_VIOLATION",
        [0x116] = "VIDEO_TDR_FAILURE",
        [0x117] = "VIDEO_TDR_TIMEOUT_DETECTED",
        [0x119] = "VIDEO_SCHEDULER_INTERNAL_ERROR",
        [0x124] = "WHEA_UNCORRECTABLE_ERROR",
        [0x12B] = "FAULTY_HARDWARE_CORRUPTED_PAGE",
        [0x133] = "DPC_WATCHDOG_VIOLATION",
        [0x139] = "KERNEL_SECURITY_CHECK_FAILURE",
        [0x13A] = "KERNEL_MODE_HEAP_CORRUPTION",
        [0x14F] = "PDC_WATCHDOG_TIMEOUT",
        [0x154] = "UNEXPECTED_STORE_EXCEPTION",
        [0x1C8] = "MANUALLY_INITIATED_POWER_BUTTON_HOLD",
        [0xC000021A] = "STATUS_SYSTEM_PROCESS_TERMINATED",
    };

    /// <summary>
    /// The stop code at the start of a WER report's param1, such as
    /// "0x0000009f (0x0000000000000003, ...)". False for text that does not open with a hex code,
    /// and for zero, which names no stop.
    /// </summary>
    public static bool TryParseReported(string text, out uint code)
    {
        code = 0;
        var token = (text ?? string.Empty).Trim();
        var end = token.IndexOfAny([' ', '(', ',']);
        if (end >= 0)
        {
            token = token[..end];
        }

        return token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(token.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)
            && code != 0;
    }

    /// <summary>
    /// The well-known name, or null. Codes with the 0x10000000 bit are the same stop reported with
    /// Windows' "_M" variant, so 0x1000007E names as SYSTEM_THREAD_EXCEPTION_NOT_HANDLED_M.
    /// </summary>
    public static string? NameOf(uint code)
    {
        if (Names.TryGetValue(code, out var name))
        {
            return name;
        }

        return (code & 0xF0000000) == 0x10000000 && Names.TryGetValue(code & 0x0FFFFFFF, out var plain)
            ? plain + "_M"
            : null;
    }
}
