using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using brabevex.SpiMaster;
using Xunit;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.Tests
{
    [Collection("board")]
    public class SpiTests
    {
        // Chip select 0 reaches the stand-in's flash chip, chip select 1 loops MOSI back to MISO.
        static readonly bool[] FLASH = { true, false, false, false, false, false };
        static readonly bool[] LOOPBACK = { false, true, false, false, false, false };
        const SpiMaster.SpiMaster.BitOrder MSB = SpiMaster.SpiMaster.BitOrder.MSB_FIRST;

        readonly StandIn m_stand_in;

        public SpiTests(StandIn stand_in)
        {
            m_stand_in = stand_in;
            m_stand_in.ReleaseInputs();
        }

        static byte[] Pattern(int count)
        {
            // Makes varying bytes from i * 7 + 3 truncated to a byte, so i = 0, 1, 36 and 37 give
            // 3, 10, 255 and 6; a shifted or dropped chunk changes the comparison.
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + 3)).ToArray();
        }

        [Fact]
        public void ModeAndBitrateAreWrittenAndReadBack()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                board.SpiMaster.Mode = 3;
                Assert.Equal(3, board.SpiMaster.Mode);
                // Modes 0 to 3 are accepted; 4 throws ArgumentException.
                Assert.Throws<ArgumentException>(() => board.SpiMaster.Mode = 4);

                uint[] bitrates = board.SpiMaster.AllowedBitrates;
                Assert.Equal(8, bitrates.Length);
                board.SpiMaster.Bitrate = bitrates[7];
                Assert.Equal(bitrates[7], board.SpiMaster.Bitrate);
                // Only listed bitrates are accepted: the eighth entry is taken, while one above it
                // throws.
                Assert.Throws<ArgumentException>(() => board.SpiMaster.Bitrate = bitrates[7] + 1);
            }
        }

        [Fact]
        public void ChipSelectPinsAndIdleLevelsAreWrittenAndReadBack()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                board.SpiMaster.ChipSelectPins = new[] { true, false, true, false, false, false };
                board.SpiMaster.SetChipSelectIdleLevel(2, true);
                board.SpiMaster.SetChipSelectPin(4, true);
                Assert.Equal(new[] { true, false, true, false, true, false }, board.SpiMaster.ChipSelectPins);
                // Pins 0, 2 and 4 are chip selects, and only pin 2 has an idle level set, so only
                // its idle entry reads true.
                Assert.Equal(new[] { false, false, true, false, false, false }, board.SpiMaster.ChipSelectIdleLevels);

                // Pin 1 is not a chip select, so it cannot take an idle level; a one-entry pin
                // array is refused as well.
                Assert.Throws<ArgumentException>(() => board.SpiMaster.SetChipSelectIdleLevel(1, true));
                Assert.Throws<ArgumentException>(() => board.SpiMaster.ChipSelectPins = new[] { true });

                // A pin leaving chip select loses its idle level.
                board.SpiMaster.SetChipSelectPin(2, false);
                Assert.Equal(new bool[6], board.SpiMaster.ChipSelectIdleLevels);
            }
        }

        [Fact]
        public void TransfersAreSplitIntoChunksAndJoinedAgain()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                foreach (int count in new[] { 1, 256, 257, 600 })
                {
                    // Each loopback transfer must come back exactly as sent, so sizes of 1, 256,
                    // 257 and 600 bytes show whether splitting and joining lose, repeat or reorder
                    // bytes.
                    Assert.Equal(Pattern(count), board.SpiMaster.TransferDataTxRx(Pattern(count), MSB, LOOPBACK));
                }
                // RX only sends zeros, which the loopback returns.
                Assert.Equal(new byte[510], board.SpiMaster.TransferDataRx(510, MSB, LOOPBACK));
                Assert.Equal(new byte[511], board.SpiMaster.TransferDataRx(511, MSB, LOOPBACK));

                // A page program of 4 + 256 bytes goes out in two chunks with the chip selected
                // throughout; the read back crosses the chunk limit too.
                board.SpiMaster.TransferDataTx(new byte[] { 0x06 }, MSB, FLASH);
                board.SpiMaster.TransferDataTx(new byte[] { 0xD8, 0x01, 0x00, 0x00 }, MSB, FLASH);
                board.SpiMaster.TransferDataTx(new byte[] { 0x06 }, MSB, FLASH);
                // The read sends the same three bytes after 0x03, followed by 256 zeros, so the
                // pattern written here must appear from the fifth returned byte on.
                board.SpiMaster.TransferDataTx(new byte[] { 0x02, 0x01, 0x02, 0x00 }.Concat(Pattern(256)).ToArray(), MSB, FLASH);
                byte[] read = board.SpiMaster.TransferDataTxRx(new byte[] { 0x03, 0x01, 0x02, 0x00 }.Concat(new byte[256]).ToArray(), MSB, FLASH);
                Assert.Equal(Pattern(256), read.Skip(4).ToArray());

                // Zero-length transfers, and a chip select array of two entries instead of six,
                // throw ArgumentException.
                Assert.Throws<ArgumentException>(() => board.SpiMaster.TransferDataTxRx(new byte[0], MSB, LOOPBACK));
                Assert.Throws<ArgumentException>(() => board.SpiMaster.TransferDataRx(0, MSB, LOOPBACK));
                Assert.Throws<ArgumentException>(() => board.SpiMaster.TransferDataTx(new byte[1], MSB, new bool[2]));
            }
        }

        [Fact]
        public void AsyncTransfersRaiseOneCompletionPerTransfer()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                List<SpiMaster.EventArgs> completions = new List<SpiMaster.EventArgs>();
                board.SpiMaster.TransferDataCompleted += (sender, e) => { lock (completions) completions.Add(e); };

                // Completions arrive in the order the transfers were queued. The TX/RX transfer
                // returns its 600 bytes, the TX-only transfer returns an empty array, and the
                // RX-only transfer returns 300 zero bytes from the loopback.
                board.SpiMaster.TransferDataTxRxAsync(Pattern(600), MSB, LOOPBACK);
                board.SpiMaster.TransferDataTxAsync(Pattern(300), MSB, LOOPBACK);
                board.SpiMaster.TransferDataRxAsync(300, MSB, LOOPBACK);
                Assert.True(StandIn.WaitUntil(() => { lock (completions) return completions.Count == 3; }, 3000));

                Assert.All(completions, e => Assert.Equal(ErrorCode.OK, e.Error));
                Assert.Equal(Pattern(600), completions[0].Data);
                Assert.Empty((byte[])completions[1].Data);
                Assert.Equal(new byte[300], completions[2].Data);
            }
        }

        [Fact]
        public void LsbFirstMirrorsTheBitsOfEveryByte()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // 0xF9 goes out as 0x9F, the flash's id command; its id C2 20 11 comes back mirrored.
                byte[] id = board.SpiMaster.TransferDataTxRx(new byte[] { 0xF9, 0, 0, 0 }, SpiMaster.SpiMaster.BitOrder.LSB_FIRST, FLASH);
                // Every returned byte is mirrored too: C2, 20 and 11 come back as 43, 04 and 88,
                // after a first byte of FF.
                Assert.Equal(new byte[] { 0xFF, 0x43, 0x04, 0x88 }, id);
            }
        }

        [Fact]
        public void WaitForDataReturnsOnAMatchAndTimesOutOtherwise()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                byte[] status = { 0x05, 0x00 };
                byte[] write_enabled = { 0x00, 0x02 };
                board.SpiMaster.TransferDataTx(new byte[] { 0x04 }, MSB, FLASH);
                // WaitForData succeeds when the reply to status, masked by the third array, equals
                // the second. After 0x04 the masked bit 0x02 of the second byte does not match,
                // and the 50 ms wait times out. After 0x06 the same wait matches.
                DeviceException e = Assert.Throws<DeviceException>(() => board.SpiMaster.WaitForData(status, write_enabled, write_enabled, MSB, FLASH, 50));
                Assert.Equal(ErrorCode.TIMEOUT, e.ErrorCode);

                board.SpiMaster.TransferDataTx(new byte[] { 0x06 }, MSB, FLASH);
                board.SpiMaster.WaitForData(status, write_enabled, write_enabled, MSB, FLASH, 50);
                // The same wait in LSB first order: every pattern byte is mirrored on its own.
                board.SpiMaster.WaitForData(new byte[] { 0xA0, 0x00 }, new byte[] { 0x00, 0x40 }, new byte[] { 0x00, 0x40 }, SpiMaster.SpiMaster.BitOrder.LSB_FIRST, FLASH, 50);

                // Expected data of one byte against two transmitted bytes throws
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => board.SpiMaster.WaitForData(status, new byte[1], write_enabled, MSB, FLASH, 50));
                // The board's pattern fields hold 8 bytes each.
                byte[] nine = new byte[9];
                Assert.Throws<ArgumentException>(() => board.SpiMaster.WaitForData(nine, nine, nine, MSB, FLASH, 50));
                // The asynchronous form enforces the same eight-byte limit by throwing from the
                // call itself, not through its completion.
                Assert.Throws<ArgumentException>(() => board.SpiMaster.WaitForDataAsync(nine, nine, nine, MSB, FLASH, 50));

                List<ErrorCode> results = new List<ErrorCode>();
                board.SpiMaster.WaitForDataCompleted += (sender, args) => { lock (results) results.Add(args.Error); };
                board.SpiMaster.WaitForDataAsync(status, write_enabled, write_enabled, MSB, FLASH, 50);
                // The first wait matches as above. The second expects bit 0x02 clear while it is
                // set, so it reports TIMEOUT, and the results arrive in queued order.
                board.SpiMaster.WaitForDataAsync(status, new byte[2], write_enabled, MSB, FLASH, 50);
                Assert.True(StandIn.WaitUntil(() => { lock (results) return results.Count == 2; }, 3000));
                Assert.Equal(new[] { ErrorCode.OK, ErrorCode.TIMEOUT }, results.ToArray());
            }
        }

        /// <summary>
        /// Builds seven messages, one of each kind, in a fixed order that the execute and
        /// round-trip tests index into by position.
        /// </summary>
        static List<Message> EveryKindOfMessage()
        {
            return new List<Message>
            {
                new MessageGpioOutputs { Levels = new[] { Gpio.Level.HIGH, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE } },
                new MessageSpiDataTxRx { TxData = new byte[] { 0x9F, 0, 0, 0 }, ChipSelect = FLASH },
                new MessageSpiDataTx { TxData = new byte[] { 0x06 }, ChipSelect = FLASH },
                new MessageSpiWaitForData { TxData = new byte[] { 0x05, 0 }, RxData = new byte[] { 0, 0x02 }, RxMask = new byte[] { 0, 0x02 }, ChipSelect = FLASH, Timeout = 100 },
                new MessageSpiDataRx { RxCount = 3, ChipSelect = LOOPBACK },
                new MessagePause { Time = 0 },
                new MessageGpioInputWait { Levels = new[] { Gpio.Level.DONT_CARE, Gpio.Level.HIGH, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE, Gpio.Level.DONT_CARE }, Timeout = 1000 }
            };
        }

        [Fact]
        public void ExecuteRunsEveryKindOfMessageAndFillsInTheReceivedData()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                board.Gpio.SetDirection(0, Gpio.Direction.OUTPUT_PUSH_PULL);
                m_stand_in.Device.SetInput(1, true);
                // Pin 0 as an output lets the outputs message drive it, and pin 1 held high lets
                // the wait for pin 1 HIGH match. The status wait follows the 0x06 sent by the
                // message before it, as in the WaitForData test.
                List<Message> messages = EveryKindOfMessage();
                List<string> status = new List<string>();
                MessageProcessor processor = new MessageProcessor(board);
                processor.ExecuteStatus += (sender, e) => status.Add(e.ExecutedMessages + "/" + e.NumberOfMessages);

                Assert.True(processor.Execute(messages));

                // The last status reports all seven messages executed.
                Assert.Equal("7/7", status.Last());
                // Execute writes received bytes back into the message objects: the flash's id
                // after a leading FF, and three zero bytes from the loopback RX message.
                Assert.Equal(new byte[] { 0xFF, 0xC2, 0x20, 0x11 }, ((MessageSpiDataTxRx)messages[1]).RxData);
                Assert.Equal(new byte[3], ((MessageSpiDataRx)messages[4]).RxData);
                Assert.Equal(Gpio.Level.HIGH, board.Gpio.Outputs[0]);
            }
        }

        [Fact]
        public void ExecuteStopsWaitingWhenCancelled()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                List<string> status = new List<string>();
                MessageProcessor processor = new MessageProcessor(board);
                // Setting Cancel in the first status call stops the run, so Execute returns false;
                // the second status carries -1 as its message count.
                processor.ExecuteStatus += (sender, e) => { status.Add(e.ExecutedMessages + "/" + e.NumberOfMessages); e.Cancel = true; };

                Assert.False(processor.Execute(new List<Message> { new MessagePause { Time = 1 } }));
                Assert.Equal(new[] { "0/1", "0/-1" }, status.Take(2).ToArray());
            }
        }

        [Fact]
        public void ExecuteAfterACancelledRunGetsOnlyItsOwnCompletions()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                bool cancel = true;
                MessageProcessor processor = new MessageProcessor(board);
                processor.ExecuteStatus += (sender, e) => e.Cancel = cancel;
                // The first run is cancelled, but its pause and three-byte transfer still complete
                // later. The next run must pair its five-byte transfer with its own completion, so
                // RxData equals Pattern(5), not Pattern(3).
                Assert.False(processor.Execute(new List<Message> { new MessagePause { Time = 1 }, new MessageSpiDataTxRx { TxData = Pattern(3), ChipSelect = LOOPBACK } }));

                // The board still runs the cancelled messages; their completions are not this run's.
                cancel = false;
                MessageSpiDataTxRx transfer = new MessageSpiDataTxRx { TxData = Pattern(5), ChipSelect = LOOPBACK };
                Assert.True(processor.Execute(new List<Message> { transfer }));
                Assert.Equal(Pattern(5), transfer.RxData);
            }
        }

        [Fact]
        public void ExecuteRefusesAnSpiMessageWithoutData()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                MessageProcessor processor = new MessageProcessor(board);
                // A transmit message with no TxData makes Execute throw IndexOutOfRangeException.
                Assert.Throws<IndexOutOfRangeException>(() => processor.Execute(new List<Message> { new MessageSpiDataTx { ChipSelect = FLASH } }));
            }
        }

        [Fact]
        public void MessagesSurviveAnXmlRoundTrip()
        {
            // Serializing the base array type and reading it back must restore each derived
            // message type along with its fields.
            XmlSerializer serializer = new XmlSerializer(typeof(Message[]));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, EveryKindOfMessage().ToArray());
            Message[] messages = (Message[])serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(new byte[] { 0x9F, 0, 0, 0 }, ((MessageSpiDataTxRx)messages[1]).TxData);
            Assert.Equal(FLASH, ((MessageSpiDataTx)messages[2]).ChipSelect);
            MessageSpiWaitForData wait = (MessageSpiWaitForData)messages[3];
            Assert.Equal(new byte[] { 0, 0x02 }, wait.RxMask);
            Assert.Equal(100, wait.Timeout);
            Assert.Equal(3, ((MessageSpiDataRx)messages[4]).RxCount);
            Assert.Equal(0, ((MessagePause)messages[5]).Time);
            Assert.Equal(Gpio.Level.HIGH, ((MessageGpioInputWait)messages[6]).Levels[1]);
            // MatchAll is never set when the messages are built, yet it comes back true.
            Assert.True(((MessageGpioInputWait)messages[6]).MatchAll);
        }
    }
}
