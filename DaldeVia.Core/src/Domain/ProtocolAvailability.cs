/*
 * Holds the fixed list of protocol ids this build can connect with and filters server-offered ids
 * against it by lowercasing them.
 */
using System.Collections.Generic;
using System.Linq;

namespace DaldeVia.Core.Domain;

// Which protocols this build can connect with.
public static class ProtocolAvailability
{
    public static readonly IReadOnlyList<string> All =
        new[] { "wireguard", "ikev2_ipsec", "shadowsocks", "xray", "apexcore", "hysteria2" };

    /// <summary>
    /// proto must be non-null; "WireGuard" matches because only the input is lowercased and the
    /// list is already lowercase.
    /// </summary>
    public static bool IsSupported(string proto) =>
        All.Contains(proto.ToLowerInvariant());

    /// <summary>
    /// Keeps input order and duplicates, dropping only unknown ids.
    /// </summary>
    public static List<string> Supported(IEnumerable<string> list) =>
        list.Where(IsSupported).ToList();
}
