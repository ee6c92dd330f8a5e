/*
 * Shows up to eight GPIO level pickers with labels, bound to the Levels array of a
 * MessageGpioOutputs message. Setting Gpio decides how many pickers are visible and which are
 * enabled. Setting Message, directly or through binding, triggers the property callback. Both
 * paths resize Levels to the pin count and then display it with GpioLevel.Show.
 */
using System.Windows;
using System.Windows.Controls;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.SpiStudio
{
	/// <summary>
	/// Interaction logic for MessageGpioOutputsControl.xaml
	/// </summary>
	public partial class MessageGpioOutputsControl : UserControl
	{
		public MessageGpioOutputsControl()
		{
			this.InitializeComponent();

			// The two lists run in parallel: entry i of m_gpios and entry i of m_labels belong to
			// the same pin, and the Gpio setter indexes both together.
			m_gpios = new System.Collections.Generic.List<GpioLevel>();
			m_gpios.Add(this.m_gpio_1);
			m_gpios.Add(this.m_gpio_2);
			m_gpios.Add(this.m_gpio_3);
			m_gpios.Add(this.m_gpio_4);
			m_gpios.Add(this.m_gpio_5);
			m_gpios.Add(this.m_gpio_6);
			m_gpios.Add(this.m_gpio_7);
			m_gpios.Add(this.m_gpio_8);

			m_labels = new System.Collections.Generic.List<Label>();
			m_labels.Add(this.m_lbl_gpio_1);
			m_labels.Add(this.m_lbl_gpio_2);
			m_labels.Add(this.m_lbl_gpio_3);
			m_labels.Add(this.m_lbl_gpio_4);
			m_labels.Add(this.m_lbl_gpio_5);
			m_labels.Add(this.m_lbl_gpio_6);
			m_labels.Add(this.m_lbl_gpio_7);
			m_labels.Add(this.m_lbl_gpio_8);

			// GpioLevel i and Message.Levels[i] stay joined: a level chosen in the control is
			// written to the message.
			GpioLevel.Join(m_gpios, () => this.Message.Levels);
			// Each control edits a message of its own until one is assigned.
			this.Message = new MessageGpioOutputs();
		}

		/// <summary>
		/// Write-only: with Count 5, pickers 0 to 4 are shown and pickers 5 to 7 are hidden along
		/// with their labels.
		/// </summary>
		public brabevex.SpiMaster.Gpio Gpio
		{
			set
			{
				if (value != null)
				{
					m_gpio_cnt = value.Count;
				}
				else
				{
					m_gpio_cnt = 0;
				}

				// dir stays null only when value is null, and m_gpio_cnt is then 0, so the loop
				// never reads it.
				brabevex.SpiMaster.Gpio.Direction[] dir = (value != null) ? (value.Directions) : null;

				for (int i = 0; i < m_gpios.Count; i++)
				{
					if (i < m_gpio_cnt)
					{
						m_gpios[i].Visibility = Visibility.Visible;
						m_labels[i].Visibility = Visibility.Visible;

						// Input pins stay visible but disabled, so their level can't be chosen
						// here.
						if (dir[i] == brabevex.SpiMaster.Gpio.Direction.INPUT)
						{
							m_gpios[i].IsEnabled = false;
						}
						else
						{
							m_gpios[i].IsEnabled = true;
						}
					}
					else
					{
						m_gpios[i].Visibility = Visibility.Hidden;
						m_labels[i].Visibility = Visibility.Hidden;
					}
				}

				// A length mismatch replaces the previous levels with a new array of default
				// values, for example 3 levels becoming 5 defaults.
				if (this.Message.Levels == null || this.Message.Levels.Length != m_gpio_cnt)
				{
					this.Message.Levels = new brabevex.SpiMaster.Gpio.Level[m_gpio_cnt];
				}
				GpioLevel.Show(m_gpios, this.Message.Levels);
			}
		}

		private System.Collections.Generic.List<GpioLevel> m_gpios;
		private System.Collections.Generic.List<Label> m_labels;
		/// <summary>
		/// Stays 0 until Gpio is first set.
		/// </summary>
		private int m_gpio_cnt;

		public MessageGpioOutputs Message
		{
			get
			{
				return (MessageGpioOutputs)GetValue(MessageProperty);
			}
			set
			{
				SetValue(MessageProperty, value);
			}
		}

		public static readonly DependencyProperty MessageProperty =
			DependencyProperty.Register
			(
				"Message",
				typeof(MessageGpioOutputs),
				typeof(MessageGpioOutputsControl),
				new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnMessagePropertyChanged))
			);

		private static void OnMessagePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
		{
			MessageGpioOutputsControl control = (MessageGpioOutputsControl)source;
			MessageGpioOutputs msg = (MessageGpioOutputs)e.NewValue;

			// While m_gpio_cnt is still 0, an assigned message's Levels is replaced by an empty
			// array.
			if (msg.Levels == null || msg.Levels.Length != control.m_gpio_cnt)
			{
				msg.Levels = new brabevex.SpiMaster.Gpio.Level[control.m_gpio_cnt];
			}
			GpioLevel.Show(control.m_gpios, msg.Levels);
		}
	}
}
