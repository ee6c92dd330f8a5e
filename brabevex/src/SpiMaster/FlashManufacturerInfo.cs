namespace brabevex.SpiMaster {
    internal class FlashManufacturerInfo {
        public FlashManufacturerInfo(byte id, string name, FlashDeviceInfo[] devices) {
            Id = id;
            Name = name;
            Devices = devices;
        }

        /// <summary>
        /// Returns the first device whose Id is a prefix of id, or null. Table order therefore
        /// matters: a shorter Id placed before a longer one with the same start will win.
        /// </summary>
        public FlashDeviceInfo SearchDevice(byte[] id) {
            // Every search starts from the 3-byte default; only the ids checked below switch to 4.
            AddressLength = 3;
            foreach (var device in Devices) {
                if (device.Id.Length <= id.Length) {
                    var candidate = true;
                    for (var i = 0; i < device.Id.Length; i++) {
                        if (device.Id[i] != id[i]) {
                            candidate = false;
                            // AddressLength is shared by the whole maker, so a later search
                            // overwrites it.
                            // This reads id[1], so an id of one byte throws here when a compared
                            // entry fails to match.
                            if ((id[0] == 0x02 && id[1] == 0x18) || (id[0] == 0x02 && id[1] == 0x19)) {
                                AddressLength = 4;
                            }
                            break;
                        }
                    }

                    if (candidate) {
                        return device;
                    }
                }
            }

            return null;
        }

        public readonly byte Id;
        public readonly string Name;
        public readonly FlashDeviceInfo[] Devices;
        public int AddressLength { get; private set; }
    }
}
