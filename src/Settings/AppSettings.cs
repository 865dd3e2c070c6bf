using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using pc2.Models;

namespace pc2.Settings;

/// <summary>
/// Program-wide settings, loaded once from settings.json in the program's data folder and saved
/// back on each change.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The same folder that the service logs use; device settings are kept here too.
    /// </summary>
    internal static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "N-Dashboard");

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AppSettings Instance { get; } = Load();

    /// <summary>
    /// Kept as one collection for the program's life, so the sidebar bound to it sees additions and
    /// removals at once.
    /// </summary>
    public ObservableCollection<Device> Devices { get; init; } = new();

    public string Language { get; set; } = "zh-CN";

    public bool DeveloperMode { get; set; }

    public string ThemeColor { get; set; } = "#1A6FC4";

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    private static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    public void AddDevice(Device device)
    {
        Devices.Add(device);
        Save();
    }

    public void RemoveDevice(Guid deviceId)
    {
        Device? device = Devices.FirstOrDefault(d => d.Id == deviceId);
        if (device is not null)
        {
            Devices.Remove(device);
            Save();
        }
    }
}
