using System;
using System.Windows.Controls;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for SpiConfig.xaml
    /// </summary>
    public partial class SpiConfig : UserControl
    {
        #region Members

        private SpiMaster.SpiMaster m_spi_master;

        /// <summary>
        /// Set while the selections are filled from the device, so that filling them does not
        /// write the same values back.
        /// </summary>
        private bool m_updating;

        #endregion


        #region Properties

        /// <summary>
        /// SPI mode last selected or shown from the device (0..3).
        /// </summary>
        public byte LastMode
        {
            get;
            set;
        }

        /// <summary>
        /// Index of the bitrate last selected or shown from the device in the list of allowed bitrates.
        /// </summary>
        public Int32 LastBitrateIndex
        {
            get;
            set;
        }

        #endregion


        #region Construction

        public SpiConfig()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Applies LastMode and LastBitrateIndex to the selections, which pass them on to the
        /// device.
        /// </summary>
        public void InitConfig()
        {
            m_cmb_mode.SelectedIndex = LastMode;
            if (LastBitrateIndex >= 0 && LastBitrateIndex < m_cmb_bitrate.Items.Count)
            {
                m_cmb_bitrate.SelectedIndex = LastBitrateIndex;
            }
        }

        public SpiMaster.SpiMaster SpiMaster
        {
            set
            {
                m_spi_master = value;

                m_updating = true;
                try
                {
                    m_cmb_bitrate.Items.Clear();

                    // A null SpiMaster clears the selections.
                    if (m_spi_master == null)
                    {
                        m_cmb_mode.SelectedIndex = -1;
                        return;
                    }

                    UInt32[] bitrates = m_spi_master.AllowedBitrates;
                    for (Int32 i = 0; i < bitrates.Length; i++)
                    {
                        m_cmb_bitrate.Items.Add(String.Format("{0} kHz", bitrates[i] / 1000.0));
                    }

                    m_cmb_mode.SelectedIndex = LastMode = m_spi_master.Mode;
                    m_cmb_bitrate.SelectedIndex = LastBitrateIndex = Array.IndexOf(bitrates, m_spi_master.Bitrate);
                }
                finally
                {
                    m_updating = false;
                }
            }
        }

        #endregion


        #region Handlers

        private void m_cmb_mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_updating || m_spi_master == null || m_cmb_mode.SelectedIndex == -1)
            {
                return;
            }

            m_spi_master.Mode = (byte)m_cmb_mode.SelectedIndex;
            LastMode = (byte)m_cmb_mode.SelectedIndex;
        }

        private void m_cmb_bitrate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_updating || m_spi_master == null || m_cmb_bitrate.SelectedIndex == -1)
            {
                return;
            }

            m_spi_master.Bitrate = m_spi_master.AllowedBitrates[m_cmb_bitrate.SelectedIndex];
            LastBitrateIndex = m_cmb_bitrate.SelectedIndex;
        }

        #endregion
    }
}
