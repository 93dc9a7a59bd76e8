/*
 * Lists physical disks through StorageManager and finds the disks that appeared between two scans.
 * A caller takes one ScanAsync snapshot before a change and one after, then passes both to
 * GetNewDevices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DiskInfoToolkit;
using System.Collections.Concurrent;

namespace EasyDiskDiag;

public static class DeviceScanner
{
    /// <summary>
    /// Reloads the storage list off the calling thread and returns one snapshot per storage, in
    /// StorageManager._Storages order.
    /// </summary>
    public static Task<List<DeviceSnapshot>> ScanAsync()
    {
        return Task.Run(() =>
        {
            StorageManager.ReloadStorages();

            return StorageManager._Storages
                .Select(x => new DeviceSnapshot
                {
                    DeviceId = $@"\\.\PhysicalDrive{x.DriveNumber}",
                    Model = x.Model ?? string.Empty,
                    SerialNumber = x.SerialNumber ?? string.Empty,
                    InterfaceType = x.BusType.ToString()
                })
                .ToList();
        });
    }

    /// <summary>
    /// Returns the entries in after whose compare key is missing from before; disks that
    /// disappeared are not reported, and duplicates in after are all kept. ScanAsync never fills
    /// PnpDeviceId, so the keys are paths such as \\.\PhysicalDrive2, and a new disk that takes a
    /// departed disk's number is not returned.
    /// </summary>
    public static List<DeviceSnapshot> GetNewDevices(
        List<DeviceSnapshot> before,
        List<DeviceSnapshot> after)
    {
        HashSet<string> beforeKeys = before
            .Select(x => x.GetCompareKey())
            .ToHashSet();

        return after
            .Where(x => !beforeKeys.Contains(x.GetCompareKey()))
            .ToList();
    }
}
