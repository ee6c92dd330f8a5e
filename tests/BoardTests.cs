using System;
using brabevex.SpiMaster;
using Xunit;

namespace brabevex.Tests
{
    [Collection("board")]
    public class BoardTests
    {
        readonly StandIn m_stand_in;

        public BoardTests(StandIn stand_in)
        {
            m_stand_in = stand_in;
        }

        [Fact]
        public void OpenReadsVersionAndSerialNumber()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                Assert.Equal(new Version(0, 15), board.FirmwareVersion);
                Assert.Equal(m_stand_in.Device.SerialNumber, board.SerialNumber);
                Assert.Equal(6, board.Gpio.Count);
            }
        }
    }
}
