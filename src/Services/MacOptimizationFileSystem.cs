using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>macOS: the per-user temp folder ($TMPDIR) and no recycle bin the agent empties, so
/// <see cref="IOptimizationFileSystem.HasRecycleBin"/> is false and the bin is never touched.</summary>
[SupportedOSPlatform("macos")]
public sealed class MacOptimizationFileSystem : OptimizationFileSystem
{
    public override int EmptyRecycleBin() =>
        throw new PlatformNotSupportedException("The agent empties the recycle bin on Windows only.");
}
