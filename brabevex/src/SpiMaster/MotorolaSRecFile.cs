/*
 * Parses a Motorola S-record text file into runs of contiguous data. Read passes each line to
 * ParseLine, which checks the start code, record type, byte count and checksum and throws an
 * exception naming the 1-based line on any error. Only data records (S1, S2, S3) are kept.
 * MergeRecords then appends each record to a chunk that ends exactly at the record's address, or
 * starts a new chunk, and returns the chunks as address-plus-bytes lists.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace brabevex.SpiMaster
{
    public class MotorolaSRecFile
    {
        /// <summary>
        /// One parsed line: the type digit, the address widened to 32 bits, and the data bytes
        /// without the count, address or checksum.
        /// </summary>
        private class Record
        {
            public RecordType Type;
            public UInt32 Address;
            public Byte[] Data;
        }

        /// <summary>
        /// Each value equals the digit after 'S'. Digits 4 and 6 and anything above 9 have no
        /// member, so ParseLine rejects them.
        /// </summary>
        private enum RecordType : byte
        {
            BLOCK_HEADER = 0,
            DATA_SEQUENCE_2 = 1,
            DATA_SEQUENCE_3 = 2,
            DATA_SEQUENCE_4 = 3,
            RECORD_COUNT = 5,
            END_OF_BLOCK_4 = 7,
            END_OF_BLOCK_3 = 8,
            END_OF_BLOCK_2 = 9
        }

        /// <summary>
        /// Always throws; line_pos is zero-based, so the message shows line_pos + 1.
        /// </summary>
        private void ThrowParseException(string msg, int line_pos)
        {
            throw new Exception(string.Format("Failed to parse the Motorola SREC file at line {0}. {1}", line_pos + 1, msg));
        }

        private Record ParseLine(string line, int line_pos)
        {
            // Ten characters is the shortest S0/S1/S5/S9 line: 'S', type, two count digits, four
            // address digits and two checksum digits. The longer address forms are checked by the
            // substring reads below.
            if (line.Length < 10)
            {
                ThrowParseException("The length of the line is invalid.", line_pos);
            }
            if (line[0] != 'S')
            {
                ThrowParseException("The start code is missing.", line_pos);
            }

            //create record
            Record record = new Record();

            byte checksum;
            try
            {
                // Reads a single hex digit; 'A' gives 10, which matches no member and falls to the
                // default case.
                record.Type = (RecordType)Convert.ToByte(line.Substring(1, 1), 16);

                int pos;
                switch (record.Type)
                {
                    case RecordType.BLOCK_HEADER:
                    case RecordType.DATA_SEQUENCE_2:
                    case RecordType.RECORD_COUNT:
                    case RecordType.END_OF_BLOCK_2:
                        // The count byte covers address, data and checksum, so the data length is
                        // count minus the address bytes minus one. Example: an S1 count of 0x13
                        // (19) minus 2 address bytes and 1 checksum byte gives 16 data bytes, read
                        // from position 8.
                        record.Data = new Byte[Convert.ToByte(line.Substring(2, 2), 16) - 3];
                        record.Address = Convert.ToUInt16(line.Substring(4, 4), 16);
                        pos = 8;
                        break;
                    case RecordType.DATA_SEQUENCE_3:
                    case RecordType.END_OF_BLOCK_3:
                        record.Data = new Byte[Convert.ToByte(line.Substring(2, 2), 16) - 4];
                        record.Address = Convert.ToUInt32(line.Substring(4, 6), 16);
                        pos = 10;
                        break;
                    case RecordType.DATA_SEQUENCE_4:
                    case RecordType.END_OF_BLOCK_4:
                        record.Data = new Byte[Convert.ToByte(line.Substring(2, 2), 16) - 5];
                        record.Address = Convert.ToUInt32(line.Substring(4, 8), 16);
                        pos = 12;
                        break;
                    default:
                        ThrowParseException("The line uses an invalid record type.", line_pos);
                        // ThrowParseException never returns; this return only satisfies C#'s rule
                        // that pos is assigned and every path returns.
                        return null;
                }

                //read data segment
                for (int i = 0; i < record.Data.Length; i++)
                {
                    record.Data[i] = Convert.ToByte(line.Substring(pos, 2), 16);
                    pos += 2;
                }

                // The checksum digits follow the data directly; any characters after them are
                // ignored.
                checksum = Convert.ToByte(line.Substring(pos, 2), 16);
            }
            catch (SystemException)
            {
                // A line too short for its count makes Substring throw
                // ArgumentOutOfRangeException, bad hex throws FormatException, and a count below
                // the address size gives a negative array length (OverflowException). All three
                // are SystemException and become a parse error for this line.
                ThrowParseException("The line contains invalid data.", line_pos);
                return null;
            }

            if (CalculateChecksum(record) != checksum)
            {
                ThrowParseException("A checksum error has been detected.", line_pos);
            }

            return record;
        }

        /// <summary>
        /// Recomputes the checksum from the parsed fields. It adds the count byte rebuilt from
        /// Data.Length, all four address bytes (the upper ones are zero for shorter addresses) and
        /// each data byte, modulo 256, then inverts the sum. Example: S1 at 0x1000 with data 0x12
        /// sums 0x04 + 0x10 + 0x00 + 0x12 = 0x26, giving 0xD9.
        /// </summary>
        private Byte CalculateChecksum(Record record)
        {
            Byte checksum = 0;

            switch (record.Type)
            {
                case RecordType.BLOCK_HEADER:
                case RecordType.DATA_SEQUENCE_2:
                case RecordType.RECORD_COUNT:
                case RecordType.END_OF_BLOCK_2:
                    checksum += (Byte)(record.Data.Length + 3);
                    break;
                case RecordType.DATA_SEQUENCE_3:
                case RecordType.END_OF_BLOCK_3:
                    checksum += (Byte)(record.Data.Length + 4);
                    break;
                case RecordType.DATA_SEQUENCE_4:
                case RecordType.END_OF_BLOCK_4:
                    checksum += (Byte)(record.Data.Length + 5);
                    break;
            }

            checksum += (Byte)(record.Address & 0xFF);
            checksum += (Byte)((record.Address >> 8) & 0xFF);
            checksum += (Byte)((record.Address >> 16) & 0xFF);
            checksum += (Byte)((record.Address >> 24) & 0xFF);

            foreach (Byte data in record.Data)
            {
                checksum += data;
            }

            checksum = (Byte)~checksum;

            return checksum;
        }

        /// <summary>
        /// Appends each record to the first chunk whose end address equals the record's start,
        /// otherwise opens a new chunk. Example: 16 bytes at 0x100 then 16 at 0x110 form one
        /// 32-byte chunk at 0x100, and a record at 0x200 starts a second. A record that ends just
        /// before an existing chunk is not joined to it, and chunks are never merged with each
        /// other afterwards.
        /// </summary>
        private List<DataChunk> MergeRecords(List<Record> records)
        {
            //initialize data block array
            List<DataChunk> blocks = new List<DataChunk>();

            //iterate through records
            DataChunk block;
            foreach (Record record in records)
            {
                //find target block
                block = null;
                for (int i = 0; i < blocks.Count; i++)
                {
                    // The sum is taken as long so that a chunk ending at the top of the 32-bit
                    // range does not wrap around and match address 0.
                    if (((long)blocks[i].Address + blocks[i].Data.Count) == (long)record.Address)
                    {
                        block = blocks[i];
                        break;
                    }
                }

                //create new block?
                if (block == null)
                {
                    block = new DataChunk();
                    block.Address = record.Address;
                    blocks.Add(block);
                }

                //add data to block
                block.Data.AddRange(record.Data);
            }

            return blocks;
        }

        public List<DataChunk> Read(string path)
        {
            //open file
            StreamReader file = new StreamReader(path);

            // Zero-based count of lines read, used only to place error messages.
            int pos = 0;
            try
            {
                //parse all lines
                List<Record> records = new List<Record>();
                while (true)
                {
                    //read a line
                    string line = file.ReadLine();
                    // Reading stops only at end of file. A blank line in between is still parsed
                    // and fails the length check.
                    if (line == null)
                        break;

                    //parse line
                    Record record = ParseLine(line, pos);
                    // Header, count and end records are validated like any other line but are
                    // dropped; only data records reach MergeRecords.
                    switch (record.Type)
                    {
                        case RecordType.DATA_SEQUENCE_2:
                        case RecordType.DATA_SEQUENCE_3:
                        case RecordType.DATA_SEQUENCE_4:
                            records.Add(record);
                            break;
                        default:
                            break;
                    }

                    pos++;
                }
                return MergeRecords(records);
            }
            finally
            {
                // Closes the reader whether parsing finishes or throws.
                file.Close();
            }
        }
    }
}
