// Stand-in for the SPI Master board, which is hardware. It serves the board's binary command
// protocol on 127.0.0.1:3030, keeps the board's state (stored settings, six GPIO pins, the SPI
// master with a 128 KiB flash chip on chip select 0, three voltages) and answers SSDP searches
// received on the loopback interface. It is not the board's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace brabevex.Stubs
{
    public class SpiMasterDevice : IDisposable
    {
        // Command bytes and error codes of the protocol.
        const byte PING = 0x00, GET_INFO = 0x01, RESET = 0x02;
        const byte SET_SNR = 0x0A, GET_SNR = 0x0B, SET_DEVICE_NAME = 0x0C, GET_DEVICE_NAME = 0x0D;
        const byte SET_NETWORK_CONFIGURATION = 0x0E, GET_NETWORK_CONFIGURATION = 0x0F;
        const byte SET_LOGIN_NAME = 0x10, GET_LOGIN_NAME = 0x11, SET_LOGIN_PASSWORD = 0x12, GET_LOGIN_PASSWORD = 0x13;
        const byte GET_GPIO_INFO = 0x14, SET_GPIO_DIRECTIONS = 0x15, GET_GPIO_DIRECTIONS = 0x16;
        const byte SET_GPIO_OUTPUTS = 0x17, GET_GPIO_OUTPUTS = 0x18, GET_GPIO_INPUTS = 0x19;
        const byte SET_GPIO_INPUT_REPORTING = 0x1A, GET_GPIO_INPUT_REPORTING = 0x1B, WAIT_GPIO_INPUTS = 0x1C;
        const byte GET_SPI_INFO = 0x1E, SET_SPI_MODE = 0x1F, GET_SPI_MODE = 0x20, SET_SPI_BITRATE = 0x21, GET_SPI_BITRATE = 0x22;
        const byte GET_SPI_CS_CONFIG = 0x23, SET_SPI_CS_CONFIG = 0x24;
        const byte TRANSFER_SPI_DATA_TX_RX = 0x25, TRANSFER_SPI_DATA_TX = 0x26, TRANSFER_SPI_DATA_RX = 0x27, WAIT_FOR_SPI_DATA = 0x28;
        const byte SET_EXTERNAL_VOLTAGES_REPORTING = 0x32, GET_EXTERNAL_VOLTAGES_REPORTING = 0x33, GET_EXTERNAL_VOLTAGES = 0x34;
        const byte PAUSE = 0x35, EVENT_GPIO_INPUT_REPORT = 0x3C, EVENT_EXTERNAL_VOLTAGES = 0x3E;

        const byte OK = 0x00, UNKNOWN_CMD = 0x01, INVALID_LENGTH = 0x02, INVALID_ARGUMENT = 0x03, NOT_SET = 0x06, TIMEOUT = 0x07;

        public const int PORT = 3030;
        public const int PIN_COUNT = 6;
        public const string SEARCH_TARGET = "urn:brabevex-de:device:SpiMaster:1.0";

        const byte ALLOWED_INPUT_OUTPUT = 2;
        const int DIRECTION_INPUT = 0;
        static readonly uint[] BITRATES = { 140625, 281250, 562500, 1125000, 2250000, 4500000, 9000000, 18000000 };

        // The flash chip: 128 KiB in 256-byte pages and 64 KiB blocks.
        const int FLASH_SIZE = 0x20000;
        const int FLASH_PAGE_SIZE = 0x100;
        const int FLASH_BLOCK_SIZE = 0x10000;

        class Refused : Exception
        {
            public readonly byte Error;
            public Refused(byte error) { Error = error; }
        }

        /// <summary>
        /// One TCP client. Reporting is set per connection, so each client gets the events it asked
        /// for.
        /// </summary>
        class Connection
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public readonly object WriteLock = new object();
            public bool InputReporting;
            public ushort VoltagesPeriod;
            public DateTime VoltagesDue;
        }

        readonly object m_lock = new object();
        readonly List<Connection> m_connections = new List<Connection>();
        TcpListener m_listener;
        UdpClient m_ssdp;
        volatile bool m_running;

        uint m_snr;
        readonly byte[] m_device_name = new byte[17];
        readonly byte[] m_network = new byte[12];
        readonly byte[] m_login_name = new byte[9];
        readonly byte[] m_login_password = new byte[9];

        ushort m_directions;
        byte m_outputs;
        byte m_outside;

        byte m_spi_mode;
        uint m_bitrate;
        byte m_cs_pins;
        byte m_cs_idle;
        bool m_cs_active;
        bool m_flash_selected;

        readonly byte[] m_flash = new byte[FLASH_SIZE];
        bool m_flash_wel;
        byte m_flash_cmd;
        int m_flash_pos;
        int m_flash_address;

        ushort m_vcc = 3300;
        ushort m_adc1;
        ushort m_adc2;

        public SpiMasterDevice()
        {
            ProductId = "SPI";
            FirmwareVersion = new Version(0, 15);
            SerialNumber = 0x00005350494D0001;
            FlashId = new byte[] { 0xC2, 0x20, 0x11 };
            for (int i = 0; i < m_flash.Length; i++) m_flash[i] = 0xFF;
            PowerOn();
        }

        public string ProductId { get; set; }
        public Version FirmwareVersion { get; set; }
        public ulong SerialNumber { get; set; }

        /// <summary>
        /// The JEDEC id the flash chip answers to 0x9F; C2 20 11 is a Macronix MX25L1005C.
        /// </summary>
        public byte[] FlashId { get; set; }

        /// <summary>
        /// Raised with one line for each command received from a client.
        /// </summary>
        public event Action<string> CommandReceived;

        public void Start()
        {
            m_running = true;

            m_listener = new TcpListener(IPAddress.Loopback, PORT);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();

            m_ssdp = new UdpClient();
            m_ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            m_ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);

            StartThread(AcceptLoop);
            StartThread(SsdpLoop);
            StartThread(VoltagesLoop);
        }

        public void Dispose()
        {
            m_running = false;
            if (m_listener != null) m_listener.Stop();
            if (m_ssdp != null) m_ssdp.Close();
            lock (m_connections)
            {
                foreach (Connection c in m_connections) c.Client.Close();
                m_connections.Clear();
            }
        }

        /// <summary>
        /// Sets the level that the outside world drives onto a pin. Only input pins read it.
        /// </summary>
        public void SetInput(int pin, bool high)
        {
            if (pin < 0 || pin >= PIN_COUNT) throw new ArgumentException("The specified pin is not valid.");

            byte before, after;
            lock (m_lock)
            {
                before = InputLevels();
                if (high) m_outside |= (byte)(1 << pin);
                else m_outside &= (byte)~(1 << pin);
                after = InputLevels();
                Monitor.PulseAll(m_lock);
            }
            if (before == after) return;

            foreach (Connection c in Connections())
            {
                if (c.InputReporting) Send(c, EVENT_GPIO_INPUT_REPORT, OK, new byte[] { after });
            }
        }

        /// <summary>
        /// Sets the supply voltage and the two ADC inputs [mV].
        /// </summary>
        public void SetVoltages(ushort vcc, ushort adc1, ushort adc2)
        {
            lock (m_lock)
            {
                m_vcc = vcc;
                m_adc1 = adc1;
                m_adc2 = adc2;
            }
        }

        void PowerOn()
        {
            m_directions = 0;
            m_outputs = 0;
            m_spi_mode = 0;
            m_bitrate = BITRATES[3];
            m_cs_pins = 0;
            m_cs_idle = 0;
            m_cs_active = false;
        }

        static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        Connection[] Connections()
        {
            lock (m_connections) { return m_connections.ToArray(); }
        }

        void AcceptLoop()
        {
            while (m_running)
            {
                TcpClient client;
                try { client = m_listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }

                Connection c = new Connection { Client = client, Stream = client.GetStream() };
                lock (m_connections) { m_connections.Add(c); }
                StartThread(() => Serve(c));
            }
        }

        /// <summary>
        /// Handles one connection's commands in order; a waiting command holds back the next one.
        /// </summary>
        void Serve(Connection c)
        {
            try
            {
                while (m_running)
                {
                    byte[] head = ReadExactly(c.Stream, 3);
                    if (head == null) break;
                    byte[] payload = ReadExactly(c.Stream, head[1] | (head[2] << 8));
                    if (payload == null) break;

                    byte error = OK;
                    byte[] reply;
                    try { reply = Execute(c, head[0], payload); }
                    catch (Refused r) { error = r.Error; reply = new byte[0]; }

                    Action<string> handler = CommandReceived;
                    if (handler != null)
                    {
                        handler(string.Format("command 0x{0:X2}, {1} bytes -> error 0x{2:X2}, {3} bytes", head[0], payload.Length, error, reply.Length));
                    }
                    Send(c, head[0], error, reply);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (m_connections) { m_connections.Remove(c); }
                c.Client.Close();
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buf = new byte[count];
            int pos = 0;
            while (pos < count)
            {
                int n = stream.Read(buf, pos, count - pos);
                if (n == 0) return null;
                pos += n;
            }
            return buf;
        }

        /// <summary>
        /// Reply and event frame: command, error, payload length (16-bit little-endian), payload.
        /// </summary>
        static void Send(Connection c, byte cmd, byte error, byte[] payload)
        {
            byte[] frame = new byte[4 + payload.Length];
            frame[0] = cmd;
            frame[1] = error;
            frame[2] = (byte)payload.Length;
            frame[3] = (byte)(payload.Length >> 8);
            payload.CopyTo(frame, 4);
            try
            {
                lock (c.WriteLock) { c.Stream.Write(frame, 0, frame.Length); }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        static void Expect(byte[] payload, int length)
        {
            if (payload.Length != length) throw new Refused(INVALID_LENGTH);
        }

        static ushort Get16(byte[] data, int index)
        {
            return (ushort)(data[index] | (data[index + 1] << 8));
        }

        static uint Get32(byte[] data, int index)
        {
            return (uint)(Get16(data, index) | (Get16(data, index + 2) << 16));
        }

        static byte[] Le(ulong value, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++) data[i] = (byte)(value >> (8 * i));
            return data;
        }

        static byte[] Store(byte[] target, byte[] payload)
        {
            Expect(payload, target.Length);
            payload.CopyTo(target, 0);
            return new byte[0];
        }

        byte[] Execute(Connection c, byte cmd, byte[] p)
        {
            switch (cmd)
            {
                case PING:
                    return p;
                case PAUSE:
                    Expect(p, 2);
                    Thread.Sleep(Get16(p, 0) * 1000);
                    return new byte[0];
                case WAIT_GPIO_INPUTS:
                    return WaitInputs(p);
                case SET_GPIO_INPUT_REPORTING:
                    Expect(p, 1);
                    if (p[0] > 1) throw new Refused(INVALID_ARGUMENT);
                    c.InputReporting = p[0] == 1;
                    return new byte[0];
                case GET_GPIO_INPUT_REPORTING:
                    Expect(p, 0);
                    return new byte[] { (byte)(c.InputReporting ? 1 : 0) };
                case SET_EXTERNAL_VOLTAGES_REPORTING:
                    Expect(p, 2);
                    c.VoltagesPeriod = Get16(p, 0);
                    c.VoltagesDue = DateTime.Now.AddMilliseconds(c.VoltagesPeriod);
                    return new byte[0];
                case GET_EXTERNAL_VOLTAGES_REPORTING:
                    Expect(p, 0);
                    return Le(c.VoltagesPeriod, 2);
            }

            lock (m_lock)
            {
                switch (cmd)
                {
                    case GET_INFO:
                        Expect(p, 0);
                        byte[] info = new byte[18];
                        byte[] id = Encoding.ASCII.GetBytes(ProductId);
                        Array.Copy(id, info, Math.Min(id.Length, 8));
                        info[8] = (byte)FirmwareVersion.Major;
                        info[9] = (byte)FirmwareVersion.Minor;
                        Le(SerialNumber, 8).CopyTo(info, 10);
                        return info;
                    case RESET:
                        Expect(p, 0);
                        PowerOn();
                        c.InputReporting = false;
                        c.VoltagesPeriod = 0;
                        return new byte[0];

                    case SET_SNR:
                        Expect(p, 4);
                        uint snr = Get32(p, 0);
                        if (snr == 0) throw new Refused(INVALID_ARGUMENT);
                        m_snr = snr;
                        return new byte[0];
                    case GET_SNR:
                        Expect(p, 0);
                        if (m_snr == 0) throw new Refused(NOT_SET);
                        return Le(m_snr, 4);
                    case SET_DEVICE_NAME: return Store(m_device_name, p);
                    case GET_DEVICE_NAME: Expect(p, 0); return (byte[])m_device_name.Clone();
                    case SET_NETWORK_CONFIGURATION: return Store(m_network, p);
                    case GET_NETWORK_CONFIGURATION: Expect(p, 0); return (byte[])m_network.Clone();
                    case SET_LOGIN_NAME: return Store(m_login_name, p);
                    case GET_LOGIN_NAME: Expect(p, 0); return (byte[])m_login_name.Clone();
                    case SET_LOGIN_PASSWORD: return Store(m_login_password, p);
                    case GET_LOGIN_PASSWORD: Expect(p, 0); return (byte[])m_login_password.Clone();

                    case GET_GPIO_INFO:
                        Expect(p, 0);
                        byte[] gpio_info = new byte[1 + PIN_COUNT];
                        gpio_info[0] = PIN_COUNT;
                        for (int i = 1; i < gpio_info.Length; i++) gpio_info[i] = ALLOWED_INPUT_OUTPUT;
                        return gpio_info;
                    case SET_GPIO_DIRECTIONS:
                        Expect(p, 2);
                        ushort directions = Get16(p, 0);
                        if ((directions >> (2 * PIN_COUNT)) != 0) throw new Refused(INVALID_ARGUMENT);
                        for (int i = 0; i < PIN_COUNT; i++)
                        {
                            if (((directions >> (2 * i)) & 3) == 3) throw new Refused(INVALID_ARGUMENT);
                        }
                        m_directions = directions;
                        Monitor.PulseAll(m_lock);
                        return new byte[0];
                    case GET_GPIO_DIRECTIONS:
                        Expect(p, 0);
                        return Le(m_directions, 2);
                    case SET_GPIO_OUTPUTS:
                        Expect(p, 2);
                        CheckPins(p[0]);
                        m_outputs = (byte)((m_outputs & ~p[0]) | (p[1] & p[0]));
                        Monitor.PulseAll(m_lock);
                        return new byte[0];
                    case GET_GPIO_OUTPUTS:
                        Expect(p, 0);
                        return new byte[] { m_outputs };
                    case GET_GPIO_INPUTS:
                        Expect(p, 0);
                        return new byte[] { InputLevels() };

                    case GET_SPI_INFO:
                        Expect(p, 0);
                        byte[] spi_info = new byte[1 + 4 * BITRATES.Length];
                        spi_info[0] = (byte)BITRATES.Length;
                        for (int i = 0; i < BITRATES.Length; i++) Le(BITRATES[i], 4).CopyTo(spi_info, 1 + 4 * i);
                        return spi_info;
                    case SET_SPI_MODE:
                        Expect(p, 1);
                        if (p[0] > 3) throw new Refused(INVALID_ARGUMENT);
                        m_spi_mode = p[0];
                        return new byte[0];
                    case GET_SPI_MODE:
                        Expect(p, 0);
                        return new byte[] { m_spi_mode };
                    case SET_SPI_BITRATE:
                        Expect(p, 4);
                        uint bitrate = Get32(p, 0);
                        if (Array.IndexOf(BITRATES, bitrate) < 0) throw new Refused(INVALID_ARGUMENT);
                        m_bitrate = bitrate;
                        return new byte[0];
                    case GET_SPI_BITRATE:
                        Expect(p, 0);
                        return Le(m_bitrate, 4);
                    case SET_SPI_CS_CONFIG:
                        Expect(p, 2);
                        CheckPins(p[0]);
                        if ((p[1] & ~p[0]) != 0) throw new Refused(INVALID_ARGUMENT);
                        m_cs_pins = p[0];
                        m_cs_idle = p[1];
                        return new byte[0];
                    case GET_SPI_CS_CONFIG:
                        Expect(p, 0);
                        return new byte[] { m_cs_pins, m_cs_idle };
                    case TRANSFER_SPI_DATA_TX_RX:
                    case TRANSFER_SPI_DATA_TX:
                        if (p.Length < 3 || p.Length > 2 + 256) throw new Refused(INVALID_LENGTH);
                        byte[] miso = Transfer(p[0], p[1], SubArray(p, 2, p.Length - 2));
                        return cmd == TRANSFER_SPI_DATA_TX ? new byte[0] : miso;
                    case TRANSFER_SPI_DATA_RX:
                        Expect(p, 3);
                        if (p[2] == 0) throw new Refused(INVALID_ARGUMENT);
                        return Transfer(p[0], p[1], new byte[p[2]]);
                    case WAIT_FOR_SPI_DATA:
                        return WaitForData(p);

                    case GET_EXTERNAL_VOLTAGES:
                        Expect(p, 0);
                        return Voltages();
                }
            }
            throw new Refused(UNKNOWN_CMD);
        }

        static void CheckPins(byte mask)
        {
            if ((mask >> PIN_COUNT) != 0) throw new Refused(INVALID_ARGUMENT);
        }

        static byte[] SubArray(byte[] data, int index, int count)
        {
            byte[] result = new byte[count];
            Array.Copy(data, index, result, 0, count);
            return result;
        }

        /// <summary>
        /// An input pin reads its outside level, an output pin its own output.
        /// </summary>
        byte InputLevels()
        {
            byte levels = 0;
            for (int i = 0; i < PIN_COUNT; i++)
            {
                byte source = ((m_directions >> (2 * i)) & 3) == DIRECTION_INPUT ? m_outside : m_outputs;
                levels |= (byte)(source & (1 << i));
            }
            return levels;
        }

        byte[] Voltages()
        {
            byte[] data = new byte[6];
            Le(m_vcc, 2).CopyTo(data, 0);
            Le(m_adc1, 2).CopyTo(data, 2);
            Le(m_adc2, 2).CopyTo(data, 4);
            return data;
        }

        byte[] WaitInputs(byte[] p)
        {
            Expect(p, 5);
            byte mask = p[2], levels = p[3];
            if (p[4] > 1) throw new Refused(INVALID_ARGUMENT);
            DateTime deadline = DateTime.Now.AddMilliseconds(Get16(p, 0));

            lock (m_lock)
            {
                while (true)
                {
                    byte equal = (byte)(~(InputLevels() ^ levels) & mask);
                    if (p[4] == 1 ? equal == mask : equal != 0) return new byte[0];

                    TimeSpan left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero) throw new Refused(TIMEOUT);
                    Monitor.Wait(m_lock, left);
                }
            }
        }

        /// <summary>
        /// Layout: chip select, length (1..8), TX data [8], expected data [8], mask [8], timeout
        /// in ms (16-bit little-endian). Runs under m_lock.
        /// </summary>
        byte[] WaitForData(byte[] p)
        {
            Expect(p, 28);
            int length = p[1];
            if (length < 1 || length > 8) throw new Refused(INVALID_ARGUMENT);
            byte[] tx = SubArray(p, 2, length);
            DateTime deadline = DateTime.Now.AddMilliseconds(Get16(p, 26));

            while (true)
            {
                byte[] miso = Transfer(p[0], 1, tx);
                bool match = true;
                for (int i = 0; i < length; i++)
                {
                    if (((miso[i] ^ p[10 + i]) & p[18 + i]) != 0) match = false;
                }
                if (match) return new byte[0];
                if (DateTime.Now >= deadline) throw new Refused(TIMEOUT);
                Monitor.Wait(m_lock, 1);
            }
        }

        /// <summary>
        /// The chip select is asserted with a transfer's first chunk and released after the chunk
        /// whose last flag is 1. Chip select 0 reaches the flash chip; any other transfer is looped
        /// back. Runs under m_lock.
        /// </summary>
        byte[] Transfer(byte chip_select, byte last, byte[] mosi)
        {
            CheckPins(chip_select);
            if (last > 1) throw new Refused(INVALID_ARGUMENT);

            if (!m_cs_active)
            {
                m_cs_active = true;
                m_flash_selected = (chip_select & 1) != 0;
                m_flash_pos = 0;
            }

            byte[] miso = new byte[mosi.Length];
            for (int i = 0; i < mosi.Length; i++)
            {
                miso[i] = m_flash_selected ? FlashByte(mosi[i]) : mosi[i];
            }

            if (last == 1)
            {
                if (m_flash_selected) FlashDeselected();
                m_cs_active = false;
            }
            return miso;
        }

        byte FlashByte(byte mosi)
        {
            int pos = m_flash_pos++;
            if (pos == 0)
            {
                m_flash_cmd = mosi;
                m_flash_address = 0;
                if (mosi == 0x06) m_flash_wel = true;
                if (mosi == 0x04) m_flash_wel = false;
                return 0xFF;
            }

            switch (m_flash_cmd)
            {
                case 0x9F:
                    return pos <= FlashId.Length ? FlashId[pos - 1] : (byte)0xFF;
                case 0x05:
                    // Status bit 0 (write in progress) is never set in this stub, because program
                    // and erase finish at once. A real SPI flash sets that bit for as long as a
                    // program or erase runs.
                    return (byte)(m_flash_wel ? 0x02 : 0x00);
                case 0x03:
                case 0x02:
                case 0xD8:
                    if (pos <= 3)
                    {
                        m_flash_address = ((m_flash_address << 8) | mosi) % FLASH_SIZE;
                        return 0xFF;
                    }
                    if (m_flash_cmd == 0x03)
                    {
                        return m_flash[(m_flash_address + pos - 4) % FLASH_SIZE];
                    }
                    if (m_flash_cmd == 0x02 && m_flash_wel)
                    {
                        int page = m_flash_address - m_flash_address % FLASH_PAGE_SIZE;
                        m_flash[page + (m_flash_address + pos - 4) % FLASH_PAGE_SIZE] &= mosi;
                    }
                    return 0xFF;
                // Other commands, such as the 4 KiB sector erase 0x20 and the fast read 0x0B that
                // an MX25L1005C accepts, read back 0xFF here and change nothing, and
                // FlashDeselected ignores them too.
                default:
                    return 0xFF;
            }
        }

        /// <summary>
        /// Erase commands take effect when the chip select is released; program and erase clear
        /// the write enable latch.
        /// </summary>
        void FlashDeselected()
        {
            switch (m_flash_cmd)
            {
                case 0xC7:
                case 0x60:
                    if (m_flash_wel) Fill(0, FLASH_SIZE);
                    m_flash_wel = false;
                    break;
                case 0xD8:
                    if (m_flash_wel && m_flash_pos >= 4) Fill(m_flash_address - m_flash_address % FLASH_BLOCK_SIZE, FLASH_BLOCK_SIZE);
                    m_flash_wel = false;
                    break;
                case 0x02:
                    m_flash_wel = false;
                    break;
            }
            m_flash_cmd = 0;
        }

        void Fill(int address, int count)
        {
            for (int i = address; i < address + count; i++) m_flash[i] = 0xFF;
        }

        void VoltagesLoop()
        {
            while (m_running)
            {
                Thread.Sleep(10);
                byte[] data;
                lock (m_lock) { data = Voltages(); }
                foreach (Connection c in Connections())
                {
                    if (c.VoltagesPeriod == 0 || DateTime.Now < c.VoltagesDue) continue;
                    c.VoltagesDue = DateTime.Now.AddMilliseconds(c.VoltagesPeriod);
                    Send(c, EVENT_EXTERNAL_VOLTAGES, OK, data);
                }
            }
        }

        /// <summary>
        /// Answers an M-SEARCH for the board or for ssdp:all with a unicast reply to the sender.
        /// </summary>
        void SsdpLoop()
        {
            while (m_running)
            {
                IPEndPoint sender = null;
                byte[] request;
                try { request = m_ssdp.Receive(ref sender); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }

                string text = Encoding.UTF8.GetString(request);
                if (!text.StartsWith("M-SEARCH")) continue;

                string st = null;
                foreach (string line in text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().ToUpper() == "ST") st = line.Substring(colon + 1).Trim();
                }
                if (st != SEARCH_TARGET && st != "ssdp:all") continue;

                // The reply is sent at once and has no LOCATION, SERVER or DATE header. A UPnP
                // device's search response carries those headers and is delayed by a random time
                // up to the request's MX value.
                byte[] reply = Encoding.UTF8.GetBytes(string.Format(
                    "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nST: {0}\r\nUSN: uuid:spimaster-{1:X12}::{0}\r\n\r\n",
                    SEARCH_TARGET, SerialNumber));
                try { m_ssdp.Send(reply, reply.Length, sender); }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Runs the stand-in until it is killed. Standard input drives the outside world:
        /// "input &lt;pin&gt; high|low" and "voltages &lt;vcc&gt; &lt;adc1&gt; &lt;adc2&gt;" [mV].
        /// </summary>
        public static void Main(string[] args)
        {
            SpiMasterDevice device = new SpiMasterDevice();
            device.CommandReceived += Console.WriteLine;
            device.Start();
            Console.WriteLine("SPI Master stand-in listening on 127.0.0.1:{0}", PORT);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length == 3 && words[0] == "input" && (words[2] == "high" || words[2] == "low"))
                    {
                        device.SetInput(int.Parse(words[1]), words[2] == "high");
                        Console.WriteLine("input {0} {1}", words[1], words[2]);
                    }
                    else if (words.Length == 4 && words[0] == "voltages")
                    {
                        device.SetVoltages(ushort.Parse(words[1]), ushort.Parse(words[2]), ushort.Parse(words[3]));
                        Console.WriteLine("voltages {0} {1} {2}", words[1], words[2], words[3]);
                    }
                    else if (words.Length > 0)
                    {
                        Console.WriteLine("usage: input <pin> high|low | voltages <vcc> <adc1> <adc2>");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
