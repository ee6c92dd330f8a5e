/*
 * A WPF user control for one GPIO pin, showing a pin label, a direction box and a level box, and
 * keeping the Direction and Level dependency properties in step with those boxes in both
 * directions. Choosing an item in a box runs its handler, which sets the matching property. The
 * property's change callback then selects the matching item again. Because WPF raises no change
 * when a property is set to the value it already holds, this round trip ends after one pass.
 * AllowedDirection can force a direction and lock the direction box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using brabevex.SpiMaster;
using static brabevex.SpiMaster.Gpio;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for gpiopin.xaml
    /// </summary>
    public partial class GpioPin : UserControl
    {
        public GpioPin()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            // Both boxes start with index 0 (Input and HIGH) rather than no selection; the
            // direction handler then disables the level box, since the pin starts as an input.
            m_cmb_direction.SelectedIndex = 0;
            m_cmb_level.SelectedIndex = 0;
        }

        private void m_cmb_direction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Item order matters: index 0 is Input, 1 is Output, and any other index is treated as
            // open drain.
            if (m_cmb_direction.SelectedIndex == 0)
                Direction = Direction.INPUT;
            else if (m_cmb_direction.SelectedIndex == 1)
                Direction = Direction.OUTPUT_PUSH_PULL;
            else
                Direction = Direction.OUTPUT_OPEN_DRAIN;

            // A level has no meaning for an input pin, so the level box is usable only for Output
            // and open drain.
            if (Direction == Direction.INPUT)
            {
                m_cmb_level.IsEnabled = false;
            }
            else
            {
                m_cmb_level.IsEnabled = true;
            }
        }

        private void m_cmb_level_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is HIGH and any other index, including -1 when nothing is selected, becomes
            // LOW, the order OnLevelPropertyChanged uses in reverse.
            if (m_cmb_level.SelectedIndex == 0)
                Level = Level.HIGH;
            else
                Level = Level.LOW;
        }

        #region Pin
        public int Pin
        {
            get { return (int)GetValue(PinProperty); }
            set { SetValue(PinProperty, value); }
        }

        /// <summary>
        /// No default is given, so Pin starts at 0; setting it to 0 raises no change, and the label
        /// keeps its XAML content until a different number is set.
        /// </summary>
        public static readonly DependencyProperty PinProperty =
                                    DependencyProperty.Register("Pin", typeof(int), typeof(GpioPin),
                                            new FrameworkPropertyMetadata(OnPinPropertyChanged));
        private static void OnPinPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            GpioPin pin = (GpioPin)source;
            // For example, Pin = 5 shows "Pin 5" in the label.
            pin.m_lbl_pin.Content = "Pin " + e.NewValue;
        }
        #endregion

        #region Allowed Direction
        public AllowedDirection AllowedDirection
        {
            get { return (AllowedDirection)GetValue(AllowedDirectionProperty); }
            set { SetValue(AllowedDirectionProperty, value); }
        }

        public static readonly DependencyProperty AllowedDirectionProperty =
                                    DependencyProperty.Register("AllowedDirection", typeof(AllowedDirection), typeof(GpioPin),
                                            new FrameworkPropertyMetadata(AllowedDirection.INPUT_OUTPUT, OnAllowedDirectionPropertyChanged));

        /// <summary>
        /// The default InputOutput never triggers this callback, so the direction box stays enabled
        /// until another value is set. Input and Output force the direction and lock the box, so
        /// the user cannot pick open drain.
        /// </summary>
        private static void OnAllowedDirectionPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            GpioPin pin = (GpioPin)source;
            switch ((AllowedDirection)e.NewValue)
            {
                case AllowedDirection.INPUT:
                    // Setting Direction runs OnDirectionPropertyChanged, so the locked box still
                    // shows the forced value.
                    pin.Direction = Direction.INPUT;
                    pin.m_cmb_direction.IsEnabled = false;
                    break;
                case AllowedDirection.INPUT_OUTPUT:
                    pin.m_cmb_direction.IsEnabled = true;
                    break;
                case AllowedDirection.OUTPUT:
                    pin.Direction = Direction.OUTPUT_PUSH_PULL;
                    pin.m_cmb_direction.IsEnabled = false;
                    break;
            }
        }
        #endregion

        #region Direction
        public Direction Direction
        {
            get { return (Direction)GetValue (DirectionProperty); }
            set { SetValue (DirectionProperty, value); }
        }

        /// <summary>
        /// Takes a box index rather than a Direction value; selecting it runs the direction
        /// handler, which sets Direction using the same index order.
        /// </summary>
        public void SetDirection (int index)
        {
            m_cmb_direction.SelectedIndex = index;
        }

        public static readonly DependencyProperty DirectionProperty =
                                    DependencyProperty.Register("Direction", typeof(Direction), typeof(GpioPin),
                                            new FrameworkPropertyMetadata(Direction.INPUT, OnDirectionPropertyChanged));
        /// <summary>
        /// Maps each value back to the index order the direction handler uses, so that handler sets
        /// Direction to the value it already holds and the round trip stops.
        /// </summary>
        private static void OnDirectionPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            GpioPin pin = (GpioPin)source;
            if ((Direction)e.NewValue == Direction.INPUT)
            {
                pin.m_cmb_direction.SelectedIndex = 0;
            }
            else if ((Direction)e.NewValue == Direction.OUTPUT_PUSH_PULL)
            {
                pin.m_cmb_direction.SelectedIndex = 1;
            }
            else
            {
                // Any value other than INPUT and OUTPUT_PUSH_PULL selects the third item, matching
                // the handler's open drain branch.
                pin.m_cmb_direction.SelectedIndex = 2;
            }
        }
        #endregion

        #region Level
        public Level Level
        {
            get { return (Level)GetValue (LevelProperty); }
            set { SetValue (LevelProperty, value); }
        }

        /// <summary>
        /// No default is given, so Level starts at the enum's default value; the coerce callback
        /// runs on every set, before the change callback, so e.NewValue is already coerced.
        /// </summary>
        public static readonly DependencyProperty LevelProperty =
                                    DependencyProperty.Register("Level", typeof(Level), typeof(GpioPin),
                                            new FrameworkPropertyMetadata(OnLevelPropertyChanged, OnLevelCoerceValue));

        private static void OnLevelPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            GpioPin pin = (GpioPin)source;
            // HIGH selects index 0 and everything else index 1, the reverse of the level handler's
            // mapping.
            if ((Level)e.NewValue == Level.HIGH)
            {
                pin.m_cmb_level.SelectedIndex = 0;
            }
            else
            {
                pin.m_cmb_level.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// DONT_CARE has no entry in the level box, so it is stored as HIGH. Because of this, Level
        /// never holds DONT_CARE.
        /// </summary>
        private static object OnLevelCoerceValue(DependencyObject source, object value)
        {
            Gpio.Level level = (Gpio.Level)value;

            if (level == Level.DONT_CARE)
                level = Level.HIGH;

            return level;
        }
        #endregion
    }
}
