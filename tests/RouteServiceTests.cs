/*
 * Drives RouteService's private HandleClient with request lines in a MemoryStream and checks the
 * reply lines against the live system routing table. Tests create real default routes through IP
 * Helper and record each one, and Dispose deletes them after every test. Table turns the routing
 * table into "interface prefix/length nexthop" strings so that expectations compare as plain text.
 * Call reaches RouteService's non-public static helpers through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public class RouteServiceTests : IDisposable
{
    /// <summary>
    /// Header that must open every request; any other first line is answered with "Unsupported
    /// route-service protocol."
    /// </summary>
    private const string Magic = "SELVORIA-ROUTES/1";
    /// <summary>
    /// Rows kept exactly as created, so Dispose can delete them with the same field values.
    /// </summary>
    private readonly List<MIB_IPFORWARD_ROW2> _defaultRoutes = new List<MIB_IPFORWARD_ROW2>();

    /// <summary>
    /// Each case gives the expected error text first, then the request lines. Cases cover a count
    /// of zero, prefix lengths past 32 or 128, and an IPv4 address sent to PROTECT_IPV6.
    /// </summary>
    [Theory]
    [InlineData("Unsupported route-service protocol.", "ROUTES/0", "REMOVE")]
    [InlineData("Unknown route-service command.", Magic, "FLUSH")]
    [InlineData("Invalid route count.", Magic, "APPLY", "0")]
    [InlineData("Invalid route count.", Magic, "APPLY", "two")]
    [InlineData("Invalid route prefix: 10.0.0.0/33", Magic, "APPLY", "1", "10.0.0.0/33")]
    [InlineData("Invalid route prefix: 2001:db8::/129", Magic, "APPLY", "1", "2001:db8::/129")]
    [InlineData("Invalid IPv6 VPN endpoint.", Magic, "PROTECT_IPV6", "198.51.100.7")]
    public void BadRequestIsAnsweredWithError(string message, params string[] request)
    {
        Assert.Equal(new[] { "ERROR", message }, Send(request));
    }

    [Fact]
    public void RemoveWithNothingRecordedRemovesNothing()
    {
        Assert.Equal(new[] { "OK", "Removed 0 bypass routes." }, Send(Magic, "REMOVE"));
    }

    [Fact]
    public void ApplyRoutesThroughLowestMetricGatewayAndReplacesEarlierApply()
    {
        AddDefaultRoute(7, "10.0.0.1", 50);
        AddDefaultRoute(8, "192.168.1.1", 10);
        AddDefaultRoute(9, "fe80::1", 5);
        string[] defaults = Table();

        Assert.Equal(
            new[] { "OK", "Applied 4 bypass routes (0 already existed; 0 skipped, no gateway)." },
            Send(Magic, "APPLY", "4", "203.0.113.0/24", "198.51.100.0/25", "192.0.2.10/32", "2001:db8::/32"));
        Assert.Equal(
            defaults.Concat(new[]
            {
                "8 203.0.113.0/24 192.168.1.1",
                "8 198.51.100.0/25 192.168.1.1",
                "8 192.0.2.10/32 192.168.1.1",
                "9 2001:db8::/32 fe80::1"
            }).OrderBy(r => r),
            Table().OrderBy(r => r));

        Assert.Equal(
            new[] { "OK", "Applied 2 bypass routes (1 already existed; 0 skipped, no gateway)." },
            Send(Magic, "APPLY", "3", "203.0.113.0/24", "100.64.0.0/10", "0.0.0.0/0"));
        Assert.Equal(
            defaults.Concat(new[] { "8 203.0.113.0/24 192.168.1.1", "8 100.64.0.0/10 192.168.1.1" }).OrderBy(r => r),
            Table().OrderBy(r => r));

        Assert.Equal(new[] { "OK", "Removed 2 bypass routes." }, Send(Magic, "REMOVE"));
        Assert.Equal(defaults.OrderBy(r => r), Table().OrderBy(r => r));
    }

    [Fact]
    public void ApplyWithoutDefaultRoutesSkipsEveryPrefix()
    {
        // With no default route there is no gateway, so all three prefixes are skipped and nothing
        // is recorded for REMOVE.
        Assert.Equal(
            new[] { "OK", "Applied 0 bypass routes (0 already existed; 3 skipped, no gateway)." },
            Send(Magic, "APPLY", "3", "203.0.113.0/24", "192.0.2.0/24", "2001:db8::/32"));
        Assert.Empty(Table());
        Assert.Equal(new[] { "OK", "Removed 0 bypass routes." }, Send(Magic, "REMOVE"));
    }

    [Fact]
    public void ComplementOfIpv6HostLeavesOutOnlyTheEndpoint()
    {
        IPAddress endpoint = IPAddress.Parse("2001:db8::1234");
        List<KeyValuePair<byte[], int>> prefixes = Call<IEnumerable<string>>("ComplementOfIpv6Host", endpoint)
            .Select(p => p.Split('/'))
            .Select(p => new KeyValuePair<byte[], int>(IPAddress.Parse(p[0]).GetAddressBytes(), int.Parse(p[1])))
            .ToList();

        // One prefix per length from 1 to 128, none containing the endpoint and no two
        // overlapping. Together they cover 2^127 + 2^126 + … + 1 = 2^128 − 1 addresses, which is
        // every address except the endpoint.
        Assert.Equal(Enumerable.Range(1, 128), prefixes.Select(p => p.Value).OrderBy(l => l));
        foreach (KeyValuePair<byte[], int> prefix in prefixes)
        {
            Assert.False(Holds(prefix, endpoint.GetAddressBytes()));
            for (int bit = prefix.Value; bit < 128; bit++)
            {
                // Bits past the prefix length must be zero, so each string names a proper network
                // address.
                Assert.Equal(0, prefix.Key[bit / 8] & (0x80 >> (bit % 8)));
            }
            // Single counts the prefix itself. Any other match would mean one prefix's network
            // address lies inside another, so the two overlap.
            Assert.Single(prefixes, other => Holds(prefix, other.Key) || Holds(other, prefix.Key));
        }
    }

    public void Dispose()
    {
        foreach (MIB_IPFORWARD_ROW2 route in _defaultRoutes)
        {
            // A foreach variable cannot be passed by ref, so a copy is made first.
            MIB_IPFORWARD_ROW2 row = route;
            NativeMethods.DeleteIpForwardEntry2(ref row);
        }
    }

    /// <summary>
    /// Compares the first prefix.Value bits from the most significant bit down. For bit 9 the mask
    /// is 0x80 &gt;&gt; 1 = 0x40 on byte 1. A length of 0 matches any address.
    /// </summary>
    private static bool Holds(KeyValuePair<byte[], int> prefix, byte[] address)
    {
        for (int bit = 0; bit < prefix.Value; bit++)
        {
            int mask = 0x80 >> (bit % 8);
            if ((prefix.Key[bit / 8] & mask) != (address[bit / 8] & mask))
            {
                return false;
            }
        }
        return true;
    }

    private void AddDefaultRoute(uint ifIndex, string nextHop, uint metric)
    {
        IPAddress address = IPAddress.Parse(nextHop);
        bool ipv4 = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        string convert = ipv4 ? "SockAddrInet4" : "SockAddrInet6";
        MIB_IPFORWARD_ROW2 row = new MIB_IPFORWARD_ROW2();
        // DestPrefixLength stays 0 after initialization, so an Any destination makes this a
        // default route.
        NativeMethods.InitializeIpForwardEntry(ref row);
        row.InterfaceIndex = ifIndex;
        // RouteService's own converters build the addresses, so these rows are encoded the same
        // way as the routes the service creates.
        row.DestPrefix = Call<SOCKADDR_INET>(convert, ipv4 ? IPAddress.Any : IPAddress.IPv6Any);
        row.NextHop = Call<SOCKADDR_INET>(convert, address);
        row.Metric = metric;
        Assert.Equal(0u, NativeMethods.CreateIpForwardEntry2(ref row));
        _defaultRoutes.Add(row);
    }

    private static string[] Table()
    {
        IntPtr table;
        Assert.Equal(0u, NativeMethods.GetIpForwardTable2(0, out table));
        try
        {
            List<string> rows = new List<string>();
            // The table opens with a 32-bit entry count, and rows start at offset 8, each 104
            // bytes long. For example, row 2 starts at table + 8 + 208.
            int count = Marshal.ReadInt32(table);
            for (int i = 0; i < count; i++)
            {
                MIB_IPFORWARD_ROW2 row = (MIB_IPFORWARD_ROW2)Marshal.PtrToStructure(
                    new IntPtr(table.ToInt64() + 8 + i * Marshal.SizeOf(typeof(MIB_IPFORWARD_ROW2))), typeof(MIB_IPFORWARD_ROW2));
                rows.Add(row.InterfaceIndex + " " + Call<string>("SockAddrToString", row.DestPrefix) + "/" + row.DestPrefixLength
                    + " " + Call<string>("SockAddrToString", row.NextHop));
            }
            return rows.ToArray();
        }
        finally
        {
            // The table was allocated by the system, so it is released only through FreeMibTable,
            // even when a read fails.
            NativeMethods.FreeMibTable(table);
        }
    }

    private static string[] Send(params string[] lines)
    {
        byte[] request = new UTF8Encoding(false).GetBytes(string.Join("\n", lines) + "\n");
        using (MemoryStream stream = new MemoryStream())
        {
            stream.Write(request, 0, request.Length);
            // Rewinding lets HandleClient read the request from the start. Its reply is taken as
            // every byte past the request's length.
            stream.Position = 0;
            Call<object>("HandleClient", stream);
            return Encoding.UTF8.GetString(stream.ToArray(), request.Length, (int)stream.Length - request.Length)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private static T Call<T>(string name, params object[] args)
    {
        // Reaches RouteService's non-public static members. Any exception they throw arrives
        // wrapped in a TargetInvocationException.
        return (T)typeof(RouteService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
}
