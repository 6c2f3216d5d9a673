// Stand-in for the cloud service: the routes the agent's SentinelApiClient and AiRelayService call,
// with their JSON shapes and error bodies ({ "error": { "code", "message" } }; a throttled request
// gets 429, Retry-After and a bare "detail"). Sign-in is a stand-in too: any non-empty id token
// names the account. AI answers are built from the request they answer.
using System.Text.Json;

namespace MelteNo.Stubs.CloudService;

public static class CloudServiceApp
{
    private static readonly HashSet<string> AiRoutes = ["chat", "followup", "guided", "feedback"];

    /// <summary>
    /// Builds the service on the URL the arguments give (--urls; port 0 picks a free one, read it
    /// back from Urls after start). Tests start it in-process and call the state directly.
    /// </summary>
    public static (WebApplication App, CloudState State) Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new CloudState();
        var app = builder.Build();
        var api = app.MapGroup("/api/v1");

        api.MapPost("/devices/enroll", async (HttpRequest request) =>
        {
            var account = BearerToken(request);
            if (account.Length == 0)
                return Error(401, "unauthorized", "Sign in to enroll this device.");
            return await EnrollAsync(request, state, account, null);
        });
        api.MapPost("/devices/enroll-with-token", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            var organization = state.SpendInstallToken(Text(body, "token"));
            return organization is null
                ? Error(400, "invalid_token", "This install token is not valid or was already used.")
                : await EnrollAsync(request, state, null, organization, body);
        });
        api.MapPost("/devices/accountless-enroll", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            var organization = state.OrganizationByCode(Text(body, "organization_code"));
            return organization is null
                ? Error(404, "unknown_organization", "No organization has this code.")
                : await EnrollAsync(request, state, null, organization, body);
        });

        api.MapPost("/devices/{deviceId}/check-in", async (string deviceId, HttpRequest request) =>
        {
            var (device, refusal) = Authenticate(request, state, deviceId);
            if (device is null)
                return refusal!;
            var body = await ReadObjectAsync(request);
            if (body is null)
                return Error(400, "invalid_request", "The check-in must be a JSON object.");
            lock (state.Gate)
            {
                device.CheckIns.Add(body.Value);
                device.LastSeen = DateTimeOffset.UtcNow;
                return Results.Json(new
                {
                    status = device.Paid ? "active" : "subscription_inactive",
                    last_seen = device.LastSeen,
                    organization_id = device.Organization?.Id,
                    organization_name = device.Organization?.Name,
                    acknowledged_anomalies = Array.Empty<string>(),
                    rejected_anomalies = Array.Empty<string>(),
                });
            }
        });

        api.MapPost("/feedback", async (HttpRequest request, HttpResponse response) =>
        {
            var (device, refusal) = Authenticate(request, state, null);
            if (device is null)
                return refusal!;
            var body = await ReadObjectAsync(request);
            if (Text(body, "category").Length == 0 || Text(body, "message").Length == 0)
                return Error(400, "invalid_request", "Feedback needs a category and a message.");
            lock (state.Gate)
            {
                var now = DateTimeOffset.UtcNow;
                var wait = device.LastFeedbackAt + CloudState.FeedbackInterval - now;
                if (wait > TimeSpan.Zero)
                {
                    var seconds = (int)Math.Ceiling(wait.Value.TotalSeconds);
                    response.Headers.RetryAfter = seconds.ToString();
                    return Results.Json(new { detail = $"Request was throttled. Expected available in {seconds} seconds." }, statusCode: 429);
                }
                device.LastFeedbackAt = now;
                device.Feedback.Add(body!.Value);
                return Results.Json(new { id = Guid.NewGuid().ToString(), created_at = now }, statusCode: 201);
            }
        });

        api.MapPost("/devices/{deviceId}/claim-account", (string deviceId, HttpRequest request) =>
        {
            var account = BearerToken(request);
            if (account.Length == 0)
                return Error(401, "unauthorized", "Sign in to claim this device.");
            var (device, refusal) = Authenticate(request, state, deviceId);
            if (device is null)
                return refusal!;
            lock (state.Gate)
            {
                if (device.Account is not null && device.Account != account)
                    return Error(409, "already_claimed", "This device is linked to another account.");
                device.Account = account;
            }
            return Results.Json(new { device_id = device.Id, account_id = account });
        });

        api.MapPost("/ai/{route}", async (string route, HttpRequest request) =>
        {
            if (!AiRoutes.Contains(route))
                return Error(404, "not_found", "Unknown AI route.");
            var (device, refusal) = Authenticate(request, state, null);
            if (device is null)
                return refusal!;
            if (!device.Paid)
                return Error(402, "subscription_inactive", "The AI Assistant needs an active subscription.");
            var body = await ReadObjectAsync(request);
            if (body is null)
                return Error(400, "invalid_request", "The request must be a JSON object.");
            var question = Text(body, "message");
            return Results.Json(new
            {
                route,
                answer = question.Length > 0 ? $"Stand-in answer ({route}) to: {question}" : $"Stand-in answer ({route}).",
                received = body,
            });
        });

        api.MapGet("/help/videos", (string? guides, string? os, string? lang, HttpRequest request) =>
        {
            var (device, refusal) = Authenticate(request, state, null);
            if (device is null)
                return refusal!;
            var names = (guides ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (names.Length == 0)
                return Error(400, "invalid_request", "Name at least one guide.");
            return Results.Json(new
            {
                videos = names.Select(guide => new { guide, os, lang, title = $"How to: {guide}" }),
            });
        });

        return (app, state);
    }

    private static async Task<IResult> EnrollAsync(
        HttpRequest request, CloudState state, string? account, Organization? organization, JsonElement? body = null)
    {
        body ??= await ReadObjectAsync(request);
        if (Text(body, "machine_name").Length == 0)
            return Error(400, "invalid_request", "The enrollment needs the machine's name.");
        var (device, created) = state.Enroll(Text(body, "machine_fingerprint"), account, organization);
        return Results.Json(new
        {
            device_id = device.Id,
            device_secret = device.Secret,
            status = "enrolled",
            created,
            organization_id = organization?.Id,
            organization_name = organization?.Name,
        }, statusCode: created ? 201 : 200);
    }

    /// <summary>
    /// Every device call carries X-Device-Id and X-Device-Secret; a path that names a device must
    /// name the same one. Unknown credentials are 401, a revoked device 403.
    /// </summary>
    private static (Device? Device, IResult? Refusal) Authenticate(HttpRequest request, CloudState state, string? pathDeviceId)
    {
        var id = request.Headers["X-Device-Id"].ToString();
        var secret = request.Headers["X-Device-Secret"].ToString();
        var device = state.Find(id);
        if (device is null || secret.Length == 0 || secret != device.Secret || (pathDeviceId is not null && pathDeviceId != id))
            return (null, Error(401, "invalid_device_credentials", "The device credentials are not valid."));
        if (device.Revoked)
            return (null, Error(403, "device_revoked", "This device's enrollment was revoked."));
        return (device, null);
    }

    private static string BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase) ? header["Bearer".Length..].Trim() : "";
    }

    /// <summary>Null when the body is not a JSON object.</summary>
    private static async Task<JsonElement?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            return body.ValueKind == JsonValueKind.Object ? body : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Text(JsonElement? body, string name) =>
        body is { } element && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim() : "";

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);
}
