/*
 * Decrypts the local version file: the text is trimmed, decoded from Base64, decrypted with DES
 * using the same fixed bytes as both key and IV, and read as UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TORREBEX.Tools
{
    /// <summary>
    /// 本地版本文件：DES加密后的Base64文本
    /// </summary>
    public static class DESCryptoService
    {
        internal static readonly byte[] Key = Encoding.ASCII.GetBytes("TBXUPDAT");

        public static string Decode(string text)
        {
            // Bad Base64 throws FormatException and bad padding throws CryptographicException;
            // neither is caught here.
            byte[] data = Convert.FromBase64String(text.Trim());
            using (var des = new DESCryptoServiceProvider { Key = Key, IV = Key })
            using (var decryptor = des.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
