/*
 * Holds the fixed snake_case strings that report how an action ended, so callers compare against
 * shared constants rather than repeating literals.
 */
namespace MelteNo.Core.Models;

public static class ActionResultCodes
{
    /// <summary>
    /// Values are matched as exact lowercase strings, so changing any literal changes the meaning
    /// of results already produced or exchanged.
    /// </summary>
    public const string Completed = "completed";
    public const string NoOp = "no_op";
    public const string InvalidAction = "invalid_action";
    public const string InvalidParameters = "invalid_parameters";
    public const string Unsupported = "unsupported";
    public const string NotFound = "not_found";
    public const string TargetExists = "target_exists";
    public const string ProtectedTarget = "protected_target";
    public const string BrowserInUse = "browser_in_use";
    public const string ProcessChanged = "process_changed";
    public const string UserInteractionRequired = "user_interaction_required";
    public const string NetworkRequired = "network_required";
    public const string RebootRequired = "reboot_required";
    public const string Cancelled = "cancelled";
    public const string ExecutionFailed = "execution_failed";
    public const string ElevationRequired = "elevation_required";
    public const string StillRunning = "still_running";
    public const string Started = "started";
}
