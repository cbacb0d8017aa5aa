// Test helpers: the console's output, waiting for a condition, free ports, and the receiver
// stand-in run as its own process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    public static class Output
    {
        /// <summary>
        /// Everything written to the console collects here for the whole run and is never cleared,
        /// so callers take positions with Mark instead of reading the whole text.
        /// </summary>
        private static readonly StringWriter writer = new StringWriter();

        /// <summary>
        /// Console.Out is replaced for the whole process the first time Output is used, so anything
        /// written before that is not captured.
        /// </summary>
        static Output() { Console.SetOut(TextWriter.Synchronized(writer)); }

        /// <summary>Where the console's output stands now, for Since.</summary>
        public static int Mark() { lock (writer) return writer.GetStringBuilder().Length; }

        /// <summary>
        /// Returns the text added after the mark; for example, mark 120 with length 180 gives the
        /// 60 characters from index 120, and a mark beyond the current length throws.
        /// </summary>
        public static string Since(int mark) { lock (writer) return writer.GetStringBuilder().ToString(mark, writer.GetStringBuilder().Length - mark); }
    }

    public static class Wait
    {
        /// <summary>
        /// Returns true as soon as the condition holds, even on the first check, or false once more
        /// than the given seconds have passed; it checks every 50 ms, so it can run over by one
        /// sleep plus one call.
        /// </summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// The port is released before returning, so it is only known to have been free at that
        /// moment.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The receiver stand-in, started as a process with its output collected.</summary>
    public sealed class Receiver : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        public readonly int RemotePort, PairPort;
        public readonly string PairedFile;

        public Receiver(int remotePort = 0, int pairPort = 0, int pingSeconds = 2, string pairedFile = null)
        {
            // A zero or negative port means a free port is chosen.
            RemotePort = remotePort > 0 ? remotePort : Wait.FreePort();
            PairPort = pairPort > 0 ? pairPort : Wait.FreePort();
            PairedFile = pairedFile ?? Path.Combine(Path.GetTempPath(), $"paired-{Guid.NewGuid():N}.txt");
            // The receiver DLL is found by replacing tests/AppLauncher.Tests with
            // stubs/AndroidTVReceiver in this test's output path, so both projects must build into
            // matching directory trees.
            string dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "AppLauncher.Tests"), Path.Combine("stubs", "AndroidTVReceiver")), "AndroidTVReceiver.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { dll, RemotePort.ToString(), PairPort.ToString(), pingSeconds.ToString(), PairedFile }) start.ArgumentList.Add(a);
            process = Process.Start(start);
            // Lines arrive on another thread, so the list is locked; the handler is attached
            // before reading starts so no line is missed.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor blocks until the process prints a line containing "listening", and
            // the test fails after 10 seconds otherwise.
            Assert.NotNull(WaitFor("listening"));
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>The first printed line that matches, waiting for it; null when none came.</summary>
        public Match WaitFor(string pattern, double seconds = 10)
        {
            Match found = null;
            // Each poll scans every collected line again and keeps the first match in the order
            // the lines were printed.
            Wait.Until(() => (found = Lines.Select(l => Regex.Match(l, pattern)).FirstOrDefault(m => m.Success)) != null, seconds);
            return found;
        }

        public int Count(string pattern) => Lines.Count(l => Regex.IsMatch(l, pattern));

        public void Dispose()
        {
            // Kill is called only while the process is still running, and WaitForExit then waits
            // until it has ended.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
