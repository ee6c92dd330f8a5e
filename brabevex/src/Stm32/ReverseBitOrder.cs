namespace brabevex.Stm32
{
    /// <summary>
    /// Mirrors the bit order of bytes, for transfers that go out LSB first.
    /// </summary>
    static class ReverseBitOrder
    {
        /// <summary>
        /// Bit 0 becomes bit 7 and so on; for example, 0x01 gives 0x80 and 0x9F gives 0xF9.
        /// </summary>
        public static byte Reverse(byte data)
        {
            byte result = 0;

            for (int i = 0; i < 8; i++)
            {
                if ((data & (1 << i)) != 0)
                {
                    result |= (byte)(0x80 >> i);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a new array with each byte mirrored on its own; the byte order is kept.
        /// </summary>
        public static byte[] Reverse(byte[] data)
        {
            byte[] result = new byte[data.Length];

            for (int i = 0; i < data.Length; i++)
            {
                result[i] = Reverse(data[i]);
            }

            return result;
        }
    }
}
