using System.Net;
using System.Net.Sockets;
using DaldeVia.Core.Core;

namespace DaldeVia.Core.Domain.Shadowsocks
{
    /// <summary>
    /// Tiny loopback DNS forwarder for the Shadowsocks tunnel: the tunnel interface's
    /// DNS points at 127.0.0.1:53 here; this class forwards each query over DNS-over-TCP
    /// (RFC 1035 §4.2.2) through the already-running local SOCKS5 proxy to a
    /// real upstream (<see cref="Upstream"/>), and writes the response back.
    /// </summary>
    internal sealed class ShadowsocksDnsForwarder
    {
        /// <summary>
        /// Must be an IPv4 literal, because the CONNECT request copies exactly four address bytes
        /// with address type 0x01.
        /// </summary>
        private const string Upstream = "1.1.1.1";
        private const int DnsPort = 53;

        private readonly int _socksPort;
        private UdpClient? _udp;
        private CancellationTokenSource? _cts;

        public ShadowsocksDnsForwarder( int socksPort )
        {
            _socksPort = socksPort;
        }

        /// <summary>Starts listening on 127.0.0.1:53 (UDP, the standard DNS-over-UDP transport).</summary>
        public void Start()
        {
            // If another socket already holds loopback port 53, the SocketException propagates out
            // of Start.
            _udp = new UdpClient( new IPEndPoint( IPAddress.Loopback, DnsPort ) );
            // A stray ICMP port-unreachable for one of our outgoing queries would otherwise
            // surface as a SocketException on the next ReceiveAsync; turn that off.
            try
            {
                _udp.Client.IOControl( unchecked((int)0x9800000C), new byte[4], null );
            }
            catch( Exception e )
            {
                ApexLog.W( "ShadowsocksDns", "could not disable UDP connreset: " + e.Message );
            }

            _cts = new CancellationTokenSource();
            ApexLog.D( "ShadowsocksDns", "forwarder listening on 127.0.0.1:53 (DNS-over-TCP via SOCKS)" );
            // Fire-and-forget: the loop ends through _cts or through Stop disposing _udp, and it
            // logs its own failures.
            _ = ServeLoopAsync( _udp, _cts.Token );
        }

        public void Stop()
        {
            try
            {
                // Cancel comes before dispose so the loop exits through cancellation; a dispose
                // seen first also ends it.
                _cts?.Cancel();
            }
            catch { }
            try
            {
                _udp?.Dispose();
            }
            catch { }
            _udp = null;
            _cts = null;
        }

        private async Task ServeLoopAsync( UdpClient udp, CancellationToken ct )
        {
            while( !ct.IsCancellationRequested )
            {
                UdpReceiveResult req;
                try
                {
                    req = await udp.ReceiveAsync( ct ).ConfigureAwait( false );
                }
                catch( OperationCanceledException )
                {
                    break;
                }
                catch( ObjectDisposedException )
                {
                    break;
                }
                catch( SocketException e )
                {
                    // Socket errors count as transient: wait 20 ms and keep listening. Only
                    // cancellation, disposal or other exceptions end the loop.
                    ApexLog.W( "ShadowsocksDns", "receive failed (continuing): " + e.Message );
                    try
                    {
                        await Task.Delay( 20, ct ).ConfigureAwait( false ); // brief back-off before trying again
                    }
                    catch( OperationCanceledException )
                    {
                        break;
                    }
                    continue;
                }
                catch( Exception e )
                {
                    ApexLog.W( "ShadowsocksDns", "receive failed: " + e.Message );
                    break;
                }

                // Handle each query without blocking the loop — one slow upstream
                // exchange (connect+SOCKS5+read+write) shouldn't gate the next query.
                _ = HandleQueryAsync( udp, req.Buffer, req.RemoteEndPoint, ct );
            }
        }

        /// <summary>
        /// Handlers share the loop's token, so Stop also cancels lookups in flight. A send on a
        /// disposed socket lands in the catch.
        /// </summary>
        private async Task HandleQueryAsync( UdpClient udp, byte[] query, IPEndPoint from, CancellationToken ct )
        {
            try
            {
                var response = await ResolveOverSocksAsync( query, ct ).ConfigureAwait( false );
                // Null marks a refused SOCKS reply or a zero length; the client gets no answer and
                // may retry.
                if( response != null && response.Length > 0 )
                    await udp.SendAsync( response, response.Length, from ).ConfigureAwait( false );
            }
            catch( Exception e )
            {
                // Best-effort: a dropped/timed-out DNS query is the client's to retry, not a
                // fatal condition for the tunnel — log and move on.
                ApexLog.D( "ShadowsocksDns", "query dropped: " + e.GetType().Name + ": " + e.Message );
            }
        }

        /// <summary>
        /// One query over TCP to <see cref="Upstream"/>:53, via the local SOCKS5 proxy,
        /// using DNS-over-TCP framing (2-byte big-endian length prefix before each message).
        /// </summary>
        private async Task<byte[]?> ResolveOverSocksAsync( byte[] query, CancellationToken ct )
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource( ct );
            // One 10-second cap covers the whole exchange for a query, from connect to the last
            // response byte.
            timeoutCts.CancelAfter( TimeSpan.FromSeconds( 10 ) );
            var token = timeoutCts.Token;

            // One TCP connection per query; disposing it on return ends the SOCKS session.
            using var sock = new TcpClient();
            await sock.ConnectAsync( IPAddress.Loopback, _socksPort, token ).ConfigureAwait( false );
            var stream = sock.GetStream();

            // SOCKS5 bare handshake: greeting (no auth) → connect to Upstream:53.
            await stream.WriteAsync( new byte[] { 0x05, 0x01, 0x00 }, token ).ConfigureAwait( false );
            var greet = new byte[2];
            await ReadFullyAsync( stream, greet, token ).ConfigureAwait( false );
            // Requires version 5 and method 0x00 (no authentication); a proxy that picks any other
            // method gets null.
            if( greet[0] != 0x05 || greet[1] != 0x00 )
                return null;

            var addrBytes = IPAddress.Parse( Upstream ).GetAddressBytes();
            // The port goes in network byte order: 53 becomes 0x00, 0x35.
            var connectRequest = new byte[] { 0x05, 0x01, 0x00, 0x01, addrBytes[0], addrBytes[1], addrBytes[2], addrBytes[3], (byte)(DnsPort >> 8), (byte)DnsPort };
            await stream.WriteAsync( connectRequest, token ).ConfigureAwait( false );

            // Reply: VER REP RSV ATYP BND.ADDR BND.PORT — we don't care about the value, only that
            // it ended well (REP == 0), then we need to drain exactly ATYP-sized bytes off the wire
            // before reading our actual DNS response off it.
            var rhdr = new byte[4];
            await ReadFullyAsync( stream, rhdr, token ).ConfigureAwait( false );
            if( rhdr[1] != 0x00 )
                return null;
            var atyp = rhdr[3];
            // Bytes left after the 4-byte header: IPv4 gives 4+2 = 6, IPv6 gives 16+2 = 18, and a
            // domain gives one length byte plus that length plus 2 (length 11 means 13 more).
            // Unknown types skip nothing.
            var skip = atyp == 0x01 ? 4 + 2 : atyp == 0x04 ? 16 + 2 : atyp == 0x03 ? -1 : 0;
            if( skip == -1 )
            {
                var lenByte = new byte[1];
                await ReadFullyAsync( stream, lenByte, token ).ConfigureAwait( false );
                skip = lenByte[0] + 2; // bound name + port
            }
            if( skip > 0 )
            {
                var skipBuf = new byte[skip];
                await ReadFullyAsync( stream, skipBuf, token ).ConfigureAwait( false );
            }

            // DNS-over-TCP: each query gets a 2-byte length prefix, and the response comes
            // back the same way.
            var framed = new byte[2 + query.Length];
            // Big-endian prefix: a 300-byte query starts with 0x01, 0x2C.
            framed[ 0 ] = (byte)(query.Length >> 8);
            framed[ 1 ] = (byte)(query.Length & 0xFF);
            Buffer.BlockCopy( query, 0, framed, 2, query.Length );
            await stream.WriteAsync( framed, token ).ConfigureAwait( false );

            var lenBuf = new byte[2];
            await ReadFullyAsync( stream, lenBuf, token ).ConfigureAwait( false );
            // Two bytes give 0 to 65535, so in practice only a zero length is rejected below.
            var respLen = (lenBuf[0] << 8) | lenBuf[1];
            if( respLen <= 0 || respLen > 65535 )
                return null;

            var resp = new byte[respLen];
            await ReadFullyAsync( stream, resp, token ).ConfigureAwait( false );
            return resp;
        }

        private static async Task ReadFullyAsync( NetworkStream stream, byte[] buffer, CancellationToken ct )
        {
            var offset = 0;
            while( offset < buffer.Length )
            {
                var read = await stream.ReadAsync( buffer.AsMemory( offset ), ct ).ConfigureAwait( false );
                // ReadAsync returning 0 means the peer closed; without this throw the loop would
                // spin forever on a short stream.
                if( read <= 0 )
                    throw new IOException( "stream closed while reading" );
                offset += read;
            }
        }
    }
}
