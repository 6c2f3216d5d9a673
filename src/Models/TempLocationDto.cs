/*
 * Immutable record of a path's total size in bytes and its file count.
 */
namespace MelteNo.Core.Models;

public sealed record TempLocationDto(string Path, long SizeBytes, int FileCount);
