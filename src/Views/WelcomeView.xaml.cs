/*
 * Shows the opening screen and passes the start button's click on as StartRequested, leaving the
 * next step to whoever subscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EasyDiskDiag.Views
{
    public partial class WelcomeView : UserControl
    {
        public event Action? StartRequested;

        public WelcomeView()
        {
            InitializeComponent();
            btnStart.Click += BtnStart_Click;
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            StartRequested?.Invoke();
        }
    }
}
