// Stand-in for the DiskInfoToolkit library: only the members that EasyDiskDiag calls. It reaches no
// disk; the storages are the ones put into StorageManager._Storages.
using System.Collections.Generic;
using DiskInfoToolkit.Enums.Interop;

namespace DiskInfoToolkit.Enums.Interop
{
    public enum StorageBusType
    {
        Unknown = 0,
        Sata,
        Usb,
        NVMe
    }
}

namespace DiskInfoToolkit
{
    public static class StorageManager
    {
        public static List<Storage> _Storages { get; } = new List<Storage>();

        /// <summary>
        /// The real library lists the attached disks here; the stand-in has none of its own, so
        /// _Storages keeps what was put into it.
        /// </summary>
        public static void ReloadStorages()
        {
        }
    }

    public class Storage
    {
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
        public StorageBusType BusType { get; set; }
        public ulong TotalSize { get; set; }
        public int DriveNumber { get; set; }
        public List<Partition> Partitions { get; set; } = new List<Partition>();
        public SmartData? Smart { get; set; }

        /// <summary>
        /// The real library re-reads the disk here; the stand-in has no disk and keeps what was set.
        /// </summary>
        public void Update()
        {
        }
    }

    public class Partition
    {
        public char? DriveLetter { get; set; }
    }

    public class SmartData
    {
        public List<SmartAttribute> SmartAttributes { get; set; } = new List<SmartAttribute>();
    }

    public class SmartAttribute
    {
        public SmartAttributeInfo Info { get; set; } = new SmartAttributeInfo();
        public SmartAttributeValue Attribute { get; set; } = new SmartAttributeValue();
    }

    public class SmartAttributeInfo
    {
        public byte ID { get; set; }
        public string Name { get; set; } = "";
    }

    public class SmartAttributeValue
    {
        public ulong RawValueULong { get; set; }

        /// <summary>
        /// The low 32 bits of the raw value.
        /// </summary>
        public uint RawValueUInt => (uint)RawValueULong;
    }
}
