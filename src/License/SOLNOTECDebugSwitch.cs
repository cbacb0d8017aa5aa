/*
 * Turns debug logging on or off for one driver module from four sources: the atStart setting, a
 * file flag named after the driver assembly, a second shared file flag, and an optional alsoOn
 * callback polled on a timer. A change from any source runs _changed, which recomputes the
 * combined state under a lock, prints the transition, starts the logger when turning on and raises
 * onChanged. Start must be called after the constructor to create the flags and the poller;
 * Dispose stops them and the logger.
 */
namespace SOLNOTEC.License {
    using Crestron.SimplSharp;
    using System;
    using System.Reflection;
    using SOLNOTEC.Support;

    /// <summary>
    /// Watches two marker files and switches debug logging on and off
    /// </summary>
    // two markers are used, one named after the driver assembly, which turns logging on for that driver
    // the second has a generic name and, if set, turns logging on for _all_ drivers
    // its important the customer NOT have a file flag set to true with regards to logging _unless_ they are setup and configured as an _active_ customer for support
    public partial class SOLNOTECDebugSwitch:IDisposable {
        public Action<bool> onChanged; //* debugging level has changed and may need action
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        /// <summary>
        /// Optional extra switch; if set before Start it is polled, and it counts as on while it
        /// returns true.
        /// </summary>
        public Func<bool> alsoOn;
        SOLNOTECLogger _logger = new SOLNOTECLogger();

        public SOLNOTECLogger Logger { get { return this._logger; } private set { this._logger = value; } }
        bool _isOn = false;
        public bool isOn { get { return this._isOn; } private set { this._isOn = value; } }
        string _driverVersion = dbgVersion;
        public string driverVersion { get { return this._driverVersion; } private set { this._driverVersion = value; } }
        Assembly _assembly; //* name of assembly to read versioning
        string _module;     //* name of module
        /// <summary>
        /// When true the combined state can never turn off, since _changed ORs it into every
        /// result.
        /// </summary>
        bool _atStart;      //* should be true on start, and SHALL be false during OP for normal and suppressed INFO messages
        SOLNOTECFileFlag _specificFlag;
        SOLNOTECFileFlag _devFlag;
        const string dbgVersion = "?.?.?.?";
        SOLNOTECPolling _alsoPoll;
        bool _alsoFlag;
        bool _disposing;
        object _lock = new object();

        // Start a switch
        // Set one switch per instance of your object; atStart true logs from program or driver start
        // Set one up like this
        //            debugging = new SOLNOTEC.License.SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), "AndroidTV", false);
        public SOLNOTECDebugSwitch( Assembly assembly, string module, bool atStart ):base() {
            this._assembly = assembly;
            this._module = module;
            this._atStart = atStart;
            this.isOn = atStart;
            if ( this.isOn ) this._specifyLogger();
        }

        /// <summary>
        /// _disposing is set first so flag and poll callbacks that arrive during shutdown return
        /// early.
        /// </summary>
        public void Dispose() {
            this.onConsole?.Invoke( $"[SOLNOTECDebugSwitch.Dispose]" );
            this._disposing = true;
            this._alsoPoll?.Dispose();
            this._specificFlag?.Dispose();
            this._devFlag?.Dispose();
            this.Logger?.Stop();  //* stop async log writer
        }
        // Start listening to debug mode switches
        public void Start() {
            // cache version information and fall back to the placeholder version if it is not available
            string driverName = this._assembly.GetName().Name;
            // An empty version is replaced by the placeholder "?.?.?.?" in all later messages.
            this.driverVersion = SOLNOTECLicenseFiles.driverVersion( this._assembly );
            if ( this.driverVersion == String.Empty ) this.driverVersion = dbgVersion;
            this.onConsole?.Invoke( $"[SOLNOTECDebugSwitch.Start] Modified for {driverName}" );

            // start listening to file flags
            if ( this._atStart ) CrestronConsole.PrintLine( this._module + " version driver update - " + this.driverVersion + " started at program start" );
            // One flag is keyed by the assembly name and the other by dbgChange; both report to
            // the same handler.
            this._specificFlag = new SOLNOTECFileFlag( dbgProcessor, driverName );
            this._devFlag = new SOLNOTECFileFlag( dbgProcessor, dbgChange );
            foreach ( var flag in new SOLNOTECFileFlag[] { this._specificFlag, this._devFlag } ) {
                flag.onException = this._exception;
                flag.onChanged = this._changed;
                flag.Start();
            }
            // Without an alsoOn callback no poller is made.
            if ( this.alsoOn == null ) return;
            this._alsoPoll = new SOLNOTECPolling();
            this._alsoPoll.lowPriority = false;
            this._alsoPoll.onException = this._pollException;
            this._alsoPoll.onTimedout = this._alsoTick;
            this._alsoPoll.Start( 30 );
            // Called once straight away so the callback's current value applies without waiting
            // for the first poll.
            this._alsoTick();
        }
        /// <summary>
        /// An exception from the callback counts as off; _changed runs only when the value differs
        /// from the last one seen.
        /// </summary>
        void _alsoTick() {
            if ( this._disposing ) return;
            bool also = false;
            try {
                also = this.alsoOn?.Invoke() ?? false;
            } catch ( Exception e ) {
                this.onException?.Invoke( $"[SOLNOTECDebugSwitch._alsoTick] exception", e );
            }
            if ( also == this._alsoFlag ) return;
            this._alsoFlag = also;
            this._changed();
        }
        // Log a message
        public void Log( string message ) {
            this.Logger.Log( message );
        }
        void _changed() {
            this.onConsole?.Invoke( $"[SOLNOTECDebugSwitch._changed]" );
            if ( this._disposing ) return;
            bool on; lock ( this._lock ) {
                // The state is on if any source is on; e.g. with both flags cleared but alsoOn
                // true, logging stays on.
                on = ( this._atStart || this._alsoFlag || ( this._specificFlag?.isSet ?? false ) || ( this._devFlag?.isSet ?? false ) );
                // No change means no print and no event; onChanged is raised outside the lock.
                if ( on == this.isOn ) return;
                CrestronConsole.PrintLine( this._module + " version driver update - " + this.driverVersion + " changed to" + ( on ? " LOG" : " INFO" ) );
                this.isOn = on;
                // The logger is started on each switch to on; switching off leaves it running
                // until Dispose.
                if ( on ) this._specifyLogger();
            }
            this.onChanged?.Invoke( on );
        }
        /// <summary>
        /// A display hook the owner has already set is kept; otherwise messages go to the console
        /// with the module prefix.
        /// </summary>
        void _specifyLogger() {
            this.Logger.Start();
            if ( this.Logger.displayMessage == null ) this.Logger.displayMessage = this._display;
        }
        void _exception( string message, Exception ex ) {
            this.onException?.Invoke( message, ex );
        }
        /// <summary>
        /// The flag's own value is ignored and the state is recomputed from all sources.
        /// </summary>
        void _changed( bool on ) {
            this._changed();
        }
        void _pollException( string message, Exception ex ) {
            this.onException?.Invoke( message, ex );
        }
        void _display( string message ) {
            CrestronConsole.PrintLine( this._module + " version driver update - " + message );
        }

    }
}
