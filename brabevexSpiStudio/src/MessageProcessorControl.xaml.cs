/*
 * A WPF control that lets the user build an ordered list of SPI, SPI wait, pause and GPIO
 * messages, edit each one, and run the list on a board in the background. m_msgs is the single
 * source of the sequence: MessagesToList rebuilds the list view from it, and a selection shows one
 * editor bound to the chosen message object. Setting a board or loading messages runs
 * CheckMessages, which fits each message's pin arrays to the board's GPIO count and pin
 * directions. Execute starts a BackgroundWorker that sets up chip-select pins from the messages,
 * runs a MessageProcessor and relays its status to the bubbling ProgressChanged routed event.
 * EnableDisableGui is called after each state change so the buttons match the worker state, the
 * selection and the list size.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using brabevex.SpiMaster;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for MessageProcessorControl.xaml
    /// </summary>
    public partial class MessageProcessorControl : UserControl
    {
        /// <summary>
        /// The worker is built and wired before InitializeComponent, and EnableDisableGui runs
        /// last, because it needs both m_bg_worker and the named XAML controls.
        /// </summary>
        public MessageProcessorControl()
        {
            m_msgs = new List<Message>();

            m_bg_worker = new BackgroundWorker();
            // BackgroundWorker throws InvalidOperationException from ReportProgress or CancelAsync
            // unless these two flags are set.
            m_bg_worker.WorkerReportsProgress = true;
            m_bg_worker.WorkerSupportsCancellation = true;
            m_bg_worker.DoWork += new DoWorkEventHandler(m_bg_worker_DoWork);
            m_bg_worker.ProgressChanged += new ProgressChangedEventHandler(m_bg_worker_ProgressChanged);
            m_bg_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bg_worker_RunWorkerCompleted);

            InitializeComponent();

            EnableDisableGui();
        }

        /// <summary>
        /// Write-only property. Null detaches the four pin-aware editors from any GPIO; the pause
        /// editor never gets one. Otherwise the messages are checked before the editors receive the
        /// board's Gpio, so the editors see arrays already sized and cleaned for this board.
        /// </summary>
        public Board Board
        {
            set
            {
                m_board = value;

                if (m_board == null)
                {
                    m_msg_ctl_spi_data.Gpio = null;
                    m_msg_ctl_spi_wait_for_data.Gpio = null;
                    m_msg_ctl_gpio_outputs.Gpio = null;
                    m_msg_ctl_gpio_input_wait.Gpio = null;
                }
                else
                {
                    // Check if any messages are invalid (chip select GPIO is not an output, etc.)
                    CheckMessages();

                    m_msg_ctl_spi_data.Gpio = m_board.Gpio;
                    m_msg_ctl_spi_wait_for_data.Gpio = m_board.Gpio;
                    m_msg_ctl_gpio_outputs.Gpio = m_board.Gpio;
                    m_msg_ctl_gpio_input_wait.Gpio = m_board.Gpio;
                }
            }
        }

        public Message[] Messages
        {
            // ToArray copies the list but not the messages, so the caller gets the same Message
            // objects that the editors change.
            get { return m_msgs.ToArray(); }

            // The list is copied, so the caller's array is not kept. Messages are checked against
            // the board, if one is set (else the Board setter checks them), then the list and
            // buttons are rebuilt.
            set
            {
                m_msgs.Clear();
                m_msgs.AddRange(value);

                if (m_board != null) CheckMessages();

                MessagesToList();
                EnableDisableGui();
            }
        }

        /// <summary>
        /// Each row is labelled with its 1-based position and the message kind, for example a pause
        /// at index 2 shows as "3: Pause". The selection and delete handlers use the row index
        /// directly as an index into m_msgs, so rows line up only while each message is exactly one
        /// of these five types.
        /// </summary>
        private void MessagesToList()
        {
            m_lv_messages.Items.Clear();

            for (int i = 0; i < m_msgs.Count; i++)
            {
                if (m_msgs[i].GetType() == typeof(MessageSpiDataTxRx))
                {
                    m_lv_messages.Items.Add(String.Format("{0}: SPI", i + 1));
                }
                else if (m_msgs[i].GetType() == typeof(MessageSpiWaitForData))
                {
                    m_lv_messages.Items.Add(String.Format("{0}: SPI Wait", i + 1));
                }
                else if (m_msgs[i].GetType() == typeof(MessagePause))
                {
                    m_lv_messages.Items.Add(String.Format("{0}: Pause", i + 1));
                }
                else if (m_msgs[i].GetType() == typeof(MessageGpioOutputs))
                {
                    m_lv_messages.Items.Add(String.Format("{0}: GPIO Outputs", i + 1));
                }
                else if (m_msgs[i].GetType() == typeof(MessageGpioInputWait))
                {
                    m_lv_messages.Items.Add(String.Format("{0}: GPIO Input Wait", i + 1));
                }
            }
        }

        /// <summary>
        /// While the worker runs, DoWork reads m_msgs and the board on another thread, so all
        /// editing is locked and only Cancel stays enabled. When idle, Delete needs a selected row
        /// and Execute needs at least one message.
        /// </summary>
        private void EnableDisableGui()
        {
            if (m_bg_worker.IsBusy)
            {
                m_lv_messages.IsEnabled = false;
                m_grp_messages.IsEnabled = false;
                m_btn_spi.IsEnabled = false;
                m_btn_spi_wait_for_data.IsEnabled = false;
                m_btn_pause.IsEnabled = false;
                m_btn_gpio_outputs.IsEnabled = false;
                m_btn_gpio_input_wait.IsEnabled = false;
                m_btn_delete.IsEnabled = false;
                m_btn_execute.IsEnabled = false;
                m_btn_cancel.IsEnabled = true;
            }
            else
            {
                m_lv_messages.IsEnabled = true;
                m_grp_messages.IsEnabled = true;
                m_btn_spi.IsEnabled = true;
                m_btn_spi_wait_for_data.IsEnabled = true;
                m_btn_pause.IsEnabled = true;
                m_btn_gpio_outputs.IsEnabled = true;
                m_btn_gpio_input_wait.IsEnabled = true;

                if (m_lv_messages.SelectedIndex != -1)
                {
                    m_btn_delete.IsEnabled = true;
                }
                else
                {
                    m_btn_delete.IsEnabled = false;
                }

                if (m_msgs.Count != 0)
                {
                    m_btn_execute.IsEnabled = true;
                }
                else
                {
                    m_btn_execute.IsEnabled = false;
                }

                m_btn_cancel.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs on the worker thread from DoWork. A pin counts as a chip select if any SPI or SPI
        /// wait message selects it. Its idle level is taken from the board's current output level,
        /// with HIGH meaning idle high. Example: messages select pins 0 and 2 and the outputs are
        /// HIGH, HIGH, LOW, which gives pins T,F,T and idle levels T,F,F.
        /// </summary>
        private void ConfigureChipSelect()
        {
            bool[] chip_select = new bool[m_board.Gpio.Count];
            bool[] chip_select_idle = new bool[m_board.Gpio.Count];

            foreach (Message msg in m_msgs)
            {
                MessageSpiDataTxRx msg_spi = msg as MessageSpiDataTxRx;
                MessageSpiWaitForData msg_spi_wait = msg as MessageSpiWaitForData;

                if (msg_spi != null)
                {
                    // Indexing chip_select by i relies on CheckMessage having sized each
                    // ChipSelect array to Gpio.Count.
                    for (int i = 0; i < msg_spi.ChipSelect.Length; i++)
                    {
                        if (msg_spi.ChipSelect[i])
                        {
                            chip_select[i] = true;
                        }
                    }
                }
                else if (msg_spi_wait != null)
                {
                    for (int i = 0; i < msg_spi_wait.ChipSelect.Length; i++)
                    {
                        if (msg_spi_wait.ChipSelect[i])
                        {
                            chip_select[i] = true;
                        }
                    }
                }
            }

            Gpio.Level[] levels = m_board.Gpio.Outputs;

            for (int i = 0; i < levels.Length; i++)
            {
                if (chip_select[i] && levels[i] == Gpio.Level.HIGH)
                {
                    chip_select_idle[i] = true;
                }
            }

            m_board.SpiMaster.ChipSelectPins = chip_select;
            m_board.SpiMaster.ChipSelectIdleLevels = chip_select_idle;
        }

        /// <summary>
        /// A length that differs from the board's pin count replaces the array with an all-false
        /// one, so earlier selections are dropped. Then any selected pin that is configured as an
        /// input is cleared. Example: directions OUT, IN, OUT, OUT and selection F,T,T,F become
        /// F,F,T,F.
        /// </summary>
        private void CheckMessage(MessageSpiDataTxRx msg)
        {
            if (msg.ChipSelect.Length != m_board.Gpio.Count)
            {
                msg.ChipSelect = new bool[m_board.Gpio.Count];
            }

            bool is_modified = false;
            Gpio.Direction[] dirs = m_board.Gpio.Directions;

            for (int i = 0; i < msg.ChipSelect.Length; i++)
            {
                if (msg.ChipSelect[i] && dirs[i] == Gpio.Direction.INPUT)
                {
                    msg.ChipSelect[i] = false;
                    is_modified = true;
                }
            }

            if (is_modified)
            {
                // The edits above change the array in place. Assigning a fresh copy sends the
                // result through the ChipSelect setter.
                msg.ChipSelect = (bool[])msg.ChipSelect.Clone();
            }
        }

        /// <summary>
        /// Same rules as the SPI data overload: resize on a length mismatch, then clear selections
        /// on input pins.
        /// </summary>
        private void CheckMessage(MessageSpiWaitForData msg)
        {
            if (msg.ChipSelect.Length != m_board.Gpio.Count)
            {
                msg.ChipSelect = new bool[m_board.Gpio.Count];
            }

            bool is_modified = false;
            Gpio.Direction[] dirs = m_board.Gpio.Directions;

            for (int i = 0; i < msg.ChipSelect.Length; i++)
            {
                if (msg.ChipSelect[i] && dirs[i] == Gpio.Direction.INPUT)
                {
                    msg.ChipSelect[i] = false;
                    is_modified = true;
                }
            }

            if (is_modified)
            {
                msg.ChipSelect = (bool[])msg.ChipSelect.Clone();
            }
        }

        /// <summary>
        /// Output levels only make sense on output pins, so any level set on an input pin becomes
        /// DONT_CARE. A resized array starts with the enum's default value in every slot. Example:
        /// directions IN, OUT with levels HIGH, LOW become DONT_CARE, LOW.
        /// </summary>
        private void CheckMessage(MessageGpioOutputs msg)
        {
            if (msg.Levels.Length != m_board.Gpio.Count)
            {
                msg.Levels = new Gpio.Level[m_board.Gpio.Count];
            }

            bool is_modified = false;
            Gpio.Direction[] dirs = m_board.Gpio.Directions;

            for (int i = 0; i < msg.Levels.Length; i++)
            {
                if (msg.Levels[i] != Gpio.Level.DONT_CARE && dirs[i] == Gpio.Direction.INPUT)
                {
                    msg.Levels[i] = Gpio.Level.DONT_CARE;
                    is_modified = true;
                }
            }

            if (is_modified)
            {
                msg.Levels = (Gpio.Level[])msg.Levels.Clone();
            }
        }

        /// <summary>
        /// This is the reverse of the outputs rule. A level to wait for is kept only on pins that
        /// are not configured as open-drain or push-pull outputs. On those output pins the level is
        /// reset to DONT_CARE.
        /// </summary>
        private void CheckMessage(MessageGpioInputWait msg)
        {
            if (msg.Levels.Length != m_board.Gpio.Count)
            {
                msg.Levels = new Gpio.Level[m_board.Gpio.Count];
            }

            bool is_modified = false;
            Gpio.Direction[] dirs = m_board.Gpio.Directions;

            for (int i = 0; i < msg.Levels.Length; i++)
            {
                if (msg.Levels[i] != Gpio.Level.DONT_CARE)
                {
                    if (dirs[i] == Gpio.Direction.OUTPUT_OPEN_DRAIN || dirs[i] == Gpio.Direction.OUTPUT_PUSH_PULL)
                    {
                        msg.Levels[i] = Gpio.Level.DONT_CARE;
                        is_modified = true;
                    }
                }
            }

            if (is_modified)
            {
                msg.Levels = (Gpio.Level[])msg.Levels.Clone();
            }
        }

        /// <summary>
        /// Requires m_board to be set, and both callers check this first. Each message goes to the
        /// overload for its type. The as casts also match subclasses, while MessagesToList compares
        /// exact types. Pause messages match no cast and are left as they are.
        /// </summary>
        private void CheckMessages()
        {
            foreach (Message msg in m_msgs)
            {
                MessageSpiDataTxRx msg_spi = msg as MessageSpiDataTxRx;
                if (msg_spi != null)
                {
                    CheckMessage(msg_spi);
                }

                MessageSpiWaitForData msg_spi_wait = msg as MessageSpiWaitForData;
                if (msg_spi_wait != null)
                {
                    CheckMessage(msg_spi_wait);
                }

                MessageGpioOutputs msg_gpio_out = msg as MessageGpioOutputs;
                if (msg_gpio_out != null)
                {
                    CheckMessage(msg_gpio_out);
                }

                MessageGpioInputWait msg_gpio_in_wait = msg as MessageGpioInputWait;
                if (msg_gpio_in_wait != null)
                {
                    CheckMessage(msg_gpio_in_wait);
                }
            }
        }

        #region List View Handlers

        private void m_lv_messages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex becomes -1 when nothing is selected, so all editors are hidden and
            // Delete is disabled.
            if (m_lv_messages.SelectedIndex == -1)
            {
                m_msg_ctl_spi_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_spi_wait_for_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_pause.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_outputs.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_input_wait.Visibility = Visibility.Collapsed;

                EnableDisableGui();

                return;
            }

            // The row index is used as a position in m_msgs, which works because MessagesToList
            // adds the rows in list order.
            Message msg = m_msgs[m_lv_messages.SelectedIndex];

            if (msg.GetType() == typeof(MessageSpiDataTxRx))
            {
                m_msg_ctl_spi_data.Visibility = Visibility.Visible;
                m_msg_ctl_spi_wait_for_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_pause.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_outputs.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_input_wait.Visibility = Visibility.Collapsed;
                // The editor gets the message object itself, not a copy, so its edits change the
                // entry in m_msgs directly.
                m_msg_ctl_spi_data.Message = (MessageSpiDataTxRx)msg;
            }
            else if (msg.GetType() == typeof(MessageSpiWaitForData))
            {
                m_msg_ctl_spi_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_spi_wait_for_data.Visibility = Visibility.Visible;
                m_msg_ctl_pause.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_outputs.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_input_wait.Visibility = Visibility.Collapsed;
                m_msg_ctl_spi_wait_for_data.Message = (MessageSpiWaitForData)msg;
            }
            else if (msg.GetType() == typeof(MessagePause))
            {
                m_msg_ctl_spi_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_spi_wait_for_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_pause.Visibility = Visibility.Visible;
                m_msg_ctl_gpio_outputs.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_input_wait.Visibility = Visibility.Collapsed;
                m_msg_ctl_pause.Message = (MessagePause)msg;
            }
            else if (msg.GetType() == typeof(MessageGpioOutputs))
            {
                m_msg_ctl_spi_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_spi_wait_for_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_pause.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_outputs.Visibility = Visibility.Visible;
                m_msg_ctl_gpio_input_wait.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_outputs.Message = (MessageGpioOutputs)msg;
            }
            else if (msg.GetType() == typeof(MessageGpioInputWait))
            {
                m_msg_ctl_spi_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_spi_wait_for_data.Visibility = Visibility.Collapsed;
                m_msg_ctl_pause.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_outputs.Visibility = Visibility.Collapsed;
                m_msg_ctl_gpio_input_wait.Visibility = Visibility.Visible;
                m_msg_ctl_gpio_input_wait.Message = (MessageGpioInputWait)msg;
            }

            EnableDisableGui();
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// The new message goes right after the selected row. With no selection, -1 + 1 puts it at
        /// the top. Example: the second row (index 1) is selected, the message is inserted at index
        /// 2 and shows as "3: SPI". The list is rebuilt first, and then the new row is selected so
        /// its editor opens.
        /// </summary>
        private void m_btn_spi_Click(object sender, RoutedEventArgs e)
        {
            int index = m_lv_messages.SelectedIndex + 1;
            m_msgs.Insert(index, new MessageSpiDataTxRx());
            MessagesToList();
            m_lv_messages.SelectedIndex = index;
            EnableDisableGui();
        }

        /// <summary>
        /// Same insert-after-selection rule as the SPI button.
        /// </summary>
        private void m_btn_spi_wait_for_data_Click(object sender, RoutedEventArgs e)
        {
            int index = m_lv_messages.SelectedIndex + 1;
            m_msgs.Insert(index, new MessageSpiWaitForData());
            MessagesToList();
            m_lv_messages.SelectedIndex = index;
            EnableDisableGui();
        }

        /// <summary>
        /// Same insert-after-selection rule as the SPI button.
        /// </summary>
        private void m_btn_pause_Click(object sender, RoutedEventArgs e)
        {
            int index = m_lv_messages.SelectedIndex + 1;
            m_msgs.Insert(index, new MessagePause());
            MessagesToList();
            m_lv_messages.SelectedIndex = index;
            EnableDisableGui();
        }

        /// <summary>
        /// Same insert-after-selection rule as the SPI button.
        /// </summary>
        private void m_btn_gpio_outputs_Click(object sender, RoutedEventArgs e)
        {
            int index = m_lv_messages.SelectedIndex + 1;
            m_msgs.Insert(index, new MessageGpioOutputs());
            MessagesToList();
            m_lv_messages.SelectedIndex = index;
            EnableDisableGui();
        }

        /// <summary>
        /// Same insert-after-selection rule as the SPI button.
        /// </summary>
        private void m_btn_gpio_input_wait_Click(object sender, RoutedEventArgs e)
        {
            int index = m_lv_messages.SelectedIndex + 1;
            m_msgs.Insert(index, new MessageGpioInputWait());
            MessagesToList();
            m_lv_messages.SelectedIndex = index;
            EnableDisableGui();
        }

        /// <summary>
        /// The selection stays at the same position, and moves up one row only when the last row
        /// was removed. Example: with three messages, deleting index 2 leaves two, so index 1 is
        /// selected. Deleting the only message leaves index -1, which means no selection.
        /// </summary>
        private void m_btn_delete_Click(object sender, RoutedEventArgs e)
        {
            if (m_lv_messages.SelectedIndex == -1)
            {
                return;
            }

            int index = m_lv_messages.SelectedIndex;
            m_msgs.RemoveAt(m_lv_messages.SelectedIndex);

            if (index >= m_msgs.Count)
            {
                index--;
            }

            MessagesToList();
            m_lv_messages.SelectedIndex = index;
            EnableDisableGui();
        }

        /// <summary>
        /// The worker is started first so that IsBusy is already true when EnableDisableGui locks
        /// the editing controls. RunWorkerAsync throws if the worker is busy, which the disabled
        /// button prevents.
        /// </summary>
        private void m_btn_execute_Click(object sender, RoutedEventArgs e)
        {
            m_bg_worker.RunWorkerAsync();
            EnableDisableGui();
        }

        /// <summary>
        /// This only sets CancellationPending. The run stops, if at all, when the next status
        /// callback passes the request on to the processor.
        /// </summary>
        private void m_btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            m_bg_worker.CancelAsync();
        }
        #endregion

        #region Background Worker

        /// <summary>
        /// Called on the worker thread for each status update from the processor. ReportProgress
        /// moves the status over to ProgressChanged on the thread that started the worker. A
        /// pending cancel is passed back by setting e.Cancel, for the processor to read.
        /// </summary>
        private void MessageProcessor_ExecuteStatus(object sender, StatusEventArgs e)
        {
            m_bg_worker.ReportProgress(0, e);

            if (m_bg_worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// A new processor is created and subscribed on each run, so handlers never pile up across
        /// runs. Any exception thrown here is caught by BackgroundWorker and handed to
        /// RunWorkerCompleted as e.Error. e.Cancel is never set, so a cancelled run finishes like a
        /// normal one.
        /// </summary>
        void m_bg_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            ConfigureChipSelect();

            MessageProcessor proc = new MessageProcessor(m_board);
            proc.ExecuteStatus += new EventHandler<StatusEventArgs>(MessageProcessor_ExecuteStatus);
            proc.Execute(m_msgs);
        }

        /// <summary>
        /// UserState carries the StatusEventArgs passed at ReportProgress, and the percentage is
        /// not used. Example: 3 of 10 messages done raises "Message: 3/10".
        /// </summary>
        void m_bg_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            StatusEventArgs evt = (StatusEventArgs)e.UserState;
            RoutedProgressEventArgs evt2 = new RoutedProgressEventArgs(ProgressChangedEvent, String.Format("Message: {0}/{1}", evt.ExecutedMessages, evt.NumberOfMessages), evt.ExecutedMessages, evt.NumberOfMessages);
            RaiseEvent(evt2);
        }

        /// <summary>
        /// Runs after success, cancel or failure alike. It resets listeners to "Idle" with 0 of 0,
        /// shows only errors, and unlocks the GUI.
        /// </summary>
        void m_bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RoutedProgressEventArgs evt = new RoutedProgressEventArgs(ProgressChangedEvent, "Idle", 0, 0);
            RaiseEvent(evt);

            if (e.Error != null)
            {
                System.Windows.MessageBox.Show(e.Error.Message, "brabevex SPI Studio: Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            EnableDisableGui();
        }

        #endregion

        #region Routed Event Handler

        /// <summary>
        /// CLR wrapper so that code can subscribe with += to the routed event below.
        /// </summary>
        public event RoutedEventHandler ProgressChanged
        {
            add { AddHandler(ProgressChangedEvent, value); }
            remove { RemoveHandler(ProgressChangedEvent, value); }
        }

        /// <summary>
        /// Bubble routing lets an enclosing window handle the progress of this control.
        /// </summary>
        public static readonly RoutedEvent ProgressChangedEvent =
            EventManager.RegisterRoutedEvent("ProgressChanged", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(MessageProcessorControl));

        #endregion

        /// <summary>
        /// Ordered message sequence. Its indices match the list view rows, and the worker thread
        /// reads it during a run while the GUI is locked.
        /// </summary>
        List<Message> m_msgs;
        /// <summary>
        /// Null until Board is set. CheckMessages and ConfigureChipSelect dereference it without a
        /// check.
        /// </summary>
        Board m_board;
        BackgroundWorker m_bg_worker;
    }
}
