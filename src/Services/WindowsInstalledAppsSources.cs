namespace MelteNo.Core.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using Microsoft.Win32;

/// <summary>Windows sources: the uninstall registry hives for the inventory, and winget for updates.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstalledAppsSources : IInstalledAppsSources
{
    /// <summary>Generous for winget's own query, since it can be slow, but bounded so a wedged
    /// process is killed rather than waited on.</summary>
    private static readonly TimeSpan UpgradeTimeout = TimeSpan.FromSeconds(90);

    private const string UninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    /// <summary>Reads the 64-bit and 32-bit machine hives and the user hive; null when none of
    /// them could be read.</summary>
    public IReadOnlyList<InstalledApp>? ReadInstalledApps()
    {
        // Several keys can share one display name. Keep one entry per name: the largest
        // known size, otherwise the first encountered in this machine-then-user order.
        var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        // Stays false when every hive lacks the key or throws, so a wholly unreadable registry
        // returns null rather than an empty list that would claim zero applications.
        var readAnyHive = false;

        // Both machine views are read because 32-bit installers register under the redirected
        // view; an application present in both collapses to one entry through the name-keyed
        // dictionary.
        var hiveViews = new (RegistryHive Hive, RegistryView View)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };

        foreach (var (hive, view) in hiveViews)
        {
            try
            {
                using var uninstallKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(UninstallPath);
                if (uninstallKey is null)
                {
                    continue;
                }

                readAnyHive = true;

                foreach (var subName in uninstallKey.GetSubKeyNames())
                {
                    using var entry = uninstallKey.OpenSubKey(subName);
                    if (entry is null)
                    {
                        continue;
                    }

                    if (Describe(entry) is not { } app)
                    {
                        continue;
                    }

                    // A later duplicate replaces the held entry only when strictly larger, so an
                    // unmeasured duplicate (treated as 0) never displaces a measured one, and
                    // equal sizes keep the first seen.
                    if (apps.TryGetValue(app.Name, out var existing)
                        && (app.SizeMb ?? 0) <= (existing.SizeMb ?? 0))
                    {
                        continue;
                    }

                    apps[app.Name] = app;
                }
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // This hive could not be read. The others still can be, independently.
            }
        }

        return readAnyHive ? apps.Values.ToList() : null;
    }

    /// <summary>Null when the key is not an application's identity, rather than an entry to guess
    /// at — an invented application name is the failure this count must not produce.</summary>
    internal static InstalledApp? Describe(RegistryKey entry)
    {
        if (entry.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Entries marked as system components are not listed.
        if (entry.GetValue("SystemComponent") is int sysComp && sysComp == 1)
        {
            return null;
        }

        // Any string value counts, including an empty one, since only the value's presence is
        // tested.
        if (entry.GetValue("ParentKeyName") is string)
        {
            // ARP's component-to-knowledge-base identity, not a separately
            // uninstallable catalogue entry.
            return null;
        }

        if (entry.GetValue("ReleaseType") is string releaseType
            && releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // EstimatedSize is in kilobytes; 1536 KB rounds to 2 MB, and anything under 512 KB rounds
        // to 0 rather than null, while a missing or non-positive value stays null as unmeasured.
        var size = entry.GetValue("EstimatedSize") is int kb && kb > 0
            ? (int?)Math.Round(kb / 1024.0)
            : null;

        // Only an exact eight-digit yyyyMMdd value is accepted, so "20240315" becomes
        // "2024-03-15"; any other shape leaves the date null instead of guessing the format.
        var installed = entry.GetValue("InstallDate") is string raw
            && DateTime.TryParseExact(
                raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;

        var publisher = entry.GetValue("Publisher") as string;
        return new InstalledApp(name.Trim(), string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(), size, installed);
    }

    /// <summary>True; a missing or failing winget shows up as a failed read.</summary>
    public bool CanCheckUpdates => true;

    /// <summary>Null when the manager failed, which is the case a machine with nothing pending
    /// cannot produce.</summary>
    public IReadOnlyList<AvailableUpdate>? ReadAvailableUpdates()
    {
        var winget = WingetLocator.Find();
        if (winget is null)
        {
            return null;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = winget,
                WorkingDirectory = Environment.SystemDirectory,
                ArgumentList = { "upgrade", "--accept-source-agreements", "--disable-interactivity" },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            if (process is null)
            {
                return null;
            }

            // Both streams are drained concurrently before waiting; a full, unread pipe would
            // block winget and turn a normal run into a timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // On timeout the whole tree is killed so no child of winget outlives the call; the
            // kill can race a process that just exited, which the empty catch absorbs.
            if (!process.WaitForExit(UpgradeTimeout))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return null;
            }

            // Reached only after exit, so the stdout task has completed or is about to, and
            // blocking on it here cannot wait on a live process.
            return InstalledAppsService.ParseUpgradeTable(output.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }
}
