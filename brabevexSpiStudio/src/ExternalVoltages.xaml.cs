/*
 * Displays three board voltages by polling the assigned Board every 333 ms. Assigning null stops
 * the polling, so ticks only run while a board is present.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;

using brabevex.SpiMaster;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for ExternalVoltages.xaml
    /// </summary>
    public partial class ExternalVoltages : UserControl
    {
        private Board m_board;
        private DispatcherTimer m_timer;

        public ExternalVoltages()
        {
            this.InitializeComponent();

            m_timer = new DispatcherTimer();
            m_timer.Interval = new TimeSpan(0, 0, 0, 0, 333);
            m_timer.Tick += this.m_timer_Tick;
        }

        public brabevex.SpiMaster.Board Board
        {
            set
            {
                // Stopping first keeps a tick from reading a board while it is being replaced or
                // cleared.
                m_timer.Stop();

                m_board = value;

                if (m_board == null)
                {
                    return;
                }

                m_timer.Start();
            }
        }

        private void m_timer_Tick(object sender, System.EventArgs e)
        {
            // Readings are divided by 1000 and shown with two decimals, so 3300 appears as
            // "3.30V".
            m_txt_vcc.Text = (m_board.VoltageVcc / 1000.0).ToString("f2") + "V";
            m_txt_adc1.Text = (m_board.VoltageAdc1 / 1000.0).ToString("f2") + "V";
            m_txt_adc2.Text = (m_board.VoltageAdc2 / 1000.0).ToString("f2") + "V";

            // Below 1100 (shown as 1.10V), the Vcc text alternates between red and light gray on
            // each tick, so it blinks at the timer rate. Otherwise it is black.
            if (m_board.VoltageVcc < 1100)
            {
                if (m_txt_vcc.Foreground != Brushes.Red)
                {
                    m_txt_vcc.Foreground = Brushes.Red;
                }
                else
                {
                    m_txt_vcc.Foreground = Brushes.LightGray;
                }
            }
            else
            {
                m_txt_vcc.Foreground = Brushes.Black;
            }
        }
    }
}
