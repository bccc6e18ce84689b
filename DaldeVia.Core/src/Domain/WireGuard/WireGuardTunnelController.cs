/*
 * Brings a WireGuard tunnel up and down through native calls, and tracks its state as a
 * TunnelStatus that raises an event only when the value changes. StartAsync checks the state,
 * turns the server's client_config into JSON through BuildConfigJson and ParseWgQuickConf, then
 * runs the blocking native Activate on the thread pool. The result code decides whether the state
 * becomes Connected or Failed. StopAsync always ends in Disconnected, and the statistics and
 * health queries ask the native side only while the state is Connected. Whether the library can
 * load is probed once and cached.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;

namespace DaldeVia.Core.Domain.WireGuard
{
    /// <summary>
    /// <see cref="ITunnelController"/> that brings the WireGuard tunnel up/down via the
    /// native <c>daldevia_wg_tunnel.dll</c> (see <c>WireGuardNative</c>).
    /// </summary>
    /// <remarks>
    /// The server hands us a ready-made wg-quick-format <c>.conf</c> inside
    /// <c>connect.client_config</c>; the native wrapper needs that same config expressed as
    /// JSON (fields <c>privkey</c>/<c>pubkey</c>/<c>psk</c>/<c>endpoint</c>/<c>address</c>/
    /// <c>dns</c>/<c>mtu</c>), so this class parses the <c>.conf</c> and re-serializes it
    /// before calling <see cref="WireGuardNative.Activate"/>. When the native DLL can't be
    /// loaded, <see cref="IsAvailable"/> is false.
    /// </remarks>
    public sealed class WireGuardTunnelController : ITunnelController
    {
        /// <summary>
        /// Null until IsAvailable first runs. After that it holds the probe result for the life of
        /// the instance.
        /// </summary>
        private bool? _availableCache;

        public string ProtocolId => "wireguard";

        public bool IsAvailable
        {
            get
            {
                if( _availableCache == null )
                {
                    // Only checks that the library can load. The out handle is discarded.
                    _availableCache = NativeLibrary.TryLoad( "daldevia_wg_tunnel.dll", out _ );
                    ApexLog.D( "WireGuard", $"IsAvailable probe: {_availableCache}" );
                }
                return _availableCache.Value;
            }
        }

        private TunnelStatus _status = TunnelStatus.Disconnected;
        public TunnelStatus Status
        {
            get => _status;
            // Raises StatusChanged only on a real change, so setting the same value twice fires
            // nothing.
            private set
            {
                if( _status == value )
                    return;
                _status = value;
                StatusChanged?.Invoke( value );
            }
        }

        /// <summary>
        /// Raised on whichever thread sets Status. After the ConfigureAwait(false) awaits this can
        /// be a thread-pool thread, so UI subscribers must marshal back themselves.
        /// </summary>
        public event Action<TunnelStatus>? StatusChanged;

        public async Task StartAsync( ConnectResponse config, CancellationToken ct = default )
        {
            // Failed and Disconnecting are allowed through, so a start can be retried after a
            // failure.
            if( Status is TunnelStatus.Connected or TunnelStatus.Connecting )
                throw new InvalidOperationException( "WireGuard tunnel already active or connecting." );

            Status = TunnelStatus.Connecting;
            ApexLog.D( "WireGuard", "StartAsync: building config from client_config" );

            string configJson;
            try
            {
                // Any missing field or parse error is turned into Failed plus an
                // InvalidOperationException. The inner exception is kept.
                configJson = BuildConfigJson( config.ClientConfig );
            }
            catch( Exception e )
            {
                Status = TunnelStatus.Failed;
                ApexLog.E( "WireGuard", "StartAsync: could not build config from server response", e );
                throw new InvalidOperationException( "The server sent an incomplete WireGuard configuration.", e );
            }

            ApexLog.D( "WireGuard", "StartAsync: calling native Activate (off UI thread, up to ~15s)" );

            int rc;
            try
            {
                // The token only stops work that has not started yet. Once the native Activate
                // call is running it cannot be interrupted.
                rc = await Task.Run( () =>
                {
                    ct.ThrowIfCancellationRequested();
                    return WireGuardNative.Activate( configJson );
                }, ct ).ConfigureAwait( false );
            }
            catch
            {
                // Covers cancellation and native exceptions alike. The status becomes Failed and
                // the original exception is rethrown.
                Status = TunnelStatus.Failed;
                throw;
            }

            if( rc != 0 )
            {
                // Read right after the failing call, so the error text belongs to this Activate.
                var err = WireGuardNative.GetLastErrorString();
                Status = TunnelStatus.Failed;
                ApexLog.E( "WireGuard", $"StartAsync: Activate failed, code={rc} error={err}" );
                throw new InvalidOperationException( "Could not start the WireGuard tunnel: " + err );
            }

            Status = TunnelStatus.Connected;
            ApexLog.D( "WireGuard", "StartAsync: tunnel confirmed up" );
        }

        public async Task StopAsync( CancellationToken ct = default )
        {
            // Only Disconnected is a no-op. Stopping from Connecting, Connected, Failed or
            // Disconnecting still calls Deactivate.
            if( Status == TunnelStatus.Disconnected )
            {
                ApexLog.D( "WireGuard", "StopAsync: already disconnected, no-op" );
                return;
            }

            Status = TunnelStatus.Disconnecting;
            ApexLog.D( "WireGuard", "StopAsync: calling native Deactivate (off UI thread)" );

            // The caller's token is ignored, so once Stop begins Deactivate always runs.
            var rc = await Task.Run( () => WireGuardNative.Deactivate(), CancellationToken.None ).ConfigureAwait( false );
            if( rc != 0 )
            {
                var err = WireGuardNative.GetLastErrorString();
                ApexLog.W( "WireGuard", $"StopAsync: Deactivate returned {rc}: {err} (treating as stopped anyway)" );
            }

            // Set whatever the return code was, so the state can always leave an error.
            Status = TunnelStatus.Disconnected;
            ApexLog.D( "WireGuard", "StopAsync: tunnel stopped" );
        }

        /// <summary>
        /// Returns null when not connected, when the native call returns nonzero, or when it
        /// throws. A null result is not zero traffic.
        /// </summary>
        public (long Sent, long Received)? StatisticsSnapshot()
        {
            if( Status != TunnelStatus.Connected )
                return null;
            try
            {
                if( WireGuardNative.GetStats( out var sent, out var received ) != 0 )
                    return null;
                return (sent, received);
            }
            catch( Exception e )
            {
                ApexLog.W( "WireGuard", "StatisticsSnapshot: native call failed: " + e.Message );
                return null;
            }
        }

        public bool IsHealthy()
        {
            if( Status != TunnelStatus.Connected )
                return false;
            try
            {
                // Healthy only if the stored status is Connected and the native side also reports
                // exactly 1.
                return WireGuardNative.IsUp() == 1;
            }
            catch( Exception e )
            {
                ApexLog.W( "WireGuard", "IsHealthy: native call failed: " + e.Message );
                return false;
            }
        }

        /// <summary>
        /// Converts the server's wg-quick-format <c>.conf</c> (in <c>client_config["conf"]</c>)
        /// plus its <c>host</c>/<c>port</c> fields into the JSON shape the native wrapper
        /// expects.
        /// </summary>
        private static string BuildConfigJson( Dictionary<string, JsonElement> clientConfig )
        {
            // Accepts only JSON string values. A number or a null under a required key is treated
            // as missing.
            string Req( string key )
            {
                if( !clientConfig.TryGetValue( key, out var v ) || v.ValueKind != JsonValueKind.String )
                    throw new InvalidOperationException( $"client_config missing required field '{key}'." );
                return v.GetString()!;
            }

            var conf = Req( "conf" );
            var host = Req( "host" );
            if( !clientConfig.TryGetValue( "port", out var portEl ) )
                throw new InvalidOperationException( "client_config missing required field 'port'." );
            // Port may be a JSON number or a numeric string. For example, "51820" gives 51820.
            // GetInt32 throws for numbers that are not Int32, such as 51820.5.
            var port = portEl.ValueKind switch
            {
                JsonValueKind.Number => portEl.GetInt32(),
                JsonValueKind.String when int.TryParse( portEl.GetString(), out var p ) => p,
                _ => throw new InvalidOperationException( "client_config field 'port' is not a valid number." )
            };

            // The host and port from client_config are the only endpoint source, and any Endpoint
            // line in the conf is not read.
            ParseWgQuickConf( conf, out var privateKey, out var address, out var dnsList,
                out var peerPublicKey, out var presharedKey );

            // The anonymous property names become the JSON keys the native side reads. psk is an
            // empty string when the conf has none, and mtu is always 0.
            var obj = new
            {
                privkey = privateKey,
                pubkey = peerPublicKey,
                psk = presharedKey,
                endpoint = $"{host}:{port}",
                address = address,
                dns = dnsList,
                mtu = 0
            };
            return JsonSerializer.Serialize( obj );
        }

        /// <summary>
        /// Minimal wg-quick <c>.conf</c> parser: extracts <c>[Interface]</c>'s PrivateKey,
        /// Address, DNS (possibly comma-separated, possibly multiple lines) and
        /// <c>[Peer]</c>'s PublicKey, PresharedKey. Anything else (ListenPort,
        /// PersistentKeepalive, AllowedIPs, Endpoint — the latter is overridden by the
        /// server's authoritative host:port) is ignored.
        /// </summary>
        private static void ParseWgQuickConf(
            string conf,
            out string privateKey,
            out string address,
            out List<string> dnsList,
            out string peerPublicKey,
            out string presharedKey )
        {
            // These are placeholders. The checks at the end guarantee they hold non-empty values
            // on return.
            privateKey = null!;
            address = null!;
            dnsList = new List<string>();
            peerPublicKey = null!;
            presharedKey = "";

            var section = "";
            // Converts CRLF to LF first, so stray carriage returns do not end up in values.
            foreach( var rawLine in conf.Replace( "\r\n", "\n" ).Split( '\n' ) )
            {
                var line = rawLine.Trim();
                // Comments are recognized only when the whole trimmed line starts with # or ;. An
                // inline comment stays part of the value.
                if( line.Length == 0 || line.StartsWith( "#" ) || line.StartsWith( ";" ) )
                    continue;

                if( line.StartsWith( "[" ) && line.EndsWith( "]" ) )
                {
                    // Section names are lower-cased, so [Interface] and [interface] match. Unknown
                    // sections match no case, and their keys are dropped.
                    section = line.Trim( '[', ']' ).Trim().ToLowerInvariant();
                    continue;
                }

                // The split is at the first '=' only, so base64 padding survives. For example,
                // "PrivateKey = abc=" gives the key "privatekey" and the value "abc=".
                var eq = line.IndexOf( '=' );
                if( eq < 0 )
                    continue;
                // Keys are compared without regard to case.
                var key = line[..eq].Trim().ToLowerInvariant();
                var val = line[(eq + 1)..].Trim();

                switch( section )
                {
                    case "interface":
                        // A single-valued key that appears more than once keeps its last value.
                        if( key == "privatekey" )
                            privateKey = val;
                        else if( key == "address" )
                            address = val;
                        else if( key == "dns" )
                        {
                            // DNS entries add up over several lines and comma lists. For example,
                            // "a, b" followed by "c" gives three entries.
                            foreach( var d in val.Split( ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries ) )
                                dnsList.Add( d );
                        }
                        break;
                    case "peer":
                        if( key == "publickey" )
                            peerPublicKey = val;
                        else if( key == "presharedkey" )
                            presharedKey = val;
                        break;
                }
            }

            // Only the private key, peer public key and address are required. An empty DNS list or
            // a missing PresharedKey is accepted.
            if( string.IsNullOrEmpty( privateKey ) )
                throw new InvalidOperationException( "WireGuard conf is missing [Interface] PrivateKey." );
            if( string.IsNullOrEmpty( peerPublicKey ) )
                throw new InvalidOperationException( "WireGuard conf is missing [Peer] PublicKey." );
            if( string.IsNullOrEmpty( address ) )
                throw new InvalidOperationException( "WireGuard conf is missing [Interface] Address." );
        }
    }
}
