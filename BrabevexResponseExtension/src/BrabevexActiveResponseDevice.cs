/*
 * Exposes one board's debounced GPIO pins as a queue of button events and its two ADC voltages as
 * axis positions. The constructor opens the board and wires the debouncer's LevelChanged event to
 * a handler that turns each pin level change into a ResponseInfo. The handler and the
 * getResponseCount, getResponseData and clearResponseData methods share one queue, and every
 * access to it goes through m_lock. Each method that can fail stores the exception message in
 * m_last_error before rethrowing it, which is what getLastError then returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrabevexResponseExtension
{
    [Guid("B400B09A-4F7F-4761-B4A7-DBF35DE6D67E")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BrabevexActiveResponseDevice : IActiveResponseDevice
    {
        public BrabevexActiveResponseDevice(string port)
        {
            m_name = "brabevex SPI Master: " + port;
            // The board is created here, so a device for this port exists only once an active
            // device has been constructed.
            m_board = new brabevex.SpiMaster.Board(port);
            m_lock = new object();
            m_last_error = "";
            m_response_infos = new Queue<ResponseInfo>();

            m_debounce = new brabevex.SpiMaster.DebounceGpio(m_board);
            m_debounce.DeadTime = TimeSpan.FromMilliseconds(100);
            // The handler adds events to the queue that the polling methods drain, so both sides
            // must take m_lock.
            m_debounce.LevelChanged += m_debounce_LevelChanged;
        }

        /// <summary>
        /// Pin and level give the button index: pin 3 going HIGH yields 6, and pin 3 going LOW
        /// yields 7.
        /// </summary>
        private void m_debounce_LevelChanged(object sender, brabevex.SpiMaster.DebounceGpio.EventArgs e)
        {
            ResponseInfo info = new ResponseInfo();
            // No timestamp is filled in, so time and uncertainty keep their default of zero.
            info.useTime = 0;

            if (e.Level == brabevex.SpiMaster.Gpio.Level.HIGH)
                info.buttonIndex = (uint)(e.Pin * 2);
            else
                info.buttonIndex = (uint)(e.Pin * 2 + 1);

            lock (m_lock)
            {
                m_response_infos.Enqueue(info);
            }
        }

        private object m_lock;
        private readonly string m_name;
        private brabevex.SpiMaster.Board m_board;
        private brabevex.SpiMaster.DebounceGpio m_debounce;
        private readonly Queue<ResponseInfo> m_response_infos;
        private string m_last_error;

        public string getName()
        {
            return m_name;
        }

        /// <summary>
        /// Both indices are -1, so no button is reported as an X or Y index.
        /// </summary>
        public void getXYIndices(out int xIndex, out int yIndex)
        {
            xIndex = -1;
            yIndex = -1;
        }

        public string processMessage(string message)
        {
            return "";
        }

        public uint getResponseCount()
        {
            try
            {
                lock (m_lock)
                {
                    return (uint)m_response_infos.Count;
                }
            }
            catch (Exception e)
            {
                m_last_error = e.Message;
                throw;
            }
        }

        public void getResponseData([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ResponseInfo[] data, ref uint count)
        {
            try
            {
                lock (m_lock)
                {
                    // The count the caller passes in is the capacity of data. With 10 slots and 3
                    // queued events, 3 are dequeued and count becomes 3. With 2 slots and 5 queued
                    // events, the other 3 stay queued for the next call.
                    UInt32 realCount = Math.Min(count, (uint)m_response_infos.Count);
                    for (UInt32 i = 0; i < realCount; ++i)
                    {
                        data[i] = m_response_infos.Dequeue();
                    }
                    count = realCount;
                }
            }
            catch (Exception e)
            {
                m_last_error = e.Message;
                throw;
            }
        }

        public void clearResponseData()
        {
            try
            {
                lock (m_lock)
                {
                    m_response_infos.Clear();
                }
            }
            catch (Exception e)
            {
                m_last_error = e.Message;
                throw;
            }
        }

        /// <summary>
        /// The ADC voltages are divided by 5000.0 to give positions. count caps how many slots are
        /// written: with count 1 only positions[0] is set, and count stays 1.
        /// </summary>
        public void pollAxisPositions([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] double[] positions, ref uint count)
        {
            try
            {
                if (count > 0)
                    positions[0] = m_board.VoltageAdc1 / 5000.0;
                if (count > 1)
                    positions[1] = m_board.VoltageAdc2 / 5000.0;
                // A count above 2 is cut to the two axes this board has. A count of 0, 1 or 2 is
                // left as it was.
                if (count > 2)
                    count = 2;
            }
            catch (Exception e)
            {
                m_last_error = e.Message;
                throw;
            }
        }

        public void pollAxisChanges([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] double[] changes, ref uint count)
        {
            // Sets count to 0, so no axis changes are ever reported.
            count = 0;
        }

        public string getLastError()
        {
            return m_last_error;
        }
    }
}
