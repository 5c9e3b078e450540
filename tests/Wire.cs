using Vertex.Service.Dns;

namespace Vertex.Service.Tests;

/// <summary>Builds the raw IPv4 packets the relay is fed, and checks the ones it produces.</summary>
internal static class Wire
{
    public const int ClientPort = 40000;
    public static readonly uint Client = Addr("198.18.0.2");
    public static readonly uint Virtual = Addr(DnsBypass.VirtualResolver);
    public static readonly uint Upstream = Addr(DnsBypass.UpstreamResolvers[0]);
    public static readonly uint Ru = Addr(DnsBypass.Resolvers[0]);

    public static uint Addr(string literal) => DnsPacket.ParseIPv4Literal(literal)!.Value;

    public static byte[] Name(string name) =>
        [.. name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(l.Select(c => (byte)c))), 0];

    /// <summary>A DNS message with one question of type A; flags 0x0100 is a standard query with RD.</summary>
    public static byte[] Message(int id, byte[] qname, int flags = 0x0100) =>
        [(byte)(id >> 8), (byte)id, (byte)(flags >> 8), (byte)flags, 0, 1, 0, 0, 0, 0, 0, 0, .. qname, 0, 1, 0, 1];

    public static byte[] Query(string name, int id = 0x1234, int port = ClientPort) =>
        Udp(Client, Virtual, port, 53, Message(id, Name(name)));

    public static byte[] Udp(uint src, uint dst, int sport, int dport, byte[] dns)
    {
        var t = new byte[8 + dns.Length];
        Put16(t, 0, sport);
        Put16(t, 2, dport);
        Put16(t, 4, t.Length);
        dns.CopyTo(t, 8);
        return Ip(src, dst, 17, t);
    }

    public static byte[] Tcp(uint src, uint dst, int sport, int dport, int flags)
    {
        var t = new byte[20];
        Put16(t, 0, sport);
        Put16(t, 2, dport);
        t[12] = 0x50;
        t[13] = (byte)flags;
        return Ip(src, dst, 6, t);
    }

    private static byte[] Ip(uint src, uint dst, int proto, byte[] transport)
    {
        var p = new byte[20 + transport.Length];
        p[0] = 0x45;
        Put16(p, 2, p.Length);
        p[8] = 64;
        p[9] = (byte)proto;
        Put32(p, 12, src);
        Put32(p, 16, dst);
        transport.CopyTo(p, 20);
        Put16(p, 10, DnsPacket.Checksum(p.AsSpan(0, 20)));
        var sum = DnsPacket.Checksum(p.AsSpan(20), Pseudo(p));
        Put16(p, proto == 17 ? 26 : 36, sum == 0 && proto == 17 ? 0xFFFF : sum);
        return p;
    }

    /// <summary>A correct header, and a correct UDP or TCP segment with its pseudo-header, sum to zero.</summary>
    public static void AssertChecksums(byte[] p)
    {
        Assert.Equal(p.Length, Be16(p, 2));
        Assert.Equal(0, DnsPacket.Checksum(p.AsSpan(0, 20)));
        if (p[9] != 17 || Be16(p, 26) != 0)
            Assert.Equal(0, DnsPacket.Checksum(p.AsSpan(20), Pseudo(p)));
    }

    private static long Pseudo(byte[] p) =>
        Be16(p, 12) + Be16(p, 14) + Be16(p, 16) + Be16(p, 18) + p[9] + p.Length - 20;

    public static int Be16(byte[] p, int at) => (p[at] << 8) | p[at + 1];

    public static uint Be32(byte[] p, int at) => ((uint)Be16(p, at) << 16) | (uint)Be16(p, at + 2);

    public static void Put16(byte[] p, int at, int v)
    {
        p[at] = (byte)(v >> 8);
        p[at + 1] = (byte)v;
    }

    private static void Put32(byte[] p, int at, uint v)
    {
        Put16(p, at, (int)(v >> 16));
        Put16(p, at + 2, (int)v);
    }
}

/// <summary>The relay as a caller joins it: callbacks that keep what they are given, and a clock the test moves.</summary>
internal sealed class Relay
{
    public readonly List<byte[]> Replies = [], Forwarded = [];
    public long Now;
    public readonly DnsInterceptor Interceptor;

    public Relay(int natUdpCap = 512) =>
        Interceptor = new DnsInterceptor(DnsBypass.VirtualResolver, DnsBypass.UpstreamResolvers, DnsBypass.Resolvers,
            Replies.Add, Forwarded.Add, () => Now, natUdpCap);

    public bool Send(byte[] packet) => Interceptor.TryIntercept(packet, packet.Length);

    public byte[]? Receive(byte[] packet) => Interceptor.RewriteInbound(packet, packet.Length);

    /// <summary>The upstream's answer to the query with this id, from <paramref name="from"/>.</summary>
    public static byte[] Answer(uint from, int id = 0x1234, int port = Wire.ClientPort) =>
        Wire.Udp(from, Wire.Client, 53, port, Wire.Message(id, Wire.Name("example.com"), 0x8180));
}
