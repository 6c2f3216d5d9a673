using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class StorageScanServiceTests
{
    [Fact]
    public void Cancel_stops_a_running_scan()
    {
        // The token is checked between entries, and a folder of many files is still being walked
        // when the cancel follows the start.
        using var folder = new TempDir();
        var root = folder.Path;
        for (var i = 0; i < 5000; i++) File.Create(Path.Combine(root, $"{i}.txt")).Dispose();
        var storage = new StorageScanService();
        var id = storage.StartScan(new StorageScanRequest(root, null, null)).ScanId;

        storage.Cancel(id);

        SpinWait.SpinUntil(() => storage.GetStatus(id)!.State != "running", TimeSpan.FromSeconds(30));
        Assert.Equal("cancelled", storage.GetStatus(id)!.State);
    }

    [Fact]
    public void A_saved_drive_tree_is_listed_for_its_own_volume_and_read_back()
    {
        using var folder = new TempDir();
        var store = LastStorageScanStore.BesideHistory(folder.File("history.db"));
        var at = DateTimeOffset.UnixEpoch;
        var root = new StorageScanNodeDto(@"C:\", @"C:\", 5, 1, true, [new("Users", @"C:\Users", 5, 1, true, [])]);
        store.Save(LastStorageScanStore.Summarize(root, at, at) with { VolumeSerial = 7 });
        store.SaveTree(new StorageSavedScanTreeDto(@"C:\", at, at, 2, 5, root, VolumeSerial: 7));

        Assert.Equal([new StorageSavedScanDto(@"C:\", at)], new StorageScanService(store, volumeSerial: _ => 7).ListSaved());
        // The same letter on another volume is another disk.
        Assert.Empty(new StorageScanService(store, volumeSerial: _ => 8).ListSaved());
        Assert.Equal(@"C:\Users", Assert.Single(store.ReadTree(@"c:\")!.Root.Children).Path);
    }
}
