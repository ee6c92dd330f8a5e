using System.Collections.Generic;
using System.Linq;

namespace brabevex.SpiMaster
{
    /// <summary>
    /// Represents a data chunk with a certain address. Consecutive data are packeged 
    /// into DataChunks.
    /// </summary>
    public class DataChunk
    {
        public uint Address;
        public List<byte> Data;

        public DataChunk()
        {
            Data = new List<byte>();
        }

        /// <summary>
        /// The device can only be written to and read from in aligned chunks of the given size. When we
        /// write data to individual addresses, we take on the responsibility to seperate 
        /// the data into alinged chunks.
        /// </summary>
        public List<DataChunk> SplitWithAlignment(int size)
        {
            var l = new List<DataChunk>();
            var current = new DataChunk();
            current.Address = Address;
            for (int i = 0; i < Data.Count; i++)
            {
                current.Data.Add(Data[i]);
                // Closes a chunk on the last byte of each aligned block, e.g. size 4 from address
                // 6 with 5 bytes gives [6,7] and [8..10].
                if ((Address + i) % size == size - 1)
                {
                    l.Add(current);
                    current = new DataChunk();
                    // Address + i is long, so the next start address must be cast back to uint.
                    current.Address = (uint)(Address + i + 1); //unsigned int needs to be casted
                }
            }
            // Keeps the trailing partial chunk; empty Data yields an empty list.
            if (current.Data.Count > 0)
                l.Add(current);
            return l;
        }
    }
}
