/*
 * Maps the English UI text keys to their displayed strings, grouped by screen: navigation bar,
 * tray, main window, settings, device controls, the add-device wizard and the N1 detail view.
 * Values containing `{0}` are format templates that need one argument. Among them, the version
 * slot appears in the update and firmware messages, and the GPU index appears in the GPU gauge
 * labels.
 */
using System.Collections.Generic;

namespace pc2.Localization.Languages;

/// <summary>
/// 英语语言资源
/// </summary>
public static class English
{
    /// <summary>
    /// Built once by a collection initializer the first time the class is used. Each entry goes
    /// through `Dictionary.Add`, so a repeated key throws while the type initializes and makes the
    /// whole table unusable. New keys must therefore be unique here. The property has no setter,
    /// but the dictionary it returns can still be changed by callers. Several keys share a value,
    /// for example `CpuTime`, `GpuTime` and `MemTime` all map to "Occupied Time", so each screen
    /// can be reworded separately without touching the others.
    /// </summary>
    public static Dictionary<string, string> Strings { get; } = new()
    {
        // NavBar
        { "DeviceList", "Device List" },
        { "AddDevice", "Add Device" },
        { "Settings", "Settings" },
        { "Back", "Back" },

        // Tray
        { "TrayShow", "Show Main Window" },
        { "TrayExit", "Exit" },

        // Main
        { "SelectDevice", "Select a device" },
        { "AddDeviceHint", "Please add a device" },

        // Settings
        { "Language", "Language" },
        { "Theme", "Theme" },
        { "AutoStart", "Auto Start on Boot" },
        { "AutoStartDesc", "Run automatically after logging in to Windows" },
        { "DeveloperMode", "Developer Mode" },
        { "About", "About" },
        { "SoftwareVersion", "Software Version" },
        { "CheckUpdate", "Check for Updates" },
        { "UpToDate", "You're up to date" },
        { "UpdateFound", "Version {0} is available. Download now?" },
        { "UpdateRequired", "Version {0} is required. Your version is too old or contains critical fixes — please update to continue." },
        { "ReleaseNotes", "What's new:" },
        { "UpdateFailed", "Failed to check for updates. Check your network connection and try again." },

        // Device
        { "Clear", "Clear" },
        { "ZeroGauge", "Zero" },
        { "ZeroGaugeHint", "Click to return both pointers to zero scale" },
        { "GaugeSpeed", "Gauge Speed" },
        { "GaugeSpeedFast", "Fast" },
        { "GaugeSpeedSlow", "Slow" },
        { "NeedleRotate", "Needle Fine-Tune" },
        { "NeedleRotateHint", "Rotates 5° per click; left = gauge B, right = gauge A" },
        { "Clockwise", "CW" },
        { "CounterClockwise", "CCW" },

        // AddDeviceWizardView
        { "WizardStep1", "Select Device Model" },
        { "WizardStep2", "Select Serial Port" },
        { "WizardStep3", "Device Info" },
        { "ModelHint", "Select the device model to connect:" },
        { "ModelN1Desc", "2026" },
        { "ModelN2Desc", "Enhanced model" },
        { "PortHint", "Select or enter the connection port:" },
        { "Next", "Next" },
        { "Prev", "Previous" },
        { "Finish", "Finish" },
        { "Cancel", "Cancel" },
        { "SelectModelFirst", "Please select a device model first" },
        { "N2Placeholder", "No additional settings for this model" },

        // DeviceN1DetailView
        { "ServiceControl", "Instrument Control" },
        { "GaugeSelect", "Gauge Select" },
        { "GaugeSelectPlaceholder", "Gauge selection coming soon" },
        { "GaugeCpuUsage", "CPU usage" },
        { "GaugeRamUsage", "RAM usage" },
        { "GaugeGpuUsage", "GPU{0} usage" },
        { "GaugeGpuTemp", "GPU{0} temp" },
        { "DeviceInfo", "Device Info" },
        { "Run", "Run" },
        { "Stop", "Stop" },
        { "ConnectStatus", "Connection Status: " },
        { "Connected", "Connected" },
        { "Disconnected", "Disconnected" },
        { "EnableMeter", "Enable Meter" },
        { "LightControl", "Light Control" },
        { "LightFace", "Dial Area" },
        { "LightNeedle", "Needle Area" },
        { "LightLogo", "Logo Area" },
        { "BootLightMode", "Light Mode" },
        { "LightModeAll", "Light Together" },
        { "LightModeZones", "Light Zones" },
        { "FirmwareUpgrade", "Firmware Upgrade" },
        { "FirmwareVersionLow", "Device firmware is too old (v{0}). Please upgrade the firmware to continue." },
        { "FirmwareVersionUnknown", "Device firmware is outdated (no version reported). Please upgrade the firmware to continue." },
        { "GotIt", "Got it" },
        { "SelectFirmware", "Select Firmware" },
        { "StartUpgrade", "Start Upgrade" },
        { "NoFirmware", "No firmware selected" },
        { "Connect", "Connect" },
        { "Disconnect", "Disconnect" },
        { "ConnectFailed", "Connection failed. Check if the serial port is available." },
        { "Restart", "Restart Device" },
        { "DeviceName", "Device Name" },
        { "DeviceAddress", "Device Address" },
        { "SerialPort", "Serial Port" },
        { "NoSerialPort", "No serial port detected. Connect a device and try again." },
        { "RefreshSerialPorts", "Refresh serial ports" },
        { "DeviceType", "Device Model" },
        { "GaugeCalibration", "Gauge Calibration" },
        { "HighUsageWarning", "High Usage Warning" },
        { "BreathTime", "Breath Time" },
        { "BreathCount", "Breath Count" },
        { "Warn", "Warning" },
        { "CPU", "CPU" },
        { "CpuTime", "Occupied Time" },
        { "CpuUsage", "Usage" },
        { "Memory", "Memory" },
        { "GPU", "GPU" },
        { "GpuTime", "Occupied Time" },
        { "GpuUsage", "Usage" },
        { "MemTime", "Occupied Time" },
        { "MemUsage", "Usage" },
        { "CalibrateLeft", "Calibrate Left Gauge" },
        { "CalibrateRight", "Calibrate Right Gauge" },
        { "Calibrate", "Calibrate" },
        { "CalibPlaceholder", "Calibration feature in development" },
        { "CalibInitHint", "Click the button on the right and wait for the pointer to return to its initial position" },
        { "CalibInit", "Initialize" },
        { "CalibAdjustHint", "Adjust the pointer to align with the zero scale" },
        { "CalibDoneHint", "Calibration complete, please close the dialog" },
        { "Close", "Close" },
        { "Notes", "Notes" },
        { "DeleteDevice", "Delete Device" },
        { "DeleteConfirm", "Are you sure you want to delete device" },
    };
}
