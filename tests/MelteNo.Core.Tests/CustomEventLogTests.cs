/*
 * Checks two rules for the custom event log: the options accept both the log name and the provider
 * or neither, and the wrapping reader flags as synthetic only reads aimed at the configured log.
 */
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class CustomEventLogTests
{
    /// <summary>
    /// Builds the build-config dictionary under the two key names that FromBuildConfig reads.
    /// </summary>
    private static Dictionary<string, string> Config(string log, string provider) =>
        new() { ["customEventLogName"] = log, ["customEventLogProvider"] = provider };

    [Fact]
    public void Options_refuse_a_half_set_pair() =>
        Assert.Throws<ArgumentException>(() => CustomEventLogOptions.FromBuildConfig(Config("MelteNoTest", "")));

    [Fact]
    public void Options_accept_both_keys_or_neither()
    {
        // An empty dictionary gives options that are not configured. Padding around the log name
        // is trimmed, so " MelteNo Test " comes back as "MelteNo Test".
        Assert.False(CustomEventLogOptions.FromBuildConfig([]).IsConfigured);
        var options = CustomEventLogOptions.FromBuildConfig(Config(" MelteNo Test ", "MelteNo.Probe"));
        Assert.Equal((true, "MelteNo Test", "MelteNo.Probe"), (options.IsConfigured, options.LogName, options.ProviderName));
    }

    [Fact]
    public void The_reader_marks_only_the_configured_log_as_the_test_source()
    {
        // The fake log serves event 1001 under the configured log name and event 18 under WHEA.
        var inner = new FakeEventLog(new() { ["MelteNoTest"] = Events.Of(Events.Id(1001)), ["WHEA"] = Events.Of(Events.Id(18)) });
        var reader = new CustomEventLogReader(inner, CustomEventLogOptions.FromBuildConfig(Config("MelteNoTest", "MelteNoTest")));

        // The three-argument read names the configured log, so its result is marked synthetic. The
        // two-argument WHEA read passes through to the inner reader unmarked.
        var custom = reader.ReadProviderEvents("MelteNoTest", "MelteNoTest", DateTimeOffset.UtcNow.AddDays(-7));
        var system = reader.ReadProviderEvents("WHEA", DateTimeOffset.UtcNow.AddDays(-7));

        Assert.Equal((true, 1001), (custom.IsSynthetic, Assert.Single(custom.Events).Id));
        Assert.Equal((false, 18), (system.IsSynthetic, Assert.Single(system.Events).Id));
    }
}
