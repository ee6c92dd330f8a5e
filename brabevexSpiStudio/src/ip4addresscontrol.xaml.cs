/*
 * A WPF user control that holds an IPAddress dependency property, which defaults to the IPv4
 * loopback address and accepts only IPv4 addresses.
 */
using System.Windows;
using System.Windows.Controls;

using System.Net;

namespace brabevex.SpiStudio
{
    /// <summary>
    /// Logique d'interaction pour IP4AddressControl.xaml
    /// </summary>
    public partial class IP4AddressControl : UserControl
    {
        public IP4AddressControl()
        {
            InitializeComponent();
        }

        public IPAddress IPAddress
        {
            get { return (IPAddress)GetValue (IPAddressProperty); }
            set { SetValue (IPAddressProperty, value); }
        }

        public static readonly DependencyProperty IPAddressProperty =
                                    DependencyProperty.Register("IPAddress", typeof(IPAddress), typeof(IP4AddressControl),
                                        new FrameworkPropertyMetadata(IPAddress.Loopback),
                                        new ValidateValueCallback(IP4AddressControl.ValidateIPAddress));

        /// <summary>
        /// WPF calls this on the registered default and on every set; returning false makes
        /// SetValue throw an ArgumentException, so null or an IPv6 address such as ::1 is never
        /// stored.
        /// </summary>
        private static bool ValidateIPAddress (object v)
        {
            IPAddress a = v as IPAddress;
            if (a == null)
                return false;

            // InterNetwork is the IPv4 family; InterNetworkV6 and any other family are rejected.
            if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;

            return true;
        }
    }
}
