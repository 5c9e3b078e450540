/*
 * Checks the bypass name lists and the extra RU network lookup. The string and ASCII-byte
 * overloads of Matches and IsDdrProbe must agree, and FirstCovering must return the text of the
 * first CIDR entry that covers an address, or null.
 */
using System.Net;
using System.Text;
using Vertex.Service.Dns;
using Vertex.Service.Net;

namespace Vertex.Service.Tests;

public class BypassAndNetsTests
{
    [Theory]
    [InlineData("mos.ru", true, false)]
    [InlineData("www.gosuslugi.ru", true, false)]
    [InlineData("notmos.ru", false, false)]
    [InlineData("_dns.resolver.arpa", false, true)]
    [InlineData("resolver.arpa", false, true)]
    [InlineData("myresolver.arpa", false, false)]
    [InlineData("", false, false)]
    public void StringAndByteMatchesAgree(string name, bool bypass, bool ddr)
    {
        var bytes = Encoding.ASCII.GetBytes(name);

        // "notmos.ru" and "myresolver.arpa" expect false, so a suffix of characters alone does not
        // match. Each value is checked through both overloads in one tuple assertion.
        Assert.Equal((bypass, bypass), (DnsBypass.Matches(name), DnsBypass.Matches(bytes)));
        Assert.Equal((ddr, ddr), (DnsBypass.IsDdrProbe(name), DnsBypass.IsDdrProbe(bytes)));
    }

    [Theory]
    [InlineData("176.106.144.182", "176.106.144.182/32")]
    [InlineData("176.106.144.183", null)]
    [InlineData("47.246.133.255", "47.246.133.0/24")]
    [InlineData("109.207.15.1", "109.207.0.0/20")]
    [InlineData("109.207.16.0", null)]
    [InlineData("::ffff:109.207.0.1", null)]
    public void FirstCoveringFindsTheExtraRuNetwork(string address, string? expected)
    {
        Assert.Equal(expected, RuNetsExtra.FirstCovering(RuNetsExtra.Cidrs, IPAddress.Parse(address)));
    }

    [Fact]
    public void UnparsableEntriesAreSkippedAndPrefixZeroCoversAll()
    {
        string[] cidrs = ["109.207.0.0", "109.207.0.0/33", "::/0", "109.207.0.0/x", "0.0.0.0/0"];

        Assert.Equal("0.0.0.0/0", RuNetsExtra.FirstCovering(cidrs, IPAddress.Parse("109.207.0.1")));
        Assert.Equal("0.0.0.0/0", RuNetsExtra.FirstCovering(cidrs, IPAddress.Parse("255.255.255.255")));
    }
}
