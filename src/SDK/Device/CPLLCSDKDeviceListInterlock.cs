/*
 * Builds its button list as an interlock list, then reads the current entry from it and passes
 * mode changes to it, logging each step.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) :
            base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Overrides the base factory so that _list holds an interlock list.
        /// </summary>
        override protected CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(Properties.Resources.CPLLCSDKDeviceButtonListNewListNetButtonList, Parent.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(Owner, device.coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // If _list is not an interlock list, the cast gives null, so an empty string is
                // returned.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            // The mode is logged first; the call is then skipped when _list is not an interlock
            // list.
            onConsole?.Invoke(Properties.Resources.CPLLCSDKDeviceButtonListSetModeSetModeDeviceMode + Parent.Name + Properties.Resources.CPLLCSDKDeviceButtonListSetModeToMode + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
