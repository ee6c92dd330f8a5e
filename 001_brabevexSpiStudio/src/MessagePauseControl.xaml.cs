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
        /// This default MessagePause is created once and shared by every control whose Message is
        /// never set.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(MessagePause), typeof(MessagePauseControl), new FrameworkPropertyMetadata(new MessagePause()));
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
        }
    }
}
