using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Domain.WireGuard;

namespace DaldeVia.Core.Domain.ApexCore
{
    /// <summary>
    /// ApexCore: the SSH-based engine behind <see cref="ApexCoreNative"/>. Key-only auth with a
    /// raw Ed25519 secret key and a pinned host-key fingerprint; the engine owns its TUN adapter.
    /// </summary>
    public sealed class ApexCoreTunnelController : ITunnelController
    {
        private static readonly string[] Dns = { "1.1.1.1", "9.9.9.9" };

        private bool? _availableCache;
        private TunnelStatus _status;

        public string ProtocolId => "apexcore";

        public bool IsAvailable
        {
            get
            {
                if (_availableCache is null)
                {
                    _availableCache = NativeLibrary.TryLoad("daldevia_wg_tunnel.dll", out _);
                    ApexLog.D("ApexCore", $"IsAvailable probe: {_availableCache}");
                }
                return _availableCache.Value;
            }
        }

        public TunnelStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    StatusChanged?.Invoke(value);
                }
            }
        }

        public event Action<TunnelStatus>? StatusChanged;

        public async Task StartAsync(DaldeVia.Core.Data.Model.ConnectResponse config, CancellationToken ct = default)
        {
            if (Status is TunnelStatus.Connected or TunnelStatus.Connecting)
                throw new InvalidOperationException("ApexCore tunnel already active or connecting.");

            Status = TunnelStatus.Connecting;
            ApexLog.D("ApexCore", "StartAsync: reading client_config");

            string startConfigJson;
            try
            {
                var kv = ReadClientConfig(config.ClientConfig);
                startConfigJson = JsonSerializer.Serialize(new
                {
                    server_host = kv.host,
                    server_port = kv.port,
                    username = kv.username,
                    private_key = kv.privateKey,
                    host_key_fingerprint = kv.hostKeyFingerprint,
                    ipv4 = kv.ipv4,
                    dns_servers = Dns,
                    mtu = 1500,
                    network_name = "DaldeViaAC",
                });
            }
            catch (Exception ex)
            {
                Status = TunnelStatus.Failed;
                ApexLog.E("ApexCore", "StartAsync: could not read client_config", ex);
                throw new InvalidOperationException("The server sent an incomplete ApexCore configuration.", ex);
            }

            ApexLog.D("ApexCore", "StartAsync: calling native ACStart");

            int rc;
            try
            {
                rc = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return ApexCoreNative.Start(startConfigJson);
                }, ct).ConfigureAwait(false);
            }
            catch
            {
                Status = TunnelStatus.Failed;
                throw;
            }

            if (rc != 0)
            {
                string err = WireGuardNative.GetLastErrorString();
                Status = TunnelStatus.Failed;
                ApexLog.E("ApexCore", $"StartAsync: ACStart failed, code={rc} error={err}");
                throw new InvalidOperationException("Could not start the ApexCore tunnel: " + err);
            }

            Status = TunnelStatus.Connected;
            ApexLog.D("ApexCore", "StartAsync: tunnel up");
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            if (Status == TunnelStatus.Disconnected)
            {
                ApexLog.D("ApexCore", "StopAsync: already disconnected, no-op");
                return;
            }
            Status = TunnelStatus.Disconnecting;
            ApexLog.D("ApexCore", "StopAsync: stopping native ApexCore (off UI thread)");

            int rc = await Task.Run(ApexCoreNative.Stop, CancellationToken.None).ConfigureAwait(false);
            if (rc != 0)
                ApexLog.W("ApexCore", $"StopAsync: ACStop returned {rc} (treating as stopped anyway)");

            Status = TunnelStatus.Disconnected;
            ApexLog.D("ApexCore", "StopAsync: tunnel stopped");
        }

        public (long Sent, long Received)? StatisticsSnapshot()
        {
            if (Status != TunnelStatus.Connected) return null;
            return TunAdapterStats.Read();
        }

        public bool IsHealthy()
        {
            if (Status != TunnelStatus.Connected) return false;
            try
            {
                return ApexCoreNative.IsUp() == 1;
            }
            catch (Exception ex)
            {
                ApexLog.W("ApexCore", $"IsHealthy: native call failed: {ex.Message}");
                return false;
            }
        }

        private static (string host, int port, string username, string privateKey, string hostKeyFingerprint, string ipv4)
            ReadClientConfig(Dictionary<string, JsonElement> cfg)
        {
            string Req(string key)
            {
                if (!cfg.TryGetValue(key, out var v) || v.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException($"client_config missing required field '{key}'.");
                return v.GetString()!;
            }

            string host = Req("host");
            int port = cfg.TryGetValue("port", out var p) ? p.GetInt32() : throw new InvalidOperationException("client_config missing required field 'port'.");
            string username = Req("username");
            string privateKey = Req("private_key");
            string hostKeyFingerprint = Req("host_key_fingerprint");
            string ipv4 = cfg.TryGetValue("ipv4", out var ip) && ip.ValueKind == JsonValueKind.String
                ? ip.GetString()! : "";

            return (host, port, username, privateKey, hostKeyFingerprint, ipv4);
        }
    }
}
