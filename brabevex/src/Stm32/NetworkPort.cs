/*
 * Carries a byte stream over a TCP connection to port 3030 of the given host, behind the Port
 * interface. Received bytes flow from a continuous asynchronous read loop into a locked queue,
 * from which Read drains them, and each completed read raises DataReceived. Writes are queued
 * under the same lock and sent with at most one asynchronous write in flight; the write callback
 * starts the next chunk until the queue is empty. The lock object guards both queues and the
 * pending-write flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;

namespace brabevex.Stm32
{
    class NetworkPort : Port
    {
        /// <summary>
        /// Assigned only in the constructor; IsOpen, Dispose and both asynchronous loops all read
        /// its connection state.
        /// </summary>
        private TcpClient m_tcp_client;
        private readonly string m_hostname;
        /// <summary>
        /// Guards both byte queues and m_write_pending, which are touched both from caller threads
        /// and from thread-pool callbacks.
        /// </summary>
        private readonly object m_lock;
        private readonly Queue<byte> m_read_buffer;
        /// <summary>
        /// Target of every asynchronous read; only one read is outstanding at a time, because the
        /// next one starts only from the callback after these bytes are copied out.
        /// </summary>
        private readonly byte[] m_read_raw_buffer;
        private readonly Queue<byte> m_write_buffer;
        /// <summary>
        /// Set while a BeginWrite is in flight, so Write calls made meanwhile only queue their
        /// bytes; WriteCallback clears it and starts the next chunk.
        /// </summary>
        private bool m_write_pending;

        public NetworkPort(string hostname)
        {
            m_lock = new object();
            m_read_buffer = new Queue<byte>();
            m_read_raw_buffer = new byte[1500];
            m_write_buffer = new Queue<byte>();
            m_write_pending = false;

            m_hostname = hostname;
            // Connects synchronously and throws if the host cannot be reached, so no instance
            // exists without a connection attempt; the read loop starts right after.
            m_tcp_client = new TcpClient(hostname, 3030);
            BeginRead();
        }

        /// <summary>
        /// Closes the client also after the connection has dropped, so its socket is released; the
        /// field is never set to null, so IsOpen stays usable after disposal.
        /// </summary>
        public override void Dispose()
        {
            if (m_tcp_client != null)
            {
                m_tcp_client.Close();
            }
        }

        public override string PortName
        {
            get { return m_hostname; }
        }

        /// <summary>
        /// Returns at once with what is already queued and never waits: for a 10-byte buf and 4
        /// queued bytes it fills buf[0..3] and returns 4, and with nothing queued it returns 0.
        /// </summary>
        public override int Read(byte[] buf)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException();
            }

            int bytes_received;

            lock (m_lock)
            {
                bytes_received = buf.Length;
                if (bytes_received > m_read_buffer.Count)
                {
                    bytes_received = m_read_buffer.Count;
                }

                for (int i = 0; i < bytes_received; i++)
                {
                    buf[i] = m_read_buffer.Dequeue();
                }
            }

            return bytes_received;
        }

        public override void Write(byte[] buf)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException();
            }

            lock (m_lock)
            {
                for (int i = 0; i < buf.Length; i++)
                {
                    m_write_buffer.Enqueue(buf[i]);
                }

                // Called inside the lock, so checking m_write_pending and dequeuing the chunk
                // cannot interleave with WriteCallback.
                BeginWrite();
            }
        }

        public override bool IsOpen
        {
            get { return m_tcp_client.Connected; }
        }

        public override int BytesToRead
        {
            get 
            {
                if (!IsOpen)
                {
                    throw new InvalidOperationException();
                }

                lock (m_lock)
                {
                    return m_read_buffer.Count; 
                }
            }
        }

        private void BeginRead()
        {
            if (m_tcp_client == null)
            {
                return;
            }

            if (!m_tcp_client.Connected)
            {
                return;
            }

            // Does not block; ReadCallback runs later on a thread-pool thread when data or an
            // error arrives.
            m_tcp_client.GetStream().BeginRead(m_read_raw_buffer, 0, m_read_raw_buffer.Length, ReadCallback, null);
        }

        /// <summary>
        /// Runs on a thread-pool thread. If the client is no longer connected, EndRead fails (also
        /// when Dispose has closed the stream) or the peer has closed the connection, the loop ends
        /// and is not restarted.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            if (m_tcp_client == null)
            {
                return;
            }

            if (!m_tcp_client.Connected)
            {
                return;
            }

            int bytes_received;
            try
            {
                bytes_received = m_tcp_client.GetStream().EndRead(ar);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                return;
            }

            // A return of 0 means the peer closed the stream. Connected would still report true,
            // so the client is closed and IsOpen reports the disconnection.
            if (bytes_received == 0)
            {
                m_tcp_client.Close();
                return;
            }

            lock (m_lock)
            {
                for (int i = 0; i < bytes_received; i++)
                {
                    m_read_buffer.Enqueue(m_read_raw_buffer[i]);
                }
            }

            // Raised after the lock is released, so a handler does not hold up Read or Write on
            // other threads while it runs.
            OnDataReceived();

            // The loop restarts only after the bytes have been copied into the queue, because the
            // next read reuses m_read_raw_buffer.
            BeginRead();
        }

        private void BeginWrite()
        {
            if (m_tcp_client == null)
            {
                return;
            }

            if (!m_tcp_client.Connected)
            {
                return;
            }

            if (m_write_buffer.Count == 0)
            {
                return;
            }

            if (m_write_pending)
            {
                return;
            }

            m_write_pending = true;

            byte[] write_arr;

            // Chunks are capped at 1500 bytes: 4000 queued bytes go out as 1500, 1500 and 1000
            // over three successive write completions.
            if (m_write_buffer.Count > 1500)
            {
                write_arr = new byte[1500];
            }
            else
            {
                write_arr = new byte[m_write_buffer.Count];
            }

            for (int i = 0; i < write_arr.Length; i++)
            {
                write_arr[i] = m_write_buffer.Dequeue();
            }

            m_tcp_client.GetStream().BeginWrite(write_arr, 0, write_arr.Length, WriteCallback, null);
        }

        private void WriteCallback(IAsyncResult ar)
        {
            lock (m_lock)
            {
                // Cleared before EndWrite, so after an IOException a later Write can still start a
                // new chunk.
                m_write_pending = false;

                try
                {
                    m_tcp_client.GetStream().EndWrite(ar);
                }
                catch (IOException)
                {
                    return;
                }

                // Sends the next queued chunk if there is one, which keeps the write loop going
                // until the queue is empty.
                BeginWrite();
            }
        }
    }
}
