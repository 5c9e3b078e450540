/*
 * Decides whether a DNS query name falls under a fixed domain list or under the resolver.arpa
 * zone. It accepts the name either as a string or as raw bytes. Both lists are turned into ASCII
 * byte arrays once, when the type is initialised, and both matchers compare against those arrays.
 * A name matches when it equals an entry or ends with a dot followed by that entry, and the
 * comparison is byte-exact.
 */
using System.Text;

namespace Vertex.Service.Dns;

public static class DnsBypass
{
    public const string VirtualResolver = "198.18.0.53";
    public static readonly IReadOnlyList<string> Domains =
        ["gosuslugi.ru", "mos.ru"];
    public static readonly IReadOnlyList<string> Resolvers =
        ["77.88.8.8", "77.88.8.1"];
    public static readonly IReadOnlyList<string> UpstreamResolvers =
        ["1.1.1.1", "8.8.8.8"];
    /// <summary>
    /// Static initialisers run in textual order, so Domains must stay declared above this field or
    /// ToAscii would receive null.
    /// </summary>
    private static readonly byte[][] DomainBytes = ToAscii(Domains);
    private static readonly byte[][] DdrZoneBytes = ToAscii(["resolver.arpa"]);

    private static byte[][] ToAscii(IReadOnlyList<string> list)
    {
        var result = new byte[list.Count][];
        for (var i = 0; i < list.Count; i++)
            result[i] = Encoding.ASCII.GetBytes(list[i]);
        return result;
    }

    public static bool IsDdrProbe(string qname) => SuffixMatch(qname, DdrZoneBytes);
    public static bool IsDdrProbe(ReadOnlySpan<byte> qname) => SuffixMatch(qname, DdrZoneBytes);
    public static bool Matches(string qname) => SuffixMatch(qname, DomainBytes);
    public static bool Matches(ReadOnlySpan<byte> qname) => SuffixMatch(qname, DomainBytes);

    private static bool SuffixMatch(string qname, byte[][] list)
    {
        var qlen = qname.Length;
        // An empty name never matches, even against an empty entry.
        if (qlen == 0) return false;
        for (var i = 0; i < list.Length; i++)
        {
            var d = list[i];
            var dlen = d.Length;
            // Names shorter than an entry are skipped, which keeps the dot index below
            // non-negative.
            if (qlen == dlen)
            {
                if (RegionEquals(qname, 0, d)) return true;
            }
            else if (qlen > dlen)
            {
                var dot = qlen - dlen - 1;
                if (qname[dot] == '.' && RegionEquals(qname, dot + 1, d))
                    return true;
            }
        }

        return false;
    }

    private static bool SuffixMatch(ReadOnlySpan<byte> qname, byte[][] list)
    {
        var qlen = qname.Length;
        if (qlen == 0) return false;
        for (var i = 0; i < list.Length; i++)
        {
            var d = list[i];
            var dlen = d.Length;
            if (qlen == dlen)
            {
                if (qname.SequenceEqual(d)) return true;
            }
            else if (qlen > dlen)
            {
                var dot = qlen - dlen - 1;
                if (qname[dot] == (byte)'.' && qname.Slice(dot + 1).SequenceEqual(d))
                    return true;
            }
        }

        return false;
    }

    private static bool RegionEquals(string qname, int from, byte[] d)
    {
        // The callers guarantee that from plus d.Length never exceeds qname.Length, so no bounds
        // check is needed here.
        for (var i = 0; i < d.Length; i++)
            if (qname[from + i] != d[i]) return false;
        return true;
    }
}
