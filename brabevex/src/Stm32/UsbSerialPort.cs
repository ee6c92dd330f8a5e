/*
 * Wraps a serial port as a Port whose writes are queued and sent asynchronously. Write adds bytes
 * to a shared queue under a lock and starts a send; each completion callback starts the next send,
 * so at most one write is in flight until the queue is empty. A failed write empties the queue and
 * sets an error flag, which the next IsOpen check turns into closing the port. Reads go straight
 * to the serial port, and its data-received event is passed on to the base class. Dispose waits
 * for queued data before closing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace brabevex.Stm32 {
  class UsbSerialPort : Port {

    private SerialPort m_port;
    private readonly object m_lock;
    private readonly Queue<byte> m_write_buffer;
    private bool m_pending_write;
    private bool m_io_error; //controls check Connected

    public UsbSerialPort(string port) {
      m_port = new SerialPort(port);
      m_port.DataReceived += new SerialDataReceivedEventHandler(m_port_DataReceived);
      m_port.Open();
      m_lock = new object();
      m_write_buffer = new Queue<byte>();
      m_pending_write = false;
      m_io_error = false;
    }

    public override void Dispose() {
      // Closing first would drop bytes still queued or in flight.
      WaitForEmptyWriteBuffer();
      if (m_port != null) {
        try { m_port.Close(); } catch { }
        try { m_port.Dispose(); } catch { }
        m_port = null;
      }
    }

    public override string PortName {
      get { return m_port.PortName; }
    }

    public override bool IsOpen {
      get {
        lock (m_lock) {
          // Closing here makes IsOpen report false after a failed write, so the next Write throws
          // instead of queuing data that cannot be sent.
          if (m_io_error) {
            try {
              m_io_error = false;
              m_port.Close();
            }
            catch { }
          }
        }
        return m_port.IsOpen;
      }
    }

    private void WaitForEmptyWriteBuffer() {
      // Polls every millisecond but gives up after two seconds, so Dispose returns even if data
      // remain queued.
      var end_time = DateTime.Now.AddSeconds(2);
      while (DateTime.Now < end_time) {
        lock (m_lock) {
          if (m_pending_write == false && m_write_buffer.Count == 0) break;
        }
        System.Threading.Thread.Sleep(1);
      }
    }

    public override void Write(byte[] buf) {
      if (!IsOpen) throw new System.InvalidOperationException();
      lock (m_lock) {
        for (int i = 0; i < buf.Length; i++) m_write_buffer.Enqueue(buf[i]);
      }
      BeginWrite();
    }

    public override int Read(byte[] buf) {
      return m_port.Read(buf, 0, buf.Length);
    }

    public override int BytesToRead {
      get { return m_port.BytesToRead; }
    }

    private void m_port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
      base.OnDataReceived();
    }

    private void BeginWrite() {
      byte[] buffer;
      lock (m_lock) {
        if (m_write_buffer.Count == 0) return; //empty nothing to write
        if (m_pending_write) return; //already waiting for a write
        // The callback clears this flag, and BeginWrite returns early while it is set.
        m_pending_write = true;
        //NOTE: on windows bulk USB maximum packet size is probably 64 bytes (check usbser.sys), so be careful not to send multiples of 64 bytes, see below
        if (m_write_buffer.Count > 1023) buffer = new byte[1023];
        else if (m_write_buffer.Count % 64 == 0) buffer = new byte[m_write_buffer.Count - 1]; //write one less byte; otherwise the data is not transferred immediately
        else buffer = new byte[m_write_buffer.Count];
        // With 128 bytes queued, the rule above sends 127 now, and the last byte goes out in the
        // next chunk started from the callback.
        for (int i = 0; i < buffer.Length; i++) buffer[i] = m_write_buffer.Dequeue();
      }
      try {
        m_port.BaseStream.BeginWrite(buffer, 0, buffer.Length, WriteCallback, null);
      }
      catch {
        // Clearing the flag lets a later Write start a new send.
        lock (m_lock) m_pending_write = false;
        throw;
      }
    }

    private void WriteCallback(IAsyncResult ar) {
      try {
        // EndWrite raises any error from the send; on success the next chunk is started.
        m_port.BaseStream.EndWrite(ar);
        lock (m_lock) m_pending_write = false;
        BeginWrite();
      }
      catch (Exception) {
        lock (m_lock) {
          m_pending_write = false;
          m_io_error = true;
          // Queued bytes are discarded, since the port is about to be closed.
          m_write_buffer.Clear();
        }
      }
    }

  }
}
