namespace pc2.Services;

/// <summary>
/// Constants of the host-device protocol.
/// </summary>
public static class DeviceProtocolConfig
{
    /// <summary>固件最低要求版本，低于此版本连接后提示升级。</summary>
    public const int RequiredFirmwareVersion = 2;

    /// <summary>
    /// 数据不可用哨兵：量值显示为 "--" 时写入 AP/BP，嵌入式端渲染为 N/A。
    /// </summary>
    public const int DataNotAvailable = -1;
}
