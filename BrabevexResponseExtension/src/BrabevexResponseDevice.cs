/*
 * Describes one board port to the host: its name, twelve named buttons and two absolute axes. It
 * also hands out the active device that does the actual reading. No board is opened until acquire
 * is called, and later calls reuse that same active device. The properties methods are empty or
 * return fixed values.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrabevexResponseExtension
{
    [Guid("5e9487d8-7ecb-4a83-9bb7-272bd4e8ea87")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BrabevexResponseDevice: IResponseDevice
    {
        public BrabevexResponseDevice(string port)
        {
            m_last_error = "";
            m_port = port;
        }

        private string m_last_error;
        private string m_port;
        /// <summary>
        /// This stays null until the first acquire call and is never reset.
        /// </summary>
        private BrabevexActiveResponseDevice m_active_response_device;

        public string getName()
        {
            return "brabevex SPI Master: " + m_port;
        }

        public byte getPropertiesViewable()
        {
            return 0;
        }

        public void showProperties(IntPtr parentWindow)
        {
        }

        public void setDefaults()
        {
        }

        public string getProperties()
        {
            return "";
        }

        public void setProperties(string parameters)
        {
        }

        public uint getButtonCount()
        {
            // Twelve buttons means six pins, each with a press index and a release index.
            return 12;
        }

        public void getButtonNames([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] names, ref uint size)
        {
            // With size 4 the names are "Button 0", "Button 0 (up)", "Button 1" and "Button 1
            // (up)", and size stays 4. Any size above 12 is cut to 12.
            uint buttonCount = Math.Min(size, getButtonCount());
            for (UInt32 i = 0; i < buttonCount; ++i)
            {
                // Even indices are presses and odd ones are releases of the same pin, matching the
                // index scheme in BrabevexActiveResponseDevice.
                if (i % 2 == 0)
                    names[i] = String.Format("Button {0}", i / 2);
                else
                    names[i] = String.Format("Button {0} (up)", i / 2);
            }
            size = buttonCount;
        }

        /// <summary>
        /// useButtons and useAxes are ignored. Every call returns the same instance, so all callers
        /// share one queue and one board.
        /// </summary>
        public IActiveResponseDevice acquire(byte useButtons, byte useAxes)
        {
            try
            {
                if (m_active_response_device == null)
                {
                    m_active_response_device = new BrabevexActiveResponseDevice(m_port);
                }
                return m_active_response_device;
            }
            catch (Exception e)
            {
                // A failure while building the active device, such as opening the port, is
                // recorded here and rethrown. The field stays null, so the next acquire tries
                // again.
                m_last_error = e.Message;
                throw;
            }
        }

        public void getAxisCount(out uint count, out AxisType type)
        {
            // The two absolute axes match the two ADC readings from pollAxisPositions.
            count = 2;
            type = AxisType.AT_ABSOLUTE;
        }

        public void getAxisNames([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] names, ref uint size)
        {
            uint realCount = Math.Min(size, 2);
            for (UInt32 i = 0; i < realCount; ++i)
            {
                names[i] = String.Format("Axis {0}", i);
            }
            size = realCount;
        }

        public string getLastError()
        {
            return m_last_error;
        }
    }
}
