/*
 * Turns a questionnaire's answers, a string-to-string dictionary, into one DiagResult with a
 * title, message and recommendation. Evaluate walks a prioritized list of top-level rules and runs
 * the first one whose predicate matches. Most of those hand off to a second-level list (logical
 * damage, SMART, mount-only) that is evaluated the same first-match way, with a fallback result
 * when nothing matches. Every rule list is built once in the constructor and held in readonly
 * fields, and the predicates and actions only read the answers, never changing them.
 */
using System;
using System.Collections.Generic;

namespace EasyDiskDiag
{
    /// <summary>
    /// Answer values are compared as exact, case-sensitive strings, so flag answers must be exactly
    /// "YES" or "NO"; any other casing counts as neither.
    /// </summary>
    public class DiagEngine
    {
        private const string Yes = "YES";
        private const string No = "NO";

        /// <summary>
        /// Within this class DiagRule means the private nested class below, not the public model
        /// class of the same name, so these lists hold delegate-based rules.
        /// </summary>
        private readonly List<DiagRule> _topLevelRules;
        private readonly List<DiagRule> _logicalDamageRules;
        private readonly List<DiagRule> _smartCommonRules;
        private readonly List<DiagRule> _sataSmartRules;
        private readonly List<DiagRule> _nvmeSmartRules;
        private readonly List<DiagRule> _mountOnlyRules;

        /// <summary>
        /// The top-level rule lambdas read the sub-rule fields when they run, not when they are
        /// built, so each list only has to exist before Evaluate is first called.
        /// </summary>
        public DiagEngine()
        {
            _logicalDamageRules = BuildLogicalDamageRules();
            _smartCommonRules = BuildSmartCommonRules();
            _sataSmartRules = BuildSataSmartRules();
            _nvmeSmartRules = BuildNvmeSmartRules();
            _mountOnlyRules = BuildMountOnlyRules();

            _topLevelRules = BuildTopLevelRules();
        }

        /// <summary>
        /// Returns the result of the first top-level rule that matches. A null Answers dictionary
        /// is treated as empty, which makes every key lookup miss: only Top.Fallback matches, and
        /// the undetermined result comes back.
        /// </summary>
        public DiagResult Evaluate(DiagSession session)
        {
            var answers = session.Answers ?? new Dictionary<string, string>();

            foreach (var rule in _topLevelRules)
            {
                if (rule.IsMatch(answers))
                    return rule.Execute(answers);
            }

            return CreateUndeterminedResult();
        }

        /// <summary>
        /// Order is priority: a YES to logical_damage wins even if physical_signs is also YES, and
        /// the SMART route is tried before the mount-only route, so answers holding both
        /// internal_device_type and memory_card_type take the SMART way. Top.Fallback matches
        /// anything and must stay last.
        /// </summary>
        private List<DiagRule> BuildTopLevelRules()
        {
            return new List<DiagRule>
            {
                new DiagRule(
                    "Top.LogicalDamage",
                    answers => IsYes(answers, "logical_damage"),
                    answers => EvaluateByRules(answers, _logicalDamageRules, CreateLogicalDamageFallbackResult)
                ),

                new DiagRule(
                    "Top.PhysicalSigns",
                    answers => IsYes(answers, "physical_signs"),
                    answers => new DiagResult
                    {
                        Title = "障害あり",
                        Message =
                            "落下、水濡れ、衝撃、焦げたにおい、異音などの異常な兆候があるため、物理障害の可能性があります。通電や接続を続けることにより、状態が悪化するおそれがあります。",
                        Recommendation =
                            "使用を中止し、通電や接続は避け、専門業者への相談を検討してください。"
                    }
                ),

                new DiagRule(
                    "Top.SmartRoute",
                    HasSmartRoute,
                    EvaluateSmartRoute
                ),

                new DiagRule(
                    "Top.MountOnlyRoute",
                    HasMountOnlyRoute,
                    answers => EvaluateByRules(answers, _mountOnlyRules, CreateMountOnlyFallbackResult)
                ),

                new DiagRule(
                    "Top.Fallback",
                    answers => true,
                    answers => CreateUndeterminedResult()
                )
            };
        }

        /// <summary>
        /// Selected by the exact logical_device_type value. Logical.Default matches any answers and
        /// returns the same result as the fallback factory, so a missing or unrecognized type still
        /// yields the logical-damage advice.
        /// </summary>
        private List<DiagRule> BuildLogicalDamageRules()
        {
            return new List<DiagRule>
            {
                new DiagRule(
                    "Logical.LOGICAL_HDD",
                    answers => HasAnswer(answers, "logical_device_type", "LOGICAL_HDD"),
                    answers => new DiagResult
                    {
                        Title = "注意",
                        Message =
                            "ファイルの削除または初期化・フォーマットが行われているため、使用を続けることにより、上書きが進み復元できなくなるおそれがあります。",
                        Recommendation =
                            "使用を中止し、書き込み操作を避けてください。データ復旧ソフトで復元できる可能性がありますが、操作方法を間違えると状態が悪化する場合があるので注意が必要です。専門業者への相談をお勧めします。"
                    }
                ),
                new DiagRule(
                    "Logical.LOGICAL_SSD",
                    answers => HasAnswer(answers, "logical_device_type", "LOGICAL_SSD"),
                    answers => new DiagResult
                    {
                        Title = "注意",
                        Message =
                            "ファイルの削除または初期化・フォーマットが行われているため、SSDの特性により、使用を続けると復元できなくなるおそれがあります。",
                        Recommendation =
                            "使用を中止し、通電および書き込みを避け、専門業者への相談をお勧めします。"
                    }
                ),
                new DiagRule(
                    "Logical.LOGICAL_MEMORY_CARD",
                    answers => HasAnswer(answers, "logical_device_type", "LOGICAL_MEMORY_CARD"),
                    answers => new DiagResult
                    {
                        Title = "注意",
                        Message =
                            "ファイルの削除または初期化・フォーマットが行われているため、使用を続けることにより、復元できなくなるおそれがあります。",
                        Recommendation =
                            "使用を中止し、書き込み操作を避けてください。データ復旧ソフトで復元できる可能性がありますが、操作方法を間違えると状態が悪化する場合があるので注意が必要です。専門業者への相談をお勧めします。"
                    }
                ),
                new DiagRule(
                    "Logical.LOGICAL_OTHER",
                    answers => HasAnswer(answers, "logical_device_type", "LOGICAL_OTHER"),
                    answers => new DiagResult
                    {
                        Title = "注意",
                        Message =
                            "ファイルの削除または初期化・フォーマットが行われているため、使用を続けることにより、復元できなくなるおそれがあります。",
                        Recommendation =
                            "使用を中止し、書き込み操作を避けてください。データ復旧ソフトで復元できる可能性がありますが、操作方法を間違えると状態が悪化する場合があるので注意が必要です。専門業者への相談をお勧めします。"
                    }
                ),
                new DiagRule(
                    "Logical.LOGICAL_UNKNOWN",
                    answers => HasAnswer(answers, "logical_device_type", "LOGICAL_UNKNOWN"),
                    answers => new DiagResult
                    {
                        Title = "注意",
                        Message =
                            "ファイルの削除または初期化・フォーマットが行われているため、使用を続けることにより、復元できなくなるおそれがあります。",
                        Recommendation =
                            "使用を中止し、書き込み操作を避けてください。データ復旧ソフトで復元できる可能性がありますが、操作方法を間違えると状態が悪化する場合があるので注意が必要です。専門業者への相談をお勧めします。"
                    }
                ),
                new DiagRule(
                    "Logical.Default",
                    answers => true,
                    answers => CreateLogicalDamageFallbackResult()
                )
            };
        }

        /// <summary>
        /// Runs in three stages. First come the common rules, which give null when none matches so
        /// the protocol check can follow. Next comes the SATA or NVMe list picked by
        /// target_disk_protocol, and last the undetermined-protocol result for any other or missing
        /// protocol. Because the common rules go first, mount_result NO or smart_read_success NO
        /// decides the result before any SMART counter is read.
        /// </summary>
        private DiagResult EvaluateSmartRoute(Dictionary<string, string> answers)
        {
            // Non-null only when mount_result or smart_read_success is NO.
            var common = EvaluateByRulesOrNull(answers, _smartCommonRules);
            if (common != null)
                return common;

            // Compared exactly, so "sata" or "NVMe" fall through to the undetermined-protocol
            // result.
            var protocol = GetAnswer(answers, "target_disk_protocol");

            if (protocol == "SATA")
                return EvaluateByRules(answers, _sataSmartRules, CreateUndeterminedSmartProtocolResult);

            if (protocol == "NVME")
                return EvaluateByRules(answers, _nvmeSmartRules, CreateUndeterminedSmartProtocolResult);

            return CreateUndeterminedSmartProtocolResult();
        }

        /// <summary>
        /// Order matters: a device that did not mount is reported as a likely physical fault even
        /// if smart_read_success is also NO. This list has no catch-all entry, which is why it is
        /// run with EvaluateByRulesOrNull.
        /// </summary>
        private List<DiagRule> BuildSmartCommonRules()
        {
            return new List<DiagRule>
            {
                new DiagRule(
                    "SmartCommon.MountResultNo",
                    answers => HasAnswer(answers, "mount_result", No),
                    answers => new DiagResult
                    {
                        Title = "障害あり",
                        Message =
                            "機器が認識されませんでした。物理障害の可能性があります。通電や接続を続けることにより、状態が悪化するおそれがあります。",
                        Recommendation =
                            "使用を中止し、通電および書き込みを避け、専門業者への相談をお勧めします。"
                    }
                ),
                new DiagRule(
                    "SmartCommon.ReadFailed",
                    answers => HasAnswer(answers, "smart_read_success", No),
                    answers => new DiagResult
                    {
                        Title = "注意",
                        Message =
                            "機器の状態確認に必要な情報を取得できませんでした。接続方法や環境に問題があるおそれがあります。",
                        Recommendation =
                            "接続方法や環境を見直し、再確認してください。専門業者への相談をお勧めします。"
                    }
                )
            };
        }

        /// <summary>
        /// Checked top to bottom, so the most severe finding wins. Missing or non-numeric counters
        /// read as 0 and pass every threshold. Reallocated sectors split at 100: a count of 150
        /// gives the fault result, while 5 fails the &gt;= 100 test and lands in the caution entry.
        /// With every counter at 0 the Healthy entry runs, which still reports caution when
        /// recent_trouble is YES.
        /// </summary>
        private List<DiagRule> BuildSataSmartRules()
        {
            return new List<DiagRule>
            {
                new DiagRule(
                    "SmartSata.Pending",
                    answers => GetIntAnswer(answers, "smart_current_pending_sector_count") >= 1,
                    answers =>
                    {
                        // Parsed again because the predicate only yields a bool; the count is
                        // interpolated into the message.
                        var value = GetIntAnswer(answers, "smart_current_pending_sector_count");
                        return CreateSmartDetectedResult(
                            "読み取り不安定領域の異常",
                            "Current Pending Sector Count",
                            $"正常に読み取れない可能性のある領域が {value} 件検出されました。これらは現在、読み取りが不安定な状態にあります。今後、正常に読み取れるように回復する場合もありますが、読み取り不能になる可能性もあります。"
                        );
                    }
                ),
                new DiagRule(
                    "SmartSata.Uncorrectable",
                    answers => GetIntAnswer(answers, "smart_uncorrectable_sector_count") >= 1,
                    answers =>
                    {
                        var value = GetIntAnswer(answers, "smart_uncorrectable_sector_count");
                        return CreateSmartDetectedResult(
                            "読み取り不能領域の異常",
                            "Uncorrectable Sector Count",
                            $"正常に読み取れない領域が {value} 件検出されました。これらの領域にあるデータは読み出せない状態になっています。今後さらに状態が悪化し、読み取りできない範囲が広がる可能性があります。"
                        );
                    }
                ),
                new DiagRule(
                    "SmartSata.Reallocated",
                    answers => GetIntAnswer(answers, "smart_reallocated_sector_count") >= 100,
                    answers =>
                    {
                        var value = GetIntAnswer(answers, "smart_reallocated_sector_count");
                        return CreateSmartDetectedResult(
                            "記録領域の異常",
                            "Reallocated Sector Count",
                            $"正常に使えなくなった領域が {value} 件検出され、別の領域に置き換えられています。これは過去に不良領域が発生したことを示しています。今後、読み取りエラーや障害が発生する可能性があります。"
                        );
                    }
                ),
                new DiagRule(
                    "SmartSata.ReallocatedWarning",
                    answers => GetIntAnswer(answers, "smart_reallocated_sector_count") > 0,
                    answers =>
                    {
                        // Reached only for counts 1 through 99, since 100 or more matched the
                        // entry above.
                        var value = GetIntAnswer(answers, "smart_reallocated_sector_count");
                        return new DiagResult
                        {
                            Title = "注意",
                            Message =
                                $"代替処理済みセクタ（正常に使えなくなった領域を別の領域に置き換えたもの）が {value} 件検出されました。記録領域に劣化の兆候があります。現時点では使用できる状態でも、今後読み取りエラーや障害が発生する可能性があります。",
                            Recommendation =
                                "重要なデータは早めにバックアップしておくことをお勧めします。"
                        };
                    }
                ),
                new DiagRule(
                    "SmartSata.Healthy",
                    answers => true,
                    answers => CreateNoMajorAbnormalityResult(answers)
                )
            };
        }

        /// <summary>
        /// Any nonzero critical warning, including a negative value, is a fault and takes
        /// precedence over wear. Percentage used splits at 80: 85 gives a caution whose message
        /// reads 85%, while 79 falls to Healthy.
        /// </summary>
        private List<DiagRule> BuildNvmeSmartRules()
        {
            return new List<DiagRule>
            {
                new DiagRule(
                    "SmartNvme.CriticalWarning",
                    answers => GetIntAnswer(answers, "smart_critical_warning") != 0,
                    answers =>
                    {
                        var value = GetIntAnswer(answers, "smart_critical_warning");
                        return CreateSmartDetectedResult(
                            "装置状態の異常",
                            "Critical Warning",
                            $"装置状態の異常を示す値が {value} 件検出されました。これは記憶装置の自己診断で注意が必要な状態が検出されたことを示しています。現時点では使用できる場合でも、今後読み取りエラーや障害が発生する可能性があります。"
                        );
                    }
                ),
                new DiagRule(
                    "SmartNvme.PercentageUsed",
                    answers => GetIntAnswer(answers, "smart_percentage_used") >= 80,
                    answers =>
                    {
                        // Reached only when the critical warning parses to 0, so wear alone is
                        // reported as caution rather than fault.
                        var value = GetIntAnswer(answers, "smart_percentage_used");
                        return new DiagResult
                        {
                            Title = "注意",
                            Message =
                                $"記憶装置の消耗率が {value}% に達しています。これは記憶装置の寿命が進行していることを示しています。現時点では使用できる状態でも、今後書き込みエラーや障害が発生する可能性があります。",
                            Recommendation =
                                "重要なデータは早めにバックアップし、継続使用には注意してください。"
                        };
                    }
                ),
                new DiagRule(
                    "SmartNvme.Healthy",
                    answers => true,
                    answers => CreateNoMajorAbnormalityResult(answers)
                )
            };
        }

        /// <summary>
        /// USB memory and memory cards are judged by mount_result, and a memory card matches on the
        /// mere presence of memory_card_type, whatever its value. When mount_result is neither YES
        /// nor NO, those entries all miss and the answers fall to the optical-disc check or to
        /// Mount.Default. An optical disc matches on its key alone, regardless of mount_result.
        /// </summary>
        private List<DiagRule> BuildMountOnlyRules()
        {
            return new List<DiagRule>
            {
                new DiagRule(
                    "Mount.UsbMemory.Mounted",
                    answers =>
                        HasAnswer(answers, "usb_device_type", "USB_MEMORY") &&
                        HasAnswer(answers, "mount_result", Yes),
                    answers => CreateNoMajorAbnormalityResult(answers)
                ),
                new DiagRule(
                    "Mount.UsbMemory.NotMounted",
                    answers =>
                        HasAnswer(answers, "usb_device_type", "USB_MEMORY") &&
                        HasAnswer(answers, "mount_result", No),
                    answers => new DiagResult
                    {
                        Title = "障害あり",
                        Message =
                            "USBメモリが認識されませんでした。物理障害または制御情報の障害が発生している可能性があります。",
                        Recommendation =
                            "使用を中止し、専門業者への相談を検討してください。"
                    }
                ),
                new DiagRule(
                    "Mount.MemoryCard.Mounted",
                    answers =>
                        answers.ContainsKey("memory_card_type") &&
                        HasAnswer(answers, "mount_result", Yes),
                    answers => CreateNoMajorAbnormalityResult(answers)
                ),
                new DiagRule(
                    "Mount.MemoryCard.NotMounted",
                    answers =>
                        answers.ContainsKey("memory_card_type") &&
                        HasAnswer(answers, "mount_result", No),
                    answers =>
                    {
                        // A missing key gives null, which the discard arm matches, so an unknown
                        // or absent card type gets the generic memory-card label instead of
                        // throwing.
                        var type = GetAnswer(answers, "memory_card_type");
                        var label = type switch
                        {
                            "SD_MICRO_SD" => "SDカード・micro SDカード",
                            "MEMORY_STICK" => "メモリースティック",
                            "COMPACT_FLASH" => "コンパクトフラッシュ",
                            _ => "メモリーカード"
                        };

                        return new DiagResult
                        {
                            Title = "障害あり",
                            Message =
                                $"{label}が認識されませんでした。物理障害または制御情報の障害が発生している可能性があります。通電や接続を続けることにより、状態が悪化するおそれがあります。",
                            Recommendation =
                                "使用を中止し、通電や接続を避け、専門業者への相談を検討してください。"
                        };
                    }
                ),
                new DiagRule(
                    "Mount.OpticalDisc",
                    answers => answers.ContainsKey("optical_disc_type"),
                    answers =>
                    {
                        // Same mapping pattern; an unknown or absent type uses the generic
                        // optical-disc label.
                        var type = GetAnswer(answers, "optical_disc_type");
                        var label = type switch
                        {
                            "CD_ROM" => "CD-ROM",
                            "DVD" => "DVD",
                            "BLUERAY" => "BlueRay",
                            _ => "光学ディスク"
                        };

                        return new DiagResult
                        {
                            Title = "注意",
                            Message = $"【診断文言未実装】{label}の確認処理までは完了。",
                            Recommendation = "専門業者への相談を検討してください。"
                        };
                    }
                ),
                new DiagRule(
                    "Mount.Default",
                    answers => true,
                    answers => CreateMountOnlyFallbackResult()
                )
            };
        }

        /// <summary>
        /// True for any internal_device_type value and for USB or removed HDD/SSD answers.
        /// USB_MEMORY is not included here and is picked up by HasMountOnlyRoute instead.
        /// </summary>
        private bool HasSmartRoute(Dictionary<string, string> answers)
        {
            if (answers.ContainsKey("internal_device_type"))
                return true;

            if (answers.TryGetValue("usb_device_type", out var usbType) &&
                (usbType == "USB_EXTERNAL_HDD" || usbType == "USB_EXTERNAL_SSD"))
                return true;

            if (answers.TryGetValue("removed_device_type", out var removedType) &&
                (removedType == "REMOVED_HDD" || removedType == "REMOVED_SSD"))
                return true;

            return false;
        }

        /// <summary>
        /// Checked only after HasSmartRoute has failed, since the top-level list tries the SMART
        /// route first.
        /// </summary>
        private bool HasMountOnlyRoute(Dictionary<string, string> answers)
        {
            if (answers.TryGetValue("usb_device_type", out var usbType) && usbType == "USB_MEMORY")
                return true;

            if (answers.ContainsKey("memory_card_type"))
                return true;

            if (answers.ContainsKey("optical_disc_type"))
                return true;

            return false;
        }

        /// <summary>
        /// First-match evaluation over one list; fallbackFactory is invoked only when no rule
        /// matches, so its result is built lazily.
        /// </summary>
        private DiagResult EvaluateByRules(
            Dictionary<string, string> answers,
            List<DiagRule> rules,
            Func<DiagResult> fallbackFactory)
        {
            foreach (var rule in rules)
            {
                if (rule.IsMatch(answers))
                    return rule.Execute(answers);
            }

            return fallbackFactory();
        }

        /// <summary>
        /// Same loop as EvaluateByRules but returns null on no match, letting EvaluateSmartRoute
        /// continue to the protocol stage.
        /// </summary>
        private DiagResult EvaluateByRulesOrNull(
            Dictionary<string, string> answers,
            List<DiagRule> rules)
        {
            foreach (var rule in rules)
            {
                if (rule.IsMatch(answers))
                    return rule.Execute(answers);
            }

            return null;
        }

        private bool IsYes(Dictionary<string, string> answers, string key)
        {
            // A missing key and any value other than exactly "YES" both count as not yes.
            return answers.TryGetValue(key, out var value) && value == Yes;
        }

        private bool HasAnswer(Dictionary<string, string> answers, string key, string expected)
        {
            return answers.TryGetValue(key, out var value) && value == expected;
        }

        private string GetAnswer(Dictionary<string, string> answers, string key)
        {
            // Null for a missing key; callers compare it with ==, which simply fails, or pass it
            // to a switch discard arm or int.TryParse, both of which accept null.
            return answers.TryGetValue(key, out var value) ? value : null;
        }

        private int GetIntAnswer(Dictionary<string, string> answers, string key)
        {
            var value = GetAnswer(answers, key);
            // int.TryParse returns false for null, empty, non-numeric or out-of-range text, so
            // each of those becomes 0: "12" gives 12, while "abc" or "99999999999" give 0.
            // Thresholds therefore treat an unparsable counter as healthy.
            return int.TryParse(value, out var result) ? result : 0;
        }

        /// <summary>
        /// Shared fault wording for SMART findings: label is the plain description, sourceName the
        /// attribute name shown in parentheses, and detailMessage is inserted before the closing
        /// warning.
        /// </summary>
        private DiagResult CreateSmartDetectedResult(
            string label,
            string sourceName,
            string detailMessage)
        {
            return new DiagResult
            {
                Title = "障害あり",
                Message =
                    $"{label}（{sourceName}）に異常が検出されました。記憶装置に問題が発生しています。{detailMessage} 使用を続けることにより、状態が悪化するおそれがあります。",
                Recommendation =
                    "使用を中止し、通電や操作を最小限にし、専門業者への相談をお勧めします。"
            };
        }

        /// <summary>
        /// Used by both SMART Healthy entries and by mounted USB memory or memory cards. A YES to
        /// recent_trouble downgrades the normal verdict to a caution with a backup recommendation.
        /// </summary>
        private DiagResult CreateNoMajorAbnormalityResult(Dictionary<string, string> answers)
        {
            if (IsYes(answers, "recent_trouble"))
            {
                return new DiagResult
                {
                    Title = "注意",
                    Message =
                        "機器から取得された情報に大きな異常は確認されませんでした。しかし、最近の使用状況から不安定な兆候が見られますので、障害が潜んでいる可能性は否定できません。",
                    Recommendation =
                        "重要なデータは早めにバックアップし、継続使用には注意してください。"
                };
            }

            return new DiagResult
            {
                Title = "正常",
                Message =
                    "機器から取得された情報に大きな異常は確認されませんでした。現時点で重大な障害の可能性は低い状態です。",
                Recommendation =
                    "このまま使用できますが、重要なデータは定期的にバックアップしておくことをお勧めします。"
            };
        }

        private DiagResult CreateLogicalDamageFallbackResult()
        {
            // Shared by Logical.Default and the fallback factory passed from Top.LogicalDamage.
            return new DiagResult
            {
                Title = "注意",
                Message = "ファイルの削除または初期化・フォーマットが行われているため、使用を続けることにより、復元できなくなるおそれがあります。",
                Recommendation = "使用を中止し、通電および書き込みを避け、専門業者への相談をお勧めします。"
            };
        }

        private DiagResult CreateUndeterminedSmartProtocolResult()
        {
            // Recommendation is set to an empty string rather than null for this undetermined
            // outcome.
            return new DiagResult
            {
                Title = "注意",
                Message = "記憶装置の種類を判定するための情報が不足しています。状態を正しく判定できませんでした。",
                Recommendation = ""
            };
        }

        private DiagResult CreateMountOnlyFallbackResult()
        {
            return new DiagResult
            {
                Title = "注意",
                Message = "【診断文言未実装】確認処理までは完了。",
                Recommendation = ""
            };
        }

        private DiagResult CreateUndeterminedResult()
        {
            return new DiagResult
            {
                Title = "注意",
                Message = "回答内容から診断結果を一意に判定できませんでした。",
                Recommendation = ""
            };
        }

        /// <summary>
        /// Pairs an identifier with a predicate and a result builder. IsMatch and Execute just
        /// invoke the stored delegates on the same answers dictionary; RuleId is not consulted by
        /// either.
        /// </summary>
        private sealed class DiagRule
        {
            public string RuleId { get; }
            public Func<Dictionary<string, string>, bool> Match { get; }
            public Func<Dictionary<string, string>, DiagResult> Action { get; }

            public DiagRule(
                string ruleId,
                Func<Dictionary<string, string>, bool> match,
                Func<Dictionary<string, string>, DiagResult> action)
            {
                RuleId = ruleId;
                Match = match;
                Action = action;
            }

            public bool IsMatch(Dictionary<string, string> answers) => Match(answers);
            public DiagResult Execute(Dictionary<string, string> answers) => Action(answers);
        }
    }
}
