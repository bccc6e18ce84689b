using System.Collections.Generic;
using System.Linq;

namespace DaldeVia.Core.Domain;

/// <summary>Maps a protocol id to its controller, mirroring Android's TunnelRegistry.</summary>
public sealed class TunnelRegistry
{
    private readonly Dictionary<string, ITunnelController> _controllers =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A second controller with the same id, ignoring case, replaces the first.
    /// </summary>
    public void Register(ITunnelController controller) => _controllers[controller.ProtocolId] = controller;

    /// <summary>
    /// Lookup ignores case, and an unknown id gives null.
    /// </summary>
    public ITunnelController? For(string protocolId) =>
        _controllers.TryGetValue(protocolId, out var c) ? c : null;

    /// <summary>Protocol ids whose tunnel runtime is bundled in this build.</summary>
    public IReadOnlyList<string> AvailableProtocols =>
        _controllers.Values.Where(c => c.IsAvailable).Select(c => c.ProtocolId).ToList();

    public bool IsEmpty => _controllers.Count == 0;
}
