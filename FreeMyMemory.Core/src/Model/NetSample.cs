/*
 * Immutable record with one named network adapter's send and receive rates.
 */
namespace FreeMyMemory.Core.Model;

public sealed record NetSample(string Name, double SendBps, double RecvBps);
