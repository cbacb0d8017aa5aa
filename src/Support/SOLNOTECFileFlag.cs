/*
 * A flag kept in a file: folder/name is set while the file holds the word true (any letter case,
 * blanks around it allowed) and clear when it holds anything else or is missing. Start reads it
 * once and then polls it every second; each change raises onChanged with the new value.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.IO;

    public class SOLNOTECFileFlag : IDisposable {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        const int cPeriod = 1;  //* seconds between file checks
        readonly string _path;
        readonly SOLNOTECPolling _poll = new SOLNOTECPolling();
        bool _isSet;

        public bool isSet { get { return this._isSet; } }

        public SOLNOTECFileFlag( string folder, string name ) {
            this._path = Path.Combine( folder, name );
        }

        public void Start() {
            this._poll.onException = this._exception;
            this._poll.onTimedout = this._check;
            this._check();
            this._poll.Start( cPeriod );
        }

        void _check() {
            bool set = false;
            try {
                set = File.Exists( this._path ) && File.ReadAllText( this._path ).Trim().Equals( "true", StringComparison.OrdinalIgnoreCase );
            } catch ( IOException ) {
                return;  //* the file is being written - read it on the next check
            } catch ( Exception e ) {
                this.onException?.Invoke( $"[SOLNOTECFileFlag._check] {this._path}", e );
            }
            if ( set == this._isSet ) return;
            this._isSet = set;
            this.onChanged?.Invoke( set );
        }

        void _exception( string message, Exception e ) {
            this.onException?.Invoke( message, e );
        }

        public void Dispose() {
            this._poll.Dispose();
        }
    }
}
