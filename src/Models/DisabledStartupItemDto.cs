/*
 * Same fields as DisableableStartupItemDto, but records of the two types never compare equal.
 */
namespace MelteNo.Core.Models;

public sealed record DisabledStartupItemDto(string Name, string Command);
