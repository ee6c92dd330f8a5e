using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using Microsoft.Win32;

using brabevex.SpiMaster;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.SpiStudio
{
    /// <summary>Routed event arguments with progress fields.</summary>
    internal class RoutedProgressEventArgs : RoutedEventArgs
    {
        /// <summary>Constructs a new instance of <c>RoutedProgressEventArgs</c> class.</summary>
        /// <param name="routed_event">The routed event identifier for this instance of the <c></c> <see cref="T:System.Windows.RoutedEventArgs"></see> class.</param>
        public RoutedProgressEventArgs(RoutedEvent routed_event, string message, int current_step, int number_of_steps) :
        base(routed_event)
        {
            Message = message;
            CurrentStep = current_step;
            NumberOfSteps = number_of_steps;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the currently executed step.
        /// </summary>
        /// <value>The currently executed step.</value>
        public int CurrentStep { get; private set; }

        /// <summary>
        /// Gets the total number of steps.
        /// </summary>
        /// <value>The total number of steps.</value>
        public int NumberOfSteps { get; private set; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The current flasher message.
        /// </summary>
        public int status_flasher_executed = 0;

        /// <summary>
        /// The total number of flasher messages.
        /// </summary>
        public int status_flasher_number = -1;

        /// <summary>
        /// The board.
        /// </summary>
        private Board m_board;

        /// <summary>
        /// The name of the configuration file.
        /// </summary>
        private string m_config_file_name;

        /// <summary>
        /// The timer used to refresh the user interface.
        /// </summary>
        private DispatcherTimer m_timer;

        /// <summary>
        /// Constructs a new instance of <c>MainWindow</c> class.
        /// </summary>
        public MainWindow()
        {
            m_config_file_name = "";
            m_timer = new DispatcherTimer();
            m_timer.Tick += TimerTick;
            m_timer.Interval = new TimeSpan(0, 0, 1);
            m_timer.Start();
            InitializeComponent();
        }

        /// <summary>
        /// Counts timer ticks before the startup configuration load. The load runs on the tick
        /// where this reaches 0, the third tick about two seconds after start, so the child
        /// controls exist and a board is open. Then the counter drops below 0 and this path stops.
        /// </summary>
        int init_loaded = 2;

        /// <summary>
        /// Raises the <see cref="E:System.Windows.FrameworkElement.Initialized" /> event. This method is invoked whenever <see cref="P:System.Windows.FrameworkElement.IsInitialized" /> is set to true internally.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs" /> that contains the event data.</param>
        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            // Opens the board for whatever interface is preselected, with a null event argument.
            // This handler never reads that argument.
            m_interface_selection_SelectedInterfaceChanged(this, null);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Window.Closed" /> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.EventArgs" /> that contains the event data.</param>
        protected override void OnClosed(System.EventArgs e)
        {
            // The board is disposed after the window closes so its port is released.
            base.OnClosed(e);
            if (m_board != null)
            {
                m_board.Dispose();
                m_board = null;
            }
        }

        /// <summary>
        /// Configuration file structure to be written to XML file.
        /// </summary>
        public class Configuration
        {
            /// <summary>
            /// Gets or sets the device.
            /// </summary>
            /// <value>The device.</value>
            public string Device;

            /// <summary>
            /// GPIO directions.
            /// </summary>
            public Gpio.Direction[] GpioDirections;

            /// <summary>
            /// GPIO output levels.
            /// </summary>
            public Gpio.Level[] GpioOutputLevels;

            /// <summary>
            /// SPI mode.
            /// </summary>
            public byte SpiMode;

            /// <summary>
            /// SPI bitrate.
            /// </summary>
            public uint SpiBitrate;

            /// <summary>
            /// SPI bitrate index.
            /// </summary>
            public uint SpiBitrateIndex;

            /// <summary>
            /// The default chip select on which we need to wait couple cycles after enabling it.
            /// </summary>
            public uint ChipSelect;

            /// <summary>
            /// The image file.
            /// </summary>
            public string ImageFile;

            /// <summary>
            /// The log file name.
            /// </summary>
            public string LogFile;

            /// <summary>
            /// The messages to be sent.
            /// </summary>
            public Message[] Messages;
        }

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        private void SaveConfiguration()
        {
            Configuration config = new Configuration();
            config.Device = m_interface_selection.SelectedInterface;
            // Requires an open board, since m_board is dereferenced. The menu items stay disabled
            // while no interface is selected.
            config.GpioDirections = m_board.Gpio.Directions;
            config.GpioOutputLevels = m_board.Gpio.Outputs;
            config.SpiMode = m_board.SpiMaster.Mode;
            config.SpiBitrate = m_board.SpiMaster.Bitrate;
            config.Messages = m_execute.Messages;
            config.ImageFile = m_spi_flash.FlashImage;
            config.LogFile = m_board.LogFileName;
            config.ChipSelect = (uint)m_spi_flash.ChipSelect;
            // Stores the UI bitrate list index next to the raw bitrate, so the same list entry can
            // be restored on load.
            config.SpiBitrateIndex = (uint)m_spi.LastBitrateIndex;
            // FileMode.Create truncates an existing file. A serialization failure can leave it
            // empty or partial.
            FileStream fs = new System.IO.FileStream(m_config_file_name, FileMode.Create);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                serializer.Serialize(fs, config);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        private void LoadConfiguration()
        {
            FileStream fs = new System.IO.FileStream(m_config_file_name, FileMode.Open);
            Configuration config;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                config = (Configuration)serializer.Deserialize(fs);
            }
            finally
            {
                fs.Close();
            }
            // The interface is switched and the board opened before its settings are applied.
            // Otherwise GPIO and SPI values would go to the old board, which gets disposed.
            m_interface_selection.SelectedInterface = config.Device;
            m_interface_selection_SelectedInterfaceChanged(this, null);
            m_board.Gpio.Directions = config.GpioDirections;
            m_board.Gpio.Outputs = config.GpioOutputLevels;
            m_board.SpiMaster.Mode = config.SpiMode;
            m_board.SpiMaster.Bitrate = config.SpiBitrate;
            m_execute.Messages = config.Messages;
            m_spi.LastMode = config.SpiMode;
            m_spi.LastBitrateIndex = (int)config.SpiBitrateIndex;
            m_spi_flash.ChipSelect = (int)config.ChipSelect;
            m_spi_flash.FlashImage = config.ImageFile;
            m_board.LogFileName = config.LogFile;
            // Child controls are rebound last, so they show the values just loaded.
            m_gpio.Gpio = m_board.Gpio;
            m_spi.SpiMaster = m_board.SpiMaster;
            m_spi_flash.Board = m_board;
            m_execute.Board = m_board;
        }

        /// <summary>
        /// Shows the error message box.
        /// </summary>
        /// <param name="ex">Exception to be shown.</param>
        private void ShowError(Exception ex)
        {
            MessageBox.Show(ex.Message, "brabevex SPI Studio: Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Handles a wrong firmware version by offering a firmware update.
        /// </summary>
        /// <param name="ex">The firmware version exception.</param>
        private void WrongFirmwareVersion(FirmwareVersionException ex, string port)
        {
            // A firmware update is offered only for COM ports. For any other port, or if the image
            // cannot be loaded or the user declines, the original exception is passed on.
            if (!port.StartsWith("COM")) throw ex;
            Firmware firmware;
            try
            {
                // The firmware image is expected next to the executable.
                firmware = new Firmware(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SpiMasterFirmware.bin"));
            }
            catch
            {
                throw ex;
            }
            if (MessageBox.Show(ex.Message + " Update firmware?", "brabevex SPI Studio: Firmware Version", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                throw ex;
            // The board is opened again after the update so the caller gets a working m_board.
            Board.UpdateFirmware(port, firmware);
            m_board = new Board(port);
        }

        /// <summary>
        /// Handles Click event of open menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_file_open_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = "xml";
            dlg.Filter = "Configuration (*.xml)|*.xml";
            dlg.Title = "brabevex SPI Studio: Open";
            if (dlg.ShowDialog() != true) return;
            m_config_file_name = dlg.FileName;
            try
            {
                LoadConfiguration();
                m_gpio.InitConfig();
                m_spi.InitConfig();
                m_spi_flash.InitConfig();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Handles Click event of save menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_file_save_Click(object sender, RoutedEventArgs e)
        {
            // With no file chosen yet, Save behaves like Save As.
            if (m_config_file_name == "")
            {
                m_mi_file_save_as_Click(this, null);
                return;
            }
            try
            {
                SaveConfiguration();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Handles Click event of save as menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_file_save_as_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = "xml";
            dlg.Filter = "Configuration (*.xml)|*.xml";
            dlg.FileName = m_config_file_name;
            dlg.Title = "brabevex SPI Studio: Save As";
            if (dlg.ShowDialog() != true) return;
            m_config_file_name = dlg.FileName;
            try
            {
                SaveConfiguration();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Handles Click event of exit menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_file_exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Handles Click event of config menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_options_config_Click(object sender, RoutedEventArgs e)
        {
            ConfigDialog dlg = new ConfigDialog();
            dlg.Board = m_board;
            dlg.Owner = Window.GetWindow(this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Handles Click event of about menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_help_about_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog dlg = new AboutDialog();
            dlg.Owner = Window.GetWindow(this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Handles Click event of contents menu item.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_mi_help_contents_Click(object sender, RoutedEventArgs e)
        {
            string path = Assembly.GetEntryAssembly().Location;
            // The manual path is built by replacing the executable name, so it resolves only if
            // the executable is named SpiStudio.exe.
            path = path.Replace("SpiStudio.exe", "..\\doc\\spi_master_manual.pdf");
            try
            {
                // A missing manual or PDF viewer is ignored without a message.
                Process.Start(path);
            }
            catch (Exception)
            {
                // Suppress Exception
            }
        }

        /// <summary>
        /// Handles selected interface changed event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_interface_selection_SelectedInterfaceChanged(object sender, RoutedEventArgs e)
        {
            if (m_board != null)
            {
                // Selecting the same port again keeps the open board.
                if (m_board.Port == m_interface_selection.SelectedInterface) return;
                // Child controls are detached before the board is disposed, so none of them keeps
                // using a disposed board.
                m_gpio.Gpio = null;
                m_spi.SpiMaster = null;
                m_spi_flash.Board = null;
                m_voltages.Board = null;
                m_execute.Board = null;
                m_board.Dispose();
                m_board = null;
            }
            // A port that is gone or busy, or a refused firmware, is reported and leaves m_board
            // null.
            if (!string.IsNullOrEmpty(m_interface_selection.SelectedInterface))
            {
                try
                {
                    try
                    {
                        m_board = new Board(m_interface_selection.SelectedInterface);
                    }
                    catch (FirmwareVersionException f)
                    {
                        // This either replaces m_board with a board opened after a firmware update
                        // or rethrows.
                        WrongFirmwareVersion(f, m_interface_selection.SelectedInterface);
                    }
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
            }
            // With no interface or no board opened, everything that needs a board is disabled and
            // m_board stays null.
            if (m_board == null)
            {
                m_mi_file_open.IsEnabled = false;
                m_mi_file_save.IsEnabled = false;
                m_mi_file_save_as.IsEnabled = false;
                m_mi_options_config.IsEnabled = false;
                m_gpio.IsEnabled = false;
                m_spi.IsEnabled = false;
                m_spi_flash.IsEnabled = false;
                m_voltages.IsEnabled = false;
                m_execute.IsEnabled = false;
                return;
            }
            m_mi_file_open.IsEnabled = true;
            m_mi_file_save.IsEnabled = true;
            m_mi_file_save_as.IsEnabled = true;
            m_mi_options_config.IsEnabled = true;
            m_gpio.IsEnabled = true;
            m_spi.IsEnabled = true;
            m_spi_flash.IsEnabled = true;
            m_voltages.IsEnabled = true;
            m_execute.IsEnabled = true;
            m_gpio.Gpio = m_board.Gpio;
            m_spi.SpiMaster = m_board.SpiMaster;
            m_spi_flash.Board = m_board;
            m_voltages.Board = m_board;
            m_execute.Board = m_board;
            // Removed first, so opening another board does not subscribe a second time.
            m_spi_flash.Progress -= SpiFlash_ProgressChanged;
            m_spi_flash.Progress += SpiFlash_ProgressChanged;
        }

        /// <summary>
        /// Handles the Flasher status update.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StatusEventArgs"/> instance containing the event data.</param>
        private void SpiFlash_ProgressChanged(object sender, StatusEventArgs e)
        {
            status_flasher_executed = e.ExecutedMessages;
            status_flasher_number = e.NumberOfMessages;
        }

        /// <summary>
        /// Handles the Tick event of the m_timer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private void TimerTick(object sender, System.EventArgs e)
        {
            // Update Flasher Status
            string status = "Idle";
            // -1 means no flasher report has been received since the last refresh.
            if (status_flasher_number != -1)
            {
                if (status_flasher_executed < status_flasher_number)
                {
                    // This is an integer percentage, for example 37 of 150 gives 24. It is shown
                    // only while the written count is below the total, so the divisor is never 0
                    // here.
                    int progress = status_flasher_executed * 100 / status_flasher_number;
                    status = string.Format("Writing: {0}/{1} ({2}%)", status_flasher_executed, status_flasher_number, progress);
                    // Resetting to -1 means the status bar is refreshed only after the flasher
                    // reports again.
                    status_flasher_number = -1;
                }
                m_status_bar_item.Content = status;
            }
            // Runs only while the countdown is at or above 0. The file is loaded just once, and
            // only if it exists.
            if (init_loaded>=0)
            {
                if ((init_loaded == 0) && (System.IO.File.Exists("p:\\jp\\I2cStudio30\\doc\\spistudio\\SpiConfig.xml"))) 
                {
                    m_config_file_name = "p:\\jp\\I2cStudio30\\doc\\spistudio\\SpiConfig.xml";
                    // A bad file is reported as in File > Open, not thrown from the timer tick.
                    try
                    {
                        LoadConfiguration();
                        m_gpio.InitConfig();
                        m_spi.InitConfig();
                        m_spi_flash.InitConfig();
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex);
                    }
                }
                init_loaded--;
            }
        }

        /// <summary>
        /// Handles GPIO configuration changed event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_gpio_ConfigurationChanged(object sender, RoutedEventArgs e)
        {
            // Rebinding after a GPIO change lets these controls rebuild their chip select lists
            // from the new pin directions.
            m_spi_flash.Board = m_board;
            m_execute.Board = m_board;
        }

        /// <summary>
        /// Handles the progress event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void m_execute_ProgressChanged(object sender, RoutedEventArgs e)
        {
            // This handler assumes both controls raise ProgressChanged with
            // RoutedProgressEventArgs. Any other argument type fails this cast.
            RoutedProgressEventArgs args = (RoutedProgressEventArgs)e;
            // Progress is finished when the current step reaches the step count. The UI is
            // unlocked then, and the GPIO view is rebound to pick up pin state changed during the
            // run.
            if (args.CurrentStep < args.NumberOfSteps)
            {
                m_status_bar_item.Content = args.Message;
                m_mi_file_open.IsEnabled = false;
                m_mi_file_save.IsEnabled = false;
                m_mi_file_save_as.IsEnabled = false;
                m_mi_options_config.IsEnabled = false;
                m_interface_selection.IsEnabled = false;
                m_gpio.IsEnabled = false;
                m_spi.IsEnabled = false;
                // The message controls are disabled only while flashing runs. During message
                // execution they stay enabled because that control is the sender.
                if (sender.GetType() == typeof(SpiFlash))
                    m_execute.IsEnabled = false;
                this.Cursor = Cursors.Wait;
            }
            else
            {
                m_status_bar_item.Content = "Idle";
                m_mi_file_open.IsEnabled = true;
                m_mi_file_save.IsEnabled = true;
                m_mi_file_save_as.IsEnabled = true;
                m_mi_options_config.IsEnabled = true;
                m_interface_selection.IsEnabled = true;
                m_gpio.IsEnabled = true;
                m_spi.IsEnabled = true;
                m_spi_flash.IsEnabled = true;
                m_execute.IsEnabled = true;
                m_gpio.Gpio = m_board.Gpio;
                this.Cursor = Cursors.Arrow;
            }
        }
    }
}
