/*
 * Exercises the Android TV driver against a Receiver listening on loopback: certificate checks,
 * pairing by the shown code, what the remote session reports, commands, relinking, the app name
 * and link rules, and the framing of incoming bytes. Most tests build a driver through driver(),
 * which records onError and onUpdate calls into per-test lists. They then pair and link through
 * linkPaired before asserting on the lines the receiver logs. The framing test uses no network and
 * feeds bytes straight to the private _rx method by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class AndroidTVTests
    {
        /// <summary>
        /// Made once for the whole class, so every test and every driver shares one certificate
        /// (index 0) and its key (index 1).
        /// </summary>
        private static readonly string[] pair = make();
        /// <summary>
        /// xUnit builds a new instance for each test, so these lists start empty in each one; they
        /// are appended under a lock because the driver's callbacks may run off the test thread.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        private readonly List<SOLNOTECBaseDevice> updates = new List<SOLNOTECBaseDevice>();

        private static string[] make()
        {
            Assert.True(SOLNOTECAndroidTV.makeCertificate(out string certificate, out string key));
            return new[] { certificate, key };
        }

        /// <summary>
        /// certificate: false leaves the driver without one, for the paths that must refuse to pair
        /// or link.
        /// </summary>
        private SOLNOTECAndroidTV driver(bool certificate = true)
        {
            var tv = new SOLNOTECAndroidTV { onError = e => { lock (errors) errors.Add(e); } };
            tv.onUpdate = d => { lock (updates) updates.Add(d); };
            if (certificate) Assert.True(tv.setCertificate(pair[0], pair[1]));
            return tv;
        }

        /// <summary>Pairs the driver's certificate with the receiver and opens the remote session.</summary>
        private static void linkPaired(SOLNOTECAndroidTV tv, Receiver receiver)
        {
            // Pairing and the remote session use the receiver's two separate ports; the code the
            // receiver logs is read back and entered as if the user had typed it.
            Assert.True(tv.startPairing("127.0.0.1", "Test", receiver.PairPort));
            string code = receiver.WaitFor("pairing code (\\w{6})").Groups[1].Value;
            Assert.True(tv.finishPairing(code));
            Assert.True(tv.Link("127.0.0.1", receiver.RemotePort));
            // Link returning true does not yet mean connected, so the test waits until the session
            // is paired and the player is available.
            Assert.True(Wait.Until(() => tv.paired && tv.player.isAvailable));
        }

        [Fact]
        public void CertificatePairIsAcceptedAndABrokenOneIsNot()
        {
            var tv = driver(false);
            Assert.True(tv.setCertificate(pair[0], pair[1]));
            Assert.True(tv.hasCertificate);
            Assert.True(SOLNOTECAndroidTV.makeCertificate(out string other, out string otherKey));
            // A certificate matched with the key from a different generated pair must be refused,
            // as must text that is not a certificate.
            Assert.False(driver(false).setCertificate(pair[0], otherKey));
            Assert.False(driver(false).setCertificate("not a certificate", pair[1]));
        }

        [Fact]
        public void PairingWithTheShownCode()
        {
            using var receiver = new Receiver();
            using var tv = driver();
            // Before startPairing there is no session, so finishPairing gives null rather than
            // false.
            Assert.Null(tv.finishPairing("A1B2C3"));
            Assert.True(tv.startPairing("127.0.0.1", "Test", receiver.PairPort));
            Assert.True(tv.isPairing);
            string code = receiver.WaitFor("pairing code (\\w{6})").Groups[1].Value;
            // Wrong codes give false, and the count below shows that neither reached the receiver
            // as a rejection or a pairing.
            Assert.False(tv.finishPairing("12345"));
            Assert.False(tv.finishPairing("GHIJKL"));
            Assert.Equal(0, receiver.Count("pairing rejected|paired"));
            // The code is accepted in lower case with spaces around it, so entry is trimmed and
            // case-insensitive; the receiver then records the client in its paired file.
            Assert.True(tv.finishPairing($"  {code.ToLowerInvariant()} "));
            Assert.NotNull(receiver.WaitFor("^paired"));
            Assert.Contains(File.ReadAllLines(receiver.PairedFile), l => l.Length > 0);
        }

        [Fact]
        public void WrongCodeDoesNotPairAndCancelEndsTheSession()
        {
            using var receiver = new Receiver();
            using var tv = driver();
            Assert.True(tv.startPairing("127.0.0.1", "Test", receiver.PairPort));
            string code = receiver.WaitFor("pairing code (\\w{6})").Groups[1].Value;
            // Keeps the first two characters and replaces the other four with 0000, or with 0001
            // when they already were 0000, so the code is always wrong: A1B2C3 becomes A10000, and
            // AB0000 becomes AB0001.
            string wrong = code.Substring(0, 2) + (code.Substring(2) == "0000" ? "0001" : "0000");
            // NotEqual(true) accepts either false or null as the answer to a wrong code.
            Assert.NotEqual(true, tv.finishPairing(wrong));
            Assert.Equal(0, receiver.Count("^paired"));

            Assert.True(tv.startPairing("127.0.0.1", "Test", receiver.PairPort));
            tv.cancelPairing();
            Assert.False(tv.isPairing);

            using var bare = driver(false);
            // Without a certificate pairing cannot start, and the reason goes to onError.
            Assert.False(bare.startPairing("127.0.0.1", "Test", receiver.PairPort));
            Assert.Contains(errors, e => e.Contains("No certificate"));
        }

        [Fact]
        public void RemoteSessionReportsTheReceiversState()
        {
            // A one-second ping lets the pong line show up within the wait below.
            using var receiver = new Receiver(pingSeconds: 1);
            using var tv = driver();
            var apps = new List<string>();
            tv.onApp = a => apps.Add(a);
            SOLNOTECBaseDevice added = null;
            tv.onAdd = d => added = d;
            linkPaired(tv, receiver);
            // onAdd hands over the driver's own player object, and onUpdate has reported it as
            // well.
            Assert.Same(tv.player, added);
            Assert.Contains(tv.player, updates);
            Assert.NotNull(receiver.WaitFor("handshake answered features 614"));
            Assert.Equal(("StandIn TV", "StandIn", "1.0"), (tv.model, tv.vendor, tv.version));
            Assert.Equal(("StandIn", "StandIn TV"), (tv.player.Manufacturer, tv.player.Model));
            // The volume state arrives after linking, so it is polled rather than read once.
            Assert.True(Wait.Until(() => tv.volumeMax == 100 && tv.volume == 25 && !tv.muted));
            Assert.Equal(SOLNOTECDevicePowerState.On, tv.player.power.state);
            Assert.Equal("com.google.android.tvlauncher", tv.currentApp);
            Assert.NotNull(receiver.WaitFor("pong 1"));

            // The spaces around the link are trimmed before it is sent.
            tv.launch("  market://launch?id=com.netflix.ninja ");
            Assert.NotNull(receiver.WaitFor("^launch market://launch\\?id=com.netflix.ninja$"));
            Assert.True(Wait.Until(() => tv.currentApp == "com.netflix.ninja"));
            Assert.Equal("Netflix", tv.player.playback.contentInfo.Title);
            // onApp fires on each change of the current app, in order: the launcher at connect,
            // then the launched app.
            Assert.Equal(new[] { "com.google.android.tvlauncher", "com.netflix.ninja" }, apps);
        }

        [Fact]
        public void LinkComesBackAfterADropAndAfterSilence()
        {
            // Fixed ports let the second receiver listen where the driver was already linked.
            int remote = Wait.FreePort(), pairing = Wait.FreePort();
            var receiver = new Receiver(remote, pairing, pingSeconds: 0);
            using var tv = driver();
            linkPaired(tv, receiver);
            receiver.Dispose();
            Assert.True(Wait.Until(() => !tv.player.isAvailable));
            // Reusing the first receiver's paired file keeps the driver's certificate known, so it
            // can link again without pairing.
            using var again = new Receiver(remote, pairing, pingSeconds: 0, pairedFile: receiver.PairedFile);
            Assert.True(Wait.Until(() => tv.player.isAvailable, 15));
            // With pingSeconds 0 the driver must still set the session up again within 25 seconds,
            // which is the silence case in the test's name.
            int configured = again.Count("configured");
            Assert.True(Wait.Until(() => again.Count("configured") > configured, 25));
        }

        [Fact]
        public void UnpairedCertificateFiresNotPairedOnce()
        {
            using var receiver = new Receiver();
            using var tv = driver();
            int notPaired = 0;
            tv.onNotPaired = () => notPaired++;
            Assert.True(tv.Link("127.0.0.1", receiver.RemotePort));
            // With an unpaired certificate, onNotPaired must fire; the receiver then refuses the
            // driver at least five times while the count stays 1 and paired stays false.
            Assert.True(Wait.Until(() => notPaired == 1, 15));
            Assert.True(Wait.Until(() => receiver.Count("refused unpaired client") >= 5, 15));
            Assert.Equal(1, notPaired);
            Assert.False(tv.paired);
        }

        [Fact]
        public void CommandsReachTheReceiverOnlyWhileEnabled()
        {
            using var receiver = new Receiver(pingSeconds: 1);
            using var tv = driver();
            linkPaired(tv, receiver);
            // High, Low and Pulse reach the receiver as key 19 with 1, 2 and 3, in that order.
            tv.key(AndroidTVPlayer.cUp, SOLNOTECCommandFunction.High);
            tv.key(AndroidTVPlayer.cUp, SOLNOTECCommandFunction.Low);
            tv.key(AndroidTVPlayer.cUp, SOLNOTECCommandFunction.Pulse);
            Assert.NotNull(receiver.WaitFor("key 19 3"));
            Assert.Equal(new[] { "key 19 1", "key 19 2", "key 19 3" }, receiver.Lines.Where(l => l.StartsWith("key")));

            // With the driver disabled, two further pongs show the link still runs, yet neither
            // the key nor the launch may reach the receiver.
            tv.enabled = false;
            int pongs = receiver.Count("pong");
            tv.key(AndroidTVPlayer.cDown, SOLNOTECCommandFunction.Pulse);
            tv.launch("market://launch?id=com.hulu.plus");
            Assert.True(Wait.Until(() => receiver.Count("pong") > pongs + 1));
            Assert.Equal(0, receiver.Count("key 20|launch"));
        }

        [Fact]
        public void PlayerHandlersSendTheirKeys()
        {
            using var receiver = new Receiver();
            using var tv = driver();
            linkPaired(tv, receiver);
            var p = tv.player;
            // Each handler with the key code the receiver should log. The power handlers take no
            // function, so they are wrapped. The list's order must match the receiver's, because
            // the whole sequence is compared.
            var presses = new (Action<SOLNOTECCommandFunction> press, int code)[] {
                (f => p.power.onOn(), 224), (f => p.power.onOff(), 223), (f => p.power.onToggle(), 26),
                (p.playback.onPlay, 126), (p.playback.onReverseScan, 89), (p.menu.onSelect, 23), (p.menu.onPageDown, 93),
                (p.mediaMenu.onGuide, 172), (p.mediaMenu.onColorButtonBlue, 186), (p.channel.onUp, 166), (p.channel.onLast, 229) };
            foreach (var (press, _) in presses) press(SOLNOTECCommandFunction.Pulse);
            Assert.NotNull(receiver.WaitFor("key 229 3"));
            Assert.Equal(presses.Select(k => $"key {k.code} 3"), receiver.Lines.Where(l => l.StartsWith("key")));
        }

        [Fact]
        public void AppNamesAndLinksFollowTheirRules()
        {
            // appName: a known package gives its name and any other package gives its last dotted
            // part capitalized. A trailing dot stays as it is, and the launcher or null gives
            // empty.
            Assert.Equal("Netflix", AndroidTVPlayer.appName(" com.netflix.ninja "));
            Assert.Equal("Player", AndroidTVPlayer.appName("com.example.player"));
            Assert.Equal("Player", AndroidTVPlayer.appName("player"));
            Assert.Equal("abc.", AndroidTVPlayer.appName("abc."));
            Assert.Equal(string.Empty, AndroidTVPlayer.appName("com.google.android.tvlauncher"));
            Assert.Equal(string.Empty, AndroidTVPlayer.appName(null));

            // appLink: names match ignoring case, spaces and punctuation, even with extra trailing
            // letters, and full links pass through. Known packages match ignoring case, while
            // other packages keep their case after trimming. The launcher, text with no letters,
            // unmatched words and text starting or ending with a dot give empty.
            Assert.Equal("market://launch?id=com.netflix.ninja", AndroidTVPlayer.appLink("Net flix"));
            Assert.Equal("market://launch?id=com.amazon.avod", AndroidTVPlayer.appLink("Prime Video!"));
            Assert.Equal("market://launch?id=com.netflix.ninja", AndroidTVPlayer.appLink("netflixin"));
            Assert.Equal("market://launch?id=x.y", AndroidTVPlayer.appLink("market://launch?id=x.y"));
            Assert.Equal("market://launch?id=com.hulu.plus", AndroidTVPlayer.appLink("COM.HULU.PLUS"));
            Assert.Equal("market://launch?id=Com.Example.App", AndroidTVPlayer.appLink(" Com.Example.App "));
            Assert.Equal(string.Empty, AndroidTVPlayer.appLink("com.google.android.tvlauncher"));
            Assert.Equal(string.Empty, AndroidTVPlayer.appLink("!!!"));
            Assert.Equal(string.Empty, AndroidTVPlayer.appLink("no app"));
            Assert.Equal(string.Empty, AndroidTVPlayer.appLink(".hidden"));
            Assert.Equal(string.Empty, AndroidTVPlayer.appLink("trailing."));
        }

        [Fact]
        public void UnlinkEmptyHostMissingCertificateAndDispose()
        {
            using var receiver = new Receiver();
            var tv = driver();
            linkPaired(tv, receiver);
            updates.Clear();
            // UnLink makes the player unavailable and reports this through exactly one update.
            tv.UnLink();
            Assert.False(tv.player.isAvailable);
            Assert.Single(updates);
            // A blank host fails, as does a driver with no certificate, which also logs the
            // reason.
            Assert.False(tv.Link(" ", receiver.RemotePort));
            Assert.False(driver(false).Link("127.0.0.1", receiver.RemotePort));
            Assert.Contains(errors, e => e.Contains("No certificate"));

            // The same driver can link again after UnLink; Dispose then closes the session at
            // once, which the receiver logs.
            Assert.True(tv.Link("127.0.0.1", receiver.RemotePort));
            Assert.True(Wait.Until(() => tv.isConnected));
            tv.Dispose();
            Assert.False(tv.isConnected);
            Assert.NotNull(receiver.WaitFor("remote closed"));
        }

        /// <summary>Bytes handed to the driver as if its link had read them.</summary>
        private static void rx(SOLNOTECAndroidTV tv, params byte[] data) =>
            typeof(SOLNOTECAndroidTV).GetMethod("_rx", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tv, new object[] { data });

        /// <summary>
        /// Builds one frame the way the driver reads them: a varint length, then a body holding the
        /// app name as text field 12 inside message 1 inside message 20.
        /// </summary>
        private static byte[] appFrame(string app)
        {
            byte[] body = new SOLNOTECProtoWriter().message(20, new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().text(12, app))).toArray();
            var frame = new MemoryStream();
            SOLNOTECProto.writeVarint(frame, (ulong)body.Length);
            frame.Write(body);
            return frame.ToArray();
        }

        [Fact]
        public void FramingKeepsPartsAndDropsWhatIsBroken()
        {
            var tv = driver();
            byte[] first = appFrame("com.first.app");
            // Five bytes are less than a frame, so nothing is applied until the rest arrives and
            // completes it.
            rx(tv, first.Take(5).ToArray());
            Assert.Equal(string.Empty, tv.currentApp);
            rx(tv, first.Skip(5).ToArray());
            Assert.Equal("com.first.app", tv.currentApp);

            byte[] second = appFrame("com.second.app");
            // The same length written as two varint bytes and split across reads. For a 21-byte
            // body, 0x95 then 0x00 give 21 + 0 × 128 = 21, so a non-minimal length that arrives
            // split mid-varint must still frame the body.
            rx(tv, (byte)(0x80 | (second.Length - 1)));
            rx(tv, second.Skip(1).ToArray().Prepend((byte)0x00).ToArray());
            Assert.Equal("com.second.app", tv.currentApp);

            // These varint bytes claim a length of 268,435,455 (four 0x7F groups); the driver must
            // drop it, since the next well-formed frame is still read.
            rx(tv, 0xFF, 0xFF, 0xFF, 0x7F, 0x01);
            Assert.Equal("com.second.app", tv.currentApp);
            rx(tv, appFrame("com.third.app"));
            Assert.Equal("com.third.app", tv.currentApp);

            // A complete two-byte frame whose body yields no app must not block the frame after
            // it.
            rx(tv, 0x02, 0x0F, 0x01);
            rx(tv, appFrame("com.fourth.app"));
            Assert.Equal("com.fourth.app", tv.currentApp);
        }
    }
}
