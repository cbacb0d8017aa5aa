/*
 * Pairs this client's certificate with the receiver over a separate TLS socket to port 6467.
 * startPairing opens the socket and makes three request/reply exchanges, after which the receiver
 * shows a six-character code. finishPairing turns that code into a SHA-256 digest over both public
 * keys and sends it as the final request. Each exchange sends a frame and then waits on the _held
 * monitor while _pair, on the socket's read loop, stores the parsed reply and pulses;
 * cancelPairing, Dispose and a disconnect pulse the same monitor to end a wait early. Both public
 * calls hold _linkLock, so they never run alongside Link.
 */
namespace SOLNOTEC.Devices {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using SOLNOTEC.Support;

    // Pairing with the Android TV Receiver (port 6467) - certificate based (no key exchange)
    // The device shows a six hexadecimal character code which must be entered with finishPairing
    // The pair read loop runs on its own dedicated socket; every blocking request waits on a shared
    // monitor until its reply arrives or the pairing session ends
    //
    // The secret is a SHA-256 digest of both certificates' public halves plus the final four
    // characters of the code; its first byte must match the first two characters of the code
    public partial class SOLNOTECAndroidTV {
        // publicKey pinned in the .smw - run setCertificate(...) once before pairing
        // Start pairing - returns true once the device should be showing the pairing code
        public bool startPairing( string host, string clientName = "Crestron Home", int port = cPairPort ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.startPairing( {host}, {port}, {clientName} )]" );
            lock ( this._linkLock ) {
                try {
                    if ( this._released ) {
                        return false;
                    }
                    // Any earlier pairing session is closed and its partial frame discarded before
                    // a new one starts.
                    this._pairSocket?.Dispose();
                    lock ( this._inLock ) this._pairQueue.Clear();
                    if ( this._certificate == null ) {
                        this.onError?.Invoke( $"[SOLNOTECAndroidTV.startPairing] No certificate / key pair loaded - cannot pair - use setCertificate first" );
                        return false;
                    }
                    // A disconnect calls _pairDown, which wakes a pending exchange so it fails at
                    // once instead of waiting out the timeout.
                    var socket = new SOLNOTECTcp {
                        useTls = true,  //* TLS - the pairing code must not cross the LAN in clear text
                        tlsCertificate = this._certificate,  //* client certificate
                        traceRx = false,
                        autoReconnect = false,  //* a pairing session is interactive
                        onRx = this._pair,
                        onDisconnected = this._pairDown,
                        onConsole = this.onConsole,
                        onException = this.onException,
                    };
                    // Stored before the released check so cancelPairing can find and close it if
                    // Dispose ran meanwhile.
                    this._pairSocket = socket;
                    if ( this._released ) {  //* a concurrent Dispose may have run
                        this.cancelPairing();
                        return false;
                    }
                    // A null host becomes empty, and a port of zero or less falls back to 6467.
                    if ( !socket.Link( ( host ?? string.Empty ).Trim(), port <= 0 ? cPairPort : port, true ) ) {
                        this.onError?.Invoke( $"[SOLNOTECAndroidTV.startPairing] No pairing receiver could be reached | {host}:{port}" );
                        return false;
                    }
                    var client = new SOLNOTECProtoWriter().text( 1, "Crestron Home" ).text( 2, clientName ?? "Crestron Home" );
                    if ( this._exchange( _pairHeader().message( 10, client ), 11 ) == null ) return false;
                    var option = new SOLNOTECProtoWriter().integer( 1, 3 ).integer( 2, 6 );  //* encoding type 3 - a hexadecimal code of six characters
                    var set = new SOLNOTECProtoWriter().message( 1, option ).integer( 3, 1 );  //* role 1 - input
                    if ( this._exchange( _pairHeader().message( 20, set ), 20 ) == null ) return false;
                    var start = new SOLNOTECProtoWriter().message( 1, option ).integer( 2, 1 );  //* the server begins displaying the code on its own display
                    if ( this._exchange( _pairHeader().message( 30, start ), 31 ) == null ) return false;
                    this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.startPairing] Showing the pairing code" );
                    return true;
                } catch ( PairAbandoned ) {  //* teardown - not a failure worth raising
                    this.cancelPairing();
                    return false;
                } catch ( Exception e ) {
                    this.onException?.Invoke( "[SOLNOTECAndroidTV.startPairing] exception", e );
                    return false;
                }
            }
        }

        // Complete pairing with the six hexadecimal characters shown on the device
        // - true on success, false on a rejected code, null on a connection problem
        public bool? finishPairing( string code ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.finishPairing] {code}" );
            lock ( this._linkLock ) {
                try {
                    SOLNOTECTcp socket = this._pairSocket;
                    // The receiver's certificate from the TLS handshake is needed for the digest,
                    // so a session without it cannot be finished.
                    if ( socket == null || !socket.isConnected || socket.tlsRemoteCertificate == null ) {
                        this.onError?.Invoke( $"[SOLNOTECAndroidTV.finishPairing] Not in a pairing session that has been authenticated - call startPairing first" );
                        return null;
                    }
                    // Input is trimmed and upper-cased, e.g. " a1b2c3 " becomes "A1B2C3".
                    code = ( code ?? string.Empty ).Trim().ToUpperInvariant();
                    if ( code.Length != 6 || !_isHex( code ) ) {
                        this.onError?.Invoke( $"[SOLNOTECAndroidTV.finishPairing] Invalid code {code} - the code is six hexadecimal characters" );
                        return false;
                    }
                    // The secret is our modulus and exponent, then the receiver's, each with
                    // leading zero bytes removed, then the last four code characters as two bytes.
                    var local = this._publicKey;
                    var remote = SOLNOTECPem.rsaPublicKey( socket.tlsRemoteCertificate );
                    byte[] digest;
                    using ( var hash = System.Security.Cryptography.SHA256.Create() ) {
                        var secret = new List<byte>();
                        secret.AddRange( _trim( local.Modulus ) );
                        secret.AddRange( _trim( local.Exponent ) );
                        secret.AddRange( _trim( remote.Modulus ) );
                        secret.AddRange( _trim( remote.Exponent ) );
                        secret.AddRange( _hexBytes( code.Substring( 2 ) ) );  //* nonce - secret check
                        digest = hash.ComputeHash( secret.ToArray() );
                    }
                    // Example: for code A1B2C3 the bytes 0xB2 0xC3 end the secret, and the
                    // digest's first byte must equal 0xA1; any other first byte rejects the code.
                    if ( digest[0] != Convert.ToByte( code.Substring( 0, 2 ), 16 ) ) {
                        this.onError?.Invoke( $"[SOLNOTECAndroidTV.finishPairing] Pairing code {code} is not valid - enter the code displayed on the device" );
                        return false;  //* definitive rejection - notPaired stays as it is, no counting
                    }
                    // After the final exchange the pairing socket is cleared and closed whatever
                    // the reply, so after a failure a new startPairing is needed.
                    SOLNOTECProto response = this._exchange( _pairHeader().message( 40, new SOLNOTECProtoWriter().bytes( 1, digest ) ), 41 );
                    this._pairSocket = null;
                    socket.Dispose();
                    // No valid reply counts as a connection problem and returns null.
                    if ( response == null ) return null;
                    // Success resets the failure count and the notPaired latch so the next Link
                    // starts a fresh run; the link itself is not reopened here.
                    this._pairCount = 0;
                    this._notPairedFired = false;
                    this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.finishPairing] Paired successfully" );
                    return true;
                } catch ( PairAbandoned ) {  //* teardown - not a failure worth raising
                    this.cancelPairing();
                    return false;
                } catch ( Exception e ) {
                    this.onException?.Invoke( "[SOLNOTECAndroidTV.finishPairing] exception", e );
                    return null;
                }
            }
        }

        // Stop (and abandon) a pairing session without pairing
        public void cancelPairing() {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV.cancelPairing]" );
            SOLNOTECTcp socket = this._pairSocket;
            this._pairSocket = null;
            socket?.Dispose();
            lock ( this._held ) Monitor.PulseAll( this._held );  //* trip any blocking pair wait
        }

        /// <summary>
        /// True only while a pairing socket exists and reports itself connected.
        /// </summary>
        public bool isPairing {
            get {
                SOLNOTECTcp socket = this._pairSocket;
                return socket != null && socket.isConnected;
            }
        }

        /// <summary>
        /// Every pairing request starts with the same version and status fields.
        /// </summary>
        static SOLNOTECProtoWriter _pairHeader() {
            return new SOLNOTECProtoWriter().integer( 1, 2 ).integer( 2, cPairOK );  //* protocol version 2, status 200
        }

        // Send a pairing request and return once its reply has arrived (wrong reply id = failed session)
        // Blocks on the shared monitor until _pair answers or the pairing session is cancelled
        SOLNOTECProto _exchange( SOLNOTECProtoWriter contents, int reply ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._exchange] reply {reply}" );
            SOLNOTECTcp socket = this._pairSocket;
            if ( socket == null ) return null;
            SOLNOTECProto response;
            // _held is taken before the latch is cleared and kept until Monitor.Wait releases it,
            // so a reply that _pair delivers straight after the send still finds the waiter.
            lock ( this._held ) {  //* held end to end - no missed wakeup window
                this._pairResponse = null;
                if ( socket.TxSend( _frame( contents ) ) ) {
                    // The deadline is 10 seconds from the send; each pass waits only for what is
                    // left, so extra pulses never lengthen the total wait.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds( cPairTimeout * 1000 );
                    // The wait ends on a reply, on Dispose, when the pairing socket is replaced or
                    // cleared, or when it disconnects.
                    while ( this._pairResponse == null && !this._released && ReferenceEquals( this._pairSocket, socket ) && socket.isConnected ) {
                        int remaining = (int)( deadline - DateTime.UtcNow ).TotalMilliseconds;
                        if ( remaining <= 0 ) break;  //* spent waiting - a timeout and a rejection are treated alike
                        Monitor.Wait( this._held, remaining );
                    }
                }
                response = this._pairResponse;
            }
            if ( response == null ) {
                this.onError?.Invoke( $"[SOLNOTECAndroidTV._exchange] no reply id {reply} was received" );
                return null;
            }
            // Field 2 of the reply is its status, the same slot the request header fills.
            int status = response.integer( 2 );
            if ( status == cPairAbandoned ) {  //* in-protocol abandon - unwind the pairing session
                this.onError?.Invoke( $"[SOLNOTECAndroidTV._exchange] Pairing bad packet received" );
                throw new PairAbandoned();
            }
            // A reply with status 200 that lacks the expected field also fails, e.g. a 41 arriving
            // where 31 was expected.
            if ( status != cPairOK || !response.has( reply ) ) {
                this.onError?.Invoke( $"[SOLNOTECAndroidTV._exchange] Pairing failed | status {status} | {response}" );
                return null;
            }
            return response;
        }

        /// <summary>
        /// Only pulses; the waiting loop then finds the socket disconnected and returns.
        /// </summary>
        void _pairDown() {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._pairDown]" );
            lock ( this._held ) Monitor.PulseAll( this._held );  //* fail any blocking pair wait - handled locally
        }

        // Pair socket read loop - raw bytes frame into the pair queue and each parsed reply is handed
        // to the waiting exchange
        void _pair( byte[] data ) {
            this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._pair] {data?.Length ?? 0} byte(s)" );
            if ( data == null || data.Length == 0 || this._released ) return;
            List<byte[]> frames;
            try {
                lock ( this._inLock ) frames = _frame( this._pairQueue, data );
            } catch ( Exception e ) {
                this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._pair] dropped malformed stream | {e.Message}" );
                lock ( this._inLock ) this._pairQueue.Clear();
                return;
            }
            foreach ( byte[] frame in frames ) {
                SOLNOTECProto response = SOLNOTECProto.tryParse( frame );
                this.onConsole?.Invoke( $"[SOLNOTECAndroidTV._pair] Received {response}" );
                if ( response != null ) { lock ( this._held ) { this._pairResponse = response; Monitor.PulseAll( this._held ); } }
            }
        }

        /// <summary>
        /// Uri.IsHexDigit accepts 0-9, a-f and A-F; the code is already upper-cased by the time it
        /// gets here.
        /// </summary>
        static bool _isHex( string code ) { //* is this a hexadecimal string?
            foreach ( char c in code ) if ( !Uri.IsHexDigit( c ) ) return false;
            return true;
        }
        /// <summary>
        /// Each pair of characters makes one byte, and a trailing odd character is ignored, e.g.
        /// "B2C3" gives { 0xB2, 0xC3 }.
        /// </summary>
        static byte[] _hexBytes( string code ) { //* convert hexadecimal characters into bytes
            var bytes = new byte[ code.Length / 2 ];
            for ( int i = 0; i < bytes.Length; i++ ) bytes[i] = Convert.ToByte( code.Substring( i * 2, 2 ), 16 );
            return bytes;
        }

        /// <summary>
        /// Example: { 0x00, 0x00, 0x01, 0x00 } becomes { 0x01, 0x00 }, { 0x00 } stays { 0x00 }, and
        /// an empty array comes back empty.
        /// </summary>
        static byte[] _trim( byte[] value ) { //* trim leading zero bytes, keeping at least one byte
            int start = 0;
            while ( start < value.Length - 1 && value[start] == 0 ) start++;
            var trimmed = new byte[ value.Length - start ];
            Buffer.BlockCopy( value, start, trimmed, 0, trimmed.Length );
            return trimmed;
        }

        /// <summary>
        /// Thrown only by _exchange on status 402 and caught by startPairing and finishPairing,
        /// which then cancel the session.
        /// </summary>
        sealed class PairAbandoned : Exception {
        }
    }
}
