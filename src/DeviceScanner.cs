using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DiskInfoToolkit;
using System.Collections.Concurrent;

namespace EasyDiskDiag;

public static class DeviceScanner
{
    public static Task<List<DeviceSnapshot>> ScanAsync()
    {
        return Task.FromResult(new List<DeviceSnapshot>());
    }

    /// <summary>
    /// Returns entries of after whose key is absent from before, in after's order, duplicates kept;
    /// removed devices are not reported.
    /// </summary>
    public static List<DeviceSnapshot> GetNewDevices(
        List<DeviceSnapshot> before,
        List<DeviceSnapshot> after)
    {
        // A hash set gives constant-time lookups instead of rescanning before for each device.
        HashSet<string> beforeKeys = before
            .Select(x => x.GetCompareKey())
            .ToHashSet();

        return after
            .Where(x => !beforeKeys.Contains(x.GetCompareKey()))
            .ToList();
    }
}
