namespace brabevex.Stm32
{
    /// <summary>
    /// Running CRC-8 that starts at 0: polynomial 0x07, MSB first, no reflection and no final XOR.
    /// Over the ASCII bytes "123456789" it gives 0xF4.
    /// </summary>
    static class Crc8
    {
        const byte POLYNOMIAL = 0x07;

        public static void Calculate(byte data, ref byte crc)
        {
            crc ^= data;

            for (int i = 0; i < 8; i++)
            {
                if ((crc & 0x80) != 0)
                {
                    crc = (byte)((crc << 1) ^ POLYNOMIAL);
                }
                else
                {
                    crc = (byte)(crc << 1);
                }
            }
        }

        public static void Calculate(byte[] data, ref byte crc)
        {
            foreach (byte b in data)
            {
                Calculate(b, ref crc);
            }
        }
    }
}
