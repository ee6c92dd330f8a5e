/*
 * Board event payload: an error code plus an untyped Data object.
 */
using System;

namespace brabevex.SpiMaster {
    public class EventArgs : System.EventArgs {
        public ErrorCode Error;
        public object Data;
    }
}
