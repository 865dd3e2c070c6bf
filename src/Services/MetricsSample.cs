/*
 * Holds one snapshot of sampled metrics, in which NaN defaults and empty lists mark a value as
 * unavailable, along with small types that describe metric kinds and GPU sensors.
 */
using System;
using System.Collections.Generic;

namespace pc2.Services;

public enum MetricKind { Percent, Temperature }

/// <summary>单个 GPU 传感器的元数据（型号与可用量值类型）。</summary>
public sealed record GpuSensorInfo(string Model, bool HasLoad, bool HasTemperature);

/// <summary>
/// 一次指标采样的快照。任意字段为 NaN/空集合即表示该指标暂不可用，
/// 由上层渲染为哨兵值（上位机 DataNotAvailable），嵌入式端再渲染为 N/A。
/// </summary>
public sealed class MetricsSample
{
    public double CpuPercent { get; init; } = double.NaN;

    public double MemoryPercent { get; init; } = double.NaN;

    /// <summary>
    /// GpuLoad and GpuTempC are indexed by GPU position, and an index past the end resolves to NaN
    /// in GaugeEval.
    /// </summary>
    public IReadOnlyList<double> GpuLoad { get; init; } = Array.Empty<double>();

    public IReadOnlyList<double> GpuTempC { get; init; } = Array.Empty<double>();

    /// <summary>所有 GPU 负载中的最大值，无可用数据时为 NaN。</summary>
    public double GpuMaxLoad { get; init; } = double.NaN;
}
