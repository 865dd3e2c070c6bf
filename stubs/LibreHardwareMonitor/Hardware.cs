// Stand-in for LibreHardwareMonitorLib, which is not served here (Windows builds take the real
// package): only the members that pc2's SystemMetrics calls. It reads this machine's /proc: one CPU
// hardware with a "CPU Total" load sensor from /proc/stat and one memory hardware with a load
// sensor from /proc/meminfo. It reports no GPU.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory }

public enum SensorType { Load, Temperature }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

/// <summary>The hardware tree; Open fills it with the enabled kinds of hardware.</summary>
public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>Throws where /proc cannot be read.</summary>
    public void Open()
    {
        if (!File.Exists(CpuHardware.StatPath) || !File.Exists(MemoryHardware.MemInfoPath))
        {
            throw new PlatformNotSupportedException("/proc/stat and /proc/meminfo are not available");
        }
        if (IsCpuEnabled)
        {
            Hardware.Add(new CpuHardware());
        }
        if (IsMemoryEnabled)
        {
            Hardware.Add(new MemoryHardware());
        }
    }
}

internal sealed class Sensor(string name, SensorType sensorType) : ISensor
{
    public string Name => name;
    public SensorType SensorType => sensorType;
    public float? Value { get; set; }
}

/// <summary>CPU load from the "cpu" line of /proc/stat, between two updates.</summary>
internal sealed class CpuHardware : IHardware
{
    internal const string StatPath = "/proc/stat";

    private readonly Sensor _total = new("CPU Total", SensorType.Load);
    private ulong _lastBusy;
    private ulong _lastAll;

    public string Name { get; } = File.ReadLines("/proc/cpuinfo")
        .Where(l => l.StartsWith("model name", StringComparison.Ordinal))
        .Select(l => l[(l.IndexOf(':') + 1)..].Trim())
        .FirstOrDefault() ?? "CPU";

    public HardwareType HardwareType => HardwareType.Cpu;
    public ISensor[] Sensors => [_total];
    public IHardware[] SubHardware => [];

    /// <summary>
    /// The first update gives the load since boot; later ones the load since the last update. An
    /// update with no time passed keeps the value.
    /// </summary>
    public void Update()
    {
        // cpu  user nice system idle iowait irq softirq steal ...
        ulong[] t = File.ReadLines(StatPath).First()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(ulong.Parse).ToArray();
        ulong all = t.Aggregate(0UL, (a, b) => a + b);
        ulong busy = all - t[3] - t[4];
        if (all > _lastAll)
        {
            _total.Value = 100f * (busy - _lastBusy) / (all - _lastAll);
            _lastBusy = busy;
            _lastAll = all;
        }
    }
}

/// <summary>Memory load: the share of MemTotal that is not MemAvailable.</summary>
internal sealed class MemoryHardware : IHardware
{
    internal const string MemInfoPath = "/proc/meminfo";

    private readonly Sensor _load = new("Memory", SensorType.Load);

    public string Name => "Total Memory";
    public HardwareType HardwareType => HardwareType.Memory;
    public ISensor[] Sensors => [_load];
    public IHardware[] SubHardware => [];

    public void Update()
    {
        var kb = File.ReadLines(MemInfoPath)
            .Select(l => l.Split(':'))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => double.Parse(p[1].Replace("kB", "").Trim()));
        _load.Value = (float)(100 * (kb["MemTotal"] - kb["MemAvailable"]) / kb["MemTotal"]);
    }
}
