/*
 * A WPF dialog that loads an open Board's stored settings into its controls and writes them back
 * when OK is pressed. The Board setter fills the device name, the serial number in hex, the
 * network mode with its three addresses, the login and the log file name. Board must be set before
 * OK is pressed, because the OK handler writes through m_board. OK writes the values one after
 * another, and the first exception stops the sequence and keeps the dialog open. Values set before
 * the failing one are not undone. The log file button only changes the text box, and the board
 * gets that name on OK.
 */
using System;
using System.Globalization;
using System.Net;
using System.Windows;

using Microsoft.Win32;

using brabevex.SpiMaster;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for ConfigDialog.xaml: the open board's stored settings and its log file.
    /// </summary>
    public partial class ConfigDialog : Window
    {
        /// <summary>
        /// Assigned by the Board setter and used without a null check in m_btn_ok_Click.
        /// </summary>
        private Board m_board;

        public ConfigDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the board's current values.
        /// </summary>
        public Board Board
        {
            set
            {
                m_board = value;

                m_tb_device_name.Text = m_board.DeviceName;
                try
                {
                    // X4 pads to at least four hex digits, so 0x1A shows as "001A"; a value above
                    // 0xFFFF shows with more digits.
                    m_tb_serial_number.Text = m_board.UserFriendlySerialNumber.ToString("X4");
                }
                catch (DeviceException)
                {
                    // Not set yet: the box stays empty.
                    m_tb_serial_number.Text = "";
                }

                IPAddress addr, netmask, gateway;
                m_board.GetStaticNetworkConfiguration(out addr, out netmask, out gateway);
                // All zero is the automatic configuration.
                if (addr.Equals(IPAddress.Any) && netmask.Equals(IPAddress.Any) && gateway.Equals(IPAddress.Any))
                {
                    m_rb_network_auto.IsChecked = true;
                }
                else
                {
                    m_rb_network_static.IsChecked = true;
                    // The three address boxes are filled only for a static configuration; with the
                    // automatic one they keep whatever they held.
                    m_ip_address.IPAddress = addr;
                    m_ip_netmask.IPAddress = netmask;
                    m_ip_gateway.IPAddress = gateway;
                }

                m_tb_login_name.Text = m_board.LoginName;
                m_pb_login_password.Password = m_board.LoginPassword;
                m_tb_log_file.Text = m_board.LogFileName;
            }
        }

        private void m_btn_log_file_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = "txt";
            dlg.Filter = "Log file (*.txt)|*.txt";
            dlg.FileName = m_tb_log_file.Text;
            dlg.Title = "brabevex SPI Studio: Log File";
            // ShowDialog returns a bool?, and Cancel or closing the window gives false, so the box
            // keeps its old name.
            if (dlg.ShowDialog() != true) return;
            m_tb_log_file.Text = dlg.FileName;
        }

        /// <summary>
        /// Applies every value to the board and closes; a refused value is shown and the dialog
        /// stays open.
        /// </summary>
        private void m_btn_ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each property is written in turn. If a later write throws, the writes before it
                // are already made.
                m_board.DeviceName = m_tb_device_name.Text;
                // An empty box leaves the serial number as it is.
                if (m_tb_serial_number.Text != "")
                {
                    // HexNumber takes bare hex digits with optional surrounding spaces, so "001A"
                    // gives 26. A "0x" prefix or any other character throws FormatException, and a
                    // value above 0xFFFFFFFF throws OverflowException; both are shown by the catch
                    // below.
                    m_board.UserFriendlySerialNumber = UInt32.Parse(m_tb_serial_number.Text, NumberStyles.HexNumber);
                }
                // IsChecked is a bool?, so null counts as not checked and the automatic
                // configuration is applied.
                if (m_rb_network_static.IsChecked == true)
                {
                    m_board.SetStaticNetworkConfiguration(m_ip_address.IPAddress, m_ip_netmask.IPAddress, m_ip_gateway.IPAddress);
                }
                else
                {
                    m_board.SetAutoNetworkConfiguration();
                }
                m_board.LoginName = m_tb_login_name.Text;
                m_board.LoginPassword = m_pb_login_password.Password;
                m_board.LogFileName = m_tb_log_file.Text;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "brabevex SPI Studio: Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true; this is the handler's only path that closes it.
            this.DialogResult = true;
        }
    }
}
