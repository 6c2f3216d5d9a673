// STAND-IN, not part of the agent: this machine's processes through System.Diagnostics.Process, in
// place of the macOS libproc list, for the stand-in platform. I/O bytes come from /proc/PID/io
// where it can be read (rchar + wchar: the bytes the process asked to read and write).
using System.Diagnostics;

namespace MelteNo.Core.Services;

internal sealed class StandInProcessList : ISystemProcessList
{
    public IReadOnlyList<SystemProcessEntry> Read()
    {
        var result = new List<SystemProcessEntry>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    result.Add(new SystemProcessEntry(process.Id, process.ProcessName, process.WorkingSet64,
                        process.TotalProcessorTime, process.StartTime, process.SessionId, IoBytes(process.Id)));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process ended between the listing and the read.
                }
            }
        }
        return result;
    }

    private static long IoBytes(int pid)
    {
        try
        {
            return File.ReadLines($"/proc/{pid}/io")
                .Where(line => line.StartsWith("rchar:", StringComparison.Ordinal) || line.StartsWith("wchar:", StringComparison.Ordinal))
                .Sum(line => long.Parse(line.AsSpan(6).Trim()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return 0;
        }
    }
}
