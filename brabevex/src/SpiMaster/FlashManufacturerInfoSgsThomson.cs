/*
 * Registers maker 0x20 with one device, the M25P40, matched by the id prefix 0x20 0x13.
 */
namespace brabevex.SpiMaster {
    internal class FlashManufacturerInfoSgsThomson : FlashManufacturerInfo {
        public FlashManufacturerInfoSgsThomson()
            : base(0x20, "SGS/Thomson", new FlashDeviceInfo[] {
                new FlashDeviceInfo(new byte[] { 0x20, 0x13 }, "M25P40", 
                    0x02, 0x03, 0x05, 0x06, 0xC7, 0x05, 10000, 0x100, 0x100, 0x08, 0x01)
            }) {
        }
    }
}
