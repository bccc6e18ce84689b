/*
 * Starts and stops a tunnel through a native library and reports its state. StartAsync reads the
 * server's client_config, picks a free loopback port for the SOCKS5 listener, and packs all
 * settings into one JSON string. It passes that string to the native start call on a worker
 * thread. Status moves to Connecting and then to Connected or Failed, and each real change raises
 * StatusChanged. StopAsync, StatisticsSnapshot and IsHealthy all branch on that same Status field.
 * StartAsync throws if Status is already Connected or Connecting.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Domain.WireGuard;

namespace DaldeVia.Core.Domain.Hysteria2
{
    public sealed class Hysteria2TunnelController : ITunnelController
    {
        private static readonly string[] Dns = { "1.1.1.1", "9.9.9.9" };
        private const string TunAddress = "10.70.0.2/32";

        /// <summary>
        /// Null until IsAvailable is first read; after that the probe result is reused, so a
        /// library that appears later is not detected by this instance.
        /// </summary>
        private bool? _availableCache;
        private TunnelStatus _status;

        public string ProtocolId => "hysteria2";

        public bool IsAvailable
        {
            get
            {
                if (_availableCache is null)
                {
                    _availableCache = NativeLibrary.TryLoad("daldevia_wg_tunnel.dll", out _);
                    ApexLog.D("Hysteria2", $"IsAvailable probe: {_availableCache}");
                }
                return _availableCache.Value;
            }
        }

        public TunnelStatus Status
        {
            get => _status;
            private set
            {
                // Only an actual change raises StatusChanged, so assigning the current value again
                // notifies nobody.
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
            // Failed and Disconnecting pass this check, so a new start may follow a failed
            // attempt.
            if (Status is TunnelStatus.Connected or TunnelStatus.Connecting)
                throw new InvalidOperationException("Hysteria2 tunnel already active or connecting.");

            Status = TunnelStatus.Connecting;
            ApexLog.D("Hysteria2", "StartAsync: reading client_config");

            string host, sni, obfsPassword, pinSha256;
            int port;
            bool insecure;
            string auth;
            // Any read error, such as a missing field or a non-numeric port, sets Status to Failed
            // and is rethrown wrapped, with the original as the inner exception.
            try
            {
                (host, port, auth, obfsPassword, sni, insecure, pinSha256) = ReadClientConfig(config.ClientConfig);
            }
            catch (Exception ex)
            {
                Status = TunnelStatus.Failed;
                ApexLog.E("Hysteria2", "StartAsync: could not read client_config", ex);
                throw new InvalidOperationException("The server sent an incomplete Hysteria2 configuration.", ex);
            }

            // The port is released before this method returns, and only its number travels on, as
            // socks5_port in the JSON below.
            int socksPort = FindEphemeralPort();

            var startConfigJson = JsonSerializer.Serialize(new
            {
                server_host = host,
                server_port = port,
                auth,
                obfs_password = obfsPassword,
                sni,
                insecure,
                pin_sha256 = pinSha256,
                socks5_port = socksPort,
                tun_address_cidr = TunAddress,
                dns_servers = Dns,
                mtu = 1500,
                network_name = "DaldeViaHY2",
            });

            ApexLog.D("Hysteria2", "StartAsync: calling native HYStart");

            int rc;
            try
            {
                // The token is checked only before the native call begins. A token cancelled
                // before that point throws, which the catch below turns into Failed. Once Start is
                // running it is not interrupted.
                rc = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return Hysteria2Native.Start(startConfigJson);
                }, ct).ConfigureAwait(false);
            }
            catch
            {
                // Status becomes Failed before the exception is rethrown unchanged, whether the
                // cause was cancellation or the native call.
                Status = TunnelStatus.Failed;
                throw;
            }

            if (rc != 0)
            {
                // A non-zero return code means the start failed. The message comes from
                // WireGuardNative's last-error accessor and is put into the thrown exception.
                string err = WireGuardNative.GetLastErrorString();
                Status = TunnelStatus.Failed;
                ApexLog.E("Hysteria2", $"StartAsync: HYStart failed, code={rc} error={err}");
                throw new InvalidOperationException("Could not start the Hysteria2 tunnel: " + err);
            }

            Status = TunnelStatus.Connected;
            ApexLog.D("Hysteria2", "StartAsync: tunnel up");
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            if (Status == TunnelStatus.Disconnected)
            {
                ApexLog.D("Hysteria2", "StopAsync: already disconnected, no-op");
                return;
            }
            Status = TunnelStatus.Disconnecting;
            ApexLog.D("Hysteria2", "StopAsync: stopping native hysteria2 + tun2socks (off UI thread)");

            // The caller's token is not passed, so teardown cannot be skipped. A non-zero result
            // is only logged, and Status still ends as Disconnected.
            int rc = await Task.Run(Hysteria2Native.Stop, CancellationToken.None).ConfigureAwait(false);
            if (rc != 0)
                ApexLog.W("Hysteria2", $"StopAsync: HYStop returned {rc} (treating as stopped anyway)");

            Status = TunnelStatus.Disconnected;
            ApexLog.D("Hysteria2", "StopAsync: tunnel stopped");
        }

        public (long Sent, long Received)? StatisticsSnapshot()
        {
            // Returning null outside Connected keeps "no data" distinct from real zero counts.
            if (Status != TunnelStatus.Connected) return null;
            return TunAdapterStats.Read();
        }

        public bool IsHealthy()
        {
            if (Status != TunnelStatus.Connected) return false;
            try
            {
                // Only a native result of exactly 1 counts as up. Any other value, or an
                // exception, reports unhealthy.
                return Hysteria2Native.IsUp() == 1;
            }
            catch (Exception ex)
            {
                ApexLog.W("Hysteria2", $"IsHealthy: native call failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Grabs a port the OS considers free right now.
        /// </summary>
        private static int FindEphemeralPort()
        {
            // Binding to port 0 lets the OS choose a port. Reading LocalEndpoint after Start gives
            // the number it chose.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static (string host, int port, string auth, string obfsPassword, string sni, bool insecure, string pinSha256)
            ReadClientConfig(Dictionary<string, JsonElement> cfg)
        {
            // Accepts only JSON string values; a missing key, a number or a null throws with the
            // key's name.
            string Req(string key)
            {
                if (!cfg.TryGetValue(key, out var v) || v.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException($"client_config missing required field '{key}'.");
                return v.GetString()!;
            }

            string host = Req("host");
            // Only the key's presence is checked here; GetInt32 throws if the value is not an
            // integer that fits in 32 bits.
            int port = cfg.TryGetValue("port", out var p) ? p.GetInt32() : throw new InvalidOperationException("client_config missing required field 'port'.");
            string auth = Req("password");

            // Optional fields: a missing or non-string obfs_password or pin_sha256 becomes an
            // empty string.
            string obfsPassword = cfg.TryGetValue("obfs_password", out var o) && o.ValueKind == JsonValueKind.String
                ? o.GetString()! : "";
            string sni = Req("sni");
            // insecure is true only for the JSON literal true; the string "true" or the number 1
            // give false.
            bool insecure = cfg.TryGetValue("insecure", out var ins) && ins.ValueKind == JsonValueKind.True;
            string pinSha256 = cfg.TryGetValue("pin_sha256", out var pin) && pin.ValueKind == JsonValueKind.String
                ? pin.GetString()! : "";

            return (host, port, auth, obfsPassword, sni, insecure, pinSha256);
        }
    }
}
