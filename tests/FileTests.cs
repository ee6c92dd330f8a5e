/*
 * Checks the file readers and helpers without a device: Intel HEX and Motorola SREC parsing into
 * DataChunk lists, Intel HEX writing, the binary firmware image format,
 * DataChunk.SplitWithAlignment and the internal Crc8. xUnit builds a new instance for each test,
 * so each test gets its own temporary file from Path.GetTempFileName, which Dispose deletes
 * afterwards. Write overwrites that file with the given lines and returns its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using brabevex.SpiMaster;
using Xunit;

namespace brabevex.Tests
{
    public class FileTests : IDisposable
    {
        readonly string m_path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(m_path);
        }

        string Write(params string[] lines)
        {
            File.WriteAllLines(m_path, lines);
            return m_path;
        }

        [Fact]
        public void IntelHexAppliesTheExtendedLinearAddress()
        {
            // Record type 04 sets the upper 16 address bits to 0x0001, so the 5-byte data record
            // at offset 0x0010 lands at 0x10010. The end-of-file record 01 stops reading, so the
            // copy after it adds nothing and a single chunk remains.
            List<DataChunk> chunks = new IntelHexFile().Read(Write(":020000040001F9", ":0500100048454C4C4F77", ":00000001FF", ":0500100048454C4C4F77"));
            DataChunk chunk = Assert.Single(chunks);
            Assert.Equal(0x10010u, chunk.Address);
            Assert.Equal("HELLO", Encoding.ASCII.GetString(chunk.Data.ToArray()));
        }

        [Fact]
        public void IntelHexRefusesBadChecksumsAndSegmentAddresses()
        {
            Exception e = Assert.Throws<Exception>(() => new IntelHexFile().Read(Write(":0500100048454C4C4F78")));
            Assert.Equal("Failed to parse the Intel HEX file at line 1. A checksum error has been detected.", e.Message);
            e = Assert.Throws<Exception>(() => new IntelHexFile().Read(Write(":020000021000EC")));
            Assert.EndsWith("Extended segment addresses are not supported.", e.Message);
            e = Assert.Throws<Exception>(() => new IntelHexFile().Read(Write("0500100048454C4C4F77")));
            Assert.EndsWith("The start code is missing.", e.Message);
        }

        [Fact]
        public void IntelHexWriteProducesAFileThatReadsBack()
        {
            new IntelHexFile().Write(m_path);
            List<DataChunk> chunks = new IntelHexFile().Read(m_path);
            // 3000 records of the four 16-byte strings at 0x100 to 0x130 join into 750 chunks.
            Assert.Equal(750, chunks.Count);
            // Every chunk starts at 0x100, because a record at 0x100 that follows one ending at
            // 0x140 begins a new chunk instead of merging.
            Assert.All(chunks, c => Assert.Equal(0x100u, c.Address));
            // The first chunk holds the 64 bytes of its four records in order.
            Assert.Equal("abcdefghijklmnopqrstuvwxyzabcdefghijklmnopqrstuvwxyz123456x78990", Encoding.ASCII.GetString(chunks[0].Data.ToArray()));
        }

        [Fact]
        public void SrecReadsS1S2AndS3RecordsIntoChunks()
        {
            // S1, S2 and S3 carry 16-, 24- and 32-bit addresses. The S2 data at 0x10000 and the S3
            // data at 0x10002 touch, so they join into one chunk, while the S1 data at 0x200 stays
            // separate. S0 and S9 add no data.
            List<DataChunk> chunks = new MotorolaSRecFile().Read(Write(
                "S00600004844521B", "S107020001020304EC", "S2060100000506ED", "S307000100020708E6", "S9030000FC"));
            Assert.Equal(2, chunks.Count);
            Assert.Equal(0x200u, chunks[0].Address);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, chunks[0].Data);
            Assert.Equal(0x10000u, chunks[1].Address);
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, chunks[1].Data);
        }

        [Fact]
        public void SrecRefusesBadChecksumsAndRecordTypes()
        {
            Exception e = Assert.Throws<Exception>(() => new MotorolaSRecFile().Read(Write("S00600004844521B", "S107020001020304ED")));
            Assert.Equal("Failed to parse the Motorola SREC file at line 2. A checksum error has been detected.", e.Message);
            // S4 is not a record type the reader accepts.
            e = Assert.Throws<Exception>(() => new MotorolaSRecFile().Read(Write("S40600004844521B")));
            Assert.StartsWith("Failed to parse the Motorola SREC file at line 1.", e.Message);
        }

        static byte[] FirmwareImage(int pages)
        {
            // The layout follows from the assertions below: 18 header bytes, then pages of 2054
            // bytes each. The product id starts at offset 0, the DateTime ticks fill offsets 8 to
            // 15, and bytes 16 and 17 give major and minor, here 0.16.
            byte[] image = new byte[18 + pages * 2054];
            Encoding.ASCII.GetBytes("SPI").CopyTo(image, 0);
            BitConverter.GetBytes(new DateTime(2020, 1, 2, 3, 4, 5).Ticks).CopyTo(image, 8);
            image[16] = 0;
            image[17] = 16;
            // Fills every page with its one-based index, so page 0 holds 1s and page 1 holds 2s; i
            // = 18 + 2054 is the first byte of value 2.
            for (int i = 18; i < image.Length; i++) image[i] = (byte)((i - 18) / 2054 + 1);
            return image;
        }

        [Fact]
        public void FirmwareReadsTheHeaderAndThePages()
        {
            File.WriteAllBytes(m_path, FirmwareImage(2));
            Firmware firmware = new Firmware(m_path);
            Assert.Equal("SPI", firmware.ProductId);
            Assert.Equal(new Version(0, 16), firmware.Version);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), firmware.DateTime);
            Assert.Equal(2, firmware.FlashPageCount);
            // GetFlashPage counts from zero, so index 1 returns the 2s and index 2 is past the end
            // of a two-page image.
            Assert.Equal(Enumerable.Repeat((byte)2, 2054), firmware.GetFlashPage(1));
            Assert.Throws<ArgumentException>(() => firmware.GetFlashPage(2));

            // One byte short leaves a length that is not 18 plus whole pages, and the constructor
            // refuses it.
            File.WriteAllBytes(m_path, FirmwareImage(2).Skip(1).ToArray());
            Assert.Throws<ArgumentException>(() => new Firmware(m_path));
        }

        [Fact]
        public void SplitWithAlignmentClosesAChunkAtEveryBoundary()
        {
            // The chunk covers addresses 6 to 13; with alignment 4 it is cut at 8 and 12, giving
            // 6..7, 8..11 and 12..13.
            DataChunk chunk = new DataChunk { Address = 6 };
            chunk.Data.AddRange(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            List<DataChunk> parts = chunk.SplitWithAlignment(4);
            Assert.Equal(new uint[] { 6, 8, 12 }, parts.Select(p => p.Address));
            Assert.Equal(new[] { 2, 4, 2 }, parts.Select(p => p.Data.Count));
            // An empty chunk yields no parts at all.
            Assert.Empty(new DataChunk().SplitWithAlignment(4));
        }

        [Fact]
        public void Crc8OfTheCheckStringIsF4()
        {
            // Crc8 is internal to the library; the UART port that uses it needs a serial device.
            Type crc8 = typeof(Board).Assembly.GetType("brabevex.Stm32.Crc8");
            // args[1] carries the initial CRC value in and receives the result through the ref
            // parameter.
            object[] args = { Encoding.ASCII.GetBytes("123456789"), (byte)0 };
            // MakeByRefType picks the overload whose second parameter is ref byte, and Invoke
            // copies the changed value back into args.
            crc8.GetMethod("Calculate", new[] { typeof(byte[]), typeof(byte).MakeByRefType() }).Invoke(null, args);
            Assert.Equal((byte)0xF4, args[1]);
        }
    }
}
