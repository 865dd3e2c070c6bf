/*
 * Turns a metric key and one MetricsSample into a gauge percentage and display text. Resolve picks
 * the raw value by key, and a NaN from any step becomes (0, "--"). Keys ending in "T" are treated
 * as temperatures and converted through SystemMetrics.
 */
using System;
using System.Collections.Generic;

namespace pc2.Services;

/// <summary>
/// 通用量值求值器：把量值 key 解析成 (0-100 百分比, 显示文本)。
/// 百分数类量值（CPU/RAM）直接取值；温度类经 °C→% 换算后显示以"°C"结尾。
/// </summary>
public static class GaugeEval
{
    /// <summary>
    /// 求值一个量值 key。返回 (0-100 百分比, 显示文本)；key 无效或无数据时返回 (0, "--")，
    /// 上层据此写入 DataNotAvailable 哨兵。
    /// </summary>
    public static (double percent, string text) Evaluate(string key, MetricsSample sample)
    {
        double raw = Resolve(key, sample);
        if (double.IsNaN(raw))
        {
            return (0, "--");
        }

        if (!IsTemperature(key))
        {
            // Only the gauge value is clamped; the text shows the raw value rounded, so 37.6 gives
            // (37.6, "38%") and 120 gives (100, "120%").
            return (Math.Clamp(raw, 0, 100), $"{raw:0}%");
        }

        double pct = SystemMetrics.TemperatureToGaugePercent(raw);
        return (pct, $"{raw:0}°C");
    }

    /// <summary>将百分比钳制并四舍五入为 0-100 整数。</summary>
    public static int ToPercent(double value)
    {
        // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        return double.IsNaN(value) ? 0 : (int)Math.Round(Math.Clamp(value, 0, 100));
    }

    private static bool IsTemperature(string key)
    {
        return key.Length > 0 && key.EndsWith("T", StringComparison.Ordinal);
    }

    private static double Resolve(string key, MetricsSample sample)
    {
        switch (key)
        {
            case "CPU":
                return sample.CpuPercent;
            case "RAM":
                return sample.MemoryPercent;
        }

        // The index sits between the "GPU" prefix and one trailing letter: "GPU1T" reads
        // GpuTempC[1], while "GPU12L" parses 12 and, not ending in T, reads GpuLoad[12].
        if (key.StartsWith("GPU", StringComparison.Ordinal) && key.Length >= 5
            && int.TryParse(key.Substring(3, key.Length - 4), out int index))
        {
            if (IsTemperature(key))
            {
                return At(sample.GpuTempC, index);
            }

            return At(sample.GpuLoad, index);
        }

        return double.NaN;
    }

    private static double At(IReadOnlyList<double> values, int index)
    {
        return (index >= 0 && index < values.Count) ? values[index] : double.NaN;
    }
}
