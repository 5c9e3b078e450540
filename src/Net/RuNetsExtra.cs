using System.Net;

namespace Vertex.Service.Net;

/// <summary>
/// Static list of additional IPv4 CIDR blocks treated as Russian networks.
/// </summary>
public static class RuNetsExtra
{
    /// <summary>
    /// CIDR strings (IPv4 only) that are always treated as RU.
    /// </summary>
    public static readonly IReadOnlyList<string> Cidrs = new[]
    {
        "176.106.144.182/32",
        "47.246.133.0/24",
        "109.207.0.0/20",
    };

    /// <summary>
    /// Returns the first element of <paramref name="cidrs"/> containing
    /// <paramref name="ip"/>, or null when none does or the address is not IPv4.
    /// </summary>
    public static string? FirstCovering(IEnumerable<string> cidrs, IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        // IPv6 addresses yield 16 bytes and never match.
        if (b.Length != 4) return null;
        // Pack the first octet as most significant so the masks line up with the prefix.
        uint n = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];

        foreach (string cidr in cidrs)
        {
            // Entries that fail to parse are skipped, and the search continues.
            if (!Vertex.Core.Net.RuNetsLoader.TryParseCidr(cidr, out IPAddress? network, out byte prefix))
                continue;
            byte[] nb = network!.GetAddressBytes();
            uint nn = ((uint)nb[0] << 24) | ((uint)nb[1] << 16) | ((uint)nb[2] << 8) | nb[3];
            // C# takes a uint shift count modulo 32, so prefix 0 needs its own zero mask. Prefix
            // 20 gives 0xFFFFF000.
            uint mask = prefix == 0 ? 0u : 0xFFFFFFFF << (32 - prefix);
            if ((n & mask) == (nn & mask)) return cidr;
        }
        return null;
    }
}
