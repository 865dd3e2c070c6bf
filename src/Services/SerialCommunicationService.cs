/*
 * Talks to one device over a serial port at 115200 baud. Start opens the port with retries and
 * sends PING, and it counts the device as connected only if some bytes come back. After that, a
 * timer repeats PING and marks the device disconnected after three unanswered beats in a row.
 * Incoming bytes go into two buffers under _rxLock: a raw buffer that the PING waits poll for any
 * arrival, and a text buffer that is split into lines, which update the dash and firmware fields
 * and are raised one by one. Writes share _txLock, and each step is logged to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using pc2.Models;

namespace pc2.Services;

public sealed class SerialCommunicationService : IDeviceService
{
    private SerialPort? _port;
    private Timer? _heartbeat;
    /// <summary>
    /// Written by Start, Stop, the heartbeat timer and the serial error event on different threads,
    /// hence volatile; it backs IsRunning.
    /// </summary>
    private volatile bool _connected;
    private int _missedHeartbeats;

    /// <summary>从固件 "OK dash=N [ver=N]" 响应解析的设备运行状态（-1 表示未知）。</summary>
    public volatile int DeviceDashOn = -1;

    /// <summary>从固件 "OK dash=N ver=N" 响应解析的实际固件版本（-1 表示未知/不支持）。</summary>
    public volatile int DeviceFirmwareVersion = -1;

    private const int HandshakeTimeoutMs = 2000;
    private const int HeartbeatIntervalMs = 1500;
    private const int HeartbeatResponseTimeoutMs = 800;
    /// <summary>
    /// With these values, a silent device is declared lost when the third tick's 800 ms wait ends,
    /// about 3.8 s after the first unanswered tick begins.
    /// </summary>
    private const int MaxMissedHeartbeats = 3;

    private readonly object _rxLock = new();
    private readonly object _txLock = new();
    /// <summary>
    /// _rxBuffer only answers whether anything arrived since the last ClearRxBuffer; _lineBuffer
    /// keeps a trailing partial line until its newline arrives.
    /// </summary>
    private readonly List<byte> _rxBuffer = new();
    private readonly StringBuilder _lineBuffer = new();

    public event EventHandler<bool>? ConnectionChanged;
    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? DataSent;

    public string Name => "串口通信";
    public Device Device { get; }
    public bool IsRunning => _connected;

    public SerialCommunicationService(Device device)
    {
        Device = device;
    }

    public void Start()
    {
        // Stop runs first so a restart releases the old port and timer; it raises its own false
        // event only if the old connection was up.
        Stop();
        _connected = false;
        _missedHeartbeats = 0;

        try
        {
            // 串口热插拔稳定窗口：USB-CDC 复合设备（COM + HID）枚举完成后，
            // 端口 arrival 事件可能早于端口真正可用。等待短暂延迟并配合重试。
            Thread.Sleep(100);

            OpenWithRetry();
            _port!.DataReceived += OnDataReceived;
            _port.ErrorReceived += OnErrorReceived;

            Log($"设备 [{Device.Name}] 串口 {Device.Port} 已打开");

            // 握手：发送 "PING"，等待设备任意响应
            if (TryHandshake())
            {
                _connected = true;
                Log($"设备 [{Device.Name}] 握手成功，连接建立");
                StartHeartbeat();
            }
            else
            {
                Log($"设备 [{Device.Name}] 握手无响应，判定连接失败");
                CleanupPort();
            }
        }
        catch (Exception ex)
        {
            Log($"设备 [{Device.Name}] 打开串口 {Device.Port} 失败: {ex.Message}");
            CleanupPort();
        }

        // Start's outcome is raised here exactly once, true or false, even after an open failure;
        // the Stop call above may already have raised false for the earlier connection.
        ConnectionChanged?.Invoke(this, _connected);
    }

    public void Stop()
    {
        StopHeartbeat();
        CleanupPort();
        if (_connected)
        {
            _connected = false;
            ConnectionChanged?.Invoke(this, false);
        }
    }

    /// <summary>按 Device.Port 创建一个串口实例，参数与协议一致</summary>
    private SerialPort CreatePort()
    {
        return new SerialPort(Device.Port)
        {
            BaudRate = 115200,
            DataBits = 8,
            Parity = Parity.None,
            StopBits = StopBits.One,
            NewLine = "\n",
            ReadTimeout = HandshakeTimeoutMs,
            WriteTimeout = 500,
        };
    }

    /// <summary>打开串口，最多尝试 3 次；尚在枚举过程中的设备会前 1~2 次失败，后续成功</summary>
    private void OpenWithRetry()
    {
        const int maxAttempts = 3;
        // Each failed attempt disposes the port, builds a fresh one and waits 150 ms, so three
        // failures spend about 300 ms waiting before the last exception reaches Start.
        _port = CreatePort();

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                _port.Open();
                return;
            }
            catch (Exception ex)
            {
                if (attempt >= maxAttempts - 1)
                {
                    throw; // 最后一次重试仍失败，向上抛出
                }

                Log($"设备 [{Device.Name}] 打开串口失败，重试中 ({attempt + 1}/{maxAttempts}): {ex.Message}");
                // 此时 _port 刚构造但 Open 抛出，状态不是 Open，Dispose 安全
                _port.Dispose();
                _port = CreatePort();
                Thread.Sleep(150);
            }
        }
    }

    private bool TryHandshake()
    {
        if (_port == null || !_port.IsOpen)
        {
            return false;
        }

        try
        {
            // Clearing before PING means only bytes arriving afterwards count, but any such bytes
            // count, not just a reply to PING.
            ClearRxBuffer();
            SendLine("PING");
            return WaitForResponse(HandshakeTimeoutMs);
        }
        catch
        {
            return false;
        }
    }

    private void StartHeartbeat()
    {
        _missedHeartbeats = 0;
        _heartbeat = new Timer(_ => OnHeartbeatTick(), null, HeartbeatIntervalMs, HeartbeatIntervalMs);
    }

    private void StopHeartbeat()
    {
        _heartbeat?.Dispose();
        _heartbeat = null;
    }

    private void OnHeartbeatTick()
    {
        try
        {
            if (_port != null && _port.IsOpen)
            {
                ClearRxBuffer();
                SendLine("PING");
                if (WaitForResponse(HeartbeatResponseTimeoutMs))
                {
                    // Any answered beat resets the count, so only consecutive misses add up;
                    // exceptions and a missing port count as misses.
                    _missedHeartbeats = 0;
                    return;
                }
            }
        }
        catch
        {
            // 心跳失败仅记录计数，由超时计数判定断连
        }

        _missedHeartbeats++;
        if (_missedHeartbeats >= MaxMissedHeartbeats)
        {
            Log($"设备 [{Device.Name}] 心跳连续无响应，判定设备断开");
            // Only the timer is stopped here; the port stays open until Stop or the next Start
            // cleans it up.
            _connected = false;
            StopHeartbeat();
            ConnectionChanged?.Invoke(this, false);
        }
    }

    private void ClearRxBuffer()
    {
        lock (_rxLock)
        {
            _rxBuffer.Clear();
        }
    }

    private bool WaitForResponse(int timeoutMs)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The loop polls every 30 ms, so an arrival can be noticed up to one sleep late, and the
        // wait can overshoot timeoutMs by the same amount.
        while (DateTime.UtcNow < deadline)
        {
            lock (_rxLock)
            {
                if (_rxBuffer.Count > 0)
                {
                    return true;
                }
            }

            Thread.Sleep(30);
        }

        return false;
    }

    private void OnDataReceived(object? sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            byte[] buffer;
            lock (_rxLock)
            {
                // Reading under the receive lock keeps WaitForResponse from seeing a half-appended
                // buffer. Lines are split and raised under it too, so receive events that overlap
                // on thread-pool threads keep their chunks in order.
                int n = _port!.BytesToRead;
                buffer = new byte[n];
                _port.Read(buffer, 0, n);
                _rxBuffer.AddRange(buffer);

                // 按换行符拆出固件响应行，解析 OK dash=N [ver=N] 更新设备运行状态与实际固件版本
                _lineBuffer.Append(Encoding.ASCII.GetString(buffer));
                // Encoding.ASCII turns non-ASCII bytes into '?'. Each pass takes one complete line
                // from the front: for "OK dash=1 ver=2\r\n", rest is "1 ver=2", dashPart "1" sets
                // DeviceDashOn to 1, and the text after "ver=" parses to 2.
                while (true)
                {
                    // Every line, status lines included, is raised on DataReceived while _rxLock
                    // is held, so a slow handler also delays WaitForResponse and later chunks.
                    string text = _lineBuffer.ToString();
                    int nl = text.IndexOf('\n');
                    if (nl < 0)
                    {
                        break;
                    }
                    string line = text.Substring(0, nl).TrimEnd('\r');
                    _lineBuffer.Remove(0, nl + 1);
                    const string DashPrefix = "OK dash=";
                    if (line.StartsWith(DashPrefix, StringComparison.Ordinal))
                    {
                        // 响应形如 "OK dash=1 ver=2"：分别解析 dash 与可选的固件版本
                        string rest = line.Substring(DashPrefix.Length).Trim();
                        int sp = rest.IndexOf(' ');
                        string dashPart = sp < 0 ? rest : rest.Substring(0, sp);
                        // Any dash value other than "1" records 0, and a line without a parsable
                        // ver= leaves DeviceFirmwareVersion unchanged.
                        DeviceDashOn = dashPart == "1" ? 1 : 0;
                        const string VerKey = "ver=";
                        int vIdx = rest.IndexOf(VerKey, StringComparison.Ordinal);
                        if (vIdx >= 0 && int.TryParse(rest.Substring(vIdx + VerKey.Length).Trim(), out int fw))
                        {
                            DeviceFirmwareVersion = fw;
                        }
                    }

                    // 逐行派发原始固件响应，供需逐行匹配的命令解析使用
                    DataReceived?.Invoke(this, line);
                }
            }
            // The log write happens after the lock is released, so file I/O does not hold up the
            // receive path.
            Log($"设备 [{Device.Name}] 收到 {buffer.Length} 字节");
        }
        catch (Exception ex)
        {
            Log($"设备 [{Device.Name}] 接收数据异常: {ex.Message}");
        }
    }

    private void OnErrorReceived(object? sender, SerialErrorReceivedEventArgs e)
    {
        Log($"设备 [{Device.Name}] 串口错误: {e.EventType}");
        if (_connected)
        {
            _connected = false;
            StopHeartbeat();
            ConnectionChanged?.Invoke(this, false);
        }
    }

    private void SendLine(string command)
    {
        // With no open port, the write and its events are skipped; WriteLine appends the port's
        // "\n" NewLine.
        if (_port != null && _port.IsOpen)
        {
            lock (_txLock)
            {
                _port.WriteLine(command);
            }

            DataSent?.Invoke(this, command);
            Log($"设备 [{Device.Name}] 发送命令: {command}");
        }
    }

    public void SendCommand(string command)
    {
        try
        {
            SendLine(command);
        }
        catch (Exception ex)
        {
            Log($"设备 [{Device.Name}] 发送命令异常: {ex.Message}");
        }
    }

    /// <summary>
    /// 发送 "CONFIG SHOW" 并收集固件返回的运行时配置原始文本（含末尾 OK 行）。
    /// 临时暂停心跳并挂接 DataReceived，收集窗口结束后恢复心跳并摘除事件。
    /// 设备未连接时返回空串。
    /// </summary>
    public string QueryConfig(int timeoutMs = 2000)
    {
        if (_port == null || !_port.IsOpen)
        {
            return string.Empty;
        }

        var collected = new List<string>();
        EventHandler<string> onLine = (_, line) =>
        {
            lock (collected)
            {
                collected.Add(line);
            }
        };

        // 心跳校验接收缓冲，会与响应竞争并可能误判断连；必须在发送前暂停
        StopHeartbeat();
        // The handler is subscribed before sending, so lines arriving right after the write are
        // caught.
        DataReceived += onLine;
        try
        {
            ClearRxBuffer();
            SendLine("CONFIG SHOW");

            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The loop ends once at least one line has come and none has followed for 200 ms, or
            // when timeoutMs is reached. Lines at 100 and 150 ms end it near 350 ms, while silence
            // runs the full 2000 ms and returns an empty string.
            DateTime quiet = DateTime.UtcNow.AddMilliseconds(200);
            int lastCount = -1;
            while (DateTime.UtcNow < end)
            {
                int count;
                lock (collected)
                {
                    count = collected.Count;
                }
                if (count > 0 && count == lastCount && DateTime.UtcNow >= quiet)
                {
                    break;
                }
                if (count > lastCount)
                {
                    lastCount = count;
                    quiet = DateTime.UtcNow.AddMilliseconds(200);
                }
                Thread.Sleep(30);
            }
        }
        finally
        {
            DataReceived -= onLine;
            // The heartbeat restarts with a zeroed miss count whatever the outcome, whether or not
            // it was running before the query.
            StartHeartbeat();
        }

        return string.Join("\n", collected);
    }

    public void Send(byte[] data)
    {
        try
        {
            if (_port != null && _port.IsOpen)
            {
                lock (_txLock)
                {
                    // Raw bytes use the same _txLock as lines, so the two kinds of write never
                    // interleave, and this path raises no DataSent.
                    _port.Write(data, 0, data.Length);
                }
                Log($"设备 [{Device.Name}] 发送 {data.Length} 字节");
            }
        }
        catch (Exception ex)
        {
            Log($"设备 [{Device.Name}] 发送数据异常: {ex.Message}");
        }
    }

    private void CleanupPort()
    {
        if (_port != null)
        {
            _port.DataReceived -= OnDataReceived;
            _port.ErrorReceived -= OnErrorReceived;
            try
            {
                if (_port.IsOpen)
                {
                    _port.Close();
                }
            }
            catch
            {
                // 忽略关闭异常
            }
            _port.Dispose();
            _port = null;
        }
    }

    /// <summary>
    /// Each message becomes one timestamped line in services.log under the user's application-data
    /// folder. The static _logLock serializes writes from every instance in the process, and any
    /// I/O failure is dropped.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "N-Dashboard", "logs");
            Directory.CreateDirectory(logDir);
            string logFile = Path.Combine(logDir, "services.log");
            string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
            lock (_logLock)
            {
                File.AppendAllText(logFile, entry);
            }
        }
        catch
        {
            // 日志写入失败不影响设备服务运行
        }
    }

    private static readonly object _logLock = new();
}
