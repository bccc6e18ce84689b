/*
 * Runs an Xray tunnel through the native bridge. StartAsync reads the server's client_config,
 * reserves a free loopback port, and has XrayConfigBuilder produce xray-core JSON with a SOCKS
 * inbound on that port. It then wraps that JSON with TUN settings into a start request handed to
 * XrayNative.Start on a worker thread. Status moves Disconnected to Connecting to Connected or
 * Failed, and StopAsync passes through Disconnecting back to Disconnected. StatusChanged fires
 * only on real transitions. Traffic counters come from TunAdapterStats, and health comes from the
 * native up-check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Domain.WireGuard;

namespace DaldeVia.Core.Domain.Xray;

internal static class XrayConfigBuilder
{
    // Builds the embedded xray-core JSON config in memory: a loopback SOCKS inbound
    // feeding the REALITY-protected vless outbound, plus a direct outbound.
    public static string Build(
        string host,
        int port,
        string uuid,
        string realityPbk,
        string shortId,
        string sni,
        string flow,
        int localSocksPort)
    {
        // Optional flow is added only when non-empty, so an absent or empty flow never appears as
        // an empty key.
        var user = new JsonObject
        {
            ["id"] = uuid,
            ["encryption"] = "none",
        };
        // Only include the key when the server actually pushed a flow value.
        if (!string.IsNullOrEmpty(flow))
            user["flow"] = flow;

        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["tag"] = "socks-in",
                    ["listen"] = "127.0.0.1",
                    ["port"] = localSocksPort,
                    ["protocol"] = "socks",
                    ["settings"] = new JsonObject { ["udp"] = true, ["auth"] = "noauth" },
                    ["sniffing"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["destOverride"] = new JsonArray("http", "tls", "quic"),
                    },
                },
            },
            ["outbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // The first outbound, "proxy", is vless over TCP with REALITY using the
                    // server's public key, short id and SNI. The second, "direct", sends traffic
                    // out without a proxy.
                    ["tag"] = "proxy",
                    ["protocol"] = "vless",
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["address"] = host,
                                ["port"] = port,
                                ["users"] = new JsonArray { user },
                            },
                        },
                    },
                    ["streamSettings"] = new JsonObject
                    {
                        ["network"] = "tcp",
                        ["security"] = "reality",
                        ["realitySettings"] = new JsonObject
                        {
                            ["serverName"] = sni,
                            ["fingerprint"] = "chrome",
                            ["publicKey"] = realityPbk,
                            ["shortId"] = shortId,
                            ["show"] = false,
                        },
                    },
                },
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
            },
        };

        return root.ToJsonString();
    }
}

public sealed class XrayTunnelController : ITunnelController
{
    public string ProtocolId => "xray";

    // Cached probe of whether the native bridge library can be loaded.
    private bool? _availableCache;
    public bool IsAvailable
    {
        get
        {
            // Probes once per instance; later reads reuse the cached result, including a failed
            // one.
            if (_availableCache is not null) return _availableCache.Value;
            // Checks that the shared bridge library loads, the same library WireGuardNative binds
            // to.
            bool ok = System.Runtime.InteropServices.NativeLibrary.TryLoad(
                "daldevia_wg_tunnel.dll", out _);
            ApexLog.D("Xray", $"IsAvailable probe: {ok}");
            return (_availableCache = ok).Value;
        }
    }

    private TunnelStatus _status = TunnelStatus.Disconnected;
    public TunnelStatus Status
    {
        get => _status;
        // Assigning the current value is a no-op, so listeners see each state only once per
        // change.
        private set { if (_status == value) return; _status = value; StatusChanged?.Invoke(value); }
    }
    public event Action<TunnelStatus>? StatusChanged;

    private const string TunAddress = "10.70.0.2/32";
    private static readonly string[] Dns = { "1.1.1.1", "9.9.9.9" };

    public async Task StartAsync(ConnectResponse config, CancellationToken ct = default)
    {
        // Only Connected and Connecting are rejected, so a restart from Failed is allowed.
        if (Status is TunnelStatus.Connected or TunnelStatus.Connecting)
            throw new InvalidOperationException("Xray tunnel already active or connecting.");

        Status = TunnelStatus.Connecting;
        ApexLog.D("Xray", "StartAsync: reading client_config");

        string host;
        int port;
        string uuid, realityPbk, shortId, sni, flow;
        try
        {
            (host, port, uuid, realityPbk, shortId, sni, flow) = ReadClientConfig(config.ClientConfig);
        }
        catch (Exception ex)
        {
            // A malformed config leaves the controller Failed and is rethrown as a single
            // InvalidOperationException wrapping the cause.
            Status = TunnelStatus.Failed;
            ApexLog.E("Xray", "StartAsync: could not read client_config", ex);
            throw new InvalidOperationException("The server sent an incomplete Xray configuration.", ex);
        }

        // The port is freed before xray-core binds it, so the same number feeds both the socks
        // inbound and tun_socks_addr.
        int localSocksPort = FindEphemeralPort();
        string xrayJson = XrayConfigBuilder.Build(host, port, uuid, realityPbk, shortId, sni, flow, localSocksPort);

        // proxy_server_ip carries the server host alongside the TUN address, DNS servers and MTU
        // 1500.
        var startReq = new
        {
            xray_config = xrayJson,
            proxy_server_ip = host,
            tun_socks_addr = $"127.0.0.1:{localSocksPort}",
            tun_ipv4 = TunAddress,
            dns_servers = Dns,
            mtu = 1500,
            device_name = "DaldeViaXray", // distinct wintun device name; must not collide with "DaldeVia" (WG) device
        };

        string startConfigJson = JsonSerializer.Serialize(startReq);
        ApexLog.D("Xray", $"StartAsync: calling native XRStart (xray-core socks-in on 127.0.0.1:{localSocksPort})");
        int rc;
        try
        {
            // Cancellation is honored only before the native call starts. A cancelled token makes
            // Task.Run throw, which the catch below turns into Failed.
            rc = await Task.Run(() => { ct.ThrowIfCancellationRequested(); return XrayNative.Start(startConfigJson); }, ct)
                           .ConfigureAwait(false);
        }
        catch
        {
            Status = TunnelStatus.Failed;
            throw;
        }
        if (rc != 0)
        {
            // The error text is read from the bridge's shared last-error export.
            string err = WireGuardNative.GetLastErrorString();
            Status = TunnelStatus.Failed;
            ApexLog.E("Xray", $"StartAsync: XRStart failed, code={rc} error={err}");
            throw new InvalidOperationException($"Could not start the Xray tunnel: {err}");
        }

        Status = TunnelStatus.Connected;
        ApexLog.D("Xray", "StartAsync: tunnel up");
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (Status == TunnelStatus.Disconnected)
        {
            ApexLog.D("Xray", "StopAsync: already disconnected, no-op");
            return;
        }

        // Any state except Disconnected, including Failed, runs the native stop.
        Status = TunnelStatus.Disconnecting;
        ApexLog.D("Xray", "StopAsync: stopping native xray-core + tun2socks (off UI thread)");
        // The native stop call can block; never run it on the caller's (possibly UI) thread.
        int rc = await Task.Run(XrayNative.Stop).ConfigureAwait(false);
        // A nonzero code is only logged, and the status still becomes Disconnected.
        if (rc != 0)
            ApexLog.W("Xray", $"StopAsync: XRStop returned {rc} (treating as stopped anyway)");

        Status = TunnelStatus.Disconnected;
        ApexLog.D("Xray", "StopAsync: tunnel stopped");
    }

    /// <summary>Live TUN-adapter Sent/Received counters (see TunAdapterStats).
    /// Null if the tunnel isn't connected or the adapter can't be found/read.</summary>
    public (long Sent, long Received)? StatisticsSnapshot()
    {
        // Only a Connected tunnel reports counters; otherwise the adapter is not read.
        if (Status != TunnelStatus.Connected) return null;
        return TunAdapterStats.Read();
    }

    public bool IsHealthy()
    {
        // Returns false without calling the native bridge when the tunnel is not Connected, and
        // also when the native call throws.
        if (Status != TunnelStatus.Connected) return false;
        try
        {
            // The native bridge's own up-check is authoritative here.
            return XrayNative.IsUp() == 1;
        }
        catch (Exception ex)
        {
            ApexLog.W("Xray", "IsHealthy: native call failed: " + ex.Message);
            return false;
        }
    }

    // Binds an ephemeral loopback TCP port and reads back what the OS assigned,
    // then releases it for xray-core's socks-in inbound to bind. Tiny TOCTOU window,
    // but localSocksPort is only used for that one local xray->tun2socks hop, not
    // exposed outside this process/machine.
    private static int FindEphemeralPort()
    {
        // Binding port 0 makes the OS pick a free ephemeral port, which is read back before the
        // listener is closed.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static (string host, int port, string uuid, string realityPbk, string shortId, string sni, string flow)
        ReadClientConfig(Dictionary<string, JsonElement> clientConfig)
    {
        // Requires the key to hold a JSON string; a missing key or any other value kind throws and
        // names the key.
        string Req(string key)
        {
            if (!clientConfig.TryGetValue(key, out JsonElement v) || v.ValueKind != JsonValueKind.String)
                throw new InvalidOperationException($"client_config missing required field '{key}'.");
            return v.GetString()!;
        }

        string host = Req("host");
        if (!clientConfig.TryGetValue("port", out JsonElement pv)) throw new InvalidOperationException("client_config missing required field 'port'.");
        // Port must be present; GetInt32 throws when the value is not a number or does not fit an
        // int.
        int port = pv.GetInt32();
        string uuid = Req("uuid");
        string realityPbk = Req("reality_pbk");
        string shortId = Req("short_id");
        string sni = Req("sni");
        // Flow is optional, and an absent or non-string value becomes "", which the builder then
        // omits.
        string flow = clientConfig.TryGetValue("flow", out JsonElement fv) && fv.ValueKind == JsonValueKind.String ? fv.GetString()! : "";
        return (host, port, uuid, realityPbk, shortId, sni, flow);
    }
}
