namespace MelteNo.Core.Services;

/// <summary>
/// A report-ready read of one disk. A failed or failure-predicting device status, an unhealthy
/// Storage provider verdict, remaining life at or below the critical level, or custom local-test
/// device failures are critical; any other device status or provider warning, remaining life at or
/// below the warning level, or custom local-test health warnings are a warning.
/// </summary>
public static class StorageHealthEvaluator
{
    public static StorageHealthAssessment Evaluate(StorageHealthInput input, StorageHealthOptions options)
    {
        List<string> flags = [];
        var status = "healthy";

        // As for network adapters, each check may only raise the status: "critical" is assigned
        // outright and "warning" only replaces "healthy".
        AddDeviceStatus(input.DeviceStatus, flags, ref status);
        AddProviderHealth(input.ProviderHealthStatus, flags, ref status);

        if (input.RemainingLifePercent is { } remaining)
        {
            if (remaining <= options.CriticalRemainingLifePercent)
            {
                status = "critical";
                flags.Add($"This drive reports {remaining:0}% of its rated life remaining; back up now and replace it.");
            }
            else if (remaining <= options.WarningRemainingLifePercent)
            {
                Warn(ref status);
                flags.Add($"This drive reports {remaining:0}% of its rated life remaining; plan its replacement.");
            }
        }

        if (input.CustomDeviceFailureCount > 0)
        {
            status = "critical";
            flags.Add($"Local test source recorded {input.CustomDeviceFailureCount} storage device failure event{Plural(input.CustomDeviceFailureCount)}.");
        }

        if (input.CustomHealthWarningCount > 0)
        {
            Warn(ref status);
            flags.Add($"Local test source recorded {input.CustomHealthWarningCount} storage health warning event{Plural(input.CustomHealthWarningCount)}.");
        }

        return new StorageHealthAssessment(status, flags);
    }

    /// <summary>
    /// Win32_DiskDrive's status: blank or "OK" adds nothing; "Pred Fail" (SMART predicts failure)
    /// and "Error" are critical; any other text, such as "Degraded", is a warning.
    /// </summary>
    private static void AddDeviceStatus(string? value, List<string> flags, ref string status)
    {
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.Equals(value.Trim(), "Pred Fail", StringComparison.OrdinalIgnoreCase))
        {
            status = "critical";
            flags.Add("The drive's own self-monitoring predicts that it will fail; back up now and replace it.");
            return;
        }

        if (string.Equals(value.Trim(), "Error", StringComparison.OrdinalIgnoreCase))
        {
            status = "critical";
            flags.Add("Windows reports this drive's status as 'Error'.");
            return;
        }

        Warn(ref status);
        flags.Add($"Windows reports this drive's status as '{value.Trim()}'.");
    }

    /// <summary>
    /// The Storage provider's verdict as HardwareSensorService names it: "Unhealthy" is critical,
    /// "Warning" a warning; "Healthy", "Unknown" and blank add nothing, since unknown is no finding.
    /// </summary>
    private static void AddProviderHealth(string? value, List<string> flags, ref string status)
    {
        if (string.Equals(value?.Trim(), "Unhealthy", StringComparison.OrdinalIgnoreCase))
        {
            status = "critical";
            flags.Add("Windows Storage reports this drive as unhealthy.");
        }
        else if (string.Equals(value?.Trim(), "Warning", StringComparison.OrdinalIgnoreCase))
        {
            Warn(ref status);
            flags.Add("Windows Storage reports a health warning for this drive.");
        }
    }

    private static void Warn(ref string status)
    {
        if (status == "healthy")
        {
            status = "warning";
        }
    }

    private static string Plural(int count) => count == 1 ? string.Empty : "s";
}

/// <summary>
/// Matches a Win32_DiskDrive serial against the Storage provider's. The two report the same
/// serial differently: padded with spaces, with or without NVMe's '_' separators and trailing
/// '.', and in either letter case; only the letters and digits are compared.
/// </summary>
public static class StorageDiskIdentity
{
    public static bool SerialNumbersMatch(string? inventorySerial, string providerSerial)
    {
        var inventory = Normalize(inventorySerial);
        // A blank serial identifies nothing, so two blank serials are no match.
        return inventory.Length > 0 && inventory == Normalize(providerSerial);
    }

    private static string Normalize(string? serial) =>
        string.Concat((serial ?? string.Empty).Where(char.IsLetterOrDigit)).ToUpperInvariant();
}
