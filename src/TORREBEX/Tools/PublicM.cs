/*
 * Checks a downloaded file against the digest stored in its file list entry, using SM3 from
 * BouncyCastle or MD5.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;

namespace TORREBEX.Tools
{
    public static class PublicM
    {
        /// <summary>
        /// 按文件列表的摘要算法（MD5 或 SM3）校验文件
        /// </summary>
        public static bool CheckFileHash(string path, WebUpdateFileInfo fileInfo, string algorithm)
        {
            // The whole file is read into memory before hashing.
            byte[] data = File.ReadAllBytes(path);
            // SM3 is used only for the name SM3, in any case; null, empty or any other name falls
            // back to MD5.
            if (string.Equals(algorithm, "SM3", StringComparison.OrdinalIgnoreCase))
            {
                var digest = new SM3Digest();
                digest.BlockUpdate(data, 0, data.Length);
                byte[] hash = new byte[digest.GetDigestSize()];
                digest.DoFinal(hash, 0);
                // The digest is compared as uppercase hex without dashes against the stored value,
                // ignoring case, so a null stored digest never matches.
                return string.Equals(ToHex(hash), fileInfo.FileSm3, StringComparison.OrdinalIgnoreCase);
            }
            using (var md5 = MD5.Create())
            {
                return string.Equals(ToHex(md5.ComputeHash(data)), fileInfo.FileMd5, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}
