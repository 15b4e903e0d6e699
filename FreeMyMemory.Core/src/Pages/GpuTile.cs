/*
 * The graphics tile's derived flag: whether the card reported a temperature worth showing.
 */
namespace FreeMyMemory.Core.Pages;

public sealed partial record GpuTile
{
    /// <summary>True when a temperature was read; the builder has already turned non-finite readings into null.</summary>
    public bool ShowTemperature => TempC is not null;
}
