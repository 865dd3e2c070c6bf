/*
 * Drives the shared DeviceServiceManager singleton against a SimulatedDevice on a pseudo-terminal,
 * with a fresh simulator and Device for each test, since xUnit builds a new class instance per
 * test. The constructor subscribes to the manager's connection and metric events and records only
 * those for this test's device. Dispose stops all services, unsubscribes and closes the simulator,
 * so no state carries into the next test. Assertions read the lines the simulator logged and the
 * recorded events, and results that arrive on other threads are checked through WaitUntil.
 */
using N1Device;
using pc2.Models;
using pc2.Services;
using pc2.Settings;
using Xunit;
using static pc2.Tests.TestSetup;

namespace pc2.Tests;

/// <summary>
/// The device jobs through DeviceServiceManager.Instance, as the views call it, against the
/// simulated device on a pseudo-terminal.
/// </summary>
public sealed class DeviceServiceTests : IDisposable
{
    /// <summary>
    /// Each test gets its own pseudo-terminal, and its PortName becomes the device's port.
    /// </summary>
    private readonly SimulatedDevice _sim = new();
    private readonly Device _device;
    private readonly List<bool> _connection = new();
    private readonly List<MetricUpdateEventArgs> _metrics = new();
    private static DeviceServiceManager Manager => DeviceServiceManager.Instance;

    public DeviceServiceTests()
    {
        // Dashboard-N1 is the model that pairs the serial link with the dashboard service.
        _device = new Device { Name = "Dashboard-N1", Type = "Dashboard-N1", Port = _sim.PortName };
        Manager.ConnectionChanged += OnConnectionChanged;
        Manager.MetricUpdated += OnMetricUpdated;
    }

    public void Dispose()
    {
        Manager.StopAll();
        Manager.ConnectionChanged -= OnConnectionChanged;
        Manager.MetricUpdated -= OnMetricUpdated;
        _sim.Dispose();
    }

    /// <summary>
    /// The singleton raises events for every device it runs, including the failing ones started
    /// below, so only this device's events are kept.
    /// </summary>
    private void OnConnectionChanged(object? sender, DeviceConnectionEventArgs e)
    {
        if (e.DeviceId == _device.Id)
        {
            // Events can arrive on timer threads, as DashboardService.Tick does, so the lists are
            // locked.
            lock (_connection) _connection.Add(e.Connected);
        }
    }

    private void OnMetricUpdated(object? sender, MetricUpdateEventArgs e)
    {
        if (e.DeviceId == _device.Id)
        {
            lock (_metrics) _metrics.Add(e);
        }
    }

    /// <summary>
    /// ReceivedLines returns a copy, so each check reads a snapshot.
    /// </summary>
    private bool Received(string line) => _sim.ReceivedLines.Contains(line);

    private string[] ApLines() => _sim.ReceivedLines.Where(l => l.StartsWith("AP ", StringComparison.Ordinal)).ToArray();

    [Fact]
    public void ConnectsAndReadsFirmwareVersion()
    {
        _sim.FirmwareVersion = 3;
        Manager.StartForDevice(_device);

        Assert.True(Manager.IsRunning(_device.Id));
        // Checked without waiting: the connect event and PING are expected before StartForDevice
        // returns.
        Assert.Equal([true], _connection);
        Assert.Contains("PING", _sim.ReceivedLines);
        Assert.True(WaitUntil(() => Manager.GetFirmwareVersion(_device.Id) == 3));
    }

    [Fact]
    public void CommandsReachTheDeviceAndConfigReadsBack()
    {
        Manager.StartForDevice(_device);
        // LEDSAVE 1 1 40 sets zone index 1, which the config shows as led_b, to on with brightness
        // 40; SPEED 1200 lies within the accepted 800 to 6000.
        Manager.SendCommand(_device.Id, "LEDSAVE 1 1 40");
        Manager.SendCommand(_device.Id, "SPEED 1200");
        Manager.SendCommand(_device.Id, "CONFIG SET boot_light_mode 1");
        // The simulator handles lines in arrival order on one thread, so waiting for the last
        // command covers the first two.
        Assert.True(WaitUntil(() => Received("CONFIG SET boot_light_mode 1")));

        string config = Manager.QueryConfig(_device.Id);

        Assert.Contains("led_b_on=1", config);
        Assert.Contains("led_b_brightness=40", config);
        Assert.Contains("motor_period_us=1200", config);
        Assert.Contains("boot_light_mode=1", config);
        Assert.EndsWith("OK", config);
    }

    [Fact]
    public void StopDisconnects()
    {
        Manager.StartForDevice(_device);
        Manager.StopForDevice(_device.Id);

        Assert.False(Manager.IsRunning(_device.Id));
        Assert.Equal([true, false], _connection);
        // After a stop, no config can be read.
        Assert.Equal(string.Empty, Manager.QueryConfig(_device.Id));
    }

    [Fact]
    public void FailedStartsLeaveTheDeviceNotRunning()
    {
        var missingPort = new Device { Type = "Dashboard-N1", Port = "/dev/pc2-no-such-port" };
        var unknownType = new Device { Type = "Unknown", Port = _sim.PortName };
        Manager.StartForDevice(missingPort);
        Manager.StartForDevice(unknownType);
        Assert.False(Manager.IsRunning(missingPort.Id));
        Assert.False(Manager.IsRunning(unknownType.Id));
        // unknownType uses the simulator's real port, so the absence of PING shows nothing was
        // written to it.
        Assert.DoesNotContain("PING", _sim.ReceivedLines);

        // A silent device logs PING but never replies, so the start fails with a single false and
        // no prior true.
        _sim.Silent = true;
        Manager.StartForDevice(_device);
        Assert.False(Manager.IsRunning(_device.Id));
        Assert.Equal([false], _connection);
        Assert.Equal(-1, Manager.GetFirmwareVersion(_device.Id));
    }

    [Fact]
    public void HeartbeatLossReportsDisconnect()
    {
        Manager.StartForDevice(_device);
        _sim.Silent = true;

        // The heartbeat needs up to 10 s to notice the silence.
        Assert.True(WaitUntil(() => _connection.Count == 2, 10000));
        Assert.Equal([true, false], _connection);
        Assert.False(Manager.IsRunning(_device.Id));
    }

    [Fact]
    public void DashboardSendsSavedSourcesToTheNeedles()
    {
        // Right gauge (A): a GPU key on a machine without GPU; left gauge (B): RAM.
        new DeviceSettings { GaugeASource = "GPU0L", GaugeBSource = "RAM" }.Save(_device.Id);
        Manager.StartForDevice(_device);

        // GPU0L has no reading without a GPU, so the right gauge shows "--" and AP is -1, while
        // RAM gives a percent. Tick sends before it raises the event, so the first AP line belongs
        // to the first update.
        Assert.True(WaitUntil(() => _metrics.Count > 0 && _sim.LastBp >= 0));
        MetricUpdateEventArgs update = _metrics[0];
        Assert.Equal(DeviceProtocolConfig.DataNotAvailable, update.Ap);
        Assert.Equal("--", update.RightText);
        Assert.Equal($"{update.Bp}%", update.LeftText);
        Assert.Equal($"AP {DeviceProtocolConfig.DataNotAvailable} BP {update.Bp}", ApLines()[0]);
    }

    [Fact]
    public void StoppedDashboardStillRaisesTheHighUsageWarning()
    {
        new DeviceSettings
        {
            // Threshold 0 makes every memory reading count: the first tick gives 1 second, the
            // second reaches MemTimeSec 2 and sends BREATH 4 2. With the dashboard stopped, no AP
            // line or metric event appears.
            DashboardRunning = false,
            MemWarnEnabled = true,
            MemUsageThreshold = 0,
            MemTimeSec = 2,
            BreathTimeSec = 4,
            BreathCount = 2,
        }.Save(_device.Id);
        Manager.StartForDevice(_device);

        Assert.True(WaitUntil(() => Received("BREATH 4 2")));
        Assert.Empty(ApLines());
        Assert.Empty(_metrics);
    }
}
