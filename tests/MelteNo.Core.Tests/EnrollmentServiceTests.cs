/*
 * Starts the cloud service app in process on a loopback port and builds an EnrollmentService
 * against it with an in-memory secret store and a fixed system snapshot. Each test then drives
 * enrollment, check-in, feedback, account claim, reset or the AI relay, and checks the result
 * against what the app's CloudState recorded. xUnit calls InitializeAsync before each test and
 * DisposeAsync after it, so every test gets a fresh server and an empty identity.
 */
using System.Text.Json;
using MelteNo.Core.Models;
using MelteNo.Core.Services;
using MelteNo.Stubs.CloudService;
using Microsoft.AspNetCore.Builder;

namespace MelteNo.Core.Tests;

/// <summary>Enrollment, check-in, feedback, claim, reset and the AI relay against the cloud stand-in.</summary>
public sealed class EnrollmentServiceTests : IAsyncLifetime
{
    /// <summary>
    /// One client serves the API client and the relay. It is disposed only after the server has
    /// stopped.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Keeps the device secret in memory so the reset test can read its Secret field directly.
    /// </summary>
    private readonly MemorySecretStore _secrets = new();
    /// <summary>
    /// Assigned in InitializeAsync, which runs before any test body, hence the null-forgiving
    /// defaults.
    /// </summary>
    private WebApplication _cloud = null!;
    private CloudState _state = null!;
    private string _url = "";
    private DeviceIdentityStore _store = null!;
    private EnrollmentService _enrollment = null!;

    public async Task InitializeAsync()
    {
        (_cloud, _state) = CloudServiceApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        // Port 0 makes the OS choose a free port, so the real address is only known once the
        // server has started. That is why _url is read from Urls after StartAsync.
        await _cloud.StartAsync();
        _url = _cloud.Urls.Single();
        _store = new DeviceIdentityStore(_secrets);
        // The last argument hands the service the fixed Snapshot, which is the only snapshot any
        // check-in in these tests can send.
        _enrollment = new EnrollmentService(new SentinelApiClient(_http, _url), _store,
            new MachineIdentityService("1.2.3"), _ => Task.FromResult(Snapshot()));
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before the shared HttpClient is disposed.
        await _cloud.DisposeAsync();
        _http.Dispose();
    }

    /// <summary>
    /// One case per enrollment path. The id-token path puts the account name in the first field,
    /// the install-token path uses a token issued for the new organization, and the code path uses
    /// that organization's code.
    /// </summary>
    [Theory]
    [InlineData("id token")]
    [InlineData("install token")]
    [InlineData("organization code")]
    public async Task Enrolls_by_each_path_then_checks_in_with_diagnostics(string path)
    {
        var organization = _state.CreateOrganization("Contoso");
        var request = path switch
        {
            "id token" => new EnrollDeviceRequest("alice", "", "Desk"),
            "install token" => new EnrollDeviceRequest("", _state.IssueInstallToken(organization), "Desk"),
            _ => new EnrollDeviceRequest("", "", "Desk", organization.Code),
        };

        var enrolled = await _enrollment.EnrollAsync(request, default);
        Assert.True(enrolled.Ok, enrolled.Error);
        var device = _state.Find(enrolled.Status.DeviceId!)!;
        // Only the id-token path links an account on the server, and only the organization-based
        // paths report an organization name.
        Assert.Equal(path == "id token" ? "alice" : null, device.Account);
        Assert.Equal(path == "id token" ? null : "Contoso", enrolled.Status.OrganizationName);

        // With sendDiagnostics set, the check-in carries the snapshot, so the server record holds
        // its CPU model and process count.
        var checkedIn = await _enrollment.CheckInAsync(default, sendDiagnostics: true);
        Assert.True(checkedIn.Ok, checkedIn.Error);
        // The local last check-in time matches the LastSeen value the server stored for the
        // device.
        Assert.Equal(device.LastSeen, checkedIn.Status.LastCheckInAt);
        var sent = Assert.Single(_state.CheckIns(device.Id));
        Assert.Equal("Test CPU", sent.GetProperty("cpu_model").GetString());
        Assert.Equal(4, sent.GetProperty("telemetry").GetProperty("system_summary").GetProperty("process_count").GetInt32());
    }

    [Fact]
    public async Task Check_in_when_not_enrolled_is_refused_without_a_call()
    {
        // Nothing is enrolled yet, so the service answers with its fixed refusal. The status shows
        // not enrolled and no check-in time.
        var result = await _enrollment.CheckInAsync(default, sendDiagnostics: true);

        Assert.False(result.Ok);
        Assert.Equal("This device is not enrolled.", result.Error);
        Assert.False(result.Status.Enrolled);
        Assert.Null(result.Status.LastCheckInAt);
    }

    [Fact]
    public async Task Periodic_check_in_sends_no_diagnostics()
    {
        var deviceId = await EnrollAsync();
        // With a one-hour interval, only the check-in made on start can happen during the test.
        var periodic = new CheckInHostedService(_enrollment, new CheckInOptions { Interval = TimeSpan.FromHours(1) });

        await periodic.StartAsync(default);
        // Polls until the server has recorded a check-in and fails with the given message if none
        // arrives.
        await ProgramTests.Until(() => Task.FromResult(_state.CheckIns(deviceId).Count > 0), "The start sent no check-in.");
        await periodic.StopAsync(default);

        var sent = Assert.Single(_state.CheckIns(deviceId));
        // A periodic check-in sends an empty telemetry object.
        Assert.Empty(sent.GetProperty("telemetry").EnumerateObject());
    }

    [Fact]
    public async Task A_revoked_device_is_told_so_on_check_in()
    {
        var deviceId = await EnrollAsync();
        // The revocation happens on the server after enrollment, so only the next check-in can
        // discover it.
        _state.Revoke(deviceId);

        var result = await _enrollment.CheckInAsync(default, sendDiagnostics: false);

        Assert.False(result.Ok);
        Assert.True(result.Status.EnrollmentRevoked);
        // The refusal is recorded in the status as a failed check-in with a fixed error text.
        Assert.Equal("failed", result.Status.LastCheckInStatus);
        Assert.Equal("This device's enrollment was revoked.", result.Status.LastError);
    }

    [Fact]
    public async Task Feedback_is_sent_and_a_repeat_is_rate_limited()
    {
        var deviceId = await EnrollAsync();

        var first = await _enrollment.SubmitFeedbackAsync("bug", "The chart is empty.", "a@example.com", "2", mayContact: true, default);
        // The second submission follows at once, so the server's rate limit refuses it.
        var repeat = await _enrollment.SubmitFeedbackAsync("bug", "Still empty.", null, null, mayContact: false, default);

        Assert.True(first.Ok, first.Error);
        var stored = Assert.Single(_state.Feedback(deviceId));
        Assert.True(stored.GetProperty("contact_opt_in").GetBoolean());
        Assert.False(repeat.Ok);
        // The wait in seconds lies between 1 and 60 and is repeated word for word in the error
        // message.
        Assert.InRange(repeat.RateLimitedSeconds!.Value, 1, 60);
        Assert.Equal($"Too many requests. Please try again in {repeat.RateLimitedSeconds} seconds.", repeat.Error);
    }

    [Fact]
    public async Task A_throttled_refusal_with_a_message_of_its_own_keeps_the_wait()
    {
        // The Throttling handler answers without any network, so the URL is never contacted.
        var client = new SentinelApiClient(new HttpClient(new Throttling()), "http://cloud.test");

        var refusal = await Assert.ThrowsAsync<SentinelApiClient.ApiException>(() => client.ClaimAccountAsync("bob", "d", "s", default));

        // The message from the response body replaces the generic one, and the 7-second
        // Retry-After header becomes RateLimitedFor.
        Assert.Equal("Slow down.", refusal.Message);
        Assert.Equal(TimeSpan.FromSeconds(7), refusal.RateLimitedFor);
    }

    [Fact]
    public async Task Relay_refuses_an_unknown_route_and_an_unenrolled_device_then_answers_only_when_paid()
    {
        // The relay reads the identity through _store.Load on each call, so it sees an enrollment
        // made later in the same test.
        var relay = new AiRelayService(_http, _url, _store.Load);

        // An unknown route gets 404 even before enrollment. A known route with no identity gets
        // 409 with device_not_enrolled in the body.
        Assert.Equal(404, (await relay.RelayAsync("admin", "{}", default)).Status);
        var unenrolled = await relay.RelayAsync("chat", "{}", default);
        Assert.Equal(409, unenrolled.Status);
        Assert.Contains("device_not_enrolled", unenrolled.Json);

        var deviceId = await EnrollAsync();
        // An enrolled but unpaid device gets 402, and the next check-in reports the subscription
        // as inactive.
        Assert.Equal(402, (await relay.RelayAsync("chat", """{"message":"Why is it slow?"}""", default)).Status);
        Assert.True((await _enrollment.CheckInAsync(default, sendDiagnostics: false)).Status.SubscriptionInactive);

        // Once the server marks the device paid, the relay returns 200 with an answer that
        // includes the question. The following check-in clears the inactive flag.
        _state.SetPaid(deviceId);
        var answer = await relay.RelayAsync("chat", """{"message":"Why is it slow?"}""", default);
        Assert.Equal(200, answer.Status);
        Assert.Contains("Why is it slow?", JsonDocument.Parse(answer.Json).RootElement.GetProperty("answer").GetString());
        Assert.False((await _enrollment.CheckInAsync(default, sendDiagnostics: false)).Status.SubscriptionInactive);
    }

    [Fact]
    public async Task Claim_links_the_device_to_the_signed_in_account_once()
    {
        var deviceId = await EnrollAsync();

        var claimed = await _enrollment.ClaimAccountAsync(new ClaimAccountRequest("bob"), default);
        // A second claim for a different account is refused because the device is already linked.
        var other = await _enrollment.ClaimAccountAsync(new ClaimAccountRequest("carol"), default);

        Assert.True(claimed.Ok, claimed.Error);
        Assert.Equal("bob", _state.Find(deviceId)!.Account);
        Assert.False(other.Ok);
        Assert.Equal("This device is linked to another account.", other.Error);
    }

    [Fact]
    public async Task Reset_forgets_the_identity_and_its_check_in_state()
    {
        await EnrollAsync();
        // A check-in first gives Reset a last check-in time to clear as well.
        await _enrollment.CheckInAsync(default, sendDiagnostics: false);

        var result = _enrollment.Reset();

        Assert.True(result.Ok);
        var status = _enrollment.GetStatus();
        Assert.False(status.Enrolled);
        Assert.Null(status.DeviceId);
        Assert.Null(status.LastCheckInAt);
        // A null secret shows that Reset deleted the stored device secret.
        Assert.Null(_secrets.Secret);
    }

    /// <summary>Enrolls by organization code, the path that needs no sign-in.</summary>
    private async Task<string> EnrollAsync()
    {
        // Each call creates a new organization named Contoso and enrolls with its code.
        var result = await _enrollment.EnrollAsync(
            new EnrollDeviceRequest("", "", "Desk", _state.CreateOrganization("Contoso").Code), default);
        Assert.True(result.Ok, result.Error);
        return result.Status.DeviceId!;
    }

    /// <summary>
    /// Fixed values keep check-in payloads predictable. The diagnostics test reads back "Test CPU"
    /// as cpu_model and expects a process_count of 4.
    /// </summary>
    private static SystemSnapshotDto Snapshot()
    {
        // One timestamp is shared by every part of the snapshot.
        var now = DateTimeOffset.UtcNow;
        return new SystemSnapshotDto(
            new BasicSystemInfoDto("core", "desk", "user", "Test OS", "X64", "X64", "Test CPU", 8,
                16_000_000_000, 4_000_000_000, [new DriveInfoDto("/", "Fixed", "ext4", 500, 100, null)],
                3600, ".NET", now, 1),
            new DefenderStatusDto("test", false, null, null, null, null, null, null, null, null, null, "", now),
            new SecurityPostureDto("test", false, "unknown", [], new FirewallPostureDto(null, null, null), null, now),
            new ThreatDetectionReportDto("test", false, 0, 0, [], "", now),
            4, [], [], [],
            new PerformanceSampleDto(false, 0, 0, 0, 0, 0, false, 0, [], false, 0, 0, 0, [], [], [], [], now),
            now);
    }

    /// <summary>Answers every request with a 429 that carries its own error message.</summary>
    private sealed class Throttling : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets the same 429, whatever its method or URL, with a JSON error body and
        /// a 7-second Retry-After.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.TooManyRequests)
            {
                Content = new StringContent("""{"error":{"message":"Slow down."}}"""),
                Headers = { RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7)) },
            });
    }

    /// <summary>
    /// The secret is a public field so tests can inspect it after Reset.
    /// </summary>
    private sealed class MemorySecretStore : IDeviceSecretStore
    {
        public byte[]? Secret;

        public byte[]? Read() => Secret;

        public void Write(byte[] secret) => Secret = secret;

        public void Delete() => Secret = null;
    }
}
