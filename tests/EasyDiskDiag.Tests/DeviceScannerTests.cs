/*
 * Checks DeviceScanner against storages put into StorageManager._Storages. A scan turns each
 * storage into a snapshot with a PhysicalDrive device id, and GetNewDevices compares two scans. A
 * second test pins the order of fields that GetCompareKey prefers.
 */
using System.Threading.Tasks;
using DiskInfoToolkit;
using DiskInfoToolkit.Enums.Interop;
using Xunit;

namespace EasyDiskDiag.Tests;

public class DeviceScannerTests
{
    [Fact]
    public async Task ScanAsync_ListsTheStoragesAndGetNewDevicesFindsTheOneAttachedSince()
    {
        StorageManager._Storages.Clear();
        StorageManager._Storages.Add(new Storage { Model = "Disk A", SerialNumber = "SN-A", BusType = StorageBusType.Sata, DriveNumber = 0 });
        // Disk B has no SerialNumber, and the scan is expected to report it as an empty string.
        StorageManager._Storages.Add(new Storage { Model = "Disk B", BusType = StorageBusType.NVMe, DriveNumber = 1 });

        var before = await DeviceScanner.ScanAsync();
        // Disk C is added between the two scans, so it should be the only device GetNewDevices
        // returns.
        StorageManager._Storages.Add(new Storage { Model = "Disk C", SerialNumber = "SN-C", BusType = StorageBusType.Usb, DriveNumber = 2 });
        var after = await DeviceScanner.ScanAsync();

        Assert.Collection(before,
            x => Assert.Equal((@"\\.\PhysicalDrive0", "Disk A", "SN-A", "Sata"), (x.DeviceId, x.Model, x.SerialNumber, x.InterfaceType)),
            x => Assert.Equal((@"\\.\PhysicalDrive1", "Disk B", "", "NVMe"), (x.DeviceId, x.Model, x.SerialNumber, x.InterfaceType)));
        var added = Assert.Single(DeviceScanner.GetNewDevices(before, after));
        Assert.Equal("Disk C", added.Model);
    }

    /// <summary>
    /// Whitespace-only ids count as missing: "  " falls through to the device id, and " " falls
    /// through to model, serial and bus joined by "|".
    /// </summary>
    [Theory]
    [InlineData("USB\\VID_0781", @"\\.\PhysicalDrive2", "USB\\VID_0781")]
    [InlineData("  ", @"\\.\PhysicalDrive2", @"\\.\PhysicalDrive2")]
    [InlineData("", " ", "Disk C|SN-C|Usb")]
    public void GetCompareKey_PrefersPnpIdThenDeviceIdThenModelSerialInterface(string pnpDeviceId, string deviceId, string key)
    {
        var snapshot = new DeviceSnapshot { PnpDeviceId = pnpDeviceId, DeviceId = deviceId, Model = "Disk C", SerialNumber = "SN-C", InterfaceType = "Usb" };

        Assert.Equal(key, snapshot.GetCompareKey());
    }
}
