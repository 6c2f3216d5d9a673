namespace MelteNo.Core.Services;

using System;

/// <summary>What the issue monitor says is wrong right now, and since when that has been true of it.</summary>
public sealed record ActiveIssue(DetectedIssue Issue, DateTimeOffset Since);
