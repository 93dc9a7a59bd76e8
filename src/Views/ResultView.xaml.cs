/*
 * Shows a diagnosis result's title, message and recommendation, and passes each button press out
 * as an event for its host. SetRecoverySoftwareVisible and ShowCopyCompleted let the host show the
 * recovery-software button and the copy-done notice; nothing here hides the notice again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EasyDiskDiag.Views
{
    public partial class ResultView : UserControl
    {
        public event Action? ContactRequested;
        public event Action? CopyResultRequested;
        public event Func<Task>? RestartRequested;
        public event Action? RecoverySoftwareRequested;

        public ResultView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The title's colour and the background behind it follow the title through the converters.
        /// </summary>
        public void SetResult(string title, string message, string recommendation)
        {
            txtTitle.Text = title;
            txtMessage.Text = message;
            txtRecommendation.Text = recommendation;
        }

        public void SetRecoverySoftwareVisible(bool visible)
        {
            btnRecoverySoftware.Visibility = visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public void ShowCopyCompleted()
        {
            txtCopyCompleted.Visibility = Visibility.Visible;
        }

        private void btnContact_Click(object sender, RoutedEventArgs e)
        {
            ContactRequested?.Invoke();
        }

        private void btnCopyResult_Click(object sender, RoutedEventArgs e)
        {
            CopyResultRequested?.Invoke();
        }

        private async void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            // With no handler, the ?? falls back to a completed task. With handlers, the click
            // awaits the Task from the last one only, since a multicast Func returns just the last
            // result.
            await (RestartRequested?.Invoke() ?? Task.CompletedTask);
        }

        private void btnRecoverySoftware_Click(object sender, RoutedEventArgs e)
        {
            RecoverySoftwareRequested?.Invoke();
        }
    }
}
