/*
 * Exception type that only passes its message to Exception.
 */
using System;

namespace brabevex.SpiMaster {
    public class FirmwareVersionException : Exception {
        public FirmwareVersionException(string message)
            : base(message) {
        }
    }
}
