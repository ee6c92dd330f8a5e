/*
 * Fixed description of one SPI flash chip: id bytes, command opcodes, timeouts and geometry.
 * Sector, block and total sizes are derived from these by multiplication.
 */
namespace brabevex.SpiMaster {
    internal class FlashDeviceInfo {
        public FlashDeviceInfo(
            byte[] id, 
            string name, 
            byte cmd_page_program, 
            byte cmd_read, 
            byte cmd_read_status, 
            byte cmd_write_enable, 
            byte cmd_chip_erase, 
            ushort timeout_page_program, 
            uint timeout_chip_erase, 
            int page_size, 
            int pages_per_sector, 
            int sectors_per_block, 
            int blocks
            ) {
            Id = id;
            Name = name;
            CmdPageProgram = cmd_page_program;
            CmdRead = cmd_read;
            CmdReadStatus = cmd_read_status;
            CmdWriteEnable = cmd_write_enable;
            CmdChipErase = cmd_chip_erase;
            TimeoutPageProgram = timeout_page_program;
            TimeoutChipErase = timeout_chip_erase;
            PageSize = page_size;
            PagesPerSector = pages_per_sector;
            SectorsPerBlock = sectors_per_block;
            Blocks = blocks;
        }

        /// <summary>
        /// For the M25P40 entry, 256 bytes × 256 pages gives a sector of 65536 bytes.
        /// </summary>
        public int SectorSize {
            get {
                return PageSize * PagesPerSector;
            }
        }

        /// <summary>
        /// 65536 × 8 sectors gives a block of 524288 bytes.
        /// </summary>
        public int BlockSize {
            get {
                return SectorSize * SectorsPerBlock;
            }
        }

        /// <summary>
        /// 524288 × 1 block gives 524288 bytes. All three sizes are int products.
        /// </summary>
        public int MemorySize {
            get {
                return BlockSize * Blocks;
            }
        }

        /// <summary>
        /// FlashManufacturerInfo.SearchDevice matches this as a prefix of the id read from the
        /// chip.
        /// </summary>
        public readonly byte[] Id;
        public readonly string Name;
        public readonly byte CmdPageProgram;
        public readonly byte CmdRead;
        public readonly byte CmdReadStatus;
        public readonly byte CmdWriteEnable;
        public readonly byte CmdChipErase;
        public readonly ushort TimeoutPageProgram;
        public readonly uint TimeoutChipErase;
        public readonly int PageSize;
        public readonly int PagesPerSector;
        public readonly int SectorsPerBlock;
        public readonly int Blocks;
    }
}
