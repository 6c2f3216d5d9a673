using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelteNo.Stubs.CloudService;
using Microsoft.AspNetCore.Builder;

namespace MelteNo.Core.Tests;

/// <summary>
/// Starts the program once, as its own process on a loopback port, against the cloud stand-in run
/// in-process. It runs from an app folder of its own: the test output's files linked in, with a
/// build-config.json that enables seeding so TELDALIX_HISTORY_DIR is honoured.
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    public const string Token = "test-token";
    public static readonly string OutputFolder = AppContext.BaseDirectory;
    private readonly string _root = Directory.CreateTempSubdirectory("melteno-program-").FullName;
    private readonly StringBuilder _output = new();
    private Process _process = null!;
    private WebApplication _cloud = null!;

    public CloudState Cloud { get; private set; } = null!;
    public string CloudUrl { get; private set; } = "";
    public string AppFolder => Path.Combine(_root, "app");
    public string HistoryDir => Path.Combine(_root, "history");
    public HttpClient Bare { get; } = new();
    public HttpClient Api { get; } = new();
    public int ProcessId => _process.Id;

    /// <summary>An empty folder, deleted with the fixture.</summary>
    public string NewFolder() => Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;

    public async Task InitializeAsync()
    {
        (_cloud, Cloud) = CloudServiceApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _cloud.StartAsync();
        CloudUrl = _cloud.Urls.Single();

        Directory.CreateDirectory(AppFolder);
        foreach (var entry in Directory.EnumerateFileSystemEntries(OutputFolder))
        {
            var name = Path.GetFileName(entry);
            var target = Path.Combine(AppFolder, name);
            // The host resolves a linked main assembly to its real folder, whose build-config.json
            // is the plain build's: the assembly itself is copied.
            if (name == "MelteNo.Core.dll") File.Copy(entry, target);
            else if (name != "build-config.json") File.CreateSymbolicLink(target, entry);
        }
        File.WriteAllText(Path.Combine(AppFolder, "build-config.json"), """{"anomalySeedingEnabled": "true"}""");

        var port = FreePort();
        Bare.BaseAddress = Api.BaseAddress = new Uri($"http://127.0.0.1:{port}");
        Api.DefaultRequestHeaders.Add("x-sentinel-token", Token);
        _process = StartServing(HistoryDir, port);
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException($"The program did not start:\n{_output}");
            try
            {
                if ((await Bare.GetAsync("/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        await _cloud.DisposeAsync();
        Bare.Dispose();
        Api.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>Starts another serving program, with this one's settings, on a port of its own.</summary>
    public Process StartServing(string historyDir, int? port = null) =>
        Start(AppFolder, historyDir, "--port", (port ?? FreePort()).ToString(), "--token", Token, "--api-url", CloudUrl,
            "--webapp-origin", "http://127.0.0.1:5173", "--latency-probe-host", "127.0.0.1");

    /// <summary>Runs a short-lived start of the program and answers its exit code and output.</summary>
    public static async Task<(int Code, string Output)> RunAsync(string folder, string historyDir, params string[] args)
    {
        using var process = Start(folder, historyDir, args);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        return (process.ExitCode, await stdout + await stderr);
    }

    private static Process Start(string folder, string historyDir, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = historyDir,
        };
        start.ArgumentList.Add(Path.Combine(folder, "MelteNo.Core.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Settings come only from the arguments; the stand-in secret store keeps to the temp folder,
        // and clear-temp-files empties a temp folder of the run's own.
        foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("SENTINEL_")).ToList())
            start.Environment.Remove(name);
        Directory.CreateDirectory(historyDir);
        start.Environment["TELDALIX_HISTORY_DIR"] = historyDir;
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(historyDir, "tmp")).FullName;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(historyDir, "data");
        return Process.Start(start)!;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
