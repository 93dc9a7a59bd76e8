/*
 * Checks how SmartService.ReadSmartAsync turns a storage's SMART attributes into string
 * attributes. SATA counts are picked by ATA attribute id and NVMe values by name regardless of
 * case. Each failure case has its own error message. CreateStorage adds one SmartAttribute per
 * (id, name, raw) tuple.
 */
using System.Threading.Tasks;
using DiskInfoToolkit;
using DiskInfoToolkit.Enums.Interop;
using EasyDiskDiag.Services;
using Xunit;

namespace EasyDiskDiag.Tests;

public class SmartServiceTests
{
    private static Storage CreateStorage(StorageBusType busType, params (byte Id, string Name, ulong Raw)[] attributes)
    {
        var smart = new SmartData();
        foreach (var (id, name, raw) in attributes)
        {
            smart.SmartAttributes.Add(new SmartAttribute
            {
                Info = new SmartAttributeInfo { ID = id, Name = name },
                Attribute = new SmartAttributeValue { RawValueULong = raw }
            });
        }

        return new Storage { BusType = busType, Smart = smart };
    }

    [Fact]
    public async Task ReadSmartAsync_FillsSataCountsByAtaId()
    {
        // Ids 0x05 and 0xC5 supply the reallocated and pending counts. A raw 0 gives has_ NO,
        // while 3 gives YES. With no uncorrectable attribute, its count key is absent but its has_
        // flag is still NO.
        var storage = CreateStorage(StorageBusType.Sata, (0x09, "Power-On Hours", 1200), (0x05, "Reallocated Sectors Count", 3), (0xC5, "Current Pending Sector Count", 0));

        var result = await new SmartService().ReadSmartAsync(storage);

        Assert.True(result.Success);
        Assert.Equal("3", result.Attributes["reallocated_sector_count"]);
        Assert.Equal("YES", result.Attributes["has_reallocated_sector_count"]);
        Assert.Equal("0", result.Attributes["current_pending_sector_count"]);
        Assert.Equal("NO", result.Attributes["has_current_pending_sector_count"]);
        Assert.False(result.Attributes.ContainsKey("uncorrectable_sector_count"));
        Assert.Equal("NO", result.Attributes["has_uncorrectable_sector_count"]);
    }

    [Theory]
    [InlineData(100, "YES")]
    [InlineData(99, "NO")]
    public async Task ReadSmartAsync_FillsNvmeValuesByNameIgnoringCase(ulong percentageUsed, string wearWarning)
    {
        // Here id 0x05 is percentage used, and no reallocated key appears, so NVMe ids are not
        // read as ATA ids. The wear flag is YES at 100 and NO at 99.
        var storage = CreateStorage(StorageBusType.NVMe, (0x01, "critical warning", 2), (0x05, "PERCENTAGE USED", percentageUsed));

        var result = await new SmartService().ReadSmartAsync(storage);

        Assert.True(result.Success);
        Assert.Equal("2", result.Attributes["nvme_critical_warning"]);
        Assert.Equal(percentageUsed.ToString(), result.Attributes["nvme_percentage_used"]);
        Assert.Equal(wearWarning, result.Attributes["has_nvme_percentage_used_warning"]);
        Assert.False(result.Attributes.ContainsKey("reallocated_sector_count"));
    }

    [Theory]
    [InlineData("no storage", "対象ストレージが指定されていません。")]
    [InlineData("no smart", "SMART情報を取得できませんでした。")]
    [InlineData("no attributes", "SMART属性が取得できませんでした。")]
    public async Task ReadSmartAsync_FailsWithItsOwnMessage(string storageCase, string errorMessage)
    {
        // These cases are a null storage, a storage without SmartData, and SmartData with an empty
        // attribute list.
        var storage = storageCase switch
        {
            "no storage" => null,
            "no smart" => new Storage { BusType = StorageBusType.Sata },
            _ => CreateStorage(StorageBusType.Sata)
        };

        // The ! lets the null case reach the method without a nullable warning.
        var result = await new SmartService().ReadSmartAsync(storage!);

        Assert.False(result.Success);
        Assert.Equal(errorMessage, result.ErrorMessage);
    }
}
