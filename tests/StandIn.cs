using System;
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
    }

    [CollectionDefinition("board")]
    public class BoardCollection : ICollectionFixture<StandIn>
    {
    }
}
