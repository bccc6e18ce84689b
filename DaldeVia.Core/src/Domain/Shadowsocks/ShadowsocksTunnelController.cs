/*
 * Starts and stops a Shadowsocks VPN tunnel by chaining three local pieces: a SOCKS5+AEAD relay to
 * the configured server, a DNS forwarder pointed at that relay's port, and the native tun2socks
 * engine that feeds a Wintun adapter into the relay. StartAsync brings them up in that order. If
 * any step fails, it stops whatever it already started, sets Failed and throws. StopAsync tears
 * them down in reverse order. Statistics and health checks answer only while the status is
 * Connected.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;

namespace DaldeVia.Core.Domain.Shadowsocks;

/// <summary>
/// Drives the VPN tunnel for a Shadowsocks connection: a local SOCKS5+AEAD
/// relay (<see cref="ShadowsocksSocksServer"/>) and a local DNS forwarder
/// feed the native tun2socks engine (<see cref="Tun2SocksNative"/>).
/// </summary>
public sealed class ShadowsocksTunnelController : ITunnelController
{
    /// <summary>
    /// Null means the probe has not run yet. After the first read of IsAvailable, the DLL load and
    /// AEAD check results are reused.
    /// </summary>
    private bool? _availableCache;
    private const string TunAddress = "10.70.0.2/32";
    /// <summary>
    /// The loopback address handed to tun2socks as the adapter's DNS server.
    /// </summary>
    private static readonly string[] Dns = ["127.0.0.1"];
    private ShadowsocksSocksServer? _socksServer;
    private ShadowsocksDnsForwarder? _dnsForwarder;

    public string ProtocolId => "shadowsocks";
    public bool IsAvailable
    {
        get
        {
            if (_availableCache == null)
            {
                // Two things have to be present at once: the native tun2socks
                // engine DLL and platform support for the AEAD cipher.
                var hasEngine = NativeLibrary.TryLoad("daldevia_wg_tunnel.dll", out _);
                // Only the success flag of TryLoad is kept; the returned handle is discarded.
                _availableCache = hasEngine && ShadowsocksAEAD.IsPlatformSupported;
                ApexLog.D("Shadowsocks",
                    $"IsAvailable probe: dll={hasEngine} aead={ShadowsocksAEAD.IsPlatformSupported} -> {_availableCache}");
            }
            return _availableCache.Value;
        }
    }

    public TunnelStatus Status
    {
        get => _status;
        // Equal values are ignored, so StatusChanged fires once per real transition, not on every
        // assignment.
        private set { if (_status == value) return; _status = value; StatusChanged?.Invoke(value); }
    }
    private TunnelStatus _status = TunnelStatus.Disconnected;

    public event Action<TunnelStatus>? StatusChanged;

    public async Task StartAsync(ConnectResponse config, CancellationToken ct = default)
    {
        // Only these two states are rejected, so a tunnel left in Failed can be started again.
        if (Status is TunnelStatus.Connected or TunnelStatus.Connecting)
            throw new InvalidOperationException("Shadowsocks tunnel already active or connecting.");

        Status = TunnelStatus.Connecting;
        // The whole config rides in ConnectResponse.client_config
        // (host/port/method/password).
        ApexLog.D("Shadowsocks", "StartAsync: reading client_config");
        string host; int port; string method; string password;
        try
        {
            (host, port, method, password) = ReadClientConfig(config.ClientConfig);
        }
        catch (Exception ex)
        {
            Status = TunnelStatus.Failed;
            ApexLog.E("Shadowsocks", "StartAsync: could not read client_config", ex);
            throw new InvalidOperationException("The server sent an incomplete Shadowsocks configuration.", ex);
        }
        // This is checked after parsing, so a config naming another cipher parses cleanly but
        // fails here. The comparison ignores case.
        if (!string.Equals(method, "chacha20-ietf-poly1305", StringComparison.OrdinalIgnoreCase))
        {
            Status = TunnelStatus.Failed;
            throw new InvalidOperationException(
                $"Unsupported Shadowsocks cipher '{method}' (only chacha20-ietf-poly1305 is implemented).");
        }

        ApexLog.D("Shadowsocks", "StartAsync: starting local SOCKS5+AEAD relay");
        var socksServer = new ShadowsocksSocksServer(host, port, password);
        int socksPort;
        try { socksPort = socksServer.Start(); }
        catch (Exception ex)
        {
            Status = TunnelStatus.Failed;
            ApexLog.E("Shadowsocks", "StartAsync: local SOCKS5 relay failed to start", ex);
            throw new InvalidOperationException("Could not start the local Shadowsocks relay.", ex);
        }
        // The field is assigned only after Start succeeds, so StopAsync never stops a relay that
        // did not start.
        _socksServer = socksServer;

        // The forwarder is bound to the port returned by the relay's Start, so it must be created
        // after the relay.
        var dnsForwarder = new ShadowsocksDnsForwarder(socksPort);
        try { dnsForwarder.Start(); }
        catch (Exception ex)
        {
            // Rolls back the relay, the only piece started so far.
            socksServer.Stop();
            _socksServer = null;
            Status = TunnelStatus.Failed;
            ApexLog.E("Shadowsocks", "StartAsync: local DNS forwarder failed to start", ex);
            throw new InvalidOperationException("Could not start the local Shadowsocks DNS forwarder.", ex);
        }
        _dnsForwarder = dnsForwarder;

        var t2sConfigJson = JsonSerializer.Serialize(new
        {
            host,
            server = $"127.0.0.1:{socksPort}",
            address = TunAddress,
            dns = Dns,
            mtu = 1500,
            device = "DaldeViaSS", // Wintun adapter name
        });

        ApexLog.D("Shadowsocks", $"StartAsync: calling native T2SStart (relay on 127.0.0.1:{socksPort})");
        int rc;
        try
        {
            // Runs the blocking native start off the caller's thread. Cancellation is honoured
            // only before Tun2SocksNative.Start begins; a call already in progress is not
            // interrupted.
            rc = await Task.Run(delegate
            {
                ct.ThrowIfCancellationRequested();
                return Tun2SocksNative.Start(t2sConfigJson);
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            dnsForwarder.Stop();
            _dnsForwarder = null;
            socksServer.Stop();
            _socksServer = null;
            Status = TunnelStatus.Failed;
            throw;
        }

        if (rc != 0)
        {
            // The engine's error text is read through the WireGuard native wrapper's last-error
            // call.
            var err = WireGuard.WireGuardNative.GetLastErrorString();
            dnsForwarder.Stop();
            _dnsForwarder = null;
            socksServer.Stop();
            _socksServer = null;
            Status = TunnelStatus.Failed;
            ApexLog.E("Shadowsocks", $"StartAsync: T2SStart failed, code={rc} error={err}");
            throw new InvalidOperationException("Could not start the Shadowsocks tunnel: " + err);
        }
        Status = TunnelStatus.Connected;
        ApexLog.D("Shadowsocks", "StartAsync: tunnel up");
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (Status == TunnelStatus.Disconnected)
        {
            ApexLog.D("Shadowsocks", "StopAsync: already disconnected, no-op");
            return;
        }
        Status = TunnelStatus.Disconnecting;
        ApexLog.D("Shadowsocks", "StopAsync: stopping native tun2socks engine (off UI thread)");
        // CancellationToken.None ignores ct, so a stop request always runs the native stop to
        // completion.
        var rc = await Task.Run(Tun2SocksNative.Stop, CancellationToken.None).ConfigureAwait(false);
        // A nonzero code is only logged. The forwarder and relay are still stopped, and the status
        // still ends at Disconnected.
        if (rc != 0) ApexLog.W("Shadowsocks", $"StopAsync: T2SStop returned {rc} (treating as stopped anyway)");
        // The forwarder depends on the relay's port, so it is stopped first, the reverse of start
        // order.
        _dnsForwarder?.Stop();
        _dnsForwarder = null;
        _socksServer?.Stop();
        _socksServer = null;
        Status = TunnelStatus.Disconnected;
        ApexLog.D("Shadowsocks", "StopAsync: tunnel stopped");
    }

    public (long Sent, long Received)? StatisticsSnapshot()
    {
        // Returns null rather than zeros, so callers can tell "not connected" from "no traffic".
        if (Status != TunnelStatus.Connected) return null;
        return TunAdapterStats.Read();
    }

    public bool IsHealthy()
    {
        if (Status != TunnelStatus.Connected) return false;
        // Only a native result of exactly 1 counts as up.
        try { return Tun2SocksNative.IsUp() == 1; }
        catch (Exception ex)
        {
            ApexLog.W("Shadowsocks", "IsHealthy: native call failed: " + ex.Message);
            return false;
        }
    }

    private static (string Host, int Port, string Method, string Password) ReadClientConfig(System.Collections.Generic.Dictionary<string, JsonElement> clientConfig)
    {
        string Req(string key)
        {
            // A key that is present but not a JSON string, such as a number, is reported as
            // missing.
            if (!clientConfig.TryGetValue(key, out var v) || v.ValueKind != JsonValueKind.String)
                throw new InvalidOperationException($"client_config missing required field '{key}'.");
            return v.GetString()!;
        }
        var host = Req("host");
        if (!clientConfig.TryGetValue("port", out var portElem))
            throw new InvalidOperationException("client_config missing required field 'port'.");
        // GetInt32 throws unless the element is an integral JSON number within Int32 range, so a
        // port sent as the string "8388" fails here. StartAsync turns that into its
        // incomplete-configuration error.
        var port = portElem.GetInt32();
        var method = Req("method");
        var password = Req("password");
        return (host, port, method, password);
    }
}
