/*
 * Reads and writes Intel HEX text. Read parses each line with ParseLine, which checks the
 * checksum. It then offsets DATA records by the latest extended linear address and stops at the
 * end-of-file record. MergeRecords then joins records whose addresses are adjacent into DataChunk
 * blocks. Write emits 3000 DATA records whose payloads cycle through four fixed 16-character
 * strings, followed by an end-of-file record.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace brabevex.SpiMaster
{
    public class IntelHexFile
    {
        /// <summary>
        /// The values match the record type field of a HEX line.
        /// </summary>
        private enum RecordType : byte
        {
            DATA = 0x00,
            END_OF_FILE = 0x01,
            EXTENDED_SEGMENT_ADDRESS = 0x02,
            START_SEGMENT_ADDRESS = 0x03,
            EXTENDED_LINEAR_ADDRESS = 0x04,
            START_LINEAR_ADDRESS = 0x05
        }

        private class Record
        {
            public RecordType Type;
            public UInt32 Address;
            public byte[] Data;
        }

        /// <summary>
        /// line_pos is zero-based; the message shows it one-based.
        /// </summary>
        private void ThrowParseException(string msg, int line_pos)
        {
            throw new Exception($"Failed to parse the Intel HEX file at line {line_pos + 1}. {msg}");
        }

        /// <summary>
        /// A line is ':' followed by two hex digits of byte count, four of address, two of type,
        /// two per data byte, and two of checksum, so 11 is the length with no data. A line too
        /// short for its count makes Substring throw, and the catch reports that as invalid data.
        /// </summary>
        private Record ParseLine(string line, int line_pos)
        {
            Record record;
            byte checksum;

            if (line.Length < 11)
            {
                ThrowParseException("The length of the line is invalid.", line_pos);
            }
            if (line[0] != ':')
            {
                ThrowParseException("The start code is missing.", line_pos);
            }

            try
            {
                record = new Record();
                record.Data = new byte[Convert.ToByte(line.Substring(1, 2), 16)];
                record.Address = Convert.ToUInt16(line.Substring(3, 4), 16);
                record.Type = (RecordType)(Convert.ToByte(line.Substring(7, 2), 16));
                for (int i = 0; i < record.Data.Length; i++)
                {
                    record.Data[i] = Convert.ToByte(line.Substring(9 + i * 2, 2), 16);
                }
                checksum = Convert.ToByte(line.Substring(9 + record.Data.Length * 2, 2), 16);
            }
            catch
            {
                ThrowParseException("The line contains invalid data.", line_pos);
                // Never reached, since ThrowParseException always throws; it satisfies definite
                // assignment for record and checksum.
                return null;
            }
            if (CalculateChecksum(record) != checksum)
            {
                ThrowParseException("A checksum error has been detected.", line_pos);
            }

            return record;
        }

        /// <summary>
        /// Takes the two's complement of the byte sum of count, both address bytes, type and data.
        /// For example, :00000001FF sums to 0x01, and ~0x01 + 1 wraps to 0xFF. Only the low 16
        /// address bits are summed, so it must run before a segment is ORed into the address.
        /// </summary>
        private byte CalculateChecksum(Record record)
        {
            byte checksum;

            checksum = (byte)record.Data.Length;
            checksum += (byte)(record.Address & 0xff);
            checksum += (byte)((record.Address >> 8) & 0xff);
            checksum += (byte)record.Type;
            foreach (byte data in record.Data)
            {
                checksum += data;
            }
            checksum = (byte)(~checksum + 1);
            return checksum;
        }

        /// <summary>
        /// Each record is appended to the first chunk that ends exactly at its address; otherwise
        /// it starts a new chunk. For example, a 16-byte chunk at 0x100 absorbs a record at 0x110.
        /// Records are taken in file order, so a record ending where an existing chunk starts
        /// begins its own chunk instead of joining it.
        /// </summary>
        private List<DataChunk> MergeRecords(List<Record> records)
        {
            List<DataChunk> chunks;
            DataChunk chunk;

            chunks = new List<DataChunk>();
            foreach (Record record in records)
            {
                chunk = null;
                for (int i = 0; i < chunks.Count; i++)
                {
                    if ((chunks[i].Address + chunks[i].Data.Count) == record.Address)
                    {
                        chunk = chunks[i];
                        break;
                    }
                }
                if (chunk == null)
                {
                    chunk = new DataChunk();
                    chunk.Address = record.Address;
                    chunks.Add(chunk);
                }
                chunk.Data.AddRange(record.Data);
            }
            return chunks;
        }

        public List<DataChunk> Read(string path)
        {
            StreamReader reader;
            Record record;
            List<Record> records;
            string line;
            int line_pos;
            UInt32 segment;
            bool eof;

            eof = false;
            reader = new StreamReader(path);
            try
            {
                records = new List<Record>();
                line_pos = 0;
                segment = 0;
                while (!eof)
                {
                    line = reader.ReadLine();
                    if (line == null) break;
                    record = ParseLine(line, line_pos);
                    // START_SEGMENT_ADDRESS and START_LINEAR_ADDRESS records have no case, so they
                    // are skipped after their checksum is checked.
                    switch (record.Type)
                    {
                        case RecordType.DATA:
                            // Places the 16-bit record address under the upper bits set by the
                            // last extended linear address record. For example, segment 0x00010000
                            // and address 0x0200 give 0x00010200.
                            record.Address |= segment;
                            records.Add(record);
                            break;

                        case RecordType.END_OF_FILE:
                            // Lines after the end-of-file record are never read.
                            eof = true;
                            break;

                        case RecordType.EXTENDED_SEGMENT_ADDRESS:
                            ThrowParseException("Extended segment addresses are not supported.", line_pos);
                            break;

                        case RecordType.EXTENDED_LINEAR_ADDRESS:
                            // The two data bytes supply address bits 31 to 16.
                            segment = (UInt32)(record.Data[0] << 24) + (UInt32)(record.Data[1] << 16);
                            break;
                    }
                    line_pos++;
                }
            }
            finally
            {
                // The reader is closed even when parsing throws.
                reader.Close();
            }
            return MergeRecords(records);
        }

        /// <summary>
        /// The addresses repeat 0x100, 0x110, 0x120 and 0x130 in turn, so the output holds many
        /// records at each of those four addresses.
        /// </summary>
        public void Write(string path)
        {
            StreamWriter writer;
            RecordType type;
            byte checksum;
            List<Record> records = new List<Record>();
            string line;
            byte count;
            string[] data_strings = { "abcdefghijklmnop",
                                      "qrstuvwxyzabcdef",
                                      "ghijklmnopqrstuv",
                                      "wxyz123456x78990" };
            count = (byte)(data_strings[0].Length);

            type = RecordType.DATA;

            writer = new StreamWriter(path);
            try
            {
                records = new List<Record>();
                int num_lines = 3000;
                for (int i = 0; i <= num_lines - 1; i++)
                {
                    int data_str_offset = i % data_strings.Length;
                    Record record = new Record();
                    // For example, data_str_offset 2 gives 0x100 + 32 = 0x120.
                    record.Address = (UInt32)(0x100 + ((UInt16)(16 * (data_str_offset))));
                    line =
                        ":" +
                        count.ToString("X2") +
                        record.Address.ToString("X4") +
                        ((byte)type).ToString("X2");
                    record.Type = type;
                    record.Data = new byte[count];
                    char[] charArray = data_strings[data_str_offset].ToCharArray();
                    for (int j = 0; j < ((byte)count); j++)
                    {
                        // Each character code is written as two hex digits and also kept in
                        // record.Data, which the checksum needs.
                        byte character = (byte)charArray[j];
                        line += character.ToString("X2");
                        record.Data[j] = character;
                    }

                    checksum = CalculateChecksum(record);

                    line += checksum.ToString("X2");

                    writer.WriteLine(line);
                }
                // The end-of-file record; its checksum FF is the one CalculateChecksum yields for
                // type 01 with no data.
                writer.WriteLine(":00000001FF");
            }

            finally
            {
                writer.Close();
            }
        }
    }
}
