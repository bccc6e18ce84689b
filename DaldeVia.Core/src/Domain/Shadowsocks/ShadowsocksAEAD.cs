/*
 * Implements the Shadowsocks AEAD stream framing with ChaCha20-Poly1305, turning a password into a
 * 32-byte master key and each connection direction into its own subkey. The constructor runs the
 * MD5-based key stretch once, and every Encryptor or Decryptor then derives a subkey from that
 * master key and a 32-byte salt through HKDF-SHA1. The Encryptor sends its random salt first, then
 * cuts plaintext into chunks; each chunk is a sealed 2-byte length followed by a sealed payload.
 * The Decryptor reads the peer's salt, then reassembles frames across calls. Both sides use a
 * counter as the nonce that goes up by one per sealed item, so both must process items in the same
 * order.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace DaldeVia.Core.Domain.Shadowsocks
{
    /// <summary>
    /// Shadowsocks AEAD stream cipher (ss-aead): <c>chacha20-ietf-poly1305</c>.
    /// Wire format:
    ///
    ///   client -> server: [salt][length:AEAD][payload:AEAD ...]
    ///   server -> client:  [salt][length:AEAD][payload:AEAD ...]
    ///
    /// Each direction has its own random salt; the per-connection subkey is
    /// derived from the master key via HKDF-SHA1. KDF: EVP_BytesToKey (MD5) for
    /// the 32-byte master key, HKDF-SHA1 for the subkey.
    /// </summary>
    public sealed class ShadowsocksAEAD
    {
        /// <summary>
        /// Used both for the master key and for each HKDF subkey.
        /// </summary>
        public const int KeyLen = 32;
        public const int SaltLen = 32;
        public const int TagLen = 16;
        public const int NonceLen = 12;
        /// <summary>
        /// Caps each chunk so its length always fits the 2-byte prefix; 0x3FFF is 14 bits.
        /// </summary>
        public const int MaxPayload = 0x3FFF; // 16383

        /// <summary>
        /// Passed to HKDF as the info input, so both peers derive the same subkey from the same
        /// salt.
        /// </summary>
        private static readonly byte[] SubkeyInfo = System.Text.Encoding.ASCII.GetBytes( "ss-subkey" );
        private readonly byte[] _masterKey;

        public ShadowsocksAEAD( string password )
        {
            _masterKey = EvpBytesToKey( System.Text.Encoding.UTF8.GetBytes( password ), KeyLen );
        }

        /// <summary>Always true here — BouncyCastle's ChaCha20Poly1305 works on all
        /// supported platforms.</summary>
        public static bool IsPlatformSupported => true;

        /// <summary>
        /// Builds the key from chained MD5 digests, each one taken over the previous digest
        /// followed by the password, until keyLen bytes are filled. For 32 bytes this takes two
        /// 16-byte digests: D1 = MD5(pw) and D2 = MD5(D1 || pw), and the key is D1 || D2.
        /// </summary>
        private static byte[] EvpBytesToKey( byte[] password, int keyLen )
        {
            var output = new byte[keyLen];
            var offset = 0;
            var last = Array.Empty<byte>();
            using var md5 = MD5.Create();
            while( offset < keyLen )
            {
                md5.Initialize();
                if( last.Length > 0 )
                    md5.TransformBlock( last, 0, last.Length, null, 0 );
                md5.TransformFinalBlock( password, 0, password.Length );
                last = md5.Hash!;
                // Trims the last digest when keyLen is not a multiple of 16.
                var take = Math.Min( last.Length, keyLen - offset );
                Buffer.BlockCopy( last, 0, output, offset, take );
                offset += take;
            }
            return output;
        }

        /// <summary>
        /// The master key is the input keying material and the salt is the per-direction salt,
        /// which gives a fresh 32-byte subkey for each Encryptor or Decryptor. Because of this,
        /// each one can start its nonce counter at zero.
        /// </summary>
        private byte[] HkdfSubkey( byte[] salt )
        {
            return HKDF.DeriveKey( HashAlgorithmName.SHA1, _masterKey, KeyLen, salt, SubkeyInfo );
        }

        /// <summary>12-byte nonce: little-endian counter in the first bytes, zeros after.</summary>
        private static byte[] Nonce( long counter )
        {
            var n = new byte[NonceLen];
            var c = (ulong)counter;
            for( var i = 0; c != 0 && i < NonceLen; c >>= 8, i++ )
                n[ i ] = (byte)(c & 0xFF);
            return n;
        }

        /// <summary>
        /// Returns the ciphertext with the 16-byte Poly1305 tag appended, so the output is
        /// plaintext length + 16. A new cipher instance is built for each call, and no associated
        /// data is authenticated.
        /// </summary>
        private byte[] AeadEncrypt( byte[] subkey, long counter, ReadOnlySpan<byte> plaintext )
        {
            var pt = plaintext.ToArray(); // BouncyCastle API needs byte[]
            var cipher = new ChaCha20Poly1305();
            cipher.Init( true, new ParametersWithIV( new KeyParameter( subkey ), Nonce( counter ) ) );
            var output = new byte[cipher.GetOutputSize( pt.Length )];
            var len = cipher.ProcessBytes( pt, 0, pt.Length, output, 0 );
            len += cipher.DoFinal( output, len );
            if( len == output.Length )
                return output;
            var trimmed = new byte[len];
            Buffer.BlockCopy( output, 0, trimmed, 0, len );
            return trimmed;
        }

        /// <summary>
        /// The input must include the trailing 16-byte tag, and the output is 16 bytes shorter.
        /// </summary>
        private byte[] AeadDecrypt( byte[] subkey, long counter, ReadOnlySpan<byte> ciphertextAndTag )
        {
            var ct = ciphertextAndTag.ToArray();
            var cipher = new ChaCha20Poly1305();
            cipher.Init( false, new ParametersWithIV( new KeyParameter( subkey ), Nonce( counter ) ) );
            var output = new byte[cipher.GetOutputSize( ct.Length )];
            var len = cipher.ProcessBytes( ct, 0, ct.Length, output, 0 );
            len += cipher.DoFinal( output, len ); // throws InvalidCipherTextException on tag mismatch
            if( len == output.Length )
                return output;
            var trimmed = new byte[len];
            Buffer.BlockCopy( output, 0, trimmed, 0, len );
            return trimmed;
        }

        /// <summary>
        /// Each call returns a separate object with its own salt or subkey and its own counter.
        /// </summary>
        public Encryptor NewEncryptor() => new( this );
        public Decryptor NewDecryptor() => new( this );

        /// <summary>
        /// Encrypts a byte stream into ss-aead framing (salt-first, chunked).
        /// Each direction has its own Encryptor with a fresh random salt.
        /// </summary>
        public sealed class Encryptor
        {
            private readonly ShadowsocksAEAD _outer;
            private readonly byte[] _salt = new byte[ SaltLen ];
            private readonly byte[] _subkey;
            /// <summary>
            /// Goes up by two for each chunk: once for the length and once for the payload.
            /// </summary>
            private long _counter;
            private bool _saltSent;

            internal Encryptor( ShadowsocksAEAD outer )
            {
                _outer = outer;
                // A fresh random salt for each Encryptor, so no two instances share a subkey.
                RandomNumberGenerator.Fill( _salt );
                _subkey = outer.HkdfSubkey( _salt );
            }

            public byte[] Encrypt( ReadOnlySpan<byte> plaintext )
            {
                using var ms = new MemoryStream();
                // Only the first call writes the salt. If that call has empty plaintext, the
                // result is the salt alone. A later empty call returns an empty array.
                if( !_saltSent )
                {
                    ms.Write( _salt );
                    _saltSent = true;
                }

                var offset = 0;
                while( offset < plaintext.Length )
                {
                    // Example: 20000 bytes split into chunks of 16383 and 3617. The output is 32 +
                    // (18 + 16399) + (18 + 3633) = 20100 bytes.
                    var chunkLen = Math.Min( MaxPayload, plaintext.Length - offset );
                    // The length is big-endian, high byte first.
                    var lenBuf = new[] { (byte)(chunkLen >> 8), (byte)(chunkLen & 0xFF) };
                    // The length is sealed before the payload, so the reader can learn the payload
                    // size before it reads the payload.
                    ms.Write( _outer.AeadEncrypt( _subkey, _counter++, lenBuf ) );
                    ms.Write( _outer.AeadEncrypt( _subkey, _counter++, plaintext.Slice( offset, chunkLen ) ) );
                    offset += chunkLen;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reassembles partial incoming byte chunks into whole encrypted frames.
        /// TCP delivers arbitrary chunk boundaries; this decoder buffers any
        /// partial frame across Decrypt calls until enough bytes arrive.
        /// </summary>
        public sealed class Decryptor
        {
            private readonly ShadowsocksAEAD _outer;
            private byte[]? _subkey;
            private long _counter;
            private byte[] _pending = Array.Empty<byte>();
            /// <summary>
            /// Kept across calls so that a length frame that has already been decrypted, and has
            /// already used its nonce, is not decrypted again while its payload is still arriving.
            /// </summary>
            private int _expectedPayloadLen = -1; // -1 = next thing to read is a 2-byte length

            internal Decryptor( ShadowsocksAEAD outer )
            {
                _outer = outer;
            }

            public byte[] Decrypt( ReadOnlySpan<byte> data )
            {
                // Pending bytes from the last call come first, so frames split across TCP reads
                // join up in order.
                var buf = Concat( _pending, data );
                _pending = Array.Empty<byte>();
                using var output = new MemoryStream();

                if( _subkey == null )
                {
                    // No subkey can be derived until the peer's whole salt has arrived, so short
                    // input is kept and nothing is output.
                    if( buf.Length < SaltLen )
                    {
                        _pending = buf;
                        return Array.Empty<byte>();
                    }
                    _subkey = _outer.HkdfSubkey( buf[..SaltLen] );
                    buf = buf[SaltLen..];
                }

                var subkey = _subkey;
                while( true )
                {
                    if( _expectedPayloadLen < 0 )
                    {
                        // A sealed length is 2 bytes plus its 16-byte tag, which is 18 bytes on
                        // the wire.
                        var lenOnWire = 2 + TagLen;
                        if( buf.Length < lenOnWire )
                            break;
                        // A tag mismatch throws out of Decrypt. By then _pending has already been
                        // cleared.
                        var lenPlain = _outer.AeadDecrypt( subkey, _counter, buf.AsSpan( 0, lenOnWire ) );
                        _counter++;
                        // Big-endian decode. For example, 0x3F 0xFF gives 16383.
                        _expectedPayloadLen = ((lenPlain[0] & 0xFF) << 8) | (lenPlain[1] & 0xFF);
                        buf = buf[lenOnWire..];
                    }

                    var payloadOnWire = _expectedPayloadLen + TagLen;
                    if( buf.Length < payloadOnWire )
                        break;
                    var payload = _outer.AeadDecrypt( subkey, _counter, buf.AsSpan( 0, payloadOnWire ) );
                    _counter++;
                    output.Write( payload );
                    buf = buf[payloadOnWire..];
                    // Reset so the next pass of the loop expects a length frame again.
                    _expectedPayloadLen = -1;
                }

                // Any partial frame, length or payload, is kept for the next call.
                if( buf.Length > 0 )
                    _pending = buf;
                return output.ToArray();
            }

            /// <summary>
            /// Copies the stored array followed by the new span into one new array.
            /// </summary>
            private static byte[] Concat( byte[] a, ReadOnlySpan<byte> b )
            {
                var result = new byte[a.Length + b.Length];
                Buffer.BlockCopy( a, 0, result, 0, a.Length );
                b.CopyTo( result.AsSpan( a.Length ) );
                return result;
            }
        }
    }
}
