namespace MelteNo.Core.Services;

/// <summary>The cloud-storage sync roots registered on the machine.</summary>
public interface ISyncRootRegistry
{
    IReadOnlyList<string> RegistrationNames();

    SyncRootRegistration? Read(string keyName);

    string? ResolveIndirectString(string resource);
}
