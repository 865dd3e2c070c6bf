/*
 * Code-behind for a WPF view that shows and controls one serial-attached gauge device. The Device
 * setter binds a Models.Device, loads its per-device settings into the controls, fills the serial
 * port list and reads the connection state from DeviceServiceManager. Manager events for
 * connection changes, traffic and metric updates are filtered by _deviceId and passed to the UI
 * thread through Dispatcher.BeginInvoke. User actions become text commands sent through
 * SendCommand, while alarm, gauge-source and run settings are stored through DeviceSettings.Save.
 * The _suppressSave and _loadingLedState flags let code set control values without writing them
 * back, and a firmware upgrade runs esptool as a child process on a background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using pc2.Services;
using pc2.Settings;

namespace pc2.Controls;

public partial class DeviceN1DetailView : UserControl
{
    // 缓存的状态笔刷（不在每次 SetConnected 中重建）
    private static readonly Brush _disconnectedBrush = new SolidColorBrush(Color.FromRgb(217, 48, 37));
    /// <summary>
    /// Has the same colour as _disconnectedBrush but is used as the button background when the
    /// button offers to disconnect.
    /// </summary>
    private static readonly Brush _disconnectBtnBrush = new SolidColorBrush(Color.FromRgb(217, 48, 37));

    // 仪表盘可选项: CPU/RAM + 各含传感器的显卡
    private static readonly List<GaugeOption> _gaugeOptions = [];

    /// <summary>
    /// Raised only after the user picks a different port, and only once Device.Port already holds
    /// the new value.
    /// </summary>
    public event EventHandler? PortChanged;

    /// <summary>
    /// Key is the stored identifier ("CPU", "RAM", "GPU{i}L" for load, "GPU{i}T" for temperature),
    /// Label is the localized text, Model is shown as a tooltip, and GpuIndex is -1 for entries
    /// that are not GPUs.
    /// </summary>
    private sealed record GaugeOption(string Key, string Label, string Model, MetricKind Kind, int GpuIndex);

    // Device setter 完成前不响应串口选择
    private bool _initialized;
    /// <summary>
    /// Caches the current layout mode, so RootGrid_SizeChanged only rearranges the layout when the
    /// width crosses the threshold.
    /// </summary>
    private bool _narrow;

    /// <summary>
    /// The manager raises events for every device, and each handler drops events whose DeviceId
    /// differs from this value.
    /// </summary>
    private Guid? _deviceId;
    /// <summary>
    /// Mirrors the last value passed to SetConnected; it decides whether the connect button starts
    /// or stops the service.
    /// </summary>
    private bool _connected;

    // 设备设置
    private DeviceSettings _deviceSettings = new();
    /// <summary>
    /// Starts true, so slider and toggle events raised before a device's settings are loaded cannot
    /// save defaults. RestoreWarnSettings clears it once the controls hold the loaded values.
    /// </summary>
    private bool _suppressSave = true;

    // 仪表盘数据来源 key，后台线程读写，单赋值为原子
    private volatile string _gaugeAKey = "RAM";
    private volatile string _gaugeBKey = "CPU";

    // 防止首帧采集阻塞 UI 线程，只启动一次
    private bool _metricsWarmupStarted;

    // 从设备读取 LED 状态期间不回写设备
    private bool _loadingLedState;

    /// <summary>
    /// Handles connection changes for any device and acts only on the bound one. On connect it also
    /// reads the LED configuration back and starts the firmware version check.
    /// </summary>
    private void OnDeviceConnectionChanged(object? sender, DeviceConnectionEventArgs e)
    {
        if (!_deviceId.HasValue || e.DeviceId != _deviceId.Value)
        {
            return;
        }

        // Queued onto the dispatcher because SetConnected and the LED loading touch controls;
        // BeginInvoke does not block whoever raised the event.
        Dispatcher.BeginInvoke(() =>
        {
            SetConnected(e.Connected);
            if (e.Connected)
            {
                LoadLedStateFromDevice();
                CheckFirmwareVersionOnConnect();
            }
        });
    }

    /// <summary>
    /// Switches between a two-column layout and a stacked layout at 560 px width. Example: at 600
    /// the view is wide; shrinking to 550 makes narrow true, so column 1 collapses and RightPanel
    /// moves below in row 1; further sizes under 560 return early because the mode has not changed.
    /// </summary>
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool narrow = e.NewSize.Width < 560;
        if (narrow == _narrow)
        {
            return;
        }
        _narrow = narrow;

        if (narrow)
        {
            // Setting column 1 to zero width and moving RightPanel into column 0, row 1 stacks it
            // under the other cards.
            RootGrid.ColumnDefinitions[1].Width = new GridLength(0);
            Grid.SetColumn(RightPanel, 0);
            Grid.SetRow(RightPanel, 1);
            InfoCard.Margin = new Thickness(0, 0, 0, 12);
            CalibCard.Margin = new Thickness(0, 0, 0, 12);
            AlarmCard.Margin = new Thickness(0, 0, 0, 12);
            MeterCard.Margin = new Thickness(0, 0, 0, 12);
            LightCard.Margin = new Thickness(0, 0, 0, 12);
            FirmwareCard.Margin = new Thickness(0, 0, 0, 12);
            DevCard.Margin = new Thickness(0, 0, 0, 12);
        }
        else
        {
            RootGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(RightPanel, 1);
            Grid.SetRow(RightPanel, 0);
            // In wide mode, a 6 px right margin on one group of cards and a 6 px left margin on
            // the other leave a gutter between the columns; narrow mode drops both.
            InfoCard.Margin = new Thickness(0, 0, 6, 12);
            CalibCard.Margin = new Thickness(0, 0, 6, 12);
            AlarmCard.Margin = new Thickness(0, 0, 6, 12);
            MeterCard.Margin = new Thickness(6, 0, 0, 12);
            LightCard.Margin = new Thickness(6, 0, 0, 12);
            FirmwareCard.Margin = new Thickness(6, 0, 0, 12);
            DevCard.Margin = new Thickness(6, 0, 0, 12);
        }
    }

    /// <summary>
    /// Handlers are wired here once per instance. The theme subscription follows Loaded and
    /// Unloaded so that it is only active while the view is in the visual tree.
    /// </summary>
    public DeviceN1DetailView()
    {
        InitializeComponent();

        // Preview events reach the handler before the Slider's own click handling, so
        // Slider_JumpOnClick can move the value to the click point.
        FaceSlider.PreviewMouseLeftButtonDown += Slider_JumpOnClick;
        NeedleSlider.PreviewMouseLeftButtonDown += Slider_JumpOnClick;
        LogoSlider.PreviewMouseLeftButtonDown += Slider_JumpOnClick;
        // Each tick sends whatever brightness values QueueLed has collected since the last send.
        _ledSendTimer.Tick += (_, _) => FlushPendingLed();

        DeviceServiceManager.Instance.ConnectionChanged += OnDeviceConnectionChanged;
        // Subscribed on every load, since unloading unsubscribes it.
        Loaded += (_, _) => ThemeManager.ThemeChanged += OnThemeChanged;

        // Disposing the simulation timer here stops background ticks from writing to controls
        // after the view leaves the tree.
        Unloaded += (_, _) =>
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _simTimer?.Dispose();
            _simTimer = null;
        };
        DeviceServiceManager.Instance.DeviceDataReceived += OnDeviceDataReceived;
        DeviceServiceManager.Instance.DeviceDataSent += OnDeviceDataSent;
        DeviceServiceManager.Instance.MetricUpdated += OnMetricUpdated;
        // "Item[]" is the property name raised for indexer bindings. When it changes, SetConnected
        // reapplies the localized connect texts for the current state, and the gauge labels are
        // rebuilt in the new language.
        Localization.LocalizationManager.Instance.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == "Item[]")
            {
                Dispatcher.BeginInvoke(() =>
                {
                    SetConnected(_connected);
                    RefreshGaugeLocalization();
                });
            }
        };
    }

    /// <summary>只显示设备信息面板，隐藏其余卡片。</summary>
    public bool ShowOnlyInfoCard
    {
        // Derived from AlarmCard alone. InfoCard is never hidden by this setter, and RightPanel's
        // cards are collapsed together with the rest.
        get => AlarmCard.Visibility != Visibility.Visible;
        set
        {
            var vis = value ? Visibility.Collapsed : Visibility.Visible;
            CalibCard.Visibility = vis;
            AlarmCard.Visibility = vis;
            MeterCard.Visibility = vis;
            GaugeSelectCard.Visibility = vis;
            LightCard.Visibility = vis;
            FirmwareCard.Visibility = vis;
            DevCard.Visibility = vis;
        }
    }

    /// <summary>该页面是否显示仪表盘（表圈采样）</summary>
    public bool ShowMeterCard
    {
        get => MeterCard.Visibility == Visibility.Visible;
        set => MeterCard.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The setter's order matters: it binds, loads settings, fills ports, clears the init guard and
    /// only then syncs the connection state.
    /// </summary>
    public Models.Device? Device
    {
        get => DataContext as Models.Device;
        set
        {
            // The getter reads DataContext back, so the bound device and the XAML bindings always
            // refer to the same object.
            DataContext = value;
            _deviceId = value?.Id;
            // While this is false, selection changes caused by filling the port and gauge combos
            // are not treated as user edits.
            _initialized = false;
            // In info-only mode DevCard stays collapsed; otherwise it appears only in developer
            // mode, which in turn decides whether AppendDevData records traffic.
            if (!ShowOnlyInfoCard)
            {
                DevCard.Visibility = AppSettings.Instance.DeveloperMode ? Visibility.Visible : Visibility.Collapsed;
            }
            DevPortText.Text = value?.Port ?? string.Empty;

            if (value is not null)
            {
                // The settings must be loaded before RestoreWarnSettings, because that method
                // copies them into the controls and the gauge keys.
                _deviceSettings = DeviceSettings.Load(value.Id);
                RestoreWarnSettings();

                // The port list is a snapshot taken at bind time; RefreshPortsButton_Click takes a
                // new one. An empty Port selects nothing.
                PortComboBox.ItemsSource = SerialPort.GetPortNames();
                PortComboBox.SelectedItem = string.IsNullOrEmpty(value.Port) ? null : value.Port;
            }
            else
            {
                PortComboBox.ItemsSource = null;
                PortComboBox.SelectedItem = null;
            }

            _initialized = true;

            // The state is asked of the manager instead of being kept from before, since the view
            // may have been rebound from another device.
            bool running = value is not null && DeviceServiceManager.Instance.IsRunning(value.Id);
            SetConnected(running);
            if (running)
            {
                LoadLedStateFromDevice();
            }
        }
    }

    /// <summary>
    /// Ignores programmatic changes, an empty selection and re-selecting the current port. A real
    /// change only updates Device.Port and raises PortChanged; reconnecting is left to the event's
    /// subscribers.
    /// </summary>
    private void PortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized || Device is null)
            return;
        var port = PortComboBox.SelectedItem as string;
        if (string.IsNullOrEmpty(port) || port == Device.Port)
            return;

        Device.Port = port;
        PortChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keeps the previous port if it still exists, otherwise picks the first port, otherwise clears
    /// the selection. Example: COM3 was selected and the ports are now {COM1, COM4}; COM1 is
    /// selected, and PortComboBox_SelectionChanged then writes it into Device.Port and raises
    /// PortChanged.
    /// </summary>
    private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        var current = PortComboBox.SelectedItem as string;
        var ports = SerialPort.GetPortNames();
        PortComboBox.ItemsSource = ports;

        if (current is not null && Array.IndexOf(ports, current) >= 0)
        {
            PortComboBox.SelectedItem = current;
        }
        else if (ports.Length > 0)
        {
            PortComboBox.SelectedItem = ports[0];
        }
        else
        {
            PortComboBox.SelectedItem = null;
        }
    }

    /// <summary>
    /// Copies saved values into the controls while _suppressSave is true, so their handlers only
    /// update labels and enable states and do not save again. A null gauge source defaults to CPU
    /// for B (left) and RAM for A (right); the keys are set before BuildGaugeOptions because
    /// RestoreGaugeSelection reads them.
    /// </summary>
    private void RestoreWarnSettings()
    {
        _suppressSave = true;
        BreathTimeSlider.Value = _deviceSettings.BreathTimeSec;
        BreathCountSlider.Value = _deviceSettings.BreathCount;
        CpuTimeSlider.Value = _deviceSettings.CpuTimeSec;
        CpuUsageSlider.Value = _deviceSettings.CpuUsageThreshold;
        MemTimeSlider.Value = _deviceSettings.MemTimeSec;
        MemUsageSlider.Value = _deviceSettings.MemUsageThreshold;
        GpuTimeSlider.Value = _deviceSettings.GpuTimeSec;
        GpuUsageSlider.Value = _deviceSettings.GpuUsageThreshold;
        CpuWarnToggle.IsChecked = _deviceSettings.CpuWarnEnabled;
        MemWarnToggle.IsChecked = _deviceSettings.MemWarnEnabled;
        GpuWarnToggle.IsChecked = _deviceSettings.GpuWarnEnabled;
        RunStopToggle.IsChecked = _deviceSettings.DashboardRunning;
        _gaugeBKey = _deviceSettings.GaugeBSource ?? "CPU";
        _gaugeAKey = _deviceSettings.GaugeASource ?? "RAM";
        BuildGaugeOptions();
        _suppressSave = false;
        ClearGaugeValues();
    }

    /// <summary>按探测结果构建双路仪表盘可选项（含传感器的显卡可提供占用率与温度）</summary>
    private void BuildGaugeOptions()
    {
        // The first call per instance starts a warm-up on the thread pool: it opens the hardware
        // library and takes one sample, then rebuilds the options once GPU and sensor data exist.
        // Meanwhile the synchronous rebuild below uses whatever SystemMetrics reports now.
        if (!_metricsWarmupStarted)
        {
            _metricsWarmupStarted = true;
            _ = Task.Run(() =>
            {
                SystemMetrics.EnsureOpened(); // 首次打开在此预热
                SystemMetrics.Collect();      // 让硬件在后台线程完成首次可计算读数
                // Posted back to the dispatcher because the rebuild fills combo boxes.
                Dispatcher.BeginInvoke(RebuildGaugeOptions);
            });
        }
        RebuildGaugeOptions();
    }

    /// <summary>
    /// Options are added in a fixed order: CPU, RAM, then a load entry for each GPU with a load
    /// sensor, then a temperature entry for each GPU with a temperature sensor. Example: with two
    /// GPUs that both have load sensors and only GPU1 having a temperature sensor, the list is CPU,
    /// RAM, GPU0L, GPU1L, GPU1T.
    /// </summary>
    private void RebuildGaugeOptions()
    {
        // The probe result is logged on every rebuild, even when the combos are not available yet.
        LogMetricsProbeResult();

        if (LeftGaugeCombo is null || RightGaugeCombo is null)
        {
            return;
        }

        var t = Localization.LocalizationManager.Instance;
        _gaugeOptions.Clear();
        // CPU 占用率作为左右仪表的可选项之一（与 RAM / 显卡占用率 / 显卡温度同列）
        _gaugeOptions.Add(new GaugeOption("CPU", t["GaugeCpuUsage"], SystemMetrics.CpuModel, MetricKind.Percent, -1));
        _gaugeOptions.Add(new GaugeOption("RAM", t["GaugeRamUsage"], string.Empty, MetricKind.Percent, -1));

        var gpuList = SystemMetrics.Gpus;
        // 多张显卡时在名称中附加序号
        Func<int, string> indexSuffix = i => gpuList.Count > 1 ? i.ToString() : string.Empty;
        for (int i = 0; i < gpuList.Count; i++)
        {
            if (gpuList[i].HasLoad)
            {
                _gaugeOptions.Add(new GaugeOption(
                    $"GPU{i}L",
                    string.Format(t["GaugeGpuUsage"], indexSuffix(i)),
                    gpuList[i].Model,
                    MetricKind.Percent,
                    i));
            }
        }

        for (int i = 0; i < gpuList.Count; i++)
        {
            if (gpuList[i].HasTemperature)
            {
                _gaugeOptions.Add(new GaugeOption(
                    $"GPU{i}T",
                    string.Format(t["GaugeGpuTemp"], indexSuffix(i)),
                    gpuList[i].Model,
                    MetricKind.Temperature,
                    i));
            }
        }

        // Refilling the combos changes their selection and raises GaugeCombo_SelectionChanged, so
        // saving is suppressed below while the selection is restored.
        FillGaugeCombo(LeftGaugeCombo);
        FillGaugeCombo(RightGaugeCombo);

        // The previous flag value is put back rather than cleared, so a call from
        // RestoreWarnSettings keeps suppression on until that method finishes.
        bool suppress = _suppressSave;
        _suppressSave = true;
        try
        {
            // The left combo maps to the B key and the right to the A key. Each returned key
            // replaces the stored one, so a key with no matching option is normalised here.
            _gaugeBKey = RestoreGaugeSelection(LeftGaugeCombo, _gaugeBKey);
            _gaugeAKey = RestoreGaugeSelection(RightGaugeCombo, _gaugeAKey);
        }
        finally
        {
            _suppressSave = suppress;
        }
    }

    /// <summary>探测信息写入日志文件，便于排查下拉框无传感器 / CPU 采集失败</summary>
    private static void LogMetricsProbeResult()
    {
        // Writes the detected CPU, the GPU count and each GPU's sensor flags to the log file. Any
        // exception ends in one log line instead of propagating.
        try
        {
            Log("=== 硬件采集（LibreHardwareMonitor）===");
            if (!SystemMetrics.IsAvailable)
            {
                Log($"  库不可用：{SystemMetrics.LastError ?? "未初始化"} → 全部读数为空");
                return;
            }
            Log($"  CPU: {SystemMetrics.CpuModel}");
            Log($"  显卡 {SystemMetrics.Gpus.Count} 张");
            for (int i = 0; i < SystemMetrics.Gpus.Count; i++)
            {
                var g = SystemMetrics.Gpus[i];
                Log($"  GPU{i}: {g.Model} | 使用率传感器={(g.HasLoad ? "有" : "无")} | 温度传感器={(g.HasTemperature ? "有" : "无")}");
            }
        }
        catch (Exception ex)
        {
            Log($"采集探测日志输出异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuilds the items from the shared option list, with the key in Tag. Options without a
    /// model, such as RAM, get no tooltip.
    /// </summary>
    private static void FillGaugeCombo(ComboBox combo)
    {
        combo.Items.Clear();
        foreach (var option in _gaugeOptions)
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = option.Label,
                Tag = option.Key,
                ToolTip = string.IsNullOrEmpty(option.Model) ? null : option.Model
            });
        }
    }

    /// <summary>
    /// Selects the saved key and returns the key that should stay active. If there are no options,
    /// the selection is cleared and the saved key is kept. If the key is missing and metrics are
    /// unavailable, the first item is shown but the saved key is kept, so a GPU choice survives a
    /// run where the library failed. Otherwise the first option wins: a saved "GPU1T" with one GPU
    /// becomes "CPU".
    /// </summary>
    private static string RestoreGaugeSelection(ComboBox combo, string? savedKey)
    {
        if (_gaugeOptions.Count == 0)
        {
            combo.SelectedIndex = -1;
            return savedKey ?? "CPU";
        }

        int idx = _gaugeOptions.FindIndex(o => string.Equals(o.Key, savedKey, StringComparison.Ordinal));
        if (idx < 0)
        {
            if (!SystemMetrics.IsAvailable)
            {
                combo.SelectedIndex = 0;
                return savedKey ?? "CPU";
            }
            idx = 0;
        }
        combo.SelectedIndex = idx;
        return _gaugeOptions[idx].Key;
    }

    /// <summary>当前下拉框选中的可选项（按 Key 匹配）；选项尚未构建时返回 null</summary>
    private static GaugeOption? SelectedOption(ComboBox combo)
    {
        // Returns null when nothing is selected or the key no longer matches an option.
        if (combo.SelectedValue is not string key || string.IsNullOrEmpty(key))
        {
            return null;
        }
        return _gaugeOptions.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.Ordinal));
    }

    /// <summary>语言切换时重建可选项文案并保持当前选中项</summary>
    private void RefreshGaugeLocalization()
    {
        RebuildGaugeOptions();
    }

    /// <summary>
    /// Maps each combo to the text block under it; any other combo is ignored.
    /// </summary>
    private void UpdateGaugeModelLabel(ComboBox combo)
    {
        TextBlock? modelText = combo == LeftGaugeCombo
            ? LeftGaugeModel
            : combo == RightGaugeCombo
                ? RightGaugeModel
                : null;
        if (modelText is null)
        {
            return;
        }

        var option = SelectedOption(combo);
        var model = option?.Model ?? string.Empty;
        modelText.Text = model;
        // 悬停总能看到完整型号；选项不带型号时文本清空、文本块收起
        modelText.ToolTip = string.IsNullOrEmpty(model) ? null : model;
        modelText.Visibility = string.IsNullOrEmpty(model) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void ApplyGaugeToolTip(ComboBox combo)
    {
        // 整个组合框悬停也展示同一型号
        var option = SelectedOption(combo);
        var model = option?.Model;
        combo.ToolTip = string.IsNullOrEmpty(model) ? null : model;
    }

    /// <summary>
    /// The tooltip and model label are updated on every change, including suppressed rebuilds; only
    /// user changes made after initialisation are stored. The readouts are cleared so a value from
    /// the previous source does not stay on screen.
    /// </summary>
    private void GaugeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }
        ApplyGaugeToolTip(combo);
        UpdateGaugeModelLabel(combo);
        if (!_initialized || _suppressSave || _deviceSettings is null)
        {
            return;
        }
        var key = combo.SelectedValue as string;
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        if (combo == LeftGaugeCombo)
        {
            _gaugeBKey = key;
            _deviceSettings.GaugeBSource = key;
        }
        else if (combo == RightGaugeCombo)
        {
            _gaugeAKey = key;
            _deviceSettings.GaugeASource = key;
        }
        else
        {
            return;
        }
        ClearGaugeValues();
        SaveWarnSettings();
    }

    /// <summary>
    /// Saves the whole DeviceSettings object, not only the alarm fields. It does nothing while no
    /// device is bound.
    /// </summary>
    private void SaveWarnSettings()
    {
        if (_deviceId.HasValue)
        {
            _deviceSettings.Save(_deviceId.Value);
        }
    }

    // 主题切换时刷新依赖主题色的连接状态控件
    private void OnThemeChanged()
    {
        // ThemePrimaryBrush is looked up again because a theme change swaps that resource, while
        // the red brushes are fixed and simply reapplied.
        if (ConnectStateText is null || ConnectButton is null)
        {
            return;
        }
        if (_connected)
        {
            ConnectStateText.Foreground = (Brush)FindResource("ThemePrimaryBrush");
            ConnectButton.Background = _disconnectBtnBrush;
        }
        else
        {
            ConnectStateText.Foreground = _disconnectedBrush;
            ConnectButton.Background = (Brush)FindResource("ThemePrimaryBrush");
        }
    }

    /// <summary>设备连接前显示断开，连接后显示已连接；语言切换时也会调用以刷新文本。</summary>
    private void SetConnected(bool connected)
    {
        // Enables or disables every control that sends commands. On disconnect the run toggle is
        // forced off under suppression, so the saved DashboardRunning preference is kept and
        // restored on the next connect; the suppressed Unchecked handler therefore neither saves
        // nor clears the readouts.
        _connected = connected;
        var t = Localization.LocalizationManager.Instance;

        RunStopToggle.IsEnabled = connected;
        RestartButton.IsEnabled = connected;
        CalibrateLeftButton.IsEnabled = connected;
        CalibrateRightButton.IsEnabled = connected;
        ZeroGaugeButton.IsEnabled = connected;
        SpeedSlider.IsEnabled = connected;
        RotateLeftCcwButton.IsEnabled = connected;
        RotateLeftCwButton.IsEnabled = connected;
        RotateRightCcwButton.IsEnabled = connected;
        RotateRightCwButton.IsEnabled = connected;
        FaceSlider.IsEnabled = connected;
        NeedleSlider.IsEnabled = connected;
        LogoSlider.IsEnabled = connected;

        // 断开后强制停止仪表盘并同步切换开关状态
        if (!connected)
        {
            _suppressSave = true;
            RunStopToggle.IsChecked = false;
            _suppressSave = false;
        }
        else
        {
            _suppressSave = true;
            RunStopToggle.IsChecked = _deviceSettings?.DashboardRunning ?? false;
            _suppressSave = false;
        }

        if (connected)
        {
            // The texts come from the localization manager, which is why the language-change
            // handler calls this method with the current state.
            ConnectStateText.Text = t["Connected"];
            ConnectStateText.Foreground = (Brush)FindResource("ThemePrimaryBrush");
            ConnectButton.Content = t["Disconnect"];
            ConnectButton.Background = _disconnectBtnBrush;
        }
        else
        {
            ConnectStateText.Text = t["Disconnected"];
            ConnectStateText.Foreground = _disconnectedBrush;
            ConnectButton.Content = t["Connect"];
            ConnectButton.Background = (Brush)FindResource("ThemePrimaryBrush");
        }
    }

    /// <summary>
    /// Starts or stops the service for the bound device. After StartForDevice the view checks
    /// IsRunning at once and shows a warning if the service is not running. Calling SetConnected
    /// again with the same state only reapplies the same control states.
    /// </summary>
    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (Device is null)
        {
            return;
        }

        var manager = DeviceServiceManager.Instance;

        if (!_connected)
        {
            manager.StartForDevice(Device);
            if (manager.IsRunning(Device.Id))
            {
                SetConnected(true);
            }
            else
            {
                MessageBox.Show(
                    Localization.LocalizationManager.Instance["ConnectFailed"],
                    Localization.LocalizationManager.Instance["ServiceControl"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SetConnected(false);
            }
        }
        else
        {
            manager.StopForDevice(Device.Id);
            SetConnected(false);
        }
    }

    /// <summary>自动连接设备（程序启动后调用）</summary>
    public void AutoConnectAndStart()
    {
        // Only starts the service; the view itself changes state when the manager raises
        // ConnectionChanged.
        if (Device is null || _connected)
        {
            return;
        }
        DeviceServiceManager.Instance.StartForDevice(Device);
    }

    // 将左右仪表数值区域置回占位符
    private void ClearGaugeValues()
    {
        // Guards against calls made before the named elements exist.
        if (LeftGaugeValue is null || RightGaugeValue is null)
        {
            return;
        }
        LeftGaugeValue.Text = "--";
        RightGaugeValue.Text = "--";
    }

    /// <summary>
    /// Appends a timestamped line to a log under the user's application-data folder. If the file is
    /// larger than 5 MB, it is emptied before the append, so it stays near that size. The static
    /// lock orders writes from UI and pool threads, and every exception is swallowed, so logging
    /// never throws to its caller.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "N-Dashboard", "logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "dashboard.log");
            lock (_logLock)
            {
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > 5 * 1024 * 1024) // 5 MB
                {
                    File.WriteAllText(path, "");
                }
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Static because Log is static and shared by every instance.
    /// </summary>
    private static readonly object _logLock = new();

    /// <summary>
    /// Only records the choice in DashboardRunning and saves it; suppressed toggles, such as those
    /// made by SetConnected, are ignored.
    /// </summary>
    private void RunStopToggle_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressSave || _deviceSettings == null)
        {
            return;
        }
        _deviceSettings.DashboardRunning = true;
        SaveWarnSettings();
    }

    /// <summary>
    /// Besides saving the choice, it sets both readouts back to "--".
    /// </summary>
    private void RunStopToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_suppressSave || _deviceSettings == null)
        {
            return;
        }
        _deviceSettings.DashboardRunning = false;
        SaveWarnSettings();
        ClearGaugeValues();
    }

    /// <summary>监控面板：终端上发数据</summary>
    private void OnDeviceDataReceived(object? sender, DeviceDataEventArgs e)
    {
        // Received lines are shown as [RX] and sent lines as [TX] through AppendDevData on the UI
        // thread.
        if (!_deviceId.HasValue || e.DeviceId != _deviceId.Value)
        {
            return;
        }
        Dispatcher.BeginInvoke(() => AppendDevData(e.Data, false));
    }

    /// <summary>监控面板：PC 下发数据</summary>
    private void OnDeviceDataSent(object? sender, DeviceDataEventArgs e)
    {
        if (!_deviceId.HasValue || e.DeviceId != _deviceId.Value)
        {
            return;
        }
        Dispatcher.BeginInvoke(() => AppendDevData(e.Data, true));
    }

    /// <summary>实时数值变化：更新两仪表的数值文本</summary>
    private void OnMetricUpdated(object? sender, MetricUpdateEventArgs e)
    {
        // The event carries ready-made text for both gauges; it is shown as it arrives, with no
        // formatting here.
        if (!_deviceId.HasValue || e.DeviceId != _deviceId.Value)
        {
            return;
        }
        Dispatcher.BeginInvoke(() =>
        {
            if (LeftGaugeValue is not null)
            {
                LeftGaugeValue.Text = e.LeftText;
            }
            if (RightGaugeValue is not null)
            {
                RightGaugeValue.Text = e.RightText;
            }
        });
    }

    // 监控面板上限 500 行
    private const int MaxDevDataLines = 500;

    /// <summary>
    /// Records traffic only while DevCard is visible. After appending, it counts '\n' characters,
    /// and once the count passes 500 it cuts the text up to the first newline. Example: with 500
    /// lines in the box, adding a 501st reaches count 501 and drops the oldest line, leaving 500.
    /// </summary>
    private void AppendDevData(string line, bool isSent)
    {
        if (DevCard.Visibility != Visibility.Visible)
        {
            return;
        }
        string marker = isSent ? "[TX]" : "[RX]";
        DevDataBox.AppendText($"{marker} {line}{Environment.NewLine}");

        // 超出行数后裁掉最早的一行
        string text = DevDataBox.Text;
        int lineCount = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n' && ++lineCount > MaxDevDataLines)
            {
                // Replacing Text drops everything up to and including the first newline, that is
                // the oldest line.
                DevDataBox.Text = text.Substring(text.IndexOf('\n') + 1);
                break;
            }
        }
        // Keeps the newest line in view after every append or trim.
        DevDataBox.ScrollToEnd();
    }

    private void ClearDevDataButton_Click(object sender, RoutedEventArgs e)
    {
        DevDataBox.Clear();
    }

    // 模拟发送: 开启时每秒采样并在监控面板显示 AP/BP
    private Timer? _simTimer;

    /// <summary>
    /// A System.Threading.Timer fires its first tick at once (due time 0) and then every 1000 ms on
    /// the thread pool. Any earlier timer is disposed first, so a repeated Checked event does not
    /// leave two running.
    /// </summary>
    private void SimSendToggle_Checked(object sender, RoutedEventArgs e)
    {
        _simTimer?.Dispose();
        _simTimer = new Timer(_ => SimulatedSendTick(), null, 0, 1000);
    }

    /// <summary>
    /// Stopping the simulation also resets both readouts to "--".
    /// </summary>
    private void SimSendToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        _simTimer?.Dispose();
        _simTimer = null;
        ClearGaugeValues();
    }

    /// <summary>
    /// Runs on a thread-pool thread. It samples the metrics, evaluates both gauge keys and shows
    /// the readouts and an "AP x BP y" line marked [TX]. The line is only displayed; no SendCommand
    /// call is made. The catch keeps exceptions inside the callback, because an unhandled exception
    /// in a Timer callback ends the process.
    /// </summary>
    private void SimulatedSendTick()
    {
        try
        {
            var sample = SystemMetrics.Collect();
            // left comes from the left (B) key and right from the right (A) key. So AP is the right
            // gauge's percent and BP the left's, matching the device's A/B naming.
            var (left, leftText) = GaugeEval.Evaluate(_gaugeBKey, sample);
            var (right, rightText) = GaugeEval.Evaluate(_gaugeAKey, sample);
            // The percent values are built from the evaluated readings; their text forms are shown
            // unchanged in the readouts.
            var ap = GaugeEval.ToPercent(right);
            var bp = GaugeEval.ToPercent(left);
            Dispatcher.BeginInvoke(() =>
            {
                LeftGaugeValue.Text = leftText;
                RightGaugeValue.Text = rightText;
                AppendDevData($"AP {ap} BP {bp}", true);
            });
        }
        catch (Exception ex)
        {
            Log($"模拟发送异常: {ex.Message}");
        }
    }

    #region 设备操作（直接发送指令）

    // 操作指针前关闭仪表盘显示
    private void StopDashboardIfRunning()
    {
        // Setting IsChecked while _suppressSave is false runs RunStopToggle_Unchecked, which saves
        // DashboardRunning = false.
        if (RunStopToggle.IsChecked == true)
        {
            RunStopToggle.IsChecked = false; // Unchecked 处理器会保存并清空数值
        }
    }

    /// <summary>
    /// The dashboard is stopped before the device check, so it is stopped even when no device is
    /// bound. The command then drives both gauges to zero.
    /// </summary>
    private void ZeroGaugeButton_Click(object sender, RoutedEventArgs e)
    {
        StopDashboardIfRunning();
        if (!_deviceId.HasValue)
            return;
        DeviceServiceManager.Instance.SendCommand(_deviceId.Value, "AP 0 BP 0");
    }

    private void CalibrateLeftButton_Click(object sender, RoutedEventArgs e)
    {
        StopDashboardIfRunning();
        // The calibration dialog is shown as an overlay, which needs the view to be hosted in a
        // MainWindow; otherwise the click does nothing.
        if (!_deviceId.HasValue || Window.GetWindow(this) is not MainWindow w)
            return;
        w.ShowOverlay(new CalibrateDialog(Localization.LocalizationManager.Instance["CalibrateLeft"], _deviceId.Value, isLeft: true));
    }

    private void CalibrateRightButton_Click(object sender, RoutedEventArgs e)
    {
        StopDashboardIfRunning();
        if (!_deviceId.HasValue || Window.GetWindow(this) is not MainWindow w)
            return;
        w.ShowOverlay(new CalibrateDialog(Localization.LocalizationManager.Instance["CalibrateRight"], _deviceId.Value, isLeft: false));
    }

    /// <summary>
    /// The left gauge is addressed as "B" and the right one as "A", matching the B-to-left mapping
    /// of the gauge sources.
    /// </summary>
    private void RotateLeftCcwButton_Click(object sender, RoutedEventArgs e) => SendRotate("B", true);
    private void RotateLeftCwButton_Click(object sender, RoutedEventArgs e) => SendRotate("B", false);
    private void RotateRightCcwButton_Click(object sender, RoutedEventArgs e) => SendRotate("A", true);
    private void RotateRightCwButton_Click(object sender, RoutedEventArgs e) => SendRotate("A", false);

    /// <summary>
    /// The fixed step placed in each rotate command; a left counter-clockwise click sends "B CCW
    /// 5".
    /// </summary>
    private const int RotateStepDeg = 5;

    /// <summary>
    /// Stops the dashboard first, like the other pointer commands, and then sends one step command.
    /// </summary>
    private void SendRotate(string gauge, bool ccw)
    {
        StopDashboardIfRunning();
        if (!_deviceId.HasValue)
            return;
        var dir = ccw ? "CCW" : "CW";
        DeviceServiceManager.Instance.SendCommand(_deviceId.Value, $"{gauge} {dir} {RotateStepDeg}");
    }

    #endregion

    #region 报警设置 UI

    /// <summary>
    /// Enabling the two sliders is not suppressed, so restored settings leave the sliders enabled
    /// or disabled to match their toggles; only the save is suppressed.
    /// </summary>
    private void CpuWarnToggle_Checked(object sender, RoutedEventArgs e)
    {
        CpuTimeSlider.IsEnabled = true;
        CpuUsageSlider.IsEnabled = true;
        if (_suppressSave) return;
        _deviceSettings.CpuWarnEnabled = true;
        SaveWarnSettings();
    }

    private void CpuWarnToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        CpuTimeSlider.IsEnabled = false;
        CpuUsageSlider.IsEnabled = false;
        if (_suppressSave) return;
        _deviceSettings.CpuWarnEnabled = false;
        SaveWarnSettings();
    }

    private void MemWarnToggle_Checked(object sender, RoutedEventArgs e)
    {
        MemTimeSlider.IsEnabled = true;
        MemUsageSlider.IsEnabled = true;
        if (_suppressSave) return;
        _deviceSettings.MemWarnEnabled = true;
        SaveWarnSettings();
    }

    private void MemWarnToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        MemTimeSlider.IsEnabled = false;
        MemUsageSlider.IsEnabled = false;
        if (_suppressSave) return;
        _deviceSettings.MemWarnEnabled = false;
        SaveWarnSettings();
    }

    private void GpuWarnToggle_Checked(object sender, RoutedEventArgs e)
    {
        GpuTimeSlider.IsEnabled = true;
        GpuUsageSlider.IsEnabled = true;
        if (_suppressSave) return;
        _deviceSettings.GpuWarnEnabled = true;
        SaveWarnSettings();
    }

    private void GpuWarnToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        GpuTimeSlider.IsEnabled = false;
        GpuUsageSlider.IsEnabled = false;
        if (_suppressSave) return;
        _deviceSettings.GpuWarnEnabled = false;
        SaveWarnSettings();
    }

    /// <summary>
    /// Sets all six CPU, memory and GPU sliders to one state, regardless of each toggle's own
    /// state.
    /// </summary>
    private void SetHighUsageControlsEnabled(bool enabled)
    {
        CpuTimeSlider.IsEnabled = enabled;
        CpuUsageSlider.IsEnabled = enabled;
        MemTimeSlider.IsEnabled = enabled;
        MemUsageSlider.IsEnabled = enabled;
        GpuTimeSlider.IsEnabled = enabled;
        GpuUsageSlider.IsEnabled = enabled;
    }

    /// <summary>
    /// The label always follows the slider, with the value truncated to an int: 12.7 shows "12s"
    /// and stores 12. The same pattern of label first, then a save unless suppressed, repeats in
    /// the slider handlers below.
    /// </summary>
    private void CpuTimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CpuTimeValue is not null)
        {
            CpuTimeValue.Text = $"{(int)e.NewValue}s";
        }
        if (_suppressSave) return;
        _deviceSettings.CpuTimeSec = (int)e.NewValue;
        SaveWarnSettings();
    }

    private void CpuUsageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var val = (int)e.NewValue;
        if (CpuUsageValue is not null)
        {
            CpuUsageValue.Text = $"{val}%";
        }
        if (_suppressSave) return;
        _deviceSettings.CpuUsageThreshold = val;
        SaveWarnSettings();
    }

    private void MemTimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MemTimeValue is not null)
        {
            MemTimeValue.Text = $"{(int)e.NewValue}s";
        }
        if (_suppressSave) return;
        _deviceSettings.MemTimeSec = (int)e.NewValue;
        SaveWarnSettings();
    }

    private void MemUsageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var val = (int)e.NewValue;
        if (MemUsageValue is not null)
        {
            MemUsageValue.Text = $"{val}%";
        }
        if (_suppressSave) return;
        _deviceSettings.MemUsageThreshold = val;
        SaveWarnSettings();
    }

    private void GpuTimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GpuTimeValue is not null)
        {
            GpuTimeValue.Text = $"{(int)e.NewValue}s";
        }
        if (_suppressSave) return;
        _deviceSettings.GpuTimeSec = (int)e.NewValue;
        SaveWarnSettings();
    }

    private void GpuUsageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var val = (int)e.NewValue;
        if (GpuUsageValue is not null)
        {
            GpuUsageValue.Text = $"{val}%";
        }
        if (_suppressSave) return;
        _deviceSettings.GpuUsageThreshold = val;
        SaveWarnSettings();
    }

    private void BreathTimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var val = (int)e.NewValue;
        if (BreathTimeValue is not null)
        {
            BreathTimeValue.Text = $"{val}s";
        }
        if (_suppressSave) return;
        _deviceSettings.BreathTimeSec = val;
        SaveWarnSettings();
    }

    private void BreathCountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var val = (int)e.NewValue;
        if (BreathCountValue is not null)
        {
            BreathCountValue.Text = $"{val}次";
        }
        if (_suppressSave) return;
        _deviceSettings.BreathCount = val;
        SaveWarnSettings();
    }

    #endregion

    // 电机速度滑块: 松开时下发周期
    private void SpeedSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Rounds the period to the nearest multiple of 100 with Math.Round's default rounding to
        // even: 1234 becomes 12.34, then 12, then "SPEED 1200", and 1250 becomes 12.5, then 12,
        // then 1200.
        if (!_deviceId.HasValue)
            return;
        var period = (int)Math.Round(SpeedSlider.Value / 100.0) * 100;
        DeviceServiceManager.Instance.SendCommand(_deviceId.Value, $"SPEED {period}");
    }

    #region OTA 升级

    // 已选固件路径与烧录进行中标志
    private string? _firmwarePath;
    /// <summary>
    /// Set for the whole upgrade so a second click cannot start esptool twice.
    /// </summary>
    private bool _upgrading;

    // 固件文件选择: 先断开串口，再打开文件对话框并记录路径
    private void SelectFirmwareButton_Click(object sender, RoutedEventArgs e)
    {
        // 断开串口，释放 COM 口供烧录使用
        if (_connected && Device is not null)
        {
            // Stopping the service frees the COM port for esptool before the user even picks a
            // file.
            DeviceServiceManager.Instance.StopForDevice(Device.Id);
            SetConnected(false);
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localization.LocalizationManager.Instance["SelectFirmware"],
            Filter = "固件文件 (*.bin)|*.bin|所有文件 (*.*)|*.*"
        };
        // The chosen image type is logged at once so the user can see which flash layout will be
        // written.
        if (dialog.ShowDialog() == true)
        {
            _firmwarePath = dialog.FileName;
            FirmwareFileText.Text = Path.GetFileName(_firmwarePath);
            // 完整路径写入升级日志
            AppendFirmwareLog($"> 已选择固件: {_firmwarePath}");
            AppendFirmwareLog(IsMergedImage(_firmwarePath)
                ? "> 检测到合并镜像，将整片烧录（从 0x0 起）"
                : "> 检测到 app 固件，将写入 app 分区（0x10000）");
        }
    }

    // 开始升级: 防止并发烧录
    private async void StartUpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs on the UI thread as an async void handler. The port comes from the combo selection,
        // not from Device.Port, and the service is not stopped here. Any failure from RunEsptool
        // is caught and logged, and the finally block re-enables the buttons whatever the outcome.
        if (_upgrading)
        {
            return;
        }
        if (string.IsNullOrEmpty(_firmwarePath))
        {
            AppendFirmwareLog("! 请先选择固件文件");
            return;
        }
        if (!_deviceId.HasValue)
        {
            return;
        }

        var port = PortComboBox.SelectedItem as string ?? string.Empty;
        if (string.IsNullOrEmpty(port))
        {
            AppendFirmwareLog("! 请先在设备信息中选择串口");
            return;
        }

        _upgrading = true;
        SelectFirmwareButton.IsEnabled = false;
        StartUpgradeButton.IsEnabled = false;
        AppendFirmwareLog($"== 开始升级: 端口 {port} ==");
        AppendFirmwareLog("== 正在擦除 Flash，请勿拔出设备 ==");
        AppendFirmwareLog("== 烧录期间请勿占用串口（如需请在设备页断开连接）==");

        try
        {
            // Runs on a pool thread, since RunEsptool blocks in WaitForExit until the flashing
            // ends.
            await Task.Run(() => RunEsptool(port, _firmwarePath));
            AppendFirmwareLog("== 升级完成，数据校验通过 ==");
            AppendFirmwareLog("== 如设备未自动重启，请重新插拔 USB ==");
        }
        catch (Exception ex)
        {
            AppendFirmwareLog($"== 升级失败: {ex.Message} ==");
        }
        finally
        {
            _upgrading = false;
            SelectFirmwareButton.IsEnabled = true;
            StartUpgradeButton.IsEnabled = true;
        }
    }

    // 调用 esptool 烧录固件，输出实时写入升级日志区
    // 名称含 "merged" 视为合并镜像，从 0x0 整片烧录；否则视为 app 固件，写入 0x10000。
    private void RunEsptool(string port, string firmwarePath)
    {
        // Expects esptool.exe in an ESPTool folder under the application base directory. Example
        // for "app.bin" on COM5: --chip esp32-c3 -p COM5 -b 460800 --before default_reset --after
        // hard_reset write_flash --erase-all 0x0 bootloader.bin 0x8000 partition-table.bin 0x10000
        // app.bin.
        var tool = Path.Combine(AppContext.BaseDirectory, "ESPTool");
        var esptool = Path.Combine(tool, "esptool.exe");
        if (!File.Exists(esptool))
        {
            throw new InvalidOperationException($"未找到烧录工具: {esptool}");
        }

        bool merged = IsMergedImage(firmwarePath);
        string[] writeArgs = merged
            ? ["0x0", firmwarePath]
            : BuildAppWriteTargets(tool, firmwarePath);

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = esptool,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        string[] baseArgs =
        [
            "--chip", "esp32-c3", "-p", port, "-b", "460800",
            "--before", "default_reset", "--after", "hard_reset",
            "write_flash", "--erase-all"
        ];
        // ArgumentList quotes each entry separately, so firmware paths with spaces reach esptool
        // as single arguments.
        foreach (var arg in baseArgs) psi.ArgumentList.Add(arg);
        foreach (var arg in writeArgs) psi.ArgumentList.Add(arg);

        // Process.Start can return null, which is turned into an exception so the caller logs a
        // failure.
        var proc = System.Diagnostics.Process.Start(psi)
                   ?? throw new InvalidOperationException("无法启动 esptool.exe");
        using (proc)
        {
            // Output arrives on pool threads; AppendFirmwareLog queues each line to the
            // dispatcher, so stdout and stderr lines both reach the log box.
            proc.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) AppendFirmwareLog(e.Data);
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) AppendFirmwareLog(e.Data);
            };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the redirected output to be read to the
            // end, so every line is logged before the exit code is checked.
            proc.WaitForExit();

            // A non-zero exit code is raised as an exception so StartUpgradeButton_Click reports
            // the upgrade as failed.
            if (proc.ExitCode != 0)
            {
                throw new InvalidOperationException($"esptool 退出码 {proc.ExitCode}");
            }
        }
    }

    // 判断固件是否为合并镜像: 文件名含 "merged"
    private static bool IsMergedImage(string path)
    {
        // Only the file name is checked, case-insensitively, so "fw_MERGED.bin" counts as merged
        // but a folder named merged does not.
        return Path.GetFileName(path).Contains("merged", StringComparison.OrdinalIgnoreCase);
    }

    // app 固件: 连同 bootloader（0x0）与分区表（0x8000）一起写入，app 写入 0x10000
    private static string[] BuildAppWriteTargets(string toolDir, string firmwarePath)
    {
        // The bootloader and partition table must ship next to esptool; if either is missing, the
        // upgrade fails before esptool starts.
        var bootloader = Path.Combine(toolDir, "bootloader.bin");
        var partition = Path.Combine(toolDir, "partition-table.bin");
        if (!File.Exists(bootloader) || !File.Exists(partition))
        {
            throw new InvalidOperationException("缺少 bootloader.bin / partition-table.bin（打包不完整）");
        }
        return ["0x0", bootloader, "0x8000", partition, "0x10000", firmwarePath];
    }

    // 追加升级日志并自动滚动；可从非 UI 线程调用
    private void AppendFirmwareLog(string line)
    {
        // BeginInvoke makes this usable from any thread, and lines appear in the order they were
        // queued.
        Dispatcher.BeginInvoke(() =>
        {
            FirmwareLogBox.AppendText(line + Environment.NewLine);
            FirmwareLogBox.ScrollToEnd();
        });
    }

    #endregion

    #region 终端信息

    // 重启终端
    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        // Sends the restart command without stopping the dashboard first.
        if (!_deviceId.HasValue)
        {
            return;
        }
        DeviceServiceManager.Instance.SendCommand(_deviceId.Value, "RESTART");
    }

    // 灯光亮度滑块: 拖动时节流下发，松开时立即下发
    private void FaceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Values set while ApplyLedState loads the device's own settings are not queued, so they
        // are not sent back to the device.
        if (_loadingLedState)
        {
            return;
        }
        QueueLed(0, (int)e.NewValue);
    }

    private void NeedleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingLedState)
        {
            return;
        }
        QueueLed(1, (int)e.NewValue);
    }

    private void LogoSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingLedState)
        {
            return;
        }
        QueueLed(2, (int)e.NewValue);
    }

    /// <summary>
    /// On release the final value is sent at once, and its pending entry is cleared so the timer
    /// does not send it again.
    /// </summary>
    private void FaceSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        FlushLed(0, (int)FaceSlider.Value);
    }

    private void NeedleSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        FlushLed(1, (int)NeedleSlider.Value);
    }

    private void LogoSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        FlushLed(2, (int)LogoSlider.Value);
    }

    private void BootLightAllRadio_Checked(object sender, RoutedEventArgs e)
    {
        SetBootLightMode(0);
    }

    private void BootLightZonesRadio_Checked(object sender, RoutedEventArgs e)
    {
        SetBootLightMode(1);
    }

    /// <summary>
    /// Mode 0 is all lights and mode 1 is zones. Radios checked by ApplyLedState are ignored
    /// through the loading flag.
    /// </summary>
    private void SetBootLightMode(int mode)
    {
        if (_loadingLedState)
            return;
        if (!_deviceId.HasValue)
            return;
        DeviceServiceManager.Instance.SendCommand(_deviceId.Value, $"CONFIG SET boot_light_mode {mode}");
    }

    /// <summary>
    /// Channel index 0 is the face, 1 the needle and 2 the logo; -1 means nothing is pending for
    /// that channel.
    /// </summary>
    private readonly int[] _pendingLedBright = [-1, -1, -1];
    /// <summary>
    /// The 50 ms interval limits how often brightness commands are sent while a slider is dragged.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _ledSendTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };

    /// <summary>
    /// Overwrites the pending value, so each tick sends at most one command per channel with the
    /// latest value. Example: ten values within one 50 ms window become a single LEDSAVE carrying
    /// the last one.
    /// </summary>
    private void QueueLed(int ch, int bright)
    {
        _pendingLedBright[ch] = bright;
        if (!_ledSendTimer.IsEnabled)
            _ledSendTimer.Start();
    }

    /// <summary>
    /// The on flag comes from the brightness: 0 sends "LEDSAVE ch 0 0", 40 sends "LEDSAVE ch 1 40".
    /// </summary>
    private void SendLed(int ch, int bright)
    {
        if (!_deviceId.HasValue)
            return;
        int on = bright > 0 ? 1 : 0;
        DeviceServiceManager.Instance.SendCommand(_deviceId.Value, $"LEDSAVE {ch} {on} {bright}");
    }

    private void FlushLed(int ch, int bright)
    {
        if (_loadingLedState)
        {
            return;
        }
        _pendingLedBright[ch] = -1;
        SendLed(ch, bright);
    }

    /// <summary>
    /// The timer stops on each flush and QueueLed starts it again on the next change, so it does
    /// not tick while the sliders are idle.
    /// </summary>
    private void FlushPendingLed()
    {
        _ledSendTimer.Stop();
        for (int ch = 0; ch < _pendingLedBright.Length; ch++)
        {
            if (_pendingLedBright[ch] >= 0)
            {
                int bright = _pendingLedBright[ch];
                _pendingLedBright[ch] = -1;
                SendLed(ch, bright);
            }
        }
    }

    // 点击滑块轨道跳转: 按鼠标 X 位置映射至取值范围
    private void Slider_JumpOnClick(object sender, MouseButtonEventArgs e)
    {
        // Moves the value to the clicked spot, assuming 8 px of inset on each side of the track.
        // Example: width 216 gives a 200 px track, and a click at X = 58 gives (58 − 8) / 200 =
        // 0.25, which is 25 on a 0–100 slider. Setting Value raises ValueChanged, which queues the
        // LED send.
        if (sender is not Slider slider)
            return;
        var source = e.OriginalSource as DependencyObject;
        // 点击在滑块拇指上时保持默认拖动
        if (source is not null && FindVisualParent<System.Windows.Controls.Primitives.Thumb>(source) is not null)
            return;
        var point = e.GetPosition(slider);
        var track = slider.ActualWidth - 16;
        if (track <= 0)
            return;
        double fraction = (point.X - 8) / track;
        fraction = Math.Clamp(fraction, 0, 1);
        slider.Value = slider.Minimum + (slider.Maximum - slider.Minimum) * fraction;
        // Marking the event handled keeps the slider's default step-by-page click from also
        // running.
        e.Handled = true;
    }

    // 沿可视树向上查找指定类型的父元素，找不到时返回 null
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        // The start element is checked too, so a click directly on a Thumb is found as well.
        DependencyObject? current = child;
        while (current is not null and not T)
        {
            current = VisualTreeHelper.GetParent(current);
        }
        return current as T;
    }

    // 连接后查询固件版本，低于要求时提示升级
    private void CheckFirmwareVersionOnConnect()
    {
        // Polls the version up to 10 times, 250 ms apart, because the device may not answer right
        // after connecting. A version still negative after that is compared like any other; if the
        // prompt appears for it, the unknown-version text is used.
        if (!_deviceId.HasValue)
        {
            return;
        }

        // Copied out of the field so that rebinding the view to another device during the wait
        // does not change which device is queried.
        var deviceId = _deviceId.Value;

        Task.Run(() =>
        {
            // 等待设备就绪，最多重试 10 次
            int deviceVersion = -1;
            for (int i = 0; i < 10 && deviceVersion < 0; i++)
            {
                deviceVersion = DeviceServiceManager.Instance.GetFirmwareVersion(deviceId);
                if (deviceVersion < 0)
                {
                    Thread.Sleep(250);
                }
            }

            if (deviceVersion < DeviceProtocolConfig.RequiredFirmwareVersion)
            {
                // The prompt is posted to the UI thread because it creates a dialog and looks up
                // the window.
                Dispatcher.BeginInvoke(() => ShowFirmwareUpgradePrompt(deviceVersion));
            }
        });
    }

    // 显示固件升级提示对话框
    private void ShowFirmwareUpgradePrompt(int deviceVersion)
    {
        var t = Localization.LocalizationManager.Instance;
        string versionHint = deviceVersion >= 0
            ? string.Format(t["FirmwareVersionLow"], deviceVersion)
            : t["FirmwareVersionUnknown"];

        // The prompt is shown only when the view is hosted in a MainWindow; otherwise nothing is
        // displayed.
        var mainWindow = Window.GetWindow(this) as MainWindow;
        if (mainWindow is not null)
        {
            mainWindow.ShowOverlay(new FirmwareUpgradeDialog(versionHint));
        }
    }

    /// <summary>
    /// QueryConfig runs on the pool so the UI thread does not wait for the reply. The result is
    /// applied on the dispatcher.
    /// </summary>
    private void LoadLedStateFromDevice()
    {
        if (!_deviceId.HasValue)
        {
            return;
        }

        var deviceId = _deviceId.Value;
        Task.Run(() =>
        {
            var text = DeviceServiceManager.Instance.QueryConfig(deviceId);
            Dispatcher.BeginInvoke(() => ApplyLedState(text));
        });
    }

    /// <summary>
    /// Parses "key=value" lines. For each key, Get takes the first matching line and returns 0 when
    /// the key is missing or its value does not parse. Example: "led_b_on=1\nled_b_brightness=70"
    /// sets the needle slider to 70, while led_b_on=0 gives 0 whatever the brightness.
    /// </summary>
    private void ApplyLedState(string configText)
    {
        if (string.IsNullOrEmpty(configText))
            return;

        int Get(string key)
        {
            foreach (var line in configText.Split('\n'))
            {
                int idx = line.IndexOf('=');
                // idx <= 0 skips lines without '=' and lines starting with it. Keys are trimmed
                // and compared ordinally.
                if (idx <= 0 || !line.AsSpan(0, idx).Trim().Equals(key.AsSpan(), StringComparison.Ordinal))
                    continue;
                // Trim also removes a trailing '\r', so replies with CRLF line ends still parse.
                return int.TryParse(line[(idx + 1)..].Trim(), out int value) ? value : 0;
            }
            return 0;
        }

        int ValueFor(int ch)
        {
            // The channel number maps to a letter: 0 to 'a', 1 to 'b', 2 to 'c'.
            int on = Get($"led_{(char)('a' + ch)}_on");
            int br = Get($"led_{(char)('a' + ch)}_brightness");
            return on == 0 ? 0 : br;
        }

        // While set, slider and radio handlers do not send the loaded values back to the device.
        _loadingLedState = true;
        try
        {
            FaceSlider.Value = ValueFor(0);
            NeedleSlider.Value = ValueFor(1);
            LogoSlider.Value = ValueFor(2);

            int period = Get("motor_period_us");
            // A period outside 800–6000, including a missing key read as 0, leaves the speed
            // slider unchanged.
            if (period >= 800 && period <= 6000)
                SpeedSlider.Value = period;

            int mode = Get("boot_light_mode");
            // Any mode other than 1, including a missing key, selects the all-lights radio.
            BootLightAllRadio.IsChecked = mode != 1;
            BootLightZonesRadio.IsChecked = mode == 1;
        }
        finally
        {
            // Cleared in finally, so an exception during loading cannot block later LED sends.
            _loadingLedState = false;
        }
    }

    #endregion
}
