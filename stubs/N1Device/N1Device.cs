// Stand-in for the Dashboard-N1 gauge device (not part of pc2): it opens a pseudo-terminal whose
// slave path System.IO.Ports opens like any serial port, and answers the device protocol from its
// own state (lights, motor speed, boot light mode, last AP/BP, every line received).
using System.Runtime.InteropServices;
using System.Text;

namespace N1Device;

/// <summary>
/// A simulated gauge device on a pseudo-terminal. <see cref="PortName"/> is the path to give the
/// serial link; every line received is kept in <see cref="ReceivedLines"/>.
/// </summary>
public sealed class SimulatedDevice : IDisposable
{
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const short POLLIN = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeoutMs);

    [DllImport("libc")]
    private static extern int close(int fd);

    private readonly int _master;
    private readonly Thread _reader;
    private readonly StringBuilder _line = new();
    private readonly List<string> _received = new();
    private volatile bool _disposed;

    private readonly int[] _ledOn = [1, 1, 1];
    private readonly int[] _ledBrightness = [50, 50, 50];
    private int _motorPeriodUs = 2000;
    private int _bootLightMode;

    /// <summary>The slave path of the pseudo-terminal, e.g. /dev/pts/3.</summary>
    public string PortName { get; }

    /// <summary>The version reported in the PING answer.</summary>
    public int FirmwareVersion { get; set; } = 2;

    /// <summary>When true the device still records lines but answers none, like a dead device.</summary>
    public bool Silent { get; set; }

    /// <summary>The last AP and BP values received; -1 before any.</summary>
    public int LastAp { get; private set; } = -1;
    public int LastBp { get; private set; } = -1;

    public SimulatedDevice()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        {
            throw new InvalidOperationException($"pseudo-terminal not available (errno {Marshal.GetLastWin32Error()})");
        }
        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "N1Device" };
        _reader.Start();
    }

    /// <summary>A copy of every line received so far, in order.</summary>
    public IReadOnlyList<string> ReceivedLines
    {
        get
        {
            lock (_received)
            {
                return _received.ToArray();
            }
        }
    }

    private void ReadLoop()
    {
        var fds = new[] { new PollFd { Fd = _master, Events = POLLIN } };
        var buffer = new byte[256];
        while (!_disposed)
        {
            if (poll(fds, 1, 100) <= 0)
            {
                continue;
            }
            nint n = read(_master, buffer, buffer.Length);
            if (n <= 0)
            {
                // No slave side is open (EIO) until the serial link opens the port.
                Thread.Sleep(50);
                continue;
            }
            foreach (char c in Encoding.ASCII.GetString(buffer, 0, (int)n))
            {
                if (c != '\n')
                {
                    _line.Append(c);
                    continue;
                }
                string line = _line.ToString().TrimEnd('\r');
                _line.Clear();
                lock (_received)
                {
                    _received.Add(line);
                }
                string reply = Answer(line);
                if (!Silent)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                    write(_master, bytes, bytes.Length);
                }
            }
        }
    }

    private string Answer(string line)
    {
        string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int Arg(int i) => i < p.Length && int.TryParse(p[i], out int v) ? v : int.MinValue;

        switch (p.Length > 0 ? p[0] : string.Empty)
        {
            case "PING" when p.Length == 1:
                return $"OK dash={(LastAp >= 0 ? 1 : 0)} ver={FirmwareVersion}";
            case "CONFIG" when line == "CONFIG SHOW":
                var sb = new StringBuilder();
                for (int ch = 0; ch < 3; ch++)
                {
                    char zone = (char)('a' + ch);
                    sb.Append($"led_{zone}_on={_ledOn[ch]}\nled_{zone}_brightness={_ledBrightness[ch]}\n");
                }
                sb.Append($"motor_period_us={_motorPeriodUs}\nboot_light_mode={_bootLightMode}\nOK");
                return sb.ToString();
            case "CONFIG" when p.Length == 4 && p[1] == "SET" && p[2] == "boot_light_mode" && Arg(3) is 0 or 1:
                _bootLightMode = Arg(3);
                return "OK";
            case "LEDSAVE" when p.Length == 4 && Arg(1) is >= 0 and <= 2 && Arg(2) is 0 or 1 && Arg(3) is >= 0 and <= 100:
                _ledOn[Arg(1)] = Arg(2);
                _ledBrightness[Arg(1)] = Arg(3);
                return "OK";
            case "SPEED" when p.Length == 2 && Arg(1) is >= 800 and <= 6000:
                _motorPeriodUs = Arg(1);
                return "OK";
            case "AP" when p.Length == 4 && p[2] == "BP" && Arg(1) is >= -1 and <= 100 && Arg(3) is >= -1 and <= 100:
                LastAp = Arg(1);
                LastBp = Arg(3);
                return "OK";
            case "A" or "B" when (p.Length == 2 && p[1] == "home") || (p.Length == 3 && p[1] is "CW" or "CCW" && Arg(2) > 0):
            case "Calibrate_A" or "Calibrate_B" when p.Length == 2 && Arg(1) >= 0:
            case "RESTART" when p.Length == 1:
            case "BREATH" when p.Length == 3 && Arg(1) > 0 && Arg(2) > 0:
                return "OK";
            default:
                return "ERR";
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _reader.Join();
        close(_master);
    }
}
