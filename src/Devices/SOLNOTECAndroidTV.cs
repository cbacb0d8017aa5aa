/*
 * Drives an Android TV receiver over one TLS socket to port 6466, with a varint length prefix on
 * every protobuf message in both directions. Link builds the socket, whose callbacks feed _rx. _rx
 * cuts the byte stream into frames and hands each to _inbound, which answers the handshake,
 * configure and ping messages and publishes app, power and volume state through the shared player
 * object. Connection attempts that never yield a parsed message are counted, and the third in a
 * row fires onNotPaired once so the owner can start pairing. setCertificate must run before Link
 * or pairing, since both refuse to connect without a client certificate.
 */
namespace SOLNOTEC.Devices {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.BaseClass.EntityModel;
    using SOLNOTEC.Support;

    // Crestron SIMPL# driver - Android TV Remote 2
    // Android streams all remote functions over a single TLS connection (default TCP 6466).
    // Each message is a varint length-prefixed Google protobuf message.
    //
    // Threading model:
    //   - the remote control link and the pairing link each run on their own socket and read loop
    //   - pings are answered inline from the read loop
    //   - a pairing request blocks on a shared monitor until its reply arrives or the session ends
    public partial class SOLNOTECAndroidTV : IDisposable {
        public const int cPort = 6466;  //* Default TCP port for the Android TV Remote protocol
        public const int cPairPort = 6467;  //* Port used only while pairing
        public const string cService = "_androidtvremote2._tcp";  //* mDNS service
        public const string cCommonName = "SOLNOTEC Crestron Home";  //* Certificate CN (Android denies pairing without a certificate)

        const int cPingInterval = 16;  //* heartbeat interval
        const int cPongTimeout = 2;  //* heartbeat reply timeout
        const int cPairThreshold = 3;  //* failed connection attempts before pairing is required
        const int cPairTimeout = 10;  //* seconds to wait for a pairing reply
        const int cPairOK = 200;  //* pairing status - success
        const int cPairAbandoned = 402;  //* pairing status - bad packet / abandoned
        const int cFeatures = 615;  //* optional features we support

        public System.Action<string> onConsole;
        public System.Action<string, Exception> onException;

        public System.Action<string> onError;
        public System.Action onInvalidAddress; //* PollTCPClient rejected link string
        public System.Action onNotPaired;                      //* fires when connect attempts fail (wrong key / wrong device) and pairing is required
        public System.Action<SOLNOTECBaseDevice> onAdd;
        public System.Action<SOLNOTECBaseDevice> onUpdate;
        public System.Action<string> onApp; //* fires when the foreground app changes
        public AndroidTVPlayer player { get; private set; }

        /// <summary>
        /// Besides byte counts on receive, traceRx also turns on logging of every parsed message,
        /// pings included, and of the protocol replies sent by _send.
        /// </summary>
        bool _traceRx = false;
        /// <summary>
        /// When false, _send drops key presses and launches but still sends protocol replies
        /// (alsoSend true), so the session keeps answering handshakes and pings.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool traceRx { get { return this._traceRx; } set { this._traceRx = value; } }

        // Certificate & pairing (optional) state
        X509Certificate2 _certificate = null; //* we authenticate to the TLS endpoint with this
        System.Security.Cryptography.RSAParameters _publicKey;  //* RSA public half of our certificate (factor in the pairing secret)
        SOLNOTECTcp _linkSocket = null;   //* TLS connection to the remote control (port 6466)
        SOLNOTECTcp _pairSocket = null;   //* TLS connection to the pairing server (port 6467, only while pairing)
        readonly List<byte> _inQueue = new List<byte>();  //* partial frames from the remote control link
        readonly List<byte> _pairQueue = new List<byte>();  //* partial frames from the pairing link
        /// <summary>
        /// Guards both the link queue and the pairing queue, so the two read loops never run _frame
        /// at the same time.
        /// </summary>
        readonly object _inLock = new object();
        readonly object _linkLock = new object();  //* one Link / pairing step at a time
        readonly object _held = new object();  //* monitor for the pairing request/response exchange
        /// <summary>
        /// Set by _pair under _held and cleared by _exchange before each request; non-null means a
        /// reply is waiting to be taken.
        /// </summary>
        SOLNOTECProto _pairResponse = null;  //* reply latch for the pairing request/response exchange
        int _activeFeatures;  //* optional features agreed with the receiver
        bool _connected;  //* player already announced via onAdd
        /// <summary>
        /// Makes onNotPaired fire once per run of failures; it is cleared by setCertificate, by a
        /// configure message and by a successful finishPairing.
        /// </summary>
        bool _notPairedFired;
        int _pairCount;  //* connection attempts in a row that never came alive
        bool _alive;  //* something was received on the current connection
        volatile bool _released = false;  //* set by Dispose, read by the monitor waits

        // Device / session state
        public string model { get; private set; } = string.Empty;
        public string vendor { get; private set; } = string.Empty;
        public string version { get; private set; } = string.Empty;
        public string currentApp { get; private set; } = string.Empty;
        public int volume { get; private set; }
        public int volumeMax { get; private set; }
        public bool muted { get; private set; }
        public bool paired { get; private set; }
        /// <summary>
        /// Pushes a new console sink to the player and to sockets that already exist; sockets built
        /// later copy onConsole when they are created.
        /// </summary>
        public void setConsole(Action<string> console) {
            this.onConsole = console;
            this.player.onConsole = console;
            if ( this._linkSocket != null ) this._linkSocket.onConsole = console;
            if ( this._pairSocket != null ) this._pairSocket.onConsole = console;
        }

        /// <summary>
        /// The player is made once and kept for the life of the driver, so every onAdd and onUpdate
        /// passes the same object.
        /// </summary>
        public SOLNOTECAndroidTV() : base() {
            this.player = new AndroidTVPlayer( this );
        }

        /// <summary>
        /// Order matters: _released is set before the pulse, so a waiting _exchange wakes, sees it
        /// and stops waiting, and only then are the sockets closed.
        /// </summary>
        public void Dispose() {
            this.onConsole?.Invoke( "[SOLNOTECAndroidTV.Dispose]>>signalShutdown" );
            this._released = true;
            lock ( this._held ) Monitor.PulseAll( this._held );  //* trip any blocking pair wait
            if ( this._linkSocket != null ) this._linkSocket.Dispose();
            if ( this._pairSocket != null ) this._pairSocket.Dispose();
        }

        // Generate a self-signed certificate/key pair (Base64 PEM) for pinning in the .smw
        // Run once, keep the two outputs private - never commit them to source control
        public static bool makeCertificate( out string certificatePem, out string privateKeyPem, Action<string> console = null, Action<string, Exception> exception = null ) {
            console?.Invoke( "[SOLNOTECAndroidTV.makeCertificate]" );
            return SOLNOTECPem.selfSigned( cCommonName, out certificatePem, out privateKeyPem, 30, 2048, console, exception );
        }

        // Load the RSA key and certificate pair from Base64 PEM (validated; returns false on failure)
        public bool setCertificate( string certificatePem, string privateKeyPem ) {
            this.onConsole?.Invoke( "[SOLNOTECAndroidTV.setCertificate]" );
            try {
                X509Certificate2 certificate = SOLNOTECPem.certificate( certificatePem, privateKeyPem, this.onConsole, this.onException );
                if ( certificate == null ) return false;
                this._publicKey = SOLNOTECPem.rsaPublicKey( certificate );
                this._certificate = certificate;
                this._pairCount = 0;
                this._notPairedFired = false;
                return true;
            } catch ( Exception e ) {
                this.onException?.Invoke( "[SOLNOTECAndroidTV.setCertificate]", e );
                return false;
            }
        }

        // --- Driver entry points ---

        // True once a certificate/key pair has been loaded via setCertificate
        public bool hasCertificate { get { return this._certificate != null; } }

        // Driver signature entry point - host is the TV/box address, port the TLS port (normally port 6466)
        public bool Link( string host, int port = cPort ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.Link( {host}, {port} )]" );
            try {
                lock ( this._linkLock ) {  //* one Link at a time
                    return this._link( host, port );
                }
            } catch ( Exception e ) {
                this.onException?.Invoke( "[SOLNOTECAndroidTV.Link] exception", e );
                return false;
            }
        }

        // Reached exclusively from Link(host,port) above, which already holds _linkLock
        bool _link( string host, int port ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._link( {host}, {port} )]" );
            // After Dispose no new socket is ever built.
            if ( this._released ) return false;

            // Clear the old connection UP FRONT - while we work below nothing lingers to mask a stall
            this._linkSocket?.Dispose();
            lock ( this._inLock ) this._inQueue.Clear();

            // The player is marked unavailable until the new session's configure message arrives;
            // the first Link announces it with onAdd and every later one with onUpdate, even if
            // the host then turns out to be empty.
            this.player.onException = this.onException;
            this.player.isAvailable = false;
            if ( !this._connected ) this.onAdd?.Invoke( this.player );
            else this.onUpdate?.Invoke( this.player );
            this._connected = true;

            host = ( host ?? string.Empty ).Trim();
            if ( host.Length == 0 ) return false;

            // Without a client certificate the receiver refuses the TLS session, so no socket is
            // built.
            if ( this._certificate == null ) {
                this.onError?.Invoke( $"[SOLNOTECAndroidTV.Link] No certificate / key pair digital settings refused - run setCertificate(certificatePem, privateKey) first" );
                return false;
            }

            // Establish TLS connection to the Android TV Receiver (pinned client certificate)
            SOLNOTECTcp socket = new SOLNOTECTcp {
                onConsole = this.onConsole,
                onException = this.onException,
                onInvalidAddress = ( e ) => { this.onInvalidAddress?.Invoke(); },
                onTlsFailed = this._tlsFailed,
                onRx = this._rx,
                onConnected = this._up,
                onDisconnected = this._down,
                traceRx = false,
                useTls = true,
                tlsCertificate = this._certificate,
                autoReconnect = true,  //* reconnect after an unexpected drop
                heartbeatInterval = cPingInterval,
                heartbeatTimeout  = cPongTimeout,
                onHeartbeat = this._heard
            };
            socket.enableKeepAlive();
            // The socket is stored before the released check so a Dispose racing from here on
            // finds and closes it; if Dispose has already run, the socket is closed here instead.
            this._linkSocket = socket;
            if ( this._released ) {
                socket.Dispose();
                return false;
            }
            // A port of zero or less falls back to 6466, e.g. Link(host, 0) connects to 6466.
            return socket.Link( host, port <= 0 ? cPort : port, false );
        }

        /// <summary>
        /// Skipped after Dispose; the socket is unlinked under _linkLock, and the player is then
        /// marked unavailable, which fires onUpdate only if it was available.
        /// </summary>
        public void UnLink() {
            this.onConsole?.Invoke( "[SOLNOTECAndroidTV.UnLink]" );
            if ( this._released ) return;
            lock ( this._linkLock ) {  //* serialize against a concurrent _link
                this._linkSocket?.UnLink();
            }
            this._setAvailable( false );
        }

        // Link state of the primary (remote control) socket
        public bool isConnected { get { return this._linkSocket != null && this._linkSocket.isConnected; } }

        // Traffic lifecycle events for the primary (remote control) socket
        void _up() {
            // Connected handler: a fresh connection starts with an empty queue and counts as not
            // alive until a message parses; the player becomes available only later, on the
            // configure message.
            this.onConsole?.Invoke( $">>[SOLNOTECAndroidTV._up]" );
            lock ( this._inLock ) this._inQueue.Clear();
            this._alive = false;
        }

        /// <summary>
        /// A drop after at least one parsed message is not counted, since that connection did work;
        /// a silent drop counts towards the pairing threshold.
        /// </summary>
        void _down() {
            this.onConsole?.Invoke( $">>[SOLNOTECAndroidTV._down]>>alive={this._alive}" );
            this._setAvailable( false );
            if ( !this._alive ) this._unreachable();  //* nothing was heard on this connection - count the failure
        }

        // The link went silent past the heartbeat and is dropped - the socket reconnects it
        void _heard() {
            this.onConsole?.Invoke( $">>[SOLNOTECAndroidTV._heard] nothing heard - link dropped" );
        }

        // An already-secure primary link cannot be healed by pairing - count the failure
        void _tlsFailed( Exception ex ) {
            this.onConsole?.Invoke( $">>[SOLNOTECAndroidTV._tlsFailed]" + ex?.Message );
            this._unreachable();
        }

        // One connection attempt made nothing come alive on the primary link (TLS falling over or going
        // silent) - after a run of them with no attempt having come alive, pairing needs to happen
        // (wrong key / wrong device)
        void _unreachable() {
            // Example with threshold 3: failures one and two return early; the third sets the
            // latch, clears paired and fires onNotPaired; a fourth returns because the latch is
            // set. Any parsed inbound message resets the count to zero.
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._unreachable]>>count={this._pairCount + 1}" );
            this._setAvailable( false );
            if ( ++this._pairCount < cPairThreshold || this._notPairedFired ) return;
            this._notPairedFired = true;
            this.paired = false;
            this.onNotPaired?.Invoke();
        }

        /// <summary>
        /// Fires onUpdate only when availability actually changes, so repeated drops do not flood
        /// the owner.
        /// </summary>
        void _setAvailable( bool available ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._setAvailable({available})]" );
            if ( this.player.isAvailable == available ) return;
            this.player.isAvailable = available;
            this.onUpdate?.Invoke( this.player );
        }

        // --- Stream framing (varint length-prefixed protobuf messages) ---
        static List<byte[]> _frame( List<byte> buffer, byte[] data ) {
            List<byte[]> frames = new List<byte[]>();
            buffer.AddRange( data );
            while ( buffer.Count > 0 ) {
                ulong len = 0; int shift = 0, count = 0; bool done = false;
                // At most five prefix bytes are read, which is enough for 35 bits of length.
                while ( count < buffer.Count && count < 5 ) {
                    byte b = buffer[count++];
                    len |= (ulong)( b & 0x7F ) << shift; shift += 7;
                    if ( ( b & 0x80 ) == 0 ) { done = true; break; }
                }
                // A prefix cut short by the end of the data waits for more bytes; five bytes that
                // all have the high bit set can never be valid, so they throw.
                if ( !done ) {
                    if ( count < 5 ) break;
                    throw new InvalidDataException( "SOLNOTECAndroidTV: Invalid length field in stream" );
                }
                // Lengths above 65536 throw, which also keeps the int casts below in range.
                if ( len > 65536ul ) throw new InvalidDataException( $"SOLNOTECAndroidTV: Implausible frame length {len}" );
                // A body not yet fully received stays in the buffer, prefix included, for the next
                // call.
                if ( buffer.Count < count + (int)len ) break;
                frames.Add( buffer.GetRange( count, (int)len ).ToArray() );
                buffer.RemoveRange( 0, count + (int)len );
            }
            return frames;
        }

        /// <summary>
        /// Called by the link socket with raw bytes; frames are cut under _inLock but handled
        /// outside it, so handlers that send do not hold the queue lock.
        /// </summary>
        void _rx( byte[] data ) {
            if ( this.traceRx ) this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._rx] {data?.Length ?? 0} byte(s)" );
            if ( data == null || data.Length == 0 || this._released ) return;
            List<byte[]> frames;
            try {
                lock ( this._inLock ) frames = _frame( this._inQueue, data );
            } catch ( Exception e ) {
                this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._rx] dropped malformed stream - {e.Message}" );
                lock ( this._inLock ) this._inQueue.Clear();
                return;
            }
            foreach ( byte[] frame in frames ) this._inbound( frame );
        }

        // Parse one inbound message and route it
        void _inbound( byte[] frame ) {
            SOLNOTECProto msg = SOLNOTECProto.tryParse( frame );
            if ( msg == null ) return;  //* unknown / malformed frame - dropped, the session stays up
            this._alive = true;
            this._pairCount = 0;
            // Pings (field 8) are logged only with traceRx on, since one arrives with every
            // heartbeat.
            if ( this.traceRx || !msg.has( 8 ) ) this.onConsole?.Invoke( $"[SOLNOTECAndroidTV] Received {msg}" );
            try {
                // Only the first matching field in this order is handled; a message carrying
                // several known fields acts on just one of them.
                if ( msg.has( 1 ) ) {
                    this._handshake( msg.message( 1 ) );  //* handshake - answer it
                } else if ( msg.has( 2 ) ) {
                    // The configure acknowledgement echoes the features agreed in the handshake;
                    // only this message marks the session paired and the player available.
                    this._send( new SOLNOTECProtoWriter().message( 2, new SOLNOTECProtoWriter().integer( 1, this._activeFeatures ) ), true );  //* configure OK - acknowledge
                    this.paired = true;
                    this._notPairedFired = false;
                    this._setAvailable( true );  //* the TV is now remote-controlled
                } else if ( msg.has( 8 ) ) {
                    // The pong carries back the ping's own field 1 value, e.g. ping 7 is answered
                    // with pong 7.
                    this._send( new SOLNOTECProtoWriter().message( 9, new SOLNOTECProtoWriter().integer( 1, msg.message( 8 ).integer( 1 ) ) ), true );  //* heartbeat ping - pong
                } else if ( msg.has( 20 ) ) {
                    this._app( msg.message( 20 ).message( 1 ).text( 12 ) );  //* report foreground app
                } else if ( msg.has( 40 ) ) {
                    this.player.updatePower( msg.message( 40 ).flag( 1 ) );  //* report power state
                } else if ( msg.has( 50 ) ) {
                    // Volume values are stored on the driver only; no event is raised for them.
                    SOLNOTECProto v = msg.message( 50 );
                    this.volumeMax = v.integer( 6 );
                    this.volume = v.integer( 7 );
                    this.muted = v.flag( 8 );  //* report volume / mute
                } else if ( msg.has( 3 ) ) {
                    // Session errors are reported, but the connection is left as it is.
                    this.onError?.Invoke( $"[SOLNOTECAndroidTV] Receiver reported a session error | {msg.message( 3 )}" );
                }
            } catch ( Exception e ) {  //* server message shape changed - never kill the daemon
                this.onException?.Invoke( "[SOLNOTECAndroidTV] Problem handling server message", e );
            }
        }

        /// <summary>
        /// Reads model, vendor and version from the receiver's info, stores them and passes them to
        /// the player, then answers with the agreed features and this client's own description.
        /// </summary>
        void _handshake( SOLNOTECProto details ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._handshake] {details}" );
            SOLNOTECProto info = details.message( 2 );
            this.model = info.text( 1 ) ?? string.Empty;
            this.vendor = info.text( 2 ) ?? string.Empty;
            this.version = info.text( 6 ) ?? string.Empty;
            // The bitwise AND keeps only the features that the receiver offered and this driver
            // supports; the same value is sent back here and in the configure acknowledgement.
            this._activeFeatures = details.integer( 1 ) & cFeatures;  //* echo supported optional features
            this.player.setDevice( this.vendor, this.model, this.version );
            const int kPower = 0x20;
            // Missing power support is reported, but the handshake still goes on.
            if ( ( this._activeFeatures & kPower ) == 0 ) this.onError?.Invoke( "[SOLNOTECAndroidTV] Receiver did not grant power control - power commands cannot be sent" );
            var client = new SOLNOTECProtoWriter().integer( 3, 1 ).text( 4, "Crestron Home" ).text( 5, "control" ).text( 6, "2025.1.0" );
            this._send( new SOLNOTECProtoWriter().message( 1, new SOLNOTECProtoWriter().integer( 1, this._activeFeatures ).message( 2, client ) ), true );
        }

        /// <summary>
        /// Empty names and repeats of the current app are ignored, so onApp fires only on a real
        /// change.
        /// </summary>
        void _app( string app ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._app] {app}" );
            app = app ?? string.Empty;
            if ( app.Length == 0 || app == this.currentApp ) return;
            this.currentApp = app;
            this.player.updateApp( app );
            this.onApp?.Invoke( app );  //* owner reacts to app transitions here (visibility / feedback)
        }

        // --- Commands ---
        public void key( int code, SOLNOTECCommandFunction function ) { //* this is called when a command is pressed
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.key] code {code} {function}" );
            int direction = ( function == SOLNOTECCommandFunction.Low ) ? 2 : ( function == SOLNOTECCommandFunction.High ? 1 : 3 );
            this._send( new SOLNOTECProtoWriter().message( 10, new SOLNOTECProtoWriter().integer( 1, code ).integer( 2, direction ) ), false );
        }

        // Launch an app by link (YouTube: https://youtube.com/watch?v=<id>, web: https://...)
        public void launch( string link ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.launch] {link}" );
            if ( string.IsNullOrWhiteSpace( link ) ) return;
            this._send( new SOLNOTECProtoWriter().message( 90, new SOLNOTECProtoWriter().text( 1, link.Trim() ) ), false );
        }

        /// <summary>
        /// alsoSend true marks a protocol reply that goes out even while the driver is disabled;
        /// false marks a user command, which is dropped in that case.
        /// </summary>
        void _send( SOLNOTECProtoWriter content, bool alsoSend ) {
            if ( this.traceRx || !alsoSend ) this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._send] alsoSend {alsoSend}" );
            if ( !this.enabled && !alsoSend ) {
                this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._send] Error | Cannot send messages since this driver is not enabled" );
                return;
            }
            // Read once into a local because Link and Dispose may replace or close the field from
            // another thread.
            SOLNOTECTcp socket = this._linkSocket;
            if ( socket == null ) return;  //* teardown already cleared the socket
            socket.Tx( _frame( content ) );
        }

        /// <summary>
        /// Builds an outbound frame, the payload length as a varint followed by the payload, which
        /// is the layout the list overload of _frame reads back.
        /// </summary>
        static byte[] _frame( SOLNOTECProtoWriter content ) {
            byte[] payload = content.toArray();
            using ( var ms = new MemoryStream() ) {
                SOLNOTECProto.writeVarint( ms, (ulong)payload.Length );
                ms.Write( payload, 0, payload.Length );
                return ms.ToArray();
            }
        }
    }
}
