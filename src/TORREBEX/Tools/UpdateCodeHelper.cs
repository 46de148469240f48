/*
 * Encodes file names for the server as four hex digits per UTF-16 character, and decodes them
 * back.
 */
using System;
using System.Text;

namespace TORREBEX.Tools
{
    /// <summary>
    /// 服务器文件名编码：每个字符写成4位十六进制
    /// </summary>
    public static class UpdateCodeHelper
    {
        public static string StrToUnicode(string str)
        {
            var code = new StringBuilder();
            foreach (char c in str)
                code.Append(((int)c).ToString("X4"));
            return code.ToString();
        }

        public static string UnicodeToStr(string code)
        {
            var str = new StringBuilder();
            // Leftover characters beyond a multiple of four are dropped, and a group that is not
            // hex throws FormatException.
            for (int i = 0; i + 4 <= code.Length; i += 4)
                str.Append((char)Convert.ToInt32(code.Substring(i, 4), 16));
            return str.ToString();
        }
    }
}
