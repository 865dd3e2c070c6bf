using System;
using System.Collections.Generic;
using System.Linq;
using pc2.Models;

namespace pc2.Services;

/// <summary>
/// A device model: its name, which is also the Device.Type of devices of that model, and the
/// services that one such device runs.
/// </summary>
public sealed class DeviceModel
{
    private readonly Func<Device, IEnumerable<IDeviceService>> _createServices;

    public string Name { get; }

    public DeviceModel(string name, Func<Device, IEnumerable<IDeviceService>> createServices)
    {
        Name = name;
        _createServices = createServices;
    }

    public IEnumerable<IDeviceService> CreateServices(Device device) => _createServices(device);
}

/// <summary>
/// The device models the program knows, in the order the add-device wizard offers them.
/// </summary>
public static class DeviceModels
{
    public static IReadOnlyList<DeviceModel> All { get; } =
    [
        // N1: the serial link, and the dashboard that sends readings through it.
        new DeviceModel("Dashboard-N1", device =>
        {
            var serial = new SerialCommunicationService(device);
            return [serial, new DashboardService(device, serial)];
        }),
        // N2 has no page of its own: its serial link alone.
        new DeviceModel("Dashboard-N2", device => [new SerialCommunicationService(device)]),
    ];

    /// <summary>按设备类型查找型号；未知类型返回 null。</summary>
    public static DeviceModel? Get(string type) => All.FirstOrDefault(m => m.Name == type);
}
