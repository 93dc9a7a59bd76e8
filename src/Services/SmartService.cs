/*
 * Reads SMART data for one storage device on a worker thread and turns a few health-related
 * attributes into a string dictionary on a SmartScanResult. ReadSmartAsync reports progress at 10,
 * 40, 70 and 100 percent, refreshes the device, logs every attribute to Trace, then hands the
 * attribute list to the ATA or NVMe analyzer depending on the bus type. The analyzers use four
 * lookup helpers that access attribute members dynamically, by ID or by case-insensitive name.
 * Every failure, including cancellation, comes back as a result with Success false and an
 * ErrorMessage rather than as an exception.
 */
using EasyDiskDiag.Models;
using DiskInfoToolkit;
using DiskInfoToolkit.Enums.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EasyDiskDiag.Services
{
    public class SmartService : ISmartService
    {
public async Task<SmartScanResult> ReadSmartAsync(
            Storage targetStorage,
            IProgress<SmartScanProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The token is also passed to Task.Run, so if it is already cancelled before the
            // delegate starts, the returned task is cancelled and the catch blocks below never
            // run.
            return await Task.Run(() =>
            {
                var result = new SmartScanResult();

                try
                {
                    progress?.Report(new SmartScanProgress
                    {
                        Percent = 10,
                        StatusMessage = "SMART情報の初期化中..."
                    });

                    cancellationToken.ThrowIfCancellationRequested();

                    // The null check comes after the first progress report, so a caller sees 10
                    // percent even when no device was given.
                    if (targetStorage == null)
                    {
                        return new SmartScanResult
                        {
                            Success = false,
                            ErrorMessage = "対象ストレージが指定されていません。"
                        };
                    }

                    progress?.Report(new SmartScanProgress
                    {
                        Percent = 40,
                        StatusMessage = "SMART情報を更新しています..."
                    });

                    cancellationToken.ThrowIfCancellationRequested();

                    // Update refreshes the device data, so Smart is checked only after this call;
                    // the data read below reflects this refresh.
                    targetStorage.Update();

                    if (targetStorage.Smart == null)
                    {
                        return new SmartScanResult
                        {
                            Success = false,
                            ErrorMessage = "SMART情報を取得できませんでした。"
                        };
                    }

                    progress?.Report(new SmartScanProgress
                    {
                        Percent = 70,
                        StatusMessage = "SMART属性を解析しています..."
                    });

                    cancellationToken.ThrowIfCancellationRequested();

                    var smartAttributes = targetStorage.Smart.SmartAttributes;
// An empty attribute list is treated the same as a missing one, so the analyzers always receive at
// least one entry.
if (smartAttributes == null || !smartAttributes.Any())
                    {
                        return new SmartScanResult
                        {
                            Success = false,
                            ErrorMessage = "SMART属性が取得できませんでした。"
                        };
                    }


System.Diagnostics.Trace.WriteLine("=== SMART ATTRIBUTES BEGIN ===");

// The dump lists every attribute the device returned, not only the ones analyzed below.
foreach (var attr in smartAttributes)
{
    System.Diagnostics.Trace.WriteLine(
        $"ID=0x{attr.Info.ID:X2}, " +
        $"Name={attr.Info.Name}, " +
        $"RawUInt={attr.Attribute.RawValueUInt}, " +
        $"RawULong={attr.Attribute.RawValueULong}");
}

System.Diagnostics.Trace.WriteLine("=== SMART ATTRIBUTES END ===");


                    // Only NVMe devices are matched by attribute name; every other bus type goes
                    // through ATA attribute IDs.
                    if (targetStorage.BusType == StorageBusType.NVMe)
                    {
                        AnalyzeNvmeAttributes(result.Attributes, smartAttributes);
                    }
                    else
                    {
                        AnalyzeAtaAttributes(result.Attributes, smartAttributes);
                    }


                    progress?.Report(new SmartScanProgress
                    {
                        Percent = 100,
                        StatusMessage = "完了"
                    });

                    result.Success = true;
                    result.Message = "SMART情報取得完了";
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Turns cancellation during the run into an ordinary failed result instead of
                    // a cancelled task.
                    return new SmartScanResult
                    {
                        Success = false,
                        ErrorMessage = "SMART情報取得がキャンセルされました。"
                    };
                }
                catch (Exception ex)
                {
                    // Also catches runtime binder errors from the dynamic member access in the
                    // helpers, so a missing member surfaces here as the message.
                    return new SmartScanResult
                    {
                        Success = false,
                        ErrorMessage = ex.Message
                    };
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Writes raw values only for attributes that exist, but always writes the three YES/NO
        /// flags. For example, if 0xC5 is present with raw value 3, current_pending_sector_count is
        /// "3" and its flag is "YES"; if 0x05 is absent, there is no raw entry and its flag is
        /// "NO".
        /// </summary>
        private static void AnalyzeAtaAttributes(Dictionary<string, string> destination, IEnumerable<object> smartAttributes)
        {
            var hasReallocatedSectorCount = AddAttributeById(destination, smartAttributes, 0x05, "reallocated_sector_count");
            var hasCurrentPendingSectorCount = AddAttributeById(destination, smartAttributes, 0xC5, "current_pending_sector_count");
            var hasUncorrectableSectorCount = AddAttributeById(destination, smartAttributes, 0xC6, "uncorrectable_sector_count");

            destination["has_reallocated_sector_count"] = hasReallocatedSectorCount && GetUIntValueById(smartAttributes, 0x05) > 0 ? "YES" : "NO";
            destination["has_current_pending_sector_count"] = hasCurrentPendingSectorCount && GetUIntValueById(smartAttributes, 0xC5) > 0 ? "YES" : "NO";
            destination["has_uncorrectable_sector_count"] = hasUncorrectableSectorCount && GetUIntValueById(smartAttributes, 0xC6) > 0 ? "YES" : "NO";
        }

        private static void AnalyzeNvmeAttributes(Dictionary<string, string> destination, IEnumerable<object> smartAttributes)
        {
            var hasCriticalWarning = AddAttributeByName(destination, smartAttributes, "Critical Warning", "nvme_critical_warning");
            var hasPercentageUsed = AddAttributeByName(destination, smartAttributes, "Percentage Used", "nvme_percentage_used");

            destination["has_nvme_critical_warning"] = hasCriticalWarning && GetUIntValueByName(smartAttributes, "Critical Warning") > 0 ? "YES" : "NO";
            // Percentage Used is flagged only at 100 or above: 99 gives "NO", 100 or 103 gives
            // "YES". Critical Warning is flagged at any nonzero value.
            destination["has_nvme_percentage_used_warning"] = hasPercentageUsed && GetUIntValueByName(smartAttributes, "Percentage Used") >= 100 ? "YES" : "NO";
        }

        /// <summary>
        /// Uses the first attribute with a matching ID, so duplicates after it are ignored; an
        /// existing key in the destination is overwritten.
        /// </summary>
        private static bool AddAttributeById(Dictionary<string, string> destination, IEnumerable<object> smartAttributes, byte targetId, string answerKey)
        {
            dynamic? attribute = smartAttributes.FirstOrDefault(x => ((dynamic)x).Info.ID == targetId);
            if (attribute == null)
            {
                return false;
            }

            destination[answerKey] = attribute.Attribute.RawValueUInt.ToString();
            return true;
        }

        /// <summary>
        /// The name match ignores case, so "percentage used" matches the "Percentage Used" lookup.
        /// </summary>
        private static bool AddAttributeByName(Dictionary<string, string> destination, IEnumerable<object> smartAttributes, string targetName, string answerKey)
        {
            dynamic? attribute = smartAttributes.FirstOrDefault(x => string.Equals((string)((dynamic)x).Info.Name, targetName, StringComparison.OrdinalIgnoreCase));
            if (attribute == null)
            {
                return false;
            }

            destination[answerKey] = attribute.Attribute.RawValueUInt.ToString();
            return true;
        }

        /// <summary>
        /// A missing attribute reads as 0, which is why the callers also check the bool from the
        /// Add helpers before comparing.
        /// </summary>
        private static uint GetUIntValueById(IEnumerable<object> smartAttributes, byte targetId)
        {
            dynamic? attribute = smartAttributes.FirstOrDefault(x => ((dynamic)x).Info.ID == targetId);
            return attribute == null ? 0 : (uint)attribute.Attribute.RawValueUInt;
        }

        private static uint GetUIntValueByName(IEnumerable<object> smartAttributes, string targetName)
        {
            dynamic? attribute = smartAttributes.FirstOrDefault(x => string.Equals((string)((dynamic)x).Info.Name, targetName, StringComparison.OrdinalIgnoreCase));
            return attribute == null ? 0 : (uint)attribute.Attribute.RawValueUInt;
        }

}
}
