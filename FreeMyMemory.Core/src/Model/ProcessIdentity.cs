namespace FreeMyMemory.Core.Model;

// One process's identity: its PID plus its own start time — a PID can be
// reused once a process exits, so PID alone can't tell two different runs apart.
public readonly record struct ProcessIdentity(int Pid, DateTime StartTimeUtc);
