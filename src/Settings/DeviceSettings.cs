using System;
using System.IO;
using System.Text.Json;

namespace pc2.Settings;

/// <summary>
/// One device's saved choices: high-usage warning, dashboard run state and gauge sources. Each
/// device has its own file, named by its id, in the program's data folder.
/// </summary>
public sealed class DeviceSettings
{
    public int BreathTimeSec { get; set; } = 5;
    public int BreathCount { get; set; } = 3;

    public bool CpuWarnEnabled { get; set; }
    public int CpuTimeSec { get; set; } = 10;
    public int CpuUsageThreshold { get; set; } = 90;

    public bool MemWarnEnabled { get; set; }
    public int MemTimeSec { get; set; } = 10;
    public int MemUsageThreshold { get; set; } = 90;

    public bool GpuWarnEnabled { get; set; }
    public int GpuTimeSec { get; set; } = 10;
    public int GpuUsageThreshold { get; set; } = 90;

    public bool DashboardRunning { get; set; } = true;

    /// <summary>
    /// Metric key of the right gauge (A); null until chosen.
    /// </summary>
    public string? GaugeASource { get; set; }

    /// <summary>
    /// Metric key of the left gauge (B); null until chosen.
    /// </summary>
    public string? GaugeBSource { get; set; }

    private static string FilePath(Guid deviceId) =>
        Path.Combine(AppSettings.DataFolder, "devices", $"{deviceId}.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static DeviceSettings Load(Guid deviceId)
    {
        try
        {
            return JsonSerializer.Deserialize<DeviceSettings>(File.ReadAllText(FilePath(deviceId))) ?? new DeviceSettings();
        }
        catch
        {
            return new DeviceSettings();
        }
    }

    public void Save(Guid deviceId)
    {
        string path = FilePath(deviceId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, AppSettings.JsonOptions));
    }
}
