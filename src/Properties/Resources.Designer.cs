/*
 * Typed access to the strings in Resources.resx.
 */
namespace SOLNOTEC.Properties {
    using System.Resources;

    internal static class Resources {
        static readonly ResourceManager _manager = new ResourceManager( "SOLNOTEC.Properties.Resources", typeof( Resources ).Assembly );

        internal static string CPLLCSDKDeviceButtonListNewListNetButtonList { get { return _manager.GetString( "CPLLCSDKDeviceButtonListNewListNetButtonList" ); } }
        internal static string CPLLCSDKDeviceButtonListSetModeSetModeDeviceMode { get { return _manager.GetString( "CPLLCSDKDeviceButtonListSetModeSetModeDeviceMode" ); } }
        internal static string CPLLCSDKDeviceButtonListSetModeToMode { get { return _manager.GetString( "CPLLCSDKDeviceButtonListSetModeToMode" ); } }
    }
}
