/*
 * Runs the extension through Host with a Receiver whose pairing port is the driver's own, covering
 * the flow the user sees. The first apply makes a certificate and starts pairing, and a PIN apply
 * completes it. A restart reuses the saved values, launch buttons are tried while unlicensed, and
 * the link follows the receiver down and up. Saved values go to a per-instance state file and are
 * read back through the configuration's TryGetSavedValue.
 */
using System;
using System.IO;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The extension, driven by the host stand-in, with the receiver stand-in pairing on 6467.</summary>
    public class EndToEndTests
    {
        /// <summary>
        /// A new file for each test instance keeps saved values from leaking between tests; the two
        /// hosts in the restart test share it, which is what that test relies on.
        /// </summary>
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), $"state-{Guid.NewGuid():N}.json");

        /// <summary>
        /// Null when the key was never saved, so an empty saved string can be told apart from an
        /// absent one.
        /// </summary>
        private static string saved(Host host, string key) => host.Configuration.TryGetSavedValue(key, out string value) ? value : null;

        /// <summary>The first apply, the printed code entered as the PIN, and the link coming up.</summary>
        private static void pairByPin(Host host, Receiver receiver)
        {
            Assert.Null(host.Apply(("deviceIP", "127.0.0.1"), ("devicePORT", receiver.RemotePort.ToString())));
            // The code appears only on the receiver; the first apply started pairing.
            string code = receiver.WaitFor("pairing code (\\w{6})", 20).Groups[1].Value;
            // Flips the first character between 0 and 1 so the PIN is always wrong: 7C2E91 becomes
            // 0C2E91 and 0C2E91 becomes 1C2E91; the error comes back under the Pin key.
            string wrong = (code[0] == '0' ? "1" : "0") + code.Substring(1);
            Assert.Equal("AFFAK", host.Apply(("Pin", wrong)).Errors["Pin"]);
            Assert.Null(host.Apply(("Pin", code)));
            // An accepted PIN is saved as the pairing token.
            Assert.Equal(code, saved(host, "cdPairingToken"));
            Assert.True(Wait.Until(() => host.Extension.Device.isAvailable, 15));
        }

        [Fact]
        public void FirstApplyMakesACertificateAndPairsWithThePrintedPin()
        {
            using var receiver = new Receiver(pairPort: SOLNOTECAndroidTV.cPairPort);
            using var host = new Host(stateFile);
            Assert.Null(host.Apply(("deviceIP", "127.0.0.1"), ("devicePORT", receiver.RemotePort.ToString())));
            // The key is saved after the apply returns, so the test waits for it; the token stays
            // empty until a PIN is accepted.
            Assert.True(Wait.Until(() => saved(host, "cdEncodedPrivateKey") != null));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", saved(host, "cdSignature"));
            Assert.Equal(string.Empty, saved(host, "cdPairingToken"));
            Assert.NotNull(receiver.WaitFor("pairing code", 20));
            // The driver has tried the remote port with its unpaired certificate at least three
            // times before any PIN.
            Assert.True(receiver.Count("refused unpaired client") >= 3);

            pairByPin(host, receiver);
            Assert.Equal(true, host.Extension.UiValues["AppLauncher.available"]);
        }

        [Fact]
        public void PinAppliedWithTheAddressPairsWithAFreshCertificateWhileTheRemotePortIsClosed()
        {
            using var receiver = new Receiver(pairPort: SOLNOTECAndroidTV.cPairPort);
            using var host = new Host(stateFile);
            // Nothing listens on the free port here, yet a PIN sent together with the address
            // still makes a certificate and starts pairing; 123456 is reported wrong.
            Assert.Equal("AFFAK", host.Apply(("deviceIP", "127.0.0.1"), ("devicePORT", Wait.FreePort().ToString()), ("Pin", "123456")).Errors["Pin"]);
            Assert.NotNull(receiver.WaitFor("pairing code", 20));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", saved(host, "cdSignature"));
        }

        [Fact]
        public void RestartLinksWithTheSavedCertificate()
        {
            using var receiver = new Receiver(pairPort: SOLNOTECAndroidTV.cPairPort);
            string signature;
            using (var first = new Host(stateFile))
            {
                pairByPin(first, receiver);
                signature = saved(first, "cdSignature");
            }
            using var host = new Host(stateFile);
            // Only the address is applied; the certificate and token come from the state file, so
            // the link comes up with the same certificate and without a second pairing code.
            Assert.Null(host.Apply(("deviceIP", "127.0.0.1"), ("devicePORT", receiver.RemotePort.ToString())));
            Assert.True(Wait.Until(() => host.Extension.Device.isAvailable, 15));
            Assert.Equal(signature, saved(host, "cdSignature"));
            Assert.Equal(1, receiver.Count("pairing code"));
        }

        [Fact]
        public void LaunchFromAButtonIsDroppedWhileUnlicensed()
        {
            // This flag turns on the logging that the asserts read; the finally block deletes it
            // so other tests run without it.
            string flag = Path.Combine(Path.GetTempPath(), "SOLNOTEC", "AppLauncher");
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            using var receiver = new Receiver(pairPort: SOLNOTECAndroidTV.cPairPort);
            using var host = new Host(stateFile);
            try
            {
                File.WriteAllText(flag, "true");
                pairByPin(host, receiver);
                // Button 1 names a package through its logo field; button 2 has only a label,
                // which matches no app.
                Assert.Null(host.Apply(("AppLauncher1", "{\"onButtonLabel\":\"Netflix\",\"onButtonTooltip\":\"Netflix\",\"onButtonLogo\":\"com.netflix.ninja\"}"),
                    ("AppLauncher2", "{\"onButtonLabel\":\"Nothing\"}")));
                int mark = Output.Mark();
                // The press returns true because the action exists, but the driver logs the link
                // it would launch and then refuses to send while it is not enabled.
                Assert.True(host.Extension.InvokeAction("AppLauncher1"));
                Assert.True(Wait.Until(() => Output.Since(mark).Contains("Cannot send messages since this driver is not enabled")));
                Assert.Contains("[SOLNOTECAndroidTV.launch] market://launch?id=com.netflix.ninja", Output.Since(mark));
                Assert.True(host.Extension.InvokeAction("AppLauncher2"));
                Assert.Contains("Nothing Launch: Nothing. Unable To Match An Application", Output.Since(mark));
                // The pause gives a launch time to reach the receiver, so zero launch lines mean
                // none was sent.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(0, receiver.Count("launch"));
            }
            finally
            {
                File.Delete(flag);
            }
        }

        [Fact]
        public void LinkFollowsTheReceiverStoppingAndStarting()
        {
            // Not in a using block, because it is disposed mid-test; the new receiver takes the
            // same ports and paired file, so the driver can link back without pairing.
            var receiver = new Receiver(pairPort: SOLNOTECAndroidTV.cPairPort);
            using var host = new Host(stateFile);
            pairByPin(host, receiver);
            receiver.Dispose();
            Assert.True(Wait.Until(() => !host.Extension.Device.isAvailable));
            using var again = new Receiver(receiver.RemotePort, SOLNOTECAndroidTV.cPairPort, pairedFile: receiver.PairedFile);
            Assert.True(Wait.Until(() => host.Extension.Device.isAvailable, 15));
            // The UI value follows the link back to true.
            Assert.Equal(true, host.Extension.UiValues["AppLauncher.available"]);
        }
    }
}
