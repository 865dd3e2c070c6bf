/*
 * Sends pointer calibration commands for one gauge of one device through `DeviceServiceManager`.
 * The left gauge uses B commands and the right gauge uses A commands. Up and Down change a local
 * offset and send its absolute value.
 */
using System.Windows;
using System.Windows.Controls;
using pc2.Services;

namespace pc2.Controls;

/// <summary>
/// 指针校准对话框
/// </summary>
public partial class CalibrateDialog : UserControl
{
    public event EventHandler? CloseRequested;

    private readonly Guid _deviceId;
    private readonly bool _isLeft;
    /// <summary>
    /// Starts at 0 for each dialog and never goes negative: Up, Up, Up, Down sends 1, 2, 3, 2.
    /// </summary>
    private int _deg = 0;

    public CalibrateDialog(string title, Guid deviceId, bool isLeft)
    {
        InitializeComponent();
        DialogTitle.Text = title;
        _deviceId = deviceId;
        _isLeft = isLeft;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void InitButton_Click(object sender, RoutedEventArgs e)
    {
        // 初始化 = home，自动归零
        var cmd = _isLeft ? "B home" : "A home";
        // Homing leaves `_deg` unchanged, so the next adjustment continues from the last offset.
        DeviceServiceManager.Instance.SendCommand(_deviceId, cmd);
        // _deg 保持不变，让指针回到初始位置后用户能从归零位置继续微调
    }

    private void AdjustUpButton_Click(object sender, RoutedEventArgs e)
    {
        _deg++;
        SendCalibrate();
    }

    private void AdjustDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (_deg <= 0) return;
        _deg--;
        SendCalibrate();
    }

    private void SendCalibrate()
    {
        var cmd = _isLeft ? $"Calibrate_B {_deg}" : $"Calibrate_A {_deg}";
        DeviceServiceManager.Instance.SendCommand(_deviceId, cmd);
    }
}
