/*
 * Base of an extension that the host loads. It holds the extension's device and configuration,
 * offers the device's address when the settings say it is reached over TCP, applies the user's
 * values with the configuration's checks and collects what is wrong in eDict, and turns an error
 * key into errors on the items it is shown on. Its debug switch turns the extension's console on
 * and off and hands each change to debuggingChanged; the host's licensing is asked about the
 * settings' licence key and its answer is passed to licenseStateChanged.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.Extensions;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.CustomClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Host {
    public abstract class CPLLCSDKExtension : ExtensionDriverBase, ICPLLCOwner {
        /// <summary>
        /// The extension's console; set only while debugging is on.
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// Configuration item key to what is wrong with its value, filled by an apply.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
        private readonly SOLNOTECDebugSwitch debugging;
        private readonly string name;

        /// <summary>
        /// The licence question is only asked here; the host answers it once the extension is
        /// built, so licenseStateChanged finds the derived class ready.
        /// </summary>
        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources,
                SOLNOTECListButtonsDevice device, CPLLCSDKDeviceSettings settings, string name) :
            base(args, resources) {
            this.name = name;
            Device = device;
            Device.coverType = settings.coverType;
            configuration = new CPLLCSDKConfiguration(ConfigurationController);
            if (settings.isTcp) {
                configuration.addString(@"deviceIP", @"IP Address", @"Address Of The Device", settings.defHost, false, false);
                configuration.addLong(@"devicePORT", @"Port", @"TCP Port Of The Device", settings.defPort, 1, 65535);
            }

            debugging = new SOLNOTECDebugSwitch(GetType().Assembly, name, false);
            debugging.onException = onException;
            debugging.onChanged = debugChanged;
            debugging.Start();
            onConsole = isTesting ? toConsole : (Action<string>) null;

            resources.Licensing.RequestLicenseState(settings.licenseKey, licenseStateChanged);
        }

        public SOLNOTECListButtonsDevice Device { get; }

        public CPLLCSDKConfiguration configuration { get; }

        public bool isTesting => debugging.isOn;

        private void debugChanged(bool on) {
            onConsole = on ? toConsole : (Action<string>) null;
            debuggingChanged(on);
        }

        /// <summary>
        /// Logs through the debug switch while debugging is on; dropped otherwise.
        /// </summary>
        public void toConsole(string message) {
            if (debugging.isOn) {
                debugging.Log($@"{name} {message}");
            }
        }

        public void onException(string message, Exception ex) {
            onErrorLog($@"{message} {ex?.GetType().Name}: {ex?.Message}");
        }

        public void onErrorLog(string message) {
            CrestronConsole.PrintLine($@"{name} Error | {message}");
        }

        public void device(Action<SOLNOTECListButtonsDevice> change) {
            Device.mutate(change);
        }

        public virtual void debuggingChanged(bool on) {
        }

        public virtual void licenseStateChanged(bool state) {
        }

        public virtual void onInitialize() {
        }

        public virtual void onUpdate() {
        }

        /// <summary>
        /// The end of a successful apply: the UI is brought up to date.
        /// </summary>
        public void onEnd() {
            onConsole?.Invoke($@"{name} {nameof(onEnd)}");
            onUpdate();
        }

        /// <summary>
        /// The entered token was refused: its error key goes on each item it is shown on.
        /// </summary>
        public void invalidToken() {
            foreach (string field in configuration.fieldsOf(@"AFFAK")) {
                eDict[field] = @"AFFAK";
            }
        }

        /// <summary>
        /// Keeps each value that passes its item's check; a value that fails puts its error in
        /// eDict under the item's key.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
                DataDrivenConfigurationController.ApplyConfigurationAction      action,
                string                                                          stepId,
                IDictionary<string, DriverEntityValue?>                         values) {
            eDict.Clear();
            foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>()) {
                string error = configuration.set(value.Key, value.Value?.Value);
                if (error != null) {
                    eDict[value.Key] = error;
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The errors eDict holds, or null when there are none.
        /// </summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            if (eDict.Count == 0) {
                return null;
            }
            var errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> error in eDict) {
                errors.Errors[error.Key] = error.Value;
            }
            return errors;
        }

        public override void Dispose() {
            debugging.Dispose();
            base.Dispose();
        }
    }
}
