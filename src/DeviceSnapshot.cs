/*
 * Holds the identifying fields of one disk and derives the key that DeviceScanner.GetNewDevices
 * uses to match the same disk across scans.
 */
using System.Runtime.InteropServices;
using DiskInfoToolkit;
using System.Collections.Concurrent;

namespace EasyDiskDiag;

public class DeviceSnapshot
{
    public string DeviceId { get; set; } = string.Empty;
    public string PnpDeviceId { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string InterfaceType { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;

    /// <summary>
    /// Whitespace-only IDs count as empty, so the key falls through to the next choice, ending at
    /// Model|SerialNumber|InterfaceType.
    /// </summary>
    public string GetCompareKey()
    {
        if (!string.IsNullOrWhiteSpace(PnpDeviceId))
        {
            return PnpDeviceId;
        }

        if (!string.IsNullOrWhiteSpace(DeviceId))
        {
            return DeviceId;
        }

        return $"{Model}|{SerialNumber}|{InterfaceType}";
    }

    public override string ToString()
    {
        return $"{Model} / {InterfaceType} / {DeviceId}";
    }
}
