using System;
using System.Diagnostics;
using System.Threading;
using brabevex.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace brabevex.Tests
{
    /// <summary>
    /// The stand-in board, started once for the whole run on 127.0.0.1:3030.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string HOST = "127.0.0.1";

        public readonly SpiMasterDevice Device;

        public StandIn()
        {
            Device = new SpiMasterDevice();
            Device.Start();
        }

        public void Dispose()
        {
            Device.Dispose();
        }

        /// <summary>
        /// Sets every outside input level low, so a test starts from the power-on levels.
        /// </summary>
        public void ReleaseInputs()
        {
            for (int pin = 0; pin < SpiMasterDevice.PIN_COUNT; pin++) Device.SetInput(pin, false);
        }

        public static bool WaitUntil(Func<bool> condition, int timeout_ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout_ms) return false;
                Thread.Sleep(5);
            }
            return true;
        }
    }

    [CollectionDefinition("board")]
    public class BoardCollection : ICollectionFixture<StandIn>
    {
    }
}
