using System.Windows;
using System.Windows.Controls;
using static brabevex.SpiMaster.MessageProcessor;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for MessagePauseControl.xaml
    /// </summary>
    public partial class MessagePauseControl : UserControl
    {
        /// <summary>
        /// Each control sets a MessagePause of its own in its constructor, so none shares one.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(MessagePause), typeof(MessagePauseControl), new FrameworkPropertyMetadata(null));
        public MessagePause Message
        {
            // Bindings call GetValue and SetValue directly, so logic added to this wrapper won't
            // run for them.
            get { return (MessagePause)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public MessagePauseControl()
        {
            InitializeComponent();
            Message = new MessagePause();
        }
    }
}
