/*
 * Immutable record with one disk's activity percentage and its read and write rates.
 */
namespace FreeMyMemory.Core.Model;

public sealed record DiskSample(string Name, double ActivePercent, double ReadBps, double WriteBps);
