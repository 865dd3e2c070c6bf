/*
 * Keeps, per device id, the set of services that the device's model creates, starting and stopping
 * them together. It re-raises each service's connection, received-data, sent-data and
 * dashboard-metric events as its own events, tagged with that device id. The single shared
 * Instance holds these sets in _running: StartForDevice stops any existing set before building a
 * new one, StopForDevice stops and forgets it, and StartAll and StopAll loop over them. Status,
 * command, firmware-version and config calls look up a device's set and act on its
 * SerialCommunicationService entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pc2.Models;

namespace pc2.Services;

public sealed class DeviceConnectionEventArgs : EventArgs
{
    public Guid DeviceId { get; }
    public bool Connected { get; }

    public DeviceConnectionEventArgs(Guid deviceId, bool connected)
    {
        DeviceId = deviceId;
        Connected = connected;
    }
}

public sealed class DeviceDataEventArgs : EventArgs
{
    public Guid DeviceId { get; }
    public string Data { get; }

    public DeviceDataEventArgs(Guid deviceId, string data)
    {
        DeviceId = deviceId;
        Data = data;
    }
}

public sealed class MetricUpdateEventArgs : EventArgs
{
    public Guid DeviceId { get; }
    public int Ap { get; }
    public int Bp { get; }
    public string LeftText { get; }
    public string RightText { get; }

    public MetricUpdateEventArgs(Guid deviceId, int ap, int bp, string leftText, string rightText)
    {
        DeviceId = deviceId;
        Ap = ap;
        Bp = bp;
        LeftText = leftText;
        RightText = rightText;
    }
}

public sealed class DeviceServiceManager
{
    public static DeviceServiceManager Instance { get; } = new();

    public event EventHandler<DeviceConnectionEventArgs>? ConnectionChanged;
    public event EventHandler<DeviceDataEventArgs>? DeviceDataReceived;
    public event EventHandler<DeviceDataEventArgs>? DeviceDataSent;
    public event EventHandler<MetricUpdateEventArgs>? MetricUpdated;

    /// <summary>
    /// Maps a device id to the services started for it. An entry exists from StartForDevice until
    /// StopForDevice, even when some of its services failed to start, and no lock guards the map.
    /// </summary>
    private readonly Dictionary<Guid, List<IDeviceService>> _running = new();

    private DeviceServiceManager() { }

    public void StartForDevice(Device device)
    {
        StopForDevice(device.Id);

        DeviceModel? model = DeviceModels.Get(device.Type);
        // For an unknown device type nothing starts, and because the previous set was already
        // stopped above, the device ends up with no entry.
        if (model is null)
        {
            return;
        }

        // ToList fixes the instances, so the ones wired and started here are the same ones stored
        // and later stopped.
        List<IDeviceService> services = model.CreateServices(device).ToList();
        foreach (IDeviceService service in services)
        {
            // Each handler captures device.Id and re-raises the event with the manager as sender,
            // so subscribers can tell which device spoke without holding service references.
            service.ConnectionChanged += (_, connected) =>
                ConnectionChanged?.Invoke(this, new DeviceConnectionEventArgs(device.Id, connected));
            service.DataReceived += (_, data) =>
                DeviceDataReceived?.Invoke(this, new DeviceDataEventArgs(device.Id, data));
            service.DataSent += (_, data) =>
                DeviceDataSent?.Invoke(this, new DeviceDataEventArgs(device.Id, data));

            if (service is DashboardService dash)
            {
                dash.MetricUpdated += (_, e) => MetricUpdated?.Invoke(this, e);
            }

            // A service that throws from Start is still kept in the list, so a later StopForDevice
            // calls Stop on it, and the remaining services still get started.
            try
            {
                service.Start();
            }
            catch (Exception)
            {
                // 捕获启动异常（如端口被占用），防止异常冒泡导致进程终止
            }
        }

        _running[device.Id] = services;
    }

    public void StopForDevice(Guid deviceId)
    {
        if (!_running.TryGetValue(deviceId, out List<IDeviceService>? services))
        {
            return;
        }

        foreach (IDeviceService service in services)
        {
            // Each Stop is isolated, so one failing service cannot keep the rest from stopping or
            // the entry from being removed.
            try { service.Stop(); } catch { /* ignore */ }
        }
        _running.Remove(deviceId);
    }

    public void RestartForDevice(Device device)
    {
        StopForDevice(device.Id);
        StartForDevice(device);
    }

    public bool IsRunning(Guid deviceId)
    {
        if (_running.TryGetValue(deviceId, out List<IDeviceService>? services))
        {
            // Only serial services decide the answer, so a set with none, or none currently
            // connected, reports false.
            return services.OfType<SerialCommunicationService>().Any(s => s.IsRunning);
        }
        return false;
    }

    public void StartAll(IEnumerable<Device> devices)
    {
        foreach (Device device in devices)
        {
            StartForDevice(device);
        }
    }

    public void StopAll()
    {
        // The keys are copied first because StopForDevice removes entries while this loop runs.
        foreach (Guid id in _running.Keys.ToList())
        {
            StopForDevice(id);
        }
    }

    /// <summary>向指定设备发送一条命令（如 "SET_BRIGHT 128"）</summary>
    public void SendCommand(Guid deviceId, string command)
    {
        if (_running.TryGetValue(deviceId, out List<IDeviceService>? services))
        {
            foreach (IDeviceService service in services)
            {
                if (service is SerialCommunicationService serial)
                {
                    // Every serial service in the set receives the command; a device without an
                    // entry drops it with no error.
                    serial.SendCommand(command);
                }
            }
        }
    }

    /// <summary>查询该设备实际固件版本(OK dash=1 ver=N 响应)。设备未连接或不支持返回 -1。</summary>
    public int GetFirmwareVersion(Guid deviceId)
    {
        if (_running.TryGetValue(deviceId, out List<IDeviceService>? services))
        {
            foreach (IDeviceService service in services)
            {
                if (service is SerialCommunicationService serial)
                {
                    // The first serial service in the list answers, and -1 means the device has no
                    // running serial service.
                    return serial.DeviceFirmwareVersion;
                }
            }
        }
        return -1;
    }

    /// <summary>查询固件实际生效的运行时配置原始文本（CONFIG SHOW）。设备未连接返回空。</summary>
    public string QueryConfig(Guid deviceId)
    {
        if (_running.TryGetValue(deviceId, out List<IDeviceService>? services))
        {
            foreach (IDeviceService service in services)
            {
                if (service is SerialCommunicationService serial)
                {
                    return serial.QueryConfig();
                }
            }
        }
        return string.Empty;
    }
}
