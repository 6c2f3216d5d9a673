namespace MelteNo.Core.Services;

/// <summary>One component's mean for the hour starting at <c>Ts</c> (Unix seconds).</summary>
public sealed record HourPoint(string Key, long Ts, double Mean);

/// <summary>One process's memory in the slot at <c>Ts</c> (Unix seconds).</summary>
public sealed record ProcessPoint(long Ts, string Name, double MemoryMb);
