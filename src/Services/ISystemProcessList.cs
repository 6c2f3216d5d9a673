namespace MelteNo.Core.Services;

/// <summary>Every process on the machine, read in one pass.</summary>
public interface ISystemProcessList
{
    IReadOnlyList<SystemProcessEntry> Read();
}
