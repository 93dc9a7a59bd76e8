/*
 * Drives DiagEngine.Evaluate with answer sets that each select one rule, then checks the result's
 * title and a fragment of its text. The answers use the engine's keys: which device type was
 * chosen, whether it mounted, protocol and SMART counts. Each row reads as one path through the
 * questions.
 */
using System.Linq;
using EasyDiskDiag;
using Xunit;

namespace EasyDiskDiag.Tests;

public class DiagEngineTests
{
    /// <summary>
    /// answers is "key=value" pairs separated by spaces. fragment is looked for in the message,
    /// then the recommendation, where rules share a message.
    /// </summary>
    [Theory]
    [InlineData("logical_damage=YES logical_device_type=LOGICAL_HDD", "注意", "上書きが進み")]
    [InlineData("logical_damage=YES logical_device_type=LOGICAL_SSD", "注意", "SSDの特性")]
    [InlineData("logical_damage=YES logical_device_type=LOGICAL_MEMORY_CARD", "注意", "データ復旧ソフト")]
    [InlineData("logical_damage=YES logical_device_type=LOGICAL_OTHER", "注意", "データ復旧ソフト")]
    [InlineData("logical_damage=YES logical_device_type=LOGICAL_UNKNOWN", "注意", "データ復旧ソフト")]
    [InlineData("logical_damage=YES", "注意", "通電および書き込みを避け")]
    [InlineData("logical_damage=YES physical_signs=YES", "注意", "通電および書き込みを避け")]
    [InlineData("logical_damage=NO physical_signs=YES", "障害あり", "落下、水濡れ")]
    [InlineData("internal_device_type=INTERNAL_HDD mount_result=NO smart_read_success=NO", "障害あり", "機器が認識されませんでした")]
    [InlineData("usb_device_type=USB_EXTERNAL_HDD mount_result=YES smart_read_success=NO", "注意", "情報を取得できませんでした")]
    [InlineData("removed_device_type=REMOVED_HDD target_disk_protocol=SATA smart_current_pending_sector_count=1 smart_reallocated_sector_count=500", "障害あり", "Current Pending Sector Count")]
    [InlineData("internal_device_type=INTERNAL_HDD target_disk_protocol=SATA smart_uncorrectable_sector_count=2", "障害あり", "Uncorrectable Sector Count")]
    [InlineData("internal_device_type=INTERNAL_HDD target_disk_protocol=SATA smart_reallocated_sector_count=100", "障害あり", "Reallocated Sector Count")]
    [InlineData("internal_device_type=INTERNAL_HDD target_disk_protocol=SATA smart_reallocated_sector_count=99", "注意", "が 99 件検出")]
    [InlineData("internal_device_type=INTERNAL_HDD target_disk_protocol=SATA smart_reallocated_sector_count=0", "正常", "重大な障害の可能性は低い")]
    [InlineData("internal_device_type=INTERNAL_HDD target_disk_protocol=SATA smart_reallocated_sector_count=1,024", "正常", "重大な障害の可能性は低い")]
    [InlineData("internal_device_type=INTERNAL_HDD target_disk_protocol=SATA recent_trouble=YES", "注意", "不安定な兆候")]
    [InlineData("usb_device_type=USB_EXTERNAL_SSD target_disk_protocol=NVME smart_critical_warning=1 smart_percentage_used=90", "障害あり", "Critical Warning")]
    [InlineData("internal_device_type=INTERNAL_SSD target_disk_protocol=NVME smart_percentage_used=80", "注意", "消耗率が 80%")]
    [InlineData("removed_device_type=REMOVED_SSD target_disk_protocol=NVME smart_percentage_used=79", "正常", "重大な障害の可能性は低い")]
    [InlineData("internal_device_type=INTERNAL_SSD target_disk_protocol=sata smart_reallocated_sector_count=500", "注意", "種類を判定するための情報が不足")]
    [InlineData("usb_device_type=USB_MEMORY mount_result=YES", "正常", "重大な障害の可能性は低い")]
    [InlineData("usb_device_type=USB_MEMORY mount_result=NO", "障害あり", "USBメモリが認識されませんでした")]
    [InlineData("memory_card_type=SD_MICRO_SD mount_result=NO", "障害あり", "SDカード・micro SDカードが認識")]
    [InlineData("memory_card_type=MEMORY_STICK mount_result=NO", "障害あり", "メモリースティックが認識")]
    [InlineData("memory_card_type=COMPACT_FLASH mount_result=NO", "障害あり", "コンパクトフラッシュが認識")]
    [InlineData("memory_card_type=XD mount_result=NO", "障害あり", "メモリーカードが認識")]
    [InlineData("optical_disc_type=DVD", "注意", "DVDの確認処理")]
    [InlineData("usb_device_type=USB_MEMORY", "注意", "未実装】確認処理")]
    [InlineData("", "注意", "一意に判定できませんでした")]
    public void Evaluate_FollowsTheRuleThatTheAnswersSelect(string answers, string title, string fragment)
    {
        var session = new DiagSession();
        // RemoveEmptyEntries turns the empty row into no answers at all; each pair needs an '=',
        // or pair[1] throws.
        foreach (var pair in answers.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')))
        {
            // The indexer lets a repeated key overwrite its earlier value.
            session.Answers[pair[0]] = pair[1];
        }

        var result = new DiagEngine().Evaluate(session);

        Assert.Equal(title, result.Title);
        // Searching the joined text lets a row name a fragment from either the message or the
        // recommendation.
        Assert.Contains(fragment, result.Message + "\n" + result.Recommendation);
    }
}
