using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

/// <summary>A process list that hands out the given snapshots in turn, repeating the last; none is an empty list.</summary>
internal sealed class ProcessSnapshots(params SystemProcessEntry[][] reads) : ISystemProcessList
{
    private int _next;
    public IReadOnlyList<SystemProcessEntry> Read() => reads.Length == 0 ? [] : reads[Math.Min(_next++, reads.Length - 1)];
}
