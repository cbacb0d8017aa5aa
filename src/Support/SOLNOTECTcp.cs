/*
 * A TCP client with optional TLS that feeds every chunk it reads to onRx. Link resolves the host
 * and starts an attempt; each attempt owns one background thread that connects, runs the read
 * loop, watches the heartbeat and, with autoReconnect, connects again about once a second after a
 * drop or a failed connect. Link, UnLink and Dispose cancel the current attempt and close its
 * socket at once; a cancelled attempt raises no further callbacks, so a connection that was
 * replaced never speaks for the new one. With useTls the client offers tlsCertificate, accepts
 * whatever certificate the server shows (receivers use self-signed ones) and keeps a copy of it
 * in tlsRemoteCertificate.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    // Threading model:
    //   - every Link makes a new Attempt; Link, UnLink and Dispose cancel the one before it
    //   - an attempt runs on its own background thread: connect, read loop, drop, pause, connect ...
    //   - Link( host, port, true ) connects on the calling thread and only then hands the
    //     connection to the attempt's thread
    //   - writes are synchronous under a per-connection lock, so frames keep their order
    public class SOLNOTECTcp : IDisposable {
        const int cConnectTimeout = 5000;  //* ms allowed for the TCP connect (per address)
        const int cTlsTimeout = 5000;  //* ms allowed for the TLS handshake
        const int cSendTimeout = 5000;  //* ms a blocked write may take before the link is dropped
        const int cRetry = 1000;  //* ms between reconnect attempts
        const int cBuffer = 8192;  //* read chunk size

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<byte[]> onRx;  //* every chunk read, in order
        public Action onConnected;  //* TCP (and TLS with useTls) is up
        public Action onDisconnected;  //* an established link dropped - not raised by UnLink / Dispose
        public Action<Exception> onTlsFailed;  //* the TLS handshake failed
        public Action<string> onInvalidAddress;  //* the host is empty or cannot be resolved
        public Action onHeartbeat;  //* nothing was received for heartbeatInterval + heartbeatTimeout seconds

        public bool traceRx { get; set; }
        public bool useTls { get; set; }
        public X509Certificate2 tlsCertificate { get; set; }  //* client certificate offered in the handshake
        public X509Certificate2 tlsRemoteCertificate { get { return this._remoteCertificate; } }
        public bool autoReconnect { get; set; }
        /// <summary>
        /// Seconds; zero or less turns the heartbeat off. A connected link that has received
        /// nothing for heartbeatInterval + heartbeatTimeout seconds is dropped.
        /// </summary>
        public int heartbeatInterval { get; set; }
        public int heartbeatTimeout { get; set; }

        readonly object _lock = new object();  //* guards _current, _disposed and each attempt's socket fields
        volatile Attempt _current = null;  //* the attempt made by the last Link
        volatile bool _disposed = false;
        volatile bool _keepAlive = false;
        volatile X509Certificate2 _remoteCertificate = null;

        /// <summary>
        /// One Link call: the resolved target plus the socket being connected or the connection in
        /// use. Once cancelled it stays cancelled, and its thread ends without raising anything.
        /// </summary>
        sealed class Attempt {
            public string host;
            public int port;
            public IPAddress[] addresses;
            public volatile bool cancelled;
            public readonly CancellationTokenSource cancel = new CancellationTokenSource();
            public Socket pending;  //* socket still connecting or handshaking
            public volatile Connection connection;  //* established connection, null between connections
        }

        /// <summary>
        /// One established socket with its stream (an SslStream with useTls).
        /// </summary>
        sealed class Connection {
            public Socket socket;
            public System.IO.Stream stream;
            public readonly object writeLock = new object();
            public volatile bool closed;
            public long lastRx;  //* Environment.TickCount64 of the last read (or of the connect)
        }

        // Turn TCP keep-alive on for every socket this object opens (and the one open now)
        public void enableKeepAlive() {
            this._keepAlive = true;
            Attempt a = this._current;
            Connection c = a?.connection;
            if ( c != null ) this._applyKeepAlive( c.socket );
        }

        // Connect to host:port - wait true connects now and returns whether it worked, wait false
        // connects on a background thread and returns true at once
        public bool Link( string host, int port, bool wait ) {
            this._log( $"[SOLNOTECTcp.Link( {host}, {port}, {wait} )]" );
            try {
                return this._link( host, port, wait );
            } catch ( Exception e ) {
                this._error( "[SOLNOTECTcp.Link]", e );
                return false;
            }
        }

        bool _link( string host, int port, bool wait ) {
            host = ( host ?? string.Empty ).Trim();
            lock ( this._lock ) {
                if ( this._disposed ) return false;
                this._cancel( this._current );  //* close any previous connection first
                this._current = null;
            }
            if ( port <= 0 || port > 65535 ) {
                this._log( $"[SOLNOTECTcp.Link] invalid port {port}" );
                return false;
            }
            IPAddress[] addresses = this._resolve( host );
            if ( addresses == null || addresses.Length == 0 ) {
                this._log( $"[SOLNOTECTcp.Link] invalid address '{host}'" );
                try {
                    this.onInvalidAddress?.Invoke( host );
                } catch ( Exception e ) {
                    this._error( "[SOLNOTECTcp.Link] onInvalidAddress", e );
                }
                return false;
            }
            Attempt a = new Attempt { host = host, port = port, addresses = addresses };
            lock ( this._lock ) {
                if ( this._disposed ) return false;
                this._cancel( this._current );  //* a racing Link lost - the last one wins
                this._current = a;
            }
            if ( !wait ) {
                this._start( a, null, false );
                return true;
            }
            Connection c = this._connect( a );
            if ( c != null ) {
                this._start( a, c, false );
                return !a.cancelled;
            }
            if ( this.autoReconnect && !a.cancelled ) this._start( a, null, true );
            return false;
        }

        // Stop reconnecting and close the link (no onDisconnected)
        public void UnLink() {
            this._log( "[SOLNOTECTcp.UnLink]" );
            lock ( this._lock ) {
                this._cancel( this._current );
                this._current = null;
            }
        }

        // Same as UnLink, and no Link works afterwards
        public void Dispose() {
            this._log( "[SOLNOTECTcp.Dispose]" );
            lock ( this._lock ) {
                this._disposed = true;
                this._cancel( this._current );
                this._current = null;
            }
        }

        // TCP (and TLS with useTls) is up right now
        public bool isConnected {
            get {
                Attempt a = this._current;
                if ( a == null || a.cancelled ) return false;
                Connection c = a.connection;
                return c != null && !c.closed;
            }
        }

        // Send without waiting for a result - errors are only logged
        public void Tx( byte[] data ) {
            this._write( data, "Tx" );
        }

        // Send now - true when the data was written
        public bool TxSend( byte[] data ) {
            return this._write( data, "TxSend" );
        }

        // --- Sending ---

        /// <summary>
        /// A failed or timed-out write closes the connection, so the read loop sees the drop and
        /// handles it like any other (onDisconnected, then reconnect with autoReconnect).
        /// </summary>
        bool _write( byte[] data, string caller ) {
            if ( data == null ) return false;
            Attempt a = this._current;
            Connection c = a?.connection;
            if ( a == null || a.cancelled || c == null || c.closed ) {
                this._log( $"[SOLNOTECTcp.{caller}] not connected - {data.Length} byte(s) not sent" );
                return false;
            }
            try {
                lock ( c.writeLock ) {
                    if ( c.closed ) return false;
                    c.stream.Write( data, 0, data.Length );
                    c.stream.Flush();
                }
                return true;
            } catch ( Exception e ) {
                if ( !a.cancelled && !c.closed ) {
                    this._log( $"[SOLNOTECTcp.{caller}] write failed - closing | {e.Message}" );
                    this._close( c );
                }
                return false;
            }
        }

        // --- Attempt thread ---

        void _start( Attempt a, Connection c, bool pause ) {
            Thread thread = new Thread( () => this._run( a, c, pause ) ) {
                IsBackground = true,
                Name = $"SOLNOTECTcp {a.host}:{a.port}"
            };
            thread.Start();
        }

        /// <summary>
        /// Connect (unless handed a connection), read until the link drops, then reconnect every
        /// cRetry ms while autoReconnect is set and the attempt is not cancelled.
        /// </summary>
        void _run( Attempt a, Connection c, bool pause ) {
            try {
                while ( !a.cancelled ) {
                    if ( c == null ) {
                        if ( pause && !this._pause( a ) ) break;
                        pause = true;
                        c = this._connect( a );
                        if ( c == null ) {
                            if ( !this.autoReconnect ) break;
                            continue;
                        }
                    }
                    this._read( a, c );
                    lock ( this._lock ) {
                        if ( a.connection == c ) a.connection = null;
                    }
                    this._close( c );
                    c = null;
                    pause = true;
                    if ( a.cancelled ) break;
                    this._log( $"[SOLNOTECTcp] {a.host}:{a.port} disconnected" );
                    this._raise( a, this.onDisconnected, "onDisconnected" );
                    if ( !this.autoReconnect ) break;
                }
            } catch ( Exception e ) {  //* never let the thread die with an unhandled exception
                this._error( "[SOLNOTECTcp._run]", e );
            }
        }

        // Wait cRetry ms - false when the attempt was cancelled meanwhile
        bool _pause( Attempt a ) {
            if ( a.cancelled ) return false;
            a.cancel.Token.WaitHandle.WaitOne( cRetry );
            return !a.cancelled;
        }

        /// <summary>
        /// Reads until end of stream, an error, a heartbeat timeout or cancellation. The read is
        /// asynchronous so this thread can wake up to check the heartbeat while it is pending.
        /// </summary>
        void _read( Attempt a, Connection c ) {
            byte[] buffer = new byte[ cBuffer ];
            c.lastRx = Environment.TickCount64;
            while ( !a.cancelled && !c.closed ) {
                Task<int> read;
                try {
                    read = c.stream.ReadAsync( buffer, 0, buffer.Length );
                } catch ( Exception e ) {
                    if ( !a.cancelled ) this._log( $"[SOLNOTECTcp] read failed | {e.Message}" );
                    return;
                }
                while ( !read.IsCompleted ) {
                    int interval = this.heartbeatInterval;
                    long limit = interval > 0 ? ( interval + Math.Max( 0, this.heartbeatTimeout ) ) * 1000L : 0;
                    long wait = 1000;
                    if ( limit > 0 ) {
                        long left = limit - ( Environment.TickCount64 - c.lastRx );
                        if ( left <= 0 ) {
                            this._log( $"[SOLNOTECTcp] {a.host}:{a.port} nothing received for {limit / 1000} s - dropping the link" );
                            _observe( read );
                            this._raise( a, this.onHeartbeat, "onHeartbeat" );
                            return;
                        }
                        wait = Math.Min( wait, left );
                    }
                    try {
                        read.Wait( (int)wait );
                    } catch ( Exception ) {  //* faulted - looked at below
                    }
                    if ( a.cancelled ) {
                        _observe( read );
                        return;
                    }
                }
                int count;
                try {
                    count = read.GetAwaiter().GetResult();
                } catch ( Exception e ) {
                    if ( !a.cancelled && !c.closed ) this._log( $"[SOLNOTECTcp] read failed | {e.Message}" );
                    return;
                }
                if ( count <= 0 ) {
                    if ( !a.cancelled ) this._log( $"[SOLNOTECTcp] {a.host}:{a.port} closed by the remote end" );
                    return;
                }
                c.lastRx = Environment.TickCount64;
                if ( this.traceRx ) this._log( $"[SOLNOTECTcp] rx {count} byte(s)" );
                byte[] chunk = new byte[ count ];
                Buffer.BlockCopy( buffer, 0, chunk, 0, count );
                this._raise( a, this.onRx, chunk, "onRx" );
            }
        }

        // Keep an abandoned read from reporting an unobserved exception later
        static void _observe( Task task ) {
            task.ContinueWith( t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted );
        }

        // --- Connecting ---

        /// <summary>
        /// One connect: TCP to each address in turn, then the TLS handshake with useTls. Raises
        /// onConnected on success and onTlsFailed when the handshake fails; a failed TCP connect
        /// is only logged. Returns null on failure or when the attempt was cancelled.
        /// </summary>
        Connection _connect( Attempt a ) {
            Socket socket = null;
            foreach ( IPAddress address in a.addresses ) {
                if ( a.cancelled ) return null;
                socket = this._tcp( a, address );
                if ( socket != null ) break;
            }
            if ( socket == null ) return null;
            System.IO.Stream stream;
            try {
                stream = new NetworkStream( socket, true );
            } catch ( Exception e ) {  //* closed by a cancel right after connecting
                this._drop( a, socket, null );
                if ( !a.cancelled ) this._log( $"[SOLNOTECTcp] connect to {a.host}:{a.port} failed | {e.Message}" );
                return null;
            }
            if ( this.useTls ) {
                SslStream ssl = new SslStream( stream, false );
                try {
                    this._handshake( a, ssl );
                } catch ( Exception e ) {
                    this._drop( a, socket, ssl );
                    if ( a.cancelled ) return null;
                    Exception reason = e is OperationCanceledException ? new TimeoutException( $"TLS handshake with {a.host}:{a.port} timed out" ) : e;
                    this._log( $"[SOLNOTECTcp] TLS handshake with {a.host}:{a.port} failed | {reason.Message}" );
                    this._raise( a, this.onTlsFailed, reason, "onTlsFailed" );
                    return null;
                }
                stream = ssl;
            }
            Connection c = new Connection { socket = socket, stream = stream, lastRx = Environment.TickCount64 };
            lock ( this._lock ) {
                if ( a.pending == socket ) a.pending = null;
                if ( a.cancelled ) {
                    this._close( c );
                    return null;
                }
                a.connection = c;
            }
            this._log( $"[SOLNOTECTcp] connected to {a.host}:{a.port}" + ( this.useTls ? " (TLS)" : string.Empty ) );
            this._raise( a, this.onConnected, "onConnected" );
            return c;
        }

        // TCP connect to one address; the socket is parked in a.pending so a cancel can close it
        Socket _tcp( Attempt a, IPAddress address ) {
            Socket socket = new Socket( address.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
            try {
                socket.NoDelay = true;
                socket.SendTimeout = cSendTimeout;
                if ( this._keepAlive ) this._applyKeepAlive( socket );
            } catch ( Exception e ) {
                this._log( $"[SOLNOTECTcp] socket options | {e.Message}" );
            }
            lock ( this._lock ) {
                if ( a.cancelled ) {
                    socket.Dispose();
                    return null;
                }
                a.pending = socket;
            }
            try {
                using ( CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource( a.cancel.Token ) ) {
                    timeout.CancelAfter( cConnectTimeout );
                    socket.ConnectAsync( new IPEndPoint( address, a.port ), timeout.Token ).AsTask().GetAwaiter().GetResult();
                }
                return socket;
            } catch ( Exception e ) {
                this._drop( a, socket, null );
                if ( !a.cancelled ) {
                    string reason = e is OperationCanceledException ? "timed out" : e.Message;
                    this._log( $"[SOLNOTECTcp] connect to {address}:{a.port} failed | {reason}" );
                }
                return null;
            }
        }

        /// <summary>
        /// Client side of the handshake: the protocol is left to the system, the client
        /// certificate is always offered, and any server certificate is accepted and kept.
        /// </summary>
        void _handshake( Attempt a, SslStream ssl ) {
            X509Certificate2 certificate = this.tlsCertificate;
            SslClientAuthenticationOptions options = new SslClientAuthenticationOptions {
                TargetHost = a.host,
                EnabledSslProtocols = SslProtocols.None,  //* system default
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                LocalCertificateSelectionCallback = ( sender, target, local, remote, issuers ) => certificate,
                RemoteCertificateValidationCallback = ( sender, remote, chain, errors ) => {
                    if ( remote != null && !a.cancelled ) {
                        try {
                            this._remoteCertificate = X509CertificateLoader.LoadCertificate( remote.GetRawCertData() );
                        } catch ( Exception e ) {
                            this._error( "[SOLNOTECTcp] keeping the remote certificate", e );
                        }
                    }
                    return true;  //* self-signed receivers - accept whatever is shown
                }
            };
            if ( certificate != null ) options.ClientCertificates = new X509CertificateCollection { certificate };
            using ( CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource( a.cancel.Token ) ) {
                timeout.CancelAfter( cTlsTimeout );
                ssl.AuthenticateAsClientAsync( options, timeout.Token ).GetAwaiter().GetResult();
            }
        }

        // An address as it is, or a name looked up (IPv4 first) - null when it cannot be resolved
        IPAddress[] _resolve( string host ) {
            if ( string.IsNullOrEmpty( host ) ) return null;
            IPAddress literal;
            if ( IPAddress.TryParse( host, out literal ) ) return new IPAddress[] { literal };
            try {
                List<IPAddress> found = new List<IPAddress>( Dns.GetHostAddresses( host ) );
                found.Sort( ( x, y ) => ( x.AddressFamily == AddressFamily.InterNetwork ? 0 : 1 ).CompareTo( y.AddressFamily == AddressFamily.InterNetwork ? 0 : 1 ) );
                return found.ToArray();
            } catch ( Exception e ) {
                this._log( $"[SOLNOTECTcp] lookup of '{host}' failed | {e.GetBaseException().Message}" );
                return null;
            }
        }

        void _applyKeepAlive( Socket socket ) {
            try {
                socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true );
            } catch ( Exception e ) {
                this._log( $"[SOLNOTECTcp] keep-alive | {e.Message}" );
            }
        }

        // --- Closing ---

        // Cancel an attempt and close whatever socket it holds; call with _lock held
        void _cancel( Attempt a ) {
            if ( a == null || a.cancelled ) return;
            a.cancelled = true;
            try {
                a.cancel.Cancel();
            } catch ( Exception ) {
            }
            Socket pending = a.pending;
            a.pending = null;
            if ( pending != null ) _dispose( pending );
            Connection c = a.connection;
            a.connection = null;
            if ( c != null ) this._close( c );
        }

        // Close a socket that never became a connection
        void _drop( Attempt a, Socket socket, SslStream ssl ) {
            lock ( this._lock ) {
                if ( a.pending == socket ) a.pending = null;
            }
            if ( ssl != null ) _dispose( ssl );
            _dispose( socket );
        }

        // The socket goes first, which also unblocks a writer stuck in Write
        void _close( Connection c ) {
            lock ( c ) {
                if ( c.closed ) return;
                c.closed = true;
            }
            _dispose( c.socket );
            _dispose( c.stream );
        }

        static void _dispose( IDisposable item ) {
            try {
                item?.Dispose();
            } catch ( Exception ) {
            }
        }

        // --- Callbacks ---

        // Raised only while the attempt is still the current one; a throwing callback is reported
        void _raise( Attempt a, Action action, string name ) {
            if ( action == null || a.cancelled || this._current != a ) return;
            try {
                action();
            } catch ( Exception e ) {
                this._error( $"[SOLNOTECTcp] {name}", e );
            }
        }

        void _raise<T>( Attempt a, Action<T> action, T value, string name ) {
            if ( action == null || a.cancelled || this._current != a ) return;
            try {
                action( value );
            } catch ( Exception e ) {
                this._error( $"[SOLNOTECTcp] {name}", e );
            }
        }

        void _log( string text ) {
            try {
                this.onConsole?.Invoke( text );
            } catch ( Exception ) {
            }
        }

        void _error( string text, Exception e ) {
            try {
                this.onException?.Invoke( text, e );
            } catch ( Exception ) {
            }
        }
    }
}
