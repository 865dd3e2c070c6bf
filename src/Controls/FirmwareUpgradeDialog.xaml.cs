/*
 * Shows a given message in a dialog control; its close button only raises CloseRequested, leaving
 * the host to remove or hide the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace pc2.Controls
{
    public partial class FirmwareUpgradeDialog : UserControl
    {
        public event EventHandler? CloseRequested;

        public FirmwareUpgradeDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
