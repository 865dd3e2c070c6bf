/*
 * Builds the main window and switches its content area among hint text, device page, add-device
 * wizard and settings page in answer to sidebar, wizard and device-page events. ShowContent makes
 * exactly one of those four visible for each page passed to it, and ShowHint picks the hint by
 * whether any devices are saved. Device services start for all saved devices once the window first
 * renders, stop for a deleted device, and restart after a port change if they were running.
 * Dialogs passed to ShowOverlay stack on an overlay layer that collapses when the last one closes.
 * WndProc answers a registered message so that a second copy of the program can bring this window
 * to the front.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using pc2.Controls;
using pc2.Localization;
using pc2.Services;
using pc2.Settings;

namespace pc2;

/// <summary>
/// 主窗口：左侧设备列表，右侧显示设备页、添加设备向导或设置页，并承载对话框遮罩层。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Id of the wake-up message a second copy posts (SingleInstance.ActivateExistingInstance).
    /// </summary>
    private uint _activateMessage;

    public MainWindow()
    {
        InitializeComponent();
        // SingleInstance finds the running copy by this exact title.
        Title = SingleInstance.WindowTitle;

        // Every page other than settings clears the settings highlight, so the sidebar never marks
        // a device and settings as active together.
        Sidebar.DeviceSelected += (_, device) =>
        {
            DevicePage.Device = device;
            ShowContent(DevicePage);
            Sidebar.SetSettingsActive(false);
        };
        Sidebar.AddDeviceClicked += (_, _) =>
        {
            Wizard.Reset();
            ShowContent(Wizard);
            Sidebar.SetSettingsActive(false);
        };
        Sidebar.SettingsClicked += (_, _) =>
        {
            ShowContent(SettingsPage);
            // Clearing the device selection keeps settings as the only active entry.
            Sidebar.ClearSelection();
            Sidebar.SetSettingsActive(true);
        };

        // Selecting the new device raises DeviceSelected, which shows its page.
        Wizard.Finished += (_, device) =>
        {
            // A null device changes nothing, so the wizard stays on screen.
            if (device is null) return;
            Sidebar.SelectDevice(device);
            // SelectDevice has already set DevicePage.Device through the DeviceSelected handler,
            // so the auto-start acts on the new device.
            DevicePage.AutoConnectAndStart();
        };
        Wizard.Cancelled += (_, _) => ShowHint();

        DevicePage.DeviceDeleted += (_, _) =>
        {
            // The id is read from the page before ShowHint, so the services stopped are those of
            // the device the page was showing.
            if (DevicePage.Device is { } device)
            {
                DeviceServiceManager.Instance.StopForDevice(device.Id);
            }
            ShowHint();
        };
        DevicePage.DevicePortChanged += (_, _) =>
        {
            // The new port is saved first; services restart only if already running, so a stopped
            // device stays stopped.
            AppSettings.Instance.Save();
            if (DevicePage.Device is { } device && DeviceServiceManager.Instance.IsRunning(device.Id))
            {
                DeviceServiceManager.Instance.RestartForDevice(device);
            }
        };

        // 窗口显示后连接已保存的设备
        ContentRendered += (_, _) => DeviceServiceManager.Instance.StartAll(AppSettings.Instance.Devices);

        ShowHint();
    }

    /// <summary>
    /// Shows the dialog over the whole window until it raises CloseRequested.
    /// </summary>
    public void ShowOverlay(UserControl dialog)
    {
        dialog.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.VerticalAlignment = VerticalAlignment.Center;
        // Only this dialog is removed; the layer hides only when no dialogs remain, so stacked
        // dialogs keep it up.
        EventHandler close = (_, _) =>
        {
            OverlayLayer.Children.Remove(dialog);
            if (OverlayLayer.Children.Count == 0)
            {
                OverlayLayer.Visibility = Visibility.Collapsed;
            }
        };
        // Only these two dialog types are wired to the close handler; any other control stays on
        // the layer.
        if (dialog is CalibrateDialog calibrate)
        {
            calibrate.CloseRequested += close;
        }
        else if (dialog is FirmwareUpgradeDialog firmware)
        {
            firmware.CloseRequested += close;
        }
        OverlayLayer.Children.Add(dialog);
        OverlayLayer.Visibility = Visibility.Visible;
    }

    private void ShowContent(UIElement? page)
    {
        // Example: ShowContent(Wizard) leaves only the wizard visible; null leaves only the hint.
        HintText.Visibility = page is null ? Visibility.Visible : Visibility.Collapsed;
        DevicePage.Visibility = page == DevicePage ? Visibility.Visible : Visibility.Collapsed;
        Wizard.Visibility = page == Wizard ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == SettingsPage ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowHint()
    {
        var t = LocalizationManager.Instance;
        // With no saved devices the hint asks to add one; otherwise it asks to pick one.
        HintText.Text = AppSettings.Instance.Devices.Count == 0 ? t["AddDeviceHint"] : t["SelectDevice"];
        ShowContent(null);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook is added here because the window handle exists only from this point. The
        // message id comes from the shared name, so the message the other copy posts can be
        // recognised.
        _activateMessage = SingleInstance.RegisterWindowMessage(SingleInstance.ActivateMessageName);
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if ((uint)msg == _activateMessage)
        {
            // Show, then restore from minimized, then Activate brings the window forward; zero is
            // returned for every message.
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            handled = true;
        }
        return IntPtr.Zero;
    }
}
