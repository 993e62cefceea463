/*
 * Computes the 16-byte MD5 digest of a string's UTF-8 encoding.
 */
using System.Security.Cryptography;
using System.Text;

namespace monochrome
{
    internal class PlatformMethods
    {
        public static byte[] StringMD5(string str)
        {
            using (var h = MD5.Create())
            {
                // A null string throws ArgumentNullException from GetBytes.
                return h.ComputeHash(Encoding.UTF8.GetBytes(str));
            }
        }
    }
}
