/*
 * Tests DnsPacket directly and the interceptor's refusals. The address rewrites must touch only
 * one address and leave valid checksums, and IPv4 literal parsing must accept only plain dotted
 * quads. A set of malformed or out-of-scope queries must each be refused with no callback.
 */
using Vertex.Service.Dns;
using static Vertex.Service.Tests.Wire;

namespace Vertex.Service.Tests;

public class PacketTests
{
    [Fact]
    public void RewritesChangeOnlyTheAddressAndKeepChecksumsValid()
    {
        var query = Query("example.com");
        // The copy shows that both rewrites return new arrays and leave the input unchanged.
        var copy = query.ToArray();

        var toUpstream = DnsPacket.RewriteDestination(query, Upstream)!;
        var fromVirtual = DnsPacket.RewriteSource(toUpstream, Virtual)!;

        Assert.Equal(copy, query);
        Assert.Equal(Upstream, Be32(toUpstream, 16));
        Assert.Equal(Virtual, Be32(fromVirtual, 12));
        foreach (var p in new[] { toUpstream, fromVirtual })
        {
            AssertChecksums(p);
            Assert.Equal(query[20..26], p[20..26]);
            Assert.Equal(query[28..], p[28..]);
        }
        // Header bytes 0 to 9 and the source at 12 to 15 are unchanged by the destination rewrite.
        Assert.Equal(query[..10], toUpstream[..10]);
        Assert.Equal(query[12..16], toUpstream[12..16]);

        Put16(query, 26, 0); // a sender may leave the UDP checksum out
        var unchecked0 = DnsPacket.RewriteDestination(query, Upstream)!;
        // A zero UDP checksum stays zero after the rewrite, so AssertChecksums then checks only
        // the IP header.
        Assert.Equal(0, Be16(unchecked0, 26));
        AssertChecksums(unchecked0);
    }

    [Theory]
    [InlineData("198.18.0.53", 0xC6120035u)]
    [InlineData("0.0.0.0", 0u)]
    [InlineData("01.2.3.4", null)]
    [InlineData("256.1.1.1", null)]
    [InlineData("1.2.3", null)]
    public void ParsesOnlyPlainDottedLiterals(string text, uint? expected)
    {
        Assert.Equal(expected, DnsPacket.ParseIPv4Literal(text));
    }

    [Theory]
    [InlineData("other address")]
    [InlineData("response")]
    [InlineData("opcode")]
    [InlineData("fragment")]
    [InlineData("udp length")]
    [InlineData("long label")]
    [InlineData("long name")]
    [InlineData("control byte")]
    [InlineData("forward pointer")]
    public void QueryIsNotTaken(string fault)
    {
        // Each case breaks one thing: the destination is not the virtual resolver, QR is set
        // (0x8100), or the opcode is 1 (0x0900). Others use a 64-byte label, or six 50-byte labels
        // making a 307-byte name. The rest are a tab inside a label and a compression pointer.
        var query = fault switch
        {
            "other address" => Udp(Client, Upstream, ClientPort, 53, Message(1, Name("example.com"))),
            "response" => Udp(Client, Virtual, ClientPort, 53, Message(1, Name("example.com"), 0x8100)),
            "opcode" => Udp(Client, Virtual, ClientPort, 53, Message(1, Name("example.com"), 0x0900)),
            "long label" => Query(new string('a', 64) + ".com"),
            "long name" => Query(string.Join('.', Enumerable.Repeat(new string('a', 50), 6))),
            "control byte" => Query("a\tb.com"),
            // A pointer to offset 20 of the message, past the name itself.
            "forward pointer" => Udp(Client, Virtual, ClientPort, 53, Message(1, [0xC0, 20, 0, 0, 0, 0, 0, 0])),
            _ => Query("example.com"),
        };
        // Byte 6 holds the IP flags, and 0x20 is the more-fragments bit.
        if (fault == "fragment")
            query[6] = 0x20; // more fragments
        if (fault == "udp length")
            Put16(query, 24, query.Length - 20 + 1);
        var relay = new Relay();

        Assert.False(relay.Send(query));
        Assert.Empty(relay.Forwarded);
        Assert.Empty(relay.Replies);
    }
}
