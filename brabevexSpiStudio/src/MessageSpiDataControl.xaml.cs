using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using brabevex.SpiMaster;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// <c>MessageSpiDataControl</c> is a <see cref="UserControl"/> that encapsulates the control\n
    /// used to edit the <see cref="MessageSpiDataTxRx"/> object.
    /// </summary>
    public partial class MessageSpiDataControl : UserControl
    {
        /// <summary>Number of GPIO pins on the board.</summary>
        private int m_gpio_cnt;

        /// <summary>
        /// Constructs a new instance of <c>MessageSpiDataControl</c> class.
        /// </summary>
        public MessageSpiDataControl() :
        base()
        {
            m_gpio_cnt = 0;
            InitializeComponent();
            // Each control edits a message of its own until one is assigned.
            Message = new MessageSpiDataTxRx();
        }

        /// <summary>
        /// Sets the GPIO object in order to initialize chip select selector.
        /// </summary>
        public Gpio Gpio
        {
            set
            {
                // The selection is read before the items are cleared, so it can be restored below
                // if the same pin is still offered.
                string sel_item = (string)m_cmb_chip_select.SelectedValue;
                if (value != null) m_gpio_cnt = value.Count;
                else m_gpio_cnt = 0;
                Gpio.Direction[] directions = (value != null) ? value.Directions : null;
                m_cmb_chip_select.Items.Clear();
                m_cmb_chip_select.Items.Add("None");
                // With a null Gpio the count is 0, so the loop never touches the null directions
                // array.
                for (int i = 0; i < m_gpio_cnt; i++)
                {
                    // Only non-input pins are listed, so the list position is not the pin number.
                    // That is why the handler parses the number out of the "Pin n" text instead of
                    // using the index.
                    if (directions[i] != Gpio.Direction.INPUT) m_cmb_chip_select.Items.Add(string.Format("Pin {0}", i + 1));
                }
                // If the earlier pin is now an input or gone, the selection falls back to "None".
                if (m_cmb_chip_select.Items.Contains(sel_item)) m_cmb_chip_select.SelectedValue = sel_item;
                else m_cmb_chip_select.SelectedIndex = 0;
            }
        }

        /// <summary>Handles the SelectionChanged event of the m_cmb_bit_order control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void m_cmb_bit_order_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is "MSB first" and anything else is "LSB first", matching the XAML item
            // order.
            if (m_cmb_bit_order.SelectedIndex == 0) Message.BitOrder = SpiMaster.SpiMaster.BitOrder.MSB_FIRST;
            else Message.BitOrder = SpiMaster.SpiMaster.BitOrder.LSB_FIRST;
        }

        /// <summary>Handles the SelectionChanged event of the m_cmb_chip_select control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void m_cmb_chip_select_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The array is sized to the current pin count and has at most one true entry. "None"
            // or no selection sends all false.
            bool[] active = new bool[m_gpio_cnt];
            if (m_cmb_chip_select.SelectedIndex != -1)
            {
                string item = (string)m_cmb_chip_select.SelectedItem;
                if (item.Contains("Pin "))
                {
                    // "Pin n" is 1-based, so "Pin 3" sets active[2].
                    int pin = int.Parse(item.Replace("Pin ", ""));
                    active[pin - 1] = true;
                }                
            }
            Message.ChipSelect = active;
        }

        /// <summary>
        /// Identifies the <c>Message</c> dependency property.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        "Message", typeof(MessageSpiDataTxRx), typeof(MessageSpiDataControl), new FrameworkPropertyMetadata(null, OnMessagePropertyChanged));

        /// <summary>
        /// Gets or sets the <see cref="MessageSpiDataTxRx"/> object to be edited in this control.
        /// </summary>
        public MessageSpiDataTxRx Message
        {
            get { return (MessageSpiDataTxRx)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Handles <c>Message</c> dependency property change.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnMessagePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            MessageSpiDataControl ctrl = (MessageSpiDataControl)source;
            MessageSpiDataTxRx message = (MessageSpiDataTxRx)e.NewValue;
            bool chip_selected = false;
            // Any order other than MSBFirst maps to the second item.
            if (message.BitOrder == SpiMaster.SpiMaster.BitOrder.MSB_FIRST) ctrl.m_cmb_bit_order.SelectedIndex = 0;
            else ctrl.m_cmb_bit_order.SelectedIndex = 1;
            // A null array or one sized for another pin count is replaced with all false, so
            // indexing always matches the current board.
            if ((message.ChipSelect == null) || (message.ChipSelect.Length != ctrl.m_gpio_cnt))
                message.ChipSelect = new bool[ctrl.m_gpio_cnt];
            for (int i = 0; i < message.ChipSelect.Length; i++)
            {
                if (message.ChipSelect[i])
                {
                    // If more than one entry is true, the last such pin ends up selected.
                    ctrl.m_cmb_chip_select.SelectedValue = string.Format("Pin {0}", i + 1);
                    chip_selected = true;
                }
            }
            // With no pin set, "None" at index 0 is shown.
            if (!chip_selected) ctrl.m_cmb_chip_select.SelectedIndex = 0;
        }
    }
}
