namespace MelteNo.Core.Models;

/// <summary>Body for POST /api/v1/device/account/claim (API uses IdToken).</summary>
public sealed record ClaimAccountRequest(string IdToken);
