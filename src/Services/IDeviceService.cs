using pc2.Models;

namespace pc2.Services
{
    /// <summary>
    /// Contract for a startable, stoppable device connection that reports connection changes and
    /// text received or sent through events.
    /// </summary>
    public interface IDeviceService
    {
        string Name { get; }
        Device Device { get; }
        bool IsRunning { get; }

        event EventHandler<bool>? ConnectionChanged;
        event EventHandler<string>? DataReceived;
        event EventHandler<string>? DataSent;

        void Start();
        void Stop();
    }
}
