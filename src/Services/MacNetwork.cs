using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>The fields of one `lsof -F pcPtTn` record we need to rebuild a connection row</summary>
public sealed record MacSocket(
    int Pid, string Command, string Protocol,
    IPAddress LocalAddress, int LocalPort,
    IPAddress? RemoteAddress, int RemotePort,
    string Status);

/// <summary>
/// Reads the host connection table on macOS with `lsof`.
/// </summary>
public static class MacConnectionTable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>The socket table, empty when lsof cannot answer.</summary>
    [SupportedOSPlatform("macos")]
    public static IReadOnlyList<MacSocket> Read()
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo("/usr/sbin/lsof", "-nP -iTCP -iUDP -F pcPtTn")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return [];
            }
            // Start draining stdout before waiting, or a full pipe buffer would stall lsof and
            // every read would hit the timeout.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            // Its warnings go to stderr, which is drained too for the same reason.
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Timeout))
            {
                // A hung lsof is killed and yields an empty table rather than a partial one.
                process.Kill();
                return [];
            }
            return Parse(output.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Reads lsof's field output: `p`id record headers followed by `f`d records
    /// carrying the connection details after them. The connection details, the
    /// status and the protocol all arrive after the name, so one record is only
    /// complete once the next descriptor (or the next process) starts.
    /// </summary>
    public static IReadOnlyList<MacSocket> Parse(string output)
    {
        List<MacSocket> sockets = [];
        int pid = 0;
        string command = "";
        string? protocol = null, name = null, state = null;

        // Emits the pending descriptor, if it had both a protocol and a name, then clears it so
        // its fields never leak into the next descriptor.
        void Flush()
        {
            if (protocol is not null && name is not null &&
                ToSocket(pid, command, protocol, name, state) is MacSocket socket)
            {
                sockets.Add(socket);
            }
            // Pid and command stay, since later descriptors of the same process reuse them.
            protocol = name = state = null;
        }

        foreach (string line in output.Split('\n'))
        {
            if (line.Length < 1) continue;
            string value = line[1..];
            // The first character of every line names what the value is
            switch (line[0])
            {
                case 'p':
                    Flush();
                    // An unreadable pid becomes 0 rather than dropping the process's sockets.
                    pid = int.TryParse(value, out int id) ? id : 0;
                    // Cleared so a process without a `c` line does not inherit the previous
                    // process's command.
                    command = "";
                    break;
                case 'c':
                    command = value;
                    break;
                case 'f':
                    // A new descriptor closes the previous one, because its fields all arrived
                    // after its `f` line.
                    Flush();
                    break;
                case 'P':
                    protocol = value;
                    break;
                case 'n':
                    name = value;
                    break;
                case 'T':
                    // Only the ST= state is kept; other T fields such as queue sizes are ignored.
                    if (value.StartsWith("ST=", StringComparison.Ordinal))
                    {
                        state = value[3..];
                    }
                    break;
            }
        }
        // The last descriptor has no following header to close it.
        Flush();
        return sockets;
    }

    /// <summary>One socket, or null when the row names something that is not an IP connection</summary>
    private static MacSocket? ToSocket(int pid, string command, string protocol, string name, string? state)
    {
        // UNIX sockets and anything else carries no IP address to show
        if (protocol is not ("TCP" or "UDP")) return null;

        // An IPv6 local endpoint contains colons of its own, so the port is always
        // the last field and the remote endpoint only exists for an arrow split
        string[] ends = name.Split("->", 2);
        // A row whose local side does not parse is dropped entirely.
        if (!TryEndpoint(ends[0], out IPAddress? localAddress, out int localPort)) return null;

        IPAddress? remoteAddress = null;
        int remotePort = 0;
        // A remote side that is present but unparsable drops the row too, rather than showing it
        // as unconnected.
        if (ends.Length == 2 && !TryEndpoint(ends[1], out remoteAddress, out remotePort))
        {
            return null;
        }

        // Windows reports a UDP endpoint as LISTENING and lsof reports every open
        // datagram socket without a bind state
        string status = protocol == "UDP" ? "LISTENING" : StatusName(state);
        return new MacSocket(pid, command, protocol, localAddress, localPort,
            protocol == "UDP" ? null : remoteAddress, remotePort, status);
    }

    /// <summary>One `host:port` endpoint; `*` is the wildcard address or port</summary>
    private static bool TryEndpoint(string text, out IPAddress? address, out int port)
    {
        address = null;
        port = 0;
        int colon = text.LastIndexOf(':');
        // A colon at index 0 or none at all leaves no host to parse.
        if (colon <= 0) return false;

        string host = text[..colon].Trim('[', ']');
        string portText = text[(colon + 1)..];
        // A `*` port leaves port at 0.
        if (portText is not "*" && !int.TryParse(portText, out port)) return false;
        if (host == "*")
        {
            // The wildcard maps to the IPv4 any-address even for an IPv6 socket.
            address = IPAddress.Any;
            return true;
        }
        // A scope id such as fe80::1%en0 would not parse by itself
        int scope = host.IndexOf('%');
        return IPAddress.TryParse(scope < 0 ? host : host[..scope], out address);
    }

    /// <summary>The Windows-style state name shown for this lsof state</summary>
    private static string StatusName(string? state) => state switch
    {
        "LISTEN" => "LISTENING",
        null => "ESTABLISHED", // a row lsof omitted the state on is still open
        // The other states, such as SYN_SENT or LAST_ACK, keep their own names, so a closing or
        // half-open socket is not counted as established.
        _ => state,
    };
}
