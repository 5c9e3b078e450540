using System.Net;

namespace Vertex.Service.Dns;

/// <summary>
///     Works on the raw IPv4 packets of the DNS relay: it reads questions, builds replies and rewrites addresses. It does
///     no I/O of its own; it only handles packets.
/// </summary>
/// <remarks>
///     Addresses and checksums are always computed, never recalled. An IP header checksum covers the source and
///     destination addresses, so a rewrite that skipped the checksum would produce packets that get dropped.
/// </remarks>
public static class DnsPacket
{
    /// <summary>The largest DNS payload that <see cref="BuildReply" /> will wrap in a reply datagram.</summary>
    public const int MaxReplyPayload = 1472;

    private const int MaxJumps = 8;
    private const int MaxNameLength = 253;
    private const int MaxLabelLength = 63;

    private const int ProtoTcp = 6;
    private const int ProtoUdp = 17;

    private const int DnsPort = 53;

    private static bool TryIpv4Head(ReadOnlySpan<byte> buf, out int ihl, out int total, out int proto)
    {
        ihl = 0;
        total = 0;
        proto = 0;
        if (buf.Length < 20)
        {
            return false;
        }

        var version = buf[0] >> 4;
        if (version != 4)
        {
            return false;
        }

        // IHL counts 32-bit words, so a value of 5 gives a 20-byte header with no options.
        ihl = (buf[0] & 0x0F) * 4;
        if (ihl < 20)
        {
            return false;
        }

        total = Be16(buf, 2);
        // A total length shorter than the header, or longer than the bytes received, marks a
        // truncated or malformed packet.
        if (total > buf.Length || total < ihl)
        {
            return false;
        }

        // Fragments carry no transport header, so they are not handled.
        if ((buf[6] & 0x3F) != 0 || buf[7] != 0)
        {
            return false;
        }

        proto = buf[9];
        return true;
    }

    /// <summary>Classifies an outbound packet and extracts the query it asks, if any.</summary>
    /// <remarks>
    ///     A UDP datagram to port 53 yields its parsed query. A TCP segment to port 53 yields only its flow, because the
    ///     query is not read from it.
    /// </remarks>
    public static Outbound ClassifyOutbound(ReadOnlySpan<byte> buf, uint expectedDst)
    {
        if (!TryIpv4Head(buf, out var ihl, out var total, out var proto))
        {
            return Outbound.None;
        }

        // The address is compared as a big-endian 32-bit value, the same form that
        // ParseIPv4Literal returns.
        if (Be32(buf, 16) != expectedDst)
        {
            return Outbound.None;
        }

        if (proto == ProtoTcp)
        {
            return TryTcpToPort53(buf, ihl, total, out var tcpFlow)
                ? new(OutboundKind.Tcp, null, tcpFlow)
                : Outbound.None;
        }

        if (proto != ProtoUdp)
        {
            return Outbound.None;
        }

        var query = UdpQuery(buf, ihl, total);
        return query is null ? Outbound.None : new(OutboundKind.UdpQuery, query, default);
    }

    /// <summary>
    ///     Reads the question out of an IPv4 UDP datagram addressed to port 53, or returns null if it is not one.
    /// </summary>
    /// <remarks>
    ///     Any destination is accepted, not only the resolver.
    /// </remarks>
    public static Query? ParseQuery(ReadOnlySpan<byte> buf)
    {
        if (!TryIpv4Head(buf, out var ihl, out var total, out var proto) || proto != ProtoUdp)
        {
            return null;
        }

        return UdpQuery(buf, ihl, total);
    }

    /// <summary>
    ///     Extracts a query only when it is addressed to the given IPv4 destination.
    /// </summary>
    public static Query? ParseQuery(ReadOnlySpan<byte> buf, uint expectedDst)
    {
        if (!TryIpv4Head(buf, out var ihl, out var total, out var proto) || proto != ProtoUdp)
        {
            return null;
        }

        return Be32(buf, 16) != expectedDst ? null : UdpQuery(buf, ihl, total);
    }

    private static Query? UdpQuery(ReadOnlySpan<byte> buf, int udp, int total)
    {
        // The smallest usable datagram is an 8-byte UDP header plus a 12-byte DNS header, counted
        // from the end of the IP header.
        if (total < udp + 8 + 12)
        {
            return null;
        }

        if (Be16(buf, udp + 2) != DnsPort)
        {
            return null;
        }

        var udpLen = Be16(buf, udp + 4);
        // The UDP length is trusted only when it fits inside the IP total length, so trailing
        // padding beyond it never becomes DNS data.
        if (udpLen < 8 + 12 || udp + udpLen > total)
        {
            return null;
        }

        var dnsStart = udp + 8;
        var dnsEnd = udp + udpLen;

        var flags = buf[dnsStart + 2];
        // The high bit is QR and the next four are the opcode, so only standard queries (QR=0,
        // opcode 0) are accepted and responses are ignored.
        if ((flags & 0x80) != 0 || (flags >> 3 & 0x0F) != 0)
        {
            return null;
        }

        var qdCount = Be16(buf, dnsStart + 4);
        if (qdCount < 1)
        {
            return null;
        }

        var qName = ReadQName(buf, dnsStart + 12, dnsStart, dnsEnd, out var nameEnd);
        if (qName is null)
        {
            return null;
        }

        // QTYPE and QCLASS take the four bytes after the name; both must lie inside the UDP length
        // even though they are not read.
        var questionEnd = nameEnd + 4;
        if (questionEnd > dnsEnd)
        {
            return null;
        }

        // Id is big-endian on the wire; qtype/qclass are not read.
        return new Query(
            Be16(buf, dnsStart),
            qdCount,
            qName,
            Be32(buf, 12),
            Be32(buf, 16),
            Be16(buf, udp),
            dnsStart,
            dnsEnd,
            questionEnd);
    }

    internal static string? ReadQName(ReadOnlySpan<byte> buf, int start, int dnsStart, int dnsEnd, out int end)
    {
        end = -1;
        var name = new System.Text.StringBuilder(32);
        var cur = start;
        var jumps = 0;
        var restore = -1;

        while (true)
        {
            if (cur < dnsStart || cur >= dnsEnd)
            {
                return null;
            }

            var len = buf[cur];
            if (len == 0)
            {
                cur++;
                break;
            }

            if ((len & 0xC0) != 0)
            {
                // A two-bit prefix of 10 or 01 is an extended label and no current specification assigns it meaning.
                if ((len & 0xC0) != 0xC0 || cur + 1 >= dnsEnd)
                {
                    return null;
                }

                // The low six bits of the length byte and the next byte form a 14-bit offset from
                // the start of the DNS message, so 0xC0 0x0C points 12 bytes in, just past the
                // header.
                var target = dnsStart + (((len & 0x3F) << 8) | buf[cur + 1]);

                // A compression pointer may only refer earlier, which both keeps the walk terminating and rules out loops.
                if (jumps >= MaxJumps || target >= cur)
                {
                    return null;
                }

                // Only the first pointer sets where the name ends in the packet, because later
                // jumps move within earlier bytes and never extend the question.
                if (restore < 0)
                {
                    restore = cur + 2;
                }

                jumps++;
                cur = target;
                continue;
            }

            if (len > MaxLabelLength || cur + 1 + len > dnsEnd)
            {
                return null;
            }

            if (name.Length > 0)
            {
                name.Append('.');
            }

            // The limit is checked before the label's bytes are appended, so an overlong name is
            // rejected without building it.
            if (name.Length + len > MaxNameLength)
            {
                return null;
            }

            for (var i = cur + 1; i < cur + 1 + len; i++)
            {
                var c = buf[i];

                // Restricted to visible US-ASCII so "api.x." and "API.x." are one name and no NUL or TAB slips into a log line.
                // ASCII is checked on the raw byte, before lower-casing.
                if (c <= 0x20 || c >= 0x7F || c == '.')
                {
                    return null;
                }

                if (c >= 'A' && c <= 'Z')
                {
                    c = (byte)(c | 0x20);
                }

                name.Append((char)c);
            }

            cur += 1 + len;
        }

        // After a pointer the name ends two bytes after that first pointer; otherwise it ends just
        // past the terminating zero byte.
        end = restore >= 0 ? restore : cur;
        return name.ToString();
    }

    /// <summary>
    ///     Parses a dotted IPv4 literal, or returns null when the text is not one.
    /// </summary>
    public static uint? ParseIPv4Literal(string s)
    {
        var parts = s.Split('.');
        if (parts.Length != 4)
        {
            return null;
        }

        uint value = 0;
        foreach (var part in parts)
        {
            if (part.Length == 0 || part.Length > 3)
            {
                return null;
            }

            // Some parsers read a leading "0" as octal. Such parts are rejected so that no two parsers can disagree
            // about the address.
            if (part.Length > 1 && part[0] == '0')
            {
                return null;
            }

            var octet = 0;
            foreach (var ch in part)
            {
                if (ch is < '0' or > '9')
                {
                    return null;
                }

                // At most three digits are allowed, so the value stays below 1000 before the range
                // check.
                octet = (octet * 10) + ch - '0';
            }

            if (octet > 255)
            {
                return null;
            }

            value = (value << 8) | (uint)octet;
        }

        return value;
    }

    /// <summary>Builds a complete IPv4 UDP datagram that carries <c>dnsPayload</c> back to the asker as if sent by the resolver.</summary>
    /// <returns>
    ///     The finished datagram, or null when the payload exceeds <see cref="MaxReplyPayload" />.
    /// </returns>
    public static byte[]? BuildReply(Query query, ReadOnlySpan<byte> dnsPayload)
    {
        if (dnsPayload.Length > MaxReplyPayload)
        {
            return null;
        }

        var udpLen = 8 + dnsPayload.Length;
        var total = 20 + udpLen;
        var packet = new byte[total];

        packet[0] = 0x45; // version 4, IHL 5
        packet[1] = 0x00;
        Put16(packet, 2, total);
        Put16(packet, 4, 0); // identification
        Put16(packet, 6, 0); // flags and fragment offset
        packet[8] = 64; // TTL
        packet[9] = ProtoUdp;
        Put16(packet, 10, 0); // header checksum, filled in below
        // Source and destination are swapped so the reply appears to come from the address the
        // query was sent to.
        Put32(packet, 12, query.DstIp); // "from the asker's view"
        Put32(packet, 16, query.SrcIp);

        var udp = 20;
        Put16(packet, udp, DnsPort);
        Put16(packet, udp + 2, query.SrcPort);
        Put16(packet, udp + 4, udpLen);
        Put16(packet, udp + 6, 0); // checksum, filled in below
        if (dnsPayload.Length > 0)
        {
            dnsPayload.CopyTo(packet.AsSpan(udp + 8));
        }

        // The IP header checksum covers only the 20 header bytes and is computed while its own
        // field is still zero.
        Put16(packet, 10, Checksum(packet.AsSpan(0, 20)));

        // The UDP pseudo-header sums the two addresses as four 16-bit words, the protocol number
        // and the UDP length; the IP header is not part of this checksum.
        long pseudo = 0;
        pseudo += Be16(packet, 12);
        pseudo += Be16(packet, 14);
        pseudo += Be16(packet, 16);
        pseudo += Be16(packet, 18);
        pseudo += ProtoUdp;
        pseudo += udpLen;
        var udpSum = Checksum(packet.AsSpan(udp, total - udp), pseudo);

        // RFC 768: a transmitted checksum of zero means "none", so a computed zero is sent as all ones.
        if (udpSum == 0)
        {
            udpSum = 0xFFFF;
        }

        Put16(packet, udp + 6, udpSum);

        return packet;
    }

    /// <summary>
    ///     Echoes the asker's own question back as a response with RCODE=3 (name error).
    /// </summary>
    public static byte[] NxdomainPayload(Query query, ReadOnlySpan<byte> packet)
    {
        // Only the header and the first question are copied, so the answer carries the asker's id
        // and exactly one question and nothing after it.
        var qp = packet.Slice(query.DnsStart, query.QuestionEnd - query.DnsStart).ToArray();
        // The QR bit is set and RD is copied from the question, while the opcode, AA and TC bits
        // are cleared.
        qp[2] = (byte)(0x80 | (qp[2] & 0x01));
        // 0x83 sets RA and puts RCODE 3 in the low four bits.
        qp[3] = 0x83;
        Put16(qp, 4, 1); // QDCOUNT=1
        Put16(qp, 6, 0);
        Put16(qp, 8, 0);
        Put16(qp, 10, 0);
        return qp;
    }

    /// <summary>
    ///     Recognises a TCP segment addressed to port 53, or returns null if it is not one.
    /// </summary>
    public static TcpFlow? ParseTcpToPort53(ReadOnlySpan<byte> buf)
    {
        if (!TryIpv4Head(buf, out var ihl, out var total, out var proto) || proto != ProtoTcp)
        {
            return null;
        }

        return TryTcpToPort53(buf, ihl, total, out var flow) ? flow : null;
    }

    /// <summary>A TCP segment carries no length beyond the IP total length, which is already bounded by <c>total</c>.</summary>
    private static bool TryTcpToPort53(ReadOnlySpan<byte> buf, int ihl, int total, out TcpFlow flow)
    {
        flow = default;
        if (total < ihl + 20)
        {
            return false;
        }

        if (Be16(buf, ihl + 2) != DnsPort)
        {
            return false;
        }

        // Byte 13 of the TCP header holds the flags, such as SYN and FIN.
        flow = new(Be32(buf, 12), Be32(buf, 16), Be16(buf, ihl), buf[ihl + 13]);
        return true;
    }

    /// <summary>
    ///     Reads what is needed to decide whether an inbound packet is a reply from port 53.
    /// </summary>
    /// <remarks>
    ///     For UDP the DNS id is read as well; for TCP the segment's flags are read instead.
    /// </remarks>
    public static Inbound? InspectInbound(ReadOnlySpan<byte> buf)
    {
        if (!TryIpv4Head(buf, out var ihl, out var total, out var proto))
        {
            return null;
        }

        if (proto == ProtoUdp)
        {
            if (total < ihl + 8 + 12 || Be16(buf, ihl) != DnsPort)
            {
                return null;
            }

            var udpLen = Be16(buf, ihl + 4);
            if (udpLen < 8 + 12 || ihl + udpLen > total)
            {
                return null;
            }

            // For UDP the 16-bit DNS id follows the 8-byte UDP header, and TcpFlags is left at
            // zero.
            return new(ProtoUdp, Be32(buf, 12), Be32(buf, 16), DnsPort, Be16(buf, ihl + 2), Be16(buf, ihl + 8), 0);
        }

        if (proto != ProtoTcp)
        {
            return null;
        }

        if (total < ihl + 20 || Be16(buf, ihl) != DnsPort)
        {
            return null;
        }

        return new(ProtoTcp, Be32(buf, 12), Be32(buf, 16), DnsPort, Be16(buf, ihl + 2), 0, buf[ihl + 13]);
    }

    /// <summary>
    ///     Copies the packet with its destination set to the given address, recomputing the IP checksum
    ///     and the transport checksum.
    /// </summary>
    public static byte[]? RewriteDestination(ReadOnlySpan<byte> buf, uint newIp)
    {
        return RewriteAddress(buf, 16, newIp);
    }

    /// <summary>
    ///     Copies a reply with its source set to the given address, recomputing the IP checksum and the transport
    ///     checksum.
    /// </summary>
    public static byte[]? RewriteSource(ReadOnlySpan<byte> buf, uint newIp)
    {
        return RewriteAddress(buf, 12, newIp);
    }

    internal static byte[]? RewriteAddress(ReadOnlySpan<byte> buf, int offset, uint newIp)
    {
        if (!TryIpv4Head(buf, out var ihl, out var total, out var proto))
        {
            return null;
        }

        // The transport header must be at least long enough to reach the checksum field that is
        // about to be updated.
        var hasPorts = proto == ProtoTcp ? total >= ihl + 20
            : proto == ProtoUdp && total >= ihl + 8;
        if (!hasPorts)
        {
            return null;
        }

        // The input is copied, so the caller's buffer is never changed.
        var packet = buf.ToArray();
        var oldHi = Be16(packet, offset);
        var oldLo = Be16(packet, offset + 2);
        var newHi = (int)(newIp >> 16) & 0xFFFF;
        var newLo = (int)newIp & 0xFFFF;

        Put32(packet, offset, newIp);
        // Only the four address bytes change, so each checksum is updated from the old and new
        // halves instead of being summed again.
        Put16(packet, 10, IncrementalChecksum(Be16(packet, 10), oldHi, oldLo, newHi, newLo));

        if (proto == ProtoUdp)
        {
            var udpCheck = ihl + 6;
            var existing = Be16(packet, udpCheck);

            // Zero means the sender omitted the checksum entirely, which is legal for IPv4 UDP and must stay zero
            // rather than be invented.
            if (existing != 0)
            {
                var sum = IncrementalChecksum(existing, oldHi, oldLo, newHi, newLo);
                // A result of zero would read as "no checksum", so it is sent as all ones, as in
                // BuildReply.
                if (sum == 0)
                {
                    sum = 0xFFFF;
                }

                Put16(packet, udpCheck, sum);
            }
        }
        else
        {
            var tcpCheck = ihl + 16;
            // A TCP checksum is mandatory and also covers the pseudo-header addresses, so it is
            // always updated.
            Put16(packet, tcpCheck, IncrementalChecksum(Be16(packet, tcpCheck), oldHi, oldLo, newHi, newLo));
        }

        return packet;
    }

    /// <summary>RFC 1624 eqn 3: HC' = ~(~HC + ~m + m'), with two 16-bit folds.</summary>
    internal static int IncrementalChecksum(int old, int oldHi, int oldLo, int newHi, int newLo)
    {
        // For example, with old checksum 0x1234 the first term is 0xEDCB; each changed word adds
        // its complement and its new value.
        long sum = (~old) & 0xFFFF;
        sum += (~oldHi & 0xFFFF) + newHi;
        sum += (~oldLo & 0xFFFF) + newLo;

        // Folding the carries back in keeps the sum within 16 bits; two folds are always enough
        // for three 16-bit terms.
        while (sum >> 16 != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (~(int)sum) & 0xFFFF;
    }

    /// <summary>Internet checksum over a buffer, folding an extra seed in for the UDP pseudo-header.</summary>
    public static int Checksum(ReadOnlySpan<byte> buf, long initial = 0)
    {
        return ~OnesComplementSum(buf, initial) & 0xFFFF;
    }

    internal static int OnesComplementSum(ReadOnlySpan<byte> buf, long initial = 0)
    {
        long sum = initial;
        int i = 0;
        var n = buf.Length;
        while (i + 1 < n)
        {
            sum += (buf[i] << 8) | buf[i + 1];
            i += 2;
        }

        // An odd trailing byte is treated as the high byte of a word padded with zero.
        if (i < n)
        {
            sum += buf[i] << 8;
        }

        // Carries are folded back in until none remain, which yields the ones' complement sum; for
        // example 0x1FFFE folds to 0xFFFF.
        while ((sum >> 16) != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (int)sum;
    }

    private static int Be16(ReadOnlySpan<byte> buf, int at)
    {
        return (buf[at] << 8) | buf[at + 1];
    }

    private static uint Be32(ReadOnlySpan<byte> buf, int at)
    {
        return ((uint)buf[at] << 24) | ((uint)buf[at + 1] << 16) | ((uint)buf[at + 2] << 8) | buf[at + 3];
    }

    private static void Put16(Span<byte> buf, int at, int v)
    {
        buf[at] = (byte)(v >> 8);
        buf[at + 1] = (byte)v;
    }

    private static void Put32(Span<byte> buf, int at, uint v)
    {
        buf[at] = (byte)(v >> 24);
        buf[at + 1] = (byte)(v >> 16);
        buf[at + 2] = (byte)(v >> 8);
        buf[at + 3] = (byte)v;
    }

    public sealed record Query(int Id, int QdCount, string QName, uint SrcIp, uint DstIp, int SrcPort, int DnsStart, int DnsEnd, int QuestionEnd)
    {
        /// <summary>The DNS message alone, with the IP and UDP headers stripped.</summary>
        public byte[] DnsPayload(ReadOnlySpan<byte> packet)
        {
            return packet.Slice(DnsStart, DnsEnd - DnsStart).ToArray();
        }
    }

    public readonly record struct Inbound(int Proto, uint SrcIp, uint DstIp, int SrcPort, int DstPort, int Id, int TcpFlags);

    public readonly record struct TcpFlow(uint SrcIp, uint DstIp, int SrcPort, int Flags);

    public readonly record struct Outbound(OutboundKind Kind, Query? Query, TcpFlow Flow)
    {
        public static readonly Outbound None = new(OutboundKind.None, null, default);
    }

    public enum OutboundKind
    {
        None = 0,
        UdpQuery = 1,
        Tcp = 2
    }
}
