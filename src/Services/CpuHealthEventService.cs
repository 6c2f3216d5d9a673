/*
 * Builds a CPU health assessment from Windows event log entries inside a lookback window.
 * GetAssessment reads the WHEA logger and processor power providers, plus optional entries from
 * the custom service; a synthetic WHEA result stands in for all three. Matching entries are
 * counted, each nonzero count adds a sentence and can raise severity, and the first read error
 * message is passed through.
 */
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class CpuHealthEventService
{
	private const string WheaProvider = "Microsoft-Windows-WHEA-Logger";
	private const string ProcessorPowerProvider = "Microsoft-Windows-Kernel-Processor-Power";

	private readonly IWindowsEventLogReader _eventLog;
	private readonly CustomDeceptionEventService? _custom;

	public CpuHealthEventService(IWindowsEventLogReader eventLog, CustomDeceptionEventService? custom = null)
	{
		_eventLog = eventLog;
		_custom = custom;
	}

	public CpuHealthAssessment GetAssessment(TimeSpan lookback)
	{
		var since = DateTimeOffset.UtcNow - lookback;
		var wheaResult = _eventLog.ReadProviderEvents(WheaProvider, since);
		// Reusing a synthetic WHEA result makes throttleCount zero, so only the custom count can
		// report throttling.
		var powerThrottlingResult = wheaResult.IsSynthetic
			? wheaResult
			: _eventLog.ReadProviderEvents(ProcessorPowerProvider, since);
		// With synthetic input the WHEA events themselves are counted as the test source.
		var customEvents = wheaResult.IsSynthetic
			? wheaResult.Events
			: _custom?.Read(since) ?? Array.Empty<WindowsEventLogEntry>();
		var wheaEvents = wheaResult.Events;
		// ID 18 counts as fatal and ID 19 below as corrected, only when the error source parses as
		// 0 or 1.
		var fatalCount = wheaEvents.Count(e =>
			e.Id == 18 &&
			IsProcessorWheaSource(e.ErrorSource));
		var correctedCount = wheaEvents.Count(e =>
			e.Id == 19 &&
			IsProcessorWheaSource(e.ErrorSource));
		var throttleCount = powerThrottlingResult.IsSynthetic
			? 0
			: powerThrottlingResult.Events.Count(e =>
				e.Id == 37 &&
				HasClassicEventLogKeyword(e.Keywords));
		var syntheticCount = customEvents.Count(e =>
			e.Id == 37);
		var findings = new List<string>();
		var severity = "healthy";
		// Severity only rises: fatal sets critical, and later findings set warning only while
		// still healthy.
		if (fatalCount > 0)
		{
			severity = "critical";
			findings.Add($"{wheaResult.SourceLabel} recorded {fatalCount} fatal processor hardware error{Plural(fatalCount)} in the last {FormatDays(lookback)}");
		}
		if (correctedCount > 0)
		{
			if (severity == "healthy") severity = "warning";
			findings.Add($"{wheaResult.SourceLabel} recorded {correctedCount} corrected processor hardware error{Plural(correctedCount)} in the last {FormatDays(lookback)}");
		}
		if (throttleCount > 0)
		{
			if (severity == "healthy") severity = "warning";
			findings.Add($"Windows reported processor firmware throttling {throttleCount} time{Plural(throttleCount)} in the last {FormatDays(lookback)}");
		}
		if (syntheticCount > 0)
		{
			if (severity == "healthy") severity = "warning";
			findings.Add($"Local test source recorded processor firmware throttling {syntheticCount} time{Plural(syntheticCount)} in the last {FormatDays(lookback)}");
		}

		// The first non-null message wins; with a synthetic WHEA result the same result is checked
		// twice.
		var readWarning = new[] { wheaResult, powerThrottlingResult }
			.Select(result => result.GetErrorMessage("Windows System event history could not be fully read; processor health may be incomplete."))
			.FirstOrDefault(message => message is not null);

		// The throttle total merges Windows and test-source counts, and the read counts as
		// complete only when no message was found.
		return new CpuHealthAssessment(
			severity,
			findings,
			fatalCount,
			correctedCount,
			throttleCount + syntheticCount,
			syntheticCount,
			readWarning is null,
			readWarning);
	}

	/// <summary>
	/// Classic event log keyword bit (0x8000_0000_0000_0000).
	/// </summary>
	private static bool HasClassicEventLogKeyword(long? keywords)
	{
		// long.MinValue has only the top bit set, so this tests that bit; a null mask is false.
		return keywords is { } mask && (mask & long.MinValue) != 0;
	}

	private static bool IsProcessorWheaSource(string? value)
	{
		return int.TryParse(value, out var source) && source is 0 or 1;
	}

	private static string FormatDays(TimeSpan lookback)
	{
		// Days are rounded with a floor of 1: 12 hours gives 0.5, rounds to 0 and shows "1 day";
		// 36 hours gives 1.5 and shows "2 days".
		return $"{Math.Max(1, (int)Math.Round(lookback.TotalDays))} day{(lookback.TotalDays >= 1.5 ? "s" : string.Empty)}";
	}

	private static string Plural(int count)
	{
		return count == 1 ? string.Empty : "s";
	}
}
