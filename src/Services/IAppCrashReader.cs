/*
 * Contract for reading app crashes recorded since a given point in time.
 */
using System;

namespace MelteNo.Core.Services;

public interface IAppCrashReader
{
    AppCrashReadResult Read(DateTimeOffset since);
}
