/*
 * Where the debug switch looks for its flag files: a folder under the machine's temporary folder,
 * which any user can write, holding one file named after the driver assembly and one shared file.
 */
namespace SOLNOTEC.License {
    using System.IO;

    public partial class SOLNOTECDebugSwitch {
        static readonly string dbgProcessor = Path.Combine( Path.GetTempPath(), "SOLNOTEC" );  //* folder of the flag files
        const string dbgChange = "SOLNOTECDebug";  //* shared flag - turns logging on for all drivers
    }
}
