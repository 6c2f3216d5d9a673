/*
 * Carries an action identifier plus optional string-keyed parameters; Params may be null.
 */
namespace MelteNo.Core.Models;

public sealed record ActionExecuteRequest(
    string ActionId,
    Dictionary<string, string>? Params
);
