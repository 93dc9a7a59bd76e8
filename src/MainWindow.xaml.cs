/*
 * Runs a step-by-step disk diagnosis wizard in a WPF window. Each screen is built by a Create*View
 * method, and its events write answers into the shared DiagSession and call NavigateByIdAsync.
 * That method maps a target id either to a fixed screen (welcome, consent, mount steps, SMART
 * scan, result) or to a question definition. The mount steps take a snapshot of attached storages,
 * or of ready drive roots, before the user plugs in a device, then poll and diff afterwards to
 * find what appeared. A SMART scan flattens the drive's attributes into answers, which DiagEngine
 * turns into the result. Every screen change runs through an overlay fade guarded by
 * _isTransitioning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DiskInfoToolkit;
using EasyDiskDiag.Definitions;
using EasyDiskDiag.Models;
using EasyDiskDiag.Services;
using EasyDiskDiag.Views;

namespace EasyDiskDiag
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the answers, storage snapshots and target storage for one pass through the wizard.
        /// ResetSessionState replaces the whole object, so handlers must read it through this field
        /// instead of keeping a reference.
        /// </summary>
        private DiagSession _session = new DiagSession();
        /// <summary>
        /// Turns the session answers into the title, message and recommendation shown on the result
        /// screen. It is also called when copying if no result is cached.
        /// </summary>
        private readonly DiagEngine _engine = new DiagEngine();
        /// <summary>
        /// Handed to each SMART scan view, which uses it to read attributes from the target
        /// storage.
        /// </summary>
        private readonly ISmartService _smartService = new SmartService();
        /// <summary>
        /// True while a fade transition runs. NavigateToAsync and both mount OK handlers return at
        /// once while it is set, so extra clicks during a fade are dropped rather than queued.
        /// </summary>
        private bool _isTransitioning;
        /// <summary>
        /// Result evaluated for the latest result screen, reused by BuildInquiryBody so the copied
        /// text matches what the user saw. It is cleared on reset.
        /// </summary>
        private DiagResult? _lastResult;

        /// <summary>
        /// Ids of the questions shown so far, in order. It gives each question its displayed number
        /// and is trimmed by Back. It is cleared on WELCOME, CONSENT and reset.
        /// </summary>
        private readonly List<string> _questionHistory = new();
        /// <summary>
        /// Screen the mount flow continues to once a device is found. It is set from the answer
        /// that led to MOUNT and falls back to RESULT.
        /// </summary>
        private string _mountFlowNextId = "RESULT";
        /// <summary>
        /// Question the SMART scan Back button returns to. It is set to the question whose answer
        /// routed to SMART_SCAN.
        /// </summary>
        private string _smartScanBackTargetId = "Q_LOGICAL_DAMAGE";
        /// <summary>
        /// Ready drive roots captured at the pre-check step in drive-letter mode. They are compared
        /// against the roots seen after the user connects the device.
        /// </summary>
        private List<string> _driveNamesBeforeConnect = new();
        /// <summary>
        /// Drive roots that appeared after connecting in drive-letter mode. They are listed in the
        /// copied inquiry text.
        /// </summary>
        private List<string> _newlyDetectedDriveNames = new();

        /// <summary>
        /// Question opened after consent. It is also the fallback Back target of the pre-check
        /// screen and of the SMART scan.
        /// </summary>
        private const string FirstQuestionId = "Q_LOGICAL_DAMAGE";
        private const string ContactWebsiteUrl = "https://www.contact-service.example/";
        private const string RecoverySoftwareUrl = "https://www.recovery-software.example/";

        /// <summary>
        /// Question definitions keyed by id. An id that is neither a fixed screen nor a key here
        /// makes NavigateByIdAsync show an error box instead of navigating.
        /// </summary>
        private readonly Dictionary<string, QuestionDefinition> _questions =
            QuestionDefinitionsProvider.Create();

        public MainWindow()
        {
            // Sets up the debug log before the window is built, so trace output from construction
            // onwards can be recorded.
            DebugLogFileInitializer.Initialize();
            InitializeComponent();

            // The first screen appears without any fade, because the transition overlay is not
            // involved yet.
            ShowWelcomeView();
        }

        /// <summary>
        /// Puts a fresh welcome view in the host at full opacity and hides the white overlay, so
        /// nothing covers or dims the first screen.
        /// </summary>
        private void ShowWelcomeView()
        {
            currentHost.Children.Clear();
            currentHost.Children.Add(CreateWelcomeView());
            currentHost.Opacity = 1.0;
            whiteOverlay.Opacity = 0;
            whiteOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reloads the storage list on window load and traces each entry. This only logs: the
        /// session's before-connect snapshot is taken later, at the pre-check step.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StorageManager.ReloadStorages();

            Trace.WriteLine("=== Initial Storages ===");
            Trace.WriteLine($"Count = {StorageManager._Storages.Count}");

            foreach (var storage in StorageManager._Storages)
            {
                Trace.WriteLine(BuildStorageDisplayText(storage));
            }
        }

        /// <summary>
        /// Same as ShowWelcomeView, except the host starts fully transparent. The fade-in is queued
        /// at Loaded priority, so it begins only after layout work queued at higher priority has
        /// run.
        /// </summary>
        private void ShowInitialView()
        {
            var welcomeView = CreateWelcomeView();

            currentHost.Children.Clear();
            currentHost.Children.Add(welcomeView);
            currentHost.Opacity = 0.0;
            whiteOverlay.Opacity = 0.0;
            whiteOverlay.Visibility = Visibility.Collapsed;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                RunFadeInWelcome();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Each welcome view's Start button resets all session state before opening consent, so
        /// every run begins with empty answers and history.
        /// </summary>
        private WelcomeView CreateWelcomeView()
        {
            var view = new WelcomeView();

            view.StartRequested += async () =>
            {
                ResetSessionState();
                await NavigateByIdAsync("CONSENT");
            };

            return view;
        }

        /// <summary>
        /// Fades the content host, not the white overlay, from invisible to opaque over one second.
        /// </summary>
        private void RunFadeInWelcome()
        {
            var fade = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(1000)
            };

            currentHost.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Back returns to welcome and Agree opens the first question. The license window is shown
        /// modally with this window as owner, so it stays above the wizard and blocks it until
        /// closed.
        /// </summary>
        private ConsentView CreateConsentView()
        {
            var view = new ConsentView();

            view.BackRequested += async () =>
            {
                await NavigateByIdAsync("WELCOME");
            };

            view.AgreeRequested += async () =>
            {
                await NavigateByIdAsync(FirstQuestionId);
            };

            view.LicenseRequested += () =>
            {
                var dialog = new LicenseWindow();
                dialog.Owner = this;
                dialog.ShowDialog();
            };

            return view;
        }

        /// <summary>
        /// Builds a question screen. The id is pushed onto the history before the number is read,
        /// so the number is its position in the history. For example, with history [A, B], opening
        /// C gives [A, B, C] and the number 3. A missing id would throw here, but NavigateByIdAsync
        /// checks the dictionary first.
        /// </summary>
        private QuestionView CreateQuestionView(string questionId)
        {
            var question = _questions[questionId];

            PushQuestionHistory(questionId);
            int displayNumber = GetDisplayQuestionNumber(questionId);

            var view = new QuestionView(question, displayNumber);

            view.BackRequested += async () =>
            {
                // A question without a BackId ignores the Back button.
                if (!string.IsNullOrEmpty(question.BackId))
                {
                    // The answer is dropped so that a later route (drive-letter mode, verdict)
                    // does not see it after another branch is chosen.
                    if (!string.IsNullOrEmpty(question.AnswerKey))
                    {
                        _session.Answers.Remove(question.AnswerKey);
                    }

                    // The history is trimmed before navigating, so the question reopened by Back
                    // gets its earlier number rather than a new one.
                    MoveBackQuestionHistory(question.BackId);
                    await NavigateByIdAsync(question.BackId);
                }
            };

            view.AnswerSelected += async answer =>
            {
                if (!string.IsNullOrEmpty(question.AnswerKey))
                {
                    // The answer is stored before the next id is resolved. Routing helpers and the
                    // mount and SMART checks read it from the session.
                    _session.Answers[question.AnswerKey] = answer;
                }

                var nextId = ResolveNextId(question, answer);

                Trace.WriteLine("QuestionId = " + question.Id);
                Trace.WriteLine("AnswerKey = " + question.AnswerKey);
                Trace.WriteLine("Answer = " + answer);
                Trace.WriteLine("NextId = " + nextId);

                // When no next id can be resolved, the user sees a message and stays on the
                // current question.
                if (string.IsNullOrWhiteSpace(nextId))
                {
                    MessageBox.Show("質問 '" + question.Id + "' の遷移先を解決できませんでした。");
                    return;
                }

                if (nextId == "SMART_SCAN")
                {
                    // The question that chose SMART_SCAN becomes the scan's Back target.
                    _smartScanBackTargetId = question.Id;
                }

                if (nextId == "MOUNT")
                {
                    // Mount continuation is worked out now, because the mount screens themselves
                    // do not know which question sent the user there.
                    _mountFlowNextId = ResolveMountNextId(question, answer);
                }

                await NavigateByIdAsync(nextId);
            };

            return view;
        }

        /// <summary>
        /// The continuation after a successful mount is chosen in order: the selected option's
        /// MountNextId, then the question's MountNextId, then RESULT. For example, a single-select
        /// option with MountNextId SMART_SCAN wins over a question-level value. In YesNo mode only
        /// the question-level value or RESULT can apply.
        /// </summary>
        private string ResolveMountNextId(QuestionDefinition question, string answer)
        {
            if (question.SelectionMode == QuestionSelectionMode.SingleSelect)
            {
                var option = question.Options?.FirstOrDefault(x => x.Id == answer);
                if (!string.IsNullOrWhiteSpace(option?.MountNextId))
                {
                    return option.MountNextId!;
                }
            }

            if (!string.IsNullOrWhiteSpace(question.MountNextId))
            {
                return question.MountNextId!;
            }

            return "RESULT";
        }

        /// <summary>
        /// In YesNo mode only the exact string YES takes YesNextId; any other answer takes
        /// NoNextId. In SingleSelect mode the first option whose Id equals the answer supplies
        /// NextId. A missing option and any other mode both give null, which the caller reports as
        /// unresolved.
        /// </summary>
        private string? ResolveNextId(QuestionDefinition question, string answer)
        {
            if (question.SelectionMode == QuestionSelectionMode.YesNo)
            {
                return answer == "YES" ? question.YesNextId : question.NoNextId;
            }

            if (question.SelectionMode == QuestionSelectionMode.SingleSelect)
            {
                var option = question.Options?.FirstOrDefault(x => x.Id == answer);
                return option?.NextId;
            }

            return null;
        }

        /// <summary>
        /// First mount step: it asks the user to unplug the device so the following snapshot does
        /// not include it.
        /// </summary>
        private UserControl CreateMountPreCheckView()
        {
            var view = new InstructionView(
                "機器の診断",
                "機器の診断を開始します。診断対象の機器が接続されている場合は、一旦取り外してください。準備ができたら OK を押してください。",
                "OK",
                adjustHeightToContent: true);

            view.ShowInstructionImage("/Images/disconnect_usb.png");

            view.BackRequested += async () =>
            {
                // Back goes to the device sub-type or category question that led here, chosen from
                // the stored answers.
                await NavigateByIdAsync(ResolveMountPreCheckBackTargetId());
            };

            view.OkRequested += async () =>
            {
                await HandleMountPreCheckOkAsync();
            };

            return view;
        }

        /// <summary>
        /// Takes the before-connect snapshot, then moves to the connect step. In drive-letter mode
        /// the snapshot is the set of ready drive roots. Otherwise it is the full storage list,
        /// reloaded with a two-second limit.
        /// </summary>
        private async Task HandleMountPreCheckOkAsync()
        {
            if (_isTransitioning)
            {
                return;
            }

            if (IsDriveLetterMountOnlyMode())
            {
                _driveNamesBeforeConnect = GetReadyDriveNames();
                _newlyDetectedDriveNames = new List<string>();

                Trace.WriteLine("=== DriveLettersBeforeConnect ===");
                Trace.WriteLine($"Count = {_driveNamesBeforeConnect.Count}");
                foreach (var drive in _driveNamesBeforeConnect)
                {
                    Trace.WriteLine(drive);
                }

                await NavigateByIdAsync("MOUNT_CONNECT");
                return;
            }

            var storagesBefore = await TryReloadStoragesWithTimeoutAsync(TimeSpan.FromSeconds(2));
            // A timed-out or failed reload leaves an empty before-list. Every storage found after
            // connecting then counts as new, so the exactly-one check fails whenever more than one
            // storage is attached.
            _session.StoragesBeforeConnect = storagesBefore ?? new List<Storage>();

            Trace.WriteLine("=== StoragesBeforeConnect ===");
            Trace.WriteLine($"Count = {_session.StoragesBeforeConnect.Count}");
            foreach (var storage in _session.StoragesBeforeConnect)
            {
                Trace.WriteLine(BuildStorageDisplayText(storage));
            }

            await NavigateByIdAsync("MOUNT_CONNECT");
        }

        /// <summary>
        /// Reloads the storage list on a thread-pool thread and returns a copy of it. It returns
        /// null on timeout or on any exception. After a timeout the reload task keeps running, but
        /// its result is never read.
        /// </summary>
        private async Task<List<Storage>?> TryReloadStoragesWithTimeoutAsync(TimeSpan timeout)
        {
            try
            {
                var reloadTask = Task.Run(() =>
                {
                    StorageManager.ReloadStorages();
                    return StorageManager._Storages.ToList();
                });

                // WhenAny yields whichever task finishes first. If the delay wins, the reload took
                // longer than the timeout.
                var completed = await Task.WhenAny(reloadTask, Task.Delay(timeout));
                if (completed != reloadTask)
                {
                    Trace.WriteLine($"TryReloadStoragesWithTimeoutAsync timeout: {timeout.TotalSeconds} sec");
                    return null;
                }

                // Awaiting the finished task returns its list, or rethrows its exception into the
                // catch below.
                return await reloadTask;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"TryReloadStoragesWithTimeoutAsync error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Second mount step: the user plugs in the device and presses OK, which starts detection.
        /// </summary>
        private UserControl CreateMountConnectView()
        {
            var view = new InstructionView(
                "機器の接続",
                "診断する機器をこのパソコンに接続してください。接続できるのは1台のみです。接続したら OK を押してください。",
                "OK",
                adjustHeightToContent: true);

            view.ShowInstructionImage("/Images/connect_usb.png");

            view.BackRequested += async () =>
            {
                await NavigateByIdAsync("MOUNT_PRECHECK");
            };

            view.OkRequested += async () =>
            {
                // Title and busy indicator change first, because detection can take tens of
                // seconds before any navigation happens.
                view.SetTitle("機器を検出中");
                view.ShowBusyIndicator("接続状態を確認しています。しばらくお待ちください。");

                try
                {
                    await HandleMountConnectOkAsync();
                }
                finally
                {
                    // The indicator is hidden even if detection throws. By then the host usually
                    // shows a new screen, so this only affects the replaced view.
                    view.HideBusyIndicator();
                }
            };

            return view;
        }

        /// <summary>
        /// Finds the newly connected storage. Each of up to three attempts waits ten seconds, then
        /// reloads with a two-second limit, so the worst case is about 36 seconds. It stops as soon
        /// as exactly one new storage appears. Drive-letter mode goes to its own handler instead.
        /// </summary>
        private async Task HandleMountConnectOkAsync()
        {
            if (_isTransitioning)
            {
                return;
            }

            if (IsDriveLetterMountOnlyMode())
            {
                await HandleDriveLetterMountConnectOkAsync();
                return;
            }

            try
            {
                var waitBetweenRetries = TimeSpan.FromSeconds(10);
                var reloadTimeout = TimeSpan.FromSeconds(2);

                // Results of an earlier connect are cleared, so a stale target cannot survive a
                // retry.
                _session.NewlyDetectedStorages = new List<Storage>();
                _session.TargetStorage = null;

                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    Trace.WriteLine($"=== Mount Retry Attempt {attempt}/3 ===");

                    await Task.Delay(waitBetweenRetries);

                    var storagesAfter = await TryReloadStoragesWithTimeoutAsync(reloadTimeout);

                    // A timed-out reload still uses up an attempt and keeps the previous attempt's
                    // detection list.
                    if (storagesAfter == null)
                    {
                        Trace.WriteLine("Storage reload timed out or failed.");
                        continue;
                    }

                    _session.StoragesAfterConnect = storagesAfter;
                    _session.NewlyDetectedStorages = GetNewStorages(
                        _session.StoragesBeforeConnect,
                        _session.StoragesAfterConnect);

                    Trace.WriteLine($"Detected Count = {_session.NewlyDetectedStorages.Count}");
                    foreach (var storage in _session.NewlyDetectedStorages)
                    {
                        Trace.WriteLine(BuildStorageDisplayText(storage));
                    }

                    // Only exactly one new storage fixes the target. Zero or two new storages keep
                    // polling, and after the third attempt they end as a failed mount.
                    if (_session.NewlyDetectedStorages.Count == 1)
                    {
                        _session.TargetStorage = _session.NewlyDetectedStorages[0];
                        Trace.WriteLine("TargetStorage確定");
                        break;
                    }
                }

                Trace.WriteLine("=== Final Detection Result ===");
                Trace.WriteLine($"Count = {_session.NewlyDetectedStorages.Count}");

                // The decision uses the count from the last successful reload.
                if (_session.NewlyDetectedStorages.Count == 1)
                {
                    _session.Answers["mount_result"] = "YES";

                    // SMART_SCAN is entered only if the device type allows a scan and a target
                    // exists. Otherwise the mount continuation is used as is. If that is still
                    // SMART_SCAN, NavigateByIdAsync repeats the checks and diverts to the result.
                    if (_mountFlowNextId == "SMART_SCAN"
                        && ShouldRunSmartScan()
                        && TryEnsureTargetStorageForSmartScan())
                    {
                        await NavigateByIdAsync("SMART_SCAN");
                        return;
                    }

                    await NavigateByIdAsync(_mountFlowNextId);
                }
                else
                {
                    _session.Answers["mount_result"] = "NO";
                    await NavigateByIdAsync("RESULT");
                }
            }
            catch (Exception ex)
            {
                // Any error during detection is recorded as a failed mount and goes to the result
                // screen.
                Trace.WriteLine($"HandleMountConnectOkAsync error: {ex}");
                _session.Answers["mount_result"] = "NO";
                await NavigateByIdAsync("RESULT");
            }
        }

        /// <summary>
        /// USB memory, memory cards and optical discs are detected by drive roots instead of the
        /// storage list. A card or disc counts as soon as its type answer exists, whatever its
        /// value.
        /// </summary>
        private bool IsDriveLetterMountOnlyMode()
        {
            if (_session.Answers.TryGetValue("usb_device_type", out var usbDeviceType)
                && usbDeviceType == "USB_MEMORY")
            {
                return true;
            }

            if (_session.Answers.ContainsKey("memory_card_type"))
            {
                return true;
            }

            if (_session.Answers.ContainsKey("optical_disc_type"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the ready drive roots, upper-cased, de-duplicated and sorted (for example D:\
        /// and E:\). A drive whose IsReady check throws is treated as not ready.
        /// </summary>
        private List<string> GetReadyDriveNames()
        {
            return DriveInfo.GetDrives()
                .Where(d =>
                {
                    try
                    {
                        return d.IsReady;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .Select(d => d.Name.ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Polls the drive roots ten times, one second apart. At least one new root counts as
        /// success, unlike the storage mode, which needs exactly one. No TargetStorage is set here,
        /// so no SMART scan can follow this path.
        /// </summary>
        private async Task HandleDriveLetterMountConnectOkAsync()
        {
            try
            {
                var waitBetweenRetries = TimeSpan.FromSeconds(1);
                var maxRetries = 10;

                _newlyDetectedDriveNames = new List<string>();
                _session.NewlyDetectedStorages = new List<Storage>();
                _session.TargetStorage = null;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    Trace.WriteLine($"=== DriveLetter Mount Retry Attempt {attempt}/{maxRetries} ===");

                    await Task.Delay(waitBetweenRetries);

                    var driveNamesAfter = GetReadyDriveNames();

                    Trace.WriteLine("=== DriveLettersAfterConnect ===");
                    Trace.WriteLine($"Count = {driveNamesAfter.Count}");
                    foreach (var drive in driveNamesAfter)
                    {
                        Trace.WriteLine(drive);
                    }

                    // A root is new if it is missing from the before-snapshot. Drives that
                    // disappeared are ignored.
                    _newlyDetectedDriveNames = driveNamesAfter
                        .Where(x => !_driveNamesBeforeConnect.Contains(x, StringComparer.OrdinalIgnoreCase))
                        .ToList();

                    Trace.WriteLine($"Detected DriveLetter Count = {_newlyDetectedDriveNames.Count}");
                    foreach (var drive in _newlyDetectedDriveNames)
                    {
                        Trace.WriteLine(drive);
                    }

                    if (_newlyDetectedDriveNames.Count >= 1)
                    {
                        _session.Answers["mount_result"] = "YES";
                        await NavigateByIdAsync(_mountFlowNextId);
                        return;
                    }
                }

                _session.Answers["mount_result"] = "NO";
                await NavigateByIdAsync("RESULT");
            }
            catch (Exception ex)
            {
                // Errors here, like a timeout, end as a failed mount on the result screen.
                Trace.WriteLine($"HandleDriveLetterMountConnectOkAsync error: {ex}");
                _session.Answers["mount_result"] = "NO";
                await NavigateByIdAsync("RESULT");
            }
        }

        /// <summary>
        /// Shows how many storages were detected and continues based on that count. None or several
        /// record a failed mount; exactly one continues the mount flow.
        /// </summary>
        private UserControl CreateMountResultView()
        {
            string bodyText;

            if (_session.NewlyDetectedStorages == null || _session.NewlyDetectedStorages.Count == 0)
            {
                bodyText = "機器を検出できませんでした。USBケーブルが確実に接続されているか確認してください。";
            }
            else if (_session.NewlyDetectedStorages.Count == 1)
            {
                var storage = _session.NewlyDetectedStorages[0];
                bodyText = "機器を検出しました。\n\n" +
                           BuildStorageDisplayText(storage) +
                           "\n\nこの機器を診断対象として診断を続行します。";
            }
            else
            {
                bodyText = $"機器が {_session.NewlyDetectedStorages.Count} 台検出されました。" +
                           "[再接続]をクリックして、１台のみ接続してください。";
            }

            var view = new InstructionView(
                "接続確認結果",
                bodyText,
                "OK",
                adjustHeightToContent: true);

            view.BackRequested += async () =>
            {
                await NavigateByIdAsync("MOUNT_CONNECT");
            };

            view.OkRequested += async () =>
            {
                if (_session.NewlyDetectedStorages == null || _session.NewlyDetectedStorages.Count == 0)
                {
                    _session.Answers["mount_result"] = "NO";
                    await NavigateByIdAsync("RESULT");
                    return;
                }

                if (_session.NewlyDetectedStorages.Count == 1)
                {
                    _session.Answers["mount_result"] = "YES";
                    await NavigateByIdAsync(_mountFlowNextId);
                    return;
                }

                _session.Answers["mount_result"] = "NO";
                await NavigateByIdAsync("RESULT");
            };

            return view;
        }

        /// <summary>
        /// Builds the scan for the session's target storage and throws if none is set.
        /// NavigateByIdAsync calls TryEnsureTargetStorageForSmartScan first to cover this.
        /// </summary>
        private SmartScanView CreateSmartScanView()
        {
            Trace.WriteLine("=== SMART_SCAN START ===");
            Trace.WriteLine(_session.TargetStorage != null
                ? BuildStorageDisplayText(_session.TargetStorage)
                : "(TargetStorage is null)");

            if (_session.TargetStorage == null)
            {
                throw new InvalidOperationException("機器が未設定です。");
            }

            var view = new SmartScanView(_smartService, _session.TargetStorage);

            view.BackRequested += async () =>
            {
                await NavigateByIdAsync(_smartScanBackTargetId);
            };

            // When the scan finishes, each attribute is stored under its key with a smart_ prefix.
            // Five known keys are also parsed as integers, and a missing or unparseable value
            // stays 0.
            view.Completed += async (_, e) =>
            {
                var result = e.Result;

                _session.Answers["smart_read_success"] = result.Success ? "YES" : "NO";

                int nvmeCritical = 0;
                int nvmeUsed = 0;
                int sataReallocated = 0;
                int sataCurrentPending = 0;
                int sataUncorrectable = 0;

                if (result.Attributes != null)
                {
                    foreach (var item in result.Attributes)
                    {
                        _session.Answers["smart_" + item.Key] = item.Value;

                        if (item.Key == "nvme_critical_warning" && int.TryParse(item.Value, out var criticalWarning))
                        {
                            nvmeCritical = criticalWarning;
                        }
                        else if (item.Key == "nvme_percentage_used" && int.TryParse(item.Value, out var percentageUsed))
                        {
                            nvmeUsed = percentageUsed;
                        }
                        else if (item.Key == "reallocated_sector_count" && int.TryParse(item.Value, out var reallocatedCount))
                        {
                            sataReallocated = reallocatedCount;
                        }
                        else if (item.Key == "current_pending_sector_count" && int.TryParse(item.Value, out var currentPendingCount))
                        {
                            sataCurrentPending = currentPendingCount;
                        }
                        else if (item.Key == "uncorrectable_sector_count" && int.TryParse(item.Value, out var uncorrectableCount))
                        {
                            sataUncorrectable = uncorrectableCount;
                        }
                    }
                }

                // Only a successful read with a target writes the protocol answers. A bus type
                // whose name contains Nvme gives NVME plus the critical warning and percentage
                // used. Any other bus gives SATA plus the three sector counts. For example, a
                // failed read leaves target_disk_protocol unset.
                if (result.Success && _session.TargetStorage != null)
                {
                    var busType = _session.TargetStorage.BusType.ToString();

                    if (busType.Contains("Nvme", StringComparison.OrdinalIgnoreCase))
                    {
                        _session.Answers["target_disk_protocol"] = "NVME";
                        _session.Answers["smart_critical_warning"] = nvmeCritical.ToString();
                        _session.Answers["smart_percentage_used"] = nvmeUsed.ToString();
                    }
                    else
                    {
                        _session.Answers["target_disk_protocol"] = "SATA";
                        _session.Answers["smart_reallocated_sector_count"] = sataReallocated.ToString();
                        _session.Answers["smart_current_pending_sector_count"] = sataCurrentPending.ToString();
                        _session.Answers["smart_uncorrectable_sector_count"] = sataUncorrectable.ToString();
                    }
                }

                // The result screen is reached through RESULT, so the final answers are logged
                // before evaluation.
                await NavigateByIdAsync("RESULT");
            };

            return view;
        }

        /// <summary>
        /// Evaluates the session, caches the result for copying, and logs it. The recovery software
        /// button is shown only when logical_damage was answered YES.
        /// </summary>
        private ResultView CreateResultView()
        {
            var result = _engine.Evaluate(_session);
            _lastResult = result;

            DumpResultToTraceLog(result);

            var view = new ResultView();
            view.SetResult(result.Title, result.Message, result.Recommendation);

            bool logicalDamageYes =
                _session.Answers.TryGetValue("logical_damage", out var logicalDamage) &&
                logicalDamage == "YES";

            view.SetRecoverySoftwareVisible(logicalDamageYes);

            // A new view is built on each visit, so the handlers are attached to this view only.
            view.ContactRequested += OnContactRequested;
            view.CopyResultRequested += OnCopyResultRequested;
            view.RestartRequested += OnRestartRequested;
            view.RecoverySoftwareRequested += OnRecoverySoftwareRequested;

            return view;
        }

        /// <summary>
        /// Writes the title, message and recommendation to the trace log between begin and end
        /// markers.
        /// </summary>
        private void DumpResultToTraceLog(DiagResult result)
        {
            var sb = new StringBuilder();

            sb.AppendLine("===== DIAGNOSIS RESULT BEGIN =====");
            sb.AppendLine($"Title = {result.Title}");
            sb.AppendLine("Message:");
            sb.AppendLine(result.Message);
            sb.AppendLine("Recommendation:");
            sb.AppendLine(result.Recommendation);
            sb.AppendLine("===== DIAGNOSIS RESULT END =====");

            Trace.WriteLine(sb.ToString());
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address in the default browser. A failure is
        /// shown in an error box instead of crashing the window.
        /// </summary>
        private void OnContactRequested()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ContactWebsiteUrl,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "問い合わせページを開けませんでした。\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the recovery software page the same way as the contact page, with its own error
        /// message.
        /// </summary>
        private void OnRecoverySoftwareRequested()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = RecoverySoftwareUrl,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "復旧ソフトのページを開けませんでした。\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the inquiry text to the clipboard. The copy confirmation appears only if a
        /// ResultView is currently in the host. Clipboard and other errors are reported in an error
        /// box.
        /// </summary>
        private void OnCopyResultRequested()
        {
            try
            {
                var body = BuildInquiryBody();
                Clipboard.SetText(body);

                var resultView = currentHost.Children
                    .OfType<ResultView>()
                    .FirstOrDefault();

                if (resultView != null)
                {
                    resultView.ShowCopyCompleted();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "診断結果をコピーできませんでした。\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears all session state, then returns to the welcome screen.
        /// </summary>
        private async Task OnRestartRequested()
        {
            ResetSessionState();
            await NavigateByIdAsync("WELCOME");
        }

        /// <summary>
        /// Builds the text for an inquiry: result, message, recommendation, all answers sorted by
        /// key, and detected storages and drive roots if any. It ends with a prompt where the user
        /// adds details. The cached result is used if present, else the session is evaluated again.
        /// </summary>
        private string BuildInquiryBody()
        {
            var result = _lastResult ?? _engine.Evaluate(_session);

            var sb = new StringBuilder();
            sb.AppendLine("【診断結果】");
            sb.AppendLine(result.Title);
            sb.AppendLine();

            sb.AppendLine("【診断内容】");
            sb.AppendLine(result.Message);
            sb.AppendLine();

            sb.AppendLine("【推奨対応】");
            sb.AppendLine(result.Recommendation);
            sb.AppendLine();

            if (_session.Answers != null && _session.Answers.Count > 0)
            {
                sb.AppendLine("【回答内容】");
                foreach (var item in _session.Answers.OrderBy(x => x.Key))
                {
                    sb.AppendLine($"・{item.Key}: {item.Value}");
                }
                sb.AppendLine();
            }

            if (_session.NewlyDetectedStorages != null && _session.NewlyDetectedStorages.Count > 0)
            {
                sb.AppendLine("【接続検出機器】");
                foreach (var storage in _session.NewlyDetectedStorages)
                {
                    sb.AppendLine($"・{BuildStorageDisplayText(storage)}");
                }
                sb.AppendLine();
            }

            if (_newlyDetectedDriveNames.Count > 0)
            {
                sb.AppendLine("【接続検出ドライブ】");
                foreach (var drive in _newlyDetectedDriveNames)
                {
                    sb.AppendLine($"・{drive}");
                }
                sb.AppendLine();
            }

            sb.AppendLine("【ご相談内容】");
            sb.AppendLine("ここに症状や補足情報を入力してください。");

            return sb.ToString();
        }

        private void ResetSessionState()
        {
            // The session is replaced, not cleared. Handlers reading _session afterwards see the
            // new, empty object.
            _session = new DiagSession();
            _mountFlowNextId = "RESULT";
            _smartScanBackTargetId = FirstQuestionId;
            _lastResult = null;
            _driveNamesBeforeConnect.Clear();
            _newlyDetectedDriveNames.Clear();
            _questionHistory.Clear();
        }

        /// <summary>
        /// Central router from an id to a screen. MOUNT and MOUNT_PRECHECK both open the pre-check
        /// view. SMART_SCAN is guarded, RESULT logs the answers first, and any other id must be a
        /// question.
        /// </summary>
        private async Task NavigateByIdAsync(string targetId)
        {
            switch (targetId)
            {
                case "WELCOME":
                    // Clearing history here makes question numbering restart after welcome or
                    // consent.
                    _questionHistory.Clear();
                    await NavigateToAsync(CreateWelcomeView());
                    break;

                case "CONSENT":
                    _questionHistory.Clear();
                    await NavigateToAsync(CreateConsentView());
                    break;

                case "MOUNT":
                    await NavigateToAsync(CreateMountPreCheckView());
                    break;

                case "MOUNT_PRECHECK":
                    await NavigateToAsync(CreateMountPreCheckView());
                    break;

                case "MOUNT_CONNECT":
                    await NavigateToAsync(CreateMountConnectView());
                    break;

                case "MOUNT_RESULT":
                    await NavigateToAsync(CreateMountResultView());
                    break;

                case "SMART_SCAN":
                    if (!ShouldRunSmartScan())
                    {
                        // Devices not eligible for SMART go through RESULT, so the answers are
                        // logged as on any result.
                        await NavigateByIdAsync("RESULT");
                        break;
                    }

                    if (!TryEnsureTargetStorageForSmartScan())
                    {
                        MessageBox.Show(
                            "機器を認識できませんでした。",
                            "確認",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        // With no resolvable target the user is warned, and the result is shown
                        // directly, without the answer log that RESULT writes.
                        await NavigateToAsync(CreateResultView());
                        break;
                    }

                    await NavigateToAsync(CreateSmartScanView());
                    break;

                case "RESULT":
                    DumpAnswersToDebugLog();
                    await NavigateToAsync(CreateResultView());
                    break;

                default:
                    if (_questions.ContainsKey(targetId))
                    {
                        await NavigateToAsync(CreateQuestionView(targetId));
                    }
                    else
                    {
                        MessageBox.Show(
                            "遷移先 '" + targetId + "' が定義されていません。");
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes fixed answers for a failed mount combined with a successful NVMe SMART read.
        /// </summary>
        private void ApplyMountFailureTestData()
        {
            _session.Answers["mount_result"] = "NO";
            _session.Answers["smart_read_success"] = "YES";
            _session.Answers["target_disk_protocol"] = "NVME";
        }

        /// <summary>
        /// SMART is allowed for internal and removed-from-PC drives, and for USB only when the type
        /// is an external HDD or SSD. Memory cards, optical discs, other categories and a missing
        /// category all give false.
        /// </summary>
        private bool ShouldRunSmartScan()
        {
            if (!_session.Answers.TryGetValue("target_device_category", out var category))
            {
                Trace.WriteLine("ShouldRunSmartScan: target_device_category が未設定です。");
                return false;
            }

            Trace.WriteLine("ShouldRunSmartScan: target_device_category = " + category);

            if (category == "TARGET_INTERNAL_PC")
            {
                return true;
            }

            if (category == "TARGET_REMOVED_FROM_PC")
            {
                return true;
            }

            if (category == "TARGET_USB_EXTERNAL")
            {
                if (!_session.Answers.TryGetValue("usb_device_type", out var usbDeviceType))
                {
                    Trace.WriteLine("ShouldRunSmartScan: usb_device_type が未設定です。");
                    return false;
                }

                Trace.WriteLine("ShouldRunSmartScan: usb_device_type = " + usbDeviceType);
                return usbDeviceType == "USB_EXTERNAL_HDD" || usbDeviceType == "USB_EXTERNAL_SSD";
            }

            return false;
        }

        /// <summary>
        /// Makes sure a target exists before scanning. An existing target is kept. For an internal
        /// PC drive the system disk is looked up. USB and removed drives depend on the mount step
        /// having set the target; no lookup happens for them.
        /// </summary>
        private bool TryEnsureTargetStorageForSmartScan()
        {
            if (_session.TargetStorage != null)
            {
                Trace.WriteLine("TryEnsureTargetStorageForSmartScan: 既存の TargetStorage を使用します。");
                return true;
            }

            if (!_session.Answers.TryGetValue("target_device_category", out var category))
            {
                Trace.WriteLine("TryEnsureTargetStorageForSmartScan: target_device_category が未設定です。");
                return false;
            }

            Trace.WriteLine("TryEnsureTargetStorageForSmartScan: target_device_category = " + category);

            if (category == "TARGET_INTERNAL_PC")
            {
                _session.TargetStorage = ResolveInternalSystemStorage();

                Trace.WriteLine("TryEnsureTargetStorageForSmartScan: 内蔵システムストレージを探索しました。");
                Trace.WriteLine(_session.TargetStorage != null
                    ? BuildStorageDisplayText(_session.TargetStorage)
                    : "(null)");

                return _session.TargetStorage != null;
            }

            if (category == "TARGET_USB_EXTERNAL" || category == "TARGET_REMOVED_FROM_PC")
            {
                Trace.WriteLine("TryEnsureTargetStorageForSmartScan: 外付けまたは取り外し済み機器として判定。");
                Trace.WriteLine(_session.TargetStorage != null
                    ? BuildStorageDisplayText(_session.TargetStorage)
                    : "(TargetStorage is null)");

                return _session.TargetStorage != null;
            }

            return false;
        }

        /// <summary>
        /// Runs one view switch at a time. A request made during a transition is dropped, not
        /// queued. The flag is cleared in finally, so a failed switch does not block all later
        /// navigation.
        /// </summary>
        private async Task NavigateToAsync(UserControl nextView)
        {
            if (_isTransitioning)
                return;

            _isTransitioning = true;

            try
            {
                await SwitchViewAsync(nextView);
            }
            finally
            {
                _isTransitioning = false;
            }
        }

        /// <summary>
        /// Fades the white overlay in over the old view, swaps the content while it is covered,
        /// then fades the overlay out. That is about 800 ms in total. The overlay is collapsed at
        /// the end so it no longer takes input.
        /// </summary>
        private async Task SwitchViewAsync(UserControl nextView)
        {
            whiteOverlay.Visibility = Visibility.Visible;
            whiteOverlay.Opacity = 0;
            currentHost.Opacity = 1;

            await RunFadeAsync(0, 1);

            currentHost.Children.Clear();
            currentHost.Children.Add(nextView);

            await RunFadeAsync(1, 0);

            whiteOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Wraps a 400 ms opacity animation of the overlay in a task. The task completes when the
        /// animation raises Completed.
        /// </summary>
        private Task RunFadeAsync(double from, double to)
        {
            var tcs = new TaskCompletionSource<bool>();

            var fade = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(400)
            };

            fade.Completed += (s, e) =>
            {
                tcs.TrySetResult(true);
            };

            whiteOverlay.BeginAnimation(UIElement.OpacityProperty, fade);

            return tcs.Task;
        }

        /// <summary>
        /// Number shown on a question: its first position in the history plus one, or the next
        /// number if it is not there.
        /// </summary>
        private int GetDisplayQuestionNumber(string questionId)
        {
            var index = _questionHistory.IndexOf(questionId);
            if (index < 0)
            {
                return _questionHistory.Count + 1;
            }

            return index + 1;
        }

        /// <summary>
        /// Only a repeat of the last entry is skipped. An id seen earlier is added again, but
        /// IndexOf still gives its first number. For example, [A, B] opening A gives [A, B, A] and
        /// the number 1.
        /// </summary>
        private void PushQuestionHistory(string questionId)
        {
            if (_questionHistory.Count == 0 || _questionHistory[^1] != questionId)
            {
                _questionHistory.Add(questionId);
            }
        }

        /// <summary>
        /// Keeps entries up to and including the target and removes everything after it. For
        /// example, [A, B, C] back to B gives [A, B]. An id not in the history leaves it unchanged.
        /// </summary>
        private void MoveBackQuestionHistory(string questionId)
        {
            var index = _questionHistory.IndexOf(questionId);
            if (index >= 0)
            {
                _questionHistory.RemoveRange(index + 1, _questionHistory.Count - (index + 1));
            }
        }

        /// <summary>
        /// Back from pre-check goes to the sub-type question of the chosen category if it was
        /// answered, else to the category question. No category, or a category not listed here,
        /// returns to the first question.
        /// </summary>
        private string ResolveMountPreCheckBackTargetId()
        {
            if (_session.Answers.TryGetValue("target_device_category", out var category))
            {
                if (category == "TARGET_USB_EXTERNAL")
                {
                    if (_session.Answers.ContainsKey("usb_device_type"))
                    {
                        return "Q_USB_DEVICE_TYPE";
                    }

                    return "Q_TARGET_DEVICE_CATEGORY";
                }

                if (category == "TARGET_MEMORY_CARD")
                {
                    if (_session.Answers.ContainsKey("memory_card_type"))
                    {
                        return "Q_MEMORY_CARD_TYPE";
                    }

                    return "Q_TARGET_DEVICE_CATEGORY";
                }

                if (category == "TARGET_OPTICAL_DISC")
                {
                    if (_session.Answers.ContainsKey("optical_disc_type"))
                    {
                        return "Q_OPTICAL_DISC_TYPE";
                    }

                    return "Q_TARGET_DEVICE_CATEGORY";
                }

                if (category == "TARGET_REMOVED_FROM_PC")
                {
                    if (_session.Answers.ContainsKey("removed_device_type"))
                    {
                        return "Q_REMOVED_DEVICE_TYPE";
                    }

                    return "Q_TARGET_DEVICE_CATEGORY";
                }
            }

            return FirstQuestionId;
        }

        /// <summary>
        /// Logs every answer sorted by key, or a placeholder when there are none, right before each
        /// RESULT screen.
        /// </summary>
        private void DumpAnswersToDebugLog()
        {
            var sb = new StringBuilder();

            sb.AppendLine("===== DIAGNOSIS ANSWERS BEGIN =====");

            if (_session.Answers == null || _session.Answers.Count == 0)
            {
                sb.AppendLine("(no answers)");
            }
            else
            {
                foreach (var item in _session.Answers.OrderBy(x => x.Key))
                {
                    sb.AppendLine($"{item.Key} = {item.Value}");
                }
            }

            sb.AppendLine("===== DIAGNOSIS ANSWERS END =====");

            Trace.WriteLine(sb.ToString());
        }

        /// <summary>
        /// A storage in the after-list is new if its compare key is missing from the before-list.
        /// Devices sharing a key count as one, and removed devices are ignored.
        /// </summary>
        private List<Storage> GetNewStorages(List<Storage> before, List<Storage> after)
        {
            var beforeKeys = before
                .Select(GetStorageCompareKey)
                .ToHashSet();

            return after
                .Where(x => !beforeKeys.Contains(GetStorageCompareKey(x)))
                .ToList();
        }

        /// <summary>
        /// Serial-bearing devices are identified by model, serial, bus and size. Without a serial
        /// the drive number replaces it, so the key depends on where the device was enumerated.
        /// </summary>
        private string GetStorageCompareKey(Storage storage)
        {
            var serialNumber = storage.SerialNumber ?? string.Empty;
            var model = storage.Model ?? string.Empty;
            var busType = storage.BusType.ToString();
            var size = storage.TotalSize.ToString();

            if (!string.IsNullOrWhiteSpace(serialNumber))
            {
                return $"{model}|{serialNumber}|{busType}|{size}";
            }

            return $"{model}|{busType}|{size}|{storage.DriveNumber}";
        }

        /// <summary>
        /// One-line description (model, bus, formatted size, drive number) used in logs, the mount
        /// result and the inquiry text.
        /// </summary>
        private string BuildStorageDisplayText(Storage storage)
        {
            var model = string.IsNullOrWhiteSpace(storage.Model) ? "(Model不明)" : storage.Model;
            var busType = storage.BusType.ToString();
            var size = FormatSize(storage.TotalSize);

            return $"{model} / {busType} / {size} / Drive {storage.DriveNumber}";
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches PB. It then prints up
        /// to two decimals. For example, 1,500,000,000 bytes becomes about 1.397 GB and prints as
        /// 1.4 GB; 0 prints 0 B.
        /// </summary>
        private string FormatSize(ulong bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double size = bytes;
            int unitIndex = 0;

            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            return $"{size:0.##} {units[unitIndex]}";
        }

        /// <summary>
        /// Finds the disk that holds Windows. It reloads the storage list on the calling thread
        /// without a time limit. It then returns the first storage with a partition lettered like
        /// the system directory's root, so C:\Windows\system32 matches C. Errors on one storage
        /// skip it; other errors give null.
        /// </summary>
        private Storage? ResolveInternalSystemStorage()
        {
            try
            {
                StorageManager.ReloadStorages();

                char systemDriveLetter = char.ToUpperInvariant(Path.GetPathRoot(Environment.SystemDirectory)![0]);

                Trace.WriteLine("=== ResolveInternalSystemStorage ===");
                Trace.WriteLine($"SystemDriveLetter = {systemDriveLetter}");

                foreach (var storage in StorageManager._Storages)
                {
                    try
                    {
                        if (storage.Partitions == null || storage.Partitions.Count == 0)
                        {
                            continue;
                        }

                        foreach (var partition in storage.Partitions)
                        {
                            if (partition.DriveLetter == null)
                            {
                                continue;
                            }

                            char driveLetter = char.ToUpperInvariant(partition.DriveLetter.Value);

                            if (driveLetter == systemDriveLetter)
                            {
                                Trace.WriteLine("Matched Internal System Storage:");
                                Trace.WriteLine(BuildStorageDisplayText(storage));
                                return storage;
                            }
                        }
                    }
                    catch (Exception exInner)
                    {
                        Trace.WriteLine("Partition確認中に例外: " + exInner.Message);
                    }
                }

                Trace.WriteLine("Internal system storage not found.");
                return null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ResolveInternalSystemStorage error: " + ex.Message);
                return null;
            }
        }
    }
}
