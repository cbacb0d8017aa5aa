// Stand-in for the Android TV receiver (a device; not rebuilt) - a console program that plays the
// receiver's side of the remote (6466) and pairing (6467) TLS ports on 127.0.0.1, for tests.
// Usage: AndroidTVReceiver [remotePort=6466] [pairingPort=6467] [pingSeconds=5] [pairedFile]
// Prints one line per event on stdout (listening, pairing code, paired, key, launch, pong ...).
namespace SOLNOTEC.Stubs {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using SOLNOTEC.Support;

    static class AndroidTVReceiver {
        static X509Certificate2 _certificate;  //* our own self-signed server certificate
        static string _pairedFile;
        static int _pingSeconds;
        static readonly object _sayLock = new object();
        static readonly object _fileLock = new object();

        static int Main( string[] args ) {
            int remotePort = args.Length > 0 ? int.Parse( args[0] ) : 6466;
            int pairingPort = args.Length > 1 ? int.Parse( args[1] ) : 6467;
            _pingSeconds = args.Length > 2 ? int.Parse( args[2] ) : 5;
            _pairedFile = args.Length > 3 ? args[3] : Path.Combine( AppContext.BaseDirectory, "paired-clients.txt" );
            Action<string, Exception> failed = ( where, e ) => _say( $"error {where} {e.Message}" );
            if ( !SOLNOTECPem.selfSigned( "StandIn TV", out string pem, out string key, 1, 2048, null, failed ) ) return 1;
            _certificate = SOLNOTECPem.certificate( pem, key, null, failed );
            if ( _certificate == null ) return 1;
            TcpListener remote, pairing;
            try {
                remote = new TcpListener( IPAddress.Loopback, remotePort );
                pairing = new TcpListener( IPAddress.Loopback, pairingPort );
                remote.Start();
                pairing.Start();
            } catch ( SocketException e ) {
                _say( $"error listening {e.Message}" );
                return 1;
            }
            _say( $"listening remote 127.0.0.1:{( (IPEndPoint)remote.LocalEndpoint ).Port} pairing 127.0.0.1:{( (IPEndPoint)pairing.LocalEndpoint ).Port}" );
            _start( () => _accept( pairing, _pair ) );
            _accept( remote, _remote );
            return 0;
        }

        static void _say( string line ) {
            lock ( _sayLock ) {
                Console.Out.WriteLine( line );
                Console.Out.Flush();
            }
        }

        static void _start( Action run ) {
            new Thread( () => run() ) { IsBackground = true }.Start();
        }

        static void _accept( TcpListener listener, Action<TcpClient> serve ) {
            while ( true ) {
                TcpClient client = listener.AcceptTcpClient();
                _start( () => {
                    try {
                        using ( client ) serve( client );
                    } catch ( Exception e ) when ( e is IOException || e is SocketException || e is ObjectDisposedException ) {
                        //* the client went away
                    } catch ( Exception e ) {
                        _say( $"error {e.GetType().Name} {e.Message}" );
                    }
                } );
            }
        }

        // --- Pairing port: four request / reply exchanges, then the client's thumbprint is kept ---
        static void _pair( TcpClient client ) {
            using ( var tls = new SslStream( client.GetStream(), false ) ) {
                var options = new SslServerAuthenticationOptions {
                    ServerCertificate = _certificate,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = ( s, c, ch, e ) => true,  //* any certificate (or none) may pair
                };
                try {
                    tls.AuthenticateAsServer( options );
                } catch ( AuthenticationException e ) {
                    _say( $"pairing tls failed {e.Message}" );
                    return;
                }
                X509Certificate2 peer = tls.RemoteCertificate == null ? null : new X509Certificate2( tls.RemoteCertificate );
                byte[] digest = null;
                byte[] frame;
                while ( ( frame = _read( tls ) ) != null ) {
                    SOLNOTECProto msg = SOLNOTECProto.tryParse( frame );
                    var reply = new SOLNOTECProtoWriter().integer( 1, 2 );
                    if ( msg != null && msg.has( 10 ) ) {
                        reply.integer( 2, 200 ).message( 11, new SOLNOTECProtoWriter().text( 1, "StandIn TV" ) );
                    } else if ( msg != null && msg.has( 20 ) ) {
                        reply.integer( 2, 200 ).message( 20, new SOLNOTECProtoWriter() );
                    } else if ( msg != null && msg.has( 30 ) && peer != null ) {
                        byte[] nonce = RandomNumberGenerator.GetBytes( 2 );
                        RSAParameters ours = SOLNOTECPem.rsaPublicKey( _certificate ), theirs = SOLNOTECPem.rsaPublicKey( peer );
                        digest = SHA256.HashData( _trim( theirs.Modulus ).Concat( _trim( theirs.Exponent ) ).Concat( _trim( ours.Modulus ) ).Concat( _trim( ours.Exponent ) ).Concat( nonce ).ToArray() );
                        _say( $"pairing code {digest[0]:X2}{Convert.ToHexString( nonce )}" );
                        reply.integer( 2, 200 ).message( 31, new SOLNOTECProtoWriter() );
                    } else if ( msg != null && msg.has( 40 ) && digest != null && _raw( _raw( frame, 40 ), 1 )?.SequenceEqual( digest ) == true ) {
                        string thumbprint = peer.GetCertHashString( HashAlgorithmName.SHA256 );
                        lock ( _fileLock ) File.AppendAllLines( _pairedFile, new[] { thumbprint } );
                        _say( $"paired {thumbprint}" );
                        reply.integer( 2, 200 ).message( 41, new SOLNOTECProtoWriter() );
                    } else {
                        _say( msg != null && msg.has( 40 ) ? "pairing rejected" : $"pairing unexpected {msg}" );
                        reply.integer( 2, 400 );
                    }
                    _write( tls, reply );
                }
            }
        }

        // --- Remote port: handshake, configure, state reports, pings; key presses and launches ---
        static void _remote( TcpClient client ) {
            using ( var tls = new SslStream( client.GetStream(), false ) ) {
                bool refused = false;
                var options = new SslServerAuthenticationOptions {
                    ServerCertificate = _certificate,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = ( s, c, ch, e ) => {
                        refused = c == null || !_paired().Contains( c.GetCertHashString( HashAlgorithmName.SHA256 ) );
                        return !refused;
                    },
                };
                try {
                    tls.AuthenticateAsServer( options );
                } catch ( Exception e ) when ( e is AuthenticationException || e is IOException ) {
                    _say( refused ? "refused unpaired client" : $"remote tls failed {e.Message}" );
                    return;
                }
                _say( "remote connected" );
                // The device name, vendor and version sent in the first message are fixed strings
                // here, where a real TV sends its own.
                var info = new SOLNOTECProtoWriter().text( 1, "StandIn TV" ).text( 2, "StandIn" ).text( 6, "1.0" );
                _write( tls, new SOLNOTECProtoWriter().message( 1, new SOLNOTECProtoWriter().integer( 1, 622 ).message( 2, info ) ) );
                using ( var done = new CancellationTokenSource() ) {
                    if ( _pingSeconds > 0 ) _start( () => {
                        for ( int n = 1; !done.Token.WaitHandle.WaitOne( _pingSeconds * 1000 ); n++ ) {
                            try {
                                _write( tls, new SOLNOTECProtoWriter().message( 8, new SOLNOTECProtoWriter().integer( 1, n ) ) );
                            } catch ( Exception ) {
                                return;  //* the session has ended
                            }
                        }
                    } );
                    try {
                        byte[] frame;
                        while ( ( frame = _read( tls ) ) != null ) _inbound( tls, SOLNOTECProto.tryParse( frame ) );
                    } finally {
                        done.Cancel();
                        _say( "remote closed" );
                    }
                }
            }
        }

        static void _inbound( SslStream tls, SOLNOTECProto msg ) {
            if ( msg == null ) {
                _say( "malformed message" );
            } else if ( msg.has( 1 ) ) {
                _say( $"handshake answered features {msg.message( 1 ).integer( 1 )}" );
                _write( tls, new SOLNOTECProtoWriter().message( 2, new SOLNOTECProtoWriter().integer( 1, 622 ) ) );
            } else if ( msg.has( 2 ) ) {
                _say( "configured" );
                // Right after configuration the stub always reports the launcher as the current
                // app and sends the same fixed state messages, whatever the client did before; a
                // real TV reports the app it is actually showing and its real state.
                _app( tls, "com.google.android.tvlauncher" );
                _write( tls, new SOLNOTECProtoWriter().message( 40, new SOLNOTECProtoWriter().integer( 1, 1 ) ) );
                _write( tls, new SOLNOTECProtoWriter().message( 50, new SOLNOTECProtoWriter().integer( 6, 100 ).integer( 7, 25 ).integer( 8, 0 ) ) );
            } else if ( msg.has( 10 ) ) {
                _say( $"key {msg.message( 10 ).integer( 1 )} {msg.message( 10 ).integer( 2 )}" );
            } else if ( msg.has( 9 ) ) {
                _say( $"pong {msg.message( 9 ).integer( 1 )}" );
            } else if ( msg.has( 90 ) ) {
                string link = msg.message( 90 ).text( 1 ) ?? string.Empty;
                _say( $"launch {link}" );
                const string market = "market://launch?id=";
                // Only links of this form change the reported current app; any other link is
                // printed and otherwise ignored, whereas a real TV tries to open it.
                if ( link.StartsWith( market, StringComparison.OrdinalIgnoreCase ) ) {
                    string app = link.Substring( market.Length ).Split( '&' )[0];
                    _app( tls, app );
                    _say( $"current app {app}" );
                }
            } else {
                _say( $"message {msg}" );
            }
        }

        static void _app( SslStream tls, string app ) {
            _write( tls, new SOLNOTECProtoWriter().message( 20, new SOLNOTECProtoWriter().message( 1, new SOLNOTECProtoWriter().text( 12, app ) ) ) );
        }

        static HashSet<string> _paired() { //* re-read at every connection, so pairings survive restarts
            lock ( _fileLock ) {
                if ( !File.Exists( _pairedFile ) ) return new HashSet<string>();
                return new HashSet<string>( File.ReadAllLines( _pairedFile ).Select( l => l.Trim() ).Where( l => l.Length > 0 ), StringComparer.OrdinalIgnoreCase );
            }
        }

        // --- Framing: a varint length, then the message ---
        static void _write( SslStream tls, SOLNOTECProtoWriter content ) {
            byte[] payload = content.toArray();
            using ( var frame = new MemoryStream() ) {
                SOLNOTECProto.writeVarint( frame, (ulong)payload.Length );
                frame.Write( payload, 0, payload.Length );
                lock ( tls ) {  //* the ping thread writes too
                    tls.Write( frame.ToArray() );
                    tls.Flush();
                }
            }
        }

        static byte[] _read( Stream stream ) { //* null at the end of the stream
            ulong length = 0;
            for ( int shift = 0; ; shift += 7 ) {
                int b = stream.ReadByte();
                if ( b < 0 ) return null;
                if ( shift > 28 ) throw new IOException( "invalid frame length" );
                length |= (ulong)( b & 0x7F ) << shift;
                if ( ( b & 0x80 ) == 0 ) break;
            }
            if ( length > 65536 ) throw new IOException( $"implausible frame length {length}" );
            var frame = new byte[ (int)length ];
            stream.ReadExactly( frame );
            return frame;
        }

        // Raw bytes of a length-delimited field (the reader has no bytes accessor); null when absent
        static byte[] _raw( byte[] data, int field ) {
            byte[] found = null;
            int at = 0;
            ulong next() {
                ulong value = 0;
                for ( int shift = 0; ; shift += 7 ) {
                    byte b = data[at++];
                    value |= (ulong)( b & 0x7F ) << shift;
                    if ( ( b & 0x80 ) == 0 ) return value;
                }
            }
            try {
                while ( data != null && at < data.Length ) {
                    ulong key = next();
                    switch ( key & 7 ) {
                        case 0: next(); break;
                        case 1: at += 8; break;
                        case 5: at += 4; break;
                        case 2:
                            int length = (int)next();
                            if ( (int)( key >> 3 ) == field ) found = data[at..( at + length )];
                            at += length;
                            break;
                        default: return null;
                    }
                }
                return found;
            } catch ( Exception ) {  //* truncated - not a message
                return null;
            }
        }

        static byte[] _trim( byte[] value ) { //* leading zero bytes removed, keeping at least one
            int start = 0;
            while ( start < value.Length - 1 && value[start] == 0 ) start++;
            return value[start..];
        }
    }
}
