using System;
using System.Threading;
using pc2.Models;
using pc2.Settings;

namespace pc2.Services;

/// <summary>
/// 仪表盘服务：每秒采集一次系统指标，按设备设置把左右仪表的数值以 "AP … BP …" 发给设备，
/// 并在 CPU/RAM/GPU 持续高占用时让设备呼吸灯报警（BREATH）。
/// </summary>
public sealed class DashboardService : IDeviceService
{
    private const int TickIntervalMs = 1000;

    private readonly SerialCommunicationService _serial;
    private Timer? _timer;

    // 各指标连续达到阈值的秒数
    private int _cpuSeconds;
    private int _memSeconds;
    private int _gpuSeconds;

    /// <summary>
    /// Connection state and traffic are reported by the serial service; this service raises none
    /// of these.
    /// </summary>
    public event EventHandler<bool>? ConnectionChanged { add { } remove { } }
    public event EventHandler<string>? DataReceived { add { } remove { } }
    public event EventHandler<string>? DataSent { add { } remove { } }

    public event EventHandler<MetricUpdateEventArgs>? MetricUpdated;

    public string Name => "仪表盘";
    public Device Device { get; }
    public bool IsRunning => _timer != null;

    public DashboardService(Device device, SerialCommunicationService serial)
    {
        Device = device;
        _serial = serial;
    }

    public void Start()
    {
        Stop();
        SystemMetrics.EnsureOpened();
        _timer = new Timer(_ => Tick(), null, TickIntervalMs, TickIntervalMs);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        _cpuSeconds = _memSeconds = _gpuSeconds = 0;
    }

    private void Tick()
    {
        if (!_serial.IsRunning)
        {
            return;
        }

        // Read on every tick, so what the device page last saved applies from the next second.
        DeviceSettings settings = DeviceSettings.Load(Device.Id);
        MetricsSample sample = SystemMetrics.Collect();

        if (settings.DashboardRunning)
        {
            // Paired as in DeviceN1DetailView.SimulatedSendTick: AP is the right gauge (A), BP the
            // left (B).
            var (left, leftText) = GaugeEval.Evaluate(settings.GaugeBSource ?? "CPU", sample);
            var (right, rightText) = GaugeEval.Evaluate(settings.GaugeASource ?? "RAM", sample);
            int ap = rightText == "--" ? DeviceProtocolConfig.DataNotAvailable : GaugeEval.ToPercent(right);
            int bp = leftText == "--" ? DeviceProtocolConfig.DataNotAvailable : GaugeEval.ToPercent(left);
            _serial.SendCommand($"AP {ap} BP {bp}");
            MetricUpdated?.Invoke(this, new MetricUpdateEventArgs(Device.Id, ap, bp, leftText, rightText));
        }

        _cpuSeconds = CountHighUsage(settings.CpuWarnEnabled, sample.CpuPercent, settings.CpuUsageThreshold, settings.CpuTimeSec, _cpuSeconds, settings);
        _memSeconds = CountHighUsage(settings.MemWarnEnabled, sample.MemoryPercent, settings.MemUsageThreshold, settings.MemTimeSec, _memSeconds, settings);
        _gpuSeconds = CountHighUsage(settings.GpuWarnEnabled, sample.GpuMaxLoad, settings.GpuUsageThreshold, settings.GpuTimeSec, _gpuSeconds, settings);
    }

    /// <summary>
    /// Returns the new count of seconds at or over the threshold. A disabled warning, NaN or a
    /// value under the threshold gives 0; reaching the time sends BREATH and starts again from 0.
    /// </summary>
    private int CountHighUsage(bool enabled, double value, int threshold, int timeSec, int seconds, DeviceSettings settings)
    {
        if (!enabled || double.IsNaN(value) || value < threshold)
        {
            return 0;
        }
        if (++seconds < timeSec)
        {
            return seconds;
        }
        _serial.SendCommand($"BREATH {settings.BreathTimeSec} {settings.BreathCount}");
        return 0;
    }
}
