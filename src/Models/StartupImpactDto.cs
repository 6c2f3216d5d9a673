/*
 * Immutable startup impact: a level, CPU milliseconds, I/O bytes and measurement time.
 */
using System;

namespace MelteNo.Core.Models;

public sealed record StartupImpactDto(string Level, long CpuMilliseconds, long IoBytes, DateTimeOffset MeasuredAt);
