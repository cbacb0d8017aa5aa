/*
 * An asynchronous log writer: Log queues a message and a background thread hands each one, in
 * order, to displayMessage. Messages logged while the writer is not started are dropped. Stop ends
 * the thread once the queue is written out; Start may run it again.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    public class SOLNOTECLogger {
        public Action<string> displayMessage;

        BlockingCollection<string> _queue;
        readonly object _lock = new object();

        public void Start() {
            lock ( this._lock ) {
                if ( this._queue != null ) return;
                var queue = new BlockingCollection<string>();
                this._queue = queue;
                new Thread( () => this._write( queue ) ) { IsBackground = true, Name = "SOLNOTECLogger" }.Start();
            }
        }

        public void Stop() {
            lock ( this._lock ) {
                this._queue?.CompleteAdding();
                this._queue = null;
            }
        }

        public void Log( string message ) {
            lock ( this._lock ) {
                if ( this._queue == null ) return;  //* not started - dropped
                this._queue.Add( message );
            }
        }

        void _write( BlockingCollection<string> queue ) {
            foreach ( string message in queue.GetConsumingEnumerable() ) {
                try {
                    this.displayMessage?.Invoke( message );
                } catch ( Exception ) {
                    //* a failing display must not stop the writer
                }
            }
        }
    }
}
