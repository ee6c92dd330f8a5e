/*
 * Finds the serial port names of Windows USB CDC devices with a given vendor and product id. It
 * reads the device instances listed in the registry under the USB enumeration key for those ids,
 * extracts the COM name from each instance's FriendlyName, and finally keeps only the names that
 * SerialPort currently reports as present.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Microsoft.Win32;

namespace brabevex.Stm32
{
    class UsbCdcPorts
    {
        public static List<string> GetFriendlyNameOfInstalledUsbCdcPorts(uint usb_vid, uint usb_pid)
        {
            string path;
            List<string> friendly_names;
            RegistryKey key;
            RegistryKey sub_key;
            string friendly_name;

            friendly_names = new List<string>();

            // Ids are written as four uppercase hex digits: vid 0x1A and pid 0x2B give
            // VID_001A&PID_002B.
            path = string.Format(@"SYSTEM\CurrentControlSet\Enum\USB\VID_{0:X4}&PID_{1:X4}", usb_vid, usb_pid);

            // Opened read-only; a missing key yields null and so an empty list.
            key = Registry.LocalMachine.OpenSubKey(path);
            if (key == null)
            {
                return friendly_names;
            }

            // Each subkey is one device instance of these ids.
            foreach (string sub_key_name in key.GetSubKeyNames())
            {
                sub_key = key.OpenSubKey(sub_key_name);
                if (sub_key == null)
                {
                    continue;
                }

                // The empty default and a non-string value, which the as cast turns into null, are
                // both skipped.
                friendly_name = sub_key.GetValue("FriendlyName", "") as string;
                sub_key.Close();
                if (string.IsNullOrEmpty(friendly_name))
                {
                    continue;
                }

                friendly_names.Add(friendly_name);
            }
            key.Close();

            friendly_names.Sort();

            return friendly_names;
        }

        public static List<string> GetNameOfInstalledUsbCdcPorts(uint usb_vid, uint usb_pid)
        {
            List<string> friendly_names;
            List<string> port_names;
            int com_index;
            int bracket_index;
            string port_name;

            port_names = new List<string>();

            friendly_names = GetFriendlyNameOfInstalledUsbCdcPorts(usb_vid, usb_pid);

            foreach (string friendly_name in friendly_names)
            {
                // Uses the last "COM" in the name, so a description that itself contains "COM"
                // before the port, such as "Virtual COM Port (COM3)", still yields "COM3".
                com_index = friendly_name.LastIndexOf("COM");
                if (com_index == -1)
                {
                    continue;
                }

                // Takes the text from COM up to the next ')': "Device (COM12)" yields "COM12", and
                // a name with no closing bracket after COM is skipped.
                bracket_index = friendly_name.IndexOf(')', com_index);
                if (bracket_index == -1)
                {
                    continue;
                }

                port_name = friendly_name.Substring(com_index, bracket_index - com_index);

                port_names.Add(port_name);
            }

            // Sorting compares text, so COM10 comes before COM9.
            port_names.Sort();

            return port_names;
        }

        public static List<string> GetNameOfAvailableUsbCdcPorts(uint usb_vid, uint usb_pid)
        {
            List<string> installed_port_names;
            List<string> available_port_names;
            string[] available_port_array;

            installed_port_names = GetNameOfInstalledUsbCdcPorts(usb_vid, usb_pid);

            // Only ports present now; an installed device that is unplugged is missing here.
            available_port_array = SerialPort.GetPortNames();

            available_port_names = new List<string>();

            foreach (string installed_port_name in installed_port_names)
            {
                foreach (string available_port_name in available_port_array)
                {
                    // Exact, case-sensitive match; the first match adds the installed name and
                    // ends the inner search.
                    if (available_port_name == installed_port_name)
                    {
                        available_port_names.Add(installed_port_name);
                        break;
                    }
                }
            }

            available_port_names.Sort();

            return available_port_names;
        }
    }
}
