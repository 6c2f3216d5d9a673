namespace MelteNo.Core.Services;

/// <summary>A Start Menu shortcut and the executable it launches.</summary>
/// <param name="Name">The shortcut's name.</param>
/// <param name="Target">The executable it launches.</param>
public sealed record StartMenuShortcut(string Name, string Target);
