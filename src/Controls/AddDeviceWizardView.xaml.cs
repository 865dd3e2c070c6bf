/*
 * Runs a three-step add-device wizard: pick one of two device models, pick a serial port, then
 * review device info before finishing. `_wizardStep` records the visible step. `ShowWizardStep` is
 * the single place that switches panels, step indicators and buttons, and it refreshes the port
 * list whenever step 2 is entered. Call `Reset` to start at step 1. Step 2's Next builds the
 * Device. Finish saves it through `AppSettings` and raises `Finished`, while Cancel only raises
 * `Cancelled`.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pc2.Models;
using pc2.Services;
using pc2.Settings;

namespace pc2.Controls;

/// <summary>
/// 添加设备引导视图
/// </summary>
public partial class AddDeviceWizardView : UserControl
{
    /// <summary>
    /// Raised only after the device has been added to settings; the shown code always passes a
    /// non-null device.
    /// </summary>
    public event EventHandler<Device?>? Finished;
    public event EventHandler? Cancelled;

    /// <summary>
    /// Static brushes for steps not yet reached are shared by every instance; the active colour
    /// instead comes from the current theme.
    /// </summary>
    private static readonly Brush _stepInactiveBrush = new SolidColorBrush(Color.FromRgb(0xC9, 0xC9, 0xC9));
    private static readonly Brush _labelInactiveBrush = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));

    /// <summary>
    /// 0 until `Reset` or the first `ShowWizardStep` runs, then 1 to 3.
    /// </summary>
    private int _wizardStep;
    private DeviceModel? _selectedModel;
    private Device? _wizardDevice;

    public AddDeviceWizardView()
    {
        InitializeComponent();
        // `ThemeManager.ThemeChanged` is static and would keep this view referenced, so the
        // handler is removed on Unloaded.
        ThemeManager.ThemeChanged += OnThemeChanged;
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    public void Reset()
    {
        _wizardStep = 0;
        _wizardDevice = null;
        _selectedModel = null;
        ModelToggle1.IsChecked = false;
        ModelToggle2.IsChecked = false;
        Step1NextArrow.IsEnabled = false;
        Step2NextArrow.IsEnabled = false;
        ShowWizardStep(1);
    }

    private void ModelToggle1_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 of `DeviceModels.All` backs the first toggle; unchecking it clears the selection
        // and disables Next.
        _selectedModel = ModelToggle1.IsChecked == true
            ? DeviceModels.All[0]
            : null;
        Step1NextArrow.IsEnabled = _selectedModel != null;
    }

    private void ModelToggle2_Click(object sender, RoutedEventArgs e)
    {
        _selectedModel = ModelToggle2.IsChecked == true
            ? DeviceModels.All[1]
            : null;
        Step1NextArrow.IsEnabled = _selectedModel != null;
    }

    private void Step1NextArrow_Click(object sender, RoutedEventArgs e)
    {
        ShowWizardStep(2);
    }

    private void RefreshSerialPorts(bool preserveSelection = false)
    {
        // With `preserveSelection`, the old port is kept if it still exists: previous `COM3` with
        // ports {`COM1`,`COM3`} stays `COM3`, otherwise the first port is chosen, or none if the
        // list is empty.
        var previous = preserveSelection ? PortComboBox.SelectedItem as string : null;
        var ports = SerialPort.GetPortNames();
        PortComboBox.ItemsSource = ports;

        if (preserveSelection && previous != null && Array.IndexOf(ports, previous) >= 0)
        {
            PortComboBox.SelectedItem = previous;
        }
        else if (ports.Length > 0)
        {
            PortComboBox.SelectedItem = ports[0];
        }
        else
        {
            PortComboBox.SelectedItem = null;
        }

        // With no ports, the hint is shown and the Next arrow ends up disabled.
        NoPortHint.Visibility = ports.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePortArrowState();
    }

    private void RefreshPortsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshSerialPorts(preserveSelection: true);
    }

    private void UpdatePortArrowState()
    {
        var port = PortComboBox.SelectedItem as string;
        Step2NextArrow.IsEnabled = port != null && !string.IsNullOrWhiteSpace(port);
    }

    private void PortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePortArrowState();
    }

    private void Step2NextArrow_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks unless step 2 is showing and a model is chosen.
        if (_wizardStep != 2 || _selectedModel == null) return;

        var port = PortComboBox.SelectedItem as string;
        // `Name` and `Type` both take the model name; `Port` becomes an empty string only if no
        // port is selected.
        var device = new Device
        {
            Name = _selectedModel.Name,
            Type = _selectedModel.Name,
            Port = port ?? string.Empty
        };
        _wizardDevice = device;

        // Only the `Dashboard-N1` model gets the info card in step 3; every other model shows the
        // placeholder instead.
        if (_selectedModel.Name == "Dashboard-N1")
        {
            WizardN1View.ShowOnlyInfoCard = true;
            WizardN1View.Device = device;
            WizardN1View.Visibility = Visibility.Visible;
            WizardN2Placeholder.Visibility = Visibility.Collapsed;
        }
        else
        {
            WizardN1View.Visibility = Visibility.Collapsed;
            WizardN2Placeholder.Visibility = Visibility.Visible;
        }

        ShowWizardStep(3);
    }

    private void ShowWizardStep(int step)
    {
        _wizardStep = step;
        WizardStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        // Step 3 shows the Finish button, and Cancel sits closer to the edge there (10 instead of
        // 30).
        var rightMargin = step == 3 ? 10.0 : 30.0;
        CancelWizardButton.Margin = new Thickness(0, 0, rightMargin, 10);

        PrevArrow2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        FinishButton.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        // All steps up to the current one are highlighted: at step 2, dots 1 and 2 use the theme
        // colour and dot 3 stays grey.
        SetStepState(StepDot1, StepLabel1, step >= 1);
        SetStepState(StepDot2, StepLabel2, step >= 2);
        SetStepState(StepDot3, StepLabel3, step >= 3);

        if (step == 2)
        {
            // Re-enumerates ports each time step 2 is entered and picks the first one, dropping
            // any earlier choice.
            RefreshSerialPorts(preserveSelection: false);
        }

        UpdatePortArrowState();
    }

    private void SetStepState(Border dot, TextBlock label, bool active)
    {
        // Looked up on every call so that a theme switch yields the new brush.
        var primaryBrush = (Brush)FindResource("ThemePrimaryBrush");
        dot.Background = active ? primaryBrush : _stepInactiveBrush;
        label.Foreground = active ? primaryBrush : _labelInactiveBrush;
    }

    private void OnThemeChanged()
    {
        // Nothing is drawn as a step yet, so there is no indicator to recolour.
        if (_wizardStep <= 0) return;
        SetStepState(StepDot1, StepLabel1, _wizardStep >= 1);
        SetStepState(StepDot2, StepLabel2, _wizardStep >= 2);
        SetStepState(StepDot3, StepLabel3, _wizardStep >= 3);
    }

    private void PrevArrow2_Click(object sender, RoutedEventArgs e)
    {
        // Going back keeps the chosen model and its toggle state.
        ShowWizardStep(1);
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        if (_wizardDevice == null) return;
        AppSettings.Instance.AddDevice(_wizardDevice);
        // The device page takes the device over; the hidden info card would otherwise react to its
        // connection too (LED query, firmware prompt).
        WizardN1View.Device = null;
        Finished?.Invoke(this, _wizardDevice);
    }

    private void CancelWizardButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the device is cleared; `Reset` is still needed before the wizard is reused.
        _wizardDevice = null;
        Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
