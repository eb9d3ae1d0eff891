/*
 * Declares the Windows IP Helper routing calls in iphlpapi.dll and hand-laid-out structs that must
 * match the native row layouts byte for byte, because rows are passed by reference or read from
 * native memory. A row is prepared with InitializeIpForwardEntry, filled in, then passed to
 * CreateIpForwardEntry2 or DeleteIpForwardEntry2. GetIpForwardTable2 hands back a system-allocated
 * table that must be released with FreeMibTable. The uint results are Win32 error codes, where
 * zero means success.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeMethods
{
    /// <summary>
    /// Fills the row with the platform's defaults, so callers need to set only the fields they care
    /// about before creating a route.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern void InitializeIpForwardEntry(ref MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    internal static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    internal static extern uint DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    /// <summary>
    /// Follows the classic two-call pattern: when the buffer is too small, the needed byte count
    /// comes back through size.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint GetIpForwardTable(IntPtr table, ref uint size, bool order);

    /// <summary>
    /// A family of 0 (AF_UNSPEC) returns IPv4 and IPv6 routes together. The returned pointer
    /// belongs to the system until FreeMibTable is called.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

    [DllImport("iphlpapi.dll")]
    internal static extern void FreeMibTable(IntPtr memory);
}

/// <summary>
/// Overlays the IPv4 and IPv6 socket addresses. The IPv4 address shares offset 4 with the IPv6 flow
/// info, and the 16 IPv6 address bytes span offsets 8–23 as two ulongs.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct SOCKADDR_INET
{
    [FieldOffset(0)] public ushort Family;
    [FieldOffset(2)] public ushort Port;
    [FieldOffset(4)] public uint Addr4OrFlowInfo;
    [FieldOffset(8)] public ulong Addr6Hi;
    [FieldOffset(16)] public ulong Addr6Lo;
    [FieldOffset(24)] public uint ScopeId;
}

[StructLayout(LayoutKind.Explicit, Size = 104)]
internal struct MIB_IPFORWARD_ROW2
{
    [FieldOffset(0)] public ulong InterfaceLuid;
    [FieldOffset(8)] public uint InterfaceIndex;
    /// <summary>
    /// The prefix address and its length byte at offset 40 form the native prefix block. NextHop
    /// starts at 44, so the row stays four-byte aligned.
    /// </summary>
    [FieldOffset(12)] public SOCKADDR_INET DestPrefix;
    [FieldOffset(40)] public byte DestPrefixLength;
    [FieldOffset(44)] public SOCKADDR_INET NextHop;
    [FieldOffset(72)] public byte SitePrefixLength;
    [FieldOffset(76)] public uint ValidLifetime;
    [FieldOffset(80)] public uint PreferredLifetime;
    [FieldOffset(84)] public uint Metric;
    [FieldOffset(88)] public uint Protocol;
    [FieldOffset(92)] public byte Loopback;
    [FieldOffset(93)] public byte AutonomousAddress;
    [FieldOffset(94)] public byte Publish;
    [FieldOffset(95)] public byte Immortal;
    [FieldOffset(96)] public uint Age;
    [FieldOffset(100)] public uint Origin;
}

/// <summary>
/// Older IPv4-only row made of fourteen 32-bit fields, for 56 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
internal struct MIB_IPFORWARDROW
{
    [FieldOffset(0)] public uint dwForwardDest;
    [FieldOffset(4)] public uint dwForwardMask;
    [FieldOffset(8)] public uint dwForwardPolicy;
    [FieldOffset(12)] public uint dwForwardNextHop;
    [FieldOffset(16)] public uint dwForwardIfIndex;
    [FieldOffset(20)] public uint dwForwardType;
    [FieldOffset(24)] public uint dwForwardProto;
    [FieldOffset(28)] public uint dwForwardAge;
    [FieldOffset(32)] public uint dwForwardNextHopAS;
    [FieldOffset(36)] public uint dwForwardMetric1;
    [FieldOffset(40)] public uint dwForwardMetric2;
    [FieldOffset(44)] public uint dwForwardMetric3;
    [FieldOffset(48)] public uint dwForwardMetric4;
    [FieldOffset(52)] public uint dwForwardMetric5;
}
