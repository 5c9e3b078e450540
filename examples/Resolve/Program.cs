// Plays the caller of the DNS relay: it hands in the two callbacks and feeds it packets.
using System.Net;
using Vertex.Service.Dns;
using Vertex.Service.Net;

// Both lists collect what the interceptor hands to its two callbacks: replies gets locally built
// answers and forwarded gets packets rewritten for an upstream.
var forwarded = new List<byte[]>();
var replies = new List<byte[]>();
var interceptor = new DnsInterceptor(DnsBypass.VirtualResolver, DnsBypass.UpstreamResolvers, DnsBypass.Resolvers,
    replies.Add, forwarded.Add);
// Each name query takes the next id, starting at 0x1000, so no two queries in one run share a DNS
// id.
ushort id = 0x1000;

foreach (var arg in args)
{
    // An argument that parses as a dotted IPv4 literal is not queried. It is looked up in the
    // extra RU network list instead, and a null result prints the fallback text.
    if (DnsPacket.ParseIPv4Literal(arg) is not null)
    {
        Console.WriteLine($"{arg}: {RuNetsExtra.FirstCovering(RuNetsExtra.Cidrs, IPAddress.Parse(arg)) ?? "no extra RU network covers it"}");
        continue;
    }

    // Clearing both lists for each argument makes index 0 the output of the current query alone.
    forwarded.Clear();
    replies.Clear();
    var query = BuildQuery(arg, id++);
    var taken = interceptor.TryIntercept(query, query.Length);
    Console.Write($"{arg}: taken={taken}");
    if (forwarded.Count > 0)
    {
        var sent = forwarded[0];
        var asked = DnsPacket.ParseQuery(sent)!;
        var payload = asked.DnsPayload(sent);
        payload[2] |= 0x80; // QR: this is the upstream's answer
        // 20 + 8 is an IPv4 header without options plus the UDP header, so the length covers
        // exactly the rebuilt reply. A null result prints "reply not rewritten".
        var back = interceptor.RewriteInbound(DnsPacket.BuildReply(asked, payload)!, 20 + 8 + payload.Length);
        // Bytes 16 to 19 hold the IPv4 destination, which shows which resolver the query was sent
        // to.
        Console.Write($", forwarded to {new IPAddress(sent[16..20])}");
        Console.Write(back is null ? ", reply not rewritten" : $", reply from {new IPAddress(back[12..16])}");
    }
    else if (replies.Count > 0)
        Console.Write($", answered locally with RCODE {replies[0][20 + 8 + 3] & 0x0F}");
    Console.WriteLine();
}
Console.WriteLine(interceptor.Stats.ToLogFragment());

// A raw IPv4/UDP datagram from 10.0.0.2:40000 to the virtual resolver, port 53, asking one A question.
static byte[] BuildQuery(string name, ushort id)
{
    // The DNS header holds the id in big-endian order, flags 0x0100 (RD set), QDCOUNT 1, and zero
    // for the other three counts.
    var dns = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
    foreach (var label in name.Split('.'))
    {
        dns.Add((byte)label.Length);
        dns.AddRange(label.Select(c => (byte)c));
    }
    // These bytes are the root terminator, then QTYPE 1 (A) and QCLASS 1 (IN).
    dns.AddRange(new byte[] { 0, 0, 1, 0, 1 });
    var p = new byte[28 + dns.Count];
    // 0x45 means version 4 with a five-word, 20-byte header.
    p[0] = 0x45;
    p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length;
    p[8] = 64; p[9] = 17;
    new byte[] { 10, 0, 0, 2 }.CopyTo(p, 12);
    IPAddress.Parse(DnsBypass.VirtualResolver).GetAddressBytes().CopyTo(p, 16);
    // 40000 is 0x9C40. Byte 22 stays 0, so the destination port is 53.
    p[20] = 40000 >> 8; p[21] = 40000 & 0xFF; p[23] = 53;
    p[24] = (byte)((p.Length - 20) >> 8); p[25] = (byte)(p.Length - 20);
    dns.CopyTo(p, 28);
    // The header checksum is summed while bytes 10 and 11 are still zero, as the checksum field
    // must be.
    var ip = DnsPacket.Checksum(p.AsSpan(0, 20));
    p[10] = (byte)(ip >> 8); p[11] = (byte)ip;
    // This is the pseudo-header sum: source and destination as four 16-bit words, protocol 17, and
    // the UDP length. It seeds the sum over the UDP header and payload, whose checksum bytes are
    // still zero here.
    long pseudo = (p[12] << 8 | p[13]) + (p[14] << 8 | p[15]) + (p[16] << 8 | p[17]) + (p[18] << 8 | p[19]) + 17 + p.Length - 20;
    var udp = DnsPacket.Checksum(p.AsSpan(20), pseudo);
    // A computed 0 is sent as 0xFFFF, because a zero UDP checksum means none was sent.
    if (udp == 0) udp = 0xFFFF;
    p[26] = (byte)(udp >> 8); p[27] = (byte)udp;
    return p;
}
