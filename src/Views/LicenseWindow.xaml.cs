/*
 * A window whose close button only closes it; its content comes from its XAML.
 */
using System.Windows;

namespace EasyDiskDiag.Views
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
