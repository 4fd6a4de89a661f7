using System.Security.Cryptography;
using System.Text;

namespace MixHardware
{
    class Md5
    {
        /// <summary>
        /// Returns 32 lowercase hexadecimal characters, two per hash byte.
        /// </summary>
        public static string GetMD5(byte[] data)
        {
            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] bs = x.ComputeHash(data);
            string s = string.Empty;
            for (int i = 0; i < bs.Length; i++)
            {
                s = s + bs[i].ToString("x2").ToLower();
            }
            return s;
        }

        public static string GetMD5(string data)
        {
            // The text is hashed as UTF-8, so non-ASCII characters hash by their multi-byte form.
            return GetMD5(Encoding.UTF8.GetBytes(data));
        }
    }
}
