/*
 * Reads memory health through WMI, taking error details from Win32_MemoryArray and
 * error-correction types from Win32_PhysicalMemoryArray. Each query has its own try block, so if
 * one fails, whatever the other found is still returned. The caught messages are joined into the
 * result's Error. Property values are parsed leniently and become null when absent or unparsable.
 */
using System.Management;

namespace MelteNo.Core.Services;

public sealed record MemoryHealthReadResult(
    IReadOnlyList<MemoryErrorRecord> Errors,
    IReadOnlyList<ushort> ErrorCorrectionTypes,
    string? Error = null);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsMemoryHealthReader : IMemoryHealthReader
{
    public MemoryHealthReadResult ReadMemoryHealth()
    {
        var errors = new List<MemoryErrorRecord>();
        var errorCorrectionTypes = new List<ushort>();
        var failures = new List<string>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ErrorInfo, CorrectableError, ErrorTime FROM Win32_MemoryArray");
            foreach (ManagementBaseObject instance in searcher.Get())
            {
                errors.Add(new MemoryErrorRecord(
                    ToUInt16(instance["ErrorInfo"]),
                    ToBoolean(instance["CorrectableError"]),
                    ToDateTimeOffset(instance["ErrorTime"])));
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            failures.Add(ex.Message);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT MemoryErrorCorrection FROM Win32_PhysicalMemoryArray");
            foreach (ManagementBaseObject instance in searcher.Get())
            {
                ushort? errorCorrectionType = ToUInt16(instance["MemoryErrorCorrection"]);
                // Arrays whose value is missing or unparsable are skipped rather than stored as
                // null.
                if (errorCorrectionType is { } value)
                {
                    errorCorrectionTypes.Add(value);
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            failures.Add(ex.Message);
        }

        return new MemoryHealthReadResult(
            errors,
            errorCorrectionTypes,
            failures.Count == 0 ? null : string.Join(" ", failures));
    }

    /// <summary>
    /// Parses the value's text form, so either a ushort or a numeric string works, and null or
    /// unparsable input yields null.
    /// </summary>
    private static ushort? ToUInt16(object? value) =>
        value is not null && ushort.TryParse(value.ToString(), out var result) ? result : null;

    private static bool? ToBoolean(object? value) =>
        value is not null && bool.TryParse(value.ToString(), out var result) ? result : null;

    private static DateTimeOffset? ToDateTimeOffset(object? value)
    {
        var raw = value?.ToString();
        // A missing or blank timestamp becomes null before any conversion is tried.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            // The CIM datetime string is converted to a DateTime and then normalized to UTC. A
            // malformed or out-of-range string yields null through the catches below.
            return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(raw)).ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
