/*
 * Defines the data model and a fixed question graph for a disk-diagnosis questionnaire, the
 * service contracts for checking an external device and reading SMART data, and two WPF converters
 * that map a result title to a brush. Questions link to each other only by string ids: yes/no
 * questions branch through YesNextId and NoNextId, while single-select questions branch through
 * the chosen option's NextId. Options whose NextId is MOUNT also carry a MountNextId for the step
 * after mounting. QuestionDefinitionsProvider.Create builds a new dictionary on each call, and the
 * two converters share one title-to-category rule that covers three exact titles plus a default.
 */
using DiskInfoToolkit;
using EasyDiskDiag;
using EasyDiskDiag.Converters;
using EasyDiskDiag.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace EasyDiskDiag.Models
{
    /// <summary>
    /// In Create, every YesNo question sets YesNextId and NoNextId and has no options. Every
    /// SingleSelect question leaves those two unset and branches through the NextId of the option
    /// that was picked.
    /// </summary>
    public enum QuestionSelectionMode
    {
        YesNo = 0,
        SingleSelect = 1
    }
    /// <summary>
    /// This is the result type of IDeviceDetectionService.CheckExternalDeviceAsync. DeviceId is
    /// non-nullable but has no initializer, so it stays null until it is assigned. Message is
    /// declared nullable but starts as an empty string.
    /// </summary>
    public class MountCheckResult
    {
        public bool Success { get; set; }
        public string DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public string? Message { get; set; } = "";
    }
    /// <summary>
    /// In Create, each entry's Id equals its dictionary key, so a definition can be found again
    /// from its own Id. BackId names the step to return to. For Q_LOGICAL_DAMAGE it is CONSENT,
    /// which is not a key of that dictionary.
    /// </summary>
    public class QuestionDefinition
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string? Description { get; set; }
        /// <summary>
        /// The list is empty by default, and it stays empty for every YesNo question in Create.
        /// </summary>
        public List<OptionDefinition> Options { get; set; } = new();
        public string? BackId { get; set; }
        public string? YesNextId { get; set; }
        public string? NoNextId { get; set; }
        /// <summary>
        /// No question in Create sets this property; only options set MountNextId. A lookup at the
        /// question level therefore finds null for all of them.
        /// </summary>
        public string? MountNextId { get; set; }   // マウント成功時の遷移先
        /// <summary>
        /// Each question in Create has its own snake_case key, so answers stored under these keys
        /// do not overwrite one another.
        /// </summary>
        public string? AnswerKey { get; set; }
        /// <summary>
        /// A definition that leaves out SelectionMode is treated as yes/no, because the property
        /// defaults to YesNo.
        /// </summary>
        public QuestionSelectionMode SelectionMode { get; set; } = QuestionSelectionMode.YesNo;
    }
    /// <summary>
    /// Option Ids are unique across all questions in Create, not only within one question. An
    /// option Id alone is therefore enough to identify the answer.
    /// </summary>
    public class OptionDefinition
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// Within each question in Create, SortOrder starts at 1 and goes up in list order. Sorting
        /// by it gives the same order the options are declared in.
        /// </summary>
        public int SortOrder { get; set; }

        // 次の質問ID
        public string? NextId { get; set; }

        // 「マウント成功」後に遷移する質問ID
        public string? MountNextId { get; set; }
    }
    /// <summary>
    /// Percent is a plain int and nothing here restricts its range. StatusMessage defaults to an
    /// empty string rather than null.
    /// </summary>
    public class SmartScanProgress
    {
        public int Percent { get; set; }
        public string StatusMessage { get; set; } = "";
    }
    /// <summary>
    /// Success, Message and ErrorMessage are independent properties. Only ErrorMessage can be null,
    /// and Message defaults to an empty string.
    /// </summary>
    public class SmartScanResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Each result instance gets its own empty dictionary, so Attributes is never null unless a
        /// caller assigns null to it.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new();
        public string? ErrorMessage { get; set; }
    }
}

namespace EasyDiskDiag.Services
{
    /// <summary>
    /// Callers may omit the cancellation token; it then defaults to a token that is never
    /// cancelled.
    /// </summary>
    public interface IDeviceDetectionService
    {
        Task<MountCheckResult> CheckExternalDeviceAsync(CancellationToken cancellationToken = default);
    }
    /// <summary>
    /// The target is a Storage from DiskInfoToolkit. Progress reporting is optional and passes null
    /// when the caller does not supply it.
    /// </summary>
    public interface ISmartService
    {
        Task<SmartScanResult> ReadSmartAsync(
            Storage targetStorage,
            IProgress<SmartScanProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }

}

namespace EasyDiskDiag.Definitions
{
    using EasyDiskDiag.Models;

    /// <summary>
    /// Holds the whole question graph as code. Changing the flow means editing the ids in Create
    /// and keeping every NextId, MountNextId and BackId in step with them.
    /// </summary>
    public static class QuestionDefinitionsProvider
    {
        /// <summary>
        /// Returns a fresh dictionary each time, so changes a caller makes to it do not affect
        /// later calls. As a traced example, suppose a user answers No to Q_LOGICAL_DAMAGE, No to
        /// Q_PHYSICAL_SIGNS, either answer to Q_RECENT_TROUBLE, then TARGET_USB_EXTERNAL, then
        /// USB_MEMORY. The path is NextId MOUNT, and after mounting, MountNextId RESULT.
        /// </summary>
        public static Dictionary<string, QuestionDefinition> Create()
        {
            // An index initializer assigns through the indexer. A repeated key here would silently
            // replace the earlier entry instead of throwing. MOUNT, SMART_SCAN, RESULT and CONSENT
            // are reached as targets but are not keys, so looking them up here finds nothing.
            // Q_PHYSICAL_SIGNS jumps straight to RESULT on Yes. Q_RECENT_TROUBLE sends both
            // answers to Q_TARGET_DEVICE_CATEGORY, so its answer only gets recorded under
            // recent_trouble and does not change the route.
            return new Dictionary<string, QuestionDefinition>
            {
                // ① 削除操作履歴
                ["Q_LOGICAL_DAMAGE"] = new QuestionDefinition
                {
                    Id = "Q_LOGICAL_DAMAGE",
                    Title = "削除操作の確認",
                    Text = "下記のいずれかに該当しますか？",                    
                    Description = "・ファイルを削除してしまった\n・初期化/フォーマットしてしまった",
                    BackId = "CONSENT",
                    SelectionMode = QuestionSelectionMode.YesNo,
                    YesNextId = "Q_LOGICAL_DEVICE_TYPE",
                    NoNextId = "Q_PHYSICAL_SIGNS",
                    AnswerKey = "logical_damage"
                },
                ["Q_LOGICAL_DEVICE_TYPE"] = new QuestionDefinition
                {
                    Id = "Q_LOGICAL_DEVICE_TYPE",
                    Title = "機器の種類",
                    Text = "診断対象の機器の種類を選択してください。",
                    BackId = "Q_LOGICAL_DAMAGE",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "logical_device_type",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // Every logical-damage option leads directly to RESULT. A Yes to
                            // Q_LOGICAL_DAMAGE therefore never reaches MOUNT or SMART_SCAN.
                            Id = "LOGICAL_HDD",
                            Label = "HDD",
                            SortOrder = 1,
                            NextId = "RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "LOGICAL_SSD",
                            Label = "SSD",
                            SortOrder = 2,
                            NextId = "RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "LOGICAL_MEMORY_CARD",
                            Label = "メモリーカード",
                            SortOrder = 3,
                            NextId = "RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "LOGICAL_OTHER",
                            Label = "その他",
                            SortOrder = 4,
                            NextId = "RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "LOGICAL_UNKNOWN",
                            Label = "わからない",
                            SortOrder = 5,
                            NextId = "RESULT"
                        }
                    }
                },

                // ② 物理損傷兆候
                ["Q_PHYSICAL_SIGNS"] = new QuestionDefinition
                {
                    Id = "Q_PHYSICAL_SIGNS",
                    Title = "異常やトラブルがあったかの確認",
                    Text = "機器に異常の兆候はありましたか？",                    
                    Description = "・落下、水濡れ、衝撃があった\n・焦げたにおいがする\n" + "・ディスク内部から異音（カチカチ、コツコツ）が鳴っている",
                    BackId = "Q_LOGICAL_DAMAGE",
                    SelectionMode = QuestionSelectionMode.YesNo,
                    YesNextId = "RESULT",
                    NoNextId = "Q_RECENT_TROUBLE",
                    AnswerKey = "physical_signs"
                },

                // ③ 最近の不調確認
                ["Q_RECENT_TROUBLE"] = new QuestionDefinition
                {
                    Id = "Q_RECENT_TROUBLE",
                    Title = "最近の不調確認",
                    Text = "最近、動作が不調だと感じることがありましたか？",                    
                    Description = "・認識しないことがある\n・読み込みや書き込みが非常に遅い\n" + "・動作が不安定なことがあるなど",
                    BackId = "Q_PHYSICAL_SIGNS",
                    SelectionMode = QuestionSelectionMode.YesNo,
                    YesNextId = "Q_TARGET_DEVICE_CATEGORY",
                    NoNextId = "Q_TARGET_DEVICE_CATEGORY",
                    AnswerKey = "recent_trouble"
                },

                // ④ 対象選択
                ["Q_TARGET_DEVICE_CATEGORY"] = new QuestionDefinition
                {
                    Id = "Q_TARGET_DEVICE_CATEGORY",
                    Title = "診断対象の選択",
                    Text = "診断する対象の機器を選択してください。",
                    BackId = "Q_RECENT_TROUBLE",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "target_device_category",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // Each category option leads to its own type question. Each of those
                            // questions sets BackId to Q_TARGET_DEVICE_CATEGORY, so going back
                            // from any of them returns here.
                            Id = "TARGET_INTERNAL_PC",
                            Label = "このパソコン内蔵の機器",
                            SortOrder = 1,
                            NextId = "Q_INTERNAL_DEVICE_TYPE"
                        },
                        new OptionDefinition
                        {
                            Id = "TARGET_USB_EXTERNAL",
                            Label = "USB接続の外付け機器",
                            SortOrder = 2,
                            NextId = "Q_USB_DEVICE_TYPE"
                        },
                        new OptionDefinition
                        {
                            Id = "TARGET_MEMORY_CARD",
                            Label = "メモリーカード（SDカード等）",
                            SortOrder = 3,
                            NextId = "Q_MEMORY_CARD_TYPE"
                        },
                        new OptionDefinition
                        {
                            Id = "TARGET_OPTICAL_DISC",
                            Label = "光学ディスク（CD・DVD等）",
                            SortOrder = 4,
                            NextId = "Q_OPTICAL_DISC_TYPE"
                        },
                        new OptionDefinition
                        {
                            Id = "TARGET_REMOVED_FROM_PC",
                            Label = "別のパソコンから取り出した機器",
                            SortOrder = 5,
                            NextId = "Q_REMOVED_DEVICE_TYPE"
                        }
                    }
                },

                // ⑤-1 内蔵機器の種類
                ["Q_INTERNAL_DEVICE_TYPE"] = new QuestionDefinition
                {
                    Id = "Q_INTERNAL_DEVICE_TYPE",
                    Title = "内蔵機器の種類",
                    Text = "機器の種類を選択してください。",
                    BackId = "Q_TARGET_DEVICE_CATEGORY",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "internal_device_type",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // Internal devices skip MOUNT and go straight to SMART_SCAN, which is
                            // why these options carry no MountNextId.
                            Id = "INTERNAL_HDD",
                            Label = "HDD（ハードディスク）",
                            SortOrder = 1,
                            NextId = "SMART_SCAN"
                        },
                        new OptionDefinition
                        {
                            Id = "INTERNAL_SSD",
                            Label = "SSD",
                            SortOrder = 2,
                            NextId = "SMART_SCAN"
                        },
                        new OptionDefinition
                        {
                            Id = "INTERNAL_UNKNOWN",
                            Label = "わからない",
                            SortOrder = 3,
                            NextId = "SMART_SCAN"
                        }
                    }
                },

                // ⑤-2 USB機器の種類
                ["Q_USB_DEVICE_TYPE"] = new QuestionDefinition
                {
                    Id = "Q_USB_DEVICE_TYPE",
                    Title = "外付け機器の種類",
                    Text = "機器の種類を選択してください。",
                    BackId = "Q_TARGET_DEVICE_CATEGORY",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "usb_device_type",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // The two USB drive options mount first and then continue to
                            // SMART_SCAN. The USB memory option also mounts but then goes to
                            // RESULT, so it is never scanned.
                            Id = "USB_EXTERNAL_HDD",
                            Label = "外付けHDD",
                            SortOrder = 1,
                            NextId = "MOUNT",
                            MountNextId="SMART_SCAN"
                        },
                        new OptionDefinition
                        {
                            Id = "USB_EXTERNAL_SSD",
                            Label = "外付けSSD",
                            SortOrder = 2,
                            NextId = "MOUNT",
                            MountNextId="SMART_SCAN"
                        },
                        new OptionDefinition
                        {
                            Id = "USB_MEMORY",
                            Label = "USBメモリ",
                            SortOrder = 3,
                            NextId = "MOUNT",
                            MountNextId ="RESULT"
                        }
                    }
                },

                // ⑤-3 メモリーカードの種類
                ["Q_MEMORY_CARD_TYPE"] = new QuestionDefinition
                {
                    Id = "Q_MEMORY_CARD_TYPE",
                    Title = "メモリーカードの種類",
                    Text = "機器の種類を選択してください。",
                    BackId = "Q_TARGET_DEVICE_CATEGORY",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "memory_card_type",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // Every memory card option mounts and then goes to RESULT. No card
                            // type reaches SMART_SCAN.
                            Id = "SD_MICRO_SD",
                            Label = "SDカード・micro SDカード",
                            SortOrder = 1,
                            NextId = "MOUNT",
                            MountNextId="RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "MEMORY_STICK",
                            Label = "メモリースティック",
                            SortOrder = 2,
                            NextId = "MOUNT",
                            MountNextId="RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "COMPACT_FLASH",
                            Label = "コンパクトフラッシュ",
                            SortOrder = 3,
                            NextId = "MOUNT",
                            MountNextId="RESULT"
                        }
                    }
                },

                // ⑤-4 光学ディスクの種類
                ["Q_OPTICAL_DISC_TYPE"] = new QuestionDefinition
                {
                    Id = "Q_OPTICAL_DISC_TYPE",
                    Title = "光学ディスクの種類",
                    Text = "機器の種類を選択してください。",
                    BackId = "Q_TARGET_DEVICE_CATEGORY",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "optical_disc_type",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // Optical disc options follow the same route as memory cards: MOUNT,
                            // then RESULT, with no SMART_SCAN step.
                            Id = "CD_ROM",
                            Label = "CD-ROM",
                            SortOrder = 1,
                            NextId = "MOUNT",
                            MountNextId="RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "DVD",
                            Label = "DVD",
                            SortOrder = 2,
                            NextId = "MOUNT",
                            MountNextId="RESULT"
                        },
                        new OptionDefinition
                        {
                            Id = "BLUERAY",
                            Label = "BlueRay",
                            SortOrder = 3,
                            NextId = "MOUNT",
                            MountNextId="RESULT"
                        }
                    }
                },
                // 別のPCから取り出した機器
                ["Q_REMOVED_DEVICE_TYPE"] = new QuestionDefinition
                {
                    Id = "Q_REMOVED_DEVICE_TYPE",
                    Title = "取り外した機器の種類",
                    Text = "機器の種類を選択してください。",
                    BackId = "Q_TARGET_DEVICE_CATEGORY",
                    SelectionMode = QuestionSelectionMode.SingleSelect,
                    AnswerKey = "removed_device_type",
                    Options = new List<OptionDefinition>
                    {
                        new OptionDefinition
                        {
                            // Drives taken from another computer have to be mounted before
                            // SMART_SCAN, unlike internal drives, which are scanned without a
                            // mount step.
                            Id = "REMOVED_HDD",
                            Label = "HDD（ハードディスク）",
                            SortOrder = 1,
                            NextId = "MOUNT",
                            MountNextId="SMART_SCAN"
                        },
                        new OptionDefinition
                        {
                            Id = "REMOVED_SSD",
                            Label = "SSD",
                            SortOrder = 2,
                            NextId = "MOUNT",
                            MountNextId="SMART_SCAN"
                        }                        
                    }
                },
            };
        }
    }
}
namespace EasyDiskDiag.Converters
{
    /// <summary>
    /// Picks the foreground brush for a result title. It uses the same three titles as
    /// ResultTitleToBackgroundBrushConverter, so text and background agree on the category.
    /// </summary>
    public class ResultTitleToBrushConverter : IValueConverter
    {
        /// <summary>
        /// These brushes are static, so all converter instances and all bindings share the same
        /// four brush objects.
        /// </summary>
        private static readonly Brush DangerBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
        private static readonly Brush WarningBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
        private static readonly Brush NormalBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
        private static readonly Brush DefaultBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111827"));

        /// <summary>
        /// If the value is not a string, the as-cast turns it into null. Null matches none of the
        /// literals and falls through to DefaultBrush. Matching is exact, so a title with extra
        /// whitespace or different characters also gets DefaultBrush.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var title = value as string;
            return title switch
            {
                "障害あり" => DangerBrush,
                "注意" => WarningBrush,
                "正常" => NormalBrush,
                _ => DefaultBrush
            };
        }

        /// <summary>
        /// The converter works in one direction only. A two-way binding that tries to write back
        /// through it throws NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>背景色（薄い色）用 Converter: resultTitle → Brush</summary>
    public class ResultTitleToBackgroundBrushConverter : IValueConverter
    {
        /// <summary>
        /// These are the background counterparts of the foreground brushes, keyed by the same
        /// titles.
        /// </summary>
        private static readonly Brush DangerBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
        private static readonly Brush WarningBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFBEB"));
        private static readonly Brush NormalBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0FDF4"));
        private static readonly Brush DefaultBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB"));

        /// <summary>
        /// The mapping rule is the same as in the foreground converter. Null or a non-string value,
        /// or any title other than the three listed, gives DefaultBrush.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var title = value as string;
            return title switch
            {
                "障害あり" => DangerBrush,
                "注意" => WarningBrush,
                "正常" => NormalBrush,
                _ => DefaultBrush
            };
        }

        /// <summary>
        /// As with the foreground converter, writing back through this converter throws, so it only
        /// suits one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
