/*
 * Converts text to and from Base64 through UTF-8 bytes, returning null instead of throwing when
 * either conversion fails.
 */
using System;
using System.Linq;
using System.Text;

namespace MixHardware
{
    class Base64
    {
        /// <summary>
        /// Decodes string from Base64
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Decode(StringBuilder data)
        {
            string decodedString = null;
            byte[] bytes;
            try
            {
                // Malformed Base64 or a null builder ends in the empty catch, leaving the result
                // null.
                bytes = Convert.FromBase64String(data.ToString());
                decodedString = Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            { }

            return decodedString;
        }


        public static string Encode(string data)
        {
            byte[] byteArray;

            try
            {
                byteArray = Encoding.UTF8.GetBytes(data);
                // Lines are broken every 76 characters, and FromBase64String skips that
                // whitespace, so Decode reads this output back.
                return Convert.ToBase64String(byteArray, Base64FormattingOptions.InsertLineBreaks);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
