/*
 * Abstract byte-stream port implemented by the TCP and UART classes: subclasses provide reading,
 * writing and status, and call OnDataReceived to raise DataReceived when new bytes have arrived.
 */
using System;

namespace brabevex.Stm32
{
    abstract class Port : IDisposable
    {
        public abstract void Dispose();

        public event EventHandler<EventArgs> DataReceived;

        public abstract string PortName
        {
            get;
        }

        public abstract int Read(byte[] buf);

        public abstract void Write(byte[] buf);

        public abstract bool IsOpen
        {
            get;
        }

        public abstract int BytesToRead
        {
            get;
        }

        protected void OnDataReceived()
        {
            if (DataReceived != null)
            {
                DataReceived(this, EventArgs.Empty);
            }
        }
    }
}
