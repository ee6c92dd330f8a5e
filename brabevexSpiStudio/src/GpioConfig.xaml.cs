/*
 * Mirrors a Gpio device in eight GpioPin controls. When a pin's level or direction changes, the
 * new value is forwarded to the device, with the 1-based Pin converted to a 0-based index. Each
 * change is announced through the bubbling ConfigurationChanged event. Input reports from the
 * device are stored under a lock and applied by a 20 ms DispatcherTimer, so a burst of reports
 * collapses into one update of the input pins. Nothing reaches a device until the Gpio property is
 * set.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using brabevex.SpiMaster;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for GpioConfig.xaml
    /// </summary>
    public partial class GpioConfig : UserControl
    {
        /// <summary>
        /// Bubbles, so a parent element can handle it for any GpioConfig it contains.
        /// </summary>
        public static readonly RoutedEvent ConfigurationChangedEvent = EventManager.RegisterRoutedEvent("ConfigurationChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GpioConfig));

        #region Members

        private Gpio m_gpio;
        private List<GpioPin> m_gpio_pins;
        private object m_input_changed_lock;
        /// <summary>
        /// Latest unprocessed input report, or null once the timer tick has taken it. Guarded by
        /// m_input_changed_lock.
        /// </summary>
        private Gpio.Level[] m_input_changed_data;
        private DispatcherTimer m_input_changed_timer;

        #endregion


        #region Properties

        public Int32 LastGpioIndex
        {
            get;
            set;
        }

        #endregion


        #region Construction

        public GpioConfig()
        {
            this.InitializeComponent();

            // populate List
            m_gpio_pins = new List<GpioPin>();
            m_gpio_pins.Add(m_gpio_pin_1);
            m_gpio_pins.Add(m_gpio_pin_2);
            m_gpio_pins.Add(m_gpio_pin_3);
            m_gpio_pins.Add(m_gpio_pin_4);
            m_gpio_pins.Add(m_gpio_pin_5);
            m_gpio_pins.Add(m_gpio_pin_6);
            m_gpio_pins.Add(m_gpio_pin_7);
            m_gpio_pins.Add(m_gpio_pin_8);

            for (Int32 i = 0; i < m_gpio_pins.Count; i++)
            {
                // These callbacks fire for every value change, whether made by the user or by this
                // class, including the assignments in the Gpio setter.
                DependencyPropertyDescriptor.FromProperty(GpioPin.LevelProperty, typeof(GpioPin)).AddValueChanged(m_gpio_pins[i], this.LevelChangedHandler);
                DependencyPropertyDescriptor.FromProperty(GpioPin.DirectionProperty, typeof(GpioPin)).AddValueChanged(m_gpio_pins[i], this.DirectionChangedHandler);
            }

            m_input_changed_lock = new object();
            m_input_changed_timer = new DispatcherTimer();
            m_input_changed_timer.Interval = new TimeSpan(0, 0, 0, 0, 20);
            m_input_changed_timer.Tick += this.m_input_changed_timer_Tick;

        }

        public void InitConfig()
        {
            if (LastGpioIndex >= 1 && LastGpioIndex <= 8)
            {
                // Example: LastGpioIndex 3 switches the third pin control, m_gpio_pins[2], to
                // push-pull output.
                m_gpio_pins[LastGpioIndex - 1].SetDirection((int)Gpio.Direction.OUTPUT_PUSH_PULL);
            }
        }

        private void LevelChangedHandler(object sender, System.EventArgs e)
        {
            GpioPin gpio = (GpioPin)sender;

            if (m_gpio == null)
            {
                return;
            }

            // Input pins only display levels reported by the device, so their level changes are
            // not written back.
            if (gpio.Direction == Gpio.Direction.INPUT)
            {
                return;
            }

            m_gpio.SetOutput(gpio.Pin - 1, gpio.Level);
            this.OnConfigurationChanged();
        }

        private void DirectionChangedHandler(object sender, System.EventArgs e)
        {
            GpioPin gpio = (GpioPin)sender;

            if (m_gpio == null)
            {
                return;
            }

            m_gpio.SetDirection(gpio.Pin - 1, gpio.Direction);
            if (gpio.Direction == Gpio.Direction.OUTPUT_PUSH_PULL || gpio.Direction == Gpio.Direction.OUTPUT_OPEN_DRAIN)
            {
                // After a switch to output, the control shows the device's stored output level.
                // This assignment can in turn run LevelChangedHandler and send that same level
                // back.
                gpio.Level = m_gpio.Outputs[gpio.Pin - 1];
            }
            this.OnConfigurationChanged();
        }

        public Gpio Gpio
        {
            set
            {
                // The earlier device's reports no longer reach this control, and setting the same
                // device again does not add a second handler.
                if (m_gpio != null) m_gpio.InputChanged -= this.m_gpio_InputChanged;
                m_gpio = value;

                // With no device, all eight pins are hidden. The handlers also stop forwarding,
                // because m_gpio is null.
                if (m_gpio == null)
                {
                    for (Int32 i = 0; i < 8; i++)
                    {
                        m_gpio_pins[i].Visibility = Visibility.Hidden;
                    }

                    return;
                }

                Gpio.Direction[] directions = m_gpio.Directions;
                Gpio.Level[] inputs = m_gpio.Inputs;
                Gpio.Level[] outputs = m_gpio.Outputs;

                // m_gpio is already assigned, so setting Direction and Level here runs the
                // value-changed handlers. They write the same values back to the device and raise
                // ConfigurationChanged. Count must not exceed eight, the number of pin controls.
                for (Int32 i = 0; i < m_gpio.Count; i++)
                {
                    m_gpio_pins[i].AllowedDirection = m_gpio.AllowedDirections[i];
                    m_gpio_pins[i].Direction = directions[i];
                    if (directions[i] == Gpio.Direction.INPUT)
                    {
                        m_gpio_pins[i].Level = inputs[i];
                    }
                    else  // Gpio.Direction.OUTPUT_PUSH_PULL || Gpio.Direction.OUTPUT_OPEN_DRAIN
                    {
                        m_gpio_pins[i].Level = outputs[i];
                    }
                }

                // Configure visible / hidden
                for (Int32 i = 0; i < 8; i++)
                {
                    if (i < m_gpio.Count)
                    {
                        m_gpio_pins[i].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        m_gpio_pins[i].Visibility = Visibility.Hidden;
                    }
                }

                // Subscribing and enabling reporting come last, after the pins show the current
                // state.
                m_gpio.InputChanged += this.m_gpio_InputChanged;
                m_gpio.InputReporting = true;
            }
        }

        private void m_gpio_InputChanged(object sender, brabevex.SpiMaster.EventArgs e)
        {
            lock (m_input_changed_lock)
            {
                // A newer report overwrites an older unprocessed one; data that is not a level
                // array is dropped and leaves a pending report in place.
                Gpio.Level[] data = e.Data as Gpio.Level[];

                if (data == null) return;

                m_input_changed_data = data;
                // The tick runs on the dispatcher thread and applies whichever report is stored
                // when it runs.
                m_input_changed_timer.Start();
            }
        }

        private void m_input_changed_timer_Tick(object sender, System.EventArgs e)
        {
            Gpio.Level[] data;
            lock (m_input_changed_lock)
            {
                // Stopping the timer means each batch of reports produces one tick. Because the
                // data is taken and cleared under the lock, a report arriving meanwhile restarts
                // the timer and is not lost.
                m_input_changed_timer.Stop();

                data = m_input_changed_data;
                m_input_changed_data = null;
            }

            // Only pins still set to input take the reported level. The report must have no more
            // entries than there are pin controls.
            for (Int32 i = 0; i < data.Length; i++)
            {
                if (m_gpio_pins[i].Direction == Gpio.Direction.INPUT)
                {
                    m_gpio_pins[i].Level = data[i];
                }
            }
        }

        #endregion


        #region Events

        private void OnConfigurationChanged()
        {
            // Raised from this control, so handlers attached here or on any ancestor receive it.
            RoutedEventArgs e = new RoutedEventArgs(GpioConfig.ConfigurationChangedEvent);
            this.RaiseEvent(e);
        }

        public event RoutedEventHandler ConfigurationChanged
        {
            add { this.AddHandler(GpioConfig.ConfigurationChangedEvent, value); }
            remove { this.RemoveHandler(GpioConfig.ConfigurationChangedEvent, value); }
        }

        #endregion

    }
}
