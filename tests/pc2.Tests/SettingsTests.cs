/*
 * Verifies that AppSettings writes device changes to settings.json without a separate save call.
 * Also checks that DeviceSettings, stored per device id, loads defaults when nothing was saved and
 * reads saved values back.
 */
using System.Text.Json;
using pc2.Models;
using pc2.Settings;
using Xunit;

namespace pc2.Tests;

public class SettingsTests
{
    [Fact]
    public void AddedDeviceIsSavedAndDeletedDeviceIsGone()
    {
        var kept = new Device { Name = "Dashboard-N1", Type = "Dashboard-N1", Port = "COM3" };
        var deleted = new Device { Name = "Dashboard-N2", Type = "Dashboard-N2", Port = "COM4" };

        AppSettings.Instance.AddDevice(kept);
        AppSettings.Instance.AddDevice(deleted);
        AppSettings.Instance.RemoveDevice(deleted.Id);

        // Reading the file directly, rather than AppSettings.Instance, proves that AddDevice and
        // RemoveDevice wrote it; ApplicationData resolves into the temporary folder that TestSetup
        // creates.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "N-Dashboard", "settings.json");
        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))!;
        Device device = Assert.Single(saved.Devices, d => d.Id == kept.Id);
        Assert.Equal("COM3", device.Port);
        Assert.DoesNotContain(saved.Devices, d => d.Id == deleted.Id);
    }

    [Fact]
    public void DeviceSettingsRoundTripAndDefault()
    {
        // A fresh id has no saved file, so Load returns defaults.
        var id = Guid.NewGuid();
        DeviceSettings defaults = DeviceSettings.Load(id);
        Assert.True(defaults.DashboardRunning);
        Assert.False(defaults.CpuWarnEnabled);
        Assert.Null(defaults.GaugeASource);

        // Each value differs from its default, so every assertion below proves it came from the
        // saved copy.
        new DeviceSettings { CpuWarnEnabled = true, CpuUsageThreshold = 75, DashboardRunning = false, GaugeASource = "GPU0T" }.Save(id);
        DeviceSettings loaded = DeviceSettings.Load(id);

        Assert.True(loaded.CpuWarnEnabled);
        Assert.Equal(75, loaded.CpuUsageThreshold);
        Assert.False(loaded.DashboardRunning);
        Assert.Equal("GPU0T", loaded.GaugeASource);
    }
}
