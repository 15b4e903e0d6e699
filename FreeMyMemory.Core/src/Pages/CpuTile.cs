namespace FreeMyMemory.Core.Pages;

/// <summary>Tile for the dashboard: one processor reading.</summary>
public sealed record CpuTile(
    double Percent,
    IReadOnlyList<double> Cores,
    double Ghz,
    TimeSpan Uptime);
