/*
 * Computes MD5 hashes as lowercase hex strings, either from bytes or from a string encoded as
 * UTF-8.
 */
using System.Security.Cryptography;
using System.Text;

namespace MixHardware
{
    class Md5
    {
        public static string GetMD5(byte[] data)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(data);
            string hex = string.Empty;
            for (int i = 0; i < hash.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, so the 16-byte hash yields 32
                // characters; a byte value of 10 gives "0a".
                hex = hex + hash[i].ToString("x2");
            }
            return hex;
        }

        public static string GetMD5(string data)
        {
            return GetMD5(Encoding.UTF8.GetBytes(data));
        }
    }
}
