using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Reflection;

using brabevex.SpiMaster;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            this.InitializeComponent();

            m_lbl_version.Content = Assembly.GetExecutingAssembly().GetName().Version;
            m_lv_svn.DataContext = Board.SvnRevisions;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the full URI to the shell, which opens it with its registered handler. Marking
            // the event handled keeps the window from navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void m_btn_ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SvnRevisionsOnOffCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            // Collapsed elements give up their space, so the list takes the area of the four
            // elements it replaces. Each run of the command flips the state.
            if (m_lv_svn.Visibility == Visibility.Collapsed)
            {
                m_tb_copyright.Visibility = Visibility.Collapsed;
                m_img_dsub15.Visibility = Visibility.Collapsed;
                m_tb_pins1.Visibility = Visibility.Collapsed;
                m_tb_pins2.Visibility = Visibility.Collapsed;
                m_lv_svn.Visibility = Visibility.Visible;
            }
            else
            {
                m_tb_copyright.Visibility = Visibility.Visible;
                m_img_dsub15.Visibility = Visibility.Visible;
                m_tb_pins1.Visibility = Visibility.Visible;
                m_tb_pins2.Visibility = Visibility.Visible;
                m_lv_svn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This is the command used in the XAML.
        /// </summary>
        public static RoutedCommand SvnRevisionsOnOffCommand = new RoutedCommand();
    }
}
