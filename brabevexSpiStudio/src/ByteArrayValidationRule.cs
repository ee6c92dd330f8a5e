/*
 * Checks hex byte text by running it through ByteArrayToHexStringConverter.ConvertBack. It then
 * requires the resulting byte count to lie within Minimum..Maximum, inclusive. The defaults accept
 * any count.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace brabevex.SpiStudio
{
    class ByteArrayValidationRule : ValidationRule
    {
        public ByteArrayValidationRule()
        {
            Minimum = UInt32.MinValue;
            Maximum = UInt32.MaxValue;
        }

        public UInt32 Minimum
        {
            get;
            set;
        }

        public UInt32 Maximum
        {
            get;
            set;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ByteArrayToHexStringConverter converter = new ByteArrayToHexStringConverter();
            object byteArrayObject;
            byte[] byteArray;

            try
            {
                byteArrayObject = converter.ConvertBack(value, typeof(byte[]), null, CultureInfo.CurrentCulture);
                if (byteArrayObject == System.Windows.DependencyProperty.UnsetValue)
                {
                    return new ValidationResult(false, "The string contains invalid data.");
                }

                byteArray = (byte[])byteArrayObject;
            }
            catch (Exception e)
            {
                // Catches failures of the conversion itself, such as a value that is not a string,
                // and reports their message.
                return new ValidationResult(false, e.Message);
            }

            // Example: with Minimum 1 and Maximum 4, "01 02 03 04 05" yields five bytes and fails.
            // An empty string yields zero bytes and fails too.
            if (byteArray.Length < Minimum || byteArray.Length > Maximum)
            {
                return new ValidationResult(false, String.Format("The number of values is not in range {0}..{1}.", Minimum, Maximum));
            }

            return ValidationResult.ValidResult;
        }
    }
}
