namespace MelteNo.Core.Services;


/// <summary>One application with a newer release published. <c>Installed</c> and <c>Available</c>
/// are the two versions exactly as winget printed them.</summary>
public sealed record AvailableUpdate(string Name, string Id, string Installed, string Available);
