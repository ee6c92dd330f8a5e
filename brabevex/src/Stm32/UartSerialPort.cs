/*
 * Carries a byte stream over a serial port with a framed, acknowledged protocol. Written bytes are
 * queued and sent as frames of ESCAPE, PID_DATA, a length of at most 64, the data and an 8-bit
 * CRC, with each ESCAPE in the data or CRC sent twice. Only one data frame is outstanding: an ACK
 * frees the next, a NACK resends at once, and silence resends after a second, checked only when
 * SendData runs. Incoming bytes go one at a time through a state machine that rebuilds frames,
 * checks the CRC, answers ACK or NACK and moves good data to the read queue.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace brabevex.Stm32
{
    class UartSerialPort : Port
    {
        /// <summary>
        /// Frame start marker; inside data or CRC it is sent doubled so the receiver can tell a
        /// literal byte from a marker.
        /// </summary>
        const byte ESCAPE = 0xFE;

        const byte PID_DATA = 0;
        const byte PID_ACK = 1;
        const byte PID_NACK = 2;

        /// <summary>
        /// Seconds before an unacknowledged data frame may be resent.
        /// </summary>
        const int TIMEOUT_TX = 1;
        /// <summary>
        /// Seconds after a frame's start marker before a partly received frame is abandoned.
        /// </summary>
        const int TIMEOUT_RX = 1;

        private SerialPort m_com_port;

        private readonly Queue<byte> m_tx_buf;
        private readonly Queue<byte> m_rx_buf;

        /// <summary>
        /// Exact encoded bytes of the data frame awaiting an ACK, or null when none is; while set,
        /// SendData builds no new frame.
        /// </summary>
        private byte[] m_tx_pending_msg;
        private DateTime m_tx_timeout;

        private RxState m_rx_state;
        private byte m_rx_pid;
        private byte m_rx_len;
        /// <summary>
        /// Unescaped payload of the frame being received; it reaches m_rx_buf only after its CRC
        /// matches.
        /// </summary>
        private readonly Queue<byte> m_rx_buf_raw;
        private byte m_rx_crc;
        private DateTime m_rx_timeout;
        private readonly object m_lock;

        public UartSerialPort(string port, int baud_rate)
        {
            m_tx_buf = new Queue<byte>();
            m_rx_buf = new Queue<byte>();
            m_rx_buf_raw = new Queue<byte>();
            m_lock = new object();

            m_rx_state = RxState.RX_IDLE;

            m_com_port = new SerialPort(port);
            m_com_port.BaudRate = baud_rate;

            // The handler is raised on a secondary thread, so all protocol state it touches is
            // guarded by m_lock.
            m_com_port.DataReceived += new SerialDataReceivedEventHandler(m_com_port_DataReceived);

            m_com_port.Open();
        }

        public override string PortName 
        {
            get
            {
                return m_com_port.PortName;
            }
        }

        void m_com_port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data;
            int bytes_read;
            bool data_received;

            data = new byte[1000];
            // Returns the bytes already available, up to 1000, rather than waiting for all 1000.
            bytes_read = m_com_port.Read(data, 0, data.Length);

            lock (m_lock)
            {
                for (int i = 0; i < bytes_read; i++)
                {
                    ParseRawRxData(data[i]);

                    // Each completed frame is acted on before the next byte is parsed, because
                    // ExecuteRxPid resets the parser and another frame may follow in the same
                    // batch.
                    if (m_rx_state == RxState.RX_COMPLETE)
                    {
                        ExecuteRxPid();
                    }
                }

                // True whenever unread data is queued, also when this batch added none, such as a
                // batch holding only an ACK while earlier data is still unread.
                if (m_rx_buf.Count > 0)
                {
                    data_received = true;
                }
                else
                {
                    data_received = false;
                }
            }

            if (data_received)
            {
                OnDataReceived();
            }

            // Runs after every batch: an ACK just handled has cleared m_tx_pending_msg, so the
            // next queued frame goes out here, and an expired timeout resends the pending one.
            lock (m_lock)
            {
                SendData();
            }
        }

        public override void Dispose()
        {
            if (m_com_port != null)
            {
                try { m_com_port.Close(); } catch { }
                try { m_com_port.Dispose(); } catch { }
                m_com_port = null;
            }
        }

        public override bool IsOpen
        {
            get { return m_com_port.IsOpen; }
        }

        public override int BytesToRead
        {
            get
            {
                lock (m_lock)
                {
                    return m_rx_buf.Count;
                }
            }
        }

        public override void Write(byte[] buffer)
        {
            lock (m_lock)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    m_tx_buf.Enqueue(buffer[i]);
                }

                SendData();
            }
        }

        public override int Read(byte[] buffer)
        {
            // Fills buffer from the front with whatever is queued and returns the count, 0 when
            // nothing is queued; it never waits.
            int count = 0;

            lock (m_lock)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (m_rx_buf.Count == 0)
                    {
                        break;
                    }

                    buffer[i] = m_rx_buf.Dequeue();
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Called only with m_lock held, from Write and from the receive handler, so the resend
        /// timeout is checked only when one of those runs.
        /// </summary>
        private void SendData()
        {
            int length;
            byte[] data;
            int tx_index;
            byte b;
            byte crc = 0;

            // if a message is already pending, resend it after the timeout or keep waiting for the ack

            if (m_tx_pending_msg != null)
            {
                if (DateTime.Now > m_tx_timeout)
                {
                    m_com_port.Write(m_tx_pending_msg, 0, m_tx_pending_msg.Length);
                    m_tx_timeout = DateTime.Now.AddSeconds(TIMEOUT_TX);
                }
                return;
            }

            if (m_tx_buf.Count == 0)
            {
                return;
            }

            // construct the message packet

            if (m_tx_buf.Count > 64)
            {
                // At most 64 payload bytes per frame, matching the receiver's limit: 100 queued
                // bytes go out as a 64-byte frame and, after its ACK, a 36-byte one.
                length = 64;
            }
            else
            {
                length = m_tx_buf.Count;
            }
            
            // The CRC covers the length byte first and then the unescaped data bytes, the same
            // order ExecuteRxPid checks.
            Crc8.Calculate((byte)length, ref crc);

            // Sized for the worst case: 3 header bytes, 64 data bytes all doubled to 128, and a
            // doubled CRC of 2, for 133 in all.
            data = new byte[3 + 2 * 64 + 2];
            tx_index = 0;

            data[tx_index++] = ESCAPE;
            data[tx_index++] = PID_DATA;
            // The length is at most 64, so it can never equal ESCAPE and is sent without escaping.
            data[tx_index++] = (byte)length;
            for (int i = 0; i < length; i++)
            {
                b = m_tx_buf.Dequeue();

                Crc8.Calculate(b, ref crc);

                data[tx_index++] = b;
                // Writing 01 FE yields FE 00 02 01 FE FE followed by the CRC byte, which is itself
                // doubled if it equals FE.
                if (b == ESCAPE)
                {
                    data[tx_index++] = b;
                }
            }
            data[tx_index++] = crc;
            if (crc == ESCAPE)
            {
                data[tx_index++] = crc;
            }

            // Copied to an array of the exact encoded length and kept for resends until the ACK
            // arrives.
            m_tx_pending_msg = new byte[tx_index];
            for (int i = 0; i < tx_index; i++)
            {
                m_tx_pending_msg[i] = data[i];
            }

            // send the message and update the retry timeout

            m_com_port.Write(m_tx_pending_msg, 0, m_tx_pending_msg.Length);
            m_tx_timeout = DateTime.Now.AddSeconds(TIMEOUT_TX);
        }

        /// <summary>
        /// ACK and NACK frames are only ESCAPE and the PID, with no length or CRC; the parser
        /// completes them as soon as the PID byte arrives.
        /// </summary>
        private void SendAck()
        {
            byte[] data = new byte[2];

            data[0] = ESCAPE;
            data[1] = PID_ACK;

            m_com_port.Write(data, 0, data.Length);
        }

        private void SendNack()
        {
            byte[] data = new byte[2];

            data[0] = ESCAPE;
            data[1] = PID_NACK;

            m_com_port.Write(data, 0, data.Length);
        }

        private enum RxState
        {
            RX_IDLE,
            RX_SYNC,
            RX_PID,
            RX_DATA,
            RX_DATA_ESCAPE,
            RX_CRC,
            RX_CRC_ESCAPE,
            RX_COMPLETE,
        }

        private void ParseRawRxData(byte data)
        {
            // A frame whose start marker came more than TIMEOUT_RX seconds ago is dropped, and the
            // current byte is then parsed from RX_IDLE, so it can begin a new frame.
            if (m_rx_state != RxState.RX_IDLE)
            {
                if (DateTime.Now > m_rx_timeout)
                {
                    m_rx_state = RxState.RX_IDLE;
                }
            }

            switch (m_rx_state)
            {
                case RxState.RX_IDLE:
                    if (data == ESCAPE)
                    {
                        m_rx_state = RxState.RX_SYNC;
                        m_rx_timeout = DateTime.Now.AddSeconds(TIMEOUT_RX);
                    }
                    break;

                case RxState.RX_SYNC:
                    // Two ESCAPE bytes in a row outside a frame are not a frame start, so the
                    // parser resets.
                    if (data == ESCAPE)
                    {
                        m_rx_state = RxState.RX_IDLE;
                        break;
                    }

                    // Any PID other than PID_DATA completes the frame at once; ExecuteRxPid
                    // ignores PIDs it does not know.
                    m_rx_pid = data;
                    m_rx_buf_raw.Clear();

                    switch (m_rx_pid)
                    {
                        case PID_DATA:
                            m_rx_state = RxState.RX_PID;
                            break;

                        default:
                            m_rx_state = RxState.RX_COMPLETE;
                            break;
                    }
                    break;

                // This state reads the length byte; a length above 64 abandons the frame.
                case RxState.RX_PID:
                    if (data > 64)
                    {
                        m_rx_state = RxState.RX_IDLE;
                        break;
                    }

                    m_rx_len = data;

                    // An empty data frame goes straight to its CRC byte.
                    if (m_rx_len == 0)
                    {
                        m_rx_state = RxState.RX_CRC;
                    }
                    else
                    {
                        m_rx_state = RxState.RX_DATA;
                    }
                    break;

                case RxState.RX_DATA:
                    if (data == ESCAPE)
                    {
                        m_rx_state = RxState.RX_DATA_ESCAPE;
                    }
                    else
                    {
                        m_rx_buf_raw.Enqueue(data);

                        if (m_rx_buf_raw.Count == m_rx_len)
                        {
                            m_rx_state = RxState.RX_CRC;
                        }
                    }
                    break;

                // After an ESCAPE inside data only a second ESCAPE, standing for one literal FE,
                // is valid; any other byte abandons the frame and is not reparsed as a new start.
                case RxState.RX_DATA_ESCAPE:
                    if (data != ESCAPE)
                    {
                        m_rx_state = RxState.RX_IDLE;
                        break;
                    }

                    m_rx_state = RxState.RX_DATA;

                    m_rx_buf_raw.Enqueue(data);

                    if (m_rx_buf_raw.Count == m_rx_len)
                    {
                        m_rx_state = RxState.RX_CRC;
                    }
                    break;

                case RxState.RX_CRC:
                    if (data == ESCAPE)
                    {
                        m_rx_state = RxState.RX_CRC_ESCAPE;
                    }
                    else
                    {
                        m_rx_state = RxState.RX_COMPLETE;
                        m_rx_crc = data;
                    }
                    break;

                case RxState.RX_CRC_ESCAPE:
                    if (data != ESCAPE)
                    {
                        m_rx_state = RxState.RX_IDLE;
                        break;
                    }

                    m_rx_state = RxState.RX_COMPLETE;
                    m_rx_crc = data;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Acts on a completed frame and then returns the parser to RX_IDLE so the next byte starts
        /// a fresh search for a frame.
        /// </summary>
        private void ExecuteRxPid()
        {
            byte crc;

            if (m_rx_state != RxState.RX_COMPLETE)
            {
                return;
            }

            switch (m_rx_pid)
            {
                case PID_DATA:
                    crc = 0;

                    // Recomputes the CRC exactly as SendData builds it, over the length and then
                    // the payload.
                    Crc8.Calculate((byte)m_rx_buf_raw.Count, ref crc);
                    Crc8.Calculate(m_rx_buf_raw.ToArray(), ref crc);

                    if (m_rx_crc == crc)
                    {
                        while (m_rx_buf_raw.Count > 0)
                        {
                            // Only payloads whose CRC matches reach m_rx_buf, in the order their
                            // frames arrived.
                            m_rx_buf.Enqueue(m_rx_buf_raw.Dequeue());
                        }

                        SendAck();
                    }
                    else
                    {
                        m_rx_buf_raw.Clear();

                        // The NACK asks the peer to resend its pending frame.
                        SendNack();
                    }
                    break;

                case PID_ACK:
                    // Frees SendData to build the next frame; the receive handler calls SendData
                    // after the batch.
                    m_tx_pending_msg = null;
                    break;

                case PID_NACK:
                    if (m_tx_pending_msg != null)
                    {
                        // Resent at once; the retry deadline in m_tx_timeout is left unchanged.
                        m_com_port.Write(m_tx_pending_msg, 0, m_tx_pending_msg.Length);
                    }
                    break;

                default:
                    break;
            }

            m_rx_state = RxState.RX_IDLE;
        }
    }
}
