/*
 * Runs as a Windows service that takes route and IPv6-firewall commands from local clients over a
 * named pipe and applies them to the system routing table and firewall. A background thread serves
 * one pipe connection at a time; each request is a short line-based exchange that HandleClient
 * dispatches to ApplyRoutes, RemoveRoutes, ProtectIpv6 or UnprotectIpv6. Routes are created
 * through the IP Helper API on the interface and next hop of the current lowest-metric default
 * route, and each created route is recorded in a CSV file under the common application-data folder
 * so a later request can delete exactly those routes. The IPv6 protection is a single named
 * Windows Firewall rule that is created or updated in place, and it is removed again when the
 * service stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal sealed class RouteService : ServiceBase
{
    /// <summary>
    /// Service name registered with the service control manager; it must match the name used at
    /// install time.
    /// </summary>
    internal const string ServiceNameValue = "SelvoRiaRouteService";
    /// <summary>
    /// Pipe name shared with clients; OnStop also connects to it to wake the server thread.
    /// </summary>
    internal const string PipeName = "SelvoRia.RouteService.v1";
    /// <summary>
    /// Upper bound on the route count an APPLY request may announce, checked before any prefix line
    /// is read.
    /// </summary>
    private const int MaxRoutes = 200000;
    /// <summary>
    /// Firewall rules are looked up and removed by this display name, so it must stay unique and
    /// unchanged between start and stop.
    /// </summary>
    private const string Ipv6FirewallRuleName = "SelvoRia - Block non-VPN IPv6";
    /// <summary>
    /// Volatile because it is written by the service control thread in OnStart and OnStop and read
    /// by the pipe thread in RunServer.
    /// </summary>
    private volatile bool _stopping;
    private Thread _worker;

    public RouteService()
    {
        ServiceName = ServiceNameValue;
        CanStop = true;
        AutoLog = true;
    }

    /// <summary>
    /// Runs the pipe server on its own thread so OnStart returns at once; the background flag keeps
    /// the thread from holding the process open.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        _stopping = false;
        _worker = new Thread(RunServer)
        {
            IsBackground = true,
            Name = "SelvoRia route pipe"
        };
        _worker.Start();
    }

    /// <summary>
    /// Stops the pipe loop, waits briefly for it, then removes the IPv6 firewall rule. Bypass
    /// routes recorded in routes.csv are not touched here.
    /// </summary>
    protected override void OnStop()
    {
        // Set before the wake-up connection so RunServer sees it as soon as WaitForConnection
        // returns and leaves without handling the dummy client.
        _stopping = true;
        try
        {
            // WaitForConnection blocks without a timeout, so a throwaway client connection is the
            // only thing that unblocks the server thread; failures are ignored because the thread
            // may already be gone.
            using (NamedPipeClientStream stop = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                stop.Connect(1000);
            }
        }
        catch
        {
        }

        if (_worker != null)
        {
            // Bounded wait: if a request is still being processed after three seconds, stop
            // continues and the background thread is ended with the process.
            _worker.Join(TimeSpan.FromSeconds(3));
        }

        try
        {
            UnprotectIpv6();
        }
        catch (Exception ex)
        {
            Log("IPv6 protection cleanup failed: " + ex);
        }
    }

    /// <summary>
    /// Accept loop: one pipe instance is created, serves one client and is disposed, then a new one
    /// is created for the next client.
    /// </summary>
    private void RunServer()
    {
        while (!_stopping)
        {
            try
            {
                using (NamedPipeServerStream pipe = CreatePipe())
                {
                    pipe.WaitForConnection();
                    if (_stopping)
                    {
                        break;
                    }
                    HandleClient(pipe);
                }
            }
            catch (Exception ex)
            {
                // Any failure in creating, waiting or handling is logged and the loop retries
                // after a short pause so a persistent error does not spin the CPU.
                Log("Pipe server error: " + ex);
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Builds the pipe with an explicit ACL: network logons are denied read/write, LocalSystem and
    /// Administrators get full control, and authenticated local users may read and write.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        PipeSecurity security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.ReadWrite, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // A maximum of one instance means only one client can be connected at a time; a second
        // client waits until the loop recreates the pipe.
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.None,
            65536,
            65536,
            security);
    }

    /// <summary>
    /// Reads one request and always answers with exactly two lines: "OK" or "ERROR", then a
    /// single-line message. Both reader and writer leave the stream open so RunServer disposes the
    /// pipe itself.
    /// </summary>
    private static void HandleClient(Stream stream)
    {
        using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
        {
            try
            {
                // The first line must be the exact protocol tag; a null from a closed connection
                // also fails this check.
                string magic = reader.ReadLine();
                if (!string.Equals(magic, "SELVORIA-ROUTES/1", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Unsupported route-service protocol.");
                }

                string command = reader.ReadLine();
                string response;
                if (string.Equals(command, "APPLY", StringComparison.Ordinal))
                {
                    int count;
                    // NumberStyles.None rejects signs, spaces and separators, so the count must be
                    // plain digits in the range 1 to MaxRoutes.
                    if (!int.TryParse(reader.ReadLine(), NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1 || count > MaxRoutes)
                    {
                        throw new InvalidDataException("Invalid route count.");
                    }

                    // Every prefix is validated before ApplyRoutes runs, so a single bad or
                    // missing line rejects the whole request and no routes are changed.
                    List<string> routes = new List<string>(count);
                    for (int i = 0; i < count; i++)
                    {
                        routes.Add(ValidatePrefix(reader.ReadLine()));
                    }

                    response = ApplyRoutes(routes);
                }
                else if (string.Equals(command, "REMOVE", StringComparison.Ordinal))
                {
                    response = RemoveRoutes();
                }
                else if (string.Equals(command, "PROTECT_IPV6", StringComparison.Ordinal))
                {
                    // The endpoint line is either the literal NONE, which leaves address null and
                    // blocks all IPv6, or a single IPv6 address to keep reachable; an IPv4 address
                    // is rejected.
                    string endpoint = reader.ReadLine();
                    IPAddress address = null;
                    if (!string.Equals(endpoint, "NONE", StringComparison.Ordinal))
                    {
                        if (!IPAddress.TryParse(endpoint, out address) || address.AddressFamily != AddressFamily.InterNetworkV6)
                        {
                            throw new InvalidDataException("Invalid IPv6 VPN endpoint.");
                        }
                    }
                    response = ProtectIpv6(address);
                }
                else if (string.Equals(command, "UNPROTECT_IPV6", StringComparison.Ordinal))
                {
                    response = UnprotectIpv6();
                }
                else
                {
                    throw new InvalidDataException("Unknown route-service command.");
                }

                writer.WriteLine("OK");
                // OneLine keeps the response to one line so the client can read the reply as
                // exactly two lines.
                writer.WriteLine(OneLine(response));
            }
            catch (Exception ex)
            {
                Log("Request failed: " + ex);
                writer.WriteLine("ERROR");
                // The exception message is passed back to the client after the full exception is
                // written to the log.
                writer.WriteLine(OneLine(ex.Message));
            }
        }
    }

    /// <summary>
    /// Accepts "address/length" and returns it in canonical form, for example "2001:0DB8::/32"
    /// becomes "2001:db8::/32". Host bits past the prefix length are kept as given.
    /// </summary>
    private static string ValidatePrefix(string value)
    {
        // Null from an early end of stream, blank lines and lines over 80 characters are refused
        // before any parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80)
        {
            throw new InvalidDataException("Invalid route prefix.");
        }
        string[] parts = value.Split('/');
        IPAddress address;
        int length;
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out address) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out length))
        {
            throw new InvalidDataException("Invalid route prefix: " + value);
        }
        // The allowed length depends on the parsed family: 0 to 32 for IPv4, 0 to 128 otherwise.
        int maxLength = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (length < 0 || length > maxLength)
        {
            throw new InvalidDataException("Invalid route prefix: " + value);
        }
        return address + "/" + length.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Dest holds the IPv4 bytes in network order inside a uint, as produced by AddrToUInt32, so
    /// BitConverter.GetBytes restores the same address.
    /// </summary>
    private struct Route4Entry { public uint Dest; public int Len; }
    private struct Route6Entry { public IPAddress Addr; public int Len; }

    /// <summary>
    /// Replaces the previous route set: tracked routes from the last APPLY are deleted first, then
    /// each prefix is added on the default-route interface for its family, and only the routes
    /// actually created are written back to routes.csv.
    /// </summary>
    private static string ApplyRoutes(IList<string> routes)
    {
        string stateDir = StateDirectory();
        Directory.CreateDirectory(stateDir);
        string statePath = Path.Combine(stateDir, "routes.csv");
        // Deleting earlier routes before adding new ones keeps routes.csv describing only the
        // current set.
        RemoveTrackedRoutes(statePath);

        List<Route4Entry> routes4 = new List<Route4Entry>();
        List<Route6Entry> routes6 = new List<Route6Entry>();
        foreach (string prefix in routes)
        {
            // Prefixes arrive already canonicalised by ValidatePrefix, so these parses do not
            // fail.
            int slash = prefix.IndexOf('/');
            string addrStr = slash >= 0 ? prefix.Substring(0, slash) : prefix;
            int len = slash >= 0 ? int.Parse(prefix.Substring(slash + 1)) : 0;
            IPAddress addr = IPAddress.Parse(addrStr);
            if (addr.AddressFamily == AddressFamily.InterNetwork)
                routes4.Add(new Route4Entry { Dest = AddrToUInt32(addr), Len = len });
            else
                routes6.Add(new Route6Entry { Addr = addr, Len = len });
        }

        List<string> created = new List<string>();
        int skipped4 = 0, skipped6 = 0;
        if (routes4.Count > 0)
        {
            // With no IPv4 default route every IPv4 prefix is counted as skipped and none are
            // created.
            Gateway4? gw = FindDefaultGateway4();
            if (!gw.HasValue)
            {
                skipped4 = routes4.Count;
            }
            else
            {
                // The next hop is built once per request; every IPv4 route goes through the same
                // gateway and interface.
                SOCKADDR_INET nextHop = SockAddrInet4(new IPAddress(BitConverter.GetBytes(gw.Value.NextHop)));
                string nextHopStr = new IPAddress(BitConverter.GetBytes(gw.Value.NextHop)).ToString();
                foreach (Route4Entry rt in routes4)
                {
                    MIB_IPFORWARD_ROW2 row = new MIB_IPFORWARD_ROW2();
                    NativeMethods.InitializeIpForwardEntry(ref row);
                    row.InterfaceIndex = gw.Value.IfIndex;
                    row.DestPrefix = SockAddrInet4(new IPAddress(BitConverter.GetBytes(rt.Dest)));
                    row.DestPrefixLength = (byte)rt.Len;
                    row.NextHop = nextHop;
                    row.Metric = 1;
                    // Protocol 3 marks the entries as statically added by network management, and
                    // metric 1 keeps the added value as low as possible.
                    row.Protocol = 3;
                    uint err = NativeMethods.CreateIpForwardEntry2(ref row);
                    // Only successful creations are recorded; an entry that is not created is not
                    // tracked, so RemoveTrackedRoutes will never delete it.
                    if (err == 0)
                    {
                        IPAddress dest = new IPAddress(BitConverter.GetBytes(rt.Dest));
                        created.Add(string.Format("4,{0}/{1},{2},{3}", dest, rt.Len, gw.Value.IfIndex, nextHopStr));
                    }
                }
            }
        }
        if (routes6.Count > 0)
        {
            Gateway6? gw = FindDefaultGateway6();
            if (!gw.HasValue)
            {
                skipped6 = routes6.Count;
            }
            else
            {
                foreach (Route6Entry rt in routes6)
                {
                    MIB_IPFORWARD_ROW2 row = new MIB_IPFORWARD_ROW2();
                    NativeMethods.InitializeIpForwardEntry(ref row);
                    row.InterfaceIndex = gw.Value.IfIndex;
                    row.DestPrefix = SockAddrInet6(rt.Addr);
                    row.DestPrefixLength = (byte)rt.Len;
                    // For IPv6 the gateway's SOCKADDR_INET next hop is reused as is, and
                    // SockAddrToString turns it into text for the state file.
                    row.NextHop = gw.Value.NextHop;
                    row.Metric = 1;
                    row.Protocol = 3;
                    uint err = NativeMethods.CreateIpForwardEntry2(ref row);
                    if (err == 0)
                    {
                        string nhStr = SockAddrToString(gw.Value.NextHop);
                        created.Add(string.Format("6,{0}/{1},{2},{3}", rt.Addr, rt.Len, gw.Value.IfIndex, nhStr));
                    }
                }
            }
        }
        // The state file is overwritten with this request's routes; an empty list still writes an
        // empty file.
        File.WriteAllLines(statePath, created.ToArray(), new UTF8Encoding(false));
        // Everything neither created nor skipped is reported as existing: with 10 prefixes, 7
        // created and none skipped, 3 are reported as already existing, whatever error code the
        // failed creations returned.
        int existed = routes.Count - created.Count - skipped4 - skipped6;
        return string.Format(
            "Applied {0} bypass routes ({1} already existed; {2} skipped, no gateway).",
            created.Count, existed, skipped4 + skipped6);
    }

    private static string RemoveRoutes()
    {
        string stateDir = StateDirectory();
        string statePath = Path.Combine(stateDir, "routes.csv");
        int removed = RemoveTrackedRoutes(statePath);
        return string.Format("Removed {0} bypass routes.", removed);
    }

    /// <summary>
    /// Deletes the routes listed in a state file and returns how many were removed. Lines that do
    /// not parse are dropped, lines whose deletion fails are kept for a later retry, and the file
    /// is deleted once nothing is left.
    /// </summary>
    private static int RemoveTrackedRoutes(string statePath)
    {
        if (!File.Exists(statePath))
        {
            return 0;
        }

        int removed = 0;
        List<string> failed = new List<string>();
        foreach (string line in File.ReadAllLines(statePath, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            string[] parts = line.Split(',');
            // Malformed lines are skipped without going into the failed list, so they disappear
            // when the file is rewritten.
            if (parts.Length < 4)
            {
                continue;
            }

            string[] prefix = parts[1].Split('/');
            IPAddress destAddr;
            IPAddress nextHopAddr;
            int len;
            uint ifIndex;
            if (prefix.Length != 2 ||
                !IPAddress.TryParse(prefix[0], out destAddr) ||
                !int.TryParse(prefix[1], out len) ||
                !uint.TryParse(parts[2], out ifIndex) ||
                !IPAddress.TryParse(parts[3], out nextHopAddr))
            {
                continue;
            }

            bool deleted = false;
            // The deletion row must match the created one on interface, prefix and next hop; a
            // family tag other than 4 or 6 leaves deleted false and the line is kept.
            if (parts[0] == "4")
            {
                MIB_IPFORWARD_ROW2 row = new MIB_IPFORWARD_ROW2();
                NativeMethods.InitializeIpForwardEntry(ref row);
                row.InterfaceIndex = ifIndex;
                row.DestPrefix = SockAddrInet4(destAddr);
                row.DestPrefixLength = (byte)len;
                row.NextHop = SockAddrInet4(nextHopAddr);
                deleted = NativeMethods.DeleteIpForwardEntry2(ref row) == 0;
            }
            else if (parts[0] == "6")
            {
                MIB_IPFORWARD_ROW2 row = new MIB_IPFORWARD_ROW2();
                NativeMethods.InitializeIpForwardEntry(ref row);
                row.InterfaceIndex = ifIndex;
                row.DestPrefix = SockAddrInet6(destAddr);
                row.DestPrefixLength = (byte)len;
                row.NextHop = SockAddrInet6(nextHopAddr);
                deleted = NativeMethods.DeleteIpForwardEntry2(ref row) == 0;
            }
            if (deleted)
            {
                removed++;
            }
            else
            {
                failed.Add(line);
            }
        }
        // Errors while rewriting or deleting the state file are ignored so that the removed count
        // is still returned.
        try
        {
            if (failed.Count == 0)
            {
                File.Delete(statePath);
            }
            else
            {
                File.WriteAllLines(statePath, failed.ToArray(), new UTF8Encoding(false));
            }
        }
        catch
        {
        }
        return removed;
    }

    /// <summary>
    /// Creates or updates one outbound firewall rule blocking IPv6 destinations. With no endpoint
    /// it blocks "::/1,8000::/1", which together cover all of IPv6; with an endpoint it blocks the
    /// 128 prefixes that cover every address except that endpoint.
    /// </summary>
    private static string ProtectIpv6(IPAddress endpoint)
    {
        string blockedAddresses = endpoint == null
            ? "::/1,8000::/1"
            : string.Join(",", ComplementOfIpv6Host(endpoint));

        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
        dynamic rule = null;
        try
        {
            // Rules.Item throws when no rule with this name exists; that is turned into a null
            // rule so a new one is created below.
            rule = policy.Rules.Item(Ipv6FirewallRuleName);
        }
        catch
        {
        }

        if (rule == null)
        {
            rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            rule.Name = Ipv6FirewallRuleName;
            rule.Description = "Blocks outbound IPv6 except the active SelvoRia transport endpoint.";
            // Windows Firewall API values: direction 2 is outbound, action 0 is block, protocol
            // 256 is any protocol, and profile mask 0x7fffffff applies the rule to all profiles.
            rule.Direction = 2;
            rule.Action = 0;
            rule.Protocol = 256;
            rule.Profiles = 0x7fffffff;
            rule.InterfaceTypes = "All";
            rule.Enabled = true;
            rule.RemoteAddresses = blockedAddresses;
            policy.Rules.Add(rule);
        }
        else
        {
            // Updating the existing rule in place keeps a single rule no matter how many times
            // PROTECT_IPV6 is sent.
            rule.RemoteAddresses = blockedAddresses;
            rule.Enabled = true;
        }

        // Also deletes any routes recorded in ipv6-protection.csv; the count is not reported here.
        RemoveTrackedRoutes(Path.Combine(StateDirectory(), "ipv6-protection.csv"));
        return endpoint == null
            ? "Blocked public IPv6 while the VPN is active."
            : "Allowed only IPv6 VPN endpoint " + endpoint + ".";
    }

    /// <summary>
    /// Yields 128 prefixes whose union is every IPv6 address except endpoint: prefix n keeps the
    /// first n-1 bits, flips bit n and zeroes the rest. For 2001:db8::1, n=1 flips 0x20 to 0xA0,
    /// masked to 0x80, giving 8000::/1; n=2 gives 4000::/2; n=128 flips the last bit, giving
    /// 2001:db8::/128.
    /// </summary>
    private static IEnumerable<string> ComplementOfIpv6Host(IPAddress endpoint)
    {
        byte[] address = endpoint.GetAddressBytes();
        for (int prefixLength = 1; prefixLength <= 128; prefixLength++)
        {
            byte[] prefix = (byte[])address.Clone();
            int bitIndex = prefixLength - 1;
            int changedByte = bitIndex / 8;
            // Bit index counts from the most significant bit of byte 0, so bit 0 is mask 0x80 of
            // byte 0.
            byte changedMask = (byte)(1 << (7 - (bitIndex % 8)));
            prefix[changedByte] ^= changedMask;

            int fullBytes = prefixLength / 8;
            int remainingBits = prefixLength % 8;
            int firstZeroByte = fullBytes;
            // When the prefix ends inside a byte, only that byte's leading bits are kept and
            // zeroing starts at the next byte; when it ends on a byte boundary, zeroing starts at
            // fullBytes, and for n=128 nothing is zeroed.
            if (remainingBits > 0)
            {
                prefix[fullBytes] &= (byte)(0xff << (8 - remainingBits));
                firstZeroByte++;
            }
            for (int z = firstZeroByte; z < prefix.Length; z++)
            {
                prefix[z] = 0;
            }
            yield return new IPAddress(prefix) + "/" + prefixLength;
        }
    }

    /// <summary>
    /// Deletes the firewall rule by name, ignoring the error when it is absent, then clears any
    /// routes recorded in ipv6-protection.csv; those are reported as legacy routes.
    /// </summary>
    private static string UnprotectIpv6()
    {
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
        try
        {
            policy.Rules.Remove(Ipv6FirewallRuleName);
        }
        catch
        {
        }
        int removed = RemoveTrackedRoutes(Path.Combine(StateDirectory(), "ipv6-protection.csv"));
        return string.Format("Removed IPv6 leak protection ({0} legacy routes).", removed);
    }

    private struct Gateway4
    {
        /// <summary>
        /// Both fields are copied as stored in the IPv4 forwarding table; NextHop keeps the address
        /// bytes in network order.
        /// </summary>
        public uint NextHop;
        public uint IfIndex;
    }

    private static Gateway4? FindDefaultGateway4()
    {
        uint size = 0;
        // The first call with no buffer only reports the required size in size; its return code is
        // not checked.
        NativeMethods.GetIpForwardTable(IntPtr.Zero, ref size, false);
        IntPtr buf = Marshal.AllocHGlobal((int)size);
        try
        {
            uint rc = NativeMethods.GetIpForwardTable(buf, ref size, false);
            if (rc != 0)
                return null;
            // The table starts with a 4-byte entry count followed by fixed-size rows, hence the
            // 4-byte offset to the first row.
            int count = Marshal.ReadInt32(buf);
            int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
            Gateway4? best = null;
            uint bestMetric = uint.MaxValue;
            for (int i = 0; i < count; i++)
            {
                MIB_IPFORWARDROW row = (MIB_IPFORWARDROW)Marshal.PtrToStructure(
                    new IntPtr(buf.ToInt64() + 4 + i * rowSize), typeof(MIB_IPFORWARDROW));
                if (row.dwForwardDest == 0 && row.dwForwardMask == 0
                    && row.dwForwardNextHop != 0 && row.dwForwardMetric1 < bestMetric)
                {
                    best = new Gateway4 { NextHop = row.dwForwardNextHop, IfIndex = row.dwForwardIfIndex };
                    bestMetric = row.dwForwardMetric1;
                }
            }
            return best;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private struct Gateway6
    {
        public uint IfIndex;
        public SOCKADDR_INET NextHop;
    }

    /// <summary>
    /// Picks the IPv6 default route (family 23 with prefix ::/0) that has the lowest metric, taking
    /// its interface and next hop; a failed table query returns null.
    /// </summary>
    private static Gateway6? FindDefaultGateway6()
    {
        IntPtr table = IntPtr.Zero;
        try
        {
            // Family 23 is AF_INET6, so the table only contains IPv6 rows; the table is allocated
            // by the API and must be freed with FreeMibTable.
            uint rc = NativeMethods.GetIpForwardTable2(23, out table);
            if (rc != 0)
                return null;
            int count = Marshal.ReadInt32(table);
            int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARD_ROW2));
            // Rows in the MIB_IPFORWARD_TABLE2 layout start 8 bytes in, after the entry count and
            // alignment padding.
            int rowsOffset = 8;
            Gateway6? best = null;
            uint bestMetric = uint.MaxValue;
            for (int i = 0; i < count; i++)
            {
                MIB_IPFORWARD_ROW2 row = (MIB_IPFORWARD_ROW2)Marshal.PtrToStructure(
                    new IntPtr(table.ToInt64() + rowsOffset + i * rowSize), typeof(MIB_IPFORWARD_ROW2));
                if (row.DestPrefixLength == 0 && row.DestPrefix.Family == 23
                    && row.DestPrefix.Addr6Hi == 0 && row.DestPrefix.Addr6Lo == 0
                    && row.Metric < bestMetric)
                {
                    best = new Gateway6 { IfIndex = row.InterfaceIndex, NextHop = row.NextHop };
                    bestMetric = row.Metric;
                }
            }
            return best;
        }
        finally
        {
            if (table != IntPtr.Zero) NativeMethods.FreeMibTable(table);
        }
    }

    /// <summary>
    /// Reads the four network-order bytes into a uint in machine byte order; BitConverter.GetBytes
    /// on the result returns the same four bytes, which is how the address is turned back into an
    /// IPAddress.
    /// </summary>
    private static uint AddrToUInt32(IPAddress addr)
    {
        return BitConverter.ToUInt32(addr.GetAddressBytes(), 0);
    }

    /// <summary>
    /// Builds an IPv4 netmask in the same in-memory byte order as AddrToUInt32; for example len 20
    /// gives bytes ff ff f0 00.
    /// </summary>
    private static uint PrefixToMask4(int len)
    {
        byte[] bytes = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            int bits = len - i * 8;
            bytes[i] = bits >= 8 ? (byte)0xff : bits <= 0 ? (byte)0 : (byte)(0xff << (8 - bits));
        }
        return BitConverter.ToUInt32(bytes, 0);
    }

    /// <summary>
    /// Family 2 is AF_INET; the address bytes go into the IPv4 field unchanged, keeping network
    /// byte order.
    /// </summary>
    private static SOCKADDR_INET SockAddrInet4(IPAddress addr)
    {
        byte[] bytes = addr.GetAddressBytes();
        SOCKADDR_INET sa = new SOCKADDR_INET();
        sa.Family = 2;
        sa.Addr4OrFlowInfo = BitConverter.ToUInt32(bytes, 0);
        return sa;
    }

    /// <summary>
    /// Family 23 is AF_INET6; the 16 address bytes are split into two 8-byte halves so they are
    /// laid out in memory in their original order.
    /// </summary>
    private static SOCKADDR_INET SockAddrInet6(IPAddress addr)
    {
        byte[] bytes = addr.GetAddressBytes();
        SOCKADDR_INET sa = new SOCKADDR_INET();
        sa.Family = 23;
        sa.Addr6Hi = BitConverter.ToUInt64(bytes, 0);
        sa.Addr6Lo = BitConverter.ToUInt64(bytes, 8);
        return sa;
    }

    /// <summary>
    /// Reverses SockAddrInet4 and SockAddrInet6; any family other than 2 is read as IPv6.
    /// </summary>
    private static string SockAddrToString(SOCKADDR_INET sa)
    {
        if (sa.Family == 2)
        {
            return new IPAddress(BitConverter.GetBytes(sa.Addr4OrFlowInfo)).ToString();
        }
        byte[] buf = new byte[16];
        Array.Copy(BitConverter.GetBytes(sa.Addr6Hi), 0, buf, 0, 8);
        Array.Copy(BitConverter.GetBytes(sa.Addr6Lo), 0, buf, 8, 8);
        return new IPAddress(buf).ToString();
    }

    /// <summary>
    /// Folder for routes.csv and ipv6-protection.csv under the machine-wide application-data
    /// folder, shared by every request.
    /// </summary>
    private static string StateDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SelvoRia",
            "RouteService");
    }

    /// <summary>
    /// Turns each run of CR and LF characters into one space and trims the ends, so a null or
    /// multi-line message fits in one response line.
    /// </summary>
    private static string OneLine(string value)
    {
        return Regex.Replace(value ?? string.Empty, "[\\r\\n]+", " ").Trim();
    }

    /// <summary>
    /// Appends a line stamped with local time to a shared log file; every failure is swallowed
    /// because Log is called from catch blocks and must not throw.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SelvoRia");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "RouteService.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }
}
