/*
 * Intercepts outbound DNS packets addressed to a virtual resolver. DDR probes are answered locally
 * with NXDOMAIN, while other UDP queries and TCP/53 segments get a real upstream as their
 * destination and go into the tunnel. Replies pass through RewriteInbound. It matches them against
 * pending UDP entries keyed by client port and query id, or TCP entries keyed by client port, and
 * puts the virtual address back as their source. One lock guards the tables, counters and stopped
 * flag. After CancelAll nothing new is intercepted, and entries expire by LastSeen through a scan
 * limited by insert count.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace Vertex.Service.Dns;

public sealed class DnsInterceptor
{
    /// <summary>
    /// Number of inserts, counted across both tables together, between expiry scans in MaybePurge.
    /// </summary>
    public const int PurgeInterval = 64;

    private readonly Action<byte[]> _writeReply;
    private readonly Action<byte[]> _forwardToTunnel;
    private readonly Func<long> _now;
    private readonly long _udpExpiryMs;
    private readonly long _tcpIdleMs;
    /// <summary>
    /// Only the first parsed upstream and the first RU address are kept. The other list entries are
    /// only validated.
    /// </summary>
    private readonly uint _virtualAddr, _upstreamAddr, _ruAddr;
    private readonly int _maxUdpEntries, _maxTcpEntries;
    private readonly object _lock = new();
    /// <summary>
    /// The key packs client port and query id (see UdpKey). The TCP table is keyed by the client's
    /// source port alone.
    /// </summary>
    private readonly Dictionary<int, NatEntry> _udp = new();
    private readonly Dictionary<int, NatEntry> _tcp = new();

    private int _insertsSincePurge;
    private long _intercepted, _ddr, _nat, _natRu, _natReplies;
    private bool _stopped;

    private const int ProtoTcp = 6, TcpFin = 0x01, TcpSyn = 0x02, TcpRst = 0x04;

    public DnsInterceptor(string virtualResolver,
        IReadOnlyList<string> upstreamResolvers, IReadOnlyList<string> ruResolvers,
        Action<byte[]> writeReply, Action<byte[]> forwardToTunnel,
        Func<long>? now = null, int natUdpCap = 512, int natTcpCap = 32,
        long udpExpiryMs = 10_000, long tcpIdleMs = 60_000)
    {
        _writeReply = writeReply;
        _forwardToTunnel = forwardToTunnel;
        // The default clock counts milliseconds, and both TTLs are compared against it, so a
        // supplied clock must use the same scale.
        _now = now ?? (() => Environment.TickCount64);
        _udpExpiryMs = udpExpiryMs;
        _tcpIdleMs = tcpIdleMs;
        // Caps are clamped to at least 1, so a cap of 0 or below still allows one pending entry.
        _maxUdpEntries = Math.Max(1, natUdpCap);
        _maxTcpEntries = Math.Max(1, natTcpCap);
        // A null list falls back to DnsBypass.Resolvers, even though the parameter type is
        // non-nullable.
        ruResolvers ??= DnsBypass.Resolvers;

        var v = DnsPacket.ParseIPv4Literal(virtualResolver);
        if (v is null)
            throw new ArgumentException("DnsInterceptor: virtualResolver must be an IPv4 literal", nameof(virtualResolver));
        _virtualAddr = v.Value;

        var ups = ParseAll(upstreamResolvers) ?? throw new ArgumentException(
            "DnsInterceptor needs at least one valid IPv4 upstream resolver", nameof(upstreamResolvers));
        var ru = ParseAll(ruResolvers) ?? throw new ArgumentException(
            "DnsInterceptor needs at least one valid IPv4 RU resolver", nameof(ruResolvers));
        // Every listed entry is checked against the virtual address, not only the first one that
        // gets used.
        if (ups.Contains(_virtualAddr) || ru.Contains(_virtualAddr))
            throw new ArgumentException("virtual resolver must not be an upstream", nameof(virtualResolver));
        _upstreamAddr = ups[0];
        _ruAddr = ru[0];
    }

    /// <summary>All literals parsed, or null when the list is empty or holds one that isn't an IPv4 literal.</summary>
    private static List<uint>? ParseAll(IReadOnlyList<string> literals)
    {
        if (literals.Count == 0)
            return null;
        var parsed = new List<uint>(literals.Count);
        foreach (var literal in literals)
        {
            var addr = DnsPacket.ParseIPv4Literal(literal);
            if (addr is null)
                return null;
            parsed.Add(addr.Value);
        }
        return parsed;
    }

    public DnsInterceptorStats Stats
    {
        get
        {
            lock (_lock)
                return new DnsInterceptorStats(_intercepted, _ddr, _nat, _natRu, _natReplies, _udp.Count + _tcp.Count);
        }
    }

    public bool TryIntercept(byte[] buf, int len)
    {
        // An out-of-range length would make AsSpan throw, so it is reported as "not intercepted"
        // instead.
        if (len < 0 || len > buf.Length)
            return false;

        var packet = buf.AsSpan(0, len);
        var cls = DnsPacket.ClassifyOutbound(packet, _virtualAddr);
        // Anything other than a UDP query or a TCP flow to the virtual resolver returns false,
        // leaving the packet to the caller.
        return cls.Kind switch
        {
            DnsPacket.OutboundKind.UdpQuery => HandleQuery(cls.Query, packet),
            DnsPacket.OutboundKind.Tcp => NatOutboundTcp(packet, cls.Flow),
            _ => false,
        };
    }

    private bool HandleQuery(DnsPacket.Query query, ReadOnlySpan<byte> packet)
    {
        if (DnsBypass.IsDdrProbe(query.QName))
        {
            bool stopped;
            // The counters and the stopped flag are read together under the lock. The reply is
            // built and written outside it, so _writeReply never runs while the lock is held.
            lock (_lock)
            {
                if (!_stopped)
                {
                    _ddr++;
                    _intercepted++;
                }
                stopped = _stopped;
            }
            if (stopped)
                return false;
            var nx = DnsPacket.NxdomainPayload(query, packet);
            var nreply = DnsPacket.BuildReply(query, nx);
            // If BuildReply yields null nothing is written, but the probe still counts as handled
            // and true is returned.
            if (nreply is not null)
                _writeReply(nreply);
            return true;
        }

        // Only single-question queries can match the bypass list. Any other query goes to the
        // regular upstream.
        var matches = query.QdCount == 1 && DnsBypass.Matches(query.QName);
        return NatOutboundUdp(packet, query.SrcPort, query.Id, matches ? _ruAddr : _upstreamAddr, matches);
    }

    /// <summary>Stop intercepting and drop the pending-reply tables.</summary>
    public void CancelAll()
    {
        lock (_lock)
        {
            _stopped = true;
            _udp.Clear();
            _tcp.Clear();
        }
    }

    public byte[]? RewriteInbound(byte[] buf, int len)
    {
        if (len < 0 || len > buf.Length)
            return null;

        var packet = buf.AsSpan(0, len);
        var parsed = DnsPacket.InspectInbound(packet);
        if (parsed is not { } info)
            return null;

        bool matched;
        lock (_lock)
            matched = InboundHitLocked(info);
        return matched ? DnsPacket.RewriteSource(packet, _virtualAddr) : null;
    }

    private bool InboundHitLocked(DnsPacket.Inbound info)
    {
        if (info.Proto == ProtoTcp)
        {
            var key = info.DstPort;
            // A reply's destination port is the client's source port, and it must come from the
            // upstream recorded for that flow.
            if (!_tcp.TryGetValue(key, out var tcpEntry) || tcpEntry.Upstream != info.SrcIp)
                return false;
            var t = _now();
            // Idle is checked before refreshing. For example, with a LastSeen of 1000 and an idle
            // limit of 60000, a reply at 61000 gives 60000 >= 60000, so the entry is dropped and
            // the reply is not rewritten.
            if (t - tcpEntry.LastSeen >= _tcpIdleMs)
            {
                _tcp.Remove(key); // reused across a TIME_WAIT: the old conversation is gone
                return false;
            }
            if ((info.TcpFlags & TcpRst) != 0)
                _tcp.Remove(key); // aborted: our exchange is over at once
            else
            {
                tcpEntry.LastSeen = t;
                if ((info.TcpFlags & TcpFin) != 0)
                    tcpEntry.FinIn = true;
                // The segment that carries the second FIN is still rewritten (true is returned);
                // only the entry goes away.
                if (tcpEntry.FinIn && tcpEntry.FinOut)
                    _tcp.Remove(key); // both ends closed
            }
        }
        else
        {
            var key = UdpKey(info.DstPort, info.Id);
            if (!_udp.TryGetValue(key, out var udpEntry) || udpEntry.Upstream != info.SrcIp)
                return false;
            // The entry is removed before the expiry check. A late reply is therefore dropped and
            // also clears the entry, and a duplicate reply finds nothing.
            _udp.Remove(key); // one query -> one reply
            if (_now() - udpEntry.LastSeen >= _udpExpiryMs)
                return false;
        }
        _natReplies++;
        return true;
    }

    /// <summary>Rewrites an outbound UDP query to its upstream, records it, and forwards
    /// it into the tunnel as ONE datagram.</summary>
    private bool NatOutboundUdp(ReadOnlySpan<byte> packet, int port, int id, uint upstream, bool isRu)
    {
        var payload = DnsPacket.RewriteDestination(packet, upstream);
        if (payload is null)
            return false;
        // Example: port 1 and id 2 give (1 << 16) | 2 = 65538. The id is masked to 16 bits, so
        // distinct pairs never collide.
        var key = UdpKey(port, id);
        lock (_lock)
        {
            if (_stopped)
                return false;
            var t = _now();
            MaybePurge(t);
            // A repeated query with the same port and id refreshes LastSeen and keeps Created. It
            // is not counted as an insert.
            if (_udp.TryGetValue(key, out var old))
                _udp[key] = new NatEntry(upstream, old.Created, t);
            else
            {
                if (_udp.Count >= _maxUdpEntries)
                    MakeRoom(_udp, _maxUdpEntries, _udpExpiryMs, t);
                _udp[key] = new NatEntry(upstream, t, t);
                _insertsSincePurge++;
            }
            _intercepted++;
            if (isRu) _natRu++; else _nat++;
        }
        // Forwarding happens outside the lock, after the entry exists, so a quick reply can find
        // it.
        _forwardToTunnel(payload);
        return true;
    }

    /// <summary>Rewrites an outbound TCP/53 segment, maintains its conversation entry by
    /// the segment's SYN/FIN/RST, and forwards it ONLY into the tunnel.</summary>
    private bool NatOutboundTcp(ReadOnlySpan<byte> packet, DnsPacket.TcpFlow flow)
    {
        // TCP always targets the primary upstream, never the RU resolver, so the bypass list does
        // not apply to TCP.
        var payload = DnsPacket.RewriteDestination(packet, _upstreamAddr);
        if (payload is null)
            return false;
        var port = flow.SrcPort;

        var rst = (flow.Flags & TcpRst) != 0;
        var syn = (flow.Flags & TcpSyn) != 0;
        var fin = (flow.Flags & TcpFin) != 0;

        lock (_lock)
        {
            if (_stopped)
                return false;
            var t = _now();
            MaybePurge(t);
            _tcp.TryGetValue(port, out var entry);
            // An RST drops the entry whether or not one exists, and the segment is still
            // forwarded.
            if (rst)
                _tcp.Remove(port); // aborted: the flow is over at once
            else if (entry is not null && !syn)
            {
                entry.LastSeen = t; // keepalive
                if (fin)
                    entry.FinOut = true;
                if (entry.FinIn && entry.FinOut)
                    _tcp.Remove(port);
            }
            else
            {
                // Either a SYN or a segment for an unknown port lands here. A SYN on a known port
                // replaces the entry with fresh FIN state, and room is made only when the key is
                // new.
                if (entry is null && _tcp.Count >= _maxTcpEntries)
                    MakeRoom(_tcp, _maxTcpEntries, _tcpIdleMs, t);
                _tcp[port] = new NatEntry(_upstreamAddr, t, t, finOut: fin);
                _insertsSincePurge++;
            }
            _intercepted++;
            _nat++;
        }
        _forwardToTunnel(payload);
        return true;
    }

    /// <summary>Rate-limit the expiry scan: at most once per PurgeInterval inserts across both tables.</summary>
    private void MaybePurge(long t)
    {
        if (_insertsSincePurge < PurgeInterval)
            return;
        _insertsSincePurge = 0;
        PurgeExpired(_udp, _udpExpiryMs, t);
        PurgeExpired(_tcp, _tcpIdleMs, t);
    }

    private static int UdpKey(int port, int id) => (port << 16) | (id & 0xffff);

    /// <summary>Make room for one insert by dropping the newest entry when the table is full.</summary>
    private static void MakeRoom(Dictionary<int, NatEntry> table, int max, long ttl, long t)
    {
        // Expired entries go first. If that frees a slot, no live entry is evicted.
        PurgeExpired(table, ttl, t);
        if (table.Count < max)
            return;
        int? newestKey = null;
        var newestCreated = long.MinValue;
        foreach (var (key, e) in table)
        {
            // The most recently created entry is chosen. With `>=`, ties go to whichever comes
            // later in enumeration order.
            if (e.Created >= newestCreated)
            {
                newestCreated = e.Created;
                newestKey = key;
            }
        }
        if (newestKey is { } k)
            table.Remove(k);
    }

    private static void PurgeExpired(Dictionary<int, NatEntry> table, long ttl, long t)
    {
        // On current .NET, Dictionary allows Remove during enumeration, so entries are dropped in
        // a single pass.
        foreach (var (key, e) in table)
            if (t - e.LastSeen >= ttl)
                table.Remove(key);
    }

    /// <summary>
    /// Upstream is the only source a reply may come from. Created never changes, while LastSeen
    /// drives expiry. FinOut and FinIn record a TCP close in each direction.
    /// </summary>
    private sealed class NatEntry(uint upstream, long created, long lastSeen, bool finOut = false)
    {
        public readonly uint Upstream = upstream;
        public readonly long Created = created;
        public long LastSeen = lastSeen;
        public bool FinOut = finOut;
        public bool FinIn;
    }
}
