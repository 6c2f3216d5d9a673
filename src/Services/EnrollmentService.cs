using System.Net;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// The device's side of the cloud service: enrolls it, checks in, sends feedback, links it to an
/// account and forgets it again. Every refusal comes back as a <see cref="DeviceActionResult"/>
/// with Ok false and a readable error, never as a throw. The last check-in's time, status and
/// error live in memory only; what the service last said of the subscription and of a revoked
/// enrollment is kept the same way.
/// </summary>
public sealed class EnrollmentService(
    SentinelApiClient api,
    DeviceIdentityStore store,
    MachineIdentityService machine,
    Func<CancellationToken, Task<SystemSnapshotDto>> snapshot,
    Func<ProcessHistoryDto>? processHistory = null,
    Func<CancellationToken, Task<IReadOnlyList<NetworkConnectionDto>>>? connections = null)
{
    /// <summary>The check-in status the service gives a device whose subscription is not paid.</summary>
    public const string SubscriptionInactiveStatus = "subscription_inactive";

    private const string NotEnrolled = "This device is not enrolled.";

    private readonly object _gate = new();
    private DateTimeOffset? _lastCheckInAt;
    private string? _lastCheckInStatus;
    private string? _lastError;
    private bool _subscriptionInactive;
    private bool _enrollmentRevoked;

    public DeviceIdentityStatusDto GetStatus()
    {
        var identity = store.Load();
        lock (_gate)
        {
            return new DeviceIdentityStatusDto(
                identity is not null, identity?.DeviceId, identity?.FriendlyName,
                identity?.OrganizationId, identity?.OrganizationName,
                machine.MachineName, machine.Fingerprint, machine.OsDescription,
                machine.AppVersion, machine.CoreVersion,
                _lastCheckInAt, _lastCheckInStatus, _lastError,
                _subscriptionInactive, _enrollmentRevoked);
        }
    }

    /// <summary>
    /// Enrolls through whichever credential the request holds, in this order: the signed-in
    /// person's id token, an install token, an organization code.
    /// </summary>
    public async Task<DeviceActionResult> EnrollAsync(EnrollDeviceRequest request, CancellationToken ct)
    {
        var friendlyName = string.IsNullOrWhiteSpace(request.FriendlyName) ? machine.MachineName : request.FriendlyName.Trim();
        var appVersion = machine.AppVersion ?? "";
        try
        {
            EnrollApiResponse response;
            if (!string.IsNullOrWhiteSpace(request.IdToken))
                response = await api.EnrollAsync(request.IdToken, new EnrollApiRequest(
                    machine.MachineName, machine.Fingerprint, friendlyName, machine.OsDescription,
                    appVersion, machine.CoreVersion, []), ct);
            else if (!string.IsNullOrWhiteSpace(request.InstallToken))
                response = await api.EnrollWithTokenAsync(new EnrollWithTokenApiRequest(
                    request.InstallToken.Trim(), machine.MachineName, machine.Fingerprint, friendlyName,
                    machine.OsDescription, appVersion, machine.CoreVersion, null), ct);
            else if (!string.IsNullOrWhiteSpace(request.OrganizationCode))
                response = await api.EnrollAccountlessAsync(new AccountlessOrganizationEnrollmentApiRequest(
                    request.OrganizationCode.Trim(), machine.MachineName, machine.Fingerprint, friendlyName,
                    machine.OsDescription, appVersion, machine.CoreVersion, null), ct);
            else
                return Refused("Sign in, or give an install token or an organization code.");

            store.Save(new DeviceIdentity(response.DeviceId, response.DeviceSecret, friendlyName,
                response.OrganizationId, response.OrganizationName));
            // A new identity starts with no check-in history of its own.
            ForgetCheckIns();
            return Done();
        }
        catch (Exception ex) when (IsServiceFailure(ex, ct))
        {
            return Refused(ex);
        }
    }

    /// <summary>
    /// Sends the machine's facts; with diagnostics (a check the person asked for) the telemetry
    /// summary goes too. Failures are kept as the last check-in's status and error.
    /// </summary>
    public async Task<DeviceActionResult> CheckInAsync(CancellationToken ct, bool sendDiagnostics)
    {
        var identity = store.Load();
        if (identity is null)
            return Refused(NotEnrolled);

        try
        {
            var facts = await snapshot(ct);
            var telemetry = new Dictionary<string, object>();
            if (sendDiagnostics)
                telemetry["system_summary"] = TelemetrySummaryBuilder.FromSnapshot(
                    facts, processHistory?.Invoke(), connections is null ? null : await connections(ct));
            var system = facts.System;
            var response = await api.CheckInAsync(identity.DeviceId, identity.DeviceSecret, new CheckInApiRequest(
                machine.MachineName, machine.OsDescription, machine.AppVersion ?? "", machine.CoreVersion,
                system.CpuModel, system.ProcessorCount,
                (long)system.TotalMemoryBytes, (long)system.AvailableMemoryBytes,
                system.Drives.Select(d => new CheckInDriveDto(d.Name, (long)d.TotalBytes, (long)d.AvailableBytes)).ToList(),
                telemetry), ct);

            // The service may have moved the device into or out of an organization.
            if (response.OrganizationId != identity.OrganizationId || response.OrganizationName != identity.OrganizationName)
                store.Save(identity with { OrganizationId = response.OrganizationId, OrganizationName = response.OrganizationName });
            lock (_gate)
            {
                (_lastCheckInAt, _lastCheckInStatus, _lastError) = (response.LastSeen, response.Status, null);
                (_subscriptionInactive, _enrollmentRevoked) = (response.Status == SubscriptionInactiveStatus, false);
            }
            return Done();
        }
        catch (Exception ex) when (IsServiceFailure(ex, ct))
        {
            lock (_gate)
                (_lastCheckInAt, _lastCheckInStatus, _lastError) = (DateTimeOffset.UtcNow, "failed", ex.Message);
            return Refused(ex);
        }
    }

    public Task<DeviceActionResult> SubmitFeedbackAsync(
        string category, string message, string? contactEmail, string? rating, bool mayContact, CancellationToken ct) =>
        AsEnrolledDeviceAsync(identity => api.SubmitFeedbackAsync(identity.DeviceId, identity.DeviceSecret,
            new FeedbackApiRequest(category, message, "core", contactEmail, rating, mayContact), ct), ct);

    /// <summary>Links the enrolled device to the account the id token signs in.</summary>
    public Task<DeviceActionResult> ClaimAccountAsync(ClaimAccountRequest request, CancellationToken ct) =>
        AsEnrolledDeviceAsync(identity => api.ClaimAccountAsync(request.IdToken, identity.DeviceId, identity.DeviceSecret, ct), ct);

    /// <summary>One call made with the device's credential, refused when there is none.</summary>
    private async Task<DeviceActionResult> AsEnrolledDeviceAsync(Func<DeviceIdentity, Task> call, CancellationToken ct)
    {
        var identity = store.Load();
        if (identity is null)
            return Refused(NotEnrolled);
        try
        {
            await call(identity);
            return Done();
        }
        catch (Exception ex) when (IsServiceFailure(ex, ct))
        {
            return Refused(ex);
        }
    }

    /// <summary>Forgets the identity here only; the service is not told.</summary>
    public DeviceActionResult Reset()
    {
        try
        {
            store.Delete();
        }
        catch (IOException ex)
        {
            return Refused(ex.Message);
        }
        ForgetCheckIns();
        return Done();
    }

    private void ForgetCheckIns()
    {
        lock (_gate)
        {
            (_lastCheckInAt, _lastCheckInStatus, _lastError) = (null, null, null);
            (_subscriptionInactive, _enrollmentRevoked) = (false, false);
        }
    }

    /// <summary>
    /// The service's refusals, an unreachable or timed-out service, and a credential the system
    /// would not keep. A cancellation by the caller is not one of them.
    /// </summary>
    private static bool IsServiceFailure(Exception ex, CancellationToken ct) =>
        ex is SentinelApiClient.ApiException or HttpRequestException or IOException
        || (ex is TaskCanceledException && !ct.IsCancellationRequested);

    private DeviceActionResult Refused(Exception ex)
    {
        var refusal = ex as SentinelApiClient.ApiException;
        // A 403 on the device's own credential means the service revoked this enrollment.
        if (refusal?.StatusCode == HttpStatusCode.Forbidden)
            lock (_gate) _enrollmentRevoked = true;
        var message = ex switch
        {
            SentinelApiClient.ApiException or IOException => ex.Message,
            TaskCanceledException => "The service took too long to answer.",
            _ => "Cannot reach the service.",
        };
        var wait = refusal?.RateLimitedFor is { } delay ? (int?)Math.Ceiling(delay.TotalSeconds) : null;
        return new DeviceActionResult(false, GetStatus(), message, wait);
    }

    private DeviceActionResult Refused(string error) => new(false, GetStatus(), error);

    private DeviceActionResult Done() => new(true, GetStatus());
}
