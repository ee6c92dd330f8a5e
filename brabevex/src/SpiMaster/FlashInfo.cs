/*
 * Static table of the known flash makers, built once. SearchManufacturer returns the first entry
 * whose Id equals the byte, or null when none matches. Each maker is a single shared instance, so
 * the AddressLength it holds is shared too.
 */
namespace brabevex.SpiMaster {
    internal static class FlashInfo {
        public static readonly FlashManufacturerInfo[] Manufacturers;

        static FlashInfo() {
            Manufacturers = new FlashManufacturerInfo[] {
                new FlashManufacturerInfoAmic(),
                new FlashManufacturerInfoAtmel(),
                new FlashManufacturerInfoMacronix(),
                new FlashManufacturerInfoSgsThomson(),
                new FlashManufacturerInfoSpansion()
            };
        }

        public static FlashManufacturerInfo SearchManufacturer(byte id) {
            foreach (var manufacturer in Manufacturers) {
                if (manufacturer.Id == id) {
                    return manufacturer;
                }
            }

            return null;
        }
    }
}
