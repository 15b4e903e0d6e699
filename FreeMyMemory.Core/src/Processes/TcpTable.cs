/*
 * Reads the machine's IPv4 and IPv6 TCP tables through GetExtendedTcpTable and parses each raw
 * buffer into TcpRow values. It also offers queries over any sequence of such rows. Read calls
 * ReadFamily once per address family. ReadFamily sizes a native buffer, fills it, copies it into
 * managed bytes and hands them to Parse, which appends rows to a shared list. ListeningPorts,
 * SeenOnPorts and IsConnected keep no state, so one snapshot from Read can be passed to several of
 * them.
 */
using System.Runtime.InteropServices;

namespace FreeMyMemory.Core.Processes;

// One row of the system TCP table (MIB_TCPROW_OWNER_PID / MIB_TCP6ROW_OWNER_PID),
// reduced to state, owner pid and ports.
public readonly record struct TcpRow(
    int OwnerPid,
    TcpState State,
    int LocalPort,
    bool HasRemote,
    int RemotePort = 0,
    bool RemoteIsLoopback = false);

// iphlpapi GetExtendedTcpTable(TCP_TABLE_OWNER_PID_ALL). One snapshot gives
// state and owner PID for every connection.
// All failures collapse to an empty or partial list.
public static class TcpTable
{
    internal const int AfInet = 2;
    internal const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    /// <summary>
    /// The Win32 code returned when the supplied size is too small; it is the only result that
    /// keeps ReadFamily's retry loop going.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// These sizes must match the offsets used in Parse. V4RowSize also equals the offset of the
    /// remote address inside an IPv6 row, because 16 address bytes, a scope and a port come to 24.
    /// </summary>
    internal const int V4RowSize = 24;
    internal const int V6RowSize = 56;

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int GetExtendedTcpTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);

    /// <summary>
    /// Collects the distinct nonzero local ports of Listen rows owned by any of the given pids. An
    /// empty pid collection yields an empty set.
    /// </summary>
    public static IReadOnlySet<int> ListeningPorts(IReadOnlyCollection<int> treePids, IEnumerable<TcpRow> rows)
    {
        ArgumentNullException.ThrowIfNull(treePids);
        ArgumentNullException.ThrowIfNull(rows);
        IReadOnlySet<int> pids = treePids as IReadOnlySet<int> ?? new HashSet<int>(treePids);
        return rows.Where(r => r.State == TcpState.Listen && r.LocalPort > 0 && pids.Contains(r.OwnerPid))
                   .Select(r => r.LocalPort)
                   .ToHashSet();
    }

    // True when any non-listening connection has one of the ports as its local
    // port, or as its remote port on a loopback address.
    public static bool SeenOnPorts(IReadOnlySet<int> ports, IEnumerable<TcpRow> rows)
    {
        ArgumentNullException.ThrowIfNull(ports);
        ArgumentNullException.ThrowIfNull(rows);
        // An empty port set returns false without enumerating the rows.
        if (ports.Count == 0) return false;
        // Rows in the enum's default state and listeners never count. For example, with ports
        // {8080}, a lone listener on 8080 gives false, while a client row whose loopback remote
        // port is 8080 gives true.
        return rows.Any(r => r.State is not default(TcpState) and not TcpState.Listen
                 && (ports.Contains(r.LocalPort)
                     || (r.RemoteIsLoopback && ports.Contains(r.RemotePort))));
    }

    // True when a process of the tree holds an ESTABLISHED connection on one
    // of the ports the tree itself listens on.
    public static bool IsConnected(IReadOnlyCollection<int> treePids, IEnumerable<TcpRow> rows)
    {
        ArgumentNullException.ThrowIfNull(treePids);
        ArgumentNullException.ThrowIfNull(rows);
        IReadOnlySet<int> pids = treePids as IReadOnlySet<int> ?? new HashSet<int>(treePids);
        // The rows are materialized once because they are walked twice below; a lazy sequence
        // would otherwise be enumerated twice.
        IReadOnlyList<TcpRow> snapshot = rows as IReadOnlyList<TcpRow> ?? rows.ToList();

        HashSet<int> listeners = [];
        foreach (TcpRow r in snapshot)
            if (r.State == TcpState.Listen && r.LocalPort > 0 && pids.Contains(r.OwnerPid))
                listeners.Add(r.LocalPort);
        if (listeners.Count == 0) return false;

        // Only accepted connections count: with the tree listening on 5000, an Established tree
        // row on local port 5000 with a remote gives true, but an outgoing tree connection from
        // port 52000 does not.
        foreach (TcpRow r in snapshot)
            if (r.State == TcpState.Established && r.HasRemote && pids.Contains(r.OwnerPid)
                && listeners.Contains(r.LocalPort))
                return true;
        return false;
    }

    /// <summary>
    /// IPv4 rows come first, then IPv6. A failure in one family is swallowed and does not stop the
    /// other, so the list may be empty.
    /// </summary>
    public static IReadOnlyList<TcpRow> Read()
    {
        List<TcpRow> rows = new(256);
        try { ReadFamily(AfInet, rows); }
        catch (Exception) { }
        try { ReadFamily(AfInet6, rows); }
        catch (Exception) { }
        return rows;
    }

    private static void ReadFamily(int family, List<TcpRow> rows)
    {
        int size = 0;
        // The first call passes no buffer to learn the required size. Any result other than
        // ErrorInsufficientBuffer skips the loop and adds no rows.
        int rc = GetExtendedTcpTable(0, ref size, false, family, TcpTableOwnerPidAll, 0);
        // The table can grow between sizing and filling; re-ask with headroom
        // a bounded number of times.
        for (int attempt = 0; attempt < 5 && rc == ErrorInsufficientBuffer; attempt++)
        {
            // Because size is passed by ref, each attempt adds 4096 bytes to the size the API last
            // reported.
            size += 4096;
            nint buf = Marshal.AllocHGlobal(size);
            try
            {
                rc = GetExtendedTcpTable(buf, ref size, false, family, TcpTableOwnerPidAll, 0);
                if (rc == 0)
                {
                    // The bytes are copied so that Parse works on managed memory while the finally
                    // block frees the native buffer.
                    byte[] data = new byte[size];
                    Marshal.Copy(buf, data, 0, size);
                    Parse(data, family, rows);
                    return;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }

    // Layouts (little-endian Windows):
    //   v4 row: state:u32 localAddr:u32 localPort:u32 remoteAddr:u32 remotePort:u32 pid:u32 (24)
    //   v6 row: localAddr[16] localScope u32 localPort u32 remoteAddr[16] remoteScope u32 remotePort u32 state u32 pid u32 (56)
    // Ports are network byte order in the low 16 bits of a u32.
    internal static void Parse(ReadOnlySpan<byte> data, int family, List<TcpRow> rows)
    {
        if (data.Length < 4) return;
        int count = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data);
        int rowSize = family == AfInet ? V4RowSize : V6RowSize;
        for (int i = 0; i < count; i++)
        {
            // A negative offset catches overflow from a huge count. Rows that would run past the
            // buffer end the loop. With count 3, IPv4 rows and 60 bytes, rows start at 4 and 28,
            // and the third would end at 76, so only two rows are kept.
            int offset = 4 + i * rowSize;
            if (offset < 0 || offset + rowSize > data.Length) break;
            ReadOnlySpan<byte> row = data.Slice(offset, rowSize);
            if (family == AfInet)
            {
                int state = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row);
                int localPort = Port(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(row[8..]));
                // Read little-endian, the address's first octet lands in the low byte.
                uint remote = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row[12..]);
                int remotePort = Port(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(row[16..]));
                int pid = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row[20..]);
                // Loopback is 127/8, tested on the first octet (the low byte
                // of the network-order address).
                rows.Add(new TcpRow(pid, State(state), localPort,
                    HasRemote: remote != 0 || remotePort != 0,
                    RemotePort: remotePort,
                    RemoteIsLoopback: (remote & 0xFF) == 127));
            }
            else
            {
                int localPort = Port(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(row[20..]));
                bool hasRemote = row[V4RowSize..(V4RowSize + 16)].IndexOfAnyExcept((byte)0) >= 0;
                int remotePort = Port(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(row[44..]));
                int state = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row[48..]);
                int pid = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row[52..]);
                rows.Add(new TcpRow(pid, State(state), localPort,
                    HasRemote: hasRemote || remotePort != 0,
                    RemotePort: remotePort,
                    RemoteIsLoopback: IsLoopback6(row[V4RowSize..(V4RowSize + 16)])));
            }
        }
    }

    /// <summary>
    /// Swaps the low two bytes and ignores the upper half. Port 80 is stored as bytes 00 50, which
    /// read as 0x5000 and come back as 80.
    /// </summary>
    private static int Port(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);

    /// <summary>
    /// Raw values 2 through 11 are cast directly; anything else, such as 1 or 12, becomes Other.
    /// </summary>
    private static TcpState State(int raw)
        => raw is >= 2 and <= 11 ? (TcpState)raw : TcpState.Other;

    // ::1, or an IPv4-mapped 127/8 address.
    private static bool IsLoopback6(ReadOnlySpan<byte> address)
    {
        // Both loopback forms need the first ten bytes to be zero.
        if (address[..10].IndexOfAnyExcept((byte)0) >= 0) return false;
        if (address[10] == 0 && address[11] == 0)
            return address[12..15].IndexOfAnyExcept((byte)0) < 0 && address[15] == 1; // ::1
        return address[10] == 255 && address[11] == 255 && address[12] == 127; // ::ffff:127.x.x.x
    }
}
