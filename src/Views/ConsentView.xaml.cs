/*
 * Consent screen that keeps the agree button disabled until the notice has been scrolled to its
 * end and the checkbox is checked. The host reacts to AgreeRequested, BackRequested and
 * LicenseRequested. Reaching the bottom once unlocks the checkbox for the life of the view. A
 * notice short enough to fit without scrolling is unlocked on Loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace EasyDiskDiag.Views
{
    public partial class ConsentView : UserControl
    {
        /// <summary>
        /// Once true it stays true, so scrolling back up does not lock the checkbox again.
        /// </summary>
        private bool _hasScrolledToBottom = false;

        public event System.Action? AgreeRequested;
        public event System.Action? BackRequested;

        public ConsentView()
        {
            InitializeComponent();
            // One handler serves both events and recomputes the button state from the current
            // values.
            chkAgree.Checked += chkAgree_CheckedChanged;
            chkAgree.Unchecked += chkAgree_CheckedChanged;
            chkAgree.IsEnabled = false;
            btnAgree.IsEnabled = false;
            this.Loaded += ConsentView_Loaded;
        }

        private void ConsentView_Loaded(object sender, RoutedEventArgs e)
        {
            CheckIfScrollAlreadyAtBottom();
        }

        private void chkAgree_CheckedChanged(object sender, RoutedEventArgs e)
        {
            btnAgree.IsEnabled =
                _hasScrolledToBottom && (chkAgree.IsChecked == true);
        }

        private void svNotice_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // After the latch is set, further scroll events are ignored.
            if (_hasScrolledToBottom)
                return;

            CheckIfScrollAlreadyAtBottom();
        }

        private void CheckIfScrollAlreadyAtBottom()
        {
            // Allows one pixel of slack: an offset of 399.5 plus a viewport of 300 against an
            // extent of 700 counts as the bottom, because 699.5 >= 699.
            if (svNotice.VerticalOffset + svNotice.ViewportHeight
                >= svNotice.ExtentHeight - 1)
            {
                _hasScrolledToBottom = true;
                chkAgree.IsEnabled = true;
                txtScrollGuide.Text =
                    "内容の確認が完了しました。チェックして進んでください。";

                // Recomputes the button from the checkbox alone, now that the scroll condition
                // holds.
                btnAgree.IsEnabled =
                    chkAgree.IsChecked == true;
            }
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            // Checks both conditions again, so the event fires only when the button's own enable
            // rules hold.
            if (!_hasScrolledToBottom)
                return;

            if (chkAgree.IsChecked != true)
                return;

            AgreeRequested?.Invoke();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke();
        }
        public event System.Action? LicenseRequested;
        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            LicenseRequested?.Invoke();
        }
    }
}
