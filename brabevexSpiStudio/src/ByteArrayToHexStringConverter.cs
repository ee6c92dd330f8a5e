/*
 * Converts between a byte array and editable text. Each byte becomes two uppercase hex digits,
 * with single spaces between bytes. Text is split on spaces and parsed back, and text that cannot
 * be parsed is reported to WPF as no value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace brabevex.SpiStudio
{
    [ValueConversion(typeof(byte[]), typeof(string))]
    class ByteArrayToHexStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "";
            }

            byte[] byteArray = (byte[])value;
            StringBuilder hexStringBuilder = new StringBuilder();
            // Example: {0x0A, 0xFF} gives "0A FF". The last byte gets no trailing space, and an
            // empty array gives an empty string.
            for (int i = 0; i < byteArray.Length; i++)
            {
                if (i != byteArray.Length - 1)
                {
                    hexStringBuilder.AppendFormat("{0:X2} ", byteArray[i]);
                }
                else
                {
                    hexStringBuilder.AppendFormat("{0:X2}", byteArray[i]);
                }
            }

            return hexStringBuilder.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return new byte[0];
            }

            // Repeated or edge spaces leave no empty tokens, so " 0a  ff " gives {0x0A, 0xFF}.
            // Text with no tokens gives an empty array.
            string[] stringByteArray = ((string)value).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<byte> byteList = new List<byte>();
            foreach (string s in stringByteArray)
            {
                try
                {
                    byteList.Add(System.Convert.ToByte(s, 16));
                }
                catch
                {
                    // A token that is not hex or is larger than FF, such as "1G" or "100", makes
                    // the whole value unset rather than partly converted.
                    return System.Windows.DependencyProperty.UnsetValue;
                }
            }

            return byteList.ToArray();
        }
    }
}
