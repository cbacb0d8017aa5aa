/*
 * Checks the debug switch that turns a driver's logging on from flag files in a SOLNOTEC folder
 * under the temp path. One flag is named after the assembly and the shared one is named
 * SOLNOTECDebug. A switch is built with start(), which records its onChanged and onException
 * calls. The tests write or delete flags, then poll isOn and read the console output printed since
 * a mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DebugSwitchTests : IDisposable
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "SOLNOTEC");
        private readonly Assembly assembly = typeof(DebugSwitchTests).Assembly;
        private readonly string version = typeof(DebugSwitchTests).Assembly.GetName().Version.ToString();
        private readonly List<bool> changes = new List<bool>();
        private readonly List<string> exceptions = new List<string>();

        /// <summary>
        /// Creates the folder and removes both flags, so each test begins with logging off; xUnit's
        /// call to Dispose after the test removes them again.
        /// </summary>
        public DebugSwitchTests()
        {
            Directory.CreateDirectory(folder);
            Dispose();
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(folder, assembly.GetName().Name));
            File.Delete(Path.Combine(folder, "SOLNOTECDebug"));
        }

        private static void flag(string name, string value) => File.WriteAllText(Path.Combine(folder, name), value);

        private SOLNOTECDebugSwitch start(bool atStart = false, Func<bool> alsoOn = null)
        {
            var debug = new SOLNOTECDebugSwitch(assembly, "AndroidTV", atStart) { alsoOn = alsoOn };
            debug.onChanged = on => { lock (changes) changes.Add(on); };
            debug.onException = (m, e) => exceptions.Add(m);
            debug.Start();
            return debug;
        }

        [Fact]
        public void AssemblyFlagTurnsLoggingOnAndOff()
        {
            // Output.Since(mark) gives what was printed after the mark, which is nothing while the
            // switch is off.
            int mark = Output.Mark();
            using var debug = start();
            Assert.False(debug.isOn);
            Assert.Equal(string.Empty, Output.Since(mark));

            flag(assembly.GetName().Name, "true");
            Assert.True(Wait.Until(() => debug.isOn, 5));
            // Each change prints the driver name, the assembly version and the new level.
            Assert.Contains($"AndroidTV version driver update - {version} changed to LOG", Output.Since(mark));
            debug.Log("hello");
            Assert.True(Wait.Until(() => Output.Since(mark).Contains("AndroidTV version driver update - hello")));

            flag(assembly.GetName().Name, "false");
            Assert.True(Wait.Until(() => !debug.isOn, 5));
            Assert.Contains("changed to INFO", Output.Since(mark));
            Assert.Equal(new[] { true, false }, changes);
        }

        [Fact]
        public void SharedFlagAlsoOnAndAtStartEachTurnItOn()
        {
            using (var debug = start())
            {
                // Surrounding spaces, a newline and upper case still count as true, and deleting
                // the file turns logging off again.
                flag("SOLNOTECDebug", " TRUE \n");
                Assert.True(Wait.Until(() => debug.isOn, 5));
                File.Delete(Path.Combine(folder, "SOLNOTECDebug"));
                Assert.True(Wait.Until(() => !debug.isOn, 5));
            }
            // An alsoOn that returns true turns logging on at Start; one that throws leaves it off
            // and is reported once through onException.
            using (var debug = start(alsoOn: () => true))
                Assert.True(debug.isOn);
            using (var debug = start(alsoOn: () => throw new InvalidOperationException()))
            {
                Assert.False(debug.isOn);
                Assert.Single(exceptions);
            }
            changes.Clear();
            // atStart keeps logging on whatever the flag says, and no change is reported; the
            // sleep gives the switch time in which a flag change would have shown.
            using (var debug = start(atStart: true))
            {
                flag(assembly.GetName().Name, "true");
                flag(assembly.GetName().Name, "false");
                System.Threading.Thread.Sleep(2500);
                Assert.True(debug.isOn);
                Assert.Empty(changes);
            }
        }

        [Fact]
        public void DisposeStopsTheFlags()
        {
            var debug = start();
            // After Dispose, a written flag has no effect.
            debug.Dispose();
            flag(assembly.GetName().Name, "true");
            System.Threading.Thread.Sleep(2500);
            Assert.False(debug.isOn);
            Assert.Empty(changes);
        }

        [Fact]
        public void VersionIsTheAssemblysOrUnknown()
        {
            // driverVersion is the assembly's version, or empty for an in-memory assembly that has
            // none, which the switch shows as ?.?.?.?.
            Assert.Equal(version, SOLNOTECLicenseFiles.driverVersion(assembly));
            var bare = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Bare"), AssemblyBuilderAccess.Run);
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(bare));
            var debug = new SOLNOTECDebugSwitch(bare, "AndroidTV", false);
            debug.Start();
            Assert.Equal("?.?.?.?", debug.driverVersion);
            debug.Dispose();
        }
    }
}
