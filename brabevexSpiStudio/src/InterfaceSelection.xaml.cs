/*
 * Lists the SPI master boards on the available ports and lets the user pick one. The constructor
 * starts a background scan that briefly opens each port to read a serial number and device name,
 * and builds one display string per port. When the scan completes, the UI thread fills the combo
 * box and selects the first port that opens. m_ports and m_ports_in_gui are parallel arrays
 * swapped together under m_lock, so a combo index maps back to the raw port name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using brabevex.SpiMaster;

using System.ComponentModel;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for InterfaceSelection.xaml
    /// </summary>
    public partial class InterfaceSelection : UserControl
    {
        public static readonly RoutedEvent SelectedInterfaceChangedEvent = EventManager.RegisterRoutedEvent("SelectedInterfaceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InterfaceSelection));
        private BackgroundWorker m_bg_worker;
        /// <summary>
        /// Guards the pair of port arrays shared between the scan thread and the UI thread.
        /// </summary>
        private object m_lock;
        private string[] m_ports;
        private string[] m_ports_in_gui;

        public InterfaceSelection()
        {
            m_lock = new object();
            m_ports = new string[] {};
            m_ports_in_gui = new string[] { };
            InitializeComponent();

            m_bg_worker = new BackgroundWorker();
            m_bg_worker.DoWork += new DoWorkEventHandler(m_bg_worker_DoWork);
            m_bg_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bg_worker_RunWorkerCompleted);
            // The scan runs off the UI thread, and the completion handler, which touches controls,
            // runs back on the thread that started the worker.
            m_bg_worker.RunWorkerAsync();
        }

        /// <summary>
        /// Gives empty strings for both outputs when the port cannot be opened; otherwise the board
        /// is disposed before returning or throwing.
        /// </summary>
        private void GetSerialNumber(string port, out string snr, out string device_name)
        {
            Board board;
            try
            {
                board = new Board(port);
            }
            catch
            {
                snr = "";
                device_name = "";
                return;
            }
            try
            {
                try
                {
                    // Prefers the short serial as at least four hex digits, and falls back to the
                    // long one as at least twelve if reading the short one throws.
                    snr = board.UserFriendlySerialNumber.ToString("X4");
                }
                catch
                {
                    snr = board.SerialNumber.ToString("X12");
                }

                device_name = board.DeviceName;
            }
            finally
            {
                board.Dispose();
            }

        }

        private void m_bg_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string[] ports = Board.AvailablePorts;
            string[] ports_in_gui = new string[ports.Length];

            string snr, name;
            for (int i = 0; i < ports.Length; i++)
            {
                GetSerialNumber(ports[i], out snr, out name);

                // For a port "COM3" with serial "002A" and name "Dev", the entry becomes COM3
                // [002A] - "Dev"; either part is left out when empty.
                if (snr != "")
                {
                    ports_in_gui[i] = String.Format("{0} [{1}]", ports[i], snr);
                }
                else
                {
                    ports_in_gui[i] = ports[i];
                }

                if (name != "")
                {
                    ports_in_gui[i] = String.Format("{0} - \"{1}\"", ports_in_gui[i], name);
                }
            }

            // Both arrays are replaced in one step, so readers never see names and labels from
            // different scans.
            lock (m_lock)
            {
                m_ports = ports;
                m_ports_in_gui = ports_in_gui;
            }
        }

        private void m_bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed scan is shown; the list then stays empty and the control disabled.
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "brabevex SPI Studio: Error", MessageBoxButton.OK, MessageBoxImage.Error);

            lock (m_lock)
            {
                m_cmb_interface.Items.Clear();
                foreach (string port_in_gui in m_ports_in_gui)
                {
                    m_cmb_interface.Items.Add(port_in_gui);
                }
                if (m_ports_in_gui.Length == 0)
                {
                    m_grp_main.IsEnabled = false;
                }
                else
                {
                    // Runs inside the lock, reading m_ports and probing the boards again on the UI
                    // thread.
                    SelectFirstAvailableInterface();

                    m_grp_main.IsEnabled = true;
                }
            }


            m_bg_worker = null;
        }

        private void m_cmb_interface_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raise SelectedInterfaceChangedEvent to notify about the change.
            var new_e = new RoutedEventArgs(InterfaceSelection.SelectedInterfaceChangedEvent);
            this.RaiseEvent(new_e);
        }


        public event RoutedEventHandler SelectedInterfaceChanged
        {
            add { this.AddHandler(InterfaceSelection.SelectedInterfaceChangedEvent, value); }
            remove { this.RemoveHandler(InterfaceSelection.SelectedInterfaceChangedEvent, value); }
        }

        public string SelectedInterface
        {
            get { 
                lock(m_lock) 
                {
                    // Indexes m_ports rather than the item text, so callers get the bare port name
                    // without serial or device name.
                    if (m_cmb_interface.SelectedIndex == -1) return "";
                    return m_ports[m_cmb_interface.SelectedIndex]; 
                }
            }
            set
            {
                lock (m_lock)
                {
                    // A name not in the list, or a call made before the scan has finished, leaves
                    // the selection unchanged.
                    for (int i = 0; i < m_ports.Length; i++)
                    {
                        if (m_ports[i] == value)
                        {
                            m_cmb_interface.SelectedIndex = i;
                            return;
                        }
                    }
                }
            }
        }

        private void SelectFirstAvailableInterface()
        {
            Board board = null;
            int port_idx = 0;

            if (m_ports.Length == 0) return;
            for (int i = 0; i < m_ports.Length; i++) 
            {
                try
                {
                    board = new Board(m_ports[i]);

                    port_idx = i;
                    break;
                }
                catch
                {
                    continue;
                    // swallow exceptions until we find the first port that works...
                }
                finally
                {
                    // The finally block also runs on break, so the probe board is closed even for
                    // the port that opened; the port is only tested, not kept open.
                    if (board != null)
                    {
                        board.Dispose();
                        board = null;
                    }
                }
            }
            
            // If no port opens, port_idx stays 0 and the first entry is still selected.
            m_cmb_interface.SelectedIndex = port_idx;
       }

    }
}
