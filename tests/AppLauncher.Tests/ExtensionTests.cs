/*
 * Drives the driver's Extension through a Host that starts it in a fixed order: a configuration
 * controller on a temp file, the Extension, restore, the licensing answer, then onInitialize. Each
 * test applies DeviceSetup values through the controller and checks the outcome on UiValues, on
 * the Device, in console text captured by Output, or on the private androidTv field read by
 * reflection. Address checks use real loopback TcpListeners, and the results arrive later, so the
 * tests poll with Wait.Until instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.Host;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.AndroidTV.AppLauncher;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The extension as the host stand-in drives it.</summary>
    public sealed class Host : IDisposable
    {
        public readonly DataDrivenConfigurationController Configuration;
        public readonly Extension Extension;

        public Host(string stateFile = null)
        {
            // A new GUID-named file for each Host keeps tests from reading each other's saved
            // values unless a path is passed in.
            Configuration = new DataDrivenConfigurationController(stateFile ?? Path.Combine(Path.GetTempPath(), $"state-{Guid.NewGuid():N}.json"));
            var licensing = new HostLicensing();
            Extension = new Extension(new DriverControllerCreationArgs(Configuration), new DriverImplementationResources(licensing));
            // Restore runs only after the Extension exists, and before licensing is answered and
            // onInitialize runs, so initialization starts from the restored configuration.
            Configuration.Restore();
            licensing.AnswerPending();
            Extension.onInitialize();
        }

        /// <summary>
        /// Each pair becomes a DriverEntityValue under the DeviceSetup step, and a null result
        /// means nothing was rejected; with no pairs it applies an empty set, which the address
        /// test uses to run the check again, and a repeated key makes ToDictionary throw.
        /// </summary>
        public ConfigurationItemErrors Apply(params (string key, string value)[] values) =>
            Configuration.Apply("DeviceSetup", values.ToDictionary(v => v.key, v => (DriverEntityValue?)new DriverEntityValue(v.value)));

        /// <summary>
        /// The private field is read again on every access, so the value is whatever the extension
        /// holds now; if the field is renamed, the lookup returns null and this throws.
        /// </summary>
        public SOLNOTECAndroidTV AndroidTv => (SOLNOTECAndroidTV)typeof(Extension).GetField("androidTv", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Extension);

        public void Dispose() => Extension.Dispose();
    }

    public class ExtensionTests
    {
        /// <summary>
        /// Button JSON with a label, a tooltip and a logo given as an app package name; the UI test
        /// reads these back as label, tooltip and icon.
        /// </summary>
        private const string netflix = "{\"onButtonLabel\":\"Netflix\",\"onButtonTooltip\":\"Watch\",\"onButtonLogo\":\"com.netflix.ninja\"}";

        [Fact]
        public void StartOffersTheItemsAndIsNotLicensed()
        {
            using var host = new Host();
            var items = host.Configuration.Items.ToDictionary(i => i.Key);
            Assert.Equal(6466L, items["devicePORT"].Default);
            Assert.Contains("deviceIP", items.Keys);
            Assert.Contains("Pin", items.Keys);
            Assert.Equal(10, items.Keys.Count(k => k.StartsWith("AppLauncher")));
            Assert.Contains("\"onButtonLogo\": \"com.netflix.ninja\"", items["AppLauncher10"].Description);
            Assert.False(host.AndroidTv.enabled);
            Assert.Equal(false, host.Extension.UiValues["AppLauncher.enabled"]);
        }

        [Fact]
        public void AddressCheckMarksTheDeviceOnlineOrOffline()
        {
            using var host = new Host();
            // Port 0 lets the OS choose a free loopback port, and a socket listening on it is what
            // turns the device ONLINE.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Null(host.Apply(("deviceIP", "127.0.0.1"), ("devicePORT", port.ToString())));
            Assert.True(Wait.Until(() => host.Extension.Device.availabilityState == AvailabilityState.ONLINE));
            Assert.EndsWith("?a=127.0.0.1", host.Extension.Device.URL);

            listener.Stop();
            // Nothing listens on port+1 yet, so the device goes OFFLINE; once a listener opens
            // there, an empty Apply checks the stored port again and the device comes back ONLINE.
            host.Apply(("devicePORT", (port + 1).ToString()));
            Assert.True(Wait.Until(() => host.Extension.Device.availabilityState == AvailabilityState.OFFLINE));
            listener = new TcpListener(IPAddress.Loopback, port + 1);
            listener.Start();
            host.Apply();
            Assert.True(Wait.Until(() => host.Extension.Device.availabilityState == AvailabilityState.ONLINE));
            listener.Stop();
        }

        [Fact]
        public void EmptyAddressAdditionalStepAndRejectedValuesStopTheApply()
        {
            using var host = new Host();
            Assert.Null(host.Apply(("deviceIP", " ")));
            // The half-second pause gives a background check time to run before the test asserts
            // that the URL kept its default.
            System.Threading.Thread.Sleep(500);
            Assert.Equal("https://store.crestron.com/", host.Extension.Device.URL);

            // A button applied through the AdditionalDeviceSetup step is accepted without error,
            // yet InvokeAction still returns false for it.
            Assert.Null(host.Configuration.Apply("AdditionalDeviceSetup", new Dictionary<string, DriverEntityValue?> { ["AppLauncher1"] = new DriverEntityValue(netflix) }));
            Assert.False(host.Extension.InvokeAction("AppLauncher1"));

            // 70000 is above the TCP maximum of 65535, so devicePORT is the only key in Errors,
            // and the button applied in the same call stays unusable.
            var errors = host.Apply(("devicePORT", "70000"), ("AppLauncher1", netflix));
            Assert.Equal(new[] { "devicePORT" }, errors.Errors.Keys);
            Assert.False(host.Extension.InvokeAction("AppLauncher1"));
        }

        [Fact]
        public void ButtonsShowTheirValuesAndLogFailedLaunches()
        {
            using var host = new Host();
            Assert.Null(host.Apply(("AppLauncher1", netflix), ("AppLauncher2", "{\"onButtonLabel\":\"Nothing Here\"}")));
            var ui = host.Extension.UiValues;
            Assert.Equal(new object[] { "Netflix", "Watch", "com.netflix.ninja" }, new[] { ui["AppLauncher.101.label"], ui["AppLauncher.101.tooltip"], ui["AppLauncher.101.icon"] });

            // Taking the mark first means Since returns only what these two launches print: one
            // label matches no application, and the other has no device address set.
            int mark = Output.Mark();
            Assert.True(host.Extension.InvokeAction("AppLauncher2"));
            Assert.True(host.Extension.InvokeAction("AppLauncher1"));
            Assert.Contains("Nothing Here Launch: Nothing Here. Unable To Match An Application", Output.Since(mark));
            Assert.Contains("Netflix Launch Failed. Device Not Available.", Output.Since(mark));
        }

        [Fact]
        public void PinWithoutPairingSessionIsRefused()
        {
            using var host = new Host();
            var errors = host.Apply(("Pin", "a1b2c3"));
            // The test expects this exact error text for a Pin applied with no pairing session
            // open.
            Assert.Equal("AFFAK", errors.Errors["Pin"]);
        }

        [Fact]
        public void DebugFlagGivesTheDriverItsConsole()
        {
            // The flag's path is fixed under the temp directory, and the driver notices changes to
            // it by itself, hence the polling; the finally block deletes the file so a later run
            // starts without it.
            string flag = Path.Combine(Path.GetTempPath(), "SOLNOTEC", "AppLauncher");
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            using var host = new Host();
            try
            {
                File.WriteAllText(flag, "true");
                Assert.True(Wait.Until(() => host.Extension.isTesting && host.AndroidTv.onConsole != null, 5));
                Assert.NotNull(host.Extension.onConsole);
                File.WriteAllText(flag, "false");
                Assert.True(Wait.Until(() => !host.Extension.isTesting && host.AndroidTv.onConsole == null, 5));
                Assert.Null(host.Extension.onConsole);
            }
            finally
            {
                File.Delete(flag);
            }
        }

        [Fact]
        public void InterlockListTakesTheMode()
        {
            using var host = new Host();
            var modes = new CPLLCSDKDeviceListInterlock(host.Extension, new SOLNOTECListButtonsDevice { Name = "Modes", coverType = "Cover_Tv" }, "Mode", 3);
            // setMode sets Current and publishes the mode under the list's key with ".mode" added.
            modes.setMode("Movie");
            Assert.Equal("Movie", modes.Current);
            Assert.Equal("Movie", host.Extension.UiValues["Mode.mode"]);
        }

        [Fact]
        public void DisposeReleasesDriverButtonsAndDebugSwitch()
        {
            // No using here, because the test keeps using the host after disposing it: Link then
            // fails, onChanged is cleared, and InvokeAction still returns true but logs no launch.
            var host = new Host();
            host.Apply(("AppLauncher1", netflix));
            host.Dispose();
            Assert.False(host.AndroidTv.Link("127.0.0.1", 6466));
            Assert.Null(host.Extension.Device.onChanged);
            int mark = Output.Mark();
            Assert.True(host.Extension.InvokeAction("AppLauncher1"));
            Assert.DoesNotContain("Launch", Output.Since(mark));
        }
    }
}
