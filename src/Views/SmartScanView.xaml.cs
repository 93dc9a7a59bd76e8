/*
 * Reads SMART data for one storage device when the control first loads and reports the outcome
 * through Completed, keeping the screen up for at least ten seconds. A flag makes sure only the
 * first Loaded event starts a scan. Exceptions from the read become a failed result, so
 * subscribers get Completed on both the success and the error path.
 */
using EasyDiskDiag.Models;
using EasyDiskDiag.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EasyDiskDiag.Views
{
    public partial class SmartScanView : UserControl
    {
        private readonly ISmartService _smartService;
        private readonly DiskInfoToolkit.Storage _targetStorage;
        private bool _started = false;
        public event Action? BackRequested;
        public event EventHandler<SmartScanCompletedEventArgs>? Completed;

        public SmartScanView(ISmartService smartService, DiskInfoToolkit.Storage targetStorage)
        {
            InitializeComponent();
            _smartService = smartService;
            _targetStorage = targetStorage;

            Loaded += SmartScanView_Loaded;
        }

        private async void SmartScanView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree, so the flag
            // keeps this to one scan per instance.
            if (_started) return;
            _started = true;
            await StartScanAsync();
        }

        private async Task StartScanAsync()
        {
            try
            {
                txtStatus.Text = "機器の状態を確認しています。しばらくそのままお待ちください。";

                // 演出用として最低10秒は待つが、SMARTの取得も同時に行う
                var delayTask = Task.Delay(TimeSpan.FromSeconds(10));
                var scanTask = _smartService.ReadSmartAsync(_targetStorage);

                // Waiting on both tasks means the result is reported after whichever finishes
                // later: a 3-second read still reports at 10 seconds, and a 12-second read reports
                // at 12.
                await Task.WhenAll(delayTask, scanTask);
                // scanTask has already finished here, so this await only takes its value.
                var result = await scanTask;

                Completed?.Invoke(this, new SmartScanCompletedEventArgs(result));
            }
            catch (Exception ex)
            {
                // Any exception, such as one from ReadSmartAsync, is turned into a result with
                // Success false and the exception's message.
                var result = new SmartScanResult { Success = false, ErrorMessage = ex.Message };
                Completed?.Invoke(this, new SmartScanCompletedEventArgs(result));
            }
        }
    }

    public class SmartScanCompletedEventArgs : EventArgs
    {
        public SmartScanResult Result { get; }
        public SmartScanCompletedEventArgs(SmartScanResult result)
        {
            Result = result;
        }
    }
}
