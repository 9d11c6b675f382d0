/*
 * Hashes a string with MD5 over its UTF-16 little-endian bytes and returns the 16-byte digest as
 * 32 uppercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LanriNia.Common
{
    internal static class EncryptionHelper
    {
        public static string CreateMD5Hash(string input)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] inputBytes = System.Text.Encoding.Unicode.GetBytes(input);
                return Convert.ToHexString(md5.ComputeHash(inputBytes));
            }
		}
    }
}
