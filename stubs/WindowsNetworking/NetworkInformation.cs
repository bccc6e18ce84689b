// STAND-IN for WinRT's Windows.Networking.Connectivity, used only off Windows, where that API
// cannot load. It holds just the members NetworkMonitor calls and computes its answers from
// System.Net.NetworkInformation: an interface that is up with a gateway has InternetAccess,
// one that is up without a gateway LocalAccess; NetworkChange raises NetworkStatusChanged.
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Windows.Networking.Connectivity;

public enum NetworkConnectivityLevel { None = 0, LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

public delegate void NetworkStatusChangedEventHandler(object? sender);

public static class NetworkInformation
{
    private static NetworkStatusChangedEventHandler? _changed;

    public static event NetworkStatusChangedEventHandler NetworkStatusChanged
    {
        add
        {
            if (_changed is null)
            {
                NetworkChange.NetworkAddressChanged += Raise;
                NetworkChange.NetworkAvailabilityChanged += Raise;
            }
            _changed += value;
        }
        remove
        {
            _changed -= value;
            if (_changed is null)
            {
                NetworkChange.NetworkAddressChanged -= Raise;
                NetworkChange.NetworkAvailabilityChanged -= Raise;
            }
        }
    }

    private static void Raise(object? sender, EventArgs e) => _changed?.Invoke(null);

    /// <summary>One profile per interface that is up, loopback left out.</summary>
    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                         && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(ni => new ConnectionProfile(ni))
            .ToList();
}

public sealed class ConnectionProfile
{
    private readonly NetworkInterface _nic;

    internal ConnectionProfile(NetworkInterface nic)
    {
        _nic = nic;
        NetworkAdapter = new NetworkAdapter(nic);
    }

    public NetworkAdapter? NetworkAdapter { get; }

    public NetworkConnectivityLevel GetNetworkConnectivityLevel()
    {
        var gateways = _nic.GetIPProperties().GatewayAddresses;
        return gateways.Any(g => g.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            ? NetworkConnectivityLevel.InternetAccess
            : NetworkConnectivityLevel.LocalAccess;
    }
}

public sealed class NetworkAdapter
{
    internal NetworkAdapter(NetworkInterface nic)
    {
        // The Windows adapter id is a GUID; interface ids here are names, so one is derived.
        NetworkAdapterId = Guid.TryParse(nic.Id, out var id) ? id : StableGuid(nic.Id);
    }

    public Guid NetworkAdapterId { get; }

    private static Guid StableGuid(string text) =>
        new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
}
