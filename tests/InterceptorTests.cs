/*
 * Drives DnsInterceptor through the Relay harness with raw packets built by Wire. Each test checks
 * what reaches the forward and reply callbacks, what RewriteInbound returns, and the Stats
 * counters. Cases cover UDP routing (general upstream, RU resolver for bypass names, local
 * NXDOMAIN for DDR probes), TCP connection tracking, NAT table limits and expiry, CancelAll, and
 * constructor checks. Relay.Now is the clock handed to the interceptor, so tests move it forward
 * to age entries.
 */
using Vertex.Service.Dns;
using static Vertex.Service.Tests.Wire;

namespace Vertex.Service.Tests;

public class InterceptorTests
{
    /// <summary>
    /// These are the flag bits of TCP header byte 13 as Wire.Tcp writes them.
    /// </summary>
    private const int Fin = 0x01, Syn = 0x02, Rst = 0x04, Ack = 0x10;

    [Fact]
    public void GeneralQueryIsForwardedOnceToTheFirstUpstream()
    {
        var relay = new Relay();
        var query = Query("example.com");

        Assert.True(relay.Send(query));

        var sent = Assert.Single(relay.Forwarded);
        // Only the destination changes; the client source stays.
        Assert.Equal((Client, Upstream), (Be32(sent, 12), Be32(sent, 16)));
        // The UDP checksum at bytes 26 and 27 is left out of this comparison, since it must change
        // with the address.
        Assert.Equal(query[20..26], sent[20..26]); // ports and length
        Assert.Equal(query[28..], sent[28..]);
        AssertChecksums(sent);
        Assert.Empty(relay.Replies);
        Assert.Equal((1L, 0L), (relay.Interceptor.Stats.Nat, relay.Interceptor.Stats.NatRu));
    }

    [Theory]
    [InlineData("mos.ru", true)]
    [InlineData("WWW.Mos.RU", true)]
    [InlineData("notmos.ru", false)]
    public void BypassNameGoesToTheRuResolver(string name, bool ru)
    {
        var relay = new Relay();

        Assert.True(relay.Send(Query(name)));

        Assert.Equal(ru ? Ru : Upstream, Be32(Assert.Single(relay.Forwarded), 16));
        Assert.Equal(ru ? 1 : 0, relay.Interceptor.Stats.NatRu);
    }

    [Fact]
    public void DdrProbeIsAnsweredWithNxdomain()
    {
        var relay = new Relay();

        // A non-default id and port let the reply be checked for echoing both.
        Assert.True(relay.Send(Query("_dns.resolver.arpa", id: 0xBEEF, port: 5353)));

        Assert.Empty(relay.Forwarded);
        var reply = Assert.Single(relay.Replies);
        AssertChecksums(reply);
        Assert.Equal((Virtual, Client), (Be32(reply, 12), Be32(reply, 16)));
        Assert.Equal((53, 5353), (Be16(reply, 20), Be16(reply, 22)));
        Assert.Equal(0xBEEF, Be16(reply, 28));
        // The mask keeps QR and the four opcode bits.
        Assert.Equal(0x80, reply[30] & 0xF8); // QR, opcode 0
        Assert.Equal(3, reply[31] & 0x0F);
        // The counts are QDCOUNT 1 and zero answer, authority and additional records.
        Assert.Equal((1, 0, 0, 0), (Be16(reply, 32), Be16(reply, 34), Be16(reply, 36), Be16(reply, 38)));
        // The slice drops the trailing QTYPE and QCLASS, leaving the echoed question name.
        Assert.Equal(Name("_dns.resolver.arpa"), reply[40..^4]);
        Assert.Equal((1L, 1L, 0L), (relay.Interceptor.Stats.Ddr, relay.Interceptor.Stats.Intercepted, relay.Interceptor.Stats.Nat));
    }

    [Fact]
    public void TcpSynIsForwardedAndTheSynAckComesBackFromTheVirtualResolver()
    {
        var relay = new Relay();

        Assert.True(relay.Send(Tcp(Client, Virtual, 40001, 53, Syn)));
        var sent = Assert.Single(relay.Forwarded);
        Assert.Equal(Upstream, Be32(sent, 16));
        AssertChecksums(sent);

        var back = relay.Receive(Tcp(Upstream, Client, 53, 40001, Syn | Ack));
        Assert.NotNull(back);
        Assert.Equal((Virtual, Client), (Be32(back, 12), Be32(back, 16)));
        AssertChecksums(back);
    }

    [Fact]
    public void UpstreamReplyIsRewrittenToComeFromTheVirtualResolver()
    {
        var relay = new Relay();
        relay.Send(Query("example.com"));

        var back = relay.Receive(Relay.Answer(Upstream));

        Assert.NotNull(back);
        Assert.Equal((Virtual, Client), (Be32(back, 12), Be32(back, 16)));
        Assert.Equal((53, ClientPort), (Be16(back, 20), Be16(back, 22)));
        AssertChecksums(back);
        // NatEntries is back to 0, so the UDP entry is spent by its single reply.
        Assert.Equal((1L, 0), (relay.Interceptor.Stats.NatReplies, relay.Interceptor.Stats.NatEntries));
    }

    [Fact]
    public void CancelAllStopsInterceptingAndDropsTheTables()
    {
        var relay = new Relay();
        relay.Send(Query("example.com"));
        Assert.Equal(1, relay.Interceptor.Stats.NatEntries);

        relay.Interceptor.CancelAll();

        // After CancelAll both a general query and a DDR probe return false, and no callback fires
        // again.
        Assert.False(relay.Send(Query("example.com", id: 2)));
        Assert.False(relay.Send(Query("_dns.resolver.arpa")));
        Assert.Single(relay.Forwarded);
        Assert.Empty(relay.Replies);
        Assert.Equal(0, relay.Interceptor.Stats.NatEntries);
    }

    [Fact]
    public void StatsPrintTheSixCountersInOrder()
    {
        var relay = new Relay();
        relay.Send(Query("example.com", id: 1));
        relay.Send(Query("example.com", id: 2));
        relay.Send(Query("mos.ru", id: 3));
        relay.Send(Query("_dns.resolver.arpa", id: 4));
        relay.Receive(Relay.Answer(Upstream, id: 1));

        // int=4 counts every taken query, and ddr=1 is the probe. nat=2 counts the two example.com
        // forwards and natru=1 the mos.ru forward, so the two counters do not overlap. natr=1 is
        // the one rewritten reply, and natn=2 is the entries for ids 2 and 3 left after id 1's
        // reply.
        Assert.Equal("dns int=4 ddr=1 nat=2 natru=1 natr=1 natn=2", relay.Interceptor.Stats.ToLogFragment());
        Assert.Equal("dns int=0 ddr=0 nat=0 natru=0 natr=0 natn=0", DnsInterceptorStats.Zero.ToLogFragment());
    }

    [Theory]
    [InlineData("again")]
    [InlineData("other upstream")]
    [InlineData("late")]
    public void UdpReplyIsRewrittenOnlyOnceFromTheRecordedUpstreamInTime(string fault)
    {
        var relay = new Relay();
        relay.Send(Query("example.com"));
        // In the "again" case the first answer must be rewritten, so the null below tests the
        // repeat.
        if (fault == "again")
            Assert.NotNull(relay.Receive(Relay.Answer(Upstream)));
        if (fault == "late")
            relay.Now += 10_000;

        // A duplicate answer, an answer from a resolver the query was not sent to, and an answer
        // after the clock has moved 10,000 are all refused.
        Assert.Null(relay.Receive(Relay.Answer(fault == "other upstream" ? Ru : Upstream)));
    }

    /// <summary>Steps: o (to the upstream) or i (from it) with flags S, A, F, R; w waits out the idle limit.</summary>
    [Theory]
    [InlineData("oS oR iA", false)]
    [InlineData("oS iR iA", false)]
    [InlineData("oS oF iF iA", false)]
    [InlineData("oS oF iA", true)]
    [InlineData("oS iF iA", true)]
    [InlineData("oS w iA", false)]
    public void TcpConversationEndsOnRstOnBothFinsOrWhenIdle(string steps, bool lastRewritten)
    {
        var relay = new Relay();
        byte[]? last = null;
        foreach (var step in steps.Split(' '))
        {
            if (step == "w")
            {
                // 60,000 on the injected clock is taken as past the idle limit.
                relay.Now += 60_000;
                continue;
            }
            // "F" adds ACK along with FIN, and any letter other than S, A or F gives RST.
            var flags = step[1..].Sum(c => c switch { 'S' => Syn, 'A' => Ack, 'F' => Fin | Ack, _ => Rst });
            if (step[0] == 'o')
                Assert.True(relay.Send(Tcp(Client, Virtual, 40001, 53, flags)));
            else
                last = relay.Receive(Tcp(Upstream, Client, 53, 40001, flags));
        }

        // The final "iA" shows whether the connection is still tracked. For example, "oS oF iA"
        // has seen one FIN, so the ACK is rewritten, while "oS oF iF iA" has seen both FINs and
        // gets null.
        Assert.Equal(lastRewritten, last is not null);
    }

    [Fact]
    public void FullUdpTableGivesUpItsNewestEntry()
    {
        var relay = new Relay(natUdpCap: 2);
        // The clock moves between queries, so each entry has its own time.
        for (var id = 1; id <= 3; id++, relay.Now++)
            Assert.True(relay.Send(Query("example.com", id)));

        Assert.Equal(3, relay.Forwarded.Count);
        Assert.Equal(2, relay.Interceptor.Stats.NatEntries);
        // With the cap at 2, ids 1 and 2 fill the table. The third query is still forwarded, but
        // the entry for id 2, then the newest, is given up for it. So ids 1 and 3 are answered and
        // id 2 is not.
        Assert.NotNull(relay.Receive(Relay.Answer(Upstream, id: 1)));
        Assert.Null(relay.Receive(Relay.Answer(Upstream, id: 2)));
        Assert.NotNull(relay.Receive(Relay.Answer(Upstream, id: 3)));
    }

    [Theory]
    [InlineData("198.18.0", "1.1.1.1")]
    [InlineData("198.18.0.53", "")]
    [InlineData("198.18.0.53", "198.18.0.53")]
    public void ConstructorRefusesBadResolvers(string virtualResolver, string upstream)
    {
        // An empty string stands for an empty upstream list.
        string[] upstreams = upstream.Length == 0 ? [] : [upstream];

        // The cases are a three-part virtual address, no upstreams, and an upstream equal to the
        // virtual resolver.
        Assert.Throws<ArgumentException>(() =>
            new DnsInterceptor(virtualResolver, upstreams, DnsBypass.Resolvers, _ => { }, _ => { }));
    }
}
