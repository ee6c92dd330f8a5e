using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brabevex.SpiMaster;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.SpiStudio
{
    public partial class MessageGpioInputWaitControl : System.Windows.Controls.UserControl
    {
        private List<GpioLevel> m_gpios;
        private List<Label> m_labels;
        private Int32 m_gpio_cnt;

        /// <summary>
        /// The lists keep XAML order so index i drives pin i+1 and its label.
        /// </summary>
        public MessageGpioInputWaitControl()
        {
            InitializeComponent();
            m_gpios = new List<GpioLevel>();
            m_gpios.Add(m_gpio_1);
            m_gpios.Add(m_gpio_2);
            m_gpios.Add(m_gpio_3);
            m_gpios.Add(m_gpio_4);
            m_gpios.Add(m_gpio_5);
            m_gpios.Add(m_gpio_6);
            m_gpios.Add(m_gpio_7);
            m_gpios.Add(m_gpio_8);

            m_labels = new List<Label>();
            m_labels.Add(m_lbl_gpio_1);
            m_labels.Add(m_lbl_gpio_2);
            m_labels.Add(m_lbl_gpio_3);
            m_labels.Add(m_lbl_gpio_4);
            m_labels.Add(m_lbl_gpio_5);
            m_labels.Add(m_lbl_gpio_6);
            m_labels.Add(m_lbl_gpio_7);
            m_labels.Add(m_lbl_gpio_8);

            // GpioLevel i and Message.Levels[i] stay joined: a level chosen in the control is
            // written to the message.
            GpioLevel.Join(m_gpios, () => Message.Levels);
            // Each control edits a message of its own until one is assigned.
            Message = new MessageGpioInputWait();
        }

        /// <summary>
        /// The GPIO module to be used with this control.
        ///
        /// THe number of GPIO pins is outside of the Message, so this has to be set from outside after construction.
        /// </summary>
        public brabevex.SpiMaster.Gpio Gpio
        {
            set
            {
                if (value != null)
                {
                    // Only the first m_gpio_cnt pins are shown; a count above 8 overruns the fixed
                    // lists.
                    m_gpio_cnt = value.Count;
                }
                else
                {
                    m_gpio_cnt = 0;
                }


                Gpio.Direction[] dirs;
                if (value != null)
                {
                    dirs = value.Directions;
                }
                else
                {
                    dirs = null;
                }
                // Pins at or above the count are hidden rather than collapsed so the grid keeps
                // its layout.
                for (int i = 0; i < m_gpios.Count; i++)
                {

                    if (i < m_gpio_cnt)
                    {
                        m_gpios[i].Visibility = Visibility.Visible;
                        m_labels[i].Visibility = Visibility.Visible;
                        // Only input pins can be edited, since the message waits on input levels.
                        if (dirs[i] == Gpio.Direction.INPUT)
                        {
                            m_gpios[i].IsEnabled = true;
                        }
                        else
                        {
                            m_gpios[i].IsEnabled = false;
                        }
                    }
                    else
                    {
                        m_gpios[i].Visibility = Visibility.Hidden;
                        m_labels[i].Visibility = Visibility.Hidden;
                    }
                }

                // The Levels array must have one entry per pin; a fresh array is made only when
                // the length differs, so existing levels survive setting the same module again.
                if (Message.Levels == null || Message.Levels.Length != m_gpio_cnt)
                {
                    Message.Levels = new Gpio.Level[m_gpio_cnt];
                }
                GpioLevel.Show(m_gpios, Message.Levels);

            }
        }


        /// <summary>
        /// WPF Dependency property to be used for "binding" to the MessageGpioInputWait object.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(MessageGpioInputWait), typeof(MessageGpioInputWaitControl),
                new FrameworkPropertyMetadata(
                null,
                new PropertyChangedCallback(OnMessagePropertyChanged)));


        public MessageGpioInputWait Message
        {
            get { return (MessageGpioInputWait)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Callback for chnages in the Message property. This sets have a vew values to default in case the given messages fields are not initialized.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private static void OnMessagePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            MessageGpioInputWaitControl control = (MessageGpioInputWaitControl)source;
            MessageGpioInputWait msg = (MessageGpioInputWait)e.NewValue;

            // Keeps Levels sized to the current pin count when a new message arrives; before Gpio
            // is set the count is 0, giving an empty array.
            if (msg.Levels == null || msg.Levels.Length != control.m_gpio_cnt)
            {
                msg.Levels = new Gpio.Level[control.m_gpio_cnt];
            }
            GpioLevel.Show(control.m_gpios, msg.Levels);
        }


    }
}
