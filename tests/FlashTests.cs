/*
 * Drives FlashProgrammer through a Board against the fixture's SPI flash on the first chip-select
 * line. It covers detection, programming Intel HEX and SREC images, verification with dump files,
 * full reads and chip erase. These tests share the "board" collection and the StandIn device with
 * BoardTests, and the test that changes the flash id restores it in finally. Each test instance
 * gets its own temporary directory for image files and the programmer's dumps, and Read checks
 * flash contents through the SPI master directly rather than through the programmer.
 */
using System;
using System.IO;
using System.Linq;
using brabevex.SpiMaster;
using Xunit;

namespace brabevex.Tests
{
    [Collection("board")]
    public class FlashTests : IDisposable
    {
        /// <summary>
        /// One entry per chip-select line; only the first, where the flash answers, is selected.
        /// </summary>
        static readonly bool[] FLASH = { true, false, false, false, false, false };

        // Two pages at 0x100 and a record that crosses the page boundary at 0x200.
        const string HEX =
            ":10010000000102030405060708090A0B0C0D0E0F77\n" +
            ":10011000101112131415161718191A1B1C1D1E1F67\n" +
            ":1001F800A0A1A2A3A4A5A6A7A8A9AAABACADAEAF7F\n" +
            ":00000001FF\n";

        /// <summary>
        /// One S2 record with the 24-bit address 0x000300, carrying the 16 bytes 0x30 to 0x3F.
        /// </summary>
        const string SREC =
            "S00600004844521B\n" +
            "S214000300303132333435363738393A3B3C3D3E3F70\n" +
            "S9030000FC\n";

        readonly StandIn m_stand_in;
        readonly string m_dir;

        public FlashTests(StandIn stand_in)
        {
            m_stand_in = stand_in;
            // A GUID keeps the directories of separate test instances apart.
            m_dir = Path.Combine(Path.GetTempPath(), "brabevex-flash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the dump files written by the programmer.
            Directory.Delete(m_dir, true);
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(m_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        FlashProgrammer Detected(Board board)
        {
            FlashProgrammer flash = new FlashProgrammer(board, FLASH);
            // The dumps go into the test's own directory, where later asserts read them.
            flash.DeviceFile = Path.Combine(m_dir, "device.txt");
            flash.ImageFile = Path.Combine(m_dir, "image.txt");
            // The default flash id, C2 20 11, restored in another test's finally, is reported with
            // its maker and every matching part name.
            Assert.Equal("Macronix: MX25L1005C, MX25L1021E, MX25L1025C", flash.DetectFlashDevice());
            return flash;
        }

        static byte[] Read(Board board, int address, int count)
        {
            // Builds the read command 0x03 with a big-endian 24-bit address, followed by count
            // filler bytes whose clock cycles shift the data out; for example, address 0x1F8 gives
            // 03 00 01 F8.
            byte[] frame = new byte[] { 0x03, (byte)(address >> 16), (byte)(address >> 8), (byte)address }.Concat(new byte[count]).ToArray();
            // The first four received bytes come back while the command and address go out, so
            // they are skipped.
            return board.SpiMaster.TransferDataTxRx(frame, SpiMaster.SpiMaster.BitOrder.MSB_FIRST, FLASH).Skip(4).ToArray();
        }

        [Fact]
        public void DetectNamesAnUnknownChipByItsId()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                // Selecting only the second line reaches no flash, so the id reads as zeros and is
                // reported as unknown; the programmer then refuses both an image and an erase.
                FlashProgrammer loopback = new FlashProgrammer(board, new[] { false, true, false, false, false, false });
                Assert.Equal("Unknown (0): Unknown (00 00 00)", loopback.DetectFlashDevice());
                Assert.Throws<Exception>(() => loopback.Image = new IntelHexFile().Read(Write("a.hex", HEX)));
                Assert.Throws<Exception>(() => loopback.ChipErase());
            }
        }

        [Fact]
        public void ProgramWritesHexAndSrecImagesThatVerify()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                FlashProgrammer flash = Detected(board);
                // Detection leaves the SPI master in mode 0, and programming without an image
                // throws.
                Assert.Equal(0, board.SpiMaster.Mode);
                Assert.Throws<Exception>(() => flash.Program());

                flash.Image = new IntelHexFile().Read(Write("a.hex", HEX));
                int last_executed = -1, last_total = 0;
                // Keeps the last progress values so the test can check that the run ended at its
                // total.
                flash.Progress += (sender, e) => { last_executed = e.ExecutedMessages; last_total = e.NumberOfMessages; };
                flash.Program();
                Assert.Equal(last_total, last_executed);
                Assert.Equal(Enumerable.Range(0, 32).Select(i => (byte)i), Read(board, 0x100, 32));
                // The 16 bytes from 0x1F8 span the page boundary, which checks the split write on
                // both sides.
                Assert.Equal(Enumerable.Range(0xA0, 16).Select(i => (byte)i), Read(board, 0x1F8, 16));
                flash.Verify();

                flash.Image = new MotorolaSRecFile().Read(Write("b.srec", SREC));
                // Programming the second image clears the first, so the old bytes at 0x100 read
                // back as 0xFF afterwards.
                flash.Program();
                flash.Verify();
                Assert.Equal(Enumerable.Range(0x30, 16).Select(i => (byte)i), Read(board, 0x300, 16));
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 32), Read(board, 0x100, 32));
            }
        }

        [Fact]
        public void AChipMatchingTheFirstEntryOfItsMakerGetsThreeAddressBytes()
        {
            try
            {
                // Id 20 20 13 selects another maker's part, and programming and reading back must
                // still work with that entry.
                m_stand_in.Device.FlashId = new byte[] { 0x20, 0x20, 0x13 };
                using (Board board = new Board(StandIn.HOST))
                {
                    FlashProgrammer flash = new FlashProgrammer(board, FLASH);
                    Assert.Equal("SGS/Thomson: M25P40", flash.DetectFlashDevice());
                    flash.Image = new IntelHexFile().Read(Write("a.hex", HEX));
                    flash.Program();
                    Assert.Equal(Enumerable.Range(0, 32).Select(i => (byte)i), Read(board, 0x100, 32));
                }
            }
            finally
            {
                // Back to the default id, so later tests detect the Macronix part again.
                m_stand_in.Device.FlashId = new byte[] { 0xC2, 0x20, 0x11 };
            }
        }

        [Fact]
        public void VerifyOfChangedContentsWritesBothDumpsAndThrows()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                FlashProgrammer flash = Detected(board);
                flash.Image = new IntelHexFile().Read(Write("a.hex", HEX));
                flash.Program();

                // Clear the bits of the byte at 0x105 behind the programmer's back.
                board.SpiMaster.TransferDataTx(new byte[] { 0x06 }, SpiMaster.SpiMaster.BitOrder.MSB_FIRST, FLASH);
                // After the 0x06 write enable, command 0x02 at address 00 01 05 writes 0x00.
                // Programming can only clear bits, so the 0x05 stored there becomes 0x00.
                board.SpiMaster.TransferDataTx(new byte[] { 0x02, 0x00, 0x01, 0x05, 0x00 }, SpiMaster.SpiMaster.BitOrder.MSB_FIRST, FLASH);

                Exception e = Assert.Throws<Exception>(() => flash.Verify());
                Assert.Equal("The verification has been failed.", e.Message);
                // The exception text points the user to the device dump.
                Assert.Contains(flash.DeviceFile, flash.LastExceptionText);
                string[] device = File.ReadAllLines(flash.DeviceFile);
                string[] image = File.ReadAllLines(flash.ImageFile);
                // Both dumps start with a header giving the hex address and decimal length of the
                // compared range, followed by 16 bytes per line with a trailing space; only offset
                // 5 differs.
                Assert.Equal("address:100 / length: 32", device[0]);
                Assert.Equal("0100: 00 01 02 03 04 00 06 07 08 09 0A 0B 0C 0D 0E 0F ", device[1]);
                Assert.Equal("0100: 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F ", image[1]);
            }
        }

        [Fact]
        public void ReadAllWritesTheWholeChipToTheDumpAndChipEraseClearsIt()
        {
            using (Board board = new Board(StandIn.HOST))
            {
                FlashProgrammer flash = Detected(board);
                flash.Image = new IntelHexFile().Read(Write("a.hex", HEX));
                flash.Program();

                flash.ReadAll();
                string[] dump = File.ReadAllLines(flash.DeviceFile);
                Assert.Equal(0x20000 / 16, dump.Length);
                Assert.Equal("0000: FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF", dump[0]);
                Assert.Equal("0100: 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F", dump[0x10]);

                flash.ChipErase();
                // After ChipErase, the programmed bytes read back as 0xFF.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 32), Read(board, 0x100, 32));

                // A cancelled erase did not finish, and says so.
                flash.Progress += (sender, e) => e.Cancel = true;
                // The handler added just above sets Cancel on every progress report, so this erase
                // throws instead of completing.
                Assert.Equal("The operation has been cancelled.", Assert.Throws<Exception>(() => flash.ChipErase()).Message);
            }
        }
    }
}
