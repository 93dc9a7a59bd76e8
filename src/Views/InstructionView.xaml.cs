/*
 * Reusable step screen that shows a title, a message, OK and Back buttons, an optional picture and
 * a busy panel. The host builds it with its text and then drives it through setters, for example
 * switching to the busy state during a check and back afterwards. Button clicks surface only as
 * OkRequested and BackRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EasyDiskDiag.Views
{
    public partial class InstructionView : UserControl
    {
        /// <summary>
        /// okText labels the OK button; showBackButton false collapses Back instead of disabling
        /// it. adjustHeightToContent true makes the view as tall as its content instead of
        /// stretching it to fill the window.
        /// </summary>
        public InstructionView(
            string title,
            string message,
            string okText = "OK",
            bool showBackButton = true,
            bool adjustHeightToContent = false)
        {
            InitializeComponent();

            txtTitle.Text = title;
            txtMessage.Text = message;
            btnOk.Content = okText;
            btnBack.Visibility = showBackButton
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (adjustHeightToContent)
            {
                VerticalAlignment = VerticalAlignment.Top;
                imageRow.Height = GridLength.Auto;
            }

            // 初期状態
            imgInstruction.Visibility = Visibility.Collapsed;
            busyPanel.Visibility = Visibility.Collapsed;
        }

        public void SetMessage(string message)
        {
            txtMessage.Text = message;
        }

        public void SetOkEnabled(bool enabled)
        {
            btnOk.IsEnabled = enabled;
        }

        public void SetBackEnabled(bool enabled)
        {
            btnBack.IsEnabled = enabled;
        }

        public void SetTitle(string title)
        {
            txtTitle.Text = title;
        }

        // 指示画像表示
        public void ShowInstructionImage(string imagePath)
        {
            // The path is taken as a relative URI; an absolute path string makes the Uri
            // constructor throw.
            imgInstruction.Source = new BitmapImage(
                new System.Uri(imagePath, System.UriKind.Relative));

            imgInstruction.Visibility = Visibility.Visible;
        }

        public void HideInstructionImage()
        {
            imgInstruction.Visibility = Visibility.Collapsed;
        }

        // 処理中表示
        public void ShowBusyIndicator(string message)
        {
            txtMessage.Text = message;
            txtBusyStatus.Text = "確認中...";

            // The progress bar is shown here, but HideBusyIndicator hides only its panel.
            progressBusy.Visibility = Visibility.Visible;
            busyPanel.Visibility = Visibility.Visible;
            // Both buttons stay disabled until HideBusyIndicator runs.
            btnOk.IsEnabled = false;
            btnBack.IsEnabled = false;
        }

        public void HideBusyIndicator()
        {
            // Both buttons are re-enabled regardless of earlier SetOkEnabled or SetBackEnabled
            // calls, and the busy message stays in txtMessage.
            busyPanel.Visibility = Visibility.Collapsed;
            btnOk.IsEnabled = true;
            btnBack.IsEnabled = true;
        }
        public event System.Action? BackRequested;
        public event System.Action? OkRequested;

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            OkRequested?.Invoke();
        }
    }
}
