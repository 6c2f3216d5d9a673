using System.Net;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class NetworkInspectorServiceTests
{
    [Fact]
    public void Connections_are_scoped_named_and_judged()
    {
        using var geo = new GeoIpService(Path.Combine(Path.GetTempPath(), "melteno-no-geoip"));
        var network = new NetworkInspectorService(new DnsClientCacheService(), geo, new ProcessSnapshots());
        var names = new Dictionary<string, string> { ["93.184.216.34"] = "example.com", ["192.168.1.1"] = "router" };
        var lan = IPAddress.Parse("192.168.1.5");
        MacSocket Tcp(int pid, string command, string remote, int port, string status = "ESTABLISHED") =>
            new(pid, command, "TCP", lan, 50000 + pid, IPAddress.Parse(remote), port, status);

        var rows = network.GetMacConnections(
            [Tcp(1, "cmd", "93.184.216.34", 443), Tcp(2, "Safari", "192.168.1.1", 80),
             new MacSocket(3, "sshd", "TCP", IPAddress.Any, 22, null, 0, "LISTENING"),
             new MacSocket(4, "mDNSResponder", "UDP", IPAddress.Any, 5353, null, 0, "LISTENING")],
            [], names, []).ToList();

        Assert.Equal(
            [("internet", "example.com", "suspicious"), ("lan", null, "safe"), ("none", null, "review"), ("none", null, "safe")],
            rows.Select(r => (r.Scope, (string?)r.RemoteHost, r.RiskLevel)));
        Assert.Equal(["cmd", "Safari", "sshd", "mDNSResponder"], rows.Select(r => r.Process));
    }

    [Fact]
    public void Lsof_rows_keep_their_own_tcp_state()
    {
        var sockets = MacConnectionTable.Parse(
            "p7\ncSafari\nf9\nPTCP\nn192.168.1.5:50000->93.184.216.34:443\nTST=SYN_SENT\n" +
            "f10\nPTCP\nn192.168.1.5:50001->93.184.216.34:443\nTST=ESTABLISHED\nf11\nPTCP\nn*:22\nTST=LISTEN\n");

        Assert.Equal(["SYN_SENT", "ESTABLISHED", "LISTENING"], sockets.Select(s => s.Status));
    }
}
