/*
 * Presents a list of configurable buttons, each of which launches an app on an Android TV device,
 * and manages the connection and pairing that this needs. Applying the configuration runs three
 * checks in order. First it checks in the background that the host is reachable and marks the
 * device online or offline. Next it pairs with the device by checking the entered PIN. Last it
 * rebuilds the button list's attributes, actions and events. The certificate and the accepted PIN
 * are kept in saved attributes so they survive restarts. Device callbacks feed availability back
 * into the UI, and pressing a button turns its configured values into an app link that is sent on
 * the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Events;
using Crestron.DeviceDrivers.SDK.Extensions;
using Crestron.DeviceDrivers.SDK.Interfaces;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.CustomClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.AndroidTV.AppLauncher {
    /// <summary>
    /// Connects the shared button-list base to a SOLNOTECAndroidTV instance. The button list owns
    /// the UI and configuration attributes, and androidTv owns pairing and commands.
    /// </summary>
    public class Extension : CPLLCSDKExtension {
        private CPLLCSDKDeviceButtonList buttonList;
        private SOLNOTECAndroidTV androidTv;
        /// <summary>
        /// Holds the "ip:port" pair that was last queued for validation, so re-applying an
        /// unchanged address does not probe it again. It is cleared when the port probe fails.
        /// </summary>
        private string connectionKey = string.Empty;
        /// <summary>
        /// Marked volatile because beginPairing reads it on thread-pool workers after
        /// validateConnection writes it.
        /// </summary>
        private volatile string hostAddress = string.Empty;
        /// <summary>
        /// Set to 0 or 1 only through Interlocked, so at most one startPairing job is queued or
        /// running at a time.
        /// </summary>
        private int pairingActive;
        /// <summary>
        /// Checked by callbacks and queued work that may run after Dispose, so they stop instead of
        /// touching released objects.
        /// </summary>
        private volatile bool disposed;
        private readonly object syncRoot = new object();
        private readonly object attributesLock = new object();

        /// <summary>
        /// createDevice and createSettings are static because the base constructor needs their
        /// results before this instance exists. The androidTv callbacks are wired before
        /// debuggingChanged so its console hookup reaches a fully set-up device. Exceptions are
        /// logged, not rethrown, so a failure here can leave buttonList null.
        /// </summary>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources, createDevice(), createSettings(), nameof(AppLauncher)) {
            try {
                onConsole?.Invoke($@"{nameof(Extension)} {nameof(isTesting)} => {isTesting}");

                androidTv = new SOLNOTECAndroidTV();
                androidTv.onException = onException;
                androidTv.onError = onDeviceError;
                androidTv.onInvalidAddress = invalidAddress;
                androidTv.onNotPaired = notPaired;
                androidTv.onAdd = deviceAdded;
                androidTv.onUpdate = deviceUpdated;

                debuggingChanged(isTesting);

                buttonList = new CPLLCSDKDeviceButtonList(
                    this,
                    Device,
                    nameof(AppLauncher),
                    10);
                buttonList.onConsole = toConsole;
                buttonList.onException = onException;
                // The order of these keys sets the index order of the values from getValues.
                // launchApp reads index 0 as the label and index 2 as the app identifier.
                buttonList.Parameters = new[] { @"onButtonLabel", @"onButtonTooltip", @"onButtonLogo" };
                buttonList.Example =  @"{ ""onButtonLabel"": ""Netflix"", ""onButtonTooltip"": ""Netflix"", ""onButtonLogo"": ""com.netflix.ninja"" }";
                buttonList.addAttributes = addExtensionAttributes;
                buttonList.onButtonPressed = launchApp;
                buttonList.establishAttributes(
                    ApplyConfigurationItems);
                buttonList.establishProperties();
                buttonList.Link();
            } catch (Exception ex) {
                onException(
                    nameof(Extension),
                    ex);
            }
        }

        /// <summary>
        /// disposed is set before anything is released, so late callbacks such as
        /// updateAvailability, notPaired or beginPairing return early.
        /// </summary>
        public override void Dispose() {
            onConsole?.Invoke(@"Disposing");

            disposed = true;
            androidTv?.Dispose();
            buttonList?.Dispose();
            base.Dispose();
        }

        public override void debuggingChanged(
                bool on) {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(debuggingChanged)} {on}");

            // Passing null detaches device logging when debugging is off.
            androidTv?.setConsole(
                on ? toConsole : (Action<string>) null);
        }

        private static SOLNOTECListButtonsDevice createDevice() {
            return new SOLNOTECListButtonsDevice {
                Name        = nameof(AppLauncher),
                URL         = @"https://store.crestron.com/",
            };
        }

        private static CPLLCSDKDeviceSettings createSettings() {
            return new CPLLCSDKDeviceSettings {
                isExtension         = true,
                licenseKey          = @"AXLISQ8L",
                isDevice            = false,
                useSaveState        = false,
                isTcp               = true,
                defHost             = string.Empty,
                defPort             = SOLNOTECAndroidTV.cPort,
                hasLogin            = false,
                coverType           = @"Cover_Tv",
                uiTitle             = @"AndroidTV",
                iconClose           = @"Icon_Close",
                promptScreen        = true,
                promptClick         = false,
                promptFields        = false,
                promptPin           = true,
                promptAuto          = false,
                promptFeedback      = false,
                promptTileOnly      = false,
                promptPolling       = false,
                promptIcons         = true,
                defClick            = false,
                defFeedback         = false,
                defHome             = false,
                defRoom             = true,
                defTileOnly         = false
            };
        }

        /// <summary>
        /// Enabling or disabling both androidTv and the button list, then refreshing the UI, keeps
        /// the shown state in line with the license.
        /// </summary>
        public override void licenseStateChanged(
                bool state) {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(licenseStateChanged)} {state}");

            androidTv.enabled  = state;
            buttonList.licenseStateChanged(state);
            onUpdate();
        }

        /// <summary>
        /// Adds the user-facing Pin field and three saved entries that persist the certificate pair
        /// and the last accepted PIN. errorsOn links the Pin field to the error key shown.
        /// </summary>
        private void addExtensionAttributes() {
            onConsole?.Invoke($@"{nameof(Extension)} {nameof(addExtensionAttributes)}");

            configuration.addString(
                @"Pin",
                @"Pin",
                @"Pin Required For Certificate Pairing",
                string.Empty,
                false,
                false);
            configuration.addSaved(
                @"cdSignature",
                string.Empty);
            configuration.addSaved(
                @"cdEncodedPrivateKey",
                string.Empty);
            configuration.addSaved(
                @"cdPairingToken",
                string.Empty);
            configuration.errorsOn(
                @"AFFAK",
                new[] { @"Pin" });
        }

        /// <summary>
        /// Each later stage runs only while eDict is still empty, so an error from base validation
        /// or an earlier stage skips the rest. For example, a failed address check stops pairing
        /// and the button rebuild. The return value always comes from
        /// handleApplyConfigurationItemsReturn, even after an exception.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
                DataDrivenConfigurationController.ApplyConfigurationAction      action,
                string                                                          stepId,
                IDictionary<string, DriverEntityValue?>                         values) {
            try {
                onConsole?.Invoke(
                    $@"{nameof(Extension)} {nameof(ApplyConfigurationItems)} {nameof(Device)} {action} {stepId}");

                // This step is left alone here, and null reports no errors for it.
                if (stepId == @"AdditionalDeviceSetup") {
                    return null;
                }

                base.ApplyConfigurationItems(
                    action,
                    stepId,
                    values);

                if (eDict.Count == 0) {
                    validateConnection();
                }

                if (eDict.Count == 0) {
                    checkPin();
                }
                
                if (eDict.Count == 0) {
                    // Serialises the rebuild of attributes, actions and events so two apply calls
                    // cannot interleave it.
                    lock (attributesLock) {
                        buttonList.RetrieveAttributes();
                        buttonList.establishActions();
                        buttonList.establishEvents();
                        buttonList.handleInitialization();
                    }

                    // Raised only after the definitions are rebuilt, so the host reloads the
                    // finished set.
                    RaiseDefinitionChangedEvent();
                    onEnd();

                    onConsole?.Invoke(
                        nameof(ApplyConfigurationItems));
                }
            } catch (Exception ex) {
                onException(
                    $@"{nameof(Extension)} {nameof(ApplyConfigurationItems)} {nameof(Device)} {action} {stepId}",
                    ex);
            }

            return handleApplyConfigurationItemsReturn();
        }

        private void validateConnection() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(validateConnection)}");

            string ip   = (configuration.getString(@"deviceIP") ?? string.Empty).Trim();
            int port    = (int)configuration.getLong(@"devicePORT");
            string key  = $@"{ip}:{port}";

            if (ip == string.Empty || key == connectionKey) {
                return;
            }

            connectionKey = key;
            hostAddress = ip;
            ThreadPool.QueueUserWorkItem(
                x => {
                    // Once the host resolves, its address is put into the device URL and then used
                    // to probe the port. If the port is open the device is marked ONLINE and, once
                    // a certificate is loaded, the link to the device is opened. If it is
                    // closed the device is marked OFFLINE and the key is cleared so the next apply
                    // tries again.
                    SOLNOTECUtilities.validateHostAsync(
                        ip,
                        null,
                        (address, _) => Device.mutate(d => {
                            d.URL = $@"https://store.crestron.com/?a={address}";
                            address.portOpenAsync(
                                port,
                                () => {
                                    device(
                                        d => d.availabilityState = AvailabilityState.ONLINE);
                                    if (ensureCertificate()) {
                                        androidTv.Link(ip, port);
                                    }
                                },
                                () => {
                                    device(
                                        d => d.availabilityState = AvailabilityState.OFFLINE);
                                    resetConnection(key);
                                });
                        }));
                });
        }

        private void resetConnection(string key) {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(resetConnection)} {key}");

            // Clears the key only if it still equals the one that failed. If a newer address was
            // queued in the meantime, that key is kept.
            Interlocked.CompareExchange(ref connectionKey, string.Empty, key);
        }

        /// <summary>
        /// Tries four sources in order and returns true once a certificate is loaded. First it uses
        /// one already loaded. If the saved state is not restored yet, it gives up. Next it tries
        /// the saved signature and key pair. Last it generates, loads and saves a new pair. Saving
        /// a new pair also clears the stored PIN, so checkPin will not skip a PIN accepted under
        /// the old certificate. It is synchronized because validateConnection and beginPairing
        /// both call it on thread-pool workers, and two new pairs must not be made at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool ensureCertificate() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(ensureCertificate)} {nameof(Device)} {androidTv.hasCertificate} {configuration.isRestored}");

            if (androidTv.hasCertificate) {
                return true;
            }

            if (!configuration.isRestored) {
                return false;
            }

            string signature    = configuration.getSaved<string>(
                @"cdSignature",
                string.Empty) ?? string.Empty;
            string privKey      = configuration.getSaved<string>(
                @"cdEncodedPrivateKey",
                string.Empty) ?? string.Empty;

            if (signature != string.Empty
                && privKey != string.Empty
                && androidTv.setCertificate(signature, privKey)) {
                return true;
            }

            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(ensureCertificate)} {nameof(SOLNOTECAndroidTV.makeCertificate)}");

            if (!SOLNOTECAndroidTV.makeCertificate(
                    out signature,
                    out privKey,
                    onConsole,
                    onException)) {
                return false;
            }

            if (!androidTv.setCertificate(
                    signature,
                    privKey)) {
                return false;
            }

            configuration.storeSaved(
                @"cdSignature",
                signature,
                ConfigurationController);
            configuration.storeSaved(
                @"cdEncodedPrivateKey",
                privKey,
                ConfigurationController);
            configuration.storeSaved(
                @"cdPairingToken",
                string.Empty,
                ConfigurationController);

            return true;
        }

        /// <summary>
        /// Called from the onAdd and onUpdate device callbacks. It copies the player's availability
        /// to Device and refreshes the UI, unless the extension is disposed.
        /// </summary>
        private void updateAvailability() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(updateAvailability)} {androidTv.player.isAvailable}");

            if (disposed) {
                return;
            }

            Device.isAvailable = androidTv.player.isAvailable;
            onUpdate();
        }

        /// <summary>
        /// button is the index passed to getValues. The third value wins when it is non-empty,
        /// and otherwise the label is used. For example, {"Netflix","Netflix","com.netflix.ninja"}
        /// gives "com.netflix.ninja", and {"Netflix","",""} gives "Netflix". If appLink returns an
        /// empty string or the player is unavailable, the launch is only logged. The command is
        /// queued so the press handler returns at once.
        /// </summary>
        private void launchApp(
                int button) {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(launchApp)} {button}");

            try {
                string[] values = buttonList.getValues(button);

                if (values == null || values.Length == 0) {
                    return;
                }
                
                string app = values.Length > 2 && values[2] != string.Empty ? values[2] : values[0];

                string url = AndroidTVPlayer.appLink(
                    app);

                if (url == string.Empty) {
                    onErrorLog(
                        $@"{values[0]} Launch: {app}. Unable To Match An Application");

                    return;
                }

                if (!androidTv.player.isAvailable) {
                    onErrorLog(
                        $@"{values[0]} Launch Failed. Device Not Available.");

                    return;
                }

                ThreadPool.QueueUserWorkItem(
                    x => androidTv.launch(url));
            } catch (Exception ex) {
                onException(
                    $@"{nameof(Extension)} {nameof(launchApp)}",
                    ex);
            }
        }
        
        /// <summary>
        /// The PIN is trimmed and upper-cased before it is compared with the saved token. An empty
        /// PIN, or one that was already accepted, does nothing.
        /// </summary>
        private void checkPin() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(checkPin)}");

            string pin = (configuration.getString(@"Pin") ?? string.Empty).Trim().ToUpperInvariant();

            if (pin == string.Empty || pin == (configuration.getSaved<string>(@"cdPairingToken", string.Empty) ?? string.Empty)) {
                return;
            }

            // With no pairing session open, a session is started and invalidToken is called. The
            // PIN is checked on a later apply, once a session exists.
            if (!androidTv.isPairing) {
                onConsole?.Invoke(
                    $@"{nameof(Extension)} {nameof(checkPin)} Not Pairing; Attempting To Pair");

                beginPairing();
                invalidToken();

                return;
            }

            // finishPairing returns a nullable bool. Only true saves the PIN. False or null calls
            // invalidToken and starts a new session if the old one has ended.
            bool? state = androidTv.finishPairing(
                pin);

            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(checkPin)} Success => {state}");

            if (state == true) {
                configuration.storeSaved(
                    @"cdPairingToken",
                    pin,
                    ConfigurationController);

                return;
            }

            invalidToken();

            if (!androidTv.isPairing) {
                beginPairing();
            }
        }

        /// <summary>
        /// Runs when the device reports it is not paired. Clearing the saved token stops checkPin
        /// from skipping a PIN that was accepted before, and a new pairing session is then started.
        /// </summary>
        private void notPaired() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(notPaired)}");

            if (disposed) {
                return;
            }

            configuration.storeSaved(
                @"cdPairingToken",
                string.Empty,
                ConfigurationController);
            beginPairing();
        }

        /// <summary>
        /// Returns early after dispose, while no host has been validated yet, or while a session is
        /// already open. The CompareExchange lets only one caller queue the job. The finally block
        /// resets the flag even if startPairing throws, so a later attempt can run. disposed is
        /// checked again on the worker because Dispose may run before the job starts, and the
        /// certificate is loaded or made there first, since pairing needs one.
        /// </summary>
        private void beginPairing() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(beginPairing)} {hostAddress}");

            if (disposed || hostAddress == string.Empty || androidTv.isPairing) {
                return;
            }

            if (Interlocked.CompareExchange(ref pairingActive, 1, 0) != 0) {
                return;
            }

            ThreadPool.QueueUserWorkItem(
                x => {
                    try {
                        if (!disposed && ensureCertificate()) {
                            androidTv.startPairing(
                                hostAddress,
                                nameof(AppLauncher),
                                SOLNOTECAndroidTV.cPairPort);
                        }
                    } catch (Exception ex) {
                        onException(
                            $@"{nameof(Extension)} {nameof(beginPairing)}", 
                            ex);
                    } finally {
                        Interlocked.Exchange(ref pairingActive, 0);
                    }
                });
        }

        /// <summary>
        /// Passes UI initialisation to the button list, which owns the UI state.
        /// </summary>
        public override void onInitialize() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(onInitialize)}");

            buttonList.updateUIInitialize();
        }

        public override void onUpdate() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(onUpdate)}");

            buttonList.updateUI();
        }
                
        /// <summary>
        /// Device errors are only logged here and do not change availability or pairing.
        /// </summary>
        private void onDeviceError(string message) {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(onDeviceError)} {message}");
        }

        private void invalidAddress() {
            onConsole?.Invoke(
                $@"{nameof(Extension)} {nameof(invalidAddress)}");
        }

        /// <summary>
        /// A device being added or updated both go through updateAvailability, so either event
        /// refreshes the availability flag and the UI.
        /// </summary>
        private void deviceAdded(SOLNOTECBaseDevice player) {
            updateAvailability();
        }

        private void deviceUpdated(SOLNOTECBaseDevice player) {
            updateAvailability();
        }
    }
}
