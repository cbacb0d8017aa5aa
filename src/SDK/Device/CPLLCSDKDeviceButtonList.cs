/*
 * A device's list of configurable buttons. Each button is a configuration item holding a JSON
 * object like Example; getValues reads one back in Parameters order. The list defines the items,
 * hands the owner's apply to the host, shows the buttons in its UI list, defines a host action for
 * each configured button and passes presses on to onButtonPressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// The keys of a button's JSON object, in the order getValues returns them.
        /// </summary>
        public string[] Parameters = new string[0];
        public string Example = string.Empty;
        /// <summary>
        /// Adds the owner's own items after the buttons'.
        /// </summary>
        public Action addAttributes;
        public Action<int> onButtonPressed;

        protected readonly CPLLCSDKExtensionUIButtonList _list;
        protected readonly ICPLLCOwner Owner;
        protected readonly SOLNOTECListButtonsDevice device;
        private readonly string item;
        private bool licensed;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            Owner = owner;
            this.device = device;
            this.item = item;
            _list = newList(item, number);
        }

        protected SOLNOTECBaseDevice Parent => device;

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(Properties.Resources.CPLLCSDKDeviceButtonListNewListNetButtonList, Parent.Name, item, number));
            return new CPLLCSDKExtensionUIButtonList(Owner, device.coverType, 100, item, number);
        }

        /// <summary>
        /// Button n's item key, n from 1 to the list's number.
        /// </summary>
        private string key(int n) => $"{item}{n}";

        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceButtonList.establishAttributes] {item}");
            for (int n = 1; n <= _list.number; n++)
                Owner.configuration.addString(key(n), $"{item} {n}", $"Button {n}, a JSON object such as {Example}", string.Empty, false, false);
            addAttributes?.Invoke();
            Owner.ConfigurationController.Applier = apply;
        }

        public void establishProperties()
        {
            _list.show(Parent.Name, licensed, device.isAvailable);
        }

        public void Link()
        {
            _list.onPressed = pressed;
        }

        private void pressed(int n)
        {
            onConsole?.Invoke($"[CPLLCSDKDeviceButtonList.pressed] {item} {n}");
            onButtonPressed?.Invoke(n);
        }

        public void RetrieveAttributes()
        {
            for (int n = 1; n <= _list.number; n++)
                _list.setButton(n, getValues(n));
        }

        public void establishActions()
        {
            for (int n = 1; n <= _list.number; n++)
            {
                int b = n;
                if (getValues(b) != null)
                    Owner.DefineAction(key(b), () => _list.press(b));
            }
        }

        /// <summary>
        /// Any change of the device brings the UI up to date.
        /// </summary>
        public void establishEvents()
        {
            device.onChanged = d => updateUI();
        }

        public void handleInitialization()
        {
            updateUIInitialize();
        }

        /// <summary>
        /// Button b's values in Parameters order, a missing one empty; null when the button is not
        /// configured or its value is not a JSON object.
        /// </summary>
        public string[] getValues(int b)
        {
            string text = (Owner.configuration.getString(key(b)) ?? string.Empty).Trim();
            if (text == string.Empty)
                return null;
            try
            {
                var values = JObject.Parse(text);
                return Parameters.Select(p => values[p]?.ToString() ?? string.Empty).ToArray();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"[CPLLCSDKDeviceButtonList.getValues] {key(b)}", ex);
                return null;
            }
        }

        public void updateUIInitialize()
        {
            RetrieveAttributes();
            updateUI();
        }

        public void updateUI()
        {
            _list.show(Parent.Name, licensed, device.isAvailable);
        }

        public void licenseStateChanged(bool state)
        {
            licensed = state;
        }

        public void Dispose()
        {
            _list.onPressed = null;
            device.onChanged = null;
        }
    }
}
