/*
 * Runs a list of serializable command messages against a board and blocks until the board reports
 * that every started command has finished. Execute picks an Execute* helper for each message by
 * its runtime type. The helper appends the message to m_messages and starts the matching
 * asynchronous board call. The board's completion events are attached only while Execute runs;
 * each one advances m_messages_completed and signals m_event. That shared counter is both the
 * index of the oldest unfinished message and the progress figure sent through ExecuteStatus, so
 * completions must arrive in the order the commands were started.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using System.ComponentModel;

namespace brabevex.SpiMaster
{
    public class MessageProcessor
    {
        #region Message base class

        /// <summary>
        /// Lists every concrete message type so that XmlSerializer can write and read a
        /// List&lt;Message&gt; holding the derived types. A new message class needs an entry here
        /// and also a branch in Execute, which otherwise throws ArgumentException.
        /// </summary>
        [XmlInclude(typeof(MessageSpiDataTxRx))]
        [XmlInclude(typeof(MessageSpiDataTx))]
        [XmlInclude(typeof(MessageSpiDataRx))]
        [XmlInclude(typeof(MessageSpiWaitForData))]
        [XmlInclude(typeof(MessagePause))]
        [XmlInclude(typeof(MessageGpioOutputs))]
        [XmlInclude(typeof(MessageGpioInputWait))]
        public abstract class Message : INotifyPropertyChanged
        {
            /// <summary>
            /// Raises PropertyChanged with the given property name; the null check skips the call
            /// when nobody has subscribed. Every setter below calls it only when the new value
            /// differs, and arrays are compared by reference, so changing elements of an array in
            /// place raises nothing.
            /// </summary>
            protected void OnPropertyChanged(string name)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion
        }
        #endregion

        #region SPI transfer message

        /// <summary>
        /// Sends TxData through TransferDataTxRxAsync; SpiMaster_TransferDataCompleted later stores
        /// the returned bytes in RxData.
        /// </summary>
        public class MessageSpiDataTxRx : Message
        {
            private byte[] m_tx_data;
            private byte[] m_rx_data;
            private SpiMaster.BitOrder m_bit_order;
            private bool[] m_chip_select;

            public MessageSpiDataTxRx()
            {
                // TxData starts as an empty array rather than null; ChipSelect and RxData stay
                // null until set.
                m_tx_data = new byte[0];
            }
            public byte[] TxData
            {
                get
                {
                    return m_tx_data;
                }
                set
                {
                    if (value != m_tx_data)
                    {
                        m_tx_data = value;
                        OnPropertyChanged("TxData");
                    }
                }
            }
            /// <summary>
            /// Excluded from XML so a saved message list holds only inputs; the internal setter
            /// limits writes to this assembly, where the completion handler fills it.
            /// </summary>
            [XmlIgnoreAttribute]
            public byte[] RxData
            {
                get
                {
                    return m_rx_data;
                }
                internal set
                {
                    if (value != m_rx_data)
                    {
                        m_rx_data = value;
                        OnPropertyChanged("RxData");
                    }
                }
            }
            public SpiMaster.BitOrder BitOrder
            {
                get
                {
                    return m_bit_order;
                }
                set
                {
                    if (value != m_bit_order)
                    {
                        m_bit_order = value;
                        OnPropertyChanged("BitOrder");
                    }
                }
            }
            public bool[] ChipSelect
            {
                get
                {
                    return m_chip_select;
                }
                set
                {
                    if (value != m_chip_select)
                    {
                        m_chip_select = value;
                        OnPropertyChanged("ChipSelect");
                    }
                }
            }
        }
        #endregion

        #region SPI transmitt message

        /// <summary>
        /// Transmit-only transfer through TransferDataTxAsync; its completion is counted but no
        /// data is stored on the message.
        /// </summary>
        public class MessageSpiDataTx : Message
        {
            private byte[] m_tx_data;
            private SpiMaster.BitOrder m_bit_order;
            private bool[] m_chip_select;

            public MessageSpiDataTx()
            {
                m_tx_data = new byte[0];
            }
            public byte[] TxData
            {
                get
                {
                    return m_tx_data;
                }
                set
                {
                    if (value != m_tx_data)
                    {
                        m_tx_data = value;
                        OnPropertyChanged("TxData");
                    }
                }
            }
            public SpiMaster.BitOrder BitOrder
            {
                get
                {
                    return m_bit_order;
                }
                set
                {
                    if (value != m_bit_order)
                    {
                        m_bit_order = value;
                        OnPropertyChanged("BitOrder");
                    }
                }
            }
            public bool[] ChipSelect
            {
                get
                {
                    return m_chip_select;
                }
                set
                {
                    if (value != m_chip_select)
                    {
                        m_chip_select = value;
                        OnPropertyChanged("ChipSelect");
                    }
                }
            }
        }
        #endregion

        #region SPI receive message

        /// <summary>
        /// Reads RxCount bytes through TransferDataRxAsync, and the completion handler stores them
        /// in RxData; RxCount starts at zero.
        /// </summary>
        public class MessageSpiDataRx : Message
        {
            private int m_rx_count;
            private byte[] m_rx_data;
            private SpiMaster.BitOrder m_bit_order;
            private bool[] m_chip_select;

            public MessageSpiDataRx()
            {
                m_rx_count = 0;
            }
            public int RxCount
            {
                get
                {
                    return m_rx_count;
                }
                set
                {
                    if (value != m_rx_count)
                    {
                        m_rx_count = value;
                        OnPropertyChanged("RxCount");
                    }
                }
            }
            [XmlIgnoreAttribute]
            public byte[] RxData
            {
                get
                {
                    return m_rx_data;
                }
                internal set
                {
                    if (value != m_rx_data)
                    {
                        m_rx_data = value;
                        OnPropertyChanged("RxData");
                    }
                }
            }
            public SpiMaster.BitOrder BitOrder
            {
                get
                {
                    return m_bit_order;
                }
                set
                {
                    if (value != m_bit_order)
                    {
                        m_bit_order = value;
                        OnPropertyChanged("BitOrder");
                    }
                }
            }
            public bool[] ChipSelect
            {
                get
                {
                    return m_chip_select;
                }
                set
                {
                    if (value != m_chip_select)
                    {
                        m_chip_select = value;
                        OnPropertyChanged("ChipSelect");
                    }
                }
            }
        }
        #endregion

        #region SPI wait for data message

        /// <summary>
        /// All six values are passed unchanged to WaitForDataAsync. Unlike the transfer messages,
        /// RxData and RxMask here are public, serialized inputs, and its completion only advances
        /// the counter without storing anything.
        /// </summary>
        public class MessageSpiWaitForData : Message
        {
            private byte[] m_tx_data;
            private byte[] m_rx_data;
            private byte[] m_rx_mask;
            private SpiMaster.BitOrder m_bit_order;
            private bool[] m_chip_select;
            private ushort m_timeout;

            /// <summary>
            /// The three arrays start empty and Timeout starts at 1; ChipSelect stays null until
            /// set.
            /// </summary>
            public MessageSpiWaitForData()
            {
                m_tx_data = new byte[0];
                m_rx_data = new byte[0];
                m_rx_mask = new byte[0];
                m_timeout = 1;
            }
            public byte[] TxData
            {
                get
                {
                    return m_tx_data;
                }
                set
                {
                    if (value != m_tx_data)
                    {
                        m_tx_data = value;
                        OnPropertyChanged("TxData");
                    }
                }
            }
            public byte[] RxData
            {
                get
                {
                    return m_rx_data;
                }
                set
                {
                    if (value != m_rx_data)
                    {
                        m_rx_data = value;
                        OnPropertyChanged("RxData");
                    }
                }
            }
            public byte[] RxMask
            {
                get
                {
                    return m_rx_mask;
                }
                set
                {
                    if (value != m_rx_mask)
                    {
                        m_rx_mask = value;
                        OnPropertyChanged("RxMask");
                    }
                }
            }
            public SpiMaster.BitOrder BitOrder
            {
                get
                {
                    return m_bit_order;
                }
                set
                {
                    if (value != m_bit_order)
                    {
                        m_bit_order = value;
                        OnPropertyChanged("BitOrder");
                    }
                }
            }
            public bool[] ChipSelect
            {
                get
                {
                    return m_chip_select;
                }
                set
                {
                    if (value != m_chip_select)
                    {
                        m_chip_select = value;
                        OnPropertyChanged("ChipSelect");
                    }
                }
            }
            public ushort Timeout
            {
                get
                {
                    return m_timeout;
                }
                set
                {
                    if (value != m_timeout)
                    {
                        m_timeout = value;
                        OnPropertyChanged("Timeout");
                    }
                }
            }
        }
        #endregion

        #region Pause message

        /// <summary>
        /// Time starts at 1 and is passed unchanged to Board.PauseAsync.
        /// </summary>
        public class MessagePause : Message
        {
            private ushort m_time;

            public MessagePause()
            {
                m_time = 1;
            }
            public ushort Time
            {
                get
                {
                    return m_time;
                }
                set
                {
                    if (value != m_time)
                    {
                        m_time = value;
                        OnPropertyChanged("Time");
                    }
                }
            }
        }
        #endregion

        #region GPIO message

        /// <summary>
        /// Levels is null until assigned and is passed as is to Gpio.SetOutputAsync.
        /// </summary>
        public class MessageGpioOutputs : Message
        {
            private Gpio.Level[] m_levels;

            public Gpio.Level[] Levels
            {
                get
                {
                    return m_levels;
                }
                set
                {
                    if (value != m_levels)
                    {
                        m_levels = value;
                        OnPropertyChanged("Levels");
                    }
                }
            }
        }
        #endregion

        #region GPIO wait message

        /// <summary>
        /// Timeout, Levels and MatchAll are passed to Gpio.InputWaitAsync; Timeout starts at 1,
        /// MatchAll at true and Levels at null.
        /// </summary>
        public class MessageGpioInputWait : Message
        {
            private ushort m_timeout;
            private Gpio.Level[] m_levels;
            private bool m_match_all;

            public MessageGpioInputWait()
            {
                m_timeout = 1;
                m_match_all = true;
            }
            public ushort Timeout
            {
                get
                {
                    return m_timeout;
                }
                set
                {
                    if (value != m_timeout)
                    {
                        m_timeout = value;
                        OnPropertyChanged("Timeout");
                    }
                }
            }
            public Gpio.Level[] Levels
            {
                get
                {
                    return m_levels;
                }
                set
                {
                    if (value != m_levels)
                    {
                        m_levels = value;
                        OnPropertyChanged("Levels");
                    }
                }
            }
            public bool MatchAll
            {
                get
                {
                    return m_match_all;
                }
                set
                {
                    if (value != m_match_all)
                    {
                        m_match_all = value;
                        OnPropertyChanged("MatchAll");
                    }
                }
            }
        }
        #endregion

        #region Events & Delegates
        /// <summary>
        /// Raised from the wait loop in Execute before each wait while messages are outstanding,
        /// once more after the loop, and a second time right after a handler asks to cancel.
        /// </summary>
        public event EventHandler<StatusEventArgs> ExecuteStatus;
        public class StatusEventArgs : System.EventArgs
        {
            public int ExecutedMessages { get; internal set; }
            public int NumberOfMessages { get; internal set; }
            /// <summary>
            /// A handler sets this to true to stop waiting; OnExecuteStatus then raises the stop
            /// report.
            /// </summary>
            public bool Cancel { get; set; }
        }
        #endregion

        private readonly Board m_board;
        /// <summary>
        /// Messages started in the current Execute call, in send order. The list is rebuilt at each
        /// call, and a completion handler finds its message at index m_messages_completed.
        /// </summary>
        private List<Message> m_messages;
        /// <summary>
        /// Count of completions received in this run; the completion handlers write it and the wait
        /// loop in Execute reads it.
        /// </summary>
        private int m_messages_completed;

        /// <summary>
        /// Each completion handler signals it so the wait loop wakes at once instead of sleeping
        /// out its one-second timeout; being auto-reset, one Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent m_event;

        public MessageProcessor(Board board)
        {
            this.m_board = board;
            this.m_event = new AutoResetEvent(false);
        }

        /// <summary>
        /// Reports progress and returns whether Execute should keep waiting. With no subscriber it
        /// returns true, so the wait ends only when every completion has arrived. For example, 3 of
        /// 5 done gives ExecutedMessages 3 and NumberOfMessages 5. If a handler sets Cancel, the
        /// same args object is raised again with ExecutedMessages 0 and NumberOfMessages -1 as a
        /// stop signal, and false is returned.
        /// </summary>
        private bool OnExecuteStatus()
        {
            if (ExecuteStatus == null)
                return true;

            StatusEventArgs e = new StatusEventArgs();
            e.ExecutedMessages = this.m_messages_completed;
            e.NumberOfMessages = this.m_messages.Count;
            e.Cancel = false;
            ExecuteStatus(this, e);

            bool cont = true;
            if (e.Cancel)
            {
                cont = false;
                e.ExecutedMessages = 0;
                e.NumberOfMessages = -1;
                ExecuteStatus(this, e);
            }

            return cont;
        }

        private void SpiMaster_TransferDataCompleted(object sender, EventArgs e)
        {
            // The completing message is the oldest unfinished one, at index m_messages_completed.
            // TransferDataCompleted serves all three SPI transfer kinds, so the type test decides
            // where the received bytes go; a transmit-only message stores nothing.
            MessageSpiDataTxRx messageTxRx = m_messages[m_messages_completed] as MessageSpiDataTxRx;
            MessageSpiDataRx messageRx = m_messages[m_messages_completed] as MessageSpiDataRx;
            if (messageTxRx != null)
                messageTxRx.RxData = (byte[])e.Data;
            else if (messageRx != null)
                messageRx.RxData = (byte[])e.Data;

            // The count goes up only after RxData is assigned; m_event then wakes the wait loop.
            m_messages_completed++;
           
            this.m_event.Set();
        }
        /// <summary>
        /// The remaining handlers carry no result, so each one only counts a completion and wakes
        /// the wait loop.
        /// </summary>
        private void SpiMaster_WaitForDataCompleted(object sender, EventArgs e)
        {
            this.m_messages_completed++;
            this.m_event.Set();
        }
        private void Board_PauseCompleted(object sender, EventArgs e)
        {
            this.m_messages_completed++;
            this.m_event.Set();
        }

        private void Gpio_OutputCompleted(object sender, EventArgs e)
        {
            this.m_messages_completed++;
            this.m_event.Set();
        }

        private void Gpio_InputWaitCompleted(object sender, EventArgs e)
        {
            this.m_messages_completed++;
            this.m_event.Set();
        }

        /// <summary>
        /// Each Execute helper appends the message before starting the board call, so the entry is
        /// already in place when the completion handler looks it up by index. If starting the call
        /// throws, the entry is removed again so the wait loop does not wait for a completion that
        /// will never come. The exception then passes on to Execute.
        /// </summary>
        private void ExecuteSpiData(MessageSpiDataTxRx message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.SpiMaster.TransferDataTxRxAsync(message.TxData, message.BitOrder, message.ChipSelect);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }

        /// <summary>
        /// Same add, start and roll-back pattern as above, here for a transmit-only transfer.
        /// </summary>
        private void ExecuteSpiData(MessageSpiDataTx message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.SpiMaster.TransferDataTxAsync(message.TxData, message.BitOrder, message.ChipSelect);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }
        
        private void ExecuteSpiData(MessageSpiDataRx message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.SpiMaster.TransferDataRxAsync(message.RxCount, message.BitOrder, message.ChipSelect);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }

        private void ExecuteSpiWaitForData(MessageSpiWaitForData message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.SpiMaster.WaitForDataAsync(message.TxData, message.RxData, message.RxMask, message.BitOrder, message.ChipSelect, message.Timeout);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }

        private void ExecutePause(MessagePause message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.PauseAsync(message.Time);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }

        private void ExecuteGpioOutputs(MessageGpioOutputs message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.Gpio.SetOutputAsync(message.Levels);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }

        private void ExecuteGpioInputWait(MessageGpioInputWait message)
        {
            this.m_messages.Add(message);
            try
            {
                m_board.Gpio.InputWaitAsync(message.Timeout, message.Levels, message.MatchAll);
            }
            catch
            {
                this.m_messages.RemoveAt(this.m_messages.Count - 1);
                throw;
            }
        }

        /// <summary>
        /// Runs the given messages in order and returns true if every started message completed, or
        /// false if an ExecuteStatus handler cancelled the wait. Messages are sent without waiting
        /// for each one to finish, and the finally block then waits for all of them. If starting a
        /// message throws, the ones already sent are still awaited and the handlers detached before
        /// the exception leaves this method.
        /// </summary>
        public bool Execute(List<Message> messages)
        {
            bool success = true;

            //initialize the message processor, point the events to the local event handlers
            m_messages = new List<Message>();
            m_messages_completed = 0;

            // The board answers in the order it was sent commands, so this ping returns only after
            // the completions still owed to an earlier, cancelled run. They pass before the
            // handlers below are attached and cannot count towards this run.
            this.m_board.Ping();

            // Handlers are attached for this run only and removed in the finally block. Removing
            // them with new delegate instances works because delegates for the same method and
            // target compare equal.
            this.m_board.SpiMaster.TransferDataCompleted += new EventHandler<EventArgs>(SpiMaster_TransferDataCompleted);
            this.m_board.SpiMaster.WaitForDataCompleted += new EventHandler<EventArgs>(SpiMaster_WaitForDataCompleted);
            this.m_board.PauseCompleted += new EventHandler<EventArgs>(Board_PauseCompleted);
            this.m_board.Gpio.OutputCompleted += new EventHandler<EventArgs>(Gpio_OutputCompleted);
            this.m_board.Gpio.InputWaitCompleted += new EventHandler<EventArgs>(Gpio_InputWaitCompleted);

            int intTest = 0;
            try
            {
                //iterate through messages
                foreach (Message message in messages)
                {
                    // The first matching type test wins. An unknown type ends the loop with
                    // ArgumentException, and the finally block still waits for what was already
                    // sent.
                    MessageSpiDataTxRx messageTxRx = message as MessageSpiDataTxRx;
                    if (messageTxRx != null)
                    {
                        intTest = messageTxRx.TxData[0];
                        this.ExecuteSpiData(messageTxRx);
                    }
                    else if (message is MessageSpiDataTx)
                    {
                        MessageSpiDataTx messageTx = (MessageSpiDataTx)message;
                        intTest = messageTx.TxData[0];
                        this.ExecuteSpiData(messageTx);
                    }
                    else if (message is MessageSpiDataRx)
                    {
                        this.ExecuteSpiData((MessageSpiDataRx)message);
                    }
                    else if (message is MessageSpiWaitForData)
                    {
                        MessageSpiWaitForData w = (MessageSpiWaitForData)message;
                        intTest = w.TxData[0];
                        this.ExecuteSpiWaitForData(w);
                    }
                    else if (message is MessagePause)
                    {
                        this.ExecutePause((MessagePause)message);
                    }
                    else if (message is MessageGpioOutputs)
                    {
                        this.ExecuteGpioOutputs((MessageGpioOutputs)message);
                    }
                    else if (message is MessageGpioInputWait)
                    {
                        this.ExecuteGpioInputWait((MessageGpioInputWait)message);
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Cannot execute a message of type \"{0}\".", message.GetType().ToString()));
                    }
                }
            }
            finally
            {
                //wait till all messages are executed
                while (this.m_messages_completed < this.m_messages.Count)
                {
                    // Status is reported before each wait, so subscribers see progress after each
                    // completion or at least once a second. A cancel leaves the loop with success
                    // false while started commands may still be pending; their completions then
                    // arrive after the handlers are detached.
                    if (!this.OnExecuteStatus())
                    {
                        success = false;
                        break;
                    }
                    // Returns on the next completion or after 1000 ms, whichever comes first, so a
                    // missed signal only delays the next check of the counter.
                    m_event.WaitOne(1000);
                }

                // Final report: after a normal finish ExecutedMessages equals NumberOfMessages.
                // After a cancel the subscribers see the current count once more, and the return
                // value is ignored here.
                this.OnExecuteStatus();

                //detach events
                this.m_board.SpiMaster.TransferDataCompleted -= new EventHandler<EventArgs>(SpiMaster_TransferDataCompleted);
                this.m_board.SpiMaster.WaitForDataCompleted -= new EventHandler<EventArgs>(SpiMaster_WaitForDataCompleted);
                this.m_board.PauseCompleted -= new EventHandler<EventArgs>(Board_PauseCompleted);
                this.m_board.Gpio.OutputCompleted -= new EventHandler<EventArgs>(Gpio_OutputCompleted);
                this.m_board.Gpio.InputWaitCompleted -= new EventHandler<EventArgs>(Gpio_InputWaitCompleted);
            }

            return success;
        }
    }
}
