using System.Text.Json.Serialization;

namespace MelteNo.Core.Models;

/// <summary>
/// Body for POST /api/v1/device/feedback.
/// </summary>
public sealed record SubmitFeedbackRequest(
    string Category,
    string Message,
    [property: JsonPropertyName("contact_email")] string? ContactEmail,
    string? Rating = null,
    [property: JsonPropertyName("may_contact")] bool MayContact = false);
