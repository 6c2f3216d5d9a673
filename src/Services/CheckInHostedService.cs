using Microsoft.Extensions.Hosting;

namespace MelteNo.Core.Services;

/// <summary>
/// Checks in once at start and then every <see cref="CheckInOptions.Interval"/>, without
/// diagnostics; an unenrolled device is refused by the enrollment service and sends nothing.
/// </summary>
public sealed class CheckInHostedService(EnrollmentService enrollment, CheckInOptions options) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.Interval);
        do
        {
            try
            {
                await enrollment.CheckInAsync(stoppingToken, sendDiagnostics: false);
            }
            // A failed pass (a snapshot that threw) must not end the loop; the next tick retries.
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
