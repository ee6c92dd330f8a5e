/*
 * Checks and converts dotted IPv4 text for WPF bindings. The rule accepts a string only if it
 * splits on dots into exactly four parts that each parse as a byte. The converter shows an
 * IPAddress as text and parses edited text back, returning DependencyProperty.UnsetValue on
 * failure so no value reaches the source.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using System.Net;

namespace brabevex.SpiStudio
{
    class IPAddressValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A non-string value makes this cast throw, while null passes and is rejected just
            // below.
            string str_ip = (string)value;
            if (String.IsNullOrEmpty(str_ip))
            {
                return new ValidationResult(false, "Enter an IP address.");
            }

            // Empty parts are kept, so "1..2.3" still gives four parts and then fails on the empty
            // one.
            string[] ip_octets = str_ip.Split('.');

            if (ip_octets.Length != 4)
            {
                return new ValidationResult(false, "An IP address consists of four octets seperated by decimals.");
            }

            byte d;
            foreach (string ip_octet in ip_octets)
            {
                if (!byte.TryParse(ip_octet, out d))
                {
                    return new ValidationResult(false, "Each octet of the IP address should be a number from the range: 0..255.");
                }
            }
            return ValidationResult.ValidResult;
        }

    }

    [ValueConversion(typeof(IPAddress), typeof(string))]
    class IPAddressToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((IPAddress)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            IPAddress ipa;
            if (!IPAddress.TryParse((string)value, out ipa))
            {
                return DependencyProperty.UnsetValue;
            }

            return ipa;
        }
    }
}
