/*
 * Record whose only member, Ids, is an array of notification id strings.
 */
namespace MelteNo.Core.Services;

public sealed record NotificationAckRequest(string[] Ids);
