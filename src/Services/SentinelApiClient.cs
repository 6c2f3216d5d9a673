/*
 * Wraps a device-facing HTTP API: each public method posts JSON to a path under the base URL,
 * attaches its credentials, and either returns the deserialized reply or throws an ApiException.
 * Credentials vary by call: a bearer ID token for enrollment and claiming, device id and secret
 * headers for check-in, feedback and claiming, and none for token and accountless enrollment. All
 * failures pass through ErrorFrom and ReadErrorDetail. These turn the status and body into one
 * user-facing message, and on a 429 they also give a wait time taken from Retry-After.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

public sealed class SentinelApiClient
{
    /// <summary>
    /// The HttpClient comes from the caller and is never disposed here.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public SentinelApiClient(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Serializes with default System.Text.Json options and sends it as UTF-8 with an
    /// application/json content type.
    /// </summary>
    private static StringContent JsonBody<T>(T value)
    {
        var json = JsonSerializer.Serialize(value);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    public async Task<EnrollApiResponse> EnrollAsync(string idToken, EnrollApiRequest body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v1/devices/enroll")
        {
            Content = JsonBody(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorFrom(response, ct);
        }

        var result = await response.Content.ReadFromJsonAsync<EnrollApiResponse>(ct);
        // A success status with a body that deserializes to null still throws, carrying that
        // success code.
        return result ?? throw new ApiException("Empty enrollment response.", response.StatusCode);
    }

    public async Task<EnrollApiResponse> EnrollWithTokenAsync(
        EnrollWithTokenApiRequest body, CancellationToken ct)
    {
        // Unlike EnrollAsync, no Authorization header is set here.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v1/devices/enroll-with-token")
        {
            Content = JsonBody(body)
        };

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorFrom(response, ct);
        }

        var result = await response.Content.ReadFromJsonAsync<EnrollApiResponse>(ct);
        return result ?? throw new ApiException("Empty enrollment response.", response.StatusCode);
    }

    public Task<EnrollApiResponse> EnrollAccountlessAsync(
        AccountlessOrganizationEnrollmentApiRequest body, CancellationToken ct) =>
        PostEnrollmentAsync("/api/v1/devices/accountless-enroll", body, ct);

    /// <summary>
    /// Built on HttpClient.PostAsync, so it cannot add per-request headers; it fits only
    /// enrollments that need no credentials beyond the body.
    /// </summary>
    private async Task<EnrollApiResponse> PostEnrollmentAsync<T>(
        string path, T body, CancellationToken ct)
    {
        using var response = await _http.PostAsync($"{_baseUrl}{path}", JsonBody(body), ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorFrom(response, ct);
        }

        var result = await response.Content.ReadFromJsonAsync<EnrollApiResponse>(ct);
        return result ?? throw new ApiException("Empty enrollment response.", response.StatusCode);
    }

    public async Task<CheckInApiResponse> CheckInAsync(
        string deviceId, string deviceSecret, CheckInApiRequest body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v1/devices/{deviceId}/check-in")
        {
            Content = JsonBody(body)
        };
        // The device id travels in both the path and a header.
        request.Headers.Add("X-Device-Id", deviceId);
        request.Headers.Add("X-Device-Secret", deviceSecret);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorFrom(response, ct);
        }

        var result = await response.Content.ReadFromJsonAsync<CheckInApiResponse>(ct);
        return result ?? throw new ApiException("Empty check-in response.", response.StatusCode);
    }

    public async Task<FeedbackApiResponse> SubmitFeedbackAsync(
        string deviceId, string deviceSecret, FeedbackApiRequest body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v1/feedback")
        {
            Content = JsonBody(body)
        };
        request.Headers.Add("X-Device-Id", deviceId);
        request.Headers.Add("X-Device-Secret", deviceSecret);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorFrom(response, ct);
        }

        var result = await response.Content.ReadFromJsonAsync<FeedbackApiResponse>(ct);
        return result ?? throw new ApiException("Empty feedback response.", response.StatusCode);
    }

    public async Task ClaimAccountAsync(
        string idToken, string deviceId, string deviceSecret, CancellationToken ct)
    {
        // Has no body and returns nothing; success is simply the absence of an exception.
        using var request = new HttpRequestMessage(
            HttpMethod.Post, $"{_baseUrl}/api/v1/devices/{deviceId}/claim-account");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Headers.Add("X-Device-Id", deviceId);
        request.Headers.Add("X-Device-Secret", deviceSecret);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorFrom(response, ct);
        }
    }

    private static async Task<ApiException> ErrorFrom(
        HttpResponseMessage response, CancellationToken ct)
    {
        // Reading the detail consumes the response body, so it must run before the response is
        // disposed by the caller's using.
        var (message, throttled) = await ReadErrorDetail(response, ct);
        return new ApiException(message, response.StatusCode)
        {
            RateLimitedFor = throttled ? response.Headers.RetryAfter?.Delta ?? TimeSpan.Zero : null
        };
    }

    /// <summary>
    /// Gives other callers in the assembly the same message rules without building an exception.
    /// </summary>
    internal static async Task<string> ReadError(HttpResponseMessage response, CancellationToken ct) =>
        (await ReadErrorDetail(response, ct)).Message;

    private static async Task<(string Message, bool Throttled)> ReadErrorDetail(
        HttpResponseMessage response, CancellationToken ct)
    {
        // Throttled travels with the message so that FallbackMessage and ErrorFrom agree on
        // whether this was a 429.
        var throttled = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests;
        try
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(content))
            {
                return FallbackMessage();
            }

            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("error", out var err) &&
                        err.ValueKind == JsonValueKind.Object &&
                        err.TryGetProperty("message", out var msg) &&
                        msg.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(msg.GetString()))
                    {
                        // A structured error message wins even on a 429, which still counts as
                        // throttled, so the exception carries RateLimitedFor.
                        return (msg.GetString()!, throttled);
                    }

                    // An exhausted limit is a status, not a failure: say how long to wait,
                    // not the framework's throttle wording around a bare number like "1".
                    if (!throttled && root.TryGetProperty("detail", out var detail) &&
                        detail.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(detail.GetString()))
                    {
                        return (detail.GetString()!, false);
                    }
                }

                // Valid JSON without a usable error.message or detail, such as an array or an
                // object with other fields, falls back to the status-based message.
                return FallbackMessage();
            }
            catch (JsonException)
            {
                // fall through to plain text
            }

            // A body that is not JSON is shown as plain text, cut to its first 300 characters. On
            // a 429 the wait-time message is used instead.
            return throttled
                ? FallbackMessage()
                : (content.Length > 300 ? content[..300] : content, false);
        }
        catch
        {
            // Any exception while reading the body, cancellation included, yields the fallback
            // instead of escaping.
            return FallbackMessage();
        }

        (string Message, bool) FallbackMessage() =>
            throttled
                ? (TooManyRequestsMessage(response.Headers.RetryAfter?.Delta), true)
                : ($"Request failed ({(int)response.StatusCode}).", false);
    }

    /// <summary>
    /// Picks the coarsest unit that still stays under 120. For example, 90 s reads "90 seconds".
    /// 119.5 s rounds up to 120 seconds and so becomes ceil(1.99) = 2 minutes. 7200 s is 120
    /// minutes and so becomes 2 hours.
    /// </summary>
    private static string TooManyRequestsMessage(TimeSpan? wait)
    {
        if (wait is not { } delay || delay <= TimeSpan.Zero)
        {
            return "Too many requests. Please wait a moment and try again.";
        }

        // Rounds up, so 1.2 s reads as 2 seconds and the client never retries too early.
        var seconds = (int)Math.Ceiling(delay.TotalSeconds);
        if (seconds < 120)
        {
            return seconds == 1
                ? "Too many requests. Please try again in 1 second."
                : $"Too many requests. Please try again in {seconds} seconds.";
        }

        var minutes = (int)Math.Ceiling(delay.TotalMinutes);
        return minutes < 120
            ? $"Too many requests. Please try again in {minutes} minutes."
            : $"Too many requests. Please try again in {(int)Math.Ceiling(delay.TotalHours)} hours.";
    }

    /// <summary>
    /// Thrown by every public call for a non-success status or an empty reply; Message is already
    /// suitable for display.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public ApiException(string message, System.Net.HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// The HTTP status of the response; it is a success code when the reply body was empty.
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; }

        /// <summary>How long the server asked the client to back off, when it limited the request.</summary>
        public TimeSpan? RateLimitedFor { get; init; }
    }
}
