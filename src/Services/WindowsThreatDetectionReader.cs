using System.Management;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Reads Defender threat-detection history for the <c>threat_events</c>
/// collector section.
///
/// <para>Strictly read-only: <c>ManagementObjectSearcher</c> queries only -
/// never <c>InvokeMethod</c>, so the host is never asked to start, change,
/// or clear a scan.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsThreatDetectionReader
{
    /// <summary>Reads the detection list on the thread pool.</summary>
    public static Task<RawThreatReport> ReadAsync(CancellationToken cancellationToken)
        => Task.Run(Read, cancellationToken);

    /// <summary>
    /// Only the detection query decides availability; a failure reading the threat catalog still
    /// yields DefenderAvailable true with an empty catalog.
    /// </summary>
    private static RawThreatReport Read()
    {
        List<RawThreatDetection> detections;
        try
        {
            detections = ReadDetections();
        }
        catch (Exception exception)
        {
            // Defender WMI provider unavailable. Deliberately NOT inferred as
            // tampering - the provider also vanishes when Defender has been
            // replaced by a third-party AV.
            return new RawThreatReport(
                DefenderAvailable: false,
                Detections: Array.Empty<RawThreatDetection>(),
                Threats: Array.Empty<RawThreat>(),
                Error: exception.Message);
        }

        // The catalog is a bonus: a threat may have rotated out of it while
        // its detection row survives, so consumers join by id and tolerate
        // a missing catalog entry.
        var threats = TryReadThreats();

        return new RawThreatReport(
            DefenderAvailable: true,
            Detections: detections,
            Threats: threats,
            Error: null);
    }

    /// <summary>
    /// Each call opens its own connection, so the detection and catalog queries do not share a
    /// scope.
    /// </summary>
    internal static ManagementObjectSearcher DefenderSearcher(string query)
    {
        var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
        scope.Connect();
        return new ManagementObjectSearcher(scope, new ObjectQuery(query));
    }

    private static List<RawThreatDetection> ReadDetections()
    {
        using var searcher = DefenderSearcher(
            "SELECT ThreatID, InitialDetectionTime, ThreatStatusID FROM MSFT_MpThreatDetection");

        var detections = new List<RawThreatDetection>();
        foreach (ManagementBaseObject item in searcher.Get())
        {
            using (item)
            {
                // A missing ThreatID becomes 0, which consumers joining against the catalog must
                // not treat as a real id.
                detections.Add(new RawThreatDetection(
                    ThreatId: ToUInt64(item["ThreatID"]),
                    DetectedAt: ToDateTime(item["InitialDetectionTime"]),
                    StatusId: ToNullableInt(item["ThreatStatusID"])));
            }
        }
        return detections;
    }

    private static List<RawThreat> TryReadThreats()
    {
        try
        {
            using var searcher = DefenderSearcher(
                "SELECT ThreatID, ThreatName, SeverityID, IsActive FROM MSFT_MpThreat");

            var threats = new List<RawThreat>();
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    threats.Add(new RawThreat(
                        ThreatId: ToUInt64(item["ThreatID"]),
                        ThreatName: item["ThreatName"]?.ToString(),
                        SeverityId: ToNullableInt(item["SeverityID"]),
                        IsActive: item["IsActive"] as bool?));
                }
            }
            return threats;
        }
        catch
        {
            return new List<RawThreat>();
        }
    }

    /// <summary>
    /// Null maps to 0 instead of throwing; a non-numeric value still makes Convert throw, which
    /// here aborts the whole detection list.
    /// </summary>
    private static ulong ToUInt64(object? value)
        => value is null ? 0UL : Convert.ToUInt64(value);

    /// <summary>
    /// A null stays null; a value outside the Int32 range makes Convert throw an OverflowException.
    /// </summary>
    private static int? ToNullableInt(object? value)
        => value is null ? null : Convert.ToInt32(value);

    internal static DateTimeOffset? ToDateTime(object? value)
    {
        var raw = value?.ToString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // An unparseable WMI datetime yields null instead of failing the row, so one malformed
        // timestamp never drops the detection.
        try
        {
            return ManagementDateTimeConverter.ToDateTime(raw);
        }
        catch
        {
            return null;
        }
    }
}
