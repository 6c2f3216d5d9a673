/*
 * Drives the one shared program started by ProgramFixture through its HTTP routes, one test per
 * job. Jobs that end with an exit code get short-lived extra runs through ProgramFixture.RunAsync.
 * GetAsync and PostAsync put "/api" before the path, send the Api client's token and fail on any
 * status but the expected one. Tests share the program's state, so those needing a device go
 * through EnsureEnrolledAsync, which reuses one already enrolled. Until polls for answers that
 * change only after background work.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

/// <summary>
/// Every job of the program through HTTP, as Program.cs joins it, on this Linux machine with the
/// stand-in platform: each answers, with the fields that tell it is the right job.
/// </summary>
public sealed class ProgramTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
    /// <summary>
    /// Any status other than the expected one fails here, before the body is read. Every body,
    /// error ones included, is parsed as JSON.
    /// </summary>
    private async Task<JsonElement> GetAsync(string path, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await program.Api.GetAsync("/api" + path);
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Same checks as GetAsync, for a JSON body sent with POST.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await program.Api.PostAsJsonAsync("/api" + path, body);
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<string> EnsureEnrolledAsync()
    {
        var identity = await GetAsync("/device/identity");
        // Another test may already have enrolled the shared program; its device id is then reused
        // rather than enrolling twice.
        if (identity.GetProperty("enrolled").GetBoolean()) return identity.GetProperty("deviceId").GetString()!;
        var organization = program.Cloud.CreateOrganization("Contoso");
        var enrolled = await PostAsync("/device/enroll", new { idToken = "", installToken = "", friendlyName = "Desk", organizationCode = organization.Code });
        return enrolled.GetProperty("status").GetProperty("deviceId").GetString()!;
    }

    /// <summary>
    /// Each call gives a new empty folder under the fixture's root, so runs and scans never share
    /// files.
    /// </summary>
    private string Temp() => program.NewFolder();

    internal static async Task Until(Func<Task<bool>> done, string failure)
    {
        // The condition runs before any deadline check, so a first true answer returns at once.
        // After 20 seconds of false answers, polled every 100 ms, the assertion fails with the
        // given message.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !await done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < deadline, failure);
    }

    // Job 1 and the start's rules.
    [Fact]
    public async Task Health_answers_without_a_token_and_the_api_refuses_a_missing_one()
    {
        // Bare carries no x-sentinel-token header: /health must answer without one, while /api
        // routes answer 401.
        Assert.Equal("ok", (await program.Bare.GetFromJsonAsync<JsonElement>("/health")).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await program.Bare.GetAsync("/api/system/info")).StatusCode);
    }

    [Fact]
    public async Task Cors_preflight_answers_204_with_the_console_origin()
    {
        // A preflight without a token still gets 204 and names the origin the fixture passed as
        // --webapp-origin.
        using var response = await program.Bare.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/api/system/info"));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("http://127.0.0.1:5173", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task A_bad_tuning_value_exits_78()
    {
        // The run uses the plain test output and a fresh history folder. An interval of 5 seconds
        // is refused: the program exits 78 and its output names the option.
        var (code, output) = await ProgramFixture.RunAsync(ProgramFixture.OutputFolder, Temp(), "--api-url", program.CloudUrl,
            "--webapp-origin", "http://127.0.0.1:5173", "--check-in-interval-seconds", "5");
        Assert.Equal(78, code);
        Assert.Contains("--check-in-interval-seconds", output);
    }

    [Fact]
    public async Task A_missing_api_url_exits_78()
    {
        // The same start, with --api-url left out. The fixture strips SENTINEL_ variables, so
        // nothing else can supply it.
        var (code, output) = await ProgramFixture.RunAsync(ProgramFixture.OutputFolder, Temp(), "--webapp-origin", "http://127.0.0.1:5173");
        Assert.Equal(78, code);
        Assert.Contains("no apiUrl", output);
    }

    // Job 2.
    [Fact]
    public async Task Export_history_writes_the_running_programs_history()
    {
        var output = Path.Combine(Temp(), "export.json");
        // The export run points at the serving program's app and history folders, so it reads the
        // history that program writes.
        var (code, log) = await ProgramFixture.RunAsync(program.AppFolder, program.HistoryDir, "--export-history", output);
        Assert.True(code == 0, log);
        using var export = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal("teldalix-metric-history", export.RootElement.GetProperty("format").GetString());
    }

    // Job 3.
    [Fact]
    public async Task Seed_history_is_refused_without_the_build_key()
    {
        // OutputFolder keeps the plain build-config.json, which does not enable seeding, so the
        // run exits 78.
        var (code, _) = await ProgramFixture.RunAsync(ProgramFixture.OutputFolder, Temp(), "--seed-history", "profiles/plain.json");
        Assert.Equal(78, code);
    }

    [Fact]
    public async Task Seed_history_seeds_the_profile_when_the_build_enables_it()
    {
        var history = Temp();
        // The fixture's app folder has the build-config.json that enables seeding. The profile
        // goes into a fresh history folder, which then holds metrics.db.
        var (code, log) = await ProgramFixture.RunAsync(program.AppFolder, history, "--seed-history", Path.Combine(program.AppFolder, "profiles", "plain.json"));
        Assert.True(code == 0, log);
        Assert.True(File.Exists(Path.Combine(history, "metrics.db")));
    }

    /// <summary>
    /// The reported processor count must match this test process's count on the same machine.
    /// </summary>
    [Fact] // Job 4.
    public async Task System_info() =>
        Assert.Equal(Environment.ProcessorCount, (await GetAsync("/system/info")).GetProperty("processorCount").GetInt32());

    [Fact] // Job 5: the security part is cached for 30 seconds, and a refresh has it read again.
    public async Task System_snapshot_and_posture_refresh()
    {
        // Reads the collectedAt stamp of the three security parts of one snapshot, checking on the
        // way that its system part names this machine.
        async Task<string[]> SecurityReadAt()
        {
            var snapshot = await GetAsync("/system/snapshot");
            Assert.Equal(Environment.MachineName, snapshot.GetProperty("system").GetProperty("machineName").GetString());
            return new[] { "defender", "posture", "detections" }.Select(part => snapshot.GetProperty(part).GetProperty("collectedAt").GetString()!).ToArray();
        }

        var cached = await SecurityReadAt();
        await PostAsync("/security/posture/refresh", new { });
        // After the refresh, every part's stamp differs from the first read, which within the
        // 30-second cache only a fresh read can give.
        Assert.All(cached.Zip(await SecurityReadAt()), read => Assert.NotEqual(read.First, read.Second));
    }

    [Fact] // Job 6.
    public async Task Processes_and_their_history()
    {
        Assert.True((await GetAsync("/system/processes")).GetProperty("processCount").GetInt32() > 0);
        // The history groups processes with a list of pids; one group must hold the serving
        // program's own process id.
        Assert.Contains((await GetAsync("/system/processes/history")).GetProperty("processes").EnumerateArray(),
            p => p.GetProperty("pids").EnumerateArray().Any(pid => pid.GetInt32() == program.ProcessId));
    }

    [Fact] // Job 7: the sampler's points are two seconds apart, so the last second holds only the newest.
    public async Task Performance_history()
    {
        // Polls until a second sample exists, then asks for the last second only.
        await Until(async () => (await GetAsync("/system/performance/history")).GetProperty("timestamps").GetArrayLength() > 1,
            "The sampler took no second sample.");
        Assert.Equal(1, (await GetAsync("/system/performance/history?seconds=1")).GetProperty("timestamps").GetArrayLength());
    }

    [Fact] // Job 8.
    public async Task Report_summary_takes_24h_and_7d_only()
    {
        Assert.Equal("24h", (await GetAsync("/reports/summary?period=24h")).GetProperty("period").GetString());
        Assert.Equal("7d", (await GetAsync("/reports/summary?period=7d")).GetProperty("period").GetString());
        // A 30d period is answered with 400.
        await GetAsync("/reports/summary?period=30d", HttpStatusCode.BadRequest);
    }

    [Fact] // Job 9.
    public async Task Anomalies_read_the_history_in_its_own_folder()
    {
        // The fixture sets TELDALIX_HISTORY_DIR to HistoryDir, so the history the anomaly log
        // reads is metrics.db in that folder.
        var log = await GetAsync("/anomalies");
        Assert.True(log.GetProperty("historyAvailable").GetBoolean());
        Assert.True(File.Exists(Path.Combine(program.HistoryDir, "metrics.db")));
    }

    [Fact] // Job 10.
    public async Task Issues_cached_answers_the_last_scan()
    {
        // The plain call scans and must report Defender as unavailable here. It runs first so the
        // cached call has a scan to answer.
        var scanned = await GetAsync("/issues");
        Assert.Contains(scanned.EnumerateArray(), i => i.GetProperty("id").GetString() == "defender-unavailable");
        Assert.Contains((await GetAsync("/issues?cached=1")).EnumerateArray(), i => i.GetProperty("kind").GetString() == "defenderUnreadable");
    }

    [Fact] // Job 11.
    public async Task Notifications_pending_and_ack()
    {
        Assert.Equal(JsonValueKind.Array, (await GetAsync("/notifications/pending")).ValueKind);
        // Acknowledging an id that was never pending still answers ok.
        Assert.True((await PostAsync("/notifications/ack", new { ids = new[] { "unknown" } })).GetProperty("ok").GetBoolean());
    }

    [Theory] // Jobs 12-18: host-only, each answers its own unavailable result here, told by a field of its own.
    [InlineData("/defender/status", "realTimeProtectionEnabled")]
    [InlineData("/security/posture", "verdict")]
    [InlineData("/security/device", "secureBoot")]
    [InlineData("/security/detections", "activeCount")]
    [InlineData("/apps/installed", "largest")]
    [InlineData("/power/battery", "hasBattery")]
    [InlineData("/windows-update/status", "lastMonthlyUpdateAt")]
    public async Task Host_only_jobs_answer_unavailable(string path, string field)
    {
        // Each host-only route answers 200 with available false. The field named per case shows
        // the answer came from the right job.
        var result = await GetAsync(path);
        Assert.False(result.GetProperty("available").GetBoolean());
        Assert.True(result.TryGetProperty(field, out _));
    }

    [Fact] // Job 13.
    public async Task Security_product_launch_target_is_unavailable() =>
        Assert.Equal("unavailable", (await GetAsync("/security/products/launch-target?name=Defender")).GetProperty("status").GetString());

    /// <summary>
    /// The answer is a bare JSON array with no entries.
    /// </summary>
    [Fact] // Job 19 (host-only): no connection table is read here.
    public async Task Network_connections_are_empty() =>
        Assert.Equal(0, (await GetAsync("/system/network")).GetArrayLength());

    [Fact] // Job 20: the load is the busy share between two reads, which any machine's ticks give.
    public async Task Hardware_sensors_and_cpu()
    {
        // Both routes report the CPU load, so each is polled in turn.
        foreach (var path in new[] { "/hardware/sensors", "/hardware/cpu" })
        {
            var reading = default(JsonElement);
            // A first read may have no earlier ticks to compare and answer null. The assignment
            // inside the lambda keeps the last read for the asserts below.
            await Until(async () => (reading = await GetAsync(path)).GetProperty("cpuLoadPercent").ValueKind != JsonValueKind.Null,
                "No second CPU read gave a load.");
            Assert.True(reading.GetProperty("available").GetBoolean());
            Assert.InRange(reading.GetProperty("cpuLoadPercent").GetDouble(), 0, 100);
        }
    }

    [Fact] // Job 21.
    public async Task Hardware_profile() =>
        Assert.Contains((await GetAsync("/hardware/profile?fresh=true")).GetProperty("components").EnumerateArray(),
            c => c.GetProperty("category").GetString() == "cpu");

    [Fact] // Job 22: every wired or wireless adapter this machine has up is listed as connected.
    public async Task Connection_status()
    {
        // Counts the adapters expected as connected: up, with IPv4 or IPv6, and of Ethernet or
        // Wi-Fi kind by NetworkInterfaceSources.KindOf.
        var up = NetworkInterface.GetAllNetworkInterfaces().Count(n => n.OperationalStatus == OperationalStatus.Up
            && (n.Supports(NetworkInterfaceComponent.IPv4) || n.Supports(NetworkInterfaceComponent.IPv6))
            && NetworkInterfaceSources.KindOf(n.NetworkInterfaceType, n.Description, n.Name) is AdapterKind.Ethernet or AdapterKind.Wifi);
        var adapters = (await GetAsync("/network/status")).GetProperty("adapters").EnumerateArray();
        // The answer lists at most six adapters, so a machine with eight such adapters up expects
        // 6 connected.
        Assert.Equal(Math.Min(up, 6), adapters.Count(a => a.GetProperty("connected").GetBoolean()));
    }

    [Fact] // Job 23.
    public async Task Storage_drives_scan_cancel_and_saved_scans()
    {
        Assert.NotEqual(0, (await GetAsync("/storage/drives")).GetArrayLength());
        var root = Temp();
        File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
        // A hidden file counts, and a link back to the folder is not followed.
        File.WriteAllText(Path.Combine(root, ".hidden"), "abc");
        Directory.CreateSymbolicLink(Path.Combine(root, "loop"), root);
        var scan = await PostAsync("/storage/scan", new { rootPath = root, maxDepth = 2, topN = 5 });
        var id = scan.GetProperty("scanId").GetString();
        // The scan runs in the background and its answer gives only an id, so its state is polled
        // until it leaves running.
        await Until(async () => (await GetAsync($"/storage/scan/{id}")).GetProperty("state").GetString() != "running", "The scan did not finish.");
        // The root's size is 8 bytes: 5 for "hello" in a.txt plus 3 for "abc" in .hidden, with
        // nothing added through the loop link.
        Assert.Equal(8, (await GetAsync($"/storage/scan/{id}")).GetProperty("root").GetProperty("sizeBytes").GetInt64());
        // Cancelling a scan that has already finished still answers with its id.
        Assert.Equal(id, (await PostAsync($"/storage/scan/{id}/cancel", new { })).GetProperty("scanId").GetString());
        // Only drive-letter roots ("C:\") are saved, so a folder scan here leaves no saved tree.
        Assert.Equal(0, (await GetAsync("/storage/scans/saved")).GetArrayLength());
        // Opening a saved tree for this folder root answers 404, as does reading an unknown scan
        // id.
        Assert.Equal(HttpStatusCode.NotFound, (await program.Api.PostAsJsonAsync("/api/storage/scans/saved/open", new { rootPath = root })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await program.Api.GetAsync("/api/storage/scan/unknown")).StatusCode);
    }

    [Fact] // Job 24 (host-only).
    public async Task Dictation_is_unsupported_and_unknown_sessions_are_404()
    {
        // Starting dictation answers 400 with error unsupported. An unknown session id is 404 both
        // to stream and to stop, stop also giving ok false.
        Assert.Equal("unsupported", (await PostAsync("/dictation/start", new { }, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await program.Api.GetAsync("/api/dictation/stream/unknown")).StatusCode);
        Assert.False((await PostAsync("/dictation/stop/unknown", new { }, HttpStatusCode.NotFound)).GetProperty("ok").GetBoolean());
    }

    [Fact] // Job 25.
    public async Task Actions()
    {
        // The catalog must list clear-temp-files; the fixture points TMPDIR at a temp folder of
        // the run's own.
        Assert.Contains((await GetAsync("/actions/catalog")).EnumerateArray(), a => a.GetProperty("id").GetString() == "clear-temp-files");
        foreach (var path in new[] { "disabled-startup-items", "disableable-startup-items", "power-plans", "browser-cache/running-browsers" })
            Assert.Equal(JsonValueKind.Array, (await GetAsync("/actions/" + path)).ValueKind);
        Assert.False((await GetAsync("/actions/winget-applications")).GetProperty("available").GetBoolean());
        // Unknown browser and action ids are refused with 400. The action answer echoes the id it
        // was given.
        Assert.False((await PostAsync("/actions/browser-cache/stop-browser", new { browserId = "nope" }, HttpStatusCode.BadRequest)).GetProperty("ok").GetBoolean());
        Assert.Equal("nope", (await PostAsync("/actions/execute", new { actionId = "nope" }, HttpStatusCode.BadRequest)).GetProperty("actionId").GetString());
    }

    /// <summary>
    /// The power part of the signals must report itself available here.
    /// </summary>
    [Fact] // Job 26.
    public async Task Maintenance_signals() =>
        Assert.True((await GetAsync("/system/maintenance-signals?fresh=true")).GetProperty("power").GetProperty("available").GetBoolean());

    [Fact] // Job 27: CheckInHostedService checks in at start, here in a second start with this identity.
    public async Task Enroll_check_in_and_reset()
    {
        var deviceId = await EnsureEnrolledAsync();
        // The fixture's XDG_DATA_HOME puts stored data under HistoryDir/data. It is copied file by
        // file into a fresh history folder, so a second program starts enrolled as the same
        // device.
        var (data, history) = (Path.Combine(program.HistoryDir, "data"), Temp());
        foreach (var file in Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(history, "data", Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Check-ins are counted before the second start, so only one made by the new process
        // raises the count.
        var checkIns = program.Cloud.CheckIns(deviceId).Count;
        using var second = program.StartServing(history);
        try
        {
            await Until(() => Task.FromResult(program.Cloud.CheckIns(deviceId).Count > checkIns), "No check-in at start.");
        }
        finally
        {
            // The finally kills the second program whether or not the wait succeeds, so it does
            // not outlive the test.
            second.Kill(entireProcessTree: true);
            await second.WaitForExitAsync();
        }

        var checkedIn = await PostAsync("/device/check-in", new { });
        Assert.Equal(program.Cloud.Find(deviceId)!.LastSeen, checkedIn.GetProperty("status").GetProperty("lastCheckInAt").GetDateTimeOffset());
        Assert.Equal(deviceId, (await GetAsync("/device/identity")).GetProperty("deviceId").GetString());
        // Reset leaves the shared program unenrolled; a later test needing a device enrolls again
        // through EnsureEnrolledAsync.
        Assert.False((await PostAsync("/device/reset", new { })).GetProperty("status").GetProperty("enrolled").GetBoolean());
    }

    [Fact] // Job 28.
    public async Task Feedback_reaches_the_service()
    {
        var deviceId = await EnsureEnrolledAsync();
        Assert.True((await PostAsync("/device/feedback", new { category = "bug", message = "It works" })).GetProperty("ok").GetBoolean());
        Assert.Single(program.Cloud.Feedback(deviceId));
    }

    [Fact] // Job 29.
    public async Task Ai_relay_and_help_videos()
    {
        var deviceId = await EnsureEnrolledAsync();
        program.Cloud.SetPaid(deviceId);
        Assert.Equal("chat", (await PostAsync("/device/ai/chat", new { message = "Why is it slow?" })).GetProperty("route").GetString());
        Assert.Equal("How to: disk", (await GetAsync("/device/help/videos?guides=disk")).GetProperty("videos")[0].GetProperty("title").GetString());
    }

    [Fact] // Job 30.
    public async Task Claim_account()
    {
        var deviceId = await EnsureEnrolledAsync();
        Assert.True((await PostAsync("/device/claim-account", new { idToken = "alice" })).GetProperty("ok").GetBoolean());
        Assert.Equal("alice", program.Cloud.Find(deviceId)!.Account);
    }
}
