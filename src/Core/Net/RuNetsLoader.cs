using System.Net;
using System.Net.Sockets;

namespace Vertex.Core.Net;

/// <summary>
/// Reads the CIDR entries of the RU network lists.
/// </summary>
public static class RuNetsLoader
{
    /// <summary>
    /// Parses "a.b.c.d/n" with n from 0 to 32. The address is returned as written, bits beyond the
    /// prefix included, so the caller masks it. Anything else gives false and a null network.
    /// </summary>
    public static bool TryParseCidr(string cidr, out IPAddress? network, out byte prefix)
    {
        network = null;
        prefix = 0;
        int slash = cidr.IndexOf('/');
        if (slash < 0) return false;
        // Callers read four address bytes, so only IPv4 is accepted.
        if (!IPAddress.TryParse(cidr.AsSpan(0, slash), out IPAddress? address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return false;
        if (!byte.TryParse(cidr.AsSpan(slash + 1), out byte bits) || bits > 32) return false;
        network = address;
        prefix = bits;
        return true;
    }
}
