namespace MelteNo.Core.Services;

/// <summary>Lets an action that changes a maintenance signal (the recycle bin, a browser cache) drop the cached signals.</summary>
public interface IMaintenanceSignalsInvalidation
{
    void Invalidate();
}
