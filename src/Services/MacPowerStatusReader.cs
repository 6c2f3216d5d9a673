using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Reads mains versus battery from <c>pmset -g batt</c>.
/// </summary>
/// <remarks>
/// Only the source line carries "Now drawing from", and the internal battery's line carries its
/// percentage: "-InternalBattery-0 (id=...)	99%; charged; 0:00 remaining present: true". A machine
/// with no internal battery is treated as running on mains.
/// </remarks>
public sealed partial class MacPowerStatusReader : IPowerStatusReader
{
    public PowerSourceDto Read() => Parse(Run());

    /// <summary>Exposed for the unit tests; <see cref="Read"/> is this over <c>pmset</c>'s stdout.</summary>
    public static PowerSourceDto Parse(string? output)
    {
        // Null output means pmset could not be run, so nothing is determined.
        if (output is null)
        {
            return new PowerSourceDto(false, false, null, null);
        }

        var percent = PercentPattern().Match(output);
        var hasInternalBattery = output.Contains("InternalBattery", StringComparison.Ordinal);

        // Battery Power is checked first. Output naming neither source leaves the state unknown.
        bool? onBattery = output.Contains("'Battery Power'", StringComparison.Ordinal) ? true
            : output.Contains("'AC Power'", StringComparison.Ordinal) ? (bool?)false
            : null;

        // Without an internal battery the machine is reported as not on battery and has no
        // percentage.
        return new PowerSourceDto(
            Available: true,
            HasBattery: hasInternalBattery,
            OnBattery: hasInternalBattery ? onBattery : false,
            BatteryPercent: hasInternalBattery && percent.Success ? int.Parse(percent.Groups[1].Value) : null);
    }

    /// <summary>
    /// The tab before the percentage anchors the match to the battery line, as in the example in
    /// the remarks.
    /// </summary>
    [GeneratedRegex("\\t(\\d{1,3})%;")]
    private static partial Regex PercentPattern();

    private static string? Run()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("/usr/bin/pmset", "-g batt")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });

            if (process is null)
            {
                return null;
            }

            // Stdout is read asynchronously before the wait starts, so a full pipe cannot block
            // pmset while it waits to exit.
            var output = process.StandardOutput.ReadToEndAsync();

            // A hung pmset is abandoned here rather than stalling the caller.
            return process.WaitForExit(TimeSpan.FromSeconds(5)) ? output.Result : null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // If pmset is missing or cannot be started, the result is the same as for null output.
            return null;
        }
    }
}
