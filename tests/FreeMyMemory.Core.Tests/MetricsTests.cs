/*
 * Tests of the metrics sampler on a handed-in source: it keeps publishing past a throwing handler,
 * extends the seeded histories, and publishes nothing while paused.
 */
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Tests;

public class MetricsTests
{
    private static SystemMetrics Sys(double cpu) => new(100, 25, 75, 0, 0, 0, 0, cpu, [], 0, TimeSpan.Zero,
        [new DiskSample("0 C:", 3, 0, 0)], [new NetSample("Wi-Fi", 1, 2)], null!);

    [Fact]
    public void Sampler_publishes_past_a_throwing_handler_extends_its_seed_and_pauses()
    {
        using var sampler = new MetricsSampler(TimeSpan.FromMilliseconds(10),
            now => new MetricsSnapshot(now, Sys(50), [], []), [Sys(1), Sys(2)], _ => null);
        using var got = new SemaphoreSlim(0);
        sampler.SnapshotReady += _ => throw new InvalidOperationException();
        sampler.SnapshotReady += _ => got.Release();

        sampler.Start();
        Assert.True(got.Wait(1000) && got.Wait(1000));
        sampler.Paused = true;
        Thread.Sleep(50);
        while (got.Wait(0)) { }

        Assert.False(got.Wait(150));
        Assert.NotNull(sampler.Latest);
        Assert.Equal([1d, 2d, 50d, 50d], sampler.CpuHistory.Values.Take(4));
        Assert.Equal(25d, sampler.MemoryHistory.Values[^1]);
        Assert.Equal(3d, sampler.DiskHistory["0 C:"].Values[^1]);
        Assert.Equal(3d, sampler.NetHistory["Wi-Fi"].Values[^1]);
        Assert.Null(sampler.GpuHistory);
        sampler.Dispose();
    }
}
