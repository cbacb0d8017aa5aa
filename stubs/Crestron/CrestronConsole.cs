// Stand-in for the controller's host SDK (not rebuilt): the console of the control processor,
// which here is the process's standard output.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        private static readonly object _lock = new object();

        public static void PrintLine(string message)
        {
            lock (_lock) Console.Out.WriteLine(message);
        }
    }
}
