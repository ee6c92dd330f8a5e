/*
 * A console program that connects to a board at the given host and prints its identity. It then
 * programs an SPI flash whose chip select is the first GPIO pin from an Intel hex or S-record
 * image, and reads the whole chip into a file. The image is set before Program and DeviceFile
 * before ReadAll. Wrong arguments return 2 and success returns 0; exceptions are not caught.
 */
using System;
using brabevex.SpiMaster;

namespace brabevex.Examples
{
    /// <summary>
    /// Programs an SPI flash chip on chip select pin index 0 from a .hex or .srec image, verifies
    /// it and dumps the whole chip. Usage: FlashExample.exe host image dump
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: FlashExample.exe <host> <image.hex|image.srec> <dump.txt>");
                return 2;
            }

            using (Board board = new Board(args[0]))
            {
                Console.WriteLine("Firmware version: {0}", board.FirmwareVersion);
                Console.WriteLine("Serial number: {0:X12}", board.SerialNumber);
                Console.WriteLine("Device name: \"{0}\"", board.DeviceName);

                bool[] chip_select = new bool[board.Gpio.Count];
                // Only pin index 0 is marked as chip select; every other entry stays false.
                chip_select[0] = true;
                FlashProgrammer flash = new FlashProgrammer(board, chip_select);
                Console.WriteLine("Flash device: {0}", flash.DetectFlashDevice());

                // EndsWith is case-sensitive here, so a name ending in ".SREC" is read as Intel
                // hex.
                if (args[1].EndsWith(".srec"))
                { flash.Image = new MotorolaSRecFile().Read(args[1]); }
                else
                { flash.Image = new IntelHexFile().Read(args[1]); }

                int reported = -1;
                flash.Progress += (sender, e) =>
                {
                    // Integer division rounds down: 37 of 200 messages gives 18. A count of zero
                    // gives 0 instead of dividing by zero.
                    int percent = e.NumberOfMessages > 0 ? e.ExecutedMessages * 100 / e.NumberOfMessages : 0;
                    // A line is printed only when the whole percentage changes, so at most about
                    // 101 lines appear.
                    if (percent != reported) Console.WriteLine("Progress: {0}/{1} messages ({2}%)", e.ExecutedMessages, e.NumberOfMessages, percent);
                    reported = percent;
                };
                flash.Program();
                Console.WriteLine("Erased, programmed and verified.");

                flash.DeviceFile = args[2];
                flash.ReadAll();
                Console.WriteLine("Flash contents written to {0}.", args[2]);
            }
            return 0;
        }
    }
}
