/*
 * A WPF control for SPI flash work: the user picks a chip-select pin and an Intel HEX or Motorola
 * SREC image, then runs program, verify or read-all on a board through a FlashProgrammer. Setting
 * Board fills the pin list from the board's GPIO directions, and choosing a pin builds the
 * chip-select flags and a new programmer. Send writes a log header, detects the device, raises a
 * routed start event and hands the image path to a BackgroundWorker. The worker parses the image,
 * runs the chosen operation and forwards throttled progress; completion logs elapsed time and any
 * error, then restores the GUI. The m_running flag is shared between the buttons and the progress
 * callback and acts as the cancel request. A validation rule for unsigned integers is included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using brabevex.SpiMaster;

namespace brabevex.SpiStudio
{
    public partial class SpiFlash : UserControl
    {
       /// <summary>
       /// Raised only twice per run: with "Writing ..." at 0 of 100 when sending, and with "Idle"
       /// at 100 of 100 on completion. Step-by-step progress goes through the Progress event
       /// instead.
       /// </summary>
       public static readonly RoutedEvent ProgressChangedEvent = EventManager.RegisterRoutedEvent("ProgressChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SpiFlash));
       public event RoutedEventHandler ProgressChanged
       {
           add { AddHandler(ProgressChangedEvent, value); }
           remove { RemoveHandler(ProgressChangedEvent, value); }
       }



        /// <summary>
        /// Holds the combo index, not the pin number. Index 0 is "None", and index 2 is the second
        /// listed output pin, whatever its GPIO number is.
        /// </summary>
        public int ChipSelect { get; set; }
        public string FlashImage { get; set; }

        /// <summary>
        /// Setting SelectedIndex can fire m_cmb_chip_select_SelectionChanged, which rebuilds
        /// m_chip_select and m_flash when a board is already set.
        /// </summary>
        public void InitConfig()
        {
            m_cmb_chip_select.SelectedIndex = ChipSelect;
            m_tb_file.Text = FlashImage;
            EnableDisableGui();
        }
        /// <summary>
        /// Set by send and cleared by cancel or completion. The progress callback reads it to
        /// decide whether to request cancellation.
        /// </summary>
        bool m_running;
        /// <summary>
        /// Last whole percent that was forwarded. It is set to -1 so that the next report,
        /// including 0%, always gets through.
        /// </summary>
        int m_reported_progress;
        Board m_board;
        /// <summary>
        /// One flag per GPIO with at most one set. The same array serves as both the chip-select
        /// pins and their idle levels.
        /// </summary>
        bool[] m_chip_select;
        FlashProgrammer m_flash;

        /// <summary>
        /// The function combo handler maps only to Program, Verify and ReadAll, so ChipErase is
        /// never chosen. Until that combo changes, current_function keeps its default, Program.
        /// </summary>
        enum flash_function
        { Program, Verify, ChipErase, ReadAll }

        public event EventHandler<MessageProcessor.StatusEventArgs> Progress;
        BackgroundWorker m_background_worker;
        flash_function current_function;
        System.IO.StreamWriter stream_logfile;
        long start_time;

        public SpiFlash()
        {
            InitializeComponent();
            m_background_worker = new BackgroundWorker();
            m_background_worker.DoWork += new DoWorkEventHandler(m_background_worker_DoWork);
            m_background_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_background_worker_RunWorkerCompleted);
            FillChipSelectComboBox();
            EnableDisableGui();
        }

        /// <summary>
        /// With no board, only the detect button is touched. With a board but an empty file box,
        /// send is disabled and cancel is hidden. With a file, m_running decides whether send or
        /// cancel shows and whether the inputs are locked.
        /// </summary>
        private void EnableDisableGui()
        {
            if (m_board != null)
            {
                m_btn_detect.IsEnabled = true;

                m_btn_send.IsEnabled = false;
                m_btn_send.Visibility = System.Windows.Visibility.Visible;
                m_btn_cancel.Visibility = System.Windows.Visibility.Collapsed;

                if (m_tb_file.Text != "")
                {
                    m_btn_send.IsEnabled = true;

                    if (!m_running)
                    {
                        m_btn_send.Visibility = System.Windows.Visibility.Visible;
                        m_btn_cancel.Visibility = System.Windows.Visibility.Collapsed;

                        m_cmb_chip_select.IsEnabled = true;
                        m_tb_file.IsEnabled = true;

                        m_btn_file.IsEnabled = true;
                        m_btn_send.IsEnabled = true;
                        m_btn_cancel.IsEnabled = false;
                    }
                    else
                    {
                        m_btn_send.Visibility = System.Windows.Visibility.Collapsed;
                        m_btn_cancel.Visibility = System.Windows.Visibility.Visible;

                        m_cmb_chip_select.IsEnabled = false;
                        m_tb_file.IsEnabled = false;

                        m_btn_detect.IsEnabled = false;
                        m_btn_file.IsEnabled = false;
                        m_btn_send.IsEnabled = false;
                        m_btn_cancel.IsEnabled = true;
                    }
                }
            }
            else
            {
                m_btn_detect.IsEnabled = false;
            }
        }

        /// <summary>
        /// Write-only. Assigning a board refreshes the pin list and the button states.
        /// </summary>
        public Board Board
        {
            set
            {
                m_board = value;
                FillChipSelectComboBox();
                EnableDisableGui();
            }
        }

        /// <summary>
        /// Clearing and refilling the items fires SelectionChanged, which overwrites ChipSelect, so
        /// the configured index is saved first and restored at the end. The old selection is
        /// restored by its text. If GPIO directions are [zero, non-zero, non-zero], the items are
        /// None, Pin 2 and Pin 3.
        /// </summary>
        void FillChipSelectComboBox()
        {
            string selected_value = (string)m_cmb_chip_select.SelectedValue;
            m_cmb_chip_select.Items.Clear();
            m_cmb_chip_select.Items.Add("None");
            if (m_board != null)
            {
                Gpio.Direction[] gpio_direction = m_board.Gpio.Directions;
                for (int i = 0; i < m_board.Gpio.Count; i++)
                {
                    if (gpio_direction[i] != 0)
                    {
                        // Pin labels are 1-based; the selection handler subtracts 1 to get back to
                        // the array index.
                        m_cmb_chip_select.Items.Add(String.Format("Pin {0}", i + 1));
                    }
                }
            }
            int stored = this.ChipSelect;
            if (m_cmb_chip_select.Items.Contains(selected_value))
            {
                m_cmb_chip_select.SelectedValue = selected_value;
            }
            else
            {
                m_cmb_chip_select.SelectedIndex = 0;
            }
            this.ChipSelect = stored;
        }

        /// <summary>
        /// For "Pin 3", index 2 of a GPIO-sized array is set true; for "None" every flag stays
        /// false. Each change pushes the flags to the SPI master and replaces m_flash with a new
        /// FlashProgrammer.
        /// </summary>
        private void m_cmb_chip_select_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_board == null)
            {
                m_chip_select = new bool[0];
                return;
            }
            else
            {
               m_chip_select = new bool[m_board.Gpio.Count];
            }
            // SelectedIndex is -1 while the items are being cleared. In that case ChipSelect is
            // left alone, but an all-false array and a programmer are still applied.
            if (m_cmb_chip_select.SelectedIndex != -1)
            {
                string selected_value = (string)m_cmb_chip_select.SelectedItem;
                if (selected_value.Contains("Pin "))
                {
                    int number = int.Parse(selected_value.Replace("Pin ", ""));
                    m_chip_select[number - 1] = true;
                }
                this.ChipSelect = m_cmb_chip_select.SelectedIndex;
            }
            if (m_board != null)
            {
                m_board.SpiMaster.ChipSelectPins = m_chip_select;
                m_board.SpiMaster.ChipSelectIdleLevels = m_chip_select;
                m_flash = new FlashProgrammer(m_board, m_chip_select);


            }
            else
            {
                m_flash = null;
            }

        }

        /// <summary>
        /// Combo indices other than 0 to 2 leave current_function unchanged.
        /// </summary>
        private void m_cmb_function_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (m_cmb_function.SelectedIndex)
            {
                case 0:
                    current_function = flash_function.Program;
                    break;
                case 1:
                    current_function = flash_function.Verify;
                    break;
                case 2:
                    current_function = flash_function.ReadAll;
                    break;
                default:
                    break;
            }
        }

        #region Detection and Diagnosis
        private void m_btn_detect_Click(object sender, RoutedEventArgs e)
        {
            m_tb_flash_info.Text = m_flash.DetectFlashDevice();
        }
        #endregion
        #region sending files to Logic
        private void m_btn_file_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Intel HEX (*.hex)|*.hex|Motorola SREC (*.srec)|*.srec";
            if (dlg.ShowDialog() == true)
            {
                m_tb_file.Text = dlg.FileName;
                FlashImage = m_tb_file.Text;
                EnableDisableGui();
            }
        }

        /// <summary>
        /// Only clears the flag. The operation stops when the next progress callback sets e.Cancel,
        /// and the GUI is refreshed on completion.
        /// </summary>
        private void m_btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            m_running = false;
        }

        /// <summary>
        /// The first log call truncates the file and every later one appends. The header holds the
        /// function name, the config lines and a blank line. The Device line is the text from the
        /// previous detection, because the fresh detection runs only after the header is written. A
        /// bitrate of 4000000 is logged as "Bitrate: 4000kHz".
        /// </summary>
        private void m_btn_send_Click(object sender, RoutedEventArgs e)
        {
             switch (current_function)
             {
                 case flash_function.Program:
                     CreateAddLogFile("Flash", true);
                     break;
                 case flash_function.Verify:
                     CreateAddLogFile("Verify", true);
                     break;
                 case flash_function.ReadAll:
                     CreateAddLogFile("ReadAll", true);
                     break;
                case flash_function.ChipErase:
                    CreateAddLogFile("ChipErasse", true);
                    break;
             }
             CreateAddLogFile("Config", false);
             CreateAddLogFile(String.Format("Device: {0}", this.m_tb_flash_info.Text), false);
             CreateAddLogFile(String.Format("Image: {0}", this.m_tb_file.Text), false);
             UInt32 bitrate = m_board.SpiMaster.Bitrate; bitrate /= 1000; CreateAddLogFile(String.Format("Bitrate: {0}kHz", bitrate),false);
             CreateAddLogFile("",false);
             start_time = System.Environment.TickCount;

             m_flash.AlternativeFunction = false;
             // Holding left Shift while clicking switches the programmer to its alternative
             // function for this run.
             if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)) m_flash.AlternativeFunction = true;


            // Set before the worker starts so that the first progress callback is not treated as a
            // cancel.
            m_running = true;
            m_tb_flash_info.Text = m_flash.DetectFlashDevice();
            RoutedProgressEventArgs a = new RoutedProgressEventArgs(ProgressChangedEvent, "Writing ...", 0, 100);
            this.RaiseEvent(a);
            // The path is passed as the worker argument, so DoWork never reads the text box from
            // the worker thread.
            m_background_worker.RunWorkerAsync(m_tb_file.Text);
            EnableDisableGui();
        }

        /// <summary>
        /// Each call opens the log, writes one line and closes it again. An empty or null board log
        /// name falls back to the fixed default path. Every call also points DeviceFile and
        /// ImageFile to device.txt and image.txt in the log's folder, so a log at D:\logs\run.txt
        /// gives D:\logs\device.txt. It always returns true; exceptions propagate to the caller.
        /// </summary>
        private bool CreateAddLogFile(string text, bool create_file)
        {
            bool ok = true;


            string fname = m_board.LogFileName;
                try
                {
                    if (fname == null) fname = @"c:\temp\log.txt";
                    if (fname == "") fname = @"c:\temp\log.txt";
                    string log_path = System.IO.Directory.GetParent(fname).FullName;
                    m_flash.DeviceFile = log_path + "\\device.txt";
                    m_flash.ImageFile = log_path + "\\image.txt";

                    if (create_file)
                    {
                        stream_logfile = new StreamWriter(fname);
                    }
                    else
                    {
                        stream_logfile = new StreamWriter(fname, true);
                    }
                    stream_logfile.WriteLine(text);
                }
                finally
                {
                    if (stream_logfile != null)
                    {
                        stream_logfile.Close();
                    }
                }
           
        return ok;
        }

        #endregion
        #region background worker for downloading

        /// <summary>
        /// The parser is chosen by a case-sensitive ".hex" or ".srec" ending; any other name leaves
        /// Image null. The progress handler is attached only for this run and removed afterwards.
        /// Exceptions thrown here end up in e.Error on completion.
        /// </summary>
        void m_background_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            String filename;
            List<DataChunk> data;
            filename = (String)e.Argument;

            if (filename.EndsWith(".hex"))
            {
                data = new IntelHexFile().Read(filename);
            }
            else
                if (filename.EndsWith(".srec"))
                {
                    data = new MotorolaSRecFile().Read(filename);
                }
                else
                {
                    data = null;
                }
                m_reported_progress = -1;

            m_flash.LastExceptionText = "";

            m_flash.Image = data;
            m_flash.Progress += new EventHandler<MessageProcessor.StatusEventArgs>(m_flash_ProgressChanged);


            switch (current_function)
            {
                case flash_function.Program:
                    m_flash.Program();
                    break;
                case flash_function.Verify:
                    m_flash.Verify();
                    break;
                case flash_function.ChipErase:
                    m_flash.ChipErase();
                    break;
                case flash_function.ReadAll:
                    // Logs where the read data goes, which is the DeviceFile path set by
                    // CreateAddLogFile.
                    CreateAddLogFile("Data: " + m_flash.DeviceFile, false);
                    m_flash.ReadAll();
                    break;
                default:
                    break;
            }
            m_reported_progress = -1;

            m_flash.Progress -= new EventHandler<MessageProcessor.StatusEventArgs>(m_flash_ProgressChanged);

            // Errors the programmer recorded without throwing are appended after a blank line.
            if (m_flash.LastExceptionText != "")
            {
                CreateAddLogFile("", false);
                CreateAddLogFile(m_flash.LastExceptionText, false);
            }
        }

        /// <summary>
        /// After a cancel, every callback sets e.Cancel and is forwarded. While running, the
        /// percent uses integer division, so 37 of 120 gives 30, and zero messages gives 0. Only
        /// changes in the percent are forwarded.
        /// </summary>
        void m_flash_ProgressChanged(object sender, MessageProcessor.StatusEventArgs e)
        {
            if (!m_running)
            {
                e.Cancel = true;
                Progress(this,e);
            }
            else
            {
                int progress = 0;
                if (e.NumberOfMessages > 0)
                {
                    progress = (e.ExecutedMessages * 100) / e.NumberOfMessages;
                }
                if (progress != m_reported_progress)
                {
                    m_reported_progress = progress;
                    if (Progress != null)
                    {
                        Progress(this, e);
                    }
                }
            }
        }

        /// <summary>
        /// TickCount milliseconds are converted to seconds and logged with two decimals, so 12340
        /// ms becomes "Time: 12.34s". A worker exception is shown in a message box and logged
        /// before the GUI is reset.
        /// </summary>
        void m_background_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_running = false;

            double time = System.Environment.TickCount - start_time; time /= 1000;
            String time_str = String.Format("Time: {0:f}s", time);
            CreateAddLogFile(time_str, false);


            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "brabevex SPI Studio: Error", MessageBoxButton.OK, MessageBoxImage.Error);
                CreateAddLogFile(e.Error.Message, false);
            }
            EnableDisableGui();

            RoutedProgressEventArgs a = new RoutedProgressEventArgs(ProgressChangedEvent, "Idle", 100, 100);
            this.RaiseEvent(a);
        }
        #endregion
    }


  /// <summary>
  /// Any non-string, null, negative, non-numeric or too large input fails in the try block, and the
  /// exception message becomes the error. The bounds are inclusive, so with the defaults only
  /// parsing can fail; with 1..10, "11" yields "The value is not in range 1..10."
  /// </summary>
  internal class UIntValidationRule : ValidationRule
  {
    public UIntValidationRule()
    {
      Minimum = 0;
      Maximum = UInt32.MaxValue;
    }
    public UInt32 Minimum { get; set; }
    public UInt32 Maximum { get; set; }
    public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
    {
      UInt32 number;
      try
      {
        number = UInt32.Parse((String)value);
      }
      catch(Exception e)
      {
        return new ValidationResult(false, e.Message);
      }
      if(number < Minimum || number > Maximum)
      {
        return new ValidationResult(false, String.Format("The value is not in range {0}..{1}.", Minimum, Maximum));
      }
      return ValidationResult.ValidResult;
    }
  }
}
