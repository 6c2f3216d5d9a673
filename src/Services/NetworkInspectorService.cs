/*
 * Takes a snapshot of the machine's TCP and UDP sockets and turns each one into a
 * NetworkConnectionDto with a risk level and reason. On Windows it reads the IP Helper extended
 * tables for IPv4 and IPv6, on macOS it converts MacConnectionTable rows, and on any other
 * platform the list is empty. One process name map, one start-time map and one per-PID image path
 * cache are built per snapshot and shared by row building, classification and annotation. Reverse
 * DNS names are attached only to internet-scope peers, and Annotate then adds catalog identity and
 * hosted service names once per PID.
 */
using MelteNo.Core.Models;
using System.Runtime.InteropServices;

namespace MelteNo.Core.Services;

public sealed class NetworkInspectorService
{
    /// <summary>
    /// These are the Windows address family numbers passed as ipVersion; the UDP row Ids embed
    /// them, e.g. "udp-23-0" for the first IPv6 UDP row.
    /// </summary>
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    /// <summary>
    /// This is the status that makes the table loops reallocate and call again with the size the
    /// API just reported.
    /// </summary>
    private const uint ErrorInsufficientBuffer = 122;

    private readonly DnsClientCacheService _dnsCache;
    private readonly IGeoIpLookup _geo;
    private readonly ISystemProcessList _processList;
    private readonly ProcessCatalog _catalog;
    private readonly IServiceHostMap _services;

    public NetworkInspectorService(DnsClientCacheService dnsCache, IGeoIpLookup geo,
        ISystemProcessList? processList = null, ProcessCatalog? catalog = null, IServiceHostMap? services = null)
    {
        // Each optional dependency falls back to a platform default; only Windows gets a real
        // service host map, and other platforms get EmptyServiceHostMap.Instance.
        _processList = processList ?? SystemProcessLists.ForThisPlatform();
        _catalog = catalog ?? ProcessCatalog.Default;
        _services = services ?? (OperatingSystem.IsWindows() ? new WindowsServiceHostMap() : EmptyServiceHostMap.Instance);
        _dnsCache = dnsCache;
        _geo = geo;
    }

    public async Task<IReadOnlyList<NetworkConnectionDto>> GetConnectionsAsync(CancellationToken cancellationToken)
    {
        // The reverse map is awaited before the synchronous snapshot starts; BuildTcpRow looks it
        // up by the printed remote address string.
        var remoteNames = await _dnsCache.GetReverseMapAsync(cancellationToken).ConfigureAwait(false);
        return GetConnections(remoteNames);
    }

    /// <summary>
    /// With the empty name map, every RemoteHost in the result is null.
    /// </summary>
    public IReadOnlyList<NetworkConnectionDto> GetConnections()
        => GetConnections(NoNames);

    /// <summary>
    /// One shared empty dictionary; it is only read.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoNames = new Dictionary<string, string>();

    public IReadOnlyList<NetworkConnectionDto> GetConnections(IReadOnlyDictionary<string, string> remoteNames)
    {
        // The process list is read before any socket table, so a PID that is not in it gets the
        // fallback name, such as "PID 4120".
        var (names, startTimes) = BuildProcessNameMap();
        var rows = new List<NetworkConnectionDto>();
        // Cache resolved image paths per PID for the duration of this snapshot.
        var pathCache = new Dictionary<int, string?>();
        // The table readers are lazy iterators, so the native calls and row parsing actually run
        // inside AddRange, within this try.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                rows.AddRange(GetTcpConnections(AF_INET, names, remoteNames, pathCache));
                rows.AddRange(GetTcpConnections(AF_INET6, names, remoteNames, pathCache));
                rows.AddRange(GetUdpConnections(AF_INET, names, pathCache));
                rows.AddRange(GetUdpConnections(AF_INET6, names, pathCache));
            }
            else if (OperatingSystem.IsMacOS())
            {
                rows.AddRange(GetMacConnections(MacConnectionTable.Read(), names, remoteNames, pathCache));
            }
        }
        catch
        {
            // No connection data is less harmful than one malformed OS row.
        }

        // Annotate runs even after a caught failure, over whatever rows the list holds.
        return Annotate(rows, startTimes, pathCache);
    }

    /// <summary>
    /// Attaches the program's catalog identity to each connection, and what it runs as.
    /// </summary>
    private List<NetworkConnectionDto> Annotate(
        List<NetworkConnectionDto> rows,
        IReadOnlyDictionary<int, DateTimeOffset?> startTimes,
        Dictionary<int, string?> pathCache)
    {
        // Several connections usually belong to one process; resolve each only once.
        var byPid = new Dictionary<int, (CatalogMatch? Match, IReadOnlyList<string>? Services)>();

        // Rows are replaced in place by index, so the list keeps the order in which the tables
        // were read.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];

            if (!byPid.TryGetValue(row.Pid, out var known))
            {
                CatalogMatch? match = null;
                // Only a process whose name the catalog knows pays for an image path and signature
                // read; every other process keeps a null match.
                if (_catalog.Find(row.Process) is not null)
                {
                    var path = ResolveImagePath(row.Pid, pathCache);
                    var (signed, publisher) = ImageSignature.Read(path);
                    match = _catalog.Match(row.Process, path, signed, publisher);
                }

                // A PID missing from the process list passes a null start time.
                var services = _services.For(row.Pid, startTimes.GetValueOrDefault(row.Pid));
                // An empty service list is stored as null, so the check below needs only two null
                // tests.
                known = (match, services.Count == 0 ? null : services.Select(s => s.DisplayName).ToArray());
                byPid[row.Pid] = known;
            }

            // A PID with neither a catalog match nor services leaves its row record unchanged.
            if (known.Match is null && known.Services is null) continue;

            // When only services were found, the catalog fields in the copy are set to null.
            rows[i] = row with
            {
                CatalogId = known.Match?.Entry.Id,
                CatalogName = known.Match?.Entry.Name,
                IsWindows = known.Match?.Entry.System,
                Verified = known.Match?.Verified,
                ServiceNames = known.Services
            };
        }

        return rows;
    }

    /// <summary>
    /// If the process list repeats a PID, the last entry's name and start time win.
    /// </summary>
    private (Dictionary<int, string> Names, Dictionary<int, DateTimeOffset?> StartTimes) BuildProcessNameMap()
    {
        var names = new Dictionary<int, string>();
        var startTimes = new Dictionary<int, DateTimeOffset?>();
        foreach (var entry in _processList.Read())
        {
            names[entry.Pid] = entry.Name;
            startTimes[entry.Pid] = entry.StartTime;
        }
        return (names, startTimes);
    }

    /// <summary>
    /// Mac sockets are mapped by their list position, so Ids look like "tcp-mac-3" or "udp-mac-7".
    /// The process name falls back to the socket's own Command when the PID is not in the process
    /// map.
    /// </summary>
    internal IEnumerable<NetworkConnectionDto> GetMacConnections(
        IReadOnlyList<MacSocket> sockets,
        Dictionary<int, string> names,
        IReadOnlyDictionary<string, string> remoteNames,
        Dictionary<int, string?> pathCache)
    {
        for (var i = 0; i < sockets.Count; i++)
        {
            var socket = sockets[i];
            var process = names.GetValueOrDefault(socket.Pid, socket.Command);

            // Any protocol other than "TCP" is reported below as a listening UDP row.
            if (socket.Protocol == "TCP")
            {
                yield return BuildTcpRow(
                    socket.LocalAddress, socket.LocalPort,
                    socket.RemoteAddress ?? System.Net.IPAddress.Any, socket.RemotePort,
                    socket.Status, socket.Pid, process, $"tcp-mac-{i}",
                    remoteNames, pathCache);
                continue;
            }

            // UDP is classified with scope "none", no remote and port 0, so no geo lookup or image
            // path read takes place.
            var (listeningLevel, listeningReason, _) = Classify("none", "LISTENING", process, socket.Pid, null, 0, socket.LocalAddress, socket.LocalPort, pathCache);

            yield return new NetworkConnectionDto(
                Id: $"udp-mac-{i}",
                LocalAddress: $"{socket.LocalAddress}:{socket.LocalPort}",
                RemoteAddress: "*:*",
                RemoteHost: null,
                Scope: "none",
                Protocol: "UDP",
                Status: "LISTENING",
                Process: process,
                Pid: socket.Pid,
                RiskLevel: listeningLevel,
                RiskReason: listeningReason);
        }
    }

    // Windows-only: GetExtendedTcpTable / GetExtendedUdpTable are iphlpapi.dll exports.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private IEnumerable<NetworkConnectionDto> GetTcpConnections(int family, Dictionary<int, string> names, IReadOnlyDictionary<string, string> remoteNames, Dictionary<int, string?> pathCache)
    {
        // The buffer starts as zero so that the finally block can tell whether anything was
        // allocated.
        var buffer = IntPtr.Zero;
        try
        {
            int bufferSize = 0;
            // First call with a null buffer only reports the needed size; the table can grow
            // before the next call, which then reports the larger size and is made again.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, sort: false, ipVersion: family,
                tableClass: TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, reserved: 0);
            // The buffer is allocated at the size reported by the first call.
            buffer = Marshal.AllocHGlobal(bufferSize);
            uint status;
            // Each retry frees the old buffer and allocates one at the size the failed call wrote
            // back into bufferSize.
            while ((status = GetExtendedTcpTable(buffer, ref bufferSize, sort: false, ipVersion: family,
                    tableClass: TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, reserved: 0)) == ErrorInsufficientBuffer)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(bufferSize);
            }
            // Any other non-zero status ends the sequence with no rows.
            if (status != 0)
            {
                yield break;
            }

            // The table is a 4-byte row count followed by rows packed back to back; each step
            // advances by the marshalled size of that family's row struct.
            int count = Marshal.ReadInt32(buffer);
            var rowPtr = IntPtr.Add(buffer, 4);
            for (int i = 0; i < count; i++)
            {
                if (family == AF_INET)
                {
                    var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                    rowPtr = IntPtr.Add(rowPtr, Marshal.SizeOf<MIB_TCPROW_OWNER_PID>());
                    // The index i counts within one family's table only; the family name in the Id
                    // keeps the Ids distinct, e.g. "tcp-InterNetwork-0" and
                    // "tcp-InterNetworkV6-0".
                    yield return BuildTcp(new System.Net.IPAddress(row.localAddr), PortFromNetwork(row.localPort),
                        new System.Net.IPAddress(row.remoteAddr), PortFromNetwork(row.remotePort),
                        row.state, row.owningPid, names, i, remoteNames, pathCache);
                }
                else
                {
                    var row = Marshal.PtrToStructure<MIB_TCP6ROW_OWNER_PID>(rowPtr);
                    rowPtr = IntPtr.Add(rowPtr, Marshal.SizeOf<MIB_TCP6ROW_OWNER_PID>());
                    yield return BuildTcp(new System.Net.IPAddress(row.localAddr), PortFromNetwork(row.localPort),
                        new System.Net.IPAddress(row.remoteAddr), PortFromNetwork(row.remotePort),
                        row.state, row.owningPid, names, i, remoteNames, pathCache);
                }
            }
        }
        finally
        {
            // As an iterator, this finally runs when enumeration finishes or the enumerator is
            // disposed, including after yield break, so the buffer lives only as long as the
            // enumeration.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private IEnumerable<NetworkConnectionDto> GetUdpConnections(int family, Dictionary<int, string> names, Dictionary<int, string?> pathCache)
    {
        var buffer = IntPtr.Zero;
        try
        {
            int bufferSize = 0;
            GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, sort: false, ipVersion: family,
                tableClass: UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, reserved: 0);
            buffer = Marshal.AllocHGlobal(bufferSize);
            uint status;
            // This is the same size-retry loop as for TCP, using the UDP table class that carries
            // owning PIDs.
            while ((status = GetExtendedUdpTable(buffer, ref bufferSize, sort: false, ipVersion: family,
                    tableClass: UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, reserved: 0)) == ErrorInsufficientBuffer)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(bufferSize);
            }
            if (status != 0)
            {
                yield break;
            }

            int count = Marshal.ReadInt32(buffer);
            var rowPtr = IntPtr.Add(buffer, 4);
            for (int i = 0; i < count; i++)
            {
                System.Net.IPAddress address;
                int port;
                int pid;

                if (family == AF_INET)
                {
                    var row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(rowPtr);
                    rowPtr = IntPtr.Add(rowPtr, Marshal.SizeOf<MIB_UDPROW_OWNER_PID>());
                    address = new System.Net.IPAddress(row.localAddr);
                    port = PortFromNetwork(row.localPort);
                    pid = row.owningPid;
                }
                else
                {
                    var row = Marshal.PtrToStructure<MIB_UDP6ROW_OWNER_PID>(rowPtr);
                    rowPtr = IntPtr.Add(rowPtr, Marshal.SizeOf<MIB_UDP6ROW_OWNER_PID>());
                    address = new System.Net.IPAddress(row.localAddr);
                    port = PortFromNetwork(row.localPort);
                    pid = row.owningPid;
                }

                // PID 0 is named "System"; any other unknown PID is named "PID n".
                var process = names.GetValueOrDefault(pid, pid == 0 ? "System" : $"PID {pid}");
                // UDP has no peer or state in this table, so every UDP row is classified and
                // reported as LISTENING with scope "none".
                var (listeningLevel, listeningReason, _) = Classify("none", "LISTENING", process, pid, null, 0, address, port, pathCache);

                yield return new NetworkConnectionDto(
                    Id: $"udp-{family}-{i}",
                    LocalAddress: $"{address}:{port}",
                    RemoteAddress: "*:*",
                    RemoteHost: null,
                    Scope: "none",
                    Protocol: "UDP",
                    Status: "LISTENING",
                    Process: process,
                    Pid: pid,
                    RiskLevel: listeningLevel,
                    RiskReason: listeningReason);
            }
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        }
    }

    private NetworkConnectionDto BuildTcp(
        System.Net.IPAddress local, int localPort, System.Net.IPAddress remote, int remotePort,
        uint state, int pid, Dictionary<int, string> names, int index,
        IReadOnlyDictionary<string, string> remoteNames,
        Dictionary<int, string?> pathCache)
    {
        // The Id uses the address family's enum name, e.g. "tcp-InterNetworkV6-4".
        var process = names.GetValueOrDefault(pid, pid == 0 ? "System" : $"PID {pid}");
        return BuildTcpRow(local, localPort, remote, remotePort, TcpStateName(state), pid, process,
            $"tcp-{local.AddressFamily}-{index}", remoteNames, pathCache);
    }

    private NetworkConnectionDto BuildTcpRow(
        System.Net.IPAddress local, int localPort, System.Net.IPAddress remote, int remotePort,
        string status, int pid, string processName, string id,
        IReadOnlyDictionary<string, string> remoteNames,
        Dictionary<int, string?> pathCache)
    {
        // A listening socket gets scope "none" whatever its remote field holds; other sockets are
        // scoped from the remote address.
        var scope = status == "LISTENING" ? "none" : AddressScope.Classify(remote);

        string remoteString = remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4().ToString() : remote.ToString();
        string localString = local.IsIPv4MappedToIPv6 ? local.MapToIPv4().ToString() : local.ToString();
        
        string? remoteHost = null;
        // Host names are attached only to internet-scope peers, even when the map holds names for
        // local or private addresses.
        if (scope == "internet" && remoteNames.TryGetValue(remoteString, out var resolved)) remoteHost = resolved;

        var (level, reason, country) = Classify(scope, status, processName, pid, remote, remotePort, local, localPort, pathCache);

        return new NetworkConnectionDto(
            Id: id,
            LocalAddress: $"{localString}:{localPort}",
            RemoteAddress: $"{remoteString}:{remotePort}",
            RemoteHost: remoteHost,
            Scope: scope,
            Protocol: "TCP",
            Status: status,
            Process: processName,
            Pid: pid,
            RiskLevel: level,
            RiskReason: reason,
            Country: country
        );
    }

    /// <summary>
    /// Returns the classifier's level and reason together with the geo country. The geo lookup and
    /// the image path read happen only when the scope is "internet".
    /// </summary>
    private (string TrafficLevel, string TrafficReason, string? GeoCountry) Classify(
        string scope, string status, string processName, int pid,
        System.Net.IPAddress? remote, int remotePort,
        System.Net.IPAddress local, int localPort,
        Dictionary<int, string?> pathCache)
    {
        var isInternet = scope == "internet";

        // Only a routable address is looked up, so local and private peers never even
        // reach the provider's resolver.
        var normalised = remote is not null && remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote;
        var geo = isInternet && normalised is not null ? _geo.Lookup(normalised) : GeoResult.Empty;

        // The path comes from the shared snapshot cache, so a process with many internet
        // connections is read once.
        var imagePath = isInternet ? ResolveImagePath(pid, pathCache) : null;

        // A listening socket binds a wildcard address on this machine's own port. Nothing
        // about its peer is known because there is no peer yet - it is only waiting.
        var isListener = local.Equals(System.Net.IPAddress.Any) || local.Equals(System.Net.IPAddress.IPv6Any);

        // All the gathered facts go to SuspiciousTrafficClassifier in one record; this method
        // decides only which facts are looked up.
        var facts = new ConnectionFacts(scope, status, processName, imagePath, isListener, localPort, remotePort, geo);
        var assessment = SuspiciousTrafficClassifier.Classify(facts);

        return (assessment.Level, assessment.Reason, geo.Country);
    }

    private static string? ResolveImagePath(int pid, Dictionary<int, string?> cache)
    {
        // PID 0 and negative PIDs return null without a lookup or a cache entry.
        if (pid <= 0) return null;

        if (cache.TryGetValue(pid, out var cached)) return cached;

        // A null path is cached as well, so a failed read is not retried for the same PID within
        // the snapshot.
        var path = ProcessImage.ReadPath(pid);
        cache[pid] = path;
        return path;
    }

    private static int PortFromNetwork(uint port)
    {
        // GetExtendedTcpTable puts the port in network byte order within the row.
        var bytes = BitConverter.GetBytes(port);
        // For port 443 (0x01BB), the row holds bytes 01 BB, so GetBytes yields [0x01, 0xBB, 0, 0]
        // and the result is (1 << 8) | 0xBB = 443; the upper two bytes are ignored.
        return (bytes[0] << 8) | bytes[1];
    }

    /// <summary>
    /// Numeric MIB TCP state values, 1 CLOSED through 12 DELETE_TCB. Each keeps its own name, so a
    /// closing or half-open socket is not counted as established.
    /// </summary>
    private static string TcpStateName(uint state) => state switch
    {
        1 => "CLOSED",
        2 => "LISTENING",
        3 => "SYN_SENT",
        4 => "SYN_RECEIVED",
        5 => "ESTABLISHED",
        6 => "FIN_WAIT_1",
        7 => "FIN_WAIT_2",
        8 => "CLOSE_WAIT",
        9 => "CLOSING",
        10 => "LAST_ACK",
        11 => "TIME_WAIT",
        12 => "DELETE_TCB",
        _ => state.ToString(),
    };

    /// <summary>
    /// Returns a Win32 status code, where 0 means success.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort,
        int ipVersion, TCP_TABLE_CLASS tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort,
        int ipVersion, UDP_TABLE_CLASS tableClass, uint reserved);

    /// <summary>
    /// Numeric table class values sent to the API: TCP_TABLE_OWNER_PID_ALL asks for every TCP row
    /// with its owning PID, and UDP_TABLE_OWNER_PID asks for UDP endpoints with their PIDs.
    /// </summary>
    private enum TCP_TABLE_CLASS : int { TCP_TABLE_OWNER_PID_ALL = 5 }
    private enum UDP_TABLE_CLASS : int { UDP_TABLE_OWNER_PID = 1 }

    /// <summary>
    /// Field order and sizes must match the native row exactly, because rows are read with
    /// PtrToStructure and stepped by SizeOf; ports are held in network byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        public uint localAddr;
        public uint localPort;
        public uint remoteAddr;
        public uint remotePort;
        public int owningPid;
    }

    /// <summary>
    /// In the IPv6 row the state comes after the addresses and scope IDs, unlike the IPv4 row where
    /// it comes first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localAddr;
        public uint localScopeId;
        public uint localPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] remoteAddr;
        public uint remoteScopeId;
        public uint remotePort;
        public uint state;
        public int owningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDPROW_OWNER_PID
    {
        public uint localAddr;
        public uint localPort;
        public int owningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localAddr;
        public uint localScopeId;
        public uint localPort;
        public int owningPid;
    }
}
