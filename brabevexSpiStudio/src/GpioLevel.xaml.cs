using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using brabevex.SpiMaster;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for GpioLevel.xaml: one pin's level in a message, no change, high or low.
    /// </summary>
    public partial class GpioLevel : UserControl
    {
        public GpioLevel()
        {
            InitializeComponent();
            m_cmb_level.SelectedIndex = 0;
        }

        /// <summary>
        /// The item order matches the values of Gpio.Level: DONT_CARE, HIGH, LOW.
        /// </summary>
        private void m_cmb_level_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Level = (Gpio.Level)m_cmb_level.SelectedIndex;
        }

        /// <summary>
        /// Joins controls[i] to levels()[i], the array of the message being edited: a level chosen
        /// in a control is written to that array.
        /// </summary>
        internal static void Join(List<GpioLevel> controls, Func<Gpio.Level[]> levels)
        {
            for (int i = 0; i < controls.Count; i++)
            {
                int pin = i;
                DependencyPropertyDescriptor.FromProperty(LevelProperty, typeof(GpioLevel)).AddValueChanged(controls[pin], (sender, e) =>
                {
                    Gpio.Level[] target = levels();
                    if (target != null && pin < target.Length)
                    {
                        target[pin] = controls[pin].Level;
                    }
                });
            }
        }

        /// <summary>
        /// Shows levels[i] in controls[i].
        /// </summary>
        internal static void Show(List<GpioLevel> controls, Gpio.Level[] levels)
        {
            for (int i = 0; i < levels.Length && i < controls.Count; i++)
            {
                controls[i].Level = levels[i];
            }
        }

        #region Level
        public Gpio.Level Level
        {
            get { return (Gpio.Level)GetValue(LevelProperty); }
            set { SetValue(LevelProperty, value); }
        }

        public static readonly DependencyProperty LevelProperty =
                                    DependencyProperty.Register("Level", typeof(Gpio.Level), typeof(GpioLevel),
                                            new FrameworkPropertyMetadata(Gpio.Level.DONT_CARE, OnLevelPropertyChanged));

        private static void OnLevelPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            GpioLevel level = (GpioLevel)source;
            level.m_cmb_level.SelectedIndex = (int)(Gpio.Level)e.NewValue;
        }
        #endregion
    }
}
