/*
 * How an extension presents itself to the host: its licence key, whether it reaches its device
 * over TCP and with which default address, and the cover, title and prompts of its UI.
 */
namespace SOLNOTEC.SDK.CustomClass {
    public class CPLLCSDKDeviceSettings {
        public bool isExtension { get; set; }
        public string licenseKey { get; set; } = string.Empty;
        public bool isDevice { get; set; }
        public bool useSaveState { get; set; }
        public bool isTcp { get; set; }
        public string defHost { get; set; } = string.Empty;
        public int defPort { get; set; }
        public bool hasLogin { get; set; }
        public string coverType { get; set; } = string.Empty;
        public string uiTitle { get; set; } = string.Empty;
        public string iconClose { get; set; } = string.Empty;
        public bool promptScreen { get; set; }
        public bool promptClick { get; set; }
        public bool promptFields { get; set; }
        public bool promptPin { get; set; }
        public bool promptAuto { get; set; }
        public bool promptFeedback { get; set; }
        public bool promptTileOnly { get; set; }
        public bool promptPolling { get; set; }
        public bool promptIcons { get; set; }
        public bool defClick { get; set; }
        public bool defFeedback { get; set; }
        public bool defHome { get; set; }
        public bool defRoom { get; set; }
        public bool defTileOnly { get; set; }
    }
}
