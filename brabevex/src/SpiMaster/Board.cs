using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using brabevex.Stm32;
using System.Threading;


namespace brabevex.SpiMaster
{
    /// <summary>
    /// One connection to the adapter. Replies are parsed on the port's receive thread. Each is
    /// raised as an event, handed to Gpio or SpiMaster, or queued for the thread that sent the
    /// matching command.
    /// </summary>
    public class Board : IDisposable
    {

        #region private members

        internal const string DEVICE_NAME = "SPI Master";

        const UInt32 USB_VID = 0x0D06;
        const UInt32 USB_PID = 0x0389;

        Version SUPPORTED_FIRMWARE_VERSION_MIN = new Version(0, 15);
        Version SUPPORTED_FIRMWARE_VERSION_MAX = new Version(0, int.MaxValue);

        Port m_port;

        readonly object m_event_lock;
        
        bool m_ignore_rx_data;

        /// <summary>
        /// Contains bytes which have been received from the device, but are not yet a complete message.
        /// </summary>
        readonly List<byte> m_rx_buf;

        /// <summary>
        /// Contains received message where the last bytes have arrived, but the message has not been "taken out" by a command sender.
        /// </summary>
        readonly List<ReplyMessage> m_rx_msg;

        /// <summary>
        /// Is signaled when a new message is received that has not been an answer to a command.
        /// </summary>
        readonly AutoResetEvent m_new_rx_msg_event;

        UInt32 m_bytes_transmitted;
        UInt32 m_bytes_received;
        DateTime m_timestamp_last_rx_msg;

        Gpio m_gpio;
        SpiMaster m_spi_master;

        bool m_bootloader_running;
        Version m_firmware_version;
        UInt64 m_device_snr;

        UInt16 m_voltage_vcc;
        UInt16 m_voltage_adc1;
        UInt16 m_voltage_adc2;

        UInt16 m_voltage_reported_vcc;
        UInt16 m_voltage_reported_adc1;
        UInt16 m_voltage_reported_adc2;
        UInt16 m_voltages_changed_threshold;

        int m_async_pause_cnt;

        /// <summary>
        /// With firmware_updating set, the firmware version is not checked and a running bootloader
        /// is accepted. Gpio, SpiMaster and voltage reporting are then never set up, so those
        /// properties return null on such an instance.
        /// </summary>
        Board(string port, bool firmware_updating)
        {
            m_event_lock = new object();

            m_ignore_rx_data = true;
            m_rx_buf = new List<byte>();
            m_rx_msg = new List<ReplyMessage>();
            m_new_rx_msg_event = new AutoResetEvent(false);

            m_voltages_changed_threshold = 50;

            m_async_pause_cnt = 0;


            // Names starting with "COM" are serial ports: USB when they match the vendor and
            // product id, otherwise a UART at 115200 baud. Any other name is handed to
            // NetworkPort.
            if (port.StartsWith("COM"))
            {
                if (IsUsbPort(port))
                { m_port = new UsbSerialPort(port); }
                else
                { m_port = new UartSerialPort(port, 115200); }
            }
            else
            { m_port = new NetworkPort(port); }
            m_port.DataReceived += m_port_DataReceived;

            try
            {
                // Just to check if there is really a device present.
                if (!firmware_updating)
                { GetInfo(true); }
                else
                { GetInfo(false); }


                if (m_bootloader_running)
                {
                    if (!firmware_updating)
                    { throw new FirmwareVersionException(String.Format("No application firmware is running on the {0}.", DEVICE_NAME)); }
                    else
                    { return; }
                }

                // Reached only while the application firmware runs, in both modes, and always
                // before the voltage reporting is configured.
                Reset();

                // Initializations that don't work while updating the firmware.
                if (firmware_updating) return;
                // Sets the reporting value to 100. The resulting EVENT_EXTERNAL_VOLTAGES messages
                // are consumed in OnEvent.
                ExternalVoltagesReporting = 100;
                m_gpio = new Gpio(this);
                m_spi_master = new SpiMaster(this);

            }
            catch
            {
                // On any failure the port is closed, so a rejected device is not left open; the
                // original exception is rethrown.
                if (m_port != null)
                {
                    m_port.Dispose();
                    m_port = null;
                }
                throw;
            }
        }

        #endregion



        #region public members

        public Board(string port)
            : this(port, false)
        {
        }

        /// <summary>
        /// Errors from Reset are swallowed so the port is still closed when the device is gone. A
        /// second call does nothing because m_port is then null.
        /// </summary>
        public void Dispose()
        {
            if (m_port != null)
            {
                try { Reset(); }
                catch { }

                m_port.Dispose();
                m_port = null;

                Thread.Sleep(100);
            }
        }

        public static string[] AvailableUsbPorts
        {
            get { return UsbCdcPorts.GetNameOfAvailableUsbCdcPorts(USB_VID, USB_PID).ToArray(); }
        }

        static bool IsUsbPort(string port)
        {
            return brabevex.Stm32.UsbCdcPorts.GetNameOfAvailableUsbCdcPorts(USB_VID, USB_PID).Contains(port);
        }

        public static string[] AvailableNetworkPorts
        {
            get
            {
                IPAddress[] addresses = Ssdp.GetDevices("urn:brabevex-de:device:SpiMaster:1.0");
                string[] ports = new string[addresses.Length];
                for (int i = 0; i < addresses.Length; i++)
                { ports[i] = addresses[i].ToString(); }
                return ports;
            }
        }

        /// <summary>
        /// USB ports come first, then the addresses found by SSDP.
        /// </summary>
        public static string[] AvailablePorts
        {
            get
            {
                string[] usb_ports = AvailableUsbPorts;
                string[] network_ports = AvailableNetworkPorts;
                string[] ports = new string[usb_ports.Length + network_ports.Length];
                usb_ports.CopyTo(ports, 0);
                network_ports.CopyTo(ports, usb_ports.Length);
                return ports;
            }
        }

        public string Port { get { return m_port.PortName; } }

        /// <summary>
        /// Runs on the port's receive thread. Only this path touches m_rx_buf, so it takes no lock;
        /// m_rx_msg is shared with ReceiveMessage and is locked.
        /// </summary>
        void m_port_DataReceived(object sender, System.EventArgs e)
        {
            // Because of the separated OnEvent thread. The OnEvent thread does not lock the message buffers.
            byte[] data;
            int len = 0;
            int available = 0;


            // One read returns at most 1280 bytes; the loop repeats while the port still reports
            // bytes waiting.
            data = new byte[1280];

            // Read as long data as there is data. This ensures that a slow receiving thread does 
            // not affect reception performance.
            do
            {

                // Read what is available.
                len = m_port.Read(data);
                available = m_port.BytesToRead;

                // For some reason the device sends data after opening the port sometimes.
                if (m_ignore_rx_data) return;


                // Bytes dropped while m_ignore_rx_data is set are not counted.
                m_bytes_received += (uint)len;

                // Copy bytes to buffer.
                for (int i = 0; i < len; i++)
                { m_rx_buf.Add(data[i]); }

                // Because it takes quite long to check if the stream of bytes is a message and of which kind the message is.
                // This way we don't block reception most of the time.
            }
            while (available != 0);

            // Extract complete messages from buf and put them into the rx_msg buffer.
            ParseReplyMessages();
        }

        /// <summary>
        /// Reply framing is a command byte, an error byte, the payload length as 16-bit
        /// little-endian, then the payload. A partial frame stays in m_rx_buf until a later read
        /// completes it.
        /// </summary>
        void ParseReplyMessages()
        {



            while (true)
            {
                // Each message consists of at least 4 bytes.
                if (m_rx_buf.Count < 4)
                { return; }

                // Example: bytes 2 and 3 of 0x2C 0x01 give 0x012C = 300, so 304 bytes must be
                // buffered before the message is taken.
                int length = (m_rx_buf[2] | (m_rx_buf[3] << 8));

                // Wait until the complete message has been received.
                if (m_rx_buf.Count < 4 + length)
                { return; }

                ReplyMessage msg = new ReplyMessage();
                msg.m_cmd = (Command)m_rx_buf[0];
                msg.m_error = (ErrorCode)m_rx_buf[1];
                msg.m_data = new byte[length];

                m_rx_buf.RemoveRange(0, 4);
                for (int i = 0; i < msg.m_data.Length; i++)
                { msg.m_data[i] = m_rx_buf[i]; }
                m_rx_buf.RemoveRange(0, msg.m_data.Length);

                m_timestamp_last_rx_msg = DateTime.Now;

                // Give the message to the object the message belongs to.
                if (OnEvent(msg)) continue;
                if (m_gpio != null)
                { if (m_gpio.OnEvent(msg)) continue; }
                if (m_spi_master != null)
                { if (m_spi_master.OnEvent(msg)) continue; }

                lock (m_rx_msg)
                { m_rx_msg.Add(msg); }

                m_new_rx_msg_event.Set();
            }
        }

        /// <summary>
        /// Returns true when the message is consumed as an event, even if no handler is subscribed
        /// or the voltage change is too small. False leaves it for the next consumer.
        /// </summary>
        bool OnEvent(ReplyMessage msg)
        {
            // Because the handler can block for some time, the handler is not called while the lock is held.
            // Handler may be null, already copied it for this case.
            EventHandler<EventArgs> handler = null;

            lock (m_event_lock)
            {
                // Now we have to check for each event if it applies to the message.
                switch (msg.m_cmd)
                {
                    // A PAUSE reply counts as an event only while PauseAsync calls are
                    // outstanding. Otherwise it goes on down the chain and is queued for a
                    // synchronous Pause.
                    case Command.PAUSE:
                        {
                            if (m_async_pause_cnt == 0) return false;
                            handler = PauseCompleted;
                            m_async_pause_cnt--;
                            break;
                        }

                    case Command.EVENT_DEBUG_PRINT:
                        {
                            handler = DebugPrint;
                            break;
                        }

                    case Command.EVENT_EXTERNAL_VOLTAGES:
                        {
                            // Reports with an error or a payload other than 6 bytes are consumed
                            // without updating the voltages.
                            if (msg.m_error == ErrorCode.OK && msg.m_data.Length == 6)
                            {
                                m_voltage_vcc = msg.GetData_16(0);
                                m_voltage_adc1 = msg.GetData_16(2);
                                m_voltage_adc2 = msg.GetData_16(4);
                                // The UInt16 operands are promoted to int, so the difference can
                                // be negative and Math.Abs gives the distance. With threshold 50
                                // and 3300 last reported, a new 3340 raises nothing and 3351
                                // raises the event. The reported values start at 0, so the first
                                // report with any value above the threshold fires.
                                if (Math.Abs(m_voltage_vcc - m_voltage_reported_vcc) > m_voltages_changed_threshold
                                    || Math.Abs(m_voltage_adc1 - m_voltage_reported_adc1) > m_voltages_changed_threshold
                                    || Math.Abs(m_voltage_adc2 - m_voltage_reported_adc2) > m_voltages_changed_threshold)
                                {
                                    // Only here do the reported values move, so small drifts add
                                    // up until they exceed the threshold against the last reported
                                    // reading.
                                    m_voltage_reported_vcc = m_voltage_vcc;
                                    m_voltage_reported_adc1 = m_voltage_adc1;
                                    m_voltage_reported_adc2 = m_voltage_adc2;
                                    handler = VoltagesChanged;
                                }
                            }

                            break;
                        }

                    default:
                        {
                            return false;
                        }
                }
            }
            

            // Now call the handler.
            if (handler == null) return true;
           
            EventArgs args = new EventArgs();
            args.Error = msg.m_error;
            if (msg.m_cmd == Command.EVENT_DEBUG_PRINT && msg.m_error == ErrorCode.OK)
            { args.Data = msg.GetString(); }

            handler(this, args);

            return true;
        }

        /// <summary>
        /// Request framing is a command byte, the payload length as 16-bit little-endian, then the
        /// payload, with no error byte. A 2-byte payload gives a 5-byte frame.
        /// </summary>
        internal void SendMessage(Command cmd, byte[] data)
        {
            if (data.Length > 258)
            { throw new ArgumentException("Cannot send a message with more than 258 data bytes to the device."); }


            // Bytes received before the first send are dropped in m_port_DataReceived; from here
            // on they are parsed.
            m_ignore_rx_data = false;


            byte[] buf = new byte[data.Length + 3];
            buf[0] = (byte)cmd;
            buf[1] = (byte)data.Length;
            buf[2] = (byte)(data.Length >> 8);
            for (int i = 0; i < data.Length; i++)
            { buf[3 + i] = data[i]; }

            // Write failures surface as a disconnect, keeping the inner exception.
            try
            { m_port.Write(buf); }
            catch (IOException ex)
            { throw new IOException(String.Format("The {0} has been disconnected.", DEVICE_NAME), ex); }
            catch (InvalidOperationException ex)
            { throw new IOException(String.Format("The {0} has been disconnected.", DEVICE_NAME), ex); }

            m_bytes_transmitted += (uint)buf.Length;
        }

        /// <summary>
        /// Polls every 10 ms. Queued messages for other commands are removed and discarded while
        /// searching. The 70-second timeout restarts whenever any message is parsed, events
        /// included, so a device that keeps sending never times out here.
        /// </summary>
        internal ReplyMessage ReceiveMessage(Command cmd)
        {
            DateTime timeout_reference = DateTime.Now;
            DateTime timeout_reference_msg_time = m_timestamp_last_rx_msg;


            while (true)
            {
                if (!m_port.IsOpen)
                { throw new IOException(String.Format("The {0} has been disconnected.", DEVICE_NAME)); }

                // Any new message triggers this event.
                // It's also triggered if pending messages have not yet been checked, such that this loop does not block unnecessarily long.
                m_new_rx_msg_event.WaitOne(10);

                // Re-set timeout if the device is still communicating
                if (m_timestamp_last_rx_msg > timeout_reference_msg_time)
                {
                    timeout_reference_msg_time = m_timestamp_last_rx_msg;
                    timeout_reference = DateTime.Now;
                }

                // Timeout: device does not respond with expected message.
                TimeSpan ts = DateTime.Now - timeout_reference;
                if (ts.TotalSeconds > 70)
                { throw new TimeoutException(String.Format("The {0} does not respond.", DEVICE_NAME)); }

                // Check for a not yet taken out buffer with a reply of the desired kind.
                lock (m_rx_msg)
                {
                    while (m_rx_msg.Count > 0)
                    {
                        ReplyMessage rx_msg = m_rx_msg[0];
                        m_rx_msg.RemoveAt(0);

                        if (rx_msg.m_cmd == cmd)
                        { return rx_msg; }
                    }
                }

            }
        }

        /// <summary>
        /// Returns null for OK and a generic text for codes not listed.
        /// </summary>
        public static string ErrorToMessage(ErrorCode error)
        {
            switch (error)
            {
                case ErrorCode.OK: return null;
                case ErrorCode.UNKNOWN_CMD: return String.Format("The {0} reports an \"unknown command\" error.", DEVICE_NAME);
                case ErrorCode.INVALID_LENGTH: return String.Format("The {0} reports an \"invalid length\" error.", DEVICE_NAME);
                case ErrorCode.INVALID_ARGUMENT: return String.Format("The {0} reports an \"invalid argument\" error.", DEVICE_NAME);
                case ErrorCode.VOLTAGE_TOO_LOW: return String.Format("The {0} reports a \"voltage too low\" error.", DEVICE_NAME);
                case ErrorCode.ALREADY_SET: return String.Format("The {0} reports an \"already set\" error.", DEVICE_NAME);
                case ErrorCode.NOT_SET: return String.Format("The {0} reports a \"not set\" error.", DEVICE_NAME);
                case ErrorCode.TIMEOUT: return String.Format("The {0} reports a \"timeout\" error.", DEVICE_NAME);
                default: return String.Format("The {0} reports an unknown error.", DEVICE_NAME);
            }
        }

        void ErrorToException(ErrorCode error)
        {
            if (error == ErrorCode.OK) return;

            throw new DeviceException(error);
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        internal void CheckReplyMessageLength(ReplyMessage msg, int min_length, int max_length)
        {
            if (msg.m_data.Length < min_length || msg.m_data.Length > max_length)
            { throw new Exception(String.Format("Reply received from {0} is invalid.", DEVICE_NAME)); }
        }

        /// <summary>
        /// The error code is checked before the length, so a failing reply with a short payload
        /// raises DeviceException rather than the invalid-reply error.
        /// </summary>
        internal ReplyMessage SendReceiveMessage(Command cmd, byte[] data, int min_length, int max_length)
        {
            SendMessage(cmd, data);
            ReplyMessage rx_msg = ReceiveMessage(cmd);
            ErrorToException(rx_msg.m_error);
            CheckReplyMessageLength(rx_msg, min_length, max_length);
            return rx_msg;
        }

        internal ReplyMessage SendReceiveMessage(Command cmd, byte[] data, int length)
        {
            return SendReceiveMessage(cmd, data, length, length);
        }

        public Gpio Gpio { get { return m_gpio; } }

        public SpiMaster SpiMaster { get { return m_spi_master; } }

        /// <summary>
        /// Sends data to the device and expects it send back as response.
        /// </summary>
        /// <param name="data">Data to send to the device.</param>
        public void Ping(byte[] data)
        {
            if (data.Length > 256)
            { throw new ArgumentException("Cannot send a ping with more than 256 bytes."); }

            // The reply must have exactly the sent length, so the comparison below never indexes
            // past data.
            ReplyMessage rx_msg = SendReceiveMessage(Command.PING, data, data.Length);

            // Check response.
            for (int i = 0; i < rx_msg.m_data.Length; i++)
            {
                if (rx_msg.m_data[i] != data[i])
                { throw new Exception(String.Format("Reply received from {0} is invalid.", DEVICE_NAME)); }
            }
        }

        /// <summary>
        /// Send an empty ping to the device.
        /// </summary>
        public void Ping()
        {
            Ping(new byte[0]);
        }



        /// <summary>
        /// The 18-byte reply holds the product id as zero-terminated ASCII in bytes 0-7 and the
        /// major and minor version in bytes 8 and 9. Bytes 10-17 hold the serial number as 64-bit
        /// little-endian.
        /// </summary>
        void GetInfo(bool check_firmware_version)
        {

            ReplyMessage rx_msg = SendReceiveMessage(Command.GET_INFO, new byte[0], 18);

            string product_id = rx_msg.GetString(0, 8);
            m_firmware_version = new Version(rx_msg.m_data[8], rx_msg.m_data[9]);
            m_device_snr = rx_msg.GetData_64(10);

            // This comes before the product and version checks, so a device in bootloader mode
            // passes regardless of its version.
            if (product_id == "BOOTSPI")
            { m_bootloader_running = true; return; }
            else
            { m_bootloader_running = false; }


            if (product_id != "SPI")
            { throw new Exception(String.Format("Device is not a {0}.", DEVICE_NAME)); }


            // Check the firmware version, the desired protocol may be not yet implemented for unsupported revisions.
            if (check_firmware_version)
            {
                // Both bounds are inclusive. Any 0.x from 0.15 on is accepted, and 1.0 or higher
                // is rejected.
                if (m_firmware_version < SUPPORTED_FIRMWARE_VERSION_MIN || m_firmware_version > SUPPORTED_FIRMWARE_VERSION_MAX)
                { throw new FirmwareVersionException(String.Format(
                    "The API supports only {0} with firmware version \"{1}\"-\"{2}\", but the {3} uses version \"{4}\".",
                    DEVICE_NAME, SUPPORTED_FIRMWARE_VERSION_MIN, SUPPORTED_FIRMWARE_VERSION_MAX, DEVICE_NAME, m_firmware_version)); }
            }

        }

        void ClearApplicationFirmware()
        {
            SendReceiveMessage(Command.CLEAR_APPLICATION_FIRMWARE, new byte[0], 0);
        }

        /// <summary>
        /// Clearing and updating both first switch the device into the bootloader. They send
        /// START_BOOTLOADER_FIRMWARE without awaiting a reply, close, wait a second, then reopen,
        /// and the bootloader must then be running.
        /// </summary>
        public static void ClearFirmware(string port)
        {
            // Because there is only one USB device with this product id, the situation is different
            // than for the open function where the sign on message may hit the wrong device.
            if (!IsUsbPort(port))
            { throw new ArgumentException(String.Format("Cannot open this {0} for clearing the firmware. Either the specified port does not exist or it is not an USB port.",
                DEVICE_NAME)); }


            Board board = new Board(port, true);
            try
            { board.SendMessage(Command.START_BOOTLOADER_FIRMWARE, new byte[0]); }
            finally
            { board.Dispose(); }

            // Give the device some time to perform a reset.
            Thread.Sleep(1000);


            board = new Board(port, true);
            try
            {
                if (!board.m_bootloader_running)
                { throw new ArgumentException(String.Format("Failed to switch {0} into firmware updating mode.", DEVICE_NAME)); }

                board.ClearApplicationFirmware();
            }
            finally
            { board.Dispose(); }
        }

        /// <summary>
        /// Each packet starts with 1 for the first packet of the page and 0 otherwise, followed by
        /// up to 255 page bytes. The 2054 bytes go out as eight 256-byte packets (2040 data bytes)
        /// and one 15-byte packet (14 data bytes).
        /// </summary>
        void WriteFlashPage(byte[] data)
        {
            if (data.Length != 2054)
            { throw new ArgumentException("Invalid number of data bytes (should be 2054)."); }

            int pos = 0;
            while (pos < data.Length)
            {
                byte[] packet;

                if (data.Length - pos >= 255)
                { packet = new byte[256]; }
                else
                { packet = new byte[data.Length - pos + 1]; }

                // Mark first packet.
                if (pos == 0)
                { packet[0] = 1; }
                else
                { packet[0] = 0; }

                for (int i = 1; i < packet.Length; i++)
                { packet[i] = data[pos++]; }

                SendReceiveMessage(Command.WRITE_FLASH_PAGE, packet, 0);
            }

        }

        public static void UpdateFirmware(string port, Firmware firmware)
        {
            if (!IsUsbPort(port))
            { throw new ArgumentException(String.Format(
                 "Cannot open this {0} for firmware updating. Either the specified port does not exist or it is not an USB port.", DEVICE_NAME)); }

            if (firmware.ProductId != "SPI")
            { throw new ArgumentException(String.Format("This firmware cannot be used to update the {0}.", DEVICE_NAME)); }

            Board board = new Board(port, true);
            try
            { board.SendMessage(Command.START_BOOTLOADER_FIRMWARE, new byte[0]); }
            finally
            { board.Dispose(); }

            // Give the device some time to perform a reset.
            Thread.Sleep(1000);


            board = new Board(port, true);

            try
            {
                if (!board.m_bootloader_running)
                { throw new ArgumentException(String.Format("Failed to switch {0} into firmware updating mode.", DEVICE_NAME)); }

                // First clear the flash and then write the new firmware.
                // Otherwise the device might think that it contains an valid firmware although it isn't updated completely.
                for (int i = 1; i < firmware.FlashPageCount; i++)
                { board.WriteFlashPage(firmware.GetFlashPage(i)); }

                board.WriteFlashPage(firmware.GetFlashPage(0));


                // Sent without awaiting a reply; Dispose follows, and it ignores a failing Reset.
                board.SendMessage(Command.START_APPLICATION_FIRMWARE, new byte[0]);
            }
            finally
            { board.Dispose(); }

            // Give the device some time to start the new firmware.
            Thread.Sleep(1000);
        }

        public Version FirmwareVersion { get { return m_firmware_version; } }

        public UInt64 SerialNumber { get { return m_device_snr; } }

        /// <summary>
        /// Will reset all peripherals of the device and stop the processing unit for a short time before resuming normal operation.
        /// </summary>
        void Reset()
        {
            SendReceiveMessage(Command.RESET, new byte[0], 0);
        }

        /// <summary>
        /// Zero is rejected on set. The value goes out as 32-bit little-endian, so 0x12345678 is
        /// sent as 78 56 34 12.
        /// </summary>
        public UInt32 UserFriendlySerialNumber
        {
            get
            {
                ReplyMessage rx_msg = SendReceiveMessage(Command.GET_BRABEVEX_SNR, new byte[0], 4);
                return rx_msg.GetData_32(0);
            }
            set
            {
                if (value == 0)
                { throw new ArgumentException("The specified serial number is not valid."); }

                byte[] data = new byte[4];
                data[0] = (byte)value;
                data[1] = (byte)(value >> 8);
                data[2] = (byte)(value >> 16);
                data[3] = (byte)(value >> 24);
                SendReceiveMessage(Command.SET_BRABEVEX_SNR, data, 0);
            }
        }

        public string DeviceName
        {
            get
            {
                return SendReceiveMessage(Command.GET_DEVICE_NAME, new byte[0], 17).GetString();
            }
            set
            {
                // The 17-byte buffer holds at most 16 bytes plus at least one zero terminator. The
                // check counts chars, and Encoding.ASCII turns each into one byte, non-ASCII ones
                // into '?'.
                if (value.Length > 16)
                { throw new ArgumentException("The device name cannot contain more than 16 characters."); }

                byte[] data_str = Encoding.ASCII.GetBytes(value);
                byte[] data = new byte[17]; data_str.CopyTo(data, 0);
                SendReceiveMessage(Command.SET_DEVICE_NAME, data, 0);
            }
        }

        public void SetStaticNetworkConfiguration(IPAddress addr, IPAddress netmask, IPAddress gateway)
        {
            if (addr.AddressFamily != AddressFamily.InterNetwork
                || netmask.AddressFamily != AddressFamily.InterNetwork
                || gateway.AddressFamily != AddressFamily.InterNetwork)
            { throw new ArgumentException(String.Format("The {0} supports only IP4.", DEVICE_NAME)); }

            byte[] data = new byte[12];

            data[0] = addr.GetAddressBytes()[0];
            data[1] = addr.GetAddressBytes()[1];
            data[2] = addr.GetAddressBytes()[2];
            data[3] = addr.GetAddressBytes()[3];

            data[4] = netmask.GetAddressBytes()[0];
            data[5] = netmask.GetAddressBytes()[1];
            data[6] = netmask.GetAddressBytes()[2];
            data[7] = netmask.GetAddressBytes()[3];

            data[8] = gateway.GetAddressBytes()[0];
            data[9] = gateway.GetAddressBytes()[1];
            data[10] = gateway.GetAddressBytes()[2];
            data[11] = gateway.GetAddressBytes()[3];

            SendReceiveMessage(Command.SET_NETWORK_CONFIGURATION, data, 0);
        }

        /// <summary>
        /// Uses the same command as the static setup, with all 12 address bytes zero.
        /// </summary>
        public void SetAutoNetworkConfiguration()
        {
            byte[] data = new byte[12];
            for (int i = 0; i < data.Length; i++) { data[i] = 0; }
            SendReceiveMessage(Command.SET_NETWORK_CONFIGURATION, data, 0);
        }

        /// <summary>
        /// The reply holds the address in bytes 0-3, the netmask in 4-7 and the gateway in 8-11,
        /// each in the network byte order IPAddress takes.
        /// </summary>
        public void GetStaticNetworkConfiguration(out IPAddress addr, out IPAddress netmask, out IPAddress gateway)
        {
            ReplyMessage rx_msg = SendReceiveMessage(Command.GET_NETWORK_CONFIGURATION, new byte[0], 12);
            addr = new IPAddress(new byte[] { rx_msg.m_data[0], rx_msg.m_data[1], rx_msg.m_data[2], rx_msg.m_data[3] });
            netmask = new IPAddress(new byte[] { rx_msg.m_data[4], rx_msg.m_data[5], rx_msg.m_data[6], rx_msg.m_data[7] });
            gateway = new IPAddress(new byte[] { rx_msg.m_data[8], rx_msg.m_data[9], rx_msg.m_data[10], rx_msg.m_data[11] });
        }

        public string LogFileName { get; set; }

        public string LoginName
        {
            get
            {
                return SendReceiveMessage(Command.GET_LOGIN_NAME, new byte[0], 9).GetString();
            }
            set
            {
                // Same layout as DeviceName: up to 8 bytes plus a zero terminator in 9.
                if (value.Length > 8)
                { throw new ArgumentException("The login name cannot contain more than 8 characters."); }

                byte[] data_str = Encoding.ASCII.GetBytes(value);
                byte[] data = new byte[9]; data_str.CopyTo(data, 0);
                SendReceiveMessage(Command.SET_LOGIN_NAME, data, 0);
            }
        }

        public string LoginPassword
        {
            get
            {
                return SendReceiveMessage(Command.GET_LOGIN_PASSWORD, new byte[0], 9).GetString();
            }
            set
            {
                if (value.Length > 8)
                { throw new ArgumentException("The login password cannot contain more than 8 characters."); }

                byte[] data_str = Encoding.ASCII.GetBytes(value);
                byte[] data = new byte[9]; data_str.CopyTo(data, 0);
                SendReceiveMessage(Command.SET_LOGIN_PASSWORD, data, 0);
            }
        }

        /// <summary>
        /// Sent as 16-bit little-endian.
        /// </summary>
        UInt16 ExternalVoltagesReporting
        {
            set
            {
                byte[] data = new byte[2];
                data[0] = (byte)value;
                data[1] = (byte)(value >> 8);
                SendReceiveMessage(Command.SET_EXTERNAL_VOLTAGES_REPORTING, data, 0);
            }
            get
            {
                return SendReceiveMessage(Command.GET_EXTERNAL_VOLTAGES_REPORTING, new byte[0], 2).GetData_16(0);
            }
        }

        /// <summary>
        /// Supply voltage of the device [mV].
        /// </summary>
        public UInt16 VoltageVcc { get { return m_voltage_vcc; } }

        /// <summary>
        /// ADC-1 input voltage at device connector [mV].
        /// </summary>
        public UInt16 VoltageAdc1 { get { return m_voltage_adc1; } }

        /// <summary>
        /// ADC-2 input voltage at device connector [mV].
        /// </summary>
        public UInt16 VoltageAdc2 { get { return m_voltage_adc2; } }

        /// <summary>
        /// Only if voltage changes at least4 this value, the event is fired.
        /// </summary>
        public UInt16 VoltagesChangedThreshold { get { return m_voltages_changed_threshold; } set { m_voltages_changed_threshold = value; } }

        public event EventHandler<EventArgs> VoltagesChanged;


        /// <summary>
        /// Blocks until the PAUSE reply arrives, while PauseAsync returns right after sending.
        /// </summary>
        public void Pause(UInt16 time)
        {
            byte[] data = new byte[2];
            data[0] = (byte)time;
            data[1] = (byte)(time >> 8);
            SendReceiveMessage(Command.PAUSE, data, 0);
        }

        public void PauseAsync(UInt16 time)
        {
            byte[] data = new byte[2];
            data[0] = (byte)time;
            data[1] = (byte)(time >> 8);

            // The counter is raised before sending, so even a fast reply is already recognized as
            // an async completion in OnEvent.
            lock (m_event_lock)
            { m_async_pause_cnt++; }

            SendMessage(Command.PAUSE, data);
        }

        public event EventHandler<EventArgs> PauseCompleted;

        public event EventHandler<EventArgs> DebugPrint;

        public static object SvnRevisions { get { return SvnAttribute.AllParsedSvnIds; } }

        #endregion

        #region private types

        internal class ReplyMessage
        {
            public Command m_cmd;
            public ErrorCode m_error;
            public byte[] m_data;

            /// <summary>
            /// Little-endian: bytes 0x34 0x12 at index give 0x1234. GetData_32 and GetData_64 join
            /// two halves the same way, lower half first.
            /// </summary>
            public UInt16 GetData_16(int index)
            {
                return (UInt16)(m_data[index] | (m_data[index + 1] << 8));
            }

            public UInt32 GetData_32(int index)
            {
                return (UInt32)GetData_16(index) | ((UInt32)GetData_16(index + 2) << 16);
            }

            public UInt64 GetData_64(int index)
            {
                return (UInt64)GetData_32(index) | ((UInt64)GetData_32(index + 4) << 32);
            }

            /// <summary>
            /// Get's a null-terminated-ascii string from the data payload.
            /// Copies only the characters before a 0-character.
            /// Returns a string consisting of all data characters of the specified count, if there is no 0-character in the data.
            /// </summary>
            public string GetString(int index, int count)
            {
                string str = Encoding.ASCII.GetString(m_data, index, count);
                int zero_index = str.IndexOf('\0');
                if (zero_index != -1)
                {
                    str = str.Substring(0, zero_index);
                }

                return str;
            }

            /// <summary>
            /// Get a null-terminated-ascii string from the data payload.
            /// </summary>
            /// <returns>The data payload of the reply, but only to the first octet with the value '0' or to the end of the payload if '0' is not present at all.
            /// Empty payload result in an empty string.</returns>
            public string GetString()
            {
                return GetString(0, m_data.Length);
            }
        }
        #endregion
    }
}
