using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Forwards an AI-panel request to the managed service's /api/v1/ai relay, signed with the device
/// credential.
/// </summary>
public sealed class AiRelayService
{
    /// <summary>The AI routes the relay accepts. The videos relay is not one of them.</summary>
    public static readonly IReadOnlySet<string> Routes =
        new HashSet<string>(["chat", "followup", "guided", "feedback"], StringComparer.Ordinal);

    /// <summary>The resolution loop can take close to a minute, so the timeout is generous.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<DeviceIdentity?> _loadIdentity;

    public AiRelayService(HttpClient http, string baseUrl, Func<DeviceIdentity?> loadIdentity)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _loadIdentity = loadIdentity;
    }

    public async Task<AiRelayResult> RelayAsync(string route, string body, CancellationToken ct)
    {
        // The route is checked against the fixed set before any URL is built, so only the four
        // listed paths can be reached through this call.
        if (!Routes.Contains(route))
            return AiRelayResult.Error(HttpStatusCode.NotFound, "not_found", "Unknown AI route.");
        // The identity is loaded per request, so enrolment that happens after construction takes
        // effect without rebuilding the service.
        var identity = _loadIdentity();
        if (identity is null)
            return AiRelayResult.Error(HttpStatusCode.Conflict, "device_not_enrolled", "This device is not enrolled.");

        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/ai/" + route)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        // The body is forwarded as given; it is not parsed or validated here.
        return await SendAsync(request, identity, ct);
    }

    /// <summary>
    /// The GET. It takes the guide names on the query string, since the request carries no body.
    /// </summary>
    public async Task<AiRelayResult> RelayHelpVideosAsync(string guides, string os, string lang, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(guides))
            return AiRelayResult.Error(HttpStatusCode.BadRequest, "invalid_request", "Name at least one guide.");
        var identity = _loadIdentity();
        if (identity is null)
            return AiRelayResult.Error(HttpStatusCode.Conflict, "device_not_enrolled", "This device is not enrolled.");

        // Each value is escaped, so commas or ampersands in guide names stay inside their
        // parameter.
        var query = new List<string> { "guides=" + Uri.EscapeDataString(guides) };
        if (!string.IsNullOrWhiteSpace(os)) query.Add("os=" + Uri.EscapeDataString(os));
        if (!string.IsNullOrWhiteSpace(lang)) query.Add("lang=" + Uri.EscapeDataString(lang));

        using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/v1/help/videos?" + string.Join('&', query));
        return await SendAsync(request, identity, ct);
    }

    private async Task<AiRelayResult> SendAsync(HttpRequestMessage request, DeviceIdentity identity, CancellationToken ct)
    {
        // Credentials go in headers on every request, so both relays authenticate the same way.
        request.Headers.Add("X-Device-Id", identity.DeviceId);
        request.Headers.Add("X-Device-Secret", identity.DeviceSecret);
        try
        {
            using var response = await _http.SendAsync(request, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            // Any status from the service, including errors, is passed through with its body
            // rather than raised as an exception.
            return new AiRelayResult((int)response.StatusCode, json);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AiRelayResult.Error(HttpStatusCode.GatewayTimeout, "provider_timeout", "The AI Assistant took too long to answer.");
        }
        catch (HttpRequestException)
        {
            return AiRelayResult.Error(HttpStatusCode.BadGateway, "network_unreachable", "Cannot reach the 365 IT Guard service.");
        }
    }
}

/// <summary>A status plus the service's JSON body, passed back to the caller verbatim.</summary>
public sealed record AiRelayResult(int Status, string Json)
{
    /// <summary>
    /// Local errors use the same { error: { code, message } } shape, so callers parse one format.
    /// </summary>
    public static AiRelayResult Error(HttpStatusCode status, string code, string message) =>
        new((int)status, System.Text.Json.JsonSerializer.Serialize(new { error = new { code, message } }));
}
