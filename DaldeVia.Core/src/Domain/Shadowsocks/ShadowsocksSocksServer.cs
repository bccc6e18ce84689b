using System.Net;
using System.Net.Sockets;
using DaldeVia.Core.Core;

namespace DaldeVia.Core.Domain.Shadowsocks
{
    /// <summary>
    /// Local SOCKS5 relay for the Shadowsocks tunnel: listens on a free 127.0.0.1 port
    /// (no-auth greeting, CONNECT with IPv4, domain and IPv6 targets), opens a TCP connection
    /// to the Shadowsocks server per client, and relays both directions through
    /// <see cref="ShadowsocksAEAD"/> — the target address in SOCKS address form first, then
    /// the payload. tun2socks and <see cref="ShadowsocksDnsForwarder"/> are its clients.
    /// </summary>
    internal sealed class ShadowsocksSocksServer
    {
        /// <summary>
        /// These are the SOCKS5 version byte and the reply codes used in REP: 0x00 succeeded, 0x01
        /// general failure, 0x07 command not supported, 0x08 address type not supported.
        /// </summary>
        private const byte Version = 0x05;
        private const byte ReplySucceeded = 0x00;
        private const byte ReplyGeneralFailure = 0x01;
        private const byte ReplyCommandNotSupported = 0x07;
        private const byte ReplyAddressTypeNotSupported = 0x08;

        private readonly string _host;
        private readonly int _port;
        private readonly ShadowsocksAEAD _aead;
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Nothing connects here. The upstream host and port are only dialled per client in
        /// HandleClientAsync.
        /// </summary>
        public ShadowsocksSocksServer( string host, int port, string password )
        {
            _host = host;
            _port = port;
            _aead = new ShadowsocksAEAD( password );
        }

        /// <summary>Starts listening and returns the 127.0.0.1 port clients connect to.</summary>
        public int Start()
        {
            // Port 0 asks the OS for any free port, and the real one is read back from
            // LocalEndpoint after Start.
            var listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            _listener = listener;
            _cts = new CancellationTokenSource();
            // The accept loop is not awaited. It ends through the token, or through the exceptions
            // Stop causes by stopping the listener.
            _ = AcceptLoopAsync( listener, _cts.Token );
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            ApexLog.D( "ShadowsocksSocks", $"relay listening on 127.0.0.1:{port} -> {_host}:{_port}" );
            return port;
        }

        /// <summary>
        /// Cancelling first lets relays blocked on reads or writes end. Stopping the listener makes
        /// a pending accept throw, which the loop treats as its exit. The empty catches let Stop
        /// run twice or before Start.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cts?.Cancel();
            }
            catch { }
            try
            {
                _listener?.Stop();
            }
            catch { }
            _listener = null;
            _cts = null;
        }

        private async Task AcceptLoopAsync( TcpListener listener, CancellationToken ct )
        {
            while( !ct.IsCancellationRequested )
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync( ct ).ConfigureAwait( false );
                }
                catch( Exception e ) when( e is OperationCanceledException or ObjectDisposedException or SocketException )
                {
                    break;
                }
                // Each client is handled without awaiting, so one slow handshake never holds up
                // the next accept.
                _ = HandleClientAsync( client, ct );
            }
        }

        private async Task HandleClientAsync( TcpClient client, CancellationToken ct )
        {
            // Both the client socket and the upstream socket are disposed on every exit path of
            // the handler, including the early rejections.
            using var _ = client;
            using var upstream = new TcpClient();
            try
            {
                var local = client.GetStream();

                // Greeting: VER NMETHODS METHODS — only "no authentication" is offered back.
                var head = await ReadExactAsync( local, 2, ct ).ConfigureAwait( false );
                // head[1] is NMETHODS. With zero methods the list is empty, IndexOf gives -1, and
                // the client gets the 0xFF "no acceptable methods" answer.
                var methods = await ReadExactAsync( local, head[1], ct ).ConfigureAwait( false );
                if( head[0] != Version || Array.IndexOf( methods, (byte)0x00 ) < 0 )
                {
                    await local.WriteAsync( new byte[] { Version, 0xFF }, ct ).ConfigureAwait( false );
                    return;
                }
                await local.WriteAsync( new byte[] { Version, 0x00 }, ct ).ConfigureAwait( false );

                // Request: VER CMD RSV ATYP DST.ADDR DST.PORT.
                var request = await ReadExactAsync( local, 4, ct ).ConfigureAwait( false );
                // Only CONNECT (0x01) is served. BIND and UDP ASSOCIATE get 0x07. The request's
                // VER and RSV bytes are not checked.
                if( request[1] != 0x01 )
                {
                    await ReplyAsync( local, ReplyCommandNotSupported, ct ).ConfigureAwait( false );
                    return;
                }
                var target = await ReadSocksAddressAsync( local, request[3], ct ).ConfigureAwait( false );
                if( target == null )
                {
                    await ReplyAsync( local, ReplyAddressTypeNotSupported, ct ).ConfigureAwait( false );
                    return;
                }

                try
                {
                    // Only a SocketException from connecting becomes the 0x01 reply. Cancellation
                    // and other errors fall to the outer catches without any reply.
                    await upstream.ConnectAsync( _host, _port, ct ).ConfigureAwait( false );
                }
                catch( SocketException e )
                {
                    ApexLog.W( "ShadowsocksSocks", $"could not reach the Shadowsocks server: {e.Message}" );
                    await ReplyAsync( local, ReplyGeneralFailure, ct ).ConfigureAwait( false );
                    return;
                }
                var remote = upstream.GetStream();
                var encryptor = _aead.NewEncryptor();
                // The header is encrypted with the same encryptor the outbound pump continues
                // with, so the target address leads the encrypted stream. The success reply is
                // sent without waiting for the server to reach the target.
                await remote.WriteAsync( encryptor.Encrypt( target ), ct ).ConfigureAwait( false );
                await ReplyAsync( local, ReplySucceeded, ct ).ConfigureAwait( false );

                using var relayCts = CancellationTokenSource.CreateLinkedTokenSource( ct );
                var outbound = PumpAsync( local, remote, encryptor.Encrypt, relayCts.Token );
                var inbound = PumpAsync( remote, local, _aead.NewDecryptor().Decrypt, relayCts.Token );
                // PumpAsync swallows its own exceptions, so whichever direction ends first
                // completes normally. Cancelling the linked source then stops the other direction
                // before the using blocks close both sockets.
                await Task.WhenAny( outbound, inbound ).ConfigureAwait( false );
                relayCts.Cancel();
            }
            catch( Exception e ) when( e is IOException or SocketException or OperationCanceledException or ObjectDisposedException )
            {
                // The client or the server went away; the connection simply ends.
            }
            catch( Exception e )
            {
                // Anything unexpected is only logged. The connection still closes because the
                // handler returns.
                ApexLog.W( "ShadowsocksSocks", "relay closed: " + e.GetType().Name + ": " + e.Message );
            }
        }

        /// <summary>Copies one direction until it ends, transforming each read (encrypt or decrypt).</summary>
        private delegate byte[] Transform( ReadOnlySpan<byte> data );

        private static async Task PumpAsync( NetworkStream from, NetworkStream to, Transform transform, CancellationToken ct )
        {
            // Each read is capped at MaxPayload bytes. Because the transform is synchronous, the
            // span over this reused buffer is consumed before the next read overwrites it.
            var buffer = new byte[ShadowsocksAEAD.MaxPayload];
            try
            {
                while( true )
                {
                    var read = await from.ReadAsync( buffer, ct ).ConfigureAwait( false );
                    // A zero-byte read means the peer closed its sending side, which ends this
                    // direction.
                    if( read <= 0 )
                        break;
                    var output = transform( buffer.AsSpan( 0, read ) );
                    // A transform may return no bytes for a read, and then nothing is written for
                    // it.
                    if( output.Length > 0 )
                        await to.WriteAsync( output, ct ).ConfigureAwait( false );
                }
            }
            catch( Exception e ) when( e is IOException or SocketException or OperationCanceledException or ObjectDisposedException )
            {
            }
            catch( Exception e )
            {
                // A failed AEAD tag means the server's stream can't be trusted: drop the connection.
                ApexLog.W( "ShadowsocksSocks", "relay stream rejected: " + e.GetType().Name + ": " + e.Message );
            }
        }

        /// <summary>Reads DST.ADDR and DST.PORT and returns them in SOCKS address form
        /// (ATYP first), or null for an unknown address type.</summary>
        private static async Task<byte[]?> ReadSocksAddressAsync( NetworkStream stream, byte atyp, CancellationToken ct )
        {
            byte[] address;
            switch( atyp )
            {
                case 0x01:
                    // IPv4 is 4 address bytes and IPv6 (0x04) is 16.
                    address = await ReadExactAsync( stream, 4, ct ).ConfigureAwait( false );
                    break;
                case 0x04:
                    address = await ReadExactAsync( stream, 16, ct ).ConfigureAwait( false );
                    break;
                case 0x03:
                    var len = await ReadExactAsync( stream, 1, ct ).ConfigureAwait( false );
                    // The length byte is kept in the result so a domain stays in SOCKS form. For
                    // example, "a.io" port 80 gives [0x03, 4, 'a', '.', 'i', 'o', 0x00, 0x50]. A
                    // zero length gives an empty name with no error.
                    address = [ len[0], .. await ReadExactAsync( stream, len[0], ct ).ConfigureAwait( false ) ];
                    break;
                default:
                    return null;
            }
            var port = await ReadExactAsync( stream, 2, ct ).ConfigureAwait( false );
            return [ atyp, .. address, .. port ];
        }

        /// <summary>VER REP RSV ATYP BND.ADDR BND.PORT, bound address reported as 0.0.0.0:0.</summary>
        private static Task ReplyAsync( NetworkStream stream, byte reply, CancellationToken ct ) =>
            stream.WriteAsync( new byte[] { Version, reply, 0x00, 0x01, 0, 0, 0, 0, 0, 0 }, ct ).AsTask();

        private static async Task<byte[]> ReadExactAsync( NetworkStream stream, int count, CancellationToken ct )
        {
            var buffer = new byte[count];
            // If the stream ends early this throws EndOfStreamException, an IOException, which the
            // handler's first catch treats as a normal disconnect.
            await stream.ReadExactlyAsync( buffer, ct ).ConfigureAwait( false );
            return buffer;
        }
    }
}
