/*
 * Shows one device's detail page. It uses a dedicated view for "Dashboard-N1" devices and a
 * generic view for any other device. Setting Device binds the header and chooses which child view
 * is visible. Port changes from the dedicated view are raised again as this page's event. Deleting
 * asks for confirmation, removes the device from settings and then raises DeviceDeleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pc2.Localization;
using pc2.Models;
using pc2.Settings;

namespace pc2.Controls;

public partial class DeviceDetailPageView : UserControl
{
    private Device? _device;
    public event EventHandler? DeviceDeleted;
    public event EventHandler? DevicePortChanged;

    public DeviceDetailPageView()
    {
        InitializeComponent();
        // The page is passed as sender, so listeners subscribe only to this page, never to the
        // inner view.
        N1View.PortChanged += (_, _) => DevicePortChanged?.Invoke(this, EventArgs.Empty);
    }

    public Device? Device
    {
        get => _device;
        set
        {
            _device = value;
            HeaderBorder.DataContext = value;
            // A null value takes the generic branch, which sets DetailView's data context to null
            // and leaves the generic view visible.
            if (value?.Type == "Dashboard-N1")
            {
                N1View.Device = value;
                N1View.Visibility = Visibility.Visible;
                DetailView.Visibility = Visibility.Collapsed;
            }
            else
            {
                DetailView.DataContext = value;
                DetailView.Visibility = Visibility.Visible;
                N1View.Visibility = Visibility.Collapsed;
            }
        }
    }

    public void AutoConnectAndStart() => N1View.AutoConnectAndStart();

    private void DeleteDeviceButton_Click(object sender, RoutedEventArgs e) => TryDeleteCurrentDevice();

    private void TryDeleteCurrentDevice()
    {
        if (_device == null) return;
        var loc = LocalizationManager.Instance;
        if (MessageBox.Show(loc["DeleteConfirm"] + " \"" + _device.Name + "\"?",
            loc["DeleteDevice"], MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The settings are updated before the event is raised, so handlers already see the device
        // removed.
        AppSettings.Instance.RemoveDevice(_device.Id);
        DeviceDeleted?.Invoke(this, EventArgs.Empty);
    }
}
