using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Data.Repository;

namespace DaldeVia.Core.Domain;

/// <summary>Lifecycle status reported by an <see cref="ITunnelController"/>.</summary>
public enum TunnelStatus
{
    /// <summary>
    /// This is the default value, so a new controller starts Disconnected, and StopAsync is a no-op
    /// until a start.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    /// <summary>
    /// Neither controller leaves Failed on its own; only a new StartAsync or a StopAsync does.
    /// </summary>
    Failed,
}

/// <summary>
/// One implementation per protocol family.
/// </summary>
public interface ITunnelController
{
    string ProtocolId { get; }
    bool IsAvailable { get; }
    TunnelStatus Status { get; }
    event Action<TunnelStatus>? StatusChanged;
    Task StartAsync(ConnectResponse config, CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Cumulative (sent, received) bytes since the current tunnel started, or null if
    /// this controller doesn't expose stats.
    /// </summary>
    (long Sent, long Received)? StatisticsSnapshot();

    /// <summary>
    /// True when the tunnel reports itself as up and healthy.
    /// </summary>
    bool IsHealthy();
}
