namespace MelteNo.Core.Services;

/// <summary>
/// The network half of <see cref="ThreatClassifier"/>. Where that classifies files, programs and background work,
/// this classifies connections: where a program is going, behind a reason a person can use rather than a score.
///
/// Deliberately restrained, for exactly the reason <see cref="ThreatClassifier"/> is. This raises the attention on a
/// connection that is unusual, it does not call it malicious. <see cref="TrafficRisk.Safe"/> is returned, and the list
/// stays quiet, for everything else, which in practice means everything ordinary.
///
/// It is also deliberately not built on <see cref="GeoResult.HighRisk"/>. That flag means somewhere reaching there is
/// unusual for a small office, but it is far too broad a net for this job: update servers and a browser's own
/// background refresh all correctly reach such places, and flagging those would cry wolf about what is, in practice,
/// completely ordinary. The risk here comes from the program and the port instead.
/// </summary>
public static class SuspiciousTrafficClassifier
{
    /// <summary>
    /// Programs that exist to run other programs or scripts. A person is rarely doing anything ordinary when one of
    /// these reaches the internet.
    /// </summary>
    private static readonly HashSet<string> LivingOffTheLandBinaries = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell", "powershell_ise", "pwsh", "cmd", "wscript", "cscript", "mshta", "rundll32", "regsvr32", "certutil", "bitsadmin", "msiexec",
    };

    /// <summary>Where a program is not meant to be running from at all.</summary>
    private static readonly string[] ScratchPathFragments = ["\\temp\\", "\\tmp\\", "\\appdata\\local\\temp\\", "\\downloads\\", "\\users\\public\\", "\\programdata\\"];

    /// <summary>Named for a person, not a port number a person has to know. Nothing named here is wrong by itself.</summary>
    private static readonly IReadOnlyDictionary<int, string> RiskyRemotePorts = new Dictionary<int, string>
    {
        [23] = "Telnet",
        [135] = "Windows RPC",
        [139] = "NetBIOS",
        [445] = "SMB file sharing",
        [1433] = "SQL Server",
        [3389] = "Remote Desktop",
        [4444] = "a common remote-access-trojan port",
        [5985] = "Windows Remote Management",
        [5986] = "Windows Remote Management",
        [6667] = "IRC",
    };

    /// <summary>The same idea, for something opening a port and listening on every network interface at once.</summary>
    private static readonly IReadOnlyDictionary<int, string> SensitiveListenPorts = new Dictionary<int, string>
    {
        [22] = "SSH",
        [23] = "Telnet",
        [135] = "Windows RPC",
        [139] = "NetBIOS",
        [445] = "SMB file sharing",
        [3389] = "Remote Desktop",
        [5985] = "Windows Remote Management",
        [5986] = "Windows Remote Management",
    };

    /// <summary>
    /// Rules are tried in order and the first match wins, so a "suspicious" finding always hides
    /// any "review" one for the same connection, and a row matching nothing is Safe.
    /// </summary>
    public static TrafficRisk Classify(ConnectionFacts facts)
    {
        // Ordinal comparison: only the exact lowercase "internet" enables the first three rules.
        var toInternet = string.Equals(facts.Scope, "internet", StringComparison.Ordinal);

        if (toInternet)
        {
            var scratchFolder = ScratchFolder(facts.ImagePath);
            // A scratch-folder location outranks the built-in-tool check, so such a row names the
            // folder, not the tool.
            if (scratchFolder is not null)
            {
                return new TrafficRisk("suspicious", $"{facts.ProcessName} is running from {scratchFolder} and connecting to the internet{Where(facts.Geo)}.");
            }

            // Matched on the process name alone, ignoring case, so it still applies when ImagePath
            // is empty.
            if (LivingOffTheLandBinaries.Contains(facts.ProcessName))
            {
                return new TrafficRisk("suspicious", $"{facts.ProcessName} is a built-in Windows tool making an internet connection{Where(facts.Geo)}, which is unusual.");
            }
        }

        if (toInternet && RiskyRemotePorts.TryGetValue(facts.RemotePort, out var remoteName))
        {
            return new TrafficRisk("review", $"Connecting out on port {facts.RemotePort} ({remoteName}){Where(facts.Geo)}, unusual to reach over the internet.");
        }

        // Unlike the rules above, this applies to every scope, and Status must match "LISTENING"
        // exactly, capitals included.
        if (string.Equals(facts.Status, "LISTENING", StringComparison.Ordinal)
            && facts.ListeningOnAllInterfaces
            && SensitiveListenPorts.TryGetValue(facts.LocalPort, out var listenName))
        {
            return new TrafficRisk("review", $"Listening for {listenName} connections on every network interface.");
        }

        return TrafficRisk.Safe;
    }

    private static string? ScratchFolder(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        foreach (var fragment in ScratchPathFragments)
        {
            // Fragments need a backslash on both sides, so "C:\Temp\a.exe" matches but a file
            // named temp.exe does not; the first fragment in array order wins.
            if (imagePath.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return fragment.Trim('\\') switch
                {
                    "temp" or "tmp" or "appdata\\local\\temp" => "the Temp folder",
                    "downloads" => "the Downloads folder",
                    "users\\public" => "the Public folder",
                    "programdata" => "the ProgramData folder",
                    _ => "a temporary folder",
                };
            }
        }

        return null;
    }

    /// <summary>
    /// With both parts set this gives " (to Country, Org)"; one missing drops it and its comma;
    /// neither gives an empty string, so the sentence still reads on.
    /// </summary>
    private static string Where(GeoResult geo) => (geo.Country, geo.AsnOrganization) switch
    {
        (null, null) => string.Empty,
        (not null, not null) => $" (to {geo.Country}, {geo.AsnOrganization})",
        (null, _) => $" (to {geo.AsnOrganization})",
        _ => $" (to {geo.Country})",
    };
}
