/*
 * Helpers the tests share: Start runs a ReaderStandIn in this process, Connect logs a clsReader in
 * to it over TCP, and WaitFor polls a condition until a timeout.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nsLanneVel;
using ReaderStandIn;

namespace LanneVel.Tests
{
    /// <summary>
    /// Starts the reader stand-in in-process on a free port and connects clsReader to it.
    /// </summary>
    internal static class StandIn
    {
        internal static ReaderStandIn.ReaderStandIn Start(int httpPort = 0, string serialPath = null)
        {
            var standIn = new ReaderStandIn.ReaderStandIn(0, httpPort, serialPath);
            standIn.Start();
            return standIn;
        }

        internal static clsReader Connect(ReaderStandIn.ReaderStandIn standIn)
        {
            var reader = new clsReader();
            reader.ConnectAndLogin("127.0.0.1", standIn.Port, "alien", "password");
            return reader;
        }

        /// <summary>
        /// Polls every 20 ms. It returns true as soon as condition holds, and false once more than
        /// milliseconds have passed with it still failing.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
