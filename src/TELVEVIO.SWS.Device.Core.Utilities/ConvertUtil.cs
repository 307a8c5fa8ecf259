using System;
using System.Globalization;
using System.Linq;

namespace TELVEVIO.SWS.Device.Core.Utilities
{
    /// <summary>
    /// Conversions between numbers, bytes and their text forms.
    /// </summary>
    public static class ConvertUtil
    {
        private const string HexPrefix = "0x";

        /// <summary>
        /// Reads decimal text, or hex text with a "0x" prefix; false when the text is no number.
        /// </summary>
        public static bool StringToNumber(string text, out int number)
        {
            if (text != null && text.StartsWith(HexPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(text.Substring(HexPrefix.Length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number);
            }

            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Reads decimal or "0x" hex text as an unsigned 16-bit number.
        /// </summary>
        public static ushort StringToUshort(string text)
        {
            int number;
            if (!StringToNumber(text, out number) || number < ushort.MinValue || number > ushort.MaxValue)
            {
                throw new FormatException(string.Format("'{0}' is not a 16-bit number.", text));
            }

            return (ushort)number;
        }

        /// <summary>
        /// Four hex digits behind the prefix, such as "0x0004".
        /// </summary>
        public static string ConvertNumberToHexString(ushort number, string prefix)
        {
            return prefix + number.ToString("X4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two hex digits a byte: "8A01" when compact, else spaced as "8A 01".
        /// </summary>
        public static string ConvertBytesToHexString(byte[] bytes, bool compact)
        {
            return string.Join(compact ? string.Empty : " ", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Reads the compact or the spaced form of ConvertBytesToHexString.
        /// </summary>
        public static byte[] ConvertStringToBytes(string text)
        {
            string digits = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return Enumerable.Range(0, digits.Length / 2)
                .Select(i => byte.Parse(digits.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
