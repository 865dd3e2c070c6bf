/*
 * Reads CPU load, memory load, and per-GPU load and temperature in process through one static
 * LibreHardwareMonitor Computer. EnsureOpened must succeed before Collect returns readings; it
 * opens the library once, records the CPU name and a per-GPU sensor snapshot, and never retries
 * after a failure. Collect refreshes every hardware node, picks sensors by name preference, and
 * turns missing or non-finite values into NaN. Both methods run under the same lock.
 */
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace pc2.Services;

/// <summary>
/// 系统指标：通过 LibreHardwareMonitorLib 进程内直接读取硬件传感器
/// （CPU/内存负载、GPU 负载与温度）。
/// </summary>
public static class SystemMetrics
{
    /// <summary>
    /// Temperature range mapped onto the gauge: 20 °C reads as 0% and 100 °C as 100%.
    /// </summary>
    public const double TempGaugeMinC = 20;
    public const double TempGaugeMaxC = 100;

    static readonly object Gate = new();
    static Computer? _computer;
    /// <summary>
    /// Set before the first open attempt, so a failed open is never retried and later calls return
    /// false.
    /// </summary>
    static bool _openAttempted;
    static string? _lastError;

    /// <summary>库已成功加载时返回 true；加载失败则持续返回 false。</summary>
    public static bool IsAvailable { get; private set; }

    /// <summary>最近一次失败的简要原因（没有失败时为 null）。</summary>
    public static string? LastError => _lastError;

    public static string CpuModel { get; private set; } = string.Empty;
    /// <summary>
    /// Snapshot taken at open; Collect pairs its entries with live GPUs by position.
    /// </summary>
    public static IReadOnlyList<GpuSensorInfo> Gpus { get; private set; } = System.Array.Empty<GpuSensorInfo>();

    /// <summary>
    /// Substrings that disqualify a GPU load sensor in the last fallback, matched
    /// case-insensitively; for example, "GPU Memory Controller" is skipped.
    /// </summary>
    static readonly string[] LoadNameExcludes = { "memory", "power", "bus" };

    /// <summary>首次调用时初始化内嵌的硬件库；后续调用直接复用。返回是否可用。</summary>
    public static bool EnsureOpened()
    {
        lock (Gate)
        {
            if (_computer != null)
                return true;
            if (_openAttempted)
                return false;

            _openAttempted = true;
            try
            {
                var c = new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                };
                c.Open();
                UpdateAll(c); // 首次更新：确保传感器树已填充再枚举
                CpuModel = c.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu)?.Name ?? string.Empty;
                Gpus = c.Hardware.Where(IsGpu).Select(BuildGpuInfo).ToArray();
                _computer = c;
                IsAvailable = true;
                return true;
            }
            catch (System.Exception ex)
            {
                // The attempt flag stays set, so IsAvailable remains false for the rest of the
                // process.
                _lastError = ex.GetType().Name + ": " + ex.Message;
                IsAvailable = false;
                return false;
            }
        }
    }

    /// <summary>采集一次各项数值；库不可用时返回全空的 <see cref="MetricsSample"/>。</summary>
    public static MetricsSample Collect()
    {
        lock (Gate)
        {
            // When the library is not open, the default sample is returned: NaN percents and empty
            // GPU lists.
            if (_computer == null)
                return new MetricsSample();
            try
            {
                UpdateAll(_computer);
                var gpuHw = _computer.Hardware.Where(IsGpu).ToArray();
                // Live and snapshot GPU counts can differ, and the smaller count keeps both
                // indexes in range; for example, 2 snapshot entries and 1 live GPU give arrays of
                // length 1.
                int n = System.Math.Min(Gpus.Count, gpuHw.Length);
                var loads = new double[n];
                var temps = new double[n];
                // Stays NaN until a finite load is seen: loads of NaN, 40 and 75 give 75, and all
                // NaN gives NaN.
                double maxLoad = double.NaN;
                for (int i = 0; i < n; i++)
                {
                    loads[i] = ReadValue(FindLoadSensor(gpuHw[i]));
                    temps[i] = ReadValue(FindTemperatureSensor(gpuHw[i]));
                    if (!double.IsNaN(loads[i]))
                        maxLoad = double.IsNaN(maxLoad) ? loads[i] : System.Math.Max(maxLoad, loads[i]);
                }

                return new MetricsSample
                {
                    CpuPercent = ReadCpuLoad(_computer),
                    MemoryPercent = ReadMemoryLoad(_computer),
                    GpuLoad = loads,
                    GpuTempC = temps,
                    GpuMaxLoad = maxLoad,
                };
            }
            catch (System.Exception ex)
            {
                // A failed read records the reason but leaves IsAvailable and the Computer
                // untouched, so the next Collect tries again.
                _lastError = ex.GetType().Name + ": " + ex.Message;
                return new MetricsSample();
            }
        }
    }

    /// <summary>
    /// 把摄氏温度映射到 0~100 的仪表百分比（区间 TempGaugeMinC~TempGaugeMaxC）。
    /// </summary>
    public static double TemperatureToGaugePercent(double celsius)
    {
        // A missing reading stays NaN instead of clamping to 0.
        if (double.IsNaN(celsius))
            return double.NaN;
        const double rangeC = TempGaugeMaxC - TempGaugeMinC;
        // For example, 60 °C gives (60 − 20) / 80 × 100 = 50, while 10 °C clamps to 0 and 120 °C
        // to 100.
        return System.Math.Clamp((celsius - TempGaugeMinC) / rangeC * TempGaugeMaxC, 0, TempGaugeMaxC);
    }

    /// <summary>
    /// The same vendor filter runs at open and in Collect, so GPU positions line up.
    /// </summary>
    static bool IsGpu(IHardware hw) =>
        hw.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// The flags record which sensors existed at open; Collect searches again on each call.
    /// </summary>
    static GpuSensorInfo BuildGpuInfo(IHardware gpu) =>
        new(gpu.Name, FindLoadSensor(gpu) != null, FindTemperatureSensor(gpu) != null);

    static void UpdateAll(Computer computer)
    {
        foreach (var hw in computer.Hardware)
            UpdateTree(hw);
    }

    // 递归刷新硬件及其子硬件。
    static void UpdateTree(IHardware hardware)
    {
        // An update error on one node is swallowed so the rest of the tree still refreshes.
        try { hardware.Update(); } catch { }
        foreach (var sub in hardware.SubHardware)
            UpdateTree(sub);
    }

    static double ReadValue(ISensor? sensor)
    {
        // A null sensor, a missing value, NaN or infinity all yield NaN, so callers need only one
        // missing-value check.
        var v = sensor?.Value;
        if (v == null)
            return double.NaN;
        var f = (float)v;
        return float.IsNaN(f) || float.IsInfinity(f) ? double.NaN : f;
    }

    static double ReadCpuLoad(Computer computer)
    {
        var cpu = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
        // With no CPU hardware, or no load sensor anywhere in the chain below, the result is NaN.
        if (cpu == null)
            return double.NaN;
        // 优先名为 "CPU Total" 的负载传感器，其次非线程级的负载传感器。
        var sensor = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Equals("CPU Total", System.StringComparison.OrdinalIgnoreCase))
                     ?? cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && !s.Name.Contains("Thread", System.StringComparison.OrdinalIgnoreCase))
                     ?? cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
        return ReadValue(sensor);
    }

    static double ReadMemoryLoad(Computer computer)
    {
        // 优先名称含 "Total" 的内存容器，其次非虚拟内存容器。
        var modules = computer.Hardware
            .Where(h => h.HardwareType == HardwareType.Memory)
            .ToArray();
        if (modules.Length == 0)
            return double.NaN;
        // If no container name contains "Total" or lacks "Virtual", the first memory hardware is
        // used anyway; a container without a load sensor gives NaN.
        var total = modules.FirstOrDefault(h => h.Name.Contains("Total", System.StringComparison.OrdinalIgnoreCase))
                    ?? modules.FirstOrDefault(h => !h.Name.Contains("Virtual", System.StringComparison.OrdinalIgnoreCase))
                    ?? modules[0];
        return ReadValue(total.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load));
    }

    static ISensor? FindLoadSensor(IHardware gpu)
    {
        var loads = gpu.Sensors.Where(s => s.SensorType == SensorType.Load).ToArray();
        if (loads.Length == 0)
            return null;
        // 优先 "GPU Core"，其次 "D3D 3D"；否则取第一个非显存/功耗/总线类的负载传感器。
        var core = loads.FirstOrDefault(s => s.Name.Equals("GPU Core", System.StringComparison.OrdinalIgnoreCase))
                   ?? loads.FirstOrDefault(s => s.Name.Equals("D3D 3D", System.StringComparison.OrdinalIgnoreCase));
        if (core != null)
            return core;
        // Returns null when every load sensor matches an excluded substring, which Collect turns
        // into NaN.
        return loads.FirstOrDefault(s => !LoadNameExcludes.Any(x => s.Name.Contains(x, System.StringComparison.OrdinalIgnoreCase)));
    }

    static ISensor? FindTemperatureSensor(IHardware gpu)
    {
        // Prefers the "GPU Core" temperature, otherwise the first temperature sensor; returns null
        // when the GPU reports none.
        return gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Name.Equals("GPU Core", System.StringComparison.OrdinalIgnoreCase))
               ?? gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
    }
}
