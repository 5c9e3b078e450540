/*
 * Holds an immutable snapshot of DNS interception counters and formats it into one compact log
 * fragment.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Vertex.Core;

#pragma warning disable CA1416

namespace Vertex.Service.Dns;

[SupportedOSPlatform("windows")]
public readonly record struct DnsInterceptorStats(
    long Intercepted,
    long Ddr,
    long Nat,
    long NatRu,
    long NatReplies,
    int NatEntries)
{
    /// <summary>
    /// This is the default value, with every counter at zero.
    /// </summary>
    public static readonly DnsInterceptorStats Zero;

    public string ToLogFragment() =>
        $"dns int={Intercepted} ddr={Ddr} nat={Nat} natru={NatRu} natr={NatReplies} natn={NatEntries}";
}
