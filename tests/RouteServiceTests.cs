using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

public class RouteServiceTests
{
    private const string Magic = "SELVORIA-ROUTES/1";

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
    public void ComplementOfIpv6HostLeavesOutOnlyTheEndpoint()
    {
        IPAddress endpoint = IPAddress.Parse("2001:db8::1234");
        List<KeyValuePair<byte[], int>> prefixes = Call<IEnumerable<string>>("ComplementOfIpv6Host", endpoint)
            .Select(p => p.Split('/'))
            .Select(p => new KeyValuePair<byte[], int>(IPAddress.Parse(p[0]).GetAddressBytes(), int.Parse(p[1])))
            .ToList();

        Assert.Equal(Enumerable.Range(1, 128), prefixes.Select(p => p.Value).OrderBy(l => l));
        foreach (KeyValuePair<byte[], int> prefix in prefixes)
        {
            Assert.False(Holds(prefix, endpoint.GetAddressBytes()));
            for (int bit = prefix.Value; bit < 128; bit++)
            {
                Assert.Equal(0, prefix.Key[bit / 8] & (0x80 >> (bit % 8)));
            }
            Assert.Single(prefixes, other => Holds(prefix, other.Key) || Holds(other, prefix.Key));
        }
    }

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

    private static string[] Send(params string[] lines)
    {
        byte[] request = new UTF8Encoding(false).GetBytes(string.Join("\n", lines) + "\n");
        using (MemoryStream stream = new MemoryStream())
        {
            stream.Write(request, 0, request.Length);
            stream.Position = 0;
            Call<object>("HandleClient", stream);
            return Encoding.UTF8.GetString(stream.ToArray(), request.Length, (int)stream.Length - request.Length)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private static T Call<T>(string name, params object[] args)
    {
        return (T)typeof(RouteService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
}
