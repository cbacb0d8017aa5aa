/*
 * Models the Android TV player as a video-server device whose capability objects all turn user
 * actions into key codes sent through the owning SOLNOTECAndroidTV's key method. The constructor
 * fills in fixed identity and power handlers, then runs the set* methods to describe a single
 * always-routed output and to attach playback, menu, media-menu and channel handlers. The owning
 * TV object later pushes state back through setDevice, updatePower and updateApp, and the last
 * two raise its onUpdate only when something changed. The static appName and appLink helpers
 * translate between package names and friendly names through the shared cApps table, producing
 * market launch links.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.Devices
{
  public class AndroidTVPlayer : SOLNOTECVideoServerDevice
  {
        /// <summary>
        /// Keys used in the media nodes, connectors and route dictionaries built by setMedia.
        /// </summary>
        public const string cOutput = "output";
        public const string cSource = "source";

        /// <summary>
        /// Prefix that appLink places before a package name to form a launch link; input already
        /// containing it is passed through unchanged.
        /// </summary>
        public const string cMarket = "market://launch?id=";

        /// <summary>
        /// Key codes forwarded unchanged to _tv.key by the handlers built with press and by the
        /// power actions.
        /// </summary>
        public const int cHome = 3;
        public const int cBack = 4;
        public const int cUp = 19;
        public const int cDown = 20;
        public const int cLeft = 21;
        public const int cRight = 22;
        public const int cCenter = 23;
        public const int cPower = 26;
        public const int cMenu = 82;
        public const int cSearch = 84;
        public const int cPlayPause = 85;
        public const int cStop = 86;
        public const int cNext = 87;
        public const int cPrevious = 88;
        public const int cRewind = 89;
        public const int cForward = 90;
        public const int cPageUp = 92;
        public const int cPageDown = 93;
        public const int cPlay = 126;
        public const int cPause = 127;
        public const int cInfo = 165;
        public const int cChannelUp = 166;
        public const int cChannelDn = 167;
        public const int cGuide = 172;
        public const int cCaptions = 175;
        public const int cSettings = 176;
        public const int cRed = 183;
        public const int cGreen = 184;
        public const int cYellow = 185;
        public const int cBlue = 186;
        public const int cAudio = 222;
        public const int cSleep = 223;
        public const int cWakeUp = 224;
        public const int cLast = 229;
        public const int cSkipAhead = 272;
        public const int cSkipBack = 273;

        private readonly SOLNOTECAndroidTV _tv;

        /// <summary>
        /// Package names map to friendly names, matched case-insensitively. An empty value marks a
        /// home-screen package: appName reports a blank title for it and appLink never builds a
        /// link to it.
        /// </summary>
        private static readonly Dictionary<string, string> cApps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "com.cbs.app", "Paramount+" },
            { "com.hulu.plus", "Hulu" },
            { "com.netflix.ninja", "Netflix" },
            { "com.dtci.espn", "ESPN" },
            { "com.mobile.yttv", "YouTubeTV" },
            { "com.amazon.avod", "Prime Video" },
            { "com.foxnext.tubi", "Tubi TV" },
            { "com.roku.web.trc", "The Roku Channel" },
            { "com.peacocktv.peacockandroid", "Peacock" },
            { "com.synacor.colony", "Plex" },
            { "com.spectrum.cbr", "SpectrumOne" },
            { "com.xumo.xumo", "XUMO" },
            { "com.pluto.tv", "Pluto TV" },
            { "com.cbsi.livestream", "CW TV" },
            { "com.google.android.tvlauncher", string.Empty },
            { "com.google.android.leanbacklauncher", string.Empty },
            { "apps.place.launcher1", string.Empty },
            { "com.google.android.apps.tv.launcherx", string.Empty },
            { "com.google.android.youtube.tv", "YouTube" },
            { "com.google.android.youtube.tvmusic", "YouTube Music" },
            { "com.google.android.youtube.tvkids", "YouTube Kids" },
            { "com.google.android.youtube.stage", "YouTube Stage" },
            { "com.crunchyroll.crunchyroid", "Crunchyroll" },
            { "com.viki.viki", "Viki" },
            { "com.viki.vikilabs", "Viki Labs" },
            { "com.google.android.keep", "Google Keep" },
            { "com.android.vending", "Google Play Store" },
            { "com.google.android.apps.chromecast.app", "Google Home" }
        };

        /// <summary>
        /// Power actions always send a Pulse, while the other handlers pass on whatever command
        /// function the caller supplies. The device starts unavailable and Off, so the first
        /// updatePower report always differs from the stored state and raises an update.
        /// </summary>
        public AndroidTVPlayer(SOLNOTECAndroidTV tv)
        {
            _tv = tv;

            Number = 1;
            Name = "Android";
            Manufacturer = "Android";
            Model = "Android";
            isAvailable = false;

            power.state = SOLNOTECDevicePowerState.Off;
            power.onOn = () => _tv.key(cWakeUp, SOLNOTECCommandFunction.Pulse);
            power.onOff = () => _tv.key(cSleep, SOLNOTECCommandFunction.Pulse);
            power.onToggle = () => _tv.key(cPower, SOLNOTECCommandFunction.Pulse);

            setMedia();
            setPlayback();
            setMenu();
            setMediaMenu();
            setMediaChannel();
        }

        /// <summary>
        /// These read Capabilities on every call, so after a set* method swaps in a new capability
        /// object they return the replacement.
        /// </summary>
        public SOLNOTECDevicePower power { get { return Capabilities.devicePower; } }
        public SOLNOTECMediaDevice media { get { return Capabilities.mediaDevice; } }
        public SOLNOTECMediaPlayback playback { get { return Capabilities.mediaPlayback; } }
        public SOLNOTECMenuButton menu { get { return Capabilities.menuButton; } }
        public SOLNOTECMediaMenuButton mediaMenu { get { return Capabilities.mediaMenuButton; } }
        public SOLNOTECMediaChannel channel { get { return Capabilities.mediaChannel; } }
        public SOLNOTECAndroidTV tv { get { return _tv; } }

        /// <summary>
        /// The log line is written once when a handler is attached, not on each press; the returned
        /// closure captures keyCode and forwards the caller's command function.
        /// </summary>
        private Action<SOLNOTECCommandFunction> press(int keyCode)
        {
            onConsole?.Invoke($"AndroidTVPlayer attaching key press {keyCode}");
            return function => _tv.key(keyCode, function);
        }

        /// <summary>
        /// Builds one output node fed only by one source node for both video and audio, with a
        /// permanently active route, so there is nothing to switch. The same attribute list s is
        /// shared by both nodes and the connector.
        /// </summary>
        private void setMedia()
        {
            onConsole?.Invoke("AndroidTVPlayer attaching media device");
            var s = new List<SOLNOTECMediaDeviceContentAttribute>() { SOLNOTECMediaDeviceContentAttribute.Video, SOLNOTECMediaDeviceContentAttribute.Audio };
            media.hasNodeSubContainers = false;
            media.hasRoute = false;
            media.nodes[cOutput] = new SOLNOTECMediaDeviceNode() { Entity = null, Name = "Android TV", ContentAttributes = s, SubContainerId = null };
            media.connectors[cOutput] = new SOLNOTECMediaDeviceConnector() { Name = "Android TV", Node = cOutput, Group = null, SlotLabel = null, Type = SOLNOTECMediaDeviceConnectorType.Hdmi, ContentAttributes = s };
            media.nodes[cSource] = new SOLNOTECMediaDeviceNode() { Entity = null, Name = "Android", ContentAttributes = s, SubContainerId = null };
            media.availableRoutes[cOutput] = new SOLNOTECMediaDeviceAvailableRoute() { VideoSources = new List<String>() { cSource }, AudioSources = new List<String>() { cSource }, PermanentlyActive = true };
            media.activeRoutes[cOutput] = new SOLNOTECMediaDeviceActiveRoute() { Video = cSource, Audio = cSource };
        }

        private void setPlayback()
        {
            onConsole?.Invoke("AndroidTVPlayer attaching playback");
            var p = playback;
            // Status is seeded as Stop but reported as unsupported; only content info is
            // advertised, because updateApp keeps its Title current.
            p.status = SOLNOTECMediaPlaybackPlaybackStatus.Stop;
            p.contentInfo = new SOLNOTECMediaPlaybackContentInfo();
            p.hasStatus = false;
            p.hasContentInfo = true;
            p.hasChapterPosition = false;
            p.hasPosition = false;
            p.hasRepeatMode = false;
            p.hasShuffleMode = false;
            p.hasEject = false;
            p.hasFavorite = false;
            p.hasFirst = false;
            p.hasLast = false;
            p.hasLive = false;
            p.hasNextDisc = false;
            p.hasPreviousDisc = false;
            p.hasRecord = false;
            p.hasRepeat = false;
            p.hasReplay = false;
            p.hasSelectItem = false;
            p.hasSetRepeatMode = false;
            p.hasSetShuffleMode = false;
            p.hasShuffle = false;
            p.hasSpeedSlow = false;
            p.hasUserFeedbackNegative = false;
            p.hasUserFeedbackPositive = false;

            p.onPlay = press(cPlay);
            p.onPause = press(cPause);
            p.onTogglePlayPause = press(cPlayPause);
            p.onStop = press(cStop);
            p.onNext = press(cNext);
            p.onPrevious = press(cPrevious);
            p.onForwardSkip = press(cSkipAhead);
            p.onReverseSkip = press(cSkipBack);
            p.onForwardScan = press(cForward);
            p.onReverseScan = press(cRewind);
        }

        private void setMenu()
        {
            onConsole?.Invoke("AndroidTVPlayer attaching menu");
            // The new object must be assigned before the handlers are attached, since menu reads
            // Capabilities.menuButton; reversing the order would attach them to the object being
            // discarded.
            Capabilities.menuButton = new SOLNOTECMenuButton() { hasClear = false, hasExit = false, hasOptions = false, hasPopupMenu = false, hasTopMenu = false };
            menu.onUp = press(cUp);
            menu.onDown = press(cDown);
            menu.onLeft = press(cLeft);
            menu.onRight = press(cRight);
            menu.onSelect = press(cCenter);
            menu.onBack = press(cBack);
            menu.onHome = press(cHome);
            menu.onMenu = press(cMenu);
            menu.onInfo = press(cInfo);
            menu.onSettings = press(cSettings);
            menu.onSearch = press(cSearch);
            menu.onPageUp = press(cPageUp);
            menu.onPageDown = press(cPageDown);
        }

        private void setMediaMenu()
        {
            onConsole?.Invoke("AndroidTVPlayer attaching media menu");
            // As in setMenu, the replacement object is assigned first so the handlers below land
            // on the instance that stays in Capabilities.
            Capabilities.mediaMenuButton = new SOLNOTECMediaMenuButton() { hasLetterButtonA = false, hasLetterButtonB = false, hasLetterButtonC = false, hasLetterButtonD = false, hasOnDemand = false, hasVideo = false };
            mediaMenu.onGuide = press(cGuide);
            mediaMenu.onSubtitle = press(cCaptions);
            mediaMenu.onAudio = press(cAudio);
            mediaMenu.onColorButtonRed = press(cRed);
            mediaMenu.onColorButtonGreen = press(cGreen);
            mediaMenu.onColorButtonYellow = press(cYellow);
            mediaMenu.onColorButtonBlue = press(cBlue);
        }

        private void setMediaChannel()
        {
            onConsole?.Invoke("AndroidTVPlayer attaching media channel");
            // Channel changes are relative only: there is no current, name or direct set, just up,
            // down and last.
            Capabilities.mediaChannel = new SOLNOTECMediaChannel() { hasCurrent = false, hasName = false, hasSet = false };
            channel.onUp = press(cChannelUp);
            channel.onDown = press(cChannelDn);
            channel.onLast = press(cLast);
        }

        /// <summary>
        /// The version is only logged. Blank or whitespace values leave the earlier Manufacturer or
        /// Model, initially "Android", in place.
        /// </summary>
        internal void setDevice(string manufacturer, string model, string version)
        {
            onConsole?.Invoke("AndroidTVPlayer.setDevice: " + manufacturer + ", " + model + ", " + version);
            if (!String.IsNullOrWhiteSpace(manufacturer)) Manufacturer = manufacturer.Trim();
            if (!String.IsNullOrWhiteSpace(model)) Model = model.Trim();
        }

        internal void updatePower(bool isOn)
        {
            onConsole?.Invoke($"AndroidTVPlayer.updatePower: {isOn}");
            // A false report maps to Standby rather than Off; returning early when the state is
            // unchanged keeps onUpdate from firing on repeated reports.
            var state = isOn ? SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Standby;
            if (power.state == state) return;
            power.state = state;
            _tv.onUpdate?.Invoke(this);
        }

        internal void updateApp(string title)
        {
            onConsole?.Invoke("AndroidTVPlayer.updateApp: " + title);
            // The incoming title is a package name; it is shown as its friendly name, so
            // "com.hulu.plus" is stored as "Hulu".
            var info = appName(title);
            var cur = playback.contentInfo;
            if ((cur != null) && (cur.Title == info)) return;
            // A fresh content-info object holding only Title replaces the old one, and onUpdate
            // fires only when the friendly name changed.
            playback.contentInfo = new SOLNOTECMediaPlaybackContentInfo() { Title = info };
            _tv.onUpdate?.Invoke(this);
        }

        /// <summary>
        /// Returns the table name when the package is known. Otherwise it capitalises the text
        /// after the last dot: "com.example.player" gives "Player", and "player" with no dot gives
        /// "Player". A trailing dot leaves the part empty, so "abc." comes back unchanged, and null
        /// or blank input gives an empty string.
        /// </summary>
        public static string appName(string package)
        {
            package = (package ?? String.Empty).Trim();
            if (package.Length == 0) return String.Empty;
            string name;
            if (cApps.TryGetValue(package, out name)) return name;
            var part = package.Substring(package.LastIndexOf('.') + 1);
            return part.Length == 0 ? package : Char.ToUpperInvariant(part[0]) + part.Substring(1);
        }

        /// <summary>
        /// Tries three ways in turn: a friendly-name match, a known package, then any dotted
        /// package name. For example, "Net flix" normalises to "netflix", matches a table name and
        /// yields cMarket plus "com.netflix.ninja".
        /// </summary>
        public static string appLink(string app)
        {
            app = (app ?? String.Empty).Trim();
            if (app.Length == 0) return String.Empty;
            if (app.Contains(cMarket)) return app;
            var match = normalizeApp(app.Replace(" ", String.Empty));
            var link = linkFor(match);
            // If nothing matched and the normalised text ends in "in", the match is retried once
            // without those two letters, so "xyzin" is looked up as "xyz".
            if (link == String.Empty && match.Length > 2 && match.EndsWith("in"))
                link = linkFor(match.Substring(0, match.Length - 2));
            if (link != String.Empty) return link;
            // Text left after name matching is treated as a package only if it has no spaces, a
            // dot after its first character and does not end in a dot; "!!!" normalises to
            // nothing, matches no name and fails here, giving an empty string.
            if ((app.IndexOf(' ') >= 0) || (app.IndexOf('.') <= 0) || app.EndsWith(".")) return String.Empty;
            foreach (var item in cApps)
            {
                if (!String.Equals(item.Key, app, StringComparison.OrdinalIgnoreCase)) continue;
                // A known home-screen package, whose value is empty, yields no link even though it
                // is spelled as a package.
                return item.Value != string.Empty ? cMarket + item.Key : string.Empty;
            }
            // An unknown but well-formed package is linked as typed, after trimming and with its
            // original letter case.
            return cMarket + app;
        }

        /// <summary>
        /// Compares the normalised friendly names of non-empty table entries against match and
        /// returns the link for the first entry that equals it, in the dictionary's enumeration
        /// order; home-screen entries are skipped.
        /// </summary>
        private static string linkFor(string match)
        {
            foreach (var item in cApps)
            {
                if (item.Value == string.Empty) continue;
                if (normalizeApp(item.Value.Replace(" ", String.Empty)) == match) return cMarket + item.Key;
            }
            return String.Empty;
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased, so spacing, punctuation and case do not
        /// affect matching: "Prime Video!" becomes "primevideo".
        /// </summary>
        private static string normalizeApp(string s)
        {
            var n = new System.Text.StringBuilder();
            foreach (var c in s)
            {
                if (!char.IsLetterOrDigit(c)) continue;
                n.Append(char.ToLowerInvariant(c));
            }
            return n.ToString();
        }
  }
}
