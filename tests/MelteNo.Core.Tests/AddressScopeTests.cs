/*
 * Feeds each address literal to AddressScope.Classify and checks the scope name it returns:
 * loopback, lan, none or internet.
 */
using System.Net;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class AddressScopeTests
{
    [Theory]
    [InlineData("127.0.0.1", "loopback")]
    [InlineData("10.1.2.3", "lan")]
    [InlineData("172.16.0.9", "lan")]
    [InlineData("192.168.1.20", "lan")]
    [InlineData("169.254.10.1", "lan")]
    [InlineData("100.64.0.1", "lan")]
    [InlineData("fe80::1", "lan")]
    [InlineData("fd00::5", "lan")]
    [InlineData("::ffff:192.168.1.20", "lan")]
    [InlineData("0.0.0.0", "none")]
    [InlineData("::", "none")]
    [InlineData("224.0.0.251", "none")]
    [InlineData("ff02::fb", "none")]
    [InlineData("172.32.0.1", "internet")]
    [InlineData("93.184.216.34", "internet")]
    [InlineData("2606:4700::1111", "internet")]
    public void Classify_names_where_the_peer_lives(string address, string scope)
        => Assert.Equal(scope, AddressScope.Classify(IPAddress.Parse(address)));
}
