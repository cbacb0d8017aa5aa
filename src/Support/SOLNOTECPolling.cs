/*
 * A repeating timer on its own background thread: Start(seconds) raises onTimedout every period
 * until Dispose. An exception from the handler is reported through onException and the timer goes
 * on. lowPriority runs the thread below normal priority for background chores such as file checks.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.Threading;

    public class SOLNOTECPolling : IDisposable {
        public Action onTimedout;
        public Action<string, Exception> onException;
        public bool lowPriority = true;

        readonly ManualResetEventSlim _stop = new ManualResetEventSlim( false );
        Thread _thread;

        // Start raising onTimedout every period; a second Start is ignored
        public void Start( int seconds ) {
            if ( this._thread != null || this._stop.IsSet ) return;
            int period = Math.Max( 1, seconds ) * 1000;
            this._thread = new Thread( () => this._run( period ) ) {
                IsBackground = true,
                Name = "SOLNOTECPolling",
                Priority = this.lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
            };
            this._thread.Start();
        }

        void _run( int period ) {
            while ( !this._stop.Wait( period ) ) {
                try {
                    this.onTimedout?.Invoke();
                } catch ( Exception e ) {
                    this.onException?.Invoke( "[SOLNOTECPolling] exception", e );
                }
            }
        }

        public void Dispose() {
            this._stop.Set();  //* the thread ends at its next wait
        }
    }
}
