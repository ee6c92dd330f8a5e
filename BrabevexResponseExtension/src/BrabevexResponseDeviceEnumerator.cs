/*
 * Lists the board ports found on the system and wraps each one in a BrabevexResponseDevice. Each
 * call reads AvailablePorts again, so counts and indices follow the current port list. Devices are
 * cached by port name, so asking again for the same port gives back the same object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrabevexResponseExtension
{
    [Guid("55a78303-f1b5-4e48-9dc7-334044aef789")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BrabevexResponseDeviceEnumerator: IResponseDeviceEnumerator
    {
        public BrabevexResponseDeviceEnumerator()
        {
            m_devices = new Dictionary<string, BrabevexResponseDevice>();
            m_last_error = "";
        }

        private Dictionary<string, BrabevexResponseDevice> m_devices;
        private string m_last_error;

        public uint getDeviceCount()
        {
            try
            {
                // The port list is not kept, so this count can differ from the list that a later
                // getDevice sees.
                return (uint)brabevex.SpiMaster.Board.AvailablePorts.Length;
            }
            catch (Exception e)
            {
                m_last_error = e.Message;
                throw;
            }
        }

        public IResponseDevice getDevice(uint index)
        {
            try
            {
                var ports = brabevex.SpiMaster.Board.AvailablePorts;
                // An index past the current list raises ArgumentException, and its message is
                // stored for getLastError.
                if (index >= ports.Length)
                    throw new ArgumentException("The specified device does not exist.");
                var p = ports[index];
                // The cache is keyed by port name, not by index, so a port keeps its device object
                // even if its position in the list changes.
                if (!m_devices.ContainsKey(p))
                    m_devices[p] = new BrabevexResponseDevice(p);
                return m_devices[p];
            }
            catch (Exception e)
            {
                m_last_error = e.Message;
                throw;
            }
        }

        public string getLastError()
        {
            return m_last_error;
        }
    }
}
