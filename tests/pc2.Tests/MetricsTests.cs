/*
 * Checks SystemMetrics against the live machine and GaugeEval against a fixed MetricsSample. Gauge
 * keys resolve to a clamped percent plus display text, and keys that cannot be resolved give (0,
 * "--").
 */
using pc2.Services;
using Xunit;

namespace pc2.Tests;

public class SystemMetricsTests
{
    [Fact]
    public void CollectReadsCpuAndMemoryAndNoGpu()
    {
        // Collect is called only after EnsureOpened succeeds, and LastError becomes the assertion
        // message if it fails; the assertions that follow expect a machine with no GPUs.
        Assert.True(SystemMetrics.EnsureOpened(), SystemMetrics.LastError);
        MetricsSample sample = SystemMetrics.Collect();

        Assert.InRange(sample.CpuPercent, 0, 100);
        Assert.InRange(sample.MemoryPercent, 0, 100);
        Assert.Empty(sample.GpuLoad);
        Assert.True(double.IsNaN(sample.GpuMaxLoad));
        Assert.Empty(SystemMetrics.Gpus);
        Assert.NotEmpty(SystemMetrics.CpuModel);
    }

    [Theory]
    [InlineData(60, 50)]
    [InlineData(10, 0)]
    [InlineData(120, 100)]
    public void TemperatureMapsTwentyToHundredDegreesOntoTheGauge(double celsius, double percent)
    {
        // Twenty degrees maps to 0 and a hundred to 100, so 60 gives (60-20)/80 = 50; 10 and 120
        // clamp to the ends.
        Assert.Equal(percent, SystemMetrics.TemperatureToGaugePercent(celsius), 6);
    }
}

public class GaugeEvalTests
{
    private static readonly MetricsSample Sample = new()
    {
        CpuPercent = 104.6,
        MemoryPercent = 42.4,
        GpuLoad = [10, 77],
        GpuTempC = [60, 90],
        GpuMaxLoad = 77,
    };

    [Theory]
    [InlineData("CPU", 100, "105%")]
    [InlineData("RAM", 42.4, "42%")]
    [InlineData("GPU1L", 77, "77%")]
    [InlineData("GPU0T", 50, "60°C")]
    [InlineData("GPU2L", 0, "--")]
    [InlineData("CPUT", 0, "--")]
    [InlineData("DISK", 0, "--")]
    public void EvaluateResolvesKeys(string key, double percent, string text)
    {
        // CPU 104.6 shows as 105% while its gauge percent clamps to 100. GPU0T turns 60°C into 50
        // on the gauge, and GPU2L points past the sample's two GPUs.
        var (p, t) = GaugeEval.Evaluate(key, Sample);
        Assert.Equal(percent, p, 6);
        Assert.Equal(text, t);
    }

    [Fact]
    public void MissingGpuGivesPlaceholder()
    {
        Assert.Equal((0, "--"), GaugeEval.Evaluate("GPU0L", new MetricsSample()));
    }

    [Theory]
    [InlineData(99.5, 100)]
    [InlineData(12.4, 12)]
    [InlineData(-3, 0)]
    [InlineData(250, 100)]
    [InlineData(double.NaN, 0)]
    public void ToPercentClampsAndRounds(double value, int expected)
    {
        Assert.Equal(expected, GaugeEval.ToPercent(value));
    }
}
